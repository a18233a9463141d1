/*
 * Models the Desktop's passwordless-unlock challenge, its deterministic signing payload, and the
 * proof and biometric records the companion sends back. Challenge fields are nullable so that a
 * partial challenge can still be parsed. BuildSigningPayload enforces completeness and throws when
 * something is missing. SigningPayloadBase64 exposes that payload in JSON only once it can be
 * built. TryParse turns a JsonElement into an instance without throwing on bad JSON, and Standard
 * builds a complete non-registering challenge.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <summary>
/// Desktop-issued challenge shown during passwordless unlock. The signed
/// payload binds the challenge, approving device, session, nonce and expiry.
/// </summary>
public sealed record TrustedDeviceUnlockAuthorization
{
    [JsonPropertyName("requirement")]
    public required TrustedDeviceAuthorizationRequirement Requirement { get; init; }

    [JsonPropertyName("challengeId")]
    public Guid? ChallengeId { get; init; }

    [JsonPropertyName("deviceId")]
    public Guid? DeviceId { get; init; }

    [JsonPropertyName("authenticationSessionId")]
    public Guid? AuthenticationSessionId { get; init; }

    [JsonPropertyName("nonce")]
    public string? NonceBase64 { get; init; }

    [JsonPropertyName("expiresAtUnixMilliseconds")]
    public long? ExpiresAtUnixMilliseconds { get; init; }

    /// <summary>
    /// Sets the payload's final field to "register" or "verify". It is invalid together with the
    /// Standard requirement.
    /// </summary>
    [JsonPropertyName("registrationRequired")]
    public bool RegistrationRequired { get; init; }

    /// <summary>The companion's biometric answer, carried back with the Unlock command.</summary>
    [JsonPropertyName("response")]
    public TrustedDeviceBiometricUnlockResponse? Response { get; init; }

    /// <summary>Null, and not written, while the challenge is incomplete.</summary>
    [JsonPropertyName("signingPayloadBase64")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SigningPayloadBase64
    {
        // Has no setter, so it is written but never read back on deserialization. Catching the
        // incomplete-challenge exception turns it into null, which WhenWritingNull then leaves out
        // of the JSON.
        get
        {
            try { return Convert.ToBase64String(BuildSigningPayload()); }
            catch (InvalidOperationException) { return null; }
        }
    }

    public byte[] BuildSigningPayload()
    {
        // Every identifier, a non-blank nonce and an expiry must be present. A Standard challenge
        // that also asks for registration is rejected.
        if (ChallengeId is not { } challenge ||
            DeviceId is not { } device ||
            AuthenticationSessionId is not { } session ||
            string.IsNullOrWhiteSpace(NonceBase64) ||
            ExpiresAtUnixMilliseconds is not { } expires ||
            (Requirement == TrustedDeviceAuthorizationRequirement.Standard && RegistrationRequired))
            throw new InvalidOperationException("The trusted-device authorization challenge is incomplete.");

        // The requirement picks the action label, so a Standard payload can never match a
        // Biometric one.
        var action = Requirement switch
        {
            TrustedDeviceAuthorizationRequirement.Standard => "TrustedDeviceStandard",
            TrustedDeviceAuthorizationRequirement.Biometric => "TrustedDeviceBiometric",
            _ => throw new InvalidOperationException("The trusted-device authorization requirement is invalid.")
        };
        // Guids use the "N" format of 32 hex digits with no hyphens. A verify challenge with
        // expiry 1700000000000 joins as "SolvaVia|TrustedDeviceStandard|v1|" followed by the three
        // ids, the nonce, "1700000000000" and "verify", separated by '|'.
        var payload = string.Join(
            '|',
            "SolvaVia",
            action,
            "v1",
            challenge.ToString("N"),
            device.ToString("N"),
            session.ToString("N"),
            NonceBase64,
            expires.ToString(System.Globalization.CultureInfo.InvariantCulture),
            RegistrationRequired ? "register" : "verify");
        // UTF-8 bytes of the joined string are what gets signed and verified.
        return Encoding.UTF8.GetBytes(payload);
    }

    /// <summary>
    /// Returns false with "EMPTY" when the element is JSON null. It returns false with the
    /// serializer's message on a JsonException. Neither case checks completeness, which happens
    /// only when the payload is built.
    /// </summary>
    public static bool TryParse(JsonElement element, out TrustedDeviceUnlockAuthorization? authorization, out string? error)
    {
        try
        {
            authorization = element.Deserialize<TrustedDeviceUnlockAuthorization>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            error = authorization is null ? "EMPTY" : null;
            return authorization is not null;
        }
        catch (JsonException exception)
        {
            authorization = null;
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Produces a challenge that passes the BuildSigningPayload checks, provided the nonce is
    /// non-blank.
    /// </summary>
    public static TrustedDeviceUnlockAuthorization Standard(
        Guid challengeId,
        Guid deviceId,
        Guid authenticationSessionId,
        string nonceBase64,
        long expiresAtUnixMilliseconds) =>
        new()
        {
            Requirement = TrustedDeviceAuthorizationRequirement.Standard,
            ChallengeId = challengeId,
            DeviceId = deviceId,
            AuthenticationSessionId = authenticationSessionId,
            NonceBase64 = nonceBase64,
            ExpiresAtUnixMilliseconds = expiresAtUnixMilliseconds,
            RegistrationRequired = false
        };
}

/// <summary>Signed answer to a Desktop authorization challenge.</summary>
public sealed record TrustedDeviceUnlockProof(
    [property: JsonPropertyName("challengeId")]
    Guid ChallengeId,
    [property: JsonPropertyName("signature")]
    string SignatureBase64,
    [property: JsonPropertyName("publicKey")]
    string? PublicKeyBase64 = null);

/// <summary>Unsigned mobile biometric capability report.</summary>
public sealed record TrustedDeviceBiometricCapabilityReport(
    [property: JsonPropertyName("strongBiometricAvailable")]
    bool StrongBiometricAvailable);

/// <summary>How the companion's biometric prompt signed the unlock challenge.</summary>
public enum BiometricAuthenticationFlow
{
    /// <summary>
    /// A response that omits the flow field deserializes to this value, because it is the enum's
    /// zero.
    /// </summary>
    Unknown = 0,
    SingleTransactionCoSign = 1
}

/// <summary>
/// The companion's biometric answer to a Biometric challenge: the challenge fields echoed back
/// and the signature over their signing payload by the device's biometric key.
/// </summary>
public sealed record TrustedDeviceBiometricUnlockResponse(
    [property: JsonPropertyName("flow")]
    BiometricAuthenticationFlow Flow,
    [property: JsonPropertyName("challengeId")]
    Guid ChallengeId,
    [property: JsonPropertyName("deviceId")]
    Guid DeviceId,
    [property: JsonPropertyName("authenticationSessionId")]
    Guid AuthenticationSessionId,
    [property: JsonPropertyName("nonce")]
    string NonceBase64,
    [property: JsonPropertyName("expiresAtUnixMilliseconds")]
    long ExpiresAtUnixMilliseconds,
    [property: JsonPropertyName("biometricPublicKey")]
    string? BiometricPublicKeyBase64,
    [property: JsonPropertyName("signature")]
    string SignatureBase64);
