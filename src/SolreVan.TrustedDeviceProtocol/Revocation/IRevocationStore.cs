using System.Threading.Tasks;

namespace SolreVan.TrustedDeviceProtocol.Revocation;

/// <summary>
/// Holds the revocation state of trusted device ids.
/// </summary>
public interface IRevocationStore
{
    /// <summary>
    /// The contract has no way to clear a revocation once it is recorded.
    /// </summary>
    Task<bool> IsRevokedAsync(Guid deviceId);

    Task RevokeAsync(Guid deviceId, DateTimeOffset revokedAt);
}
