using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Elladex.ErrorHandling.Extensions;

/// <summary>
/// Расширения для класса <see cref="Exception"/>
/// </summary>
public static class ExceptionExtensions
{
    private const string ErrorCodeKey = "errorCode";
    
    /// <summary>
    /// Добавляет в <see cref="Exception.Data"/> кодировку исключения
    /// </summary>
    /// <param name="exception">Исключение</param>
    /// <returns>Обогощенное исключение</returns>
    public static Exception AddErrorCode(this Exception exception)
    {
        // The code is the SHA-1 of exception.ToString(). That text includes the stack trace, so
        // the same message thrown from different places gives different codes.
        using var sha1 = SHA1.Create();
        var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(exception.ToString()));
        // Only the first 5 bytes are used, and "x" does not pad with zeros, so the code is 5 to 10
        // characters long. For example, bytes 0A FF 01 10 B2 give "aff110b2".
        var hashString = string.Concat(hash[..5].Select(b => b.ToString("x")));
        
        exception.Data[ErrorCodeKey] = hashString;
        return exception;
    }

    /// <summary>
    /// Достать идентификатор ошибки из обогащенного исключения
    /// </summary>
    /// <param name="exception">Исключение</param>
    /// <returns>Идентификатор ошибки в виде строки</returns>
    public static string GetErrorCode(this Exception exception)
        => (string)exception.Data[ErrorCodeKey]!;
}
