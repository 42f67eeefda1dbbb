using System.Diagnostics.CodeAnalysis;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Исключение запрета изменять или использовать сущности, которых нет в компании пользователя
/// </summary>
internal class CompanyIdRestrictionException : CustomException
{
    /// <summary>
    /// Текст ошибки
    /// </summary>
    public const string ErrorMessage = "Ошибка использования данных другой компании.";

    /// <summary>
    /// Шаблон текста ошибки с идентификаторами компаний
    /// </summary>
    private const string ErrorMessageFormat = "Попытка использовать данные компании `{0}` для `{1}`";

    /// <inheritdoc />
    public override string ErrorTitle => ErrorMessage;

    /// <inheritdoc />
    public override string ErrorCode => "wrong_company_id";

    /// <summary>
    /// Инициализация <see cref="CompanyIdRestrictionException"/>
    /// </summary>
    public CompanyIdRestrictionException() : base(ErrorMessage)
    {
    }

    /// <summary>
    /// Инициализация <see cref="CompanyIdRestrictionException"/>
    /// </summary>
    /// <param name="message">сообщение об ошибке</param>
    public CompanyIdRestrictionException(string message) : base(message)
    {
    }
    
    /// <inheritdoc />
    public CompanyIdRestrictionException(string expectedCompanyId, string entityCompanyId)
        : base(string.Format(ErrorMessageFormat, entityCompanyId, expectedCompanyId))
    {
    }
}
