/*
 * Answers a TenantFrozenException with 423 Locked and the fixed TenantFrozenError.Body as JSON,
 * and declines every other exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Elladex.ErrorHandling.Exceptions;

namespace Elladex.ErrorHandling;

/// <summary>
/// Отвечает клиенту <c>423 Locked</c> на время переноса БД компании.
/// </summary>
public sealed class TenantFrozenExceptionHandler : IExceptionHandler
{
    private readonly ILogger<TenantFrozenExceptionHandler> _logger;

    public TenantFrozenExceptionHandler(ILogger<TenantFrozenExceptionHandler> logger) => _logger = logger;

    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        if (exception is not TenantFrozenException frozen)
            return false;

        // Logged at Information rather than Error, with method, path and the company id taken from
        // the exception.
        _logger.LogInformation("Запрос {Method} {Path} отклонён: компания {CompanyId} заморожена на время переноса",
            httpContext.Request.Method, httpContext.Request.Path, frozen.CompanyId);

        httpContext.Response.StatusCode = StatusCodes.Status423Locked;
        // WriteAsJsonAsync sets the JSON content type itself and does not use
        // JsonErrorSerializerDefaults, so this body follows the application's HTTP JSON settings
        // rather than the snake_case ProblemDetails format.
        await httpContext.Response.WriteAsJsonAsync(TenantFrozenError.Body, cancellationToken);
        return true;
    }
}
