namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Компания заморожена на время переноса её БД
/// </summary>
public class TenantFrozenException : Exception
{
    /// <summary>
    /// Идентификатор замороженной компании
    /// </summary>
    public Guid CompanyId { get; }

    /// <summary>
    /// Инициализация <see cref="TenantFrozenException"/>
    /// </summary>
    /// <param name="companyId">идентификатор компании</param>
    public TenantFrozenException(Guid companyId)
        : base($"Компания {companyId} заморожена на время переноса базы данных.")
    {
        CompanyId = companyId;
    }
}
