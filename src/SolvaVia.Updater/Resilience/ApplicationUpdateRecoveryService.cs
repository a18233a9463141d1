/*
 * Decides at startup what to do about an application update by reading the activation state held
 * by ApplicationVersionStore, comparing it with the version actually running, and running a
 * post-update health check when the state asks for one. ResolveAtStartupAsync dispatches on the
 * stage. Idle is checked for a version mismatch. Staged and Activating are closed through
 * CommitAsync and reported as discarded staging. AwaitingHealth is committed or rolled back.
 * RollingBack is resumed. A rollback tries the previous slot first, then the legacy install, and
 * otherwise reports that it is impossible. A successful commit promotes the current configuration
 * snapshot to the last-known-good store, and logging failures are swallowed so they never change
 * the outcome.
 */
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Infrastructure;
using SolvaVia.Updater.Models;

namespace SolvaVia.Updater.Resilience;

/// <summary>
/// ActiveVersion is the version the store points at afterwards, or the literal "legacy" for the
/// historical install. RestartRequired is set only by the version-mismatch outcome and the two
/// rolled-back outcomes.
/// </summary>
public sealed record ApplicationRecoveryOutcome(
    ApplicationRecoveryAction Action,
    string Message,
    string? ActiveVersion = null,
    bool RestartRequired = false);

public sealed class ApplicationUpdateRecoveryService
{
    /// <summary>
    /// Used when the constructor argument is omitted: with 3, starts one to three run the health
    /// check and the fourth start rolls back.
    /// </summary>
    public const int DefaultMaximumHealthAttempts = 3;

    private readonly ApplicationVersionStore _versions;
    private readonly IPostUpdateHealthCheck _healthCheck;
    private readonly ILastKnownGoodStore _configurationLastKnownGood;
    private readonly IConfigurationSnapshotService _configuration;
    private readonly IUpdateLogger _logger;
    private readonly TimeProvider _timeProvider;
    private readonly int _maximumHealthAttempts;

    public ApplicationUpdateRecoveryService(
        ApplicationVersionStore versions,
        IPostUpdateHealthCheck healthCheck,
        ILastKnownGoodStore configurationLastKnownGood,
        IConfigurationSnapshotService configuration,
        IUpdateLogger logger,
        int maximumHealthAttempts = DefaultMaximumHealthAttempts,
        TimeProvider? timeProvider = null)
    {
        _versions = versions ?? throw new ArgumentNullException(nameof(versions));
        _healthCheck = healthCheck ?? throw new ArgumentNullException(nameof(healthCheck));
        _configurationLastKnownGood = configurationLastKnownGood ?? throw new ArgumentNullException(nameof(configurationLastKnownGood));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Values below 1 are clamped, so 0 or -5 still allow one health check: attempt 1 is not
        // greater than 1 and runs the check, while attempt 2 rolls back.
        _maximumHealthAttempts = maximumHealthAttempts < 1 ? 1 : maximumHealthAttempts;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<ApplicationRecoveryOutcome> ResolveAtStartupAsync(string runningVersion, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runningVersion);

        // Every branch below works from this stored state rather than from the running binary
        // alone.
        ApplicationActivationState state = await _versions.EnsureInitialisedAsync(runningVersion, cancellationToken).ConfigureAwait(false);

        switch (state.Stage)
        {
            case ApplicationActivationStage.Idle:
                return await EnsureAlignedAsync(state, runningVersion, cancellationToken).ConfigureAwait(false);

            // Both stages mean activation never reached the health check, so the reported version
            // stays state.ActiveVersion and no restart is requested.
            case ApplicationActivationStage.Staged:
            case ApplicationActivationStage.Activating:
                await _versions.CommitAsync(cancellationToken).ConfigureAwait(false);
                await LogAsync("AppRecovery", "DiscardedIncompleteStaging", state.PendingVersion, cancellationToken).ConfigureAwait(false);
                return new ApplicationRecoveryOutcome(
                    ApplicationRecoveryAction.DiscardedIncompleteStaging,
                    "Mise à jour interrompue avant activation ; la version installée est intacte.",
                    ActiveVersion: state.ActiveVersion);

            case ApplicationActivationStage.AwaitingHealth:
                return await ResolveAwaitingHealthAsync(state, runningVersion, cancellationToken).ConfigureAwait(false);

            // Resuming here lets a rollback that was cut off by a crash or shutdown finish on the
            // next start.
            case ApplicationActivationStage.RollingBack:
                return await RollbackAsync(state, "RollbackResumedAfterInterruption", cancellationToken).ConfigureAwait(false);

            // An unrecognised stage leaves the store untouched and reports no action.
            default:
                return new ApplicationRecoveryOutcome(ApplicationRecoveryAction.None, "Aucune action.", state.ActiveVersion);
        }
    }

    // ---- états ------------------------------------------------------------

    private async Task<ApplicationRecoveryOutcome> EnsureAlignedAsync(
        ApplicationActivationState state,
        string runningVersion,
        CancellationToken cancellationToken)
    {
        // The comparison ignores case, so "2.1.0-RC" and "2.1.0-rc" count as the same version.
        if (string.Equals(state.ActiveVersion, runningVersion, StringComparison.OrdinalIgnoreCase))
            return new ApplicationRecoveryOutcome(ApplicationRecoveryAction.None, "Aucune mise à jour en cours.", state.ActiveVersion);

        // After a failed migration the running version cannot match the active slot, so this
        // mismatch is expected and no restart is asked for.
        if (state.ActiveIsLegacy && state.HasLegacyFallback)
            return new ApplicationRecoveryOutcome(ApplicationRecoveryAction.None, "Installation historique active après échec de migration.", "legacy");

        // The detail has the form "running!=active", for example "2.0.0!=2.1.0".
        await LogAsync("AppRecovery", "VersionMismatch", runningVersion + "!=" + state.ActiveVersion, cancellationToken).ConfigureAwait(false);
        return new ApplicationRecoveryOutcome(
            ApplicationRecoveryAction.RealignedRestartRequired,
            $"La version exécutée ({runningVersion}) n'est pas la version active ({state.ActiveVersion}).",
            ActiveVersion: state.ActiveVersion,
            RestartRequired: true);
    }

    /// <summary>
    /// The version check comes before the attempt counter, so a new version that never started
    /// rolls back at once without using up any health attempts.
    /// </summary>
    private async Task<ApplicationRecoveryOutcome> ResolveAwaitingHealthAsync(
        ApplicationActivationState state,
        string runningVersion,
        CancellationToken cancellationToken)
    {
        // Le nouveau runtime ne s'est jamais lancé : rien de fonctionnel n'a pu valider.
        if (!string.Equals(state.ActiveVersion, runningVersion, StringComparison.OrdinalIgnoreCase))
        {
            await LogAsync("AppRecovery", "NewVersionDidNotStart", state.ActiveVersion, cancellationToken).ConfigureAwait(false);
            return await RollbackAsync(state, "NewVersionDidNotStart", cancellationToken).ConfigureAwait(false);
        }

        // The counter is raised before the check runs. With a maximum of 3, counts 1 to 3 run the
        // check and a count of 4 rolls back without calling it.
        int attempts = await _versions.IncrementHealthAttemptsAsync(cancellationToken).ConfigureAwait(false);
        if (attempts > _maximumHealthAttempts)
        {
            await LogAsync("AppRecovery", "HealthAttemptsExhausted", state.ActiveVersion, cancellationToken).ConfigureAwait(false);
            return await RollbackAsync(state, "HealthAttemptsExhausted", cancellationToken).ConfigureAwait(false);
        }

        PostUpdateHealthResult health;
        try
        {
            health = await _healthCheck.EvaluateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A throwing health check becomes an Unknown result carrying only the exception type
            // name, and MayCommit then decides it like any other result.
            health = PostUpdateHealthResult.Unknown(exception.GetType().Name);
        }

        if (!health.MayCommit)
        {
            await LogAsync("AppRecovery", health.Status.ToString(), health.Detail, cancellationToken).ConfigureAwait(false);
            // The rollback reason embeds the status, giving a string such as
            // "HealthCheck:<Status>".
            return await RollbackAsync(state, $"HealthCheck:{health.Status}", cancellationToken).ConfigureAwait(false);
        }

        // The order is commit, then retire the legacy fallback, then promote configuration. A
        // failed promotion is only logged and does not undo the commit.
        await _versions.CommitAsync(cancellationToken).ConfigureAwait(false);
        await _versions.RetireLegacyFallbackAsync(cancellationToken).ConfigureAwait(false);
        await PromoteConfigurationAsync(runningVersion, cancellationToken).ConfigureAwait(false);
        await LogAsync("AppRecovery", "Committed", runningVersion, cancellationToken).ConfigureAwait(false);

        return new ApplicationRecoveryOutcome(
            ApplicationRecoveryAction.Committed,
            $"La version {runningVersion} a démarré et passé le contrôle de santé : elle devient la référence saine.",
            ActiveVersion: runningVersion);
    }

    private async Task<ApplicationRecoveryOutcome> RollbackAsync(
        ApplicationActivationState state,
        string reason,
        CancellationToken cancellationToken)
    {
        // A null result means the store had no previous slot to return to, which is the
        // first-migration case.
        string? restored = await _versions.RollbackAsync(reason, cancellationToken).ConfigureAwait(false);

        // Migration : le retour va vers l'installation historique, pas vers un slot.
        if (restored is null)
        {
            // The legacy switch is the second choice, tried only when no previous slot exists.
            if (await _versions.SwitchToLegacyAsync(reason, cancellationToken).ConfigureAwait(false))
            {
                await LogAsync("AppRollback", "SwitchedToLegacy", reason, cancellationToken).ConfigureAwait(false);
                return new ApplicationRecoveryOutcome(
                    ApplicationRecoveryAction.RolledBackToLegacyRestartRequired,
                    $"Migration échouée ({reason}) : retour à l'installation historique. Un redémarrage est nécessaire.",
                    ActiveVersion: "legacy",
                    RestartRequired: true);
            }

            // With neither a slot nor a legacy fallback, the store's active version is reported
            // unchanged and no restart is requested.
            await LogAsync("AppRollback", "Impossible", reason, cancellationToken).ConfigureAwait(false);
            return new ApplicationRecoveryOutcome(
                ApplicationRecoveryAction.RollbackImpossible,
                $"Retour arrière impossible ({reason}) : aucune version précédente utilisable n'est disponible.",
                ActiveVersion: state.ActiveVersion);
        }

        await LogAsync("AppRollback", "PointerFlipped", restored, cancellationToken).ConfigureAwait(false);
        return new ApplicationRecoveryOutcome(
            ApplicationRecoveryAction.RolledBackRestartRequired,
            $"Retour à la version {restored} ({reason}). Un redémarrage est nécessaire.",
            ActiveVersion: restored,
            RestartRequired: true);
    }

    private async Task PromoteConfigurationAsync(string version, CancellationToken cancellationToken)
    {
        // Le runtime a prouvé sa fonctionnalité : la configuration qu'il a produite
        // devient la sauvegarde saine.
        try
        {
            // An empty or whitespace snapshot returns early and leaves the existing
            // last-known-good record in place.
            string? snapshot = await _configuration.CaptureAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(snapshot))
                return;

            DateTimeOffset now = _timeProvider.GetUtcNow();
            // The hash comes from FileLastKnownGoodStore's helper, and the same timestamp fills
            // both time fields.
            await _configurationLastKnownGood.SaveAsync(
                new LastKnownGoodRecord(version, snapshot, FileLastKnownGoodStore.ComputeSnapshotHash(snapshot), now, now, null),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, and the caller still receives the Committed
            // outcome.
            await LogAsync("AppRecovery", "ConfigurationPromotionFailed", exception.GetType().Name, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every logger exception is caught here, so a failing log never alters a startup decision.
    /// </summary>
    private async Task LogAsync(string operation, string outcome, string? detail, CancellationToken cancellationToken)
    {
        try
        {
            await _logger.WriteAsync(new UpdateLogEntry(_timeProvider.GetUtcNow(), operation, outcome, detail), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Un journal en échec ne doit jamais décider d'un démarrage.
        }
    }
}
