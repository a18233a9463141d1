using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Application-facing lifecycle and verification service.  Enrollment stores
/// only the provider's public material; no private key or user secret enters
/// the service.  A verification outcome never declares success merely because
/// a physical device is detected.
/// </summary>
public interface IHardwareSecurityKeyService
{
    Task<HardwareSecurityKeyPlatformAvailability> GetPlatformAvailabilityAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enrollment returns a TrustedDevice; the other calls address a key by its Guid.
    /// </summary>
    Task<TrustedDevice> EnrollAsync(string friendlyName, CancellationToken cancellationToken = default);
    Task<HardwareSecurityKeyAssertionResult> VerifyAsync(
        Guid deviceId,
        CancellationToken cancellationToken = default);

    /// <summary>Selects an enrolled key by credential ID, not by key ordinal.</summary>
    Task<HardwareSecurityKeyAssertionResult> VerifyAnyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Suspend, reactivate, revoke and delete are separate steps. TrustedDeviceStatus has Active,
    /// Suspended and Revoked; deletion has no status value.
    /// </summary>
    Task SuspendAsync(Guid deviceId, CancellationToken cancellationToken = default);
    Task ReactivateAsync(Guid deviceId, CancellationToken cancellationToken = default);
    Task RevokeAsync(Guid deviceId, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid deviceId, CancellationToken cancellationToken = default);
}
