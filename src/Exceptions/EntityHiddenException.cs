using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Запись скрыта и не может быть изменена
/// </summary>
public class EntityHiddenException : CustomException
{
    /// <summary>
    /// Текст ошибки
    /// </summary>
    public const string ErrorMessage = "Сущность {0} с ключом {1} скрыта и не может быть изменена";

    /// <inheritdoc/>
    public override int? HttpStatusCode => StatusCodes.Status409Conflict;

    /// <inheritdoc/>
    public override string ErrorTitle { get; } = "Сущность скрыта.";

    /// <inheritdoc/>
    public override string ErrorCode { get; } = "entity_hidden";

    /// <summary>
    /// Тип сущности, которая скрыта
    /// </summary>
    public System.Type EntityType { get; }

    /// <summary>
    /// Ключ сущности, которая скрыта
    /// </summary>
    public string Key { get; }

    /// <inheritdoc />
    public EntityHiddenException(System.Type entityType, Guid key)
        : base(string.Format(ErrorMessage, entityType.Name, key))
    { 
        // The status is 409 rather than a not-found status, because the record exists but is
        // hidden.
        EntityType = entityType;
        // The Guid is stored in the default "D" format, for example
        // "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
        Key = key.ToString();
    }

}
