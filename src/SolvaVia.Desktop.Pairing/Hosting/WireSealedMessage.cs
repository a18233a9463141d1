using System.Text.Json.Serialization;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// JSON payload for sealed relay messages pushed to the browser: a counter plus the
/// base64-encoded ciphertext.
/// </summary>
internal sealed record WireSealedMessage(
    [property: JsonPropertyName("counter")] long Counter,
    [property: JsonPropertyName("ciphertextBase64")] string CiphertextBase64);
