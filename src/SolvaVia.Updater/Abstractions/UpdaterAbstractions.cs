/*
 * Contracts for the update pipeline: fetching a manifest, downloading and authenticating its
 * package, and launching the installer. They also cover the state persisted around an install
 * (deferrals, a journal, a last-known-good record and configuration snapshots) and a post-update
 * health verdict. Only interfaces live here. The file-backed and HTTP classes in this document
 * implement the journal, last-known-good, manifest source and downloader roles.
 */
using SolvaVia.Updater.Models;

namespace SolvaVia.Updater.Abstractions;

public interface IUpdateLogger
{
    Task WriteAsync(UpdateLogEntry entry, CancellationToken cancellationToken = default);
}

public interface IUpdateInstaller
{
    void LaunchVerifiedPackage(string packagePath);
}

public interface IUpdateAuthenticityVerifier
{
    Task<AuthenticityResult> VerifyManifestAsync(UpdateManifest manifest, CancellationToken cancellationToken = default);

    /// <summary>
    /// The ECDSA implementation decodes the signature announced in the manifest and verifies it
    /// over the whole package file. It returns Invalid for a malformed or mismatching signature.
    /// </summary>
    Task<AuthenticityResult> VerifyPackageAsync(UpdateManifest manifest, string packagePath, CancellationToken cancellationToken = default);
}

public interface IUpdateDeferralStore
{
    Task<DateTimeOffset?> GetDeferredUntilAsync(string version, CancellationToken cancellationToken = default);

    Task DeferAsync(string version, DateTimeOffset untilUtc, CancellationToken cancellationToken = default);
}

public interface IUpdateManifestSource
{
    Task<UpdateManifest> GetAsync(Uri manifestUri, CancellationToken cancellationToken = default);
}

public interface IUpdatePackageDownloader
{
    /// <summary>
    /// Returns the path of the written file. The HTTP implementation leaves that file with a
    /// .partial suffix.
    /// </summary>
    Task<string> DownloadAsync(UpdatePackage package, string destinationDirectory, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default);
}

public interface IUpdateJournal
{
    /// <summary>
    /// The file implementation returns null when no journal file exists.
    /// </summary>
    Task<UpdateJournalEntry?> ReadAsync(CancellationToken cancellationToken = default);

    Task WriteAsync(UpdateJournalEntry entry, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}

public interface ILastKnownGoodStore
{
    Task<LastKnownGoodRecord?> ReadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(LastKnownGoodRecord record, CancellationToken cancellationToken = default);
}

public interface IConfigurationSnapshotService
{
    Task<string?> CaptureAsync(CancellationToken cancellationToken = default);

    Task RestoreAsync(string snapshotJson, CancellationToken cancellationToken = default);
}

public interface IPostUpdateHealthCheck
{
    Task<PostUpdateHealthResult> EvaluateAsync(CancellationToken cancellationToken = default);
}
