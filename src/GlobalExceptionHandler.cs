/*
 * Catch-all handler: it accepts every exception and returns true after logging and writing a
 * problem+json body, so any handler that would run after it never gets the exception. The title is
 * the standard reason phrase for the response's current status code, and the body carries the
 * exception's Data dictionary and the trace id. When PrintErrorDetails is set, Detail holds a
 * condensed stack trace from GetShortStackTrace: only frames with source file names, minus ASP.NET
 * Core, Swashbuckle, Serilog and configured namespace prefixes, each written as path:line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;

namespace Elladex.ErrorHandling;

/// <summary>
/// Глобальный обработчик исключений, обрабатывает необработанные ошибки
/// </summary>
public class GlobalExceptionHandler : IExceptionHandler
{
    // Необработанное исключение
    private const string UnhandledExceptionMsg = "При выполнении запроса произошло необработанное исключение.";
    private readonly ErrorHandlingOptions _opts;
    /// <summary>
    /// Namespace prefixes from GlobalExceptionTraceFilters; a null array becomes empty so
    /// IsAdditionalFiltersFrame can read Length without a null check.
    /// </summary>
    private readonly string[] _additionalFrameFilters;

    private readonly ILogger<GlobalExceptionHandler> _logger;

    /// <summary>
    /// Options arrive through two parameters: PrintErrorDetails is read from opts and the trace
    /// filters from errorHandlingOptions.
    /// </summary>
    public GlobalExceptionHandler(ErrorHandlingOptions opts, ILogger<GlobalExceptionHandler> logger, ErrorHandlingOptions errorHandlingOptions)
    {
        _opts = opts;
        _logger = logger;
        _additionalFrameFilters = errorHandlingOptions.GlobalExceptionTraceFilters ?? Array.Empty<string>();
    }

    // Глобальный обработчик исключений
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception,
        CancellationToken cancellationToken)
    {
        // Запишем ошибку в лог
        _logger.LogError(exception, UnhandledExceptionMsg);

        // А результат отправляем клиенту в JSON в виде объекта ProblemDetails
        var problemDetails = CreateProblemDetails(in httpContext, in exception);

        var problemDetailsJson = ToJson(in problemDetails);
        httpContext.Response.ContentType = "application/problem+json";

        // No status code is set in this handler; whatever the response already carries is sent
        // with the body.
        await httpContext.Response.WriteAsync(problemDetailsJson, cancellationToken);
        return true;
    }

    /// <summary>
    /// Метод для преобразования исключения в объект ProblemDetails
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1513:ClosingCurlyBracketMustBeFollowedByBlankLine",
        Justification = "Reviewed. Compatibility in a C# version 11.0 and lower.")]
    private ProblemDetails CreateProblemDetails(in HttpContext context, in Exception exception)
    {
        var statusCode = context.Response.StatusCode;
        // Название ошибки по коду HTTP 
        var phrase = ReasonPhrases.GetReasonPhrase(statusCode);
        // ReasonPhrases returns an empty string for codes it does not know, for example 499, and
        // the fixed unhandled-exception message becomes the title instead.
        if (string.IsNullOrEmpty(phrase)) // если вдруг ошибка вне зоны действия выше
            phrase = UnhandledExceptionMsg;
        return new ProblemDetails
        {
            Status = statusCode,
            Title = phrase,
            Extensions =
            {
                // Идентификатор HTTP запроса
                ["traceId"] = context.TraceIdentifier,
                ["data"] = exception.Data // Словарь с данными об ошибке
            },
            Detail = _opts.PrintErrorDetails
                ? GetShortStackTrace(exception)
                : null // Короткий стекТрейс без лишних вызовов фреймворка
        };
    }

    /// <summary>
    /// Метод для сокращения стек трейса исключения, чтобы не отправлять лишние данные в JSON
    /// </summary>
    private string GetShortStackTrace(Exception exception)
    {
        // Passing true requests file names and line numbers, which exist only when debug symbols
        // are available; without them every frame fails the file-name filter below.
        var stackTrace = new StackTrace(exception, true);
        // The query is lazy and gets enumerated twice, by Any and by the loop, so the filters run
        // twice; frames without a file name are always left out.
        var frames = stackTrace.GetFrames()
            .Where(frame => !string.IsNullOrEmpty(frame.GetFileName()))
            .Where(frame => !IsAspNetCoreFrame(frame) && !IsSwaggerFrame(frame) && !IsSerilogFrame(frame) && !IsAdditionalFiltersFrame(frame))
            .Select(frame => $"{FormatFilename(frame.GetFileName())}:line {frame.GetFileLineNumber()}");

        // If filtering removed everything, the first frame that has a file name is kept even if it
        // is framework code, so the client still sees where the failure began; an exception raised
        // only inside Microsoft.AspNetCore frames yields one line for the first of them.
        if (!frames.Any())
        {
            var firstLocation = stackTrace.GetFrames()
                .FirstOrDefault(frame => !string.IsNullOrEmpty(frame.GetFileName()));

            if (firstLocation is not null)
                frames = new List<string> { $"{FormatFilename(firstLocation.GetFileName())}:line {firstLocation.GetFileLineNumber()}" };
        }

        // The result reads "InvalidOperationException: message" followed by one " at path:line"
        // line per kept frame; with no frames at all only that first line remains.
        var sb = new StringBuilder(exception.GetType().Name + ": " + exception.Message);
        foreach (var frame in frames)
        {
            sb.AppendLine();
            sb.Append(" at ");
            sb.Append(frame);
        }

        return sb.ToString();
    }

    private static string FormatFilename(string? filename)
    {
        // Backslashes become forward slashes so Windows and Unix paths look the same; a null file
        // name gives an empty string.
        return filename?.Replace('\\', '/') ?? string.Empty;
    }

    /// <summary>
    /// Проверяет что фрейм фреймворка ASP.NET
    /// </summary>
    private static bool IsAspNetCoreFrame(StackFrame frame)
    {
        var method = frame.GetMethod();
        // Frames whose method or declaring namespace is unknown are kept rather than filtered out.
        if (method == null)
            return false;
        var @namespace = method.DeclaringType?.Namespace;
        if (@namespace == null)
            return false;
        // The prefix includes the trailing dot and ignores case, so Microsoft.AspNetCore.Routing
        // is filtered but a namespace named exactly Microsoft.AspNetCore is not.
        return @namespace.StartsWith("Microsoft.AspNetCore.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Проверяет что фрейм из пространства имен Serilog
    /// </summary>
    private static bool IsSerilogFrame(StackFrame frame)
    {
        var method = frame.GetMethod();
        if (method == null)
            return false;
        var @namespace = method.DeclaringType?.Namespace;
        if (@namespace == null)
            return false;
        return @namespace.StartsWith("Serilog.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Проверяет что фрейм из пространства имен Swashbuckle
    /// </summary>
    private static bool IsSwaggerFrame(StackFrame frame)
    {
        var method = frame.GetMethod();
        if (method == null)
            return false;
        var @namespace = method.DeclaringType?.Namespace;
        if (@namespace == null)
            return false;
        return @namespace.StartsWith("Swashbuckle.", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsAdditionalFiltersFrame(StackFrame frame)
    {
        if (_additionalFrameFilters.Length == 0)
            return false;

        var method = frame.GetMethod();
        if (method == null)
            return false;
        var @namespace = method.DeclaringType?.Namespace;
        if (@namespace == null)
            return false;

        // Configured filters are plain case-insensitive prefixes with no dot appended, so a filter
        // Foo.Data also matches Foo.DataAccess.
        return _additionalFrameFilters.Any(filter => @namespace.StartsWith(filter, StringComparison.OrdinalIgnoreCase));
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

        // Reached only when serialization threw; the logged error is then the only record and the
        // client receives an empty body.
        return string.Empty;
    }
}
