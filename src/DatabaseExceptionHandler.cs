/*
 * Answers any DbUpdateException from Entity Framework with a problem+json body and declines other
 * exceptions so another handler can take them. TryHandleAsync logs the error, builds
 * ProblemDetails with CreateProblemDetails, serializes it with ToJson and writes it, while the
 * status in the body is copied from the response's current status code. When the inner exception
 * is a PostgresException, its SQLSTATE becomes the error code and a few known codes get a readable
 * title. PrintErrorDetails adds the exception data and the innermost stack trace.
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
using Npgsql;

namespace Elladex.ErrorHandling;

/// <summary>
/// Обработчик исключений при работе с DbContext
/// </summary>
public class DatabaseExceptionHandler : IExceptionHandler
{
    private readonly ILogger<CustomExceptionHandler> _logger;
    private readonly ErrorHandlingOptions _opts;

    public DatabaseExceptionHandler(ILogger<CustomExceptionHandler> logger, ErrorHandlingOptions options)
    {
        _logger = logger;
        _opts = options;
    }

    // Обработчик исключений DbUpdateException
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception,
        CancellationToken cancellationToken)
    {
        // DbUpdateConcurrencyException derives from DbUpdateException, so concurrency failures
        // that ConcurrencyExceptionHandler declines as transient also match here, as do any that
        // reach this handler first.
        if (exception is not DbUpdateException dbException)
            return false;
        // Запишем ошибку в лог
        if (_logger.IsEnabled(LogLevel.Error))
            _logger.LogError(exception, "Произошла ошибка во время обработки запроса");

        var problemDetails = CreateProblemDetails(in httpContext, in dbException);
        var problemDetailsJson = ToJson(in problemDetails);
        httpContext.Response.ContentType = "application/problem+json";
        await httpContext.Response.WriteAsync(problemDetailsJson, cancellationToken);

        return true;
    }

    /// <summary>
    /// Метод для преобразования исключения в объект ProblemDetails
    /// </summary>
    /// <param name="context">HttpContext запроса</param>
    /// <param name="dbException">Исключение при работе с БД</param>
    /// <returns>Объект с информацией об ошибке запроса к БД</returns>
    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1513:ClosingCurlyBracketMustBeFollowedByBlankLine",
        Justification = "Reviewed. Compatibility in a C# version 11.0 and lower.")]
    private ProblemDetails CreateProblemDetails(in HttpContext context, in DbUpdateException dbException)
    {
        // The status is taken as it stands on the response, so the body's status matches the code
        // actually sent.
        var statusCode = context.Response.StatusCode;
        // errorCode starts as "0" and the title as the Entity Framework message; both are replaced
        // only when the inner exception comes from Postgres.
        var problemDetails = new ProblemDetails
        {
            Title = dbException.Message,
            Status = statusCode,
            Extensions =
            {
                ["errorCode"] = "0",
                // Идентификатор HTTP запроса
                ["traceId"] = context.TraceIdentifier
            }
        };

        // With no inner exception there is no database-level detail, so the generic object returns
        // early and the PrintErrorDetails extras are skipped as well.
        if (dbException.InnerException is null)
            return problemDetails;

        if (dbException.InnerException is PostgresException exc)
        {
            // Detail carries the raw Postgres message whether or not PrintErrorDetails is set.
            problemDetails.Detail = exc.Message;
            problemDetails.Extensions["errorCode"] = exc.SqlState;
            // Example: SqlState 23505 (UniqueViolation) gives the unique-constraint title; any
            // code not listed keeps the title already set, which is the Entity Framework message.
            problemDetails.Title = exc.SqlState switch
            {
                PostgresErrorCodes.StringDataRightTruncation => "Превышена максимальная длина",
                PostgresErrorCodes.NumericValueOutOfRange => "Числовое переполнение",
                PostgresErrorCodes.NotNullViolation => "Не удается вставить значение null",
                PostgresErrorCodes.UniqueViolation => "Нарушение уникального ограничения",
                PostgresErrorCodes.ForeignKeyViolation => "Невозможно удалить запись, так как у нее есть связи с другими данными",
                _ => problemDetails.Title
            };
        }

        if (!_opts.PrintErrorDetails)
            return problemDetails;

        problemDetails.Extensions["data"] = dbException.Data; // Словарь с данными об ошибке
        problemDetails.Extensions["stackTrace"] = dbException.GetBaseException().StackTrace; // Стек трейс вызовов ошибки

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

        // Reached only when serialization threw; the error is logged and an empty string is
        // written as the body.
        return string.Empty;
    }
}
