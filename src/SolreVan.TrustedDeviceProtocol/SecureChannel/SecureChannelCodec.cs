/*
 * Wraps companion commands and desktop responses as UTF-8 JSON and seals or opens them through a
 * SecureSession. Requests travel in an envelope holding the command, the companion's trust token
 * and an optional payload. Responses are the bare serialized payload with no envelope or token.
 * Opening a request only parses the token. Checking its signature, expiry and revocation is left
 * to the caller. Both ends must agree on the payload and response types, because nothing in the
 * plaintext names them.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolreVan.SharedSecuritySDK.Sessions;
using SolreVan.TrustedDeviceProtocol.Tokens;

namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <summary>
/// Seals companion commands inside the established <see cref="SecureSession"/> and opens
/// the desktop's sealed responses. Every command is carried together with the companion's
/// current trust token so the desktop re-verifies trust on each use.
///
/// The plaintext envelope is JSON in all cases:
/// <code>{ "command": ..., "payload": {...}, "token": "&lt;trust-token-json&gt;" }</code>
/// </summary>
public static class SecureChannelCodec
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and are shared by every seal
    /// and open here so both directions match.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Required members make deserialization throw a JsonException when "command" or "token" is
    /// absent, before any FormatException below.
    /// </summary>
    private sealed class RequestEnvelope
    {
        [JsonPropertyName("command")]
        public required CompanionCommand Command { get; init; }

        /// <summary>
        /// The token is stored as its own JSON text, a string nested inside the envelope, rather
        /// than as a nested object.
        /// </summary>
        [JsonPropertyName("token")]
        public required string TokenJson { get; init; }

        /// <summary>
        /// Left null by the payload-less overload, so a reader must go through DeserializePayload
        /// to require one.
        /// </summary>
        [JsonPropertyName("payload")]
        public JsonElement? Payload { get; init; }
    }

    public static SealedMessage SealRequest(
        SecureSession session,
        CompanionCommand command,
        TrustToken token)
    {
        // No payload is set, so the receiver sees a null payload for this command.
        var envelope = new RequestEnvelope { Command = command, TokenJson = token.ToJson() };
        var plaintext = JsonSerializer.Serialize(envelope, JsonOptions);
        return session.Seal(Encoding.UTF8.GetBytes(plaintext));
    }

    public static SealedMessage SealRequest<TPayload>(
        SecureSession session,
        CompanionCommand command,
        TrustToken token,
        TPayload payload)
    {
        // The payload is turned into a JsonElement first, so the envelope stays non-generic and
        // the receiver chooses the target type later.
        var envelope = new RequestEnvelope
        {
            Command = command,
            TokenJson = token.ToJson(),
            Payload = JsonSerializer.SerializeToElement(payload, JsonOptions),
        };
        var plaintext = JsonSerializer.Serialize(envelope, JsonOptions);
        return session.Seal(Encoding.UTF8.GetBytes(plaintext));
    }

    /// <summary>Opens a sealed request. Returns the decrypted command and its trust token.</summary>
    public static (CompanionCommand Command, TrustToken Token) OpenRequest(
        SecureSession session,
        SealedMessage message)
    {
        // Opens the full envelope and drops the payload, so a payload that is present is silently
        // ignored here.
        var opened = OpenRequestWithPayload(session, message);
        return (opened.Command, opened.Token);
    }

    /// <summary>Opens a sealed request including its optional raw payload element.</summary>
    public static OpenedRequest OpenRequestWithPayload(
        SecureSession session,
        SealedMessage message)
    {
        // The session decrypts first; only the decrypted bytes reach the JSON parser.
        var plaintext = session.Open(message);
        // Deserialize returns null only for a literal JSON null, which becomes a FormatException.
        var envelope = JsonSerializer.Deserialize<RequestEnvelope>(Encoding.UTF8.GetString(plaintext), JsonOptions)
            ?? throw new FormatException("Sealed request did not contain a valid envelope.");

        // The nested token text is parsed here but not verified.
        return new OpenedRequest(
            envelope.Command,
            TrustToken.FromJson(envelope.TokenJson),
            envelope.Payload);
    }

    public sealed record OpenedRequest(
        CompanionCommand Command,
        TrustToken Token,
        JsonElement? Payload);

    /// <summary>
    /// A missing payload and a payload that reads as JSON null both throw FormatException, with
    /// different messages.
    /// </summary>
    public static TPayload DeserializePayload<TPayload>(JsonElement? payload) =>
        payload is { } element
            ? JsonSerializer.Deserialize<TPayload>(element, JsonOptions)
                ?? throw new FormatException("The sealed request payload was invalid.")
            : throw new FormatException("The sealed request did not contain a payload.");

    public static SealedMessage SealResponse<T>(SecureSession session, T payload)
    {
        // The response is the bare payload with no command or token, unlike requests.
        var plaintext = JsonSerializer.Serialize(payload, JsonOptions);
        return session.Seal(Encoding.UTF8.GetBytes(plaintext));
    }

    public static T OpenResponse<T>(SecureSession session, SealedMessage message)
    {
        var plaintext = session.Open(message);
        // A literal null response is rejected, so T cannot be used to return a null result.
        return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(plaintext), JsonOptions)
            ?? throw new FormatException("Sealed response did not contain a valid payload.");
    }
}
