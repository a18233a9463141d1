/*
 * InitializeAsync and SaveAsync share one semaphore, so a save cannot interleave with the initial
 * load or with its migration write-back. Initialization maps the repository's read status to a
 * service status, routes an existing record through migration and validation, and falls back to
 * default settings for any outcome other than Ready. Saving writes to the repository first and
 * updates Current only after that succeeds; it then raises SettingsChanged, outside the lock, with
 * the old and new settings.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Settings;

/// <summary>
/// The owner's application settings: loaded once from the repository (an older record migrated and saved back),
/// defaults with the status that says why when the file is missing, corrupt, newer or unreadable.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private readonly ISettingsRepository _repository;
    private readonly ISettingsMigration _migration;
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    public SettingsService(ISettingsRepository repository, ISettingsMigration? migration = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _migration = migration ?? new SettingsMigration();
    }

    public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    /// <summary>
    /// Starts as defaults, so reads before InitializeAsync see default settings alongside the
    /// NotInitialized status.
    /// </summary>
    public ApplicationSettings Current { get; private set; } = ApplicationSettings.CreateDefault();

    public SettingsServiceStatus Status { get; private set; } = SettingsServiceStatus.NotInitialized;

    public async Task<SettingsInitializationResult> InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var read = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
            // A null record maps by its read status. Any status not listed becomes Recovered and
            // keeps the repository's message.
            var (status, message) = read.Record is null
                ? (read.Status switch
                {
                    SettingsReadStatus.Missing => SettingsServiceStatus.FirstRunRequired,
                    SettingsReadStatus.UnsupportedVersion => SettingsServiceStatus.UnsupportedVersion,
                    SettingsReadStatus.Unavailable => SettingsServiceStatus.Unavailable,
                    _ => SettingsServiceStatus.Recovered
                }, read.Message)
                : await ApplyRecordAsync(read.Record, cancellationToken).ConfigureAwait(false);
            // Guarantees defaults for every non-Ready status, even if Current held other settings
            // from an earlier call.
            if (status != SettingsServiceStatus.Ready)
            {
                Current = ApplicationSettings.CreateDefault();
            }

            Status = status;
            // Reports success unless the file was unavailable. The first-run flag is read from
            // Current after any reset, so whenever the status is not Ready it comes from the
            // defaults.
            return new SettingsInitializationResult(
                status != SettingsServiceStatus.Unavailable,
                !Current.FirstRunCompleted,
                read.Status,
                message);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task<SettingsOperationResult> SaveAsync(
        ApplicationSettings settings,
        CancellationToken cancellationToken = default)
    {
        // ApplicationSettings validates every value as it is built; what reaches here is valid.
        ArgumentNullException.ThrowIfNull(settings);
        ApplicationSettings previous;
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // Written before Current changes, so a failed write leaves the in-memory settings
                // as they were.
                await _repository.SaveAsync(settings.ToRecord(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors become a failure result, which carries the unchanged
                // settings. Other exceptions propagate, and the lock is still released.
                return SettingsOperationResult.Failure(Current, UiStrings.Get("Settings_SaveFailed"));
            }

            previous = Current;
            Current = settings;
            // A successful save makes the service Ready, even after a failed or first-run
            // initialization.
            Status = SettingsServiceStatus.Ready;
        }
        finally
        {
            _operationLock.Release();
        }

        // Raised outside the lock, so a handler can call SaveAsync again without waiting on this
        // call.
        SettingsChanged?.Invoke(this, new SettingsChangedEventArgs(previous, settings));
        return SettingsOperationResult.Success(settings, UiStrings.Get("Settings_Saved"));
    }

    private async Task<(SettingsServiceStatus Status, string Message)> ApplyRecordAsync(
        SettingsRecord record,
        CancellationToken cancellationToken)
    {
        var migration = _migration.Migrate(record);
        // A migration refusal, for example a record from a newer schema, is reported as
        // UnsupportedVersion.
        if (!migration.IsSuccess || migration.Record is null)
        {
            return (SettingsServiceStatus.UnsupportedVersion, migration.Message);
        }

        try
        {
            Current = ApplicationSettings.FromRecord(migration.Record);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            // A record that fails validation is reported as Recovered without touching Current;
            // the caller then resets to defaults.
            return (SettingsServiceStatus.Recovered, "SETTINGS_INVALID");
        }

        if (migration.WasMigrated)
        {
            try
            {
                // The written-back record comes from the validated settings, not from the raw
                // migrated record, so the next start reads the current schema.
                await _repository.SaveAsync(Current.ToRecord(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Still Ready, because the migrated settings are in use in memory. The message
                // notes that the file kept the old schema, so the migration runs again on the next
                // start.
                return (SettingsServiceStatus.Ready, migration.Message + "; SETTINGS_MIGRATION_NOT_SAVED");
            }
        }

        return (SettingsServiceStatus.Ready, migration.Message);
    }
}
