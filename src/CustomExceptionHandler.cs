using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Elladex.ErrorHandling.Exceptions;

namespace Elladex.ErrorHandling;

/// <summary>
/// Обработчик пользовательских исключений CustomException
/// </summary>
public class CustomExceptionHandler : IExceptionHandler
{
    private readonly ILogger<CustomExceptionHandler> _logger;

    public CustomExceptionHandler(ILogger<CustomExceptionHandler> logger)
    {
        _logger = logger;
    }
    // Обработчик пользователских исключений
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception,
        CancellationToken cancellationToken)
    {
        // Если это не пользовательское исключения, то передадим его дальше как необработанное
        if (exception is not CustomException customException)
            return false;

        // Запишем ошибку в лог
        if (_logger.IsEnabled(LogLevel.Error))
            _logger.LogError(exception, customException.ErrorTitle);

        // А результат отправляем клиенту в JSON в виде объекта ProblemDetails
        if (customException.HttpStatusCode.HasValue)
            httpContext.Response.StatusCode = customException.HttpStatusCode.Value;

        // CreateProblemDetails reads Response.StatusCode, so the status must be assigned first.
        // When HttpStatusCode has no value, the body reports whatever status the response already
        // had.
        var problemDetails = CreateProblemDetails(in httpContext, in customException);
        var problemDetailsJson = ToJson(in problemDetails);
        httpContext.Response.ContentType = "application/problem+json";

        await httpContext.Response.WriteAsync(problemDetailsJson, cancellationToken);

        return true;
    }

    /// <summary>
    /// Метод для преобразования исключения в объект ProblemDetails
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1513:ClosingCurlyBracketMustBeFollowedByBlankLine",
        Justification = "Reviewed. Compatibility in a C# version 11.0 and lower.")]
    private static ProblemDetails CreateProblemDetails(in HttpContext context,
        in CustomException exception)
    {
        var statusCode = context.Response.StatusCode;
        // This handler has no options, so Data is always included, whatever PrintErrorDetails
        // says.
        return new ProblemDetails
        {
            Status = statusCode,
            Title = exception.ErrorTitle,
            Extensions =
            {
                ["errorCode"] = exception.ErrorCode,
                // Идентфиикатор HTTP запроса
                ["traceId"] = context.TraceIdentifier,
                ["data"] = exception.Data // Словарь с данными об ошибке
            },
            Detail = exception.Message // Описание, приходит из вызывающего кода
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
            // В случае невозможности сериализовать ProblemDetails в JSON, запишем это в лог
            // но не будем собирать основное тело ошибки
            _logger.LogError(e, "An exception has occurred while serializing error to JSON");
        }

        // When serialization fails, the status and content type are still sent with an empty body.
        return string.Empty;
    }
}
