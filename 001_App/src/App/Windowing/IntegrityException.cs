/*
 * Defines an exception type that carries a message and, optionally, the exception that caused it.
 */
namespace App.Windowing;

public sealed class IntegrityException : Exception
{
    public IntegrityException(string message) : base(message)
    {
    }

    public IntegrityException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
