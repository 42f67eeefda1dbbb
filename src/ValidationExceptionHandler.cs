using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Elladex.ErrorHandling;

/// <summary>
/// Хэндлер исключений валидаций модели запроса
/// </summary>
/// <remarks>
/// Конструктор хэндлера исключений
/// </remarks>
/// <param name="logger">Сервис логирования</param>
public class ValidationExceptionHandler(ILogger<ValidationExceptionHandler> logger) : IExceptionHandler
{
    private readonly ILogger<ValidationExceptionHandler> _logger = logger;

    /// <inheritdoc/>
    public async ValueTask<bool> TryHandleAsync(
       HttpContext httpContext,
       Exception exception,
       CancellationToken cancellationToken)
    {
        // Returning false leaves the exception to the next registered handler, so only
        // ValidationException is answered here.
        if (exception is not ValidationException validationEx)
        {
            return false;
        }

        // The check skips building the log entry when the Error level is turned off.
        if (_logger.IsEnabled(LogLevel.Error))
        {
            _logger.LogError(exception, "Ошибка валидации");
        }

        httpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
        var problemDetails = CreateProblemDetails(httpContext, validationEx);
        var problemJsonString = ToJson(problemDetails);

        // The content type has to be set before WriteAsync, because headers cannot change once the
        // body has started.
        httpContext.Response.ContentType = "application/problem+json";
        await httpContext.Response.WriteAsync(problemJsonString, cancellationToken);

        // Returning true ends the handler chain for this request.
        return true;
    }

    /// <summary>
    /// Прослоить значениями ProblemDetails
    /// </summary>
    /// <param name="context">Контекст запроса</param>
    /// <param name="exception">Критическое исключение</param>
    /// <returns>Стандартизированное тело ответа на Http ошибку</returns>
    private static ProblemDetails CreateProblemDetails(in HttpContext context, in ValidationException exception)
    {
        // The status is copied from the response, which TryHandleAsync has set to 400.
        var statusCode = context.Response.StatusCode;

        return new ProblemDetails
        {
            Status = statusCode,
            Title = exception.Message,
            Extensions =
            {
                ["errorCode"] = "validation",
                ["traceId"] = context.TraceIdentifier,
                ["data"] = exception.Data,
                ["member_names"] = exception.ValidationResult.MemberNames
            },
            Detail = exception.ValidationResult.ErrorMessage,
        };
    }

    /// <summary>
    /// Сериализация тела ошибки в JSON
    /// </summary>
    /// <param name="problemDetails">Стандартизированное тело ответа на Http ошибку</param>
    /// <returns>Сериализованное тело ответа на Http ошибку</returns>
    private string ToJson(in ProblemDetails problemDetails)
    {
        // If serialization throws, the failure is logged and an empty string is returned, so the
        // response keeps the problem content type but has an empty body.
        try
        {
            return JsonSerializer.Serialize(problemDetails, JsonErrorSerializerDefaults.DefaultOptions);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Error))
            {
                _logger.LogError(ex, "An exception has occurred while serializing error to JSON");
            }

            // костыль
            return string.Empty;
        }
    }
}
