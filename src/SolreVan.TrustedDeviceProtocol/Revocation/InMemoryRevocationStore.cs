using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace SolreVan.TrustedDeviceProtocol.Revocation;

/// <summary>
/// Immediate, thread-safe revocation store. Suitable as a default and for tests;
/// a persistent implementation can follow the same interface.
/// </summary>
public sealed class InMemoryRevocationStore : IRevocationStore
{
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _revoked = new();

    public Task<bool> IsRevokedAsync(Guid deviceId) => Task.FromResult(_revoked.ContainsKey(deviceId));

    public Task RevokeAsync(Guid deviceId, DateTimeOffset revokedAt)
    {
        // Revoking the same id again overwrites the stored time with the latest one. All state
        // lives in memory and is lost when the process ends.
        _revoked[deviceId] = revokedAt;
        return Task.CompletedTask;
    }
}
