/*
 * Brings the protection, overlay, tray and window components back into line after a UI exception,
 * or on a plain check, one run at a time. RecoverAsync and VerifyAsync both lead into
 * RecoverCoreAsync. It takes a single-slot semaphore, tags the run with a fresh correlation id,
 * then works through the components in a fixed order: protection, overlay, tray, windows. Each
 * step goes through TryActionAsync, which records the step's name as completed or failed and turns
 * any exception into a logged warning. CaptureState then reads the live component values into an
 * ApplicationRecoveryState, which is stored as LastState and returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Recovery;

/// <summary>
/// Separate consistency authority for observed UI failures. It reasserts the model,
/// runs each safe recovery action through a single gate and persists nothing.
/// </summary>
public sealed class RecoveryManager : IRecoveryManager
{
    private readonly IProtectionCommandService _protection;
    private readonly IOverlayEngine _overlay;
    private readonly ISystemTrayService _tray;
    private readonly ISettingsService _settings;
    private readonly IApplicationWindowCoordinator _windows;
    private readonly IUserErrorNotifier _notifier;
    private readonly IApplicationEventLogger _logger;
    private readonly IClock _clock;
    /// <summary>
    /// Single-slot gate: only one recovery or verification runs at a time, and later callers wait
    /// in WaitAsync until the finally block calls Release.
    /// </summary>
    private readonly SemaphoreSlim _recoveryGate = new(1, 1);
    /// <summary>
    /// Correlation id attached to every event that SafeLogAsync writes during a run. AsyncLocal
    /// keeps the value with that run's async flow.
    /// </summary>
    private readonly AsyncLocal<string?> _incidentCorrelation = new();
    /// <summary>
    /// Result of the most recent finished run, or null until one completes. It is written with
    /// Volatile.Write and read with Volatile.Read so other threads see the latest reference.
    /// </summary>
    private ApplicationRecoveryState? _lastState;

    public RecoveryManager(
        IProtectionCommandService protection,
        IOverlayEngine overlay,
        ISystemTrayService tray,
        ISettingsService settings,
        IApplicationWindowCoordinator windows,
        IUserErrorNotifier notifier,
        IApplicationEventLogger logger,
        IClock clock)
    {
        _protection = protection;
        _overlay = overlay;
        _tray = tray;
        _settings = settings;
        _windows = windows;
        _notifier = notifier;
        _logger = logger;
        _clock = clock;
    }

    public ApplicationRecoveryState? LastState => Volatile.Read(ref _lastState);

    /// <summary>
    /// Incident entry point: only the exception's type is passed on, and an incoherent outcome may
    /// show a message to the user.
    /// </summary>
    public Task<ApplicationRecoveryState> RecoverAsync(
        string source,
        Exception exception,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentNullException.ThrowIfNull(exception);
        return RecoverCoreAsync(source, exception.GetType(), showUserMessage: true, cancellationToken);
    }

    /// <summary>
    /// Consistency check: it runs the same steps as RecoverAsync, but the start event is logged at
    /// Information level and no user message is shown.
    /// </summary>
    public Task<ApplicationRecoveryState> VerifyAsync(
        string source,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        return RecoverCoreAsync(source, null, showUserMessage: false, cancellationToken);
    }

    private async Task<ApplicationRecoveryState> RecoverCoreAsync(
        string source,
        Type? exceptionType,
        bool showUserMessage,
        CancellationToken cancellationToken)
    {
        // The wait honours the token. If the token is cancelled here, the exception leaves before
        // the try block, so the gate is not released because it was never taken.
        await _recoveryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _incidentCorrelation.Value = Guid.NewGuid().ToString("N");
            var completed = new List<string>();
            var failed = new List<string>();
            // A null exception type marks a verification run, and it selects both this level and
            // the start event name below.
            var level = exceptionType is null ? ApplicationEventLevel.Information : ApplicationEventLevel.Error;
            await SafeLogAsync(level,
                exceptionType is null ? "ConsistencyCheckStarted" : "UiIncidentDetected",
                source,
                exceptionType).ConfigureAwait(false);

            // Protection is started only when it is neither running nor suspended, so a suspended
            // state is left alone. The step counts as done when the command reports Completed or
            // AlreadyInRequestedState.
            var protection = _protection.Snapshot;
            if (!protection.IsSuspended && !protection.IsRunning)
            {
                await TryActionAsync("Protection", async () => (await _protection
                    .ActivateAsync(cancellationToken).ConfigureAwait(false)).Status is
                    ProtectionCommandStatus.Completed or
                    ProtectionCommandStatus.AlreadyInRequestedState, completed, failed).ConfigureAwait(false);
            }

            // The snapshot is read again because the activation above may have changed the lock
            // state, and the lock state decides the overlay step.
            protection = _protection.Snapshot;
            // The overlay must be visible exactly when protection is locked. It is shown if
            // missing, refreshed if present, or hidden if shown while unlocked; when unlocked and
            // hidden, nothing is done. Each branch succeeds only if IsVisible ends up as required.
            if (protection.IsLocked && !_overlay.IsVisible)
            {
                await TryActionAsync("OverlayShow", async () =>
                {
                    await _overlay.ShowAsync(cancellationToken).ConfigureAwait(false);
                    return _overlay.IsVisible;
                }, completed, failed).ConfigureAwait(false);
            }
            else if (protection.IsLocked && _overlay.IsVisible)
            {
                await TryActionAsync("OverlayRefresh", async () =>
                {
                    await _overlay.RefreshAsync(cancellationToken).ConfigureAwait(false);
                    return _overlay.IsVisible;
                }, completed, failed).ConfigureAwait(false);
            }
            else if (!protection.IsLocked && _overlay.IsVisible)
            {
                await TryActionAsync("OverlayHide", async () =>
                {
                    await _overlay.HideAsync(cancellationToken).ConfigureAwait(false);
                    return !_overlay.IsVisible;
                }, completed, failed).ConfigureAwait(false);
            }

            // The tray step always runs. It initializes the tray if needed, otherwise refreshes
            // it, and judges success by IsInitialized afterwards.
            await TryActionAsync("Tray", async () =>
            {
                if (!_tray.IsInitialized)
                {
                    await _tray.InitializeAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _tray.RefreshAsync(cancellationToken).ConfigureAwait(false);
                }

                return _tray.IsInitialized;
            }, completed, failed).ConfigureAwait(false);

            // The coordinator's boolean result is both this step's outcome and the windowsReusable
            // input to the coherence check.
            var windowsReusable = await TryActionAsync("Windows", () => _windows.RecoverAsync(cancellationToken),
                completed, failed).ConfigureAwait(false);

            // State is read from live component values after all steps, so it reflects actual
            // conditions and not only which actions reported success.
            var state = CaptureState(true, windowsReusable, completed, failed);
            Volatile.Write(ref _lastState, state);
            // The outcome field carries a fixed word rather than details; for example,
            // AttentionRequired is logged whenever any coherence condition fails.
            await SafeLogAsync(state.IsCoherent ? ApplicationEventLevel.Information : ApplicationEventLevel.Warning,
                state.IsCoherent ? "RecoveryCompleted" : "RecoveryIncomplete",
                state.IsCoherent ? "Coherent" : "AttentionRequired").ConfigureAwait(false);

            // The user is notified only for incident runs whose final state is not coherent.
            if (showUserMessage && !state.IsCoherent)
            {
                var message = state.IsCoherent
                    ? "SolvaVia a rencontré une erreur d'interface et a restauré un état cohérent. La protection demeure active."
                    : "SolvaVia a rencontré une erreur et n'a pas pu restaurer tous les composants. Vérifiez l'état de protection dans la zone de notification.";
                // A notification failure is logged and swallowed, so the computed state is still
                // returned.
                try
                {
                    await _notifier.ShowRecoverableErrorAsync(message, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception notificationException)
                {
                    await SafeLogAsync(ApplicationEventLevel.Warning, "RecoveryNotificationFailed",
                        "NotificationUnavailable", notificationException.GetType()).ConfigureAwait(false);
                }
            }

            return state;
        }
        finally
        {
            // Once the gate is taken, these steps run on every exit, including exceptions thrown
            // by later steps.
            _incidentCorrelation.Value = null;
            _recoveryGate.Release();
        }
    }

    /// <summary>
    /// Coherence needs all of the following: protection running or suspended, overlay visibility
    /// equal to the lock state, tray initialized, settings Ready or Recovered, windows reusable,
    /// and no failed step. For example, a settings status outside those two values makes the state
    /// incoherent even when every step succeeded, because settings are only read here.
    /// </summary>
    private ApplicationRecoveryState CaptureState(bool recoveryAttempted, bool windowsReusable,
        IReadOnlyList<string> completed, IReadOnlyList<string> failed)
    {
        var protection = _protection.Snapshot;
        var settingsAvailable = _settings.Status is SettingsServiceStatus.Ready or SettingsServiceStatus.Recovered;
        var modelCoherent = (protection.IsSuspended || protection.IsRunning) &&
            protection.IsLocked == _overlay.IsVisible && _tray.IsInitialized && settingsAvailable &&
            windowsReusable && failed.Count == 0;

        return new ApplicationRecoveryState(
            recoveryAttempted,
            protection.OfficialState,
            protection.IsRunning,
            protection.IsSuspended,
            _overlay.IsVisible,
            _tray.IsInitialized,
            _settings.Status,
            windowsReusable,
            modelCoherent,
            completed.ToArray(),
            failed.ToArray());
    }

    /// <summary>
    /// Runs one step and records its name in exactly one list: completed when it returns true,
    /// failed when it returns false or throws. Exceptions, including cancellation, are logged by
    /// type only and never propagate, so later steps still run.
    /// </summary>
    private async Task<bool> TryActionAsync(string actionName, Func<Task<bool>> action,
        ICollection<string> completed, ICollection<string> failed)
    {
        try
        {
            if (await action().ConfigureAwait(false))
            {
                completed.Add(actionName);
                return true;
            }

            failed.Add(actionName);
            return false;
        }
        catch (Exception exception)
        {
            failed.Add(actionName);
            await SafeLogAsync(ApplicationEventLevel.Warning, "RecoveryActionFailed",
                actionName, exception.GetType()).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Writes one event tagged with the current correlation id. CancellationToken.None keeps the
    /// caller's token from cutting logging short, and any logger exception is reduced to a trace
    /// warning naming only its type.
    /// </summary>
    private async Task SafeLogAsync(ApplicationEventLevel level, string eventName, string outcome,
        Type? exceptionType = null)
    {
        try
        {
            await _logger.WriteAsync(new ApplicationEvent(
                _clock.UtcNow, level, eventName, nameof(RecoveryManager),
                outcome, exceptionType?.FullName, _incidentCorrelation.Value, null, null), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception loggingException)
        {
            Trace.TraceWarning("Recovery logging unavailable: {0}", loggingException.GetType().Name);
        }
    }
}
