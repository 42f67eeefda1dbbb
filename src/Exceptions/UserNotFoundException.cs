/*
 * Signals a missing user. The message is either generic, supplied by the caller, or built from the
 * user's Guid, and the last form can also wrap an inner exception.
 */
using System.Diagnostics.CodeAnalysis;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Исключение, если пользователь не найден
/// </summary>
public class UserNotFoundException : CustomException
{
    /// <summary>
    /// Both Guid constructors use this template, putting the Guid's default text form between the
    /// single quotes.
    /// </summary>
    private const string ErrorMessage = "Пользователь с ИД '{0}' не найден.";

    /// <inheritdoc />
    public override string ErrorTitle { get; } = "Пользователь не найден.";

    /// <inheritdoc />
    public override string ErrorCode { get; } = "user_not_found";

    /// <inheritdoc />
    public UserNotFoundException() : base("Пользователь не найден.")
    {
    }

    /// <inheritdoc />
    public UserNotFoundException(string message) : base(message)
    {
    }

    /// <inheritdoc />
    public UserNotFoundException(Guid userId) : base(string.Format(ErrorMessage, userId))
    {
    }

    /// <inheritdoc />
    public UserNotFoundException(Guid userId, Exception ex) : base(string.Format(ErrorMessage, userId), ex)
    {
    }
}
