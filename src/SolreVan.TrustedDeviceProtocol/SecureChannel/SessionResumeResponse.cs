/*
 * Builds, validates, signs and serializes the Desktop's answer to a session resume request. Create
 * copies the request's device id, nonce and companion ephemeral key into an unsigned instance with
 * an empty signature. It checks that the outcome, error code and Desktop key agree, then signs a
 * binary encoding of every field except the signature. It returns a second instance carrying that
 * Base64 signature. ToJson and FromJson move the result to and from JSON with web defaults.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreVan.SharedSecuritySDK.Signatures;

namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <summary>
/// Signed Desktop terminal decision for a resume request. A successful
/// response includes the Desktop ephemeral key.
/// </summary>
public sealed class SessionResumeResponse
{
    /// <summary>
    /// Written first into the signing payload, so the signed bytes are tied to this message type.
    /// </summary>
    private const string SignatureDomain = "SolvaVia.NativeSessionResumeResponse.v1";
    private static readonly TimeSpan MaximumAcceptedLifetime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Web defaults make reading property names case-insensitive; the JsonPropertyName attributes
    /// fix the written names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("deviceId")]
    public required Guid DeviceId { get; init; }

    [JsonPropertyName("requestNonce")]
    public required string RequestNonceBase64 { get; init; }

    [JsonPropertyName("companionEphemeralPublicKey")]
    public required string CompanionEphemeralPublicKeyBase64 { get; init; }

    [JsonPropertyName("outcome")]
    public required SessionResumeOutcome Outcome { get; init; }

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; init; }

    [JsonPropertyName("desktopEphemeralPublicKey")]
    public string? DesktopEphemeralPublicKeyBase64 { get; init; }

    [JsonPropertyName("expiresAt")]
    public required long ExpiresAtUnixMilliseconds { get; init; }

    [JsonPropertyName("signature")]
    public required string SignatureBase64 { get; init; }

    /// <summary>
    /// Echoing the request's nonce and companion key into the signed payload binds this decision to
    /// that one request. Throws ArgumentException when HasValidShape rejects the combination of
    /// arguments.
    /// </summary>
    public static SessionResumeResponse Create(
        SessionResumeRequest request,
        SessionResumeOutcome outcome,
        string? errorCode,
        string? desktopEphemeralPublicKeyBase64,
        DateTimeOffset expiresAt,
        IDeviceSigningIdentity desktopIdentity)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(desktopIdentity);

        // The signature is left empty here because the payload built from this instance never
        // includes it.
        var unsigned = new SessionResumeResponse
        {
            DeviceId = request.DeviceId,
            RequestNonceBase64 = request.NonceBase64,
            CompanionEphemeralPublicKeyBase64 = request.CompanionEphemeralPublicKeyBase64,
            Outcome = outcome,
            ErrorCode = errorCode,
            DesktopEphemeralPublicKeyBase64 = desktopEphemeralPublicKeyBase64,
            ExpiresAtUnixMilliseconds = expiresAt.ToUnixTimeMilliseconds(),
            SignatureBase64 = string.Empty
        };
        if (!unsigned.HasValidShape())
            throw new ArgumentException("Outcome, error code and Desktop ephemeral key were inconsistent.");

        // A new instance is built because the properties are init-only and the signature cannot be
        // set after construction.
        return new SessionResumeResponse
        {
            DeviceId = unsigned.DeviceId,
            RequestNonceBase64 = unsigned.RequestNonceBase64,
            CompanionEphemeralPublicKeyBase64 = unsigned.CompanionEphemeralPublicKeyBase64,
            Outcome = unsigned.Outcome,
            ErrorCode = unsigned.ErrorCode,
            DesktopEphemeralPublicKeyBase64 = unsigned.DesktopEphemeralPublicKeyBase64,
            ExpiresAtUnixMilliseconds = unsigned.ExpiresAtUnixMilliseconds,
            SignatureBase64 = Convert.ToBase64String(
                desktopIdentity.Sign(unsigned.BuildSigningPayload()))
        };
    }

    /// <summary>
    /// Resumed needs an empty or null error code and a non-blank Desktop key. TokenRevoked needs no
    /// key and the code DeviceSuspended or DeviceRevoked. TokenExpired needs no key and the code
    /// SessionExpired. Any other outcome value fails. For example, TokenExpired with a non-null key
    /// is rejected.
    /// </summary>
    private bool HasValidShape()
    {
        return Outcome switch
        {
            SessionResumeOutcome.Resumed =>
                string.IsNullOrEmpty(ErrorCode) &&
                !string.IsNullOrWhiteSpace(DesktopEphemeralPublicKeyBase64),
            SessionResumeOutcome.TokenRevoked =>
                DesktopEphemeralPublicKeyBase64 is null &&
                ErrorCode is SessionResumeErrorCodes.DeviceSuspended or SessionResumeErrorCodes.DeviceRevoked,
            SessionResumeOutcome.TokenExpired =>
                DesktopEphemeralPublicKeyBase64 is null &&
                ErrorCode == SessionResumeErrorCodes.SessionExpired,
            _ => false
        };
    }

    /// <summary>
    /// BinaryWriter prefixes each string with its encoded length, so field boundaries in the
    /// payload cannot be confused. The Guid adds 16 raw bytes, the outcome a 4-byte int and the
    /// expiry an 8-byte long.
    /// </summary>
    private byte[] BuildSigningPayload()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, new UTF8Encoding(false), leaveOpen: true);
        writer.Write(SignatureDomain);
        writer.Write(DeviceId.ToByteArray());
        writer.Write(RequestNonceBase64);
        writer.Write(CompanionEphemeralPublicKeyBase64);
        writer.Write((int)Outcome);
        // A null value and an empty string encode the same way, so both produce the same
        // signature.
        writer.Write(ErrorCode ?? string.Empty);
        writer.Write(DesktopEphemeralPublicKeyBase64 ?? string.Empty);
        writer.Write(ExpiresAtUnixMilliseconds);
        // Flushes so everything written has reached the stream before ToArray copies it.
        writer.Flush();
        return stream.ToArray();
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Deserializing the JSON literal null yields null, which becomes a FormatException; malformed
    /// JSON throws from the serializer. This method does not check the shape or the signature.
    /// </summary>
    public static SessionResumeResponse FromJson(string json) =>
        JsonSerializer.Deserialize<SessionResumeResponse>(json, JsonOptions) ??
        throw new FormatException("Payload did not contain a valid session resume response.");
}
