using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IExternalStorageDetectionService
{
    Task<IReadOnlyList<RecoveryMediaDeviceCandidate>> DiscoverCandidatesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Initializes monitoring for hot-plug changes without scanning for a
    /// cryptographic artifact on every insertion. The scan is performed only
    /// from a recovery action so no logon, startup, or unlock path accesses a
    /// removable volume speculatively.
    /// </summary>
    Task<IReadOnlyList<string>> ScanPresentDriveLettersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the scan that reads for the artifact. Per the note above, only a recovery action
    /// calls it, never logon, startup or unlock.
    /// </summary>
    Task<IReadOnlyList<string>> ScanForArtifactDriveLettersAsync(CancellationToken cancellationToken = default);
}
