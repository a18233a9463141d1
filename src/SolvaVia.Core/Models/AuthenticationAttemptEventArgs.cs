/*
 * Event data identifying the session an authentication attempt belongs to and the provider type
 * attempting it, both fixed at construction.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed class AuthenticationAttemptEventArgs : EventArgs
{
    public AuthenticationAttemptEventArgs(Guid sessionId, AuthenticationProviderType providerType)
    {
        SessionId = sessionId;
        ProviderType = providerType;
    }

    public Guid SessionId { get; }

    public AuthenticationProviderType ProviderType { get; }
}
