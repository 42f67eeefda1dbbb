/*
 * Reports a failure to get data from an external service. The service name is kept apart from the
 * composed message so it can be read on its own.
 */
using System.Diagnostics.CodeAnalysis;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Исключение для внешних сервисов
/// </summary>
public class ExternalServiceException : CustomException
{
    /// <summary>
    /// {0} takes the service name and {1} the caller's error text. For example, ("Billing",
    /// "timeout") yields "...сервиса `Billing`: timeout".
    /// </summary>
    private const string ErrorMessage = "Произошла ошибка при получении данных от сервиса `{0}`: {1}";

    /// <inheritdoc />
    public override string ErrorTitle => "Ошибка получения данных от внешнего сервиса.";

    /// <inheritdoc />
    public override string ErrorCode => "external_api_error";

    /// <summary>
    /// Название сервиса (<see cref="System.Type.FullName"/>)
    /// </summary>
    public string ServiceName { get; set; }

    /// <inheritdoc />
    public ExternalServiceException(string serviceName, string errorMessage)
        : base(string.Format(ErrorMessage, serviceName, errorMessage))
    {
        ServiceName = serviceName;
    }
}
