/*
 * Keeps one activation-state record as an indented JSON file under the root, with each version's
 * payload in its own folder under "versions". Every public method except the path helpers and
 * VersionExists takes the single semaphore, reads the current file, derives a new record and
 * writes it back through a temporary file. Most writes go through Stamp, which raises Revision and
 * refreshes the timestamp. The lifecycle runs from EnsureInitialisedAsync, which creates the first
 * record, to MarkStagedAsync, which records a pending version, then ActivateStagedAsync, which
 * swaps pending into active, and finally CommitAsync or RollbackAsync. The legacy methods and
 * TryRemoveVersionAsync work on the same record.
 */
using System.Text.Json;

namespace SolvaVia.Updater.Resilience;

public sealed class ApplicationVersionStore
{
    public const string VersionsDirectoryName = "versions";
    public const string StateFileName = "activation.json";

    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive name matching on
    /// read, so the JSON file's keys differ in case from the record's property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _root;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// SemaphoreSlim only serialises callers that share this instance; it is not a cross-process
    /// lock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ApplicationVersionStore(string root, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Resolving once here fixes a relative root against the current directory at construction
        // time, so later directory changes do not move the store.
        _root = Path.GetFullPath(root);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string Root => _root;

    public string StateFilePath => Path.Combine(_root, StateFileName);

    /// <summary>
    /// For example, root C:\app and version 1.2.0 give C:\app\versions\1.2.0; the version string is
    /// combined as given.
    /// </summary>
    public string DirectoryForVersion(string version) =>
        Path.Combine(_root, VersionsDirectoryName, version);

    /// <summary>
    /// An empty folder counts as absent, so a directory created but not yet filled is never treated
    /// as a usable payload. This check does not take the gate.
    /// </summary>
    public bool VersionExists(string version)
    {
        var directory = DirectoryForVersion(version);
        return Directory.Exists(directory) &&
               Directory.EnumerateFileSystemEntries(directory).Any();
    }

    public async Task<ApplicationActivationState?> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers must already hold _gate. Besides a missing or unreadable file, a file containing the
    /// JSON literal null also yields null.
    /// </summary>
    private async Task<ApplicationActivationState?> ReadUnsynchronisedAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(StateFilePath)) return null;

        try
        {
            await using var stream = File.OpenRead(StateFilePath);
            return await JsonSerializer.DeserializeAsync<ApplicationActivationState>(
                stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable activation file is treated as absent.
            return null;
        }
    }

    /// <summary>
    /// Callers must hold _gate. The state is written to a sibling .tmp file and then moved over the
    /// real file, so a failure before the move leaves the previous state file in place.
    /// </summary>
    private async Task WriteUnsynchronisedAsync(ApplicationActivationState state, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_root);
        var temporaryPath = StateFilePath + ".tmp";
        await using (var stream = new FileStream(
            temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            // FlushAsync only empties the stream's own buffer; Flush(true) also asks the operating
            // system to write its buffers to disk before the rename.
            stream.Flush(true);
        }

        File.Move(temporaryPath, StateFilePath, overwrite: true);
    }

    /// <summary>
    /// For example, a record at revision 4 is written as revision 5 with the current UTC time from
    /// the injected clock.
    /// </summary>
    private ApplicationActivationState Stamp(ApplicationActivationState state) =>
        state with { Revision = state.Revision + 1, UpdatedAtUtc = _timeProvider.GetUtcNow() };

    public async Task<ApplicationActivationState> EnsureInitialisedAsync(
        string runningVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runningVersion);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            // An existing record is returned as is, even when its ActiveVersion differs from
            // runningVersion.
            if (existing is not null) return existing;

            // Initial sets Revision to 1 and Stage to Idle, and it is written without Stamp.
            var state = ApplicationActivationState.Initial(runningVersion, _timeProvider.GetUtcNow());
            await WriteUnsynchronisedAsync(state, cancellationToken).ConfigureAwait(false);
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns false when the payload folder is missing or empty, when no state file exists yet, or
    /// when the version is already active (case-insensitive). Any earlier pending version is
    /// replaced, and the health counter and detail are reset.
    /// </summary>
    public async Task<bool> MarkStagedAsync(string version, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!VersionExists(version)) return false;

            var state = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            if (state is null) return false;

            if (string.Equals(state.ActiveVersion, version, StringComparison.OrdinalIgnoreCase))
                return false;

            await WriteUnsynchronisedAsync(Stamp(state with
            {
                PendingVersion = version,
                Stage = ApplicationActivationStage.Staged,
                HealthAttempts = 0,
                Detail = null
            }), cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> ActivateStagedAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            // Activation needs both a pending version and a Staged or Trial stage; any other stage
            // leaves the file untouched.
            if (state?.PendingVersion is not { } pending) return false;

            if (state.Stage is not (ApplicationActivationStage.Staged or ApplicationActivationStage.Trial))
                return false;

            if (!VersionExists(pending))
            {
                // When the staged payload has vanished, the pending entry is dropped and the
                // reason is recorded, so the next call returns false at the pending check.
                await WriteUnsynchronisedAsync(Stamp(state with
                {
                    PendingVersion = null,
                    Stage = ApplicationActivationStage.Idle,
                    Detail = "StagedPayloadMissing"
                }), cancellationToken).ConfigureAwait(false);
                return false;
            }

            // A new record is built instead of using with, so Detail is cleared and ActiveIsLegacy
            // is reset. Revision is carried over and then raised by Stamp, which also overwrites
            // UpdatedAtUtc. For example, active 1.0 with pending 1.1 becomes active 1.1, previous
            // 1.0, AwaitingHealth.
            await WriteUnsynchronisedAsync(Stamp(new ApplicationActivationState(
                ActiveVersion: pending,
                PreviousVersion: state.ActiveVersion,
                PendingVersion: null,
                Stage: ApplicationActivationStage.AwaitingHealth,
                HealthAttempts: 0,
                UpdatedAtUtc: _timeProvider.GetUtcNow(),
                Detail: null,
                LastKnownGoodVersion: state.LastKnownGoodVersion,
                Revision: state.Revision,
                // A provisioned legacy executable survives the handover.
                LegacyExecutableRelativePath: state.LegacyExecutableRelativePath,
                ActiveIsLegacy: false)), cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Promotes the currently active payload to last-known-good when its directory
    /// still exists, and returns the state to idle.
    /// </summary>
    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            if (state is null) return;

            // Commit does not check the stage; any state returns to Idle. PreviousVersion is kept.
            // If the active payload is gone, LastKnownGoodVersion keeps its old value and Detail
            // records why.
            var activeIsUsable = VersionExists(state.ActiveVersion);
            await WriteUnsynchronisedAsync(Stamp(state with
            {
                Stage = ApplicationActivationStage.Idle,
                PendingVersion = null,
                HealthAttempts = 0,
                LastKnownGoodVersion = activeIsUsable
                    ? state.ActiveVersion
                    : state.LastKnownGoodVersion,
                Detail = activeIsUsable ? state.Detail : "ActivePayloadMissingAtCommit"
            }), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the version that became active, or null when there is no state, no previous version,
    /// or the previous payload is missing.
    /// </summary>
    public async Task<string?> RollbackAsync(string? reason = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            if (state?.PreviousVersion is not { } previous) return null;

            if (!VersionExists(previous))
            {
                // The active version is left unchanged here; only the stage and detail record the
                // failed rollback.
                await WriteUnsynchronisedAsync(Stamp(state with
                {
                    Stage = ApplicationActivationStage.RollingBack,
                    Detail = "RollbackTargetMissing"
                }), cancellationToken).ConfigureAwait(false);
                return null;
            }

            // PreviousVersion is cleared, so a second rollback right after this one returns null.
            // Detail defaults to RolledBack when no reason is given.
            await WriteUnsynchronisedAsync(Stamp(new ApplicationActivationState(
                ActiveVersion: previous,
                PreviousVersion: null,
                PendingVersion: null,
                Stage: ApplicationActivationStage.Idle,
                HealthAttempts: 0,
                UpdatedAtUtc: _timeProvider.GetUtcNow(),
                Detail: reason ?? "RolledBack",
                LastKnownGoodVersion: state.LastKnownGoodVersion,
                Revision: state.Revision,
                LegacyExecutableRelativePath: state.LegacyExecutableRelativePath,
                ActiveIsLegacy: false)), cancellationToken).ConfigureAwait(false);
            return previous;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Marks the provisioned legacy executable as the target for the next launch and
    /// rolls the in-flight staged state back to idle.  No-op without a legacy payload.
    /// </summary>
    public async Task<bool> SwitchToLegacyAsync(string? reason = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            if (state is null || !state.HasLegacyFallback) return false;

            // Only the legacy flag, stage, pending entry, counter and detail change; ActiveVersion
            // and PreviousVersion stay as they were.
            await WriteUnsynchronisedAsync(Stamp(state with
            {
                ActiveIsLegacy = true,
                PendingVersion = null,
                Stage = ApplicationActivationStage.Idle,
                HealthAttempts = 0,
                Detail = reason ?? "SwitchedToLegacy"
            }), cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Releases the provisioned legacy fallback once the active payload is also the
    /// last-known-good version.
    /// </summary>
    public async Task<bool> RetireLegacyFallbackAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            // Retirement is refused while the legacy executable is the active target.
            if (state is null || !state.HasLegacyFallback || state.ActiveIsLegacy) return false;
            // The comparison ignores case, and a null LastKnownGoodVersion never equals the active
            // version, so an uncommitted active version keeps the fallback.
            if (!string.Equals(
                    state.LastKnownGoodVersion,
                    state.ActiveVersion,
                    StringComparison.OrdinalIgnoreCase)) return false;

            // Clearing the path makes HasLegacyFallback false, so SwitchToLegacyAsync returns
            // false afterwards.
            await WriteUnsynchronisedAsync(Stamp(state with
            {
                LegacyExecutableRelativePath = null,
                Detail = "LegacyFallbackRetired"
            }), cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the new count, for example 2 becomes 3, or 0 when no state file exists. No upper
    /// bound is applied here; the count is only stored.
    /// </summary>
    public async Task<int> IncrementHealthAttemptsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            if (state is null) return 0;

            var attempts = state.HealthAttempts + 1;
            await WriteUnsynchronisedAsync(
                Stamp(state with { HealthAttempts = attempts }), cancellationToken).ConfigureAwait(false);
            return attempts;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Best-effort removal of a payload directory.  Versions that the state still
    /// references are never deleted, and file locking is tolerated — a directory
    /// still in use simply survives.
    /// </summary>
    public async Task<bool> TryRemoveVersionAsync(string version, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await ReadUnsynchronisedAsync(cancellationToken).ConfigureAwait(false);
            // Every version the record names as active, previous, pending or last-known-good is
            // protected, compared case-insensitively; null fields match nothing.
            if (state is null ||
                (string.Equals(state.ActiveVersion, version, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(state.PreviousVersion, version, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(state.PendingVersion, version, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(state.LastKnownGoodVersion, version, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var directory = DirectoryForVersion(version);
            if (!Directory.Exists(directory)) return false;

            try
            {
                // A recursive delete that fails partway can leave some files removed and others in
                // place; the remaining files keep VersionExists true for that folder.
                Directory.Delete(directory, recursive: true);
                return true;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
