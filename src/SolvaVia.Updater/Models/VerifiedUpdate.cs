using System.Text.Json.Serialization;

namespace SolvaVia.Updater.Models;

/// <summary>An update whose package has been validated down to <see cref="AuthenticityStatus.Valid"/>.</summary>
public sealed record VerifiedUpdate(
    [property: JsonPropertyName("manifest")] UpdateManifest Manifest,
    [property: JsonPropertyName("packagePath")] string PackagePath,
    [property: JsonPropertyName("signatureStatus")] AuthenticityStatus SignatureStatus);
/// <summary>Outcome of the manifest authenticity (signing) check.</summary>
public sealed record AuthenticityResult(
    [property: JsonPropertyName("status")] AuthenticityStatus Status,
    [property: JsonPropertyName("detail")] string Detail)
{
    /// <summary>No authenticity verification has been configured yet.</summary>
    public static AuthenticityResult NotPresent(string detail) =>
        new(AuthenticityStatus.NotPresent, detail);
}
/// <summary>One structured updater log record.</summary>
public sealed record UpdateLogEntry(
    [property: JsonPropertyName("timestampUtc")] DateTimeOffset TimestampUtc,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("detail")] string? Detail = null);
