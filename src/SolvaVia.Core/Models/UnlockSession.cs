/*
 * Represents one unlock request opened at a given time, identified by a fresh GUID and bound to a
 * provider type.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Session de demande de déverrouillage. Aucun secret n'est conservé.
/// </summary>
public sealed class UnlockSession
{
    private UnlockSession(
        Guid id,
        DateTimeOffset startedAt,
        AuthenticationProviderType providerType)
    {
        Id = id;
        StartedAt = startedAt;
        ProviderType = providerType;
    }

    public Guid Id { get; }

    public DateTimeOffset StartedAt { get; }

    public AuthenticationProviderType ProviderType { get; }

    /// <summary>
    /// Each call generates a new random identifier; the start time comes from the caller rather
    /// than a clock, and the provider defaults to Password.
    /// </summary>
    public static UnlockSession Create(
        DateTimeOffset startedAt,
        AuthenticationProviderType providerType = AuthenticationProviderType.Password)
        => new(Guid.NewGuid(), startedAt, providerType);
}
