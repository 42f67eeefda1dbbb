using System.Diagnostics.CodeAnalysis;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Исключение для случая, когда не должно быть более одной записи по условию
/// </summary>
public class MustBeSingleException : CustomException
{
    /// <summary>
    /// The entity name fills {0}. The parameterless constructor uses its own fixed text instead of
    /// this template.
    /// </summary>
    private const string ErrorMessage = "Сущность `{0}` не должно быть более одного элемента";

    /// <inheritdoc />
    public MustBeSingleException() : base("Не должно быть более 1го элемента")
    {
    }

    /// <inheritdoc />
    public MustBeSingleException(string entityName) : base(string.Format(ErrorMessage, entityName))
    {
    }

    /// <inheritdoc />
    public override string ErrorTitle => "Ошибка единственной сущности.";

    /// <inheritdoc />
    public override string ErrorCode => "6";
}
