using SolreVan.TrustedDeviceProtocol.DeviceIdentity;
using SolreVan.TrustedDeviceProtocol.Revocation;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.Desktop.Pairing.Integration;

/// <summary>
/// Maps the protocol contract's trust duration onto the Core service's existing vocabulary.
/// </summary>
public static class TrustDurationMapping
{
    /// <summary>
    /// The Core service's (bool permanent, TimeSpan? duration) pair.
    ///
    /// SingleSession has no representation there and throws: a provider must never opt into
    /// surviving a Desktop restart as if the user had chosen an expiry.
    /// </summary>
    public static (bool IsPermanentTrust, TimeSpan? Duration) ToCoreTrust(TrustDuration duration)
    {
        // Permanent is handled before ToTimeSpan, so it never reaches the throw below.
        if (duration == TrustDuration.Permanent)
        {
            return (true, null);
        }

        // Any duration whose ToTimeSpan yields null throws here instead of being mapped to an
        // expiry.
        var span = duration.ToTimeSpan();
        return span is { } value
            ? (false, value)
            : throw new ArgumentOutOfRangeException(
                nameof(duration), duration,
                "SingleSession has no persisted-device representation; callers must not persist it.");
    }
}

/// <summary>
/// Presents Core's TrustedDevice records through the shared stack's neutral revocation seam.
///
/// RevokeAsync ignores the moment: Core's revoke stamps its own clock. The moment parameter
/// is present because the contract carries it.
/// </summary>
public sealed class TrustedDeviceServiceRevocationAdapter : IRevocationStore
{
    private readonly ITrustedDeviceService _trustedDeviceService;

    public TrustedDeviceServiceRevocationAdapter(ITrustedDeviceService trustedDeviceService)
    {
        _trustedDeviceService = trustedDeviceService;
    }

    public Task<bool> IsRevokedAsync(Guid deviceId)
    {
        // Reads Core's Devices list on every call. If several records share an id, only the first
        // one decides.
        var device = _trustedDeviceService.Devices.FirstOrDefault(d => d.DeviceId == deviceId);

        // Unknown or not active means revoked: forgetting a device locally must remove its authority.
        return Task.FromResult(!(device is not null && device.DeviceStatus == SolvaVia.Core.Enums.TrustedDeviceStatus.Active));
    }

    /// <summary>
    /// Core's task is returned as is, so a failed revoke surfaces to the caller.
    /// </summary>
    public Task RevokeAsync(Guid deviceId, DateTimeOffset revokedAt) => _trustedDeviceService.RevokeAsync(deviceId);
}
