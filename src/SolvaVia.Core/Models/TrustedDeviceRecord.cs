/*
 * Describes one trusted device: identity, type, association and last-seen times, trust duration or
 * permanent trust, status and permissions. When omitted, the trailing key, credential and
 * biometric fields default to null, zero, Standard or Unknown.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record TrustedDeviceRecord(
    Guid DeviceId,
    string FriendlyName,
    TrustedDeviceType DeviceType,
    DateTimeOffset AssociationDate,
    DateTimeOffset? LastSeen,
    long? TrustDurationTicks,
    bool PermanentTrust,
    TrustedDeviceStatus DeviceStatus,
    TrustedDevicePermissions DevicePermissions,
    string? PublicKeyBase64 = null,
    string? CredentialIdBase64 = null,
    string? Fido2UserHandleBase64 = null,
    uint Fido2SignatureCounter = 0,
    TrustedDeviceProtectionLevel ProtectionLevel = TrustedDeviceProtectionLevel.Standard,
    TrustedDeviceBiometricAvailability BiometricAvailability = TrustedDeviceBiometricAvailability.Unknown,
    string? BiometricPublicKeyBase64 = null);
