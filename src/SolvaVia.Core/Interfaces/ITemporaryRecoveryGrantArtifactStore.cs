/*
 * A per-drive store for TemporaryRecoveryGrantArtifact, keyed by a drive-letter string, with
 * presence check, read, write and delete, all async and cancellable.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ITemporaryRecoveryGrantArtifactStore
{
    Task<bool> HasArtifactAsync(
        string driveLetter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle null before using the artifact.
    /// </summary>
    Task<TemporaryRecoveryGrantArtifact?> TryReadAsync(
        string driveLetter,
        CancellationToken cancellationToken = default);

    Task WriteAsync(
        string driveLetter,
        TemporaryRecoveryGrantArtifact artifact,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        string driveLetter,
        CancellationToken cancellationToken = default);
}
