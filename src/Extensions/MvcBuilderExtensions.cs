using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.ErrorHandling.Extensions;

/// <summary>
/// Расширения для <see cref="IMvcBuilder"/>
/// </summary>
public static class MvcBuilderExtensions
{
    /// <summary>
    /// Заголовок ошибки по умолчанию
    /// </summary>
    public const string DefaultValidationTitle = "Ошибка валидации данных";

    /// <summary>
    /// Включить System.Text.Json провайдер метаданных и перевести ответ валидации DataAnnotations в ProblemDetails
    /// </summary>
    /// <param name="builder">MVC builder</param>
    /// <param name="namingPolicy">
    /// Политика нейминга свойств для сквозной валидации ключей ошибок
    /// Если поле null, то используется SnakeCaseLower
    /// </param>
    /// <param name="title">
    /// Заголовок ошибки.
    /// По ТЗ, при параметре по умолчанию "Ошибка валидации данных"
    /// </param>
    /// <returns>MVC builder</returns>
    public static IMvcBuilder AddElladexModelValidation(
        this IMvcBuilder builder,
        JsonNamingPolicy? namingPolicy = null,
        string title = DefaultValidationTitle)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // With the default policy, a property such as FirstName is reported under the key
        // "first_name". Pass another policy to keep error keys matching the JSON the clients send.
        var policy = namingPolicy ?? JsonNamingPolicy.SnakeCaseLower;

        builder.Services.Configure<MvcOptions>(options =>
        {
            // Model state keys come from JSON property names or the policy instead of CLR member
            // names.
            options.ModelMetadataDetailsProviders.Add(
                new SystemTextJsonValidationMetadataProvider(policy));
        });

        builder.ConfigureApiBehaviorOptions(options => options.InvalidModelStateResponseFactory =
            context =>
            {
                // The factory is resolved per request, so a ProblemDetailsFactory registered by
                // the host app replaces the default one here.
                var factory = context.HttpContext.RequestServices
                    .GetRequiredService<ProblemDetailsFactory>();
                var details = factory.CreateValidationProblemDetails(
                    context.HttpContext,
                    context.ModelState,
                    statusCode: StatusCodes.Status400BadRequest,
                    title: title);

                // Without ContentTypes the formatter would write application/json.
                return new BadRequestObjectResult(details) { ContentTypes = { "application/problem+json" } };
            });

        return builder;
    }
}
