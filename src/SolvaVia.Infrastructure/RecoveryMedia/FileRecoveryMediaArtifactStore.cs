/*
 * Stores a recovery medium's artifact as one JSON file on a given drive, handing every call to a
 * RecoveryDriveFile bound to recovery-media.json, which builds the path and turns read or write
 * errors into RecoveryMediaIoException.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.RecoveryMedia;

// The recovery medium's artifact {ArtifactId, Secret} in <drive>\SolvaVia\recovery-media.json.
public sealed class FileRecoveryMediaArtifactStore : IRecoveryMediaArtifactStore
{
    private readonly RecoveryDriveFile _file = new("recovery-media.json");

    public Task<bool> HasArtifactAsync(string driveLetter, CancellationToken cancellationToken = default) =>
        _file.ExistsAsync(driveLetter, cancellationToken);

    /// <summary>
    /// Returns null both when the file is absent and when its content is not a readable artifact.
    /// </summary>
    public Task<RecoveryMediaArtifact?> TryReadAsync(string driveLetter, CancellationToken cancellationToken = default) =>
        _file.TryReadAsync<RecoveryMediaArtifact>(driveLetter, cancellationToken);

    public Task WriteAsync(string driveLetter, RecoveryMediaArtifact artifact, CancellationToken cancellationToken = default) =>
        _file.WriteAsync(driveLetter, artifact, cancellationToken);

    public Task DeleteArtifactAsync(string driveLetter, CancellationToken cancellationToken = default) =>
        _file.DeleteAsync(driveLetter, cancellationToken);
}
