namespace Elladex.ErrorHandling;

/// <summary>
/// Класс для настройки обработчиков исключений
/// </summary>
public class ErrorHandlingOptions
{
    /// <summary>
    /// Признак вывода кратких деталей ошибки в теле ответа
    /// </summary>
    public bool PrintErrorDetails { get; set; }

    /// <summary>
    /// Фильтры пространств имен для исключения фреймов из стектрейса ответа
    /// </summary>
    public string[] GlobalExceptionTraceFilters { get; set; } = System.Array.Empty<string>();
}
