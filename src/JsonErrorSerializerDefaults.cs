using System.Text.Encodings.Web;
using System.Text.Json;

namespace Elladex.ErrorHandling;

public static class JsonErrorSerializerDefaults
{
    /// <summary>
    /// Настраивает сериализацию значения ошибки в JSON
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
    {
        // ProblemDetails declares fixed JSON names for title, status and detail, and its
        // extensions are extension data. The snake_case policy therefore renames none of these
        // keys.
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
            // Использовать для ключей в JSON нотацию Snake Case
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            // Не преобразовывать некорректные символы
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }

    /// <summary>
    /// One shared instance is used for every response. JsonSerializerOptions becomes read-only
    /// after first use, so configure it only in CreateOptions.
    /// </summary>
    public static JsonSerializerOptions DefaultOptions { get; } = CreateOptions();
}
