using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.ErrorHandling.Extensions;

/// <summary>
/// Расширения для <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Регистрация обработчика исключений в Центре обработчиков.
    /// <p>Внимание! Подобную обработку ошибок нужно регистрировать перед <see cref="ExceptionHandlerMiddleware"/>.</p>
    /// </summary>
    /// <param name="services"><see cref="IServiceCollection"/>.</param>
    /// <param name="configureOptions">
    /// Параметры обработки ошибок <see cref="ErrorHandlingOptions"/>.
    /// </param>
    /// <returns><see cref="IServiceCollection"/>.</returns>
    public static IServiceCollection AddErrorHandlers(
        this IServiceCollection services,
        Action<ErrorHandlingOptions> configureOptions = null!)
    {
        // The options are built once, at registration time. Later changes to the configure
        // delegate do not affect the singleton instance.
        var errorHandlingOptions = new ErrorHandlingOptions();
        
        if (configureOptions is not null)
        {
            configureOptions(errorHandlingOptions);
        }
        
        services.AddSingleton(errorHandlingOptions);
        
        // Handlers are tried in registration order, and the first one that returns true ends the
        // chain. More specific handlers must stay ahead of GlobalExceptionHandler, which is last.
        return services
            .AddProblemDetails()
            .AddExceptionHandler<TenantFrozenExceptionHandler>()
            .AddExceptionHandler<OperationCancelledExceptionHandler>()
            .AddExceptionHandler<ConcurrencyExceptionHandler>()
            .AddExceptionHandler<DatabaseExceptionHandler>()
            .AddExceptionHandler<ValidationExceptionHandler>()
            .AddExceptionHandler<CustomExceptionHandler>()
            .AddExceptionHandler<GlobalExceptionHandler>();
    }
}
