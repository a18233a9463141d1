/*
 * A per-drive store for RecoveryMediaArtifact, keyed by a drive-letter string, with presence
 * check, nullable read, write and delete; every call is async and cancellable.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface IRecoveryMediaArtifactStore
{
    Task<bool> HasArtifactAsync(string driveLetter, CancellationToken cancellationToken = default);

    Task<RecoveryMediaArtifact?> TryReadAsync(string driveLetter, CancellationToken cancellationToken = default);

    Task WriteAsync(string driveLetter, RecoveryMediaArtifact artifact, CancellationToken cancellationToken = default);

    Task DeleteArtifactAsync(string driveLetter, CancellationToken cancellationToken = default);
}
