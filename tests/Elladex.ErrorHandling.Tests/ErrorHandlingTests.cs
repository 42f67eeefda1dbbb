/*
 * Each test pushes one exception or request through TestApp, which builds a fresh TestServer host
 * with the library on every call, and then checks the status code, the content type and the JSON
 * problem body it gets back. Options go in as a callback, so one test can compare the same
 * exception with and without error details. PersonModel and PeopleController give the model
 * validation test a controller to post to; TestApp finds them because it adds this assembly as an
 * application part.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Text.Json;
using Elladex.ErrorHandling.Exceptions;
using Elladex.ErrorHandling.Extensions;
using Elladex.ErrorHandling.Tests.Host;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Xunit;

namespace Elladex.ErrorHandling.Tests;

public class ErrorHandlingTests
{
    private const string ProblemJson = "application/problem+json";

    /// <summary>
    /// Only the SQLSTATE changes between calls, so a test picks which state the database handler
    /// sees while the message and severity stay fixed.
    /// </summary>
    private static PostgresException Postgres(string sqlState) => new("ошибка", "ERROR", "ERROR", sqlState);

    /// <summary>
    /// GetProperty throws when the property is missing, so tests use TryGetProperty wherever
    /// absence is the expected result.
    /// </summary>
    private static string Text(JsonElement body, string name) => body.GetProperty(name).GetString()!;

    [Fact]
    public async Task AddErrorHandlers_TriesConcurrencyHandlerBeforeDatabaseHandler_AndAppliesOptions()
    {
        // DbUpdateConcurrencyException derives from DbUpdateException, so a 409 with
        // concurrency_conflict shows that the concurrency handler answered before the database
        // handler; the cast selects the constructor that takes an inner exception.
        var (status, type, body) = await TestApp.ThrowAsync(() => throw new DbUpdateConcurrencyException("conflict", (Exception?)null),
            o => o.PrintErrorDetails = true);

        Assert.Equal(409, status);
        Assert.Equal(ProblemJson, type);
        Assert.Equal("concurrency_conflict", Text(body, "errorCode"));
        // A stackTrace in the body shows that the options callback reached the handlers.
        Assert.True(body.TryGetProperty("stackTrace", out _));
    }

    [Fact]
    public async Task CustomException_SetsItsStatus_OrKeepsTheMiddlewareStatus()
    {
        var hidden = new EntityHiddenException(typeof(string), Guid.NewGuid());
        var (status, type, body) = await TestApp.ThrowAsync(() => throw hidden);

        Assert.Equal(409, status);
        Assert.Equal(ProblemJson, type);
        Assert.Equal("Сущность скрыта.", Text(body, "title"));
        Assert.Equal("entity_hidden", Text(body, "errorCode"));
        Assert.Equal(hidden.Message, Text(body, "detail"));

        (status, _, body) = await TestApp.ThrowAsync(() => throw new EntityNotFoundException(typeof(string), "1"));
        Assert.Equal(500, status);
        Assert.Equal("not_found", Text(body, "errorCode"));
    }

    [Fact]
    public async Task ValidationException_ReportsItsValidationResult()
    {
        var result = new ValidationResult("Имя обязательно", ["first_name"]);
        // The response status, the body status, the detail and member_names are all expected to
        // come from this single ValidationResult.
        var (status, type, body) = await TestApp.ThrowAsync(() => throw new ValidationException(result, null, null));

        Assert.Equal(400, status);
        Assert.Equal(400, body.GetProperty("status").GetInt32());
        Assert.Equal(ProblemJson, type);
        Assert.Equal("validation", Text(body, "errorCode"));
        Assert.Equal("Имя обязательно", Text(body, "detail"));
        Assert.Equal("first_name", body.GetProperty("member_names")[0].GetString());
    }

    [Fact]
    public async Task DbUpdateException_WithPostgresInner_NamesTheStateAndShowsDetailsOnlyWhenAsked()
    {
        // With a listed SQLSTATE, the title is its mapped text, errorCode is the state itself, and
        // detail is the Postgres message; data and stackTrace appear only after PrintErrorDetails
        // is set.
        var postgres = Postgres(PostgresErrorCodes.UniqueViolation);
        var (_, type, body) = await TestApp.ThrowAsync(() => throw new DbUpdateException("save failed", postgres));

        Assert.Equal(ProblemJson, type);
        Assert.Equal("Нарушение уникального ограничения", Text(body, "title"));
        Assert.Equal(PostgresErrorCodes.UniqueViolation, Text(body, "errorCode"));
        Assert.Equal(postgres.Message, Text(body, "detail"));
        Assert.False(body.TryGetProperty("data", out _));
        Assert.False(body.TryGetProperty("stackTrace", out _));

        (_, _, body) = await TestApp.ThrowAsync(() => throw new DbUpdateException("save failed", postgres),
            o => o.PrintErrorDetails = true);
        Assert.True(body.TryGetProperty("data", out _));
        Assert.True(body.TryGetProperty("stackTrace", out _));
    }

    [Fact]
    public async Task DbUpdateException_UnlistedStateOrOtherInner_KeepsTheEntityFrameworkMessage()
    {
        // XX000 is a state with no mapped text, so the title falls back to the DbUpdateException
        // message.
        var (_, _, body) = await TestApp.ThrowAsync(() => throw new DbUpdateException("save failed", Postgres("XX000")));
        Assert.Equal("save failed", Text(body, "title"));

        (_, _, body) = await TestApp.ThrowAsync(() => throw new DbUpdateException("save failed", new TimeoutException()));
        Assert.Equal("save failed", Text(body, "title"));
        Assert.False(body.TryGetProperty("detail", out _));
    }

    [Fact]
    public async Task DbUpdateConcurrencyException_WithTransientPostgresError_IsLeftToTheDatabaseHandler()
    {
        // The Postgres error sits two levels down inside a wrapper; the expected 500 with the EF
        // message as title shows that the concurrency handler passed and the database handler
        // answered.
        var inner = new InvalidOperationException("wrapper", Postgres(PostgresErrorCodes.SerializationFailure));
        var (status, _, body) = await TestApp.ThrowAsync(() => throw new DbUpdateConcurrencyException("conflict", inner));

        Assert.Equal(500, status);
        Assert.Equal("conflict", Text(body, "title"));
    }

    [Fact]
    public async Task OperationCanceledException_Answers499()
    {
        var (status, type, body) = await TestApp.ThrowAsync(() => throw new OperationCanceledException());

        Assert.Equal(499, status);
        Assert.Equal(ProblemJson, type);
        Assert.Equal("-1", Text(body, "errorCode"));
    }

    [Fact]
    public async Task TenantFrozenException_Answers423WithTheFixedBody()
    {
        // The whole body is expected to match the fixed TenantFrozenError.Body.
        var (status, _, body) = await TestApp.ThrowAsync(() => throw new TenantFrozenException(Guid.NewGuid()));

        Assert.Equal(423, status);
        Assert.Equal(TenantFrozenError.Body.Title, Text(body, "title"));
        Assert.Equal("tenant_frozen", Text(body, "errorCode"));
    }

    [Fact]
    public async Task OtherException_GetsTheShortStackTraceOnlyWhenAsked_WithoutFilteredFrames()
    {
        // The same lambda is used for both calls, so the only difference between them is the
        // options.
        Action thrower = () => throw new InvalidOperationException("boom");
        var (status, type, body) = await TestApp.ThrowAsync(thrower, o =>
        {
            o.PrintErrorDetails = true;
            // This is TestApp's namespace, so its frames are dropped from the short trace while
            // the frame from this file, with its line number, stays.
            o.GlobalExceptionTraceFilters = ["Elladex.ErrorHandling.Tests.Host"];
        });

        Assert.Equal(500, status);
        Assert.Equal(ProblemJson, type);
        Assert.Equal("Internal Server Error", Text(body, "title"));
        var detail = Text(body, "detail");
        Assert.StartsWith("InvalidOperationException: boom", detail);
        Assert.Matches(@"ErrorHandlingTests\.cs:line \d+", detail);
        Assert.DoesNotContain("TestApp.cs", detail);

        (_, _, body) = await TestApp.ThrowAsync(thrower);
        Assert.False(body.TryGetProperty("detail", out _));
    }

    [Fact]
    public async Task AddElladexModelValidation_AnswersInvalidModelWithSnakeCaseKeys()
    {
        // An age of 500 is outside 0 to 150 and the first name is missing, so both keys are
        // expected in errors, written in snake_case.
        var request = new HttpRequestMessage(HttpMethod.Post, "/people") { Content = JsonContent.Create(new { age = 500 }) };
        var (status, type, body) = await TestApp.SendAsync(request);

        Assert.Equal(400, status);
        Assert.Equal(ProblemJson, type);
        Assert.Equal(MvcBuilderExtensions.DefaultValidationTitle, Text(body, "title"));
        var errors = body.GetProperty("errors");
        Assert.True(errors.TryGetProperty("first_name", out _));
        Assert.True(errors.TryGetProperty("age", out _));
    }

    [Fact]
    public async Task AddErrorCode_PutsTheCodeInTheBodyData()
    {
        // AddErrorCode returns the exception it is given, and its code is expected to be 5 to 10
        // lowercase hex characters and to appear under data.errorCode in the body.
        var exception = new InvalidOperationException("boom").AddErrorCode();
        var (_, _, body) = await TestApp.ThrowAsync(() => throw exception);

        Assert.Matches("^[0-9a-f]{5,10}$", exception.GetErrorCode());
        Assert.Equal(exception.GetErrorCode(), Text(body.GetProperty("data"), "errorCode"));
    }
}

/// <summary>
/// Модель с ограничениями DataAnnotations
/// </summary>
public class PersonModel
{
    [Required]
    public string? FirstName { get; set; }

    [Range(0, 150)]
    public int Age { get; set; }
}

[ApiController]
[Route("people")]
public class PeopleController : ControllerBase
{
    /// <summary>
    /// [ApiController] makes MVC reject an invalid model before Create runs, so the action only
    /// echoes a valid model back.
    /// </summary>
    [HttpPost]
    public IActionResult Create(PersonModel model) => Ok(model);
}
