/*
 * File-backed stores for the update journal and the last-known-good record, both built on
 * JsonFile. JsonFile reads a missing file as null and writes each value to a .tmp sibling, then
 * moves it over the target. The file also supplies a SHA-256 hash of a snapshot string.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Models;

namespace SolvaVia.Updater.Infrastructure;

/// <summary>The update journal as one JSON file, replaced atomically through a temporary file.</summary>
public sealed class FileUpdateJournal : IUpdateJournal
{
    private readonly string _path;

    public FileUpdateJournal(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    public Task<UpdateJournalEntry?> ReadAsync(CancellationToken cancellationToken = default) =>
        JsonFile.ReadAsync<UpdateJournalEntry>(_path, cancellationToken);

    public Task WriteAsync(UpdateJournalEntry entry, CancellationToken cancellationToken = default) =>
        JsonFile.WriteAsync(_path, entry, cancellationToken);

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Deleting an absent file raises no exception, so clearing an empty journal succeeds.
        // Cancellation is checked only before the delete.
        File.Delete(_path);
        return Task.CompletedTask;
    }
}

/// <summary>The last-known-good record as one JSON file.</summary>
public sealed class FileLastKnownGoodStore : ILastKnownGoodStore
{
    private readonly string _path;

    public FileLastKnownGoodStore(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, 64 characters long. Null is hashed as an
    /// empty string, so null and "" give the same hash.
    /// </summary>
    public static string ComputeSnapshotHash(string? snapshot) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot ?? string.Empty)));

    public Task<LastKnownGoodRecord?> ReadAsync(CancellationToken cancellationToken = default) =>
        JsonFile.ReadAsync<LastKnownGoodRecord>(_path, cancellationToken);

    public Task SaveAsync(LastKnownGoodRecord record, CancellationToken cancellationToken = default) =>
        JsonFile.WriteAsync(_path, record, cancellationToken);
}

internal static class JsonFile
{
    public static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        // A file holding a JSON null also yields null. Malformed JSON throws JsonException to the
        // caller.
        return await JsonSerializer.DeserializeAsync<T>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporaryPath = path + ".tmp";
        // The stream closes at the end of this block, before the move. A crash mid-write leaves
        // only the .tmp file and the previous content intact.
        await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            await JsonSerializer.SerializeAsync(stream, value, cancellationToken: cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, path, overwrite: true);
    }
}
