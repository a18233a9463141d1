using System.Text.Json;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Updater.Abstractions;

namespace SolvaVia.UI.Updates;

/// <summary>
/// Cliché JSON de la configuration durable. La restauration refuse un cliché vide
/// ou illisible et conserve les moyens de connexion actuels.
/// </summary>
public sealed class SettingsConfigurationSnapshotService(ISettingsRepository repository) : IConfigurationSnapshotService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly ISettingsRepository _repository = repository
        ?? throw new ArgumentNullException(nameof(repository));

    public async Task<string?> CaptureAsync(CancellationToken cancellationToken = default)
    {
        var result = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A missing record yields an empty string, and RestoreAsync refuses that, so such a
        // snapshot can never be restored.
        return result.Record is null ? string.Empty : JsonSerializer.Serialize(result.Record, JsonOptions);
    }

    public async Task RestoreAsync(string snapshotJson, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(snapshotJson))
            throw new InvalidOperationException("Le cliché de configuration est vide : restauration refusée.");

        // Uses the same Web options as the capture, so names round-trip. A JSON literal null
        // deserializes to null and is refused here.
        var snapshot = JsonSerializer.Deserialize<SettingsRecord>(snapshotJson, JsonOptions)
            ?? throw new InvalidOperationException("Le cliché de configuration est illisible : restauration refusée.");
        var current = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
        // With no current record, the snapshot is saved as is, including its own sign-in flags.
        var restored = current.Record is null
            ? snapshot
            : snapshot with
            {
                // Les moyens de connexion actuels sont conservés : la
                // restauration de configuration ne doit en désactiver aucun.
                PasswordEnabled = current.Record.PasswordEnabled,
                WindowsHelloEnabled = current.Record.WindowsHelloEnabled,
            };
        // Malformed JSON has already thrown from Deserialize, so nothing is saved in that case.
        await _repository.SaveAsync(restored, cancellationToken).ConfigureAwait(false);
    }
}
