namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Базовое пользовательское исключение, которое обрабатывает <see cref="CustomExceptionHandler"/>
/// </summary>
public abstract class CustomException : Exception
{
    /// <summary>
    /// Заголовок ошибки
    /// </summary>
    public abstract string ErrorTitle { get; }

    /// <summary>
    /// Код ошибки
    /// </summary>
    public abstract string ErrorCode { get; }

    /// <summary>
    /// HTTP статус ответа; если null, то статус ответа не меняется
    /// </summary>
    public virtual int? HttpStatusCode => null;

    /// <summary>
    /// Инициализация <see cref="CustomException"/>
    /// </summary>
    /// <param name="message">сообщение об ошибке</param>
    protected CustomException(string message) : base(message)
    {
    }

    /// <summary>
    /// Инициализация <see cref="CustomException"/>
    /// </summary>
    /// <param name="message">сообщение об ошибке</param>
    /// <param name="innerException">внутреннее исключение</param>
    protected CustomException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
