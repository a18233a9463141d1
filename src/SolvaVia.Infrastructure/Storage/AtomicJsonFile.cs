/*
 * Shared JSON persistence for the infrastructure stores. Reads deserialize with web defaults, and
 * writes serialize to a .tmp sibling before moving it over the target.
 */
using System.Text.Json;

namespace SolvaVia.Infrastructure.Storage;

/// <summary>Reads and writes one JSON file; a write goes to a temporary file first and replaces the target in one move.</summary>
internal static class AtomicJsonFile
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching on read.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken).ConfigureAwait(false);
    }

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SolvaVia");

    /// <summary>Null when the file does not exist yet (first run).</summary>
    public static async Task<T?> ReadIfExistsAsync<T>(string path, CancellationToken cancellationToken)
        where T : class =>
        File.Exists(path)
            ? await ReadAsync<T>(path, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException(path)
            : null;

    public static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        // Write-through asks the OS to push data straight to disk. The stream must be closed
        // before the move, because its FileShare.None handle would block it.
        await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
        }

        // If serialization fails, the target keeps its old content and the .tmp file is left
        // behind; a later write recreates it.
        File.Move(temporaryPath, path, overwrite: true);
    }
}
