/*
 * Signals a month number outside 1–12. No value is passed in, so the message never shows the bad
 * number.
 */
using System.Diagnostics.CodeAnalysis;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Некорректное значечение номера месяца
/// </summary>
public class InvalidMonthNumberException : CustomException
{
    /// <summary>
    /// This is the only constructor's argument, so every instance carries this message.
    /// </summary>
    private const string Error = "Значение номера месяца должно быть от 1 до 12 включительно";

    /// <inheritdoc />
    public override string ErrorTitle { get; } = "Некорректное значение месяца.";

    /// <inheritdoc />
    public override string ErrorCode { get; } = "5";

    /// <inheritdoc />
    public InvalidMonthNumberException() : base(Error)
    {
    }
}
