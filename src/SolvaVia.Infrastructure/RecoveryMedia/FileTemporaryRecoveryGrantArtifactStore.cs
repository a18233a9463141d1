/*
 * Keeps the temporary recovery grant as one JSON file on a given drive, apart from the medium's
 * artifact, by delegating each operation to a RecoveryDriveFile bound to recovery-grant.json.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.RecoveryMedia;

// The authenticated temporary grant in <drive>\SolvaVia\recovery-grant.json.
public sealed class FileTemporaryRecoveryGrantArtifactStore : ITemporaryRecoveryGrantArtifactStore
{
    private readonly RecoveryDriveFile _file = new("recovery-grant.json");

    public Task<bool> HasArtifactAsync(string driveLetter, CancellationToken cancellationToken = default) =>
        _file.ExistsAsync(driveLetter, cancellationToken);

    /// <summary>
    /// A damaged file, or one holding a literal null, reads as null just like a missing one, so
    /// callers cannot tell the two apart by the result.
    /// </summary>
    public Task<TemporaryRecoveryGrantArtifact?> TryReadAsync(string driveLetter, CancellationToken cancellationToken = default) =>
        _file.TryReadAsync<TemporaryRecoveryGrantArtifact>(driveLetter, cancellationToken);

    public Task WriteAsync(string driveLetter, TemporaryRecoveryGrantArtifact artifact, CancellationToken cancellationToken = default) =>
        _file.WriteAsync(driveLetter, artifact, cancellationToken);

    public Task DeleteAsync(string driveLetter, CancellationToken cancellationToken = default) =>
        _file.DeleteAsync(driveLetter, cancellationToken);
}
