/*
 * Carries the Desktop's lock and companion state to the mobile side as JSON. Only Locked,
 * DesktopDisplayName and AsOf are required. The other fields take their type defaults when absent:
 * zero-valued enums, false, or null.
 */
using System.Text.Json.Serialization;

namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <summary>Signed-channel status snapshot.</summary>
public sealed record StatusSnapshot
{
    [JsonPropertyName("locked")]
    public required bool Locked { get; init; }

    [JsonPropertyName("desktopDisplayName")]
    public required string DesktopDisplayName { get; init; }

    [JsonPropertyName("asOf")]
    public required DateTimeOffset AsOf { get; init; }

    /// <summary>
    /// The enum fields fall back to their zero values when the JSON omits them.
    /// </summary>
    [JsonPropertyName("protectionState")]
    public CompanionProtectionState ProtectionState { get; init; }

    [JsonPropertyName("trustState")]
    public CompanionTrustState TrustState { get; init; }

    [JsonPropertyName("protectionLevel")]
    public CompanionProtectionLevel ProtectionLevel { get; init; }

    [JsonPropertyName("grantedPermissions")]
    public CompanionPermissions GrantedPermissions { get; init; }

    [JsonPropertyName("canLock")]
    public bool CanLock { get; init; }

    [JsonPropertyName("canUnlock")]
    public bool CanUnlock { get; init; }

    /// <summary>
    /// Nullable, so "not reported" stays distinct from an explicit true or false.
    /// </summary>
    [JsonPropertyName("capabilityReported")]
    public bool? CapabilityReported { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
