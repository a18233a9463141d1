/*
 * Immutable records for a parsed manifest and its package, what the installation requests,
 * download progress, and the results of a check, an outcome and pre-install validation.
 */
namespace SolvaVia.Updater.Models;

/// <summary>A parsed V1 update manifest (see <c>UpdateManifestJson.Parse</c>).</summary>
public sealed record UpdateManifest(
    int SchemaVersion,
    string Product,
    SemanticVersion Version,
    UpdateChannel Channel,
    UpdateEdition Edition,
    DateTimeOffset PublishedAtUtc,
    UpdatePackage Package,
    Uri? ReleaseNotes,
    string? MinimumSupportedVersion);

/// <summary>
/// Size serves as the total in download progress. A null Signature is reported by the ECDSA
/// verifier as NotPresent.
/// </summary>
public sealed record UpdatePackage(
    Uri Url,
    long Size,
    string Sha256,
    string FileName,
    string? Signature,
    string? SignatureAlgorithm);

/// <summary>What the running installation asks of the channel.</summary>
public sealed record UpdateSelection(
    string Product,
    SemanticVersion CurrentVersion,
    UpdateChannel Channel,
    UpdateEdition Edition);

public sealed record DownloadProgress(long BytesReceived, long TotalBytes);

/// <summary>
/// Both factories set no manifest. A result that carries one has to use the constructor.
/// </summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateManifest? Manifest, string Message)
{
    public static UpdateCheckResult UpToDate(string message) => new(UpdateCheckStatus.UpToDate, null, message);

    public static UpdateCheckResult Rejected(string message) => new(UpdateCheckStatus.Rejected, null, message);
}

public sealed record UpdateOutcome(UpdateOutcomeStatus Status, string Message, string? Version)
{
    public static UpdateOutcome NoUpdateInFlight() => new(UpdateOutcomeStatus.NoUpdateInFlight, string.Empty, null);
}

/// <summary>
/// Valid carries an empty message and an empty failure list.
/// </summary>
public sealed record PreInstallValidationResult(bool IsValid, string Message, IReadOnlyList<string> Failures)
{
    public static PreInstallValidationResult Valid() => new(true, string.Empty, Array.Empty<string>());

    public static PreInstallValidationResult Invalid(string message, string[] failures) => new(false, message, failures);
}
