/*
 * Holds the JSON shape of one paired mobile companion, with fixed camelCase field names for each
 * property. Every property except ExpiresAt is required, so deserialization rejects input that is
 * missing any of them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <summary>Metadata for one paired mobile companion.</summary>
public sealed class DeviceSummary
{
    [JsonPropertyName("deviceId")]
    public required Guid DeviceId { get; init; }

    [JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }

    [JsonPropertyName("platform")]
    public required string Platform { get; init; }

    [JsonPropertyName("pairedAt")]
    public required DateTimeOffset PairedAt { get; init; }

    [JsonPropertyName("trustDuration")]
    public required string TrustDuration { get; init; }

    /// <summary>
    /// The only optional field; it is null when the payload gives no expiry.
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("isThisDevice")]
    public required bool IsThisDevice { get; init; }
}
