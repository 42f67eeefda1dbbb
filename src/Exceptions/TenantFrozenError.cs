using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Тело ответа <c>423 Locked</c> на время переноса БД компании
/// </summary>
public static class TenantFrozenError
{
    /// <summary>
    /// Неизменное тело ответа для <see cref="TenantFrozenExceptionHandler"/>
    /// </summary>
    public static ProblemDetails Body { get; } = new()
    {
        Status = StatusCodes.Status423Locked,
        Title = "Компания временно недоступна на время переноса данных.",
        Extensions =
        {
            // Код ошибки
            ["errorCode"] = "tenant_frozen"
        }
    };
}
