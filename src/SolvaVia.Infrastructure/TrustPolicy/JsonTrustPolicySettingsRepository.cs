/*
 * Loads and saves TrustPolicySettings at a fully resolved path through AtomicJsonFile. A stored
 * record is accepted only when its Version equals CurrentVersion and its Level is a defined enum
 * value; anything else loads as CreateDefault.
 */
using System.Text.Json;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Storage;

namespace SolvaVia.Infrastructure.TrustPolicy;

/// <summary>The trust policy level chosen by the owner, as JSON; a missing or unreadable file gives the default level.</summary>
public sealed class JsonTrustPolicySettingsRepository : ITrustPolicySettingsRepository
{
    public JsonTrustPolicySettingsRepository(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The path is resolved to an absolute one once, so a later change of the working directory
        // does not move the file.
        FilePath = Path.GetFullPath(filePath);
    }

    public string FilePath { get; }

    public async Task<TrustPolicySettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await AtomicJsonFile.ReadIfExistsAsync<TrustPolicySettings>(FilePath, cancellationToken).ConfigureAwait(false);
            // For example, a file with a newer Version, or with a Level number that is not in the
            // enum, yields the default instead of an error.
            return settings is { Version: TrustPolicySettings.CurrentVersion } && Enum.IsDefined(settings.Level)
                ? settings
                : TrustPolicySettings.CreateDefault();
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // JSON, data, I/O and access errors fall back to the default. Other exceptions,
            // including cancellation, propagate.
            return TrustPolicySettings.CreateDefault();
        }
    }

    public Task SaveAsync(TrustPolicySettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return AtomicJsonFile.WriteAsync(FilePath, settings, cancellationToken);
    }
}
