using System.Text.Json.Serialization;

namespace SolreVan.TrustedDeviceProtocol.SecureChannel;

/// <summary>
/// Companion-authenticated result for a biometric capability report. The normal
/// protected status response still carries the updated status snapshot.
/// </summary>
public sealed record TrustedDeviceCapabilityReportResult([property: JsonPropertyName("accepted")] bool Accepted);
