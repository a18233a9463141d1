/*
 * Builds and checks a browser's request to resume a trusted-device session. Create picks a 16-byte
 * random nonce, exports the companion's ephemeral key and signs device id, nonce and that key with
 * the companion identity key. The server calls VerifyProof with the identity key it holds for
 * DeviceId. ReplayFingerprint gives a stable hash of the whole request for recognizing one already
 * seen.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Signatures;

namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <summary>
/// Browser request for bound trusted-device session resume. There is no pairing
/// token or shared resume secret: the fresh signature proves possession
/// of the registered companion identity key.
/// </summary>
public sealed class WebSessionResumeRequest
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("deviceId")]
    public required Guid DeviceId { get; init; }

    [JsonPropertyName("ekpk")]
    public required string CompanionEphemeralPublicKeyBase64 { get; init; }

    [JsonPropertyName("nonce")]
    public required string NonceBase64 { get; init; }

    [JsonPropertyName("proof")]
    public required string ProofSignatureBase64 { get; init; }

    /// <summary>
    /// Same layout as the pairing proof, with the device id in place of the pairing id.
    /// </summary>
    private static byte[] ProofBytes(Guid deviceId, string nonceBase64, string companionEphemeralPublicKeyBase64) =>
        Encoding.UTF8.GetBytes($"{deviceId}|{nonceBase64}|{companionEphemeralPublicKeyBase64}");

    public static WebSessionResumeRequest Create(
        Guid deviceId,
        DeviceSigningKey companionIdentity,
        EphemeralKeyExchange companionEphemeral)
    {
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var publicKey = companionEphemeral.ExportPublicKeyBase64();
        var proof = companionIdentity.Sign(ProofBytes(deviceId, nonce, publicKey));
        return new WebSessionResumeRequest
        {
            DeviceId = deviceId,
            CompanionEphemeralPublicKeyBase64 = publicKey,
            NonceBase64 = nonce,
            ProofSignatureBase64 = Convert.ToBase64String(proof)
        };
    }

    public bool VerifyProof(string companionIdentityPublicKeyBase64)
    {
        // Any nonce that is not exactly 16 bytes is refused. Unlike the pairing verifiers,
        // malformed base64 here throws FormatException to the caller instead of returning false.
        if (Convert.FromBase64String(NonceBase64).Length != 16)
        {
            return false;
        }

        // Exceptions from DeviceSigningKey.Verify also propagate, since nothing is caught.
        return DeviceSigningKey.Verify(
            companionIdentityPublicKeyBase64,
            ProofBytes(DeviceId, NonceBase64, CompanionEphemeralPublicKeyBase64),
            Convert.FromBase64String(ProofSignatureBase64));
    }

    /// <summary>
    /// Hex SHA-256 over all four fields: a byte-identical resend gives the same 64-character value,
    /// while a new nonce changes it.
    /// </summary>
    public string ReplayFingerprint()
    {
        var material = $"{DeviceId}|{NonceBase64}|{CompanionEphemeralPublicKeyBase64}|{ProofSignatureBase64}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static WebSessionResumeRequest FromJson(string json) =>
        JsonSerializer.Deserialize<WebSessionResumeRequest>(json, JsonOptions)
        ?? throw new FormatException("Payload did not contain a valid Web session resume request.");
}
