/*
 * Immutable records for a pairing request shown to the owner and the owner's decision, with
 * defaults filling in what callers omit.
 */
using System;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// Strong biometrics default to unavailable, and the purpose defaults to a temporary web companion.
/// </summary>
public sealed record PairingApprovalRequest(
    Guid PairingId,
    string DisplayName,
    DevicePlatform Platform,
    string ShortCode,
    bool StrongBiometricAvailable = false,
    PairingPurpose Purpose = PairingPurpose.WebCompanionTemporary);

/// <summary>
/// Omitted arguments give Standard protection and the unlock, lock and two view permissions,
/// combined with bitwise OR.
/// </summary>
public sealed record OwnerApprovalDecision(
    bool Approved,
    TrustDuration Duration,
    TrustedDeviceProtectionLevel ProtectionLevel =
        TrustedDeviceProtectionLevel.Standard,
    TrustedDevicePermissions Permissions =
        TrustedDevicePermissions.Unlock |
        TrustedDevicePermissions.Lock |
        TrustedDevicePermissions.ViewProtectionStatus |
        TrustedDevicePermissions.ViewDevices);
