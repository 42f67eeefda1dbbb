using System.Diagnostics.CodeAnalysis;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Обязательный параметр равен null
/// </summary>
public class RequiredNullException : CustomException
{
    /// <summary>
    /// Текст ошибки..
    /// </summary>
    private const string ErrorMessage = "Необходимый параметр {0} не указан.";

    /// <inheritdoc />
    public RequiredNullException() : base("Необходимый параметр не указан.")
    {
    }

    /// <inheritdoc />
    public RequiredNullException(string propertyName) : base(string.Format(ErrorMessage, propertyName))
    {
    }

    /// <inheritdoc />
    public override string ErrorTitle => "Ошибка не указанного параметра.";

    /// <inheritdoc />
    public override string ErrorCode => "validation";
}
