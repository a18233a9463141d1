/*
 * Event data pairing a finished unlock result with its session, both fixed at construction.
 */
namespace SolvaVia.Core.Models;

public sealed class AuthenticationResultEventArgs : EventArgs
{
    public AuthenticationResultEventArgs(Guid sessionId, UnlockResult result)
    {
        SessionId = sessionId;
        Result = result;
    }

    public Guid SessionId { get; }

    public UnlockResult Result { get; }
}
