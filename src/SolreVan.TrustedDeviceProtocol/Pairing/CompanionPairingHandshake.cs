using SolreVan.SharedSecuritySDK.Derivation;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;

namespace SolreVan.TrustedDeviceProtocol.Pairing;

/// <summary>
/// Companion-side pairing logic (pure SDK + protocol + secure channel, no OS
/// deps — apps that embed this assembly reuse it directly). Builds the proof
/// response AND the shared session in one step so a companion cannot "respond"
/// without ever holding a usable session, and a desktop never sees the response
/// without a matching session existing on the companion.
/// </summary>
public static class CompanionPairingHandshake
{
    /// <summary>
    /// Derives the same session as PairingSession.ProcessResponse on the desktop. It uses the
    /// companion's ephemeral key against the desktop ephemeral key from the challenge, with the
    /// challenge nonce, so both ends arrive at matching keys. A malformed nonce throws
    /// FormatException.
    /// </summary>
    public static (PairingResponse Response, SessionKeyMaterial Session) Begin(
        PairingChallenge challenge,
        IDeviceSigningIdentity companionIdentity,
        EphemeralKeyExchange companionEphemeral,
        Guid deviceId,
        string displayName,
        DevicePlatform platform,
        bool strongBiometricAvailable = false)
    {
        var response = PairingResponse.Create(
            challenge, companionIdentity, companionEphemeral, deviceId, displayName, platform, strongBiometricAvailable);

        var sharedSecret = companionEphemeral.DeriveSharedSecret(challenge.DesktopEphemeralPublicKeyBase64);
        var nonce = Convert.FromBase64String(challenge.NonceBase64);
        var session = SessionKeyMaterial.Derive(sharedSecret, nonce);

        return (response, session);
    }
}
