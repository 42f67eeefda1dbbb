/*
 * Defines the not-found error, which carries the entity type, the key as text and, optionally, the
 * property name. The Guid and string constructors fill the same template from the type's short
 * name and the key. For example, typeof(Order) with key "42" gives "Сущность Order не найдена по
 * ключу 42". The three-argument constructor chains to the string one, then adds the property name.
 */
namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Запись не найдена
/// </summary>
public class EntityNotFoundException : CustomException
{
    /// <summary>
    /// Текст ошибки
    /// </summary>
    public const string ErrorMessage = "Сущность {0} не найдена по ключу {1}";
    
    /// <inheritdoc/>
    public override string ErrorTitle { get; } = "Сущность не найдена.";

    /// <inheritdoc/>
    public override string ErrorCode { get; } = "not_found";

    /// <summary>
    /// Ключ сущности
    /// </summary>
    public string Key { get; set; }
    
    /// <summary>
    /// Имя свойства
    /// </summary>
    public string? PropertyName { get; set; }
    
    /// <summary>
    /// Тип сущности
    /// </summary>
    public System.Type EntityType { get; set; }

    /// <inheritdoc />
    public EntityNotFoundException(System.Type entityType, string key)
        : base(string.Format(ErrorMessage, entityType.Name, key))
    { 
        EntityType = entityType;
        Key = key;
    }

    /// <inheritdoc />
    public EntityNotFoundException(System.Type entityType, Guid key)
        : base(string.Format(ErrorMessage, entityType.Name, key))
    {
        EntityType = entityType;
        // The Guid key is stored in its default ToString form, the same text that appears in the
        // message.
        Key = key.ToString();
    }
    
    /// <inheritdoc />
    public EntityNotFoundException(System.Type entityType, string key, string propertyName) : this(entityType, key)
    {
        // This runs after the chained constructor has set the type and key. With the other
        // constructors PropertyName stays null.
        PropertyName = propertyName;
    }
}
