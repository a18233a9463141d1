using System.Security.Cryptography;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.SecureChannel;
using SolvaVia.Core.Enums;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>The kind of hardware credential the Desktop accepts for a biometric unlock.</summary>
public enum HardwareCredentialClass
{
    BiometricOrDevice
}

/// <summary>The challenge requirement that a device's protection level settles to.</summary>
public readonly record struct TrustSettlement(TrustedDeviceAuthorizationRequirement Requirement, HardwareCredentialClass CredentialClass)
{
    /// <summary>
    /// Only the Biometric level requires a biometric challenge; every other level settles to
    /// Standard.
    /// </summary>
    public static TrustSettlement Settle(TrustedDeviceProtectionLevel level, HardwareCredentialClass credentialClass) =>
        new(level == TrustedDeviceProtectionLevel.Biometric
            ? TrustedDeviceAuthorizationRequirement.Biometric
            : TrustedDeviceAuthorizationRequirement.Standard, credentialClass);
}

/// <summary>Why a biometric answer was refused.</summary>
public readonly record struct HardwareChallengeRejection(string Code);

/// <summary>Checks the biometric key's signature over the challenge the response echoes.</summary>
public static class HardwareChallengeVerifier
{
    /// <summary>
    /// Returns null when the signature checks out, otherwise a rejection.
    /// </summary>
    public static HardwareChallengeRejection? Verify(
        TrustedDeviceBiometricUnlockResponse response,
        string biometricPublicKeyBase64,
        TrustSettlement settlement)
    {
        // The challenge is rebuilt from the fields the response echoes, but the requirement comes
        // from the local settlement rather than from the response.
        var challenge = new TrustedDeviceUnlockAuthorization
        {
            Requirement = settlement.Requirement,
            ChallengeId = response.ChallengeId,
            DeviceId = response.DeviceId,
            AuthenticationSessionId = response.AuthenticationSessionId,
            NonceBase64 = response.NonceBase64,
            ExpiresAtUnixMilliseconds = response.ExpiresAtUnixMilliseconds,
        };

        // Malformed base64, unusable keys and crypto errors all map to the same code as a wrong
        // signature.
        try
        {
            return DeviceSigningKey.Verify(
                biometricPublicKeyBase64,
                challenge.BuildSigningPayload(),
                Convert.FromBase64String(response.SignatureBase64))
                ? null
                : new HardwareChallengeRejection("SIGNATURE_INVALID");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException or InvalidOperationException)
        {
            return new HardwareChallengeRejection("SIGNATURE_INVALID");
        }
    }
}
