using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Provider contract for security-key ceremonies. Implementations must keep
/// the entire ceremony behind <see cref="HardwareSecurityKeyEnrollmentResult"/>
/// or <see cref="HardwareSecurityKeyAssertionResult"/>: no raw FIDO/WebAuthn,
/// USB/HID, NFC, or BLE exception and no challenge, signature, credential id,
/// public key, attestation, or key handle may cross this boundary.  A v2
/// implementation is responsible for nonce freshness and signature counters.
/// </summary>
public interface IHardwareSecurityKeyProvider
{
    string ProviderName { get; }

    Task<HardwareSecurityKeyPlatformAvailability> GetAvailabilityAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enrollment and verification both use request and result types, so no protocol detail appears
    /// in these signatures.
    /// </summary>
    Task<HardwareSecurityKeyEnrollmentResult> EnrollAsync(
        HardwareSecurityKeyEnrollmentRequest request,
        CancellationToken cancellationToken = default);

    Task<HardwareSecurityKeyAssertionResult> VerifyAsync(
        HardwareSecurityKeyAssertionRequest request,
        CancellationToken cancellationToken = default);
}
