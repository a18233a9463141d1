/*
 * Every command, licence-gated start and safety release runs under one single-slot semaphore, so
 * they never interleave. After each one, a freshly built ProtectionRuntimeSnapshot is published
 * through StatusChanged. The snapshot is rebuilt on every read from the state machine, the
 * coordinator and three volatile flags: suspended by the owner, a command in progress, and the
 * last command error. Changes in the state machine are relayed as snapshots too.
 */
using SolvaVia.Core.Commercial;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Orchestration;

/// <summary>
/// The protection commands of the buttons, the tray and the companion, over the lock
/// coordinator and its inactivity monitor. It is also the licence barrier: new protection
/// starts only while the licence access allows it, and an expiry release disengages
/// running protection without ever leaving the owner locked out.
/// </summary>
public sealed class ProtectionCommandService :
    IProtectionCommandService,
    ICommercialProtectionCommandBarrier,
    ICommercialProtectionTeardown
{
    private readonly ILockCoordinator _coordinator;
    private readonly IProtectionStateMachine _stateMachine;
    private readonly IOverlayEngine _overlay;
    private readonly ISettingsService _settings;
    private readonly ICommercialAccessPolicy _access;
    private readonly IPreLockSafetyCheck _preLockSafety;
    /// <summary>
    /// SemaphoreSlim is not reentrant. A release or start delegate that calls one of this service's
    /// commands, or awaits one, waits forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set by suspend and cleared by a successful activate. The snapshot reports it only while the
    /// coordinator is stopped.
    /// </summary>
    private volatile bool _suspended;
    /// <summary>
    /// True only while a RunAsync command body is executing.
    /// </summary>
    private volatile bool _transitioning;
    /// <summary>
    /// Holds the last command's exception message and is cleared by the next command that returns
    /// without throwing. The gated start and release paths leave it untouched.
    /// </summary>
    private volatile string? _error;

    public ProtectionCommandService(
        ILockCoordinator coordinator,
        IProtectionStateMachine stateMachine,
        IOverlayEngine overlay,
        ISettingsService settings,
        ICommercialAccessPolicy access,
        IPreLockSafetyCheck preLockSafety)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _preLockSafety = preLockSafety ?? throw new ArgumentNullException(nameof(preLockSafety));
        // Stays subscribed for the service's lifetime; DisposeAsync removes the handler.
        _stateMachine.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Computed on every read, so two reads can differ. If the coordinator is running while
    /// _suspended is still set, the snapshot reports not suspended.
    /// </summary>
    public ProtectionRuntimeSnapshot Snapshot => new(
        _stateMachine.CurrentState,
        _coordinator.IsRunning,
        _suspended && !_coordinator.IsRunning,
        _transitioning,
        _error);

    public event EventHandler<ProtectionRuntimeSnapshot>? StatusChanged;

    /// <summary>
    /// Counts as active when either the monitor runs or an overlay is visible, so an overlay still
    /// showing after Stop counts.
    /// </summary>
    public bool IsProtectionActive => _coordinator.IsRunning || _overlay.IsVisible;

    /// <summary>
    /// Also requires the interceptor to be gone, so normal access is reported only once all three
    /// are off.
    /// </summary>
    public bool IsNormalWindowsAccessRestored =>
        !_coordinator.IsRunning && !_coordinator.IsInterceptorInstalled && !_overlay.IsVisible;

    public Task<ProtectionCommandResult> ActivateAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() =>
        {
            // The already-running check comes before the licence check, so an expired licence
            // never reports a rejection for protection that is already on.
            if (_coordinator.IsRunning) return ProtectionCommandStatus.AlreadyInRequestedState;
            if (!_access.Current.NewProtectionAllowed) return ProtectionCommandStatus.RejectedCommerciallyExpired;
            // The delay comes from the current settings, but the polling interval always comes
            // from the defaults.
            _coordinator.Configure(new InactivitySettings(
                _settings.Current.InactivityDelay,
                InactivitySettings.CreateDefault().PollingInterval,
                isEnabled: true));
            _coordinator.Start();
            // Cleared only after Start returns. If Start throws, RunAsync reports Failed and the
            // suspended flag stays as it was.
            _suspended = false;
            return ProtectionCommandStatus.Completed;
        }, cancellationToken);

    public Task<ProtectionCommandResult> SuspendAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() =>
        {
            // Refused while locked. Otherwise the flag is set even when the coordinator is already
            // stopped, so the snapshot then shows suspended.
            if (Snapshot.IsLocked) return ProtectionCommandStatus.RejectedWhileLocked;
            _suspended = true;
            if (!_coordinator.IsRunning) return ProtectionCommandStatus.AlreadyInRequestedState;
            _coordinator.Stop();
            return ProtectionCommandStatus.Completed;
        }, cancellationToken);

    public Task<ProtectionCommandResult> LockNowAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() =>
        {
            if (Snapshot.IsLocked) return ProtectionCommandStatus.AlreadyInRequestedState;
            if (!_coordinator.IsRunning) return ProtectionCommandStatus.RejectedWhileSuspended;
            // Checks run in order: already locked, suspended, then pre-lock safety. A false
            // TryLockNow maps to Failed, not to an exception.
            if (!_preLockSafety.Evaluate().IsSafeToLock) return ProtectionCommandStatus.RejectedUnsafeToLock;
            return _coordinator.TryLockNow() ? ProtectionCommandStatus.Completed : ProtectionCommandStatus.Failed;
        }, cancellationToken);

    public async Task<bool> RunNewProtectionStartAsync(
        Func<CancellationToken, Task> start,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(start);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The licence is checked under the gate, so a safety release cannot slip in between
            // the check and the start.
            if (!_access.Current.NewProtectionAllowed) return false;
            await start(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
            // Status is raised after the gate is released, even when access is refused or the
            // start throws.
            RaiseStatusChanged();
        }
    }

    public async Task<CommercialSafetyReleaseResult> RunSafetyReleaseAsync(
        Func<CancellationToken, Task<CommercialSafetyReleaseResult>> release,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The whole release runs under the gate, so no command can start or change protection in
        // the middle of it. Its result is returned unchanged.
        try { return await release(cancellationToken).ConfigureAwait(false); }
        finally
        {
            _gate.Release();
            RaiseStatusChanged();
        }
    }

    /// <summary>Runs inside <see cref="RunSafetyReleaseAsync"/>, which already holds the command gate.</summary>
    public async Task DisengageAsync(CancellationToken cancellationToken = default)
    {
        // The overlay is hidden even when stopping the coordinator throws; that exception
        // propagates after the hide.
        try { _coordinator.Stop(); }
        finally { await _overlay.HideAsync(cancellationToken).ConfigureAwait(false); }
    }

    /// <summary>
    /// Stops the coordinator without taking the gate and does not hide the overlay.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _stateMachine.StateChanged -= OnStateChanged;
        _coordinator.Stop();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Runs a synchronous command under the gate and marks the transition while it runs. Any
    /// exception becomes Failed, with its message kept in _error. StatusChanged is raised only
    /// after the gate is free.
    /// </summary>
    private async Task<ProtectionCommandResult> RunAsync(
        Func<ProtectionCommandStatus> command,
        CancellationToken cancellationToken)
    {
        // The token can only cancel the wait for the gate; once the gate is entered, the command
        // runs to completion.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ProtectionCommandStatus status;
        string message;
        // Set only after the gate is taken, so at most one transition is shown at a time.
        _transitioning = true;
        try
        {
            status = command();
            message = status.ToString();
            _error = null;
        }
        catch (Exception exception)
        {
            status = ProtectionCommandStatus.Failed;
            message = exception.Message;
            _error = exception.Message;
        }
        finally
        {
            _transitioning = false;
            _gate.Release();
        }

        // Raised after the gate is released, so a handler that sends another command is not
        // blocked by this one.
        RaiseStatusChanged();
        return new ProtectionCommandResult(status, message);
    }

    /// <summary>
    /// The state argument is ignored, because the snapshot is read fresh.
    /// </summary>
    private void OnStateChanged(object? sender, ProtectionState state) => RaiseStatusChanged();

    private void RaiseStatusChanged() => StatusChanged?.Invoke(this, Snapshot);
}
