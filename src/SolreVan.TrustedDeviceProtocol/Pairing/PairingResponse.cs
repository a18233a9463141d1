/*
 * Builds the companion's answer to a pairing challenge and lets the desktop check it. Create signs
 * the challenge's pairing id and nonce together with the companion's ephemeral key, using the
 * companion identity. The response carries that identity key, the ephemeral key, device details
 * and a biometric flag. The desktop passes its issued nonce to VerifyProofOfPossession, which
 * rebuilds the signed bytes from the response's own fields. ToJson and FromJson move the response
 * between the two sides.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;

namespace SolreVan.TrustedDeviceProtocol.Pairing;

/// <summary>Companion → desktop: identity proof + ephemeral key, signed nonce.</summary>
public sealed class PairingResponse
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("pid")]
    public required Guid PairingId { get; init; }

    [JsonPropertyName("deviceId")]
    public required Guid DeviceId { get; init; }

    [JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }

    /// <summary>
    /// Serialized as its number, since the options add no string enum converter.
    /// </summary>
    [JsonPropertyName("platform")]
    public required DevicePlatform Platform { get; init; }

    [JsonPropertyName("idpk")]
    public required string CompanionIdentityPublicKeyBase64 { get; init; }

    [JsonPropertyName("ekpk")]
    public required string CompanionEphemeralPublicKeyBase64 { get; init; }

    [JsonPropertyName("proof")]
    public required string ProofOfPossessionSignatureBase64 { get; init; }

    [JsonPropertyName("strongBiometricAvailable")]
    public bool StrongBiometricAvailable { get; init; }

    /// <summary>
    /// Signing the ephemeral key ties the key exchange to the identity key, so a substituted
    /// ephemeral key fails verification; device id, name, platform and the biometric flag are not
    /// signed.
    /// </summary>
    private static byte[] ProofBytes(Guid pairingId, string nonceBase64, string companionEphemeralPublicKeyBase64) =>
        Encoding.UTF8.GetBytes($"{pairingId}|{nonceBase64}|{companionEphemeralPublicKeyBase64}");

    public static PairingResponse Create(
        PairingChallenge challenge,
        IDeviceSigningIdentity companionIdentity,
        EphemeralKeyExchange companionEphemeral,
        Guid deviceId,
        string displayName,
        DevicePlatform platform,
        bool strongBiometricAvailable = false)
    {
        var ephemeralPublicKey = companionEphemeral.ExportPublicKeyBase64();
        // The ephemeral key is exported once and used for both the proof and the field, so the two
        // match.
        var proof = companionIdentity.Sign(ProofBytes(challenge.PairingId, challenge.NonceBase64, ephemeralPublicKey));

        return new PairingResponse
        {
            PairingId = challenge.PairingId,
            DeviceId = deviceId,
            DisplayName = displayName,
            Platform = platform,
            CompanionIdentityPublicKeyBase64 = companionIdentity.ExportPublicKeyBase64(),
            CompanionEphemeralPublicKeyBase64 = ephemeralPublicKey,
            ProofOfPossessionSignatureBase64 = Convert.ToBase64String(proof),
            StrongBiometricAvailable = strongBiometricAvailable
        };
    }

    /// <summary>
    /// True only when a signature by the carried identity key covers this PairingId, the given
    /// nonce and the carried ephemeral key. It proves possession of that key, not that the key
    /// belongs to a known device.
    /// </summary>
    public bool VerifyProofOfPossession(string expectedNonceBase64)
    {
        try
        {
            return DeviceSigningKey.Verify(
                CompanionIdentityPublicKeyBase64,
                ProofBytes(PairingId, expectedNonceBase64, CompanionEphemeralPublicKeyBase64),
                Convert.FromBase64String(ProofOfPossessionSignatureBase64));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Malformed base64 or a cryptographic failure is reported as an invalid proof rather
            // than thrown.
            return false;
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static PairingResponse FromJson(string json) =>
        JsonSerializer.Deserialize<PairingResponse>(json, JsonOptions)
        ?? throw new FormatException("Payload did not contain a valid pairing response.");
}
