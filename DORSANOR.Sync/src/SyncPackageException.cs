/*
 * Exception carrying a message and, optionally, the inner exception that caused it.
 */
namespace DORSANOR.Sync;

public sealed class SyncPackageException : Exception
{
    public SyncPackageException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
