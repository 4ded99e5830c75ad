using System;

namespace Plugin.App.Exceptions;

/// <summary>
/// Ошибка отмены операции плагином
/// </summary>
public class CancelOperationException : Exception
{
    /// <inheritdoc />
    public CancelOperationException()
    {
    }

    /// <inheritdoc />
    public CancelOperationException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public CancelOperationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
