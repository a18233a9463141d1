/*
 * Builds and checks a signed LAN announcement carrying a desktop's display name, public key, host,
 * port and broadcast time. Create exports the desktop's public key and signs a pipe-joined string
 * of all five values. IsAuthentic then checks that the carried key equals the key the caller
 * already expects and that the timestamp is fresh. It rebuilds the same string from the received
 * fields and verifies the signature against that expected key. ToPayload and FromPayload move the
 * beacon as web-style JSON, and each side recomputes SignedBytes from the fields it holds.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreVan.TrustedDeviceProtocol.Pairing;
using SolreVan.SharedSecuritySDK.Signatures;

namespace SolreVan.TrustedDeviceProtocol.Discovery;

/// <summary>
/// Unauthenticated LAN announcement emitted by an already paired desktop.
/// It lets a companion discover a current host/port, but authenticates those
/// details by verifying the expected desktop identity key's signature.
/// A beacon does not itself grant protected-state access.
/// </summary>
public sealed class LocalBeacon
{
    public static readonly TimeSpan DefaultMaximumAge = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan DefaultClockSkewTolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Web defaults read property names case-insensitively and accept numbers written as strings;
    /// the explicit JsonPropertyName attributes fix the wire keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("desktopDisplayName")]
    public required string DesktopDisplayName { get; init; }

    [JsonPropertyName("desktopIdentityPublicKey")]
    public required string DesktopIdentityPublicKeyBase64 { get; init; }

    [JsonPropertyName("host")]
    public required string Host { get; init; }

    [JsonPropertyName("port")]
    public required int Port { get; init; }

    [JsonPropertyName("broadcastAt")]
    public required DateTimeOffset BroadcastAt { get; init; }

    [JsonPropertyName("sig")]
    public required string SignatureBase64 { get; init; }

    /// <summary>
    /// A fixed tag is prefixed and BroadcastAt is reduced to Unix milliseconds, so any precision
    /// finer than a millisecond is not covered by the signature.
    /// </summary>
    private static byte[] SignedBytes(
        string desktopDisplayName,
        string desktopIdentityPublicKeyBase64,
        string host,
        int port,
        DateTimeOffset broadcastAt) =>
        Encoding.UTF8.GetBytes(
            $"solvavia.beacon.v1|{desktopDisplayName}|{desktopIdentityPublicKeyBase64}|{host}|{port}|{broadcastAt.ToUnixTimeMilliseconds()}");

    /// <summary>
    /// Signs with desktopIdentity and stores its exported public key, so a receiver can compare
    /// that key with the one it has on record; only desktopIdentity is null-checked.
    /// </summary>
    public static LocalBeacon Create(
        DeviceSigningKey desktopIdentity,
        string desktopDisplayName,
        string host,
        int port,
        DateTimeOffset broadcastAt)
    {
        ArgumentNullException.ThrowIfNull(desktopIdentity);
        var publicKeyBase64 = desktopIdentity.ExportPublicKeyBase64();
        var signature = desktopIdentity.Sign(SignedBytes(desktopDisplayName, publicKeyBase64, host, port, broadcastAt));

        return new LocalBeacon
        {
            DesktopDisplayName = desktopDisplayName,
            DesktopIdentityPublicKeyBase64 = publicKeyBase64,
            Host = host,
            Port = port,
            BroadcastAt = broadcastAt,
            SignatureBase64 = Convert.ToBase64String(signature)
        };
    }

    /// <summary>
    /// Verifies configured authenticity and freshness. A beacon with a timestamp
    /// more than the clock-skew tolerance in the future is rejected.
    /// </summary>
    public bool IsAuthentic(
        string expectedDesktopIdentityPublicKeyBase64,
        DateTimeOffset now,
        TimeSpan? maximumAge = null,
        TimeSpan? clockSkewTolerance = null)
    {
        // The ordinal key comparison runs before any cryptography, so a beacon validly signed by
        // some other key is refused here; a null or empty expected key also returns false.
        if (string.IsNullOrEmpty(expectedDesktopIdentityPublicKeyBase64) ||
            !string.Equals(DesktopIdentityPublicKeyBase64, expectedDesktopIdentityPublicKeyBase64, StringComparison.Ordinal))
        {
            return false;
        }

        // Age is positive for past timestamps. With the defaults and BroadcastAt 10:00: at now
        // 10:03 the age is 3 min, over 2, so it is rejected; at 09:59, −age is 1 min, within
        // tolerance, so it passes; at 09:57, −age is 3 min, so it is rejected. Both limits are
        // strict, so exactly 2 min passes.
        var age = now - BroadcastAt;
        if (age > (maximumAge ?? DefaultMaximumAge) ||
            -age > (clockSkewTolerance ?? DefaultClockSkewTolerance))
        {
            return false;
        }

        byte[] signature;
        try
        {
            // Malformed base64 in the signature yields false instead of an exception.
            signature = Convert.FromBase64String(SignatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            // FormatException or CryptographicException raised during verification is reported as
            // false.
            return DeviceSigningKey.Verify(
                expectedDesktopIdentityPublicKeyBase64,
                SignedBytes(DesktopDisplayName, DesktopIdentityPublicKeyBase64, Host, Port, BroadcastAt),
                signature);
        }
        catch (Exception exception) when (exception is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    public string ToPayload() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// A JSON null literal deserializes to null and becomes a FormatException here.
    /// </summary>
    public static LocalBeacon FromPayload(string payload) =>
        JsonSerializer.Deserialize<LocalBeacon>(payload, JsonOptions)
        ?? throw new FormatException("Payload did not contain a valid local beacon.");
}
