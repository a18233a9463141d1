/*
 * Defines the QR-carried pairing offer a desktop shows: pairing id, identity and ephemeral public
 * keys, a random nonce, LAN endpoint and validity window. The factory fills these from the
 * desktop's keys and 16 fresh random bytes. The challenge is written as compact JSON for the QR
 * code and parsed back on the companion. Both sides can call ComputeShortCode on the same
 * challenge to get matching digits for the user to compare.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Signatures;

namespace SolreVan.TrustedDeviceProtocol.Pairing;

/// <summary>
/// Desktop → QR content: identifies the LAN channel and prevents interception
/// by carrying the desktop identity and ephemeral public keys.
/// </summary>
public sealed class PairingChallenge
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("v")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("pid")]
    public required Guid PairingId { get; init; }

    [JsonPropertyName("idpk")]
    public required string DesktopIdentityPublicKeyBase64 { get; init; }

    [JsonPropertyName("ekpk")]
    public required string DesktopEphemeralPublicKeyBase64 { get; init; }

    [JsonPropertyName("nonce")]
    public required string NonceBase64 { get; init; }

    [JsonPropertyName("host")]
    public required string LanHost { get; init; }

    [JsonPropertyName("port")]
    public required int LanPort { get; init; }

    [JsonPropertyName("issuedAt")]
    public required DateTimeOffset IssuedAt { get; init; }

    [JsonPropertyName("expiresAt")]
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Expiry is inclusive: when now equals ExpiresAt the challenge already counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;

    public string ToQrPayload() => JsonSerializer.Serialize(this, JsonOptions);

    public static PairingChallenge FromQrPayload(string payload) =>
        JsonSerializer.Deserialize<PairingChallenge>(payload, JsonOptions)
        ?? throw new FormatException("QR payload did not contain a valid pairing challenge.");

    /// <summary>
    /// 6-digit verification code derived from the challenge. Display on the
    /// desktop and have the companion confirm it before completing pairing.
    /// </summary>
    public string ComputeShortCode()
    {
        // The code covers the id, both keys and the nonce, but not host, port or times.
        var material = $"{PairingId}|{DesktopIdentityPublicKeyBase64}|{DesktopEphemeralPublicKeyBase64}|{NonceBase64}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // The first four digest bytes are read as an unsigned integer in the machine's byte order
        // and reduced modulo one million, e.g. 4,294,967,295 % 1,000,000 = 967,295.
        var number = BitConverter.ToUInt32(digest, 0) % 1_000_000;
        // D6 pads with leading zeros, so 42 becomes 000042.
        return number.ToString("D6");
    }
}

public static class PairingChallengeFactory
{
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(2);

    public static PairingChallenge Create(
        DeviceSigningKey desktopIdentity,
        EphemeralKeyExchange desktopEphemeral,
        string lanHost,
        int lanPort,
        DateTimeOffset issuedAt,
        TimeSpan? lifetime = null)
    {
        // Both ends later decode this nonce and feed it to session key derivation, and the
        // companion's proof signs it.
        var nonce = RandomNumberGenerator.GetBytes(16);
        return new PairingChallenge
        {
            PairingId = Guid.NewGuid(),
            DesktopIdentityPublicKeyBase64 = desktopIdentity.ExportPublicKeyBase64(),
            DesktopEphemeralPublicKeyBase64 = desktopEphemeral.ExportPublicKeyBase64(),
            NonceBase64 = Convert.ToBase64String(nonce),
            LanHost = lanHost,
            LanPort = lanPort,
            IssuedAt = issuedAt,
            ExpiresAt = issuedAt + (lifetime ?? DefaultLifetime)
        };
    }
}
