/*
 * Holds the secret typed for one unlock attempt, together with a session id and a provider type,
 * in a private char array copied at creation. Dispose wipes that array, and any later read of the
 * credential throws, so callers must finish with Credential before disposing.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Contient la saisie sensible le temps de la vérification.
/// Disposez l'instance lorsque la requête est terminée.
/// </summary>
public sealed class UnlockRequest : IDisposable
{
    private char[]? _credential;

    private UnlockRequest(
        Guid sessionId,
        AuthenticationProviderType providerType,
        ReadOnlySpan<char> credential)
    {
        SessionId = sessionId;
        ProviderType = providerType;
        // Copies the span into an array the request owns, so it can be zeroed later regardless of
        // what happens to the caller's buffer.
        _credential = credential.ToArray();
    }

    public Guid SessionId { get; }

    public AuthenticationProviderType ProviderType { get; }

    public int CredentialLength => GetCredential().Length;

    /// <summary>
    /// Wraps the internal array rather than a copy, so memory kept past Dispose reads zeros.
    /// </summary>
    public ReadOnlyMemory<char> Credential => GetCredential();

    public static UnlockRequest Create(UnlockSession session, ReadOnlySpan<char> credential)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new UnlockRequest(session.Id, session.ProviderType, credential);
    }

    /// <summary>
    /// Lets the provider type differ from the session's; the first overload reuses the session's
    /// own provider type.
    /// </summary>
    public static UnlockRequest Create(
        UnlockSession session,
        AuthenticationProviderType providerType,
        ReadOnlySpan<char> credential)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new UnlockRequest(session.Id, providerType, credential);
    }

    public void Dispose()
    {
        // Swapping in null atomically means only one caller obtains the array, so repeated or
        // concurrent Dispose calls clear it once and later calls do nothing.
        var credential = Interlocked.Exchange(ref _credential, null);
        if (credential is not null)
        {
            Array.Clear(credential);
        }
    }

    /// <summary>
    /// A null array marks the disposed state; CredentialLength and Credential both route through
    /// here and so throw ObjectDisposedException after Dispose.
    /// </summary>
    private char[] GetCredential()
        => _credential ?? throw new ObjectDisposedException(nameof(UnlockRequest));
}
