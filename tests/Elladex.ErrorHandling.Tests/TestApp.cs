using System.Text.Json;
using Elladex.ErrorHandling.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.ErrorHandling.Tests.Host;

/// <summary>
/// Приложение на TestServer, подключающее библиотеку так же, как это делает хост
/// </summary>
internal static class TestApp
{
    /// <summary>
    /// Отправляет один запрос и возвращает статус, тип содержимого и JSON тело ответа
    /// </summary>
    public static async Task<(int Status, string? ContentType, JsonElement Body)> SendAsync(
        HttpRequestMessage request, Action<ErrorHandlingOptions>? options = null, Action? thrower = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddErrorHandlers(options!);
        builder.Services.AddControllers().AddApplicationPart(typeof(TestApp).Assembly).AddElladexModelValidation();

        await using var app = builder.Build();
        app.UseExceptionHandler();
        app.MapControllers();
        app.MapGet("/throw", () => thrower!());
        await app.StartAsync();

        var response = await app.GetTestClient().SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, response.Content.Headers.ContentType?.MediaType,
            JsonDocument.Parse(json).RootElement);
    }

    /// <summary>
    /// Вызывает <paramref name="thrower"/> в обработчике GET запроса
    /// </summary>
    public static Task<(int Status, string? ContentType, JsonElement Body)> ThrowAsync(
        Action thrower, Action<ErrorHandlingOptions>? options = null)
        => SendAsync(new HttpRequestMessage(HttpMethod.Get, "/throw"), options, thrower);
}
