namespace SolvaVia.Infrastructure.RecoveryMedia;

// A recovery drive could not be read or written (removed, locked, damaged).
public sealed class RecoveryMediaIoException : IOException
{
    /// <summary>
    /// Derives from IOException, so existing IOException handlers still catch it.
    /// </summary>
    public RecoveryMediaIoException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
