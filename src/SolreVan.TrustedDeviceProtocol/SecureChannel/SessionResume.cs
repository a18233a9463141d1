/*
 * Re-establishes a secure session with a paired companion without a new SAS comparison. The
 * companion builds a request carrying its trust token, a fresh ephemeral public key, a random
 * 16-byte nonce and a signature over device id, nonce and ephemeral key. The desktop checks, in
 * order, that the device is known, that the token names the same device, that the token validates
 * and that the proof verifies against the stored companion key. Only after all four checks does it
 * answer with its own ephemeral public key. Each side then derives the shared secret and feeds it
 * with the request's nonce into SessionKeyMaterial.Derive, so both reach the same keys. The
 * companion must keep its request and ephemeral key pair until the desktop replies.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreVan.SharedSecuritySDK.Derivation;
using SolreVan.SharedSecuritySDK.KeyExchange;
using SolreVan.SharedSecuritySDK.Signatures;
using SolreVan.TrustedDeviceProtocol.Revocation;
using SolreVan.TrustedDeviceProtocol.Tokens;

namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <param name="SessionKeys">The fresh, forward-secret session keys. Null unless <see cref="Outcome"/> is <see cref="SessionResumeOutcome.Resumed"/>.</param>
public readonly record struct SessionResumeResult(
    SessionResumeOutcome Outcome,
    SessionKeyMaterial? SessionKeys,
    string? DesktopEphemeralPublicKeyBase64);

/// <summary>
/// Reconnection without a fresh SAS: the companion proves current possession of its
/// identity key and trust token, and both sides run a new ephemeral key exchange to
/// establish brand-new, forward-secret session keys.
///
/// The proof signature binds a fresh companion ephemeral key and a random nonce to the
/// companion's identity key.
/// </summary>
public static class SessionResumeCoordinator
{
    /// <summary>Desktop side: validate a resumption request and answer its key exchange.</summary>
    public static async Task<SessionResumeResult> ProcessResumeAsync(
        SessionResumeRequest request,
        Guid? knownDeviceId,
        string? knownDevicePublicKeyBase64,
        string desktopIdentityPublicKeyBase64,
        IRevocationStore revocationStore,
        EphemeralKeyExchange desktopEphemeral,
        DateTimeOffset now)
    {
        // A null knownDeviceId never equals the request's Guid, so an unpaired desktop and a
        // different device both return UnknownDevice.
        if (knownDeviceId != request.DeviceId ||
            knownDevicePublicKeyBase64 is null)
        {
            return new SessionResumeResult(SessionResumeOutcome.UnknownDevice, null, null);
        }

        // Malformed token JSON throws out of this method rather than producing an outcome.
        var token = TrustToken.FromJson(request.TrustTokenJson);
        // Stops a token issued for one paired device from being presented under another device's
        // id.
        if (token.DeviceId != request.DeviceId)
        {
            return new SessionResumeResult(SessionResumeOutcome.TokenDeviceMismatch, null, null);
        }

        // Validation checks the signature first, then expiry against the supplied now, then the
        // revocation store.
        var validation = await TrustTokenValidator.ValidateAsync(
            token,
            desktopIdentityPublicKeyBase64,
            revocationStore,
            now);
        // The three failure results map one-to-one to outcomes; Valid falls through to the proof
        // check.
        switch (validation)
        {
            case TrustTokenValidationResult.InvalidSignature:
                return new SessionResumeResult(SessionResumeOutcome.TokenInvalidSignature, null, null);
            case TrustTokenValidationResult.Expired:
                return new SessionResumeResult(SessionResumeOutcome.TokenExpired, null, null);
            case TrustTokenValidationResult.Revoked:
                return new SessionResumeResult(SessionResumeOutcome.TokenRevoked, null, null);
        }

        // The proof is checked against the desktop's stored key for the device, never against a
        // key taken from the request.
        if (!request.VerifyProof(knownDevicePublicKeyBase64))
        {
            return new SessionResumeResult(SessionResumeOutcome.ProofInvalid, null, null);
        }

        // Combining the desktop ephemeral with the companion's ephemeral public key gives the same
        // secret the companion derives in CompleteResume.
        var sharedSecret = desktopEphemeral.DeriveSharedSecret(request.CompanionEphemeralPublicKeyBase64);
        // The nonce is also a derivation input, so both sides must decode the identical string
        // from the request.
        var nonce = Convert.FromBase64String(request.NonceBase64);
        var keys = SessionKeyMaterial.Derive(sharedSecret, nonce);

        // The desktop's ephemeral public key is returned so the companion can finish the exchange.
        return new SessionResumeResult(
            SessionResumeOutcome.Resumed,
            keys,
            desktopEphemeral.ExportPublicKeyBase64());
    }

    /// <summary>Companion side: complete the key exchange once the desktop answered.</summary>
    public static SessionKeyMaterial CompleteResume(
        SessionResumeRequest request,
        EphemeralKeyExchange companionEphemeral,
        string desktopEphemeralPublicKeyBase64)
    {
        // Mirrors the desktop: the companion's ephemeral private key plus the desktop's public key
        // gives the same shared secret.
        var sharedSecret = companionEphemeral.DeriveSharedSecret(desktopEphemeralPublicKeyBase64);
        // Reuses the nonce from the request this companion built, which must be the one the
        // desktop received.
        var nonce = Convert.FromBase64String(request.NonceBase64);
        return SessionKeyMaterial.Derive(sharedSecret, nonce);
    }
}

/// <summary>
/// A companion's request to re-establish a secure session with a previously paired
/// desktop. Proof binds (deviceId, nonce, companion ephemeral key) to the companion's
/// identity key.
/// </summary>
public sealed class SessionResumeRequest
{
    [JsonPropertyName("deviceId")]
    public required Guid DeviceId { get; init; }

    [JsonPropertyName("trustToken")]
    public required string TrustTokenJson { get; init; }

    /// <summary>
    /// Serialized under the short wire name "ekpk", so both ends must use this class or that exact
    /// name.
    /// </summary>
    [JsonPropertyName("ekpk")]
    public required string CompanionEphemeralPublicKeyBase64 { get; init; }

    [JsonPropertyName("nonce")]
    public required string NonceBase64 { get; init; }

    [JsonPropertyName("proof")]
    public required string ProofSignatureBase64 { get; init; }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds the signed bytes as "deviceId|nonce|ekpk" with the Guid's default hyphenated form.
    /// Creator and verifier both call this, so the layout stays identical; changing it breaks
    /// verification of requests made by older builds.
    /// </summary>
    private static byte[] ProofBytes(Guid deviceId, string nonceBase64, string companionEphemeralPublicKeyBase64) =>
        Encoding.UTF8.GetBytes($"{deviceId}|{nonceBase64}|{companionEphemeralPublicKeyBase64}");

    public static SessionResumeRequest Create(
        Guid deviceId,
        string trustTokenJson,
        IDeviceSigningIdentity companionIdentity,
        EphemeralKeyExchange companionEphemeral)
    {
        // 16 random bytes encode to a 24-character base64 string ending in "==". The base64 text,
        // not the raw bytes, is what gets signed.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var companionEphemeralPublicKeyBase64 = companionEphemeral.ExportPublicKeyBase64();
        // The trust token is not part of the proof; it carries its own desktop signature that is
        // checked separately.
        var proof = companionIdentity.Sign(ProofBytes(deviceId, nonce, companionEphemeralPublicKeyBase64));

        return new SessionResumeRequest
        {
            DeviceId = deviceId,
            TrustTokenJson = trustTokenJson,
            CompanionEphemeralPublicKeyBase64 = companionEphemeralPublicKeyBase64,
            NonceBase64 = nonce,
            ProofSignatureBase64 = Convert.ToBase64String(proof),
        };
    }

    /// <summary>
    /// Rebuilds the proof bytes from this request's own fields, so changing the device id, nonce or
    /// ephemeral key invalidates the signature. Malformed base64 throws FormatException instead of
    /// returning false.
    /// </summary>
    public bool VerifyProof(string companionIdentityPublicKeyBase64) =>
        DeviceSigningKey.Verify(
            companionIdentityPublicKeyBase64,
            ProofBytes(DeviceId, NonceBase64, CompanionEphemeralPublicKeyBase64),
            Convert.FromBase64String(ProofSignatureBase64));

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// A literal JSON null becomes a FormatException; missing required properties make the
    /// deserializer throw first.
    /// </summary>
    public static SessionResumeRequest FromJson(string json) =>
        JsonSerializer.Deserialize<SessionResumeRequest>(json, JsonOptions)
        ?? throw new FormatException("Payload did not contain a valid session resume request.");
}
