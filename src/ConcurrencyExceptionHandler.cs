/*
 * Turns an optimistic-concurrency failure from Entity Framework into a 409 Conflict response with
 * a problem+json body, and declines every other exception so another registered IExceptionHandler
 * can take it. TryHandleAsync filters first by exception type and then through TransientDbError,
 * logs a warning, sets the status, builds ProblemDetails with CreateProblemDetails, serializes it
 * with ToJson and writes it. The status and content type are set before the body is written,
 * because headers cannot change once writing starts. ErrorHandlingOptions.PrintErrorDetails
 * decides whether exception data and a stack trace reach the client.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Elladex.ErrorHandling;

/// <summary>
/// Обработчик исключений DbUpdateConcurrencyException
/// </summary>
public class ConcurrencyExceptionHandler : IExceptionHandler
{
    private readonly ILogger<ConcurrencyExceptionHandler> _logger;
    /// <summary>
    /// Shared handler options; only PrintErrorDetails is read here.
    /// </summary>
    private readonly ErrorHandlingOptions _opts;

    public ConcurrencyExceptionHandler(ILogger<ConcurrencyExceptionHandler> logger, ErrorHandlingOptions options)
    {
        _logger = logger;
        _opts = options;
    }

    // Обработчик исключений DbUpdateConcurrencyException
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception,
        CancellationToken cancellationToken)
    {
        if (exception is not DbUpdateConcurrencyException concurrencyException)
            return false;

        // A serialization failure or deadlock anywhere in the inner-exception chain means the
        // transaction can be retried, so returning false keeps it from being reported as a 409 and
        // leaves it to a later handler.
        if (TransientDbError.IsTransient(concurrencyException))
            return false;

        if (_logger.IsEnabled(LogLevel.Warning))
            _logger.LogWarning(exception, "Конкурентное изменение записи: данные были изменены другим процессом");

        httpContext.Response.StatusCode = StatusCodes.Status409Conflict;

        var problemDetails = CreateProblemDetails(in httpContext, in concurrencyException);
        var problemDetailsJson = ToJson(in problemDetails);
        httpContext.Response.ContentType = "application/problem+json";

        await httpContext.Response.WriteAsync(problemDetailsJson, cancellationToken);

        return true;
    }

    /// <summary>
    /// Метод для преобразования исключения в объект ProblemDetails
    /// </summary>
    /// <param name="context">HttpContext запроса</param>
    /// <param name="exception">Исключение конкурентного изменения</param>
    /// <returns>Объект с информацией об ошибке конкурентного изменения</returns>
    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1513:ClosingCurlyBracketMustBeFollowedByBlankLine",
        Justification = "Reviewed. Compatibility in a C# version 11.0 and lower.")]
    private ProblemDetails CreateProblemDetails(in HttpContext context,
        in DbUpdateConcurrencyException exception)
    {
        var problemDetails = new ProblemDetails
        {
            Status = StatusCodes.Status409Conflict,
            Title = "Запись была изменена другим пользователем",
            Extensions =
            {
                // Код ошибки
                ["errorCode"] = "concurrency_conflict",
                // Идентификатор HTTP запроса
                ["traceId"] = context.TraceIdentifier
            },
            Detail = "Данные были изменены другим пользователем или процессом. Обновите страницу и повторите операцию."
        };

        // Without PrintErrorDetails the body holds just the fixed title, detail, errorCode and
        // traceId.
        if (!_opts.PrintErrorDetails)
            return problemDetails;

        problemDetails.Extensions["data"] = exception.Data; // Словарь с данными об ошибке
        // GetBaseException walks to the innermost exception, so the trace points at where the
        // failure started rather than at the Entity Framework wrapper.
        problemDetails.Extensions["stackTrace"] = exception.GetBaseException().StackTrace; // Стек трейс вызовов ошибки

        return problemDetails;
    }
    
    private string ToJson(in ProblemDetails problemDetails)
    {
        try
        {
            return JsonSerializer.Serialize(problemDetails, JsonErrorSerializerDefaults.DefaultOptions);
        }
        catch (Exception e)
        {
            // В случае невозможности сериализовать ProblemDetails в JSON, запишем это в лог
            // но не будем собирать основное тело ошибки
            _logger.LogError(e, "An exception has occurred while serializing error to JSON");
        }

        // Reached only when serialization threw; the response then gets an empty body, with the
        // 409 status and problem+json content type already set.
        return string.Empty;
    }
}
