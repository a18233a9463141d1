/*
 * Loads and saves the settings record at one file path through AtomicJsonFile, turning read
 * problems into status results instead of exceptions.
 */
using System.Text.Json;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Storage;

namespace SolvaVia.Infrastructure.Settings;

/// <summary>The owner's settings as one JSON <see cref="SettingsRecord"/>, written atomically.</summary>
public sealed class JsonSettingsRepository : ISettingsRepository
{
    public JsonSettingsRepository(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The path is made absolute once, against the current directory at the time of
        // construction.
        FilePath = Path.GetFullPath(filePath);
    }

    public string FilePath { get; }

    public async Task<SettingsRepositoryReadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var record = await AtomicJsonFile.ReadIfExistsAsync<SettingsRecord>(FilePath, cancellationToken).ConfigureAwait(false);
            // A missing file gives Missing. A file that cannot be decoded, or that holds a literal
            // null, gives Corrupted. An I/O or access failure gives Unavailable, with the
            // exception type name, e.g. "UnauthorizedAccessException", as its code.
            return record is null
                ? SettingsRepositoryReadResult.Missing()
                : SettingsRepositoryReadResult.FromRecord(SettingsReadStatus.Success, record, "SETTINGS_READ");
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            return SettingsRepositoryReadResult.Failure(SettingsReadStatus.Corrupted, "SETTINGS_CORRUPTED");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return SettingsRepositoryReadResult.Failure(SettingsReadStatus.Unavailable, exception.GetType().Name);
        }
    }

    public Task SaveAsync(SettingsRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Write errors are not translated and reach the caller.
        return AtomicJsonFile.WriteAsync(FilePath, record, cancellationToken);
    }
}
