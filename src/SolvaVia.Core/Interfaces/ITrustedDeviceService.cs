/*
 * Devices exposes the trusted-device list, and DevicesChanged signals a change without any data.
 * AddAsync enrolls a device. Every other method targets one device by Guid: to rename it, set its
 * permissions or protection level, record biometric availability or a biometric key, record
 * security-key use, or suspend, resume, revoke or delete it.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITrustedDeviceService
{
    event EventHandler? DevicesChanged;

    IReadOnlyList<TrustedDevice> Devices { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Only friendlyName, deviceType, permanentTrust and trustDuration are required. The rest
    /// default to Unlock permissions, Standard protection, Unknown biometric availability, a
    /// signature counter of zero, and null keys, credential id, user handle and device id. Because
    /// cancellationToken comes last after many optional parameters, name it when leaving the others
    /// at their defaults.
    /// </summary>
    Task<TrustedDevice> AddAsync(
        string friendlyName,
        TrustedDeviceType deviceType,
        bool permanentTrust,
        TimeSpan? trustDuration,
        TrustedDevicePermissions devicePermissions = TrustedDevicePermissions.Unlock,
        string? publicKeyBase64 = null,
        Guid? deviceId = null,
        string? credentialIdBase64 = null,
        string? fido2UserHandleBase64 = null,
        uint fido2SignatureCounter = 0,
        TrustedDeviceProtectionLevel protectionLevel = TrustedDeviceProtectionLevel.Standard,
        TrustedDeviceBiometricAvailability biometricAvailability =
            TrustedDeviceBiometricAvailability.Unknown,
        string? biometricPublicKeyBase64 = null,
        CancellationToken cancellationToken = default);

    Task RenameAsync(
        Guid deviceId,
        string friendlyName,
        CancellationToken cancellationToken = default);

    Task UpdatePermissionsAsync(
        Guid deviceId,
        TrustedDevicePermissions devicePermissions,
        CancellationToken cancellationToken = default);

    Task UpdateProtectionLevelAsync(
        Guid deviceId,
        TrustedDeviceProtectionLevel protectionLevel,
        CancellationToken cancellationToken = default);

    Task ReportBiometricAvailabilityAsync(
        Guid deviceId,
        TrustedDeviceBiometricAvailability availability,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the public key as a Base64 string, in the same form as biometricPublicKeyBase64 in
    /// AddAsync.
    /// </summary>
    Task RegisterBiometricCredentialAsync(
        Guid deviceId,
        string publicKeyBase64,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a credential id and a signature counter, the same pair AddAsync accepts at enrollment
    /// as credentialIdBase64 and fido2SignatureCounter.
    /// </summary>
    Task RecordSecurityKeyUseAsync(
        Guid deviceId,
        string credentialIdBase64,
        uint signatureCounter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The four lifecycle calls below take only the device Guid and return no result.
    /// </summary>
    Task SuspendAsync(Guid deviceId, CancellationToken cancellationToken = default);

    Task ResumeAsync(Guid deviceId, CancellationToken cancellationToken = default);

    Task RevokeAsync(Guid deviceId, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid deviceId, CancellationToken cancellationToken = default);
}
