/*
 * Handles OperationCanceledException, including TaskCanceledException which derives from it, by
 * logging a warning with the trace id and answering with status 499 and a problem+json body whose
 * errorCode is "-1". Other exceptions are declined so later handlers can take them. The status is
 * changed only while the response has not started, and CreateProblemDetails then copies whatever
 * status the response holds into the body.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Elladex.ErrorHandling;

/// <summary>
/// Обработчик прерывания операции OperationCanceledException
/// </summary>
public class OperationCancelledExceptionHandler : IExceptionHandler
{
    private readonly ILogger<OperationCancelledExceptionHandler> _logger;

    public OperationCancelledExceptionHandler(ILogger<OperationCancelledExceptionHandler> logger)
    {
        _logger = logger;
    }

    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception,
        CancellationToken cancellationToken)
    {
        if (exception is not OperationCanceledException)
            return false;

        if (_logger.IsEnabled(LogLevel.Warning))
            _logger.LogWarning("Произошла отмена запроса {TraceId}", httpContext.TraceIdentifier);

        // Setting StatusCode after the response has started throws, so a response already under
        // way keeps its original status.
        if (!httpContext.Response.HasStarted)
        {
            // Стандартный статус код отмены запроса клиентом
            httpContext.Response.StatusCode = StatusCodes.Status499ClientClosedRequest;
        }

        var problemDetails = CreateProblemDetails(in httpContext);

        var problemDetailsJson = ToJson(in problemDetails);
        httpContext.Response.ContentType = "application/problem+json";

        // The request's cancellation token is passed on, so when the client has gone away the
        // write itself may be cancelled.
        await httpContext.Response.WriteAsync(problemDetailsJson, cancellationToken);
        return true;
    }

    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1513:ClosingCurlyBracketMustBeFollowedByBlankLine",
        Justification = "Reviewed. Compatibility in a C# version 11.0 and lower.")]
    private static ProblemDetails CreateProblemDetails(in HttpContext context)
    {
        // Reading the status back instead of hard-coding 499 keeps the body consistent when
        // HasStarted blocked the change.
        var statusCode = context.Response.StatusCode;
        return new ProblemDetails
        {
            Title = "Вызвана отмена операции.",
            Status = statusCode,
            Extensions =
            {
                // Код ошибки - отмена запроса
                ["errorCode"] = "-1",
                // Идентификатор HTTP запроса
                ["traceId"] = context.TraceIdentifier
            }
        };
    }
    
    /// <summary>
    /// Метод для преобразования объекта ProblemDetails в JSON
    /// </summary>
    private string ToJson(in ProblemDetails problemDetails)
    {
        try
        {
            return JsonSerializer.Serialize(problemDetails, JsonErrorSerializerDefaults.DefaultOptions);
        }
        catch (Exception e)
        {
            // Unlike the other handlers' ToJson, this one checks the Error level before logging;
            // either way an empty string is returned on failure.
            if (_logger.IsEnabled(LogLevel.Error))
            {
                // В случае невозможности сериализовать ProblemDetails в JSON, запишем это в лог
                // но не будем собирать основное тело ошибки
                _logger.LogError(e, "An exception has occurred while serializing error to JSON");
            }
        }

        return string.Empty;
    }
}
