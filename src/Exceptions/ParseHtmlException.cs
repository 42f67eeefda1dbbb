using System.Diagnostics.CodeAnalysis;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Исключение парсинга html
/// </summary>
public class ParseHtmlException : CustomException
{
    /// <inheritdoc />
    public override string ErrorTitle { get; } = "Ошибка парсинга HTML.";

    /// <inheritdoc />
    public override string ErrorCode { get; } = "7";

    /// <inheritdoc />
    public ParseHtmlException(Exception innerException) : base("При парсинге HTML произошла ошибка", innerException)
    {
    }
}
