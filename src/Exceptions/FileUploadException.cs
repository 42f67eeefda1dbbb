using System.Diagnostics.CodeAnalysis;

namespace Elladex.ErrorHandling.Exceptions;

/// <summary>
/// Исключение выгрузки файла
/// </summary>
public class FileUploadException : CustomException
{
    /// <inheritdoc />
    public override string ErrorTitle { get; } = "Ошибка выгрузки файла.";

    /// <inheritdoc />
    public override string ErrorCode { get; } = "4";

    /// <inheritdoc />
    public FileUploadException(string message) : base(message)
    {
    }
}
