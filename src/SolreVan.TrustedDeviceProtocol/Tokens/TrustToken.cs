using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreVan.SharedSecuritySDK.Signatures;

namespace SolreVan.TrustedDeviceProtocol.Tokens;

/// <summary>
/// A long-lived proof that the desktop application trusts a specific device. The desktop
/// issues the token at the end of a successful pairing and stores it alongside the device;
/// every subsequent lock command must present a token that re-verifies.
///
/// Canonical content (deterministic byte layout, version 1):
/// <code>
/// &lt;deviceId&gt; '|' &lt;scopeInt&gt; '|' &lt;issuedAtUnixMs&gt; '|' &lt;expiresAtUnixMs or "permanent"&gt;
/// </code>
/// Signed with the desktop identity key. A token granted with a time-limited trust window
/// will expire even if never revoked.
/// </summary>
public sealed class TrustToken
{
    [JsonPropertyName("deviceId")]
    public required Guid DeviceId { get; init; }

    [JsonPropertyName("scope")]
    public required TrustTokenScope Scope { get; init; }

    [JsonPropertyName("issuedAt")]
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>Null means the trust never time-expires (still subject to revocation).</summary>
    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// The signature covers CanonicalBytes, not this JSON. Reordering or reformatting the JSON does
    /// not affect verification.
    /// </summary>
    [JsonPropertyName("signature")]
    public required string SignatureBase64 { get; init; }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Any change to this layout invalidates every token already issued, because verification
    /// rebuilds these bytes from the fields. Example: "&lt;guid&gt;|2|&lt;issuedMs&gt;|permanent".
    /// </summary>
    private static byte[] CanonicalBytes(
        Guid deviceId,
        TrustTokenScope scope,
        DateTimeOffset issuedAt,
        DateTimeOffset? expiresAt)
    {
        // Only whole Unix milliseconds are signed. Sub-millisecond precision and the offset are
        // dropped, so the same instant under different offsets verifies identically.
        var expiresText = expiresAt is { } e ? e.ToUnixTimeMilliseconds().ToString() : "permanent";
        // The scope is signed as its integer value, so renumbering TrustTokenScope breaks existing
        // signatures.
        return Encoding.UTF8.GetBytes($"{deviceId}|{(int)scope}|{issuedAt.ToUnixTimeMilliseconds()}|{expiresText}");
    }

    public static TrustToken Issue(
        DeviceSigningKey desktopIdentity,
        Guid deviceId,
        TrustTokenScope scope,
        DateTimeOffset issuedAt,
        DateTimeOffset? expiresAt)
    {
        var signature = desktopIdentity.Sign(CanonicalBytes(deviceId, scope, issuedAt, expiresAt));
        return new TrustToken
        {
            DeviceId = deviceId,
            Scope = scope,
            IssuedAt = issuedAt,
            ExpiresAt = expiresAt,
            SignatureBase64 = Convert.ToBase64String(signature),
        };
    }

    /// <summary>Verifies the signature only (not revocation or expiry).</summary>
    public bool VerifySignature(string desktopIdentityPublicKeyBase64) =>
        DeviceSigningKey.Verify(
            desktopIdentityPublicKeyBase64,
            CanonicalBytes(DeviceId, Scope, IssuedAt, ExpiresAt),
            Convert.FromBase64String(SignatureBase64));

    /// <summary>
    /// A token counts as expired at the exact ExpiresAt instant. A null ExpiresAt never expires.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) =>
        ExpiresAt is { } expires && now >= expires;

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static TrustToken FromJson(string json) =>
        JsonSerializer.Deserialize<TrustToken>(json, JsonOptions)
        ?? throw new FormatException("Payload did not contain a valid trust token.");
}
