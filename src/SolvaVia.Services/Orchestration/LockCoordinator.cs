/*
 * Ties input interception, inactivity monitoring and the protection state machine into a
 * lock-and-unlock cycle. Configure must run before Start. Start subscribes to state changes, syncs
 * the input gate, starts a background loop that consumes input-engine signals, installs the
 * interceptor and starts the monitor, and it rolls all of this back with the gate fail-open if a
 * step fails. A TriggerLock signal or TryLockNow moves ArmedHidden to LockedVisible under
 * _lockTransitionSync, and the unlock path walks the state machine back to Monitoring. Every state
 * change is copied into the input gate before it is re-raised, and Stop and disposal release input
 * first by entering fail-open.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using System.Diagnostics;

namespace SolvaVia.Services.Orchestration;

public sealed class LockCoordinator : ILockCoordinator
{
    /// <summary>
    /// Bounds how long Stop or a failed Start waits for the signal loop; after five seconds
    /// teardown goes on even if the loop has not finished.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);
    private readonly IInactivityMonitor _inactivityMonitor;
    private readonly IProtectionStateMachine _stateMachine;
    private readonly IInputGate _inputGate;
    private readonly IInputSignalChannel _signalChannel;
    private readonly IInputInterceptor _inputInterceptor;
    private readonly IInputEngineLogger _logger;
    /// <summary>
    /// Guards the lifecycle flags, _settings, the cancellation source and _coordinatorTask; it is
    /// held only briefly and never around calls into the monitor or interceptor.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Makes the ArmedHidden check and TriggerLock one step for both TryLockNow and the signal
    /// loop; TryLockNow takes _sync inside it, never the other way round.
    /// </summary>
    private readonly object _lockTransitionSync = new();
    private InactivitySettings? _settings;
    private CancellationTokenSource? _coordinatorCancellation;
    private Task _coordinatorTask = Task.CompletedTask;
    private bool _isRunning;
    /// <summary>
    /// True between the first lock in Start and its success or rollback; during that window
    /// Configure throws, Start returns early and TryLockNow returns false.
    /// </summary>
    private bool _isStarting;
    private bool _isDisposed;

    public LockCoordinator(
        IInactivityMonitor inactivityMonitor,
        IProtectionStateMachine stateMachine,
        IInputGate inputGate,
        IInputSignalChannel signalChannel,
        IInputInterceptor inputInterceptor,
        IInputEngineLogger logger)
    {
        _inactivityMonitor = inactivityMonitor;
        _stateMachine = stateMachine;
        _inputGate = inputGate;
        _signalChannel = signalChannel;
        _inputInterceptor = inputInterceptor;
        _logger = logger;
    }

    public ProtectionState CurrentState => _stateMachine.CurrentState;
    public bool IsRunning
    {
        get
        {
            lock (_sync) return _isRunning;
        }
    }
    public bool IsInterceptorInstalled => _inputInterceptor.IsInstalled;

    public event EventHandler<ProtectionState>? StateChanged;
    public event EventHandler? LockTriggered;

    /// <summary>
    /// Settings can change only while the coordinator is neither running nor starting, because
    /// Start captures them once.
    /// </summary>
    public void Configure(InactivitySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            if (_isRunning || _isStarting) throw new InvalidOperationException("La configuration ne peut pas changer pendant l'execution.");
            _settings = settings;
        }
    }

    public void Start()
    {
        InactivitySettings settings;
        CancellationTokenSource cancellation;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            // A second Start while running or starting returns without error.
            if (_isRunning || _isStarting) return;
            settings = _settings ?? throw new InvalidOperationException("Le coordinateur doit etre configure avant son demarrage.");
            _isStarting = true;
            cancellation = new CancellationTokenSource();
            _coordinatorCancellation = cancellation;
            // Subscription, gate sync and the consumer loop are all set up before the interceptor
            // is installed, so the gate already matches the current state.
            _stateMachine.StateChanged += OnStateChanged;
            _inputGate.Synchronize(_stateMachine.CurrentState);
            _coordinatorTask = ConsumeSignalsAsync(cancellation.Token);
        }

        try
        {
            _inputInterceptor.Install();
            // The monitor start is waited on synchronously; a false result is accepted only if the
            // monitor still reports that it is running.
            if (!_inactivityMonitor.StartAsync(settings).GetAwaiter().GetResult() && !_inactivityMonitor.IsRunning) throw new InvalidOperationException("La surveillance d'inactivite n'a pas demarre.");
            lock (_sync) { _isRunning = true; _isStarting = false; }
            SafeLog("CoordinatorStarted");
        }
        catch
        {
            // Rollback order: release input through fail-open, remove the interceptor, cancel the
            // loop and wait up to StopTimeout, then drop the subscription and the cancellation
            // source before rethrowing the original exception.
            _inputGate.EnterFailOpen();
            SafeUninstall();
            cancellation.Cancel();
            WaitForCoordinator();
            lock (_sync)
            {
                _stateMachine.StateChanged -= OnStateChanged;
                _coordinatorCancellation?.Dispose();
                _coordinatorCancellation = null;
                _coordinatorTask = Task.CompletedTask;
                _isRunning = false;
                _isStarting = false;
            }
            throw;
        }
    }

    public void Stop()
    {
        // Fail-open comes first, whatever the state, so input is released even when the
        // coordinator never started.
        _inputGate.EnterFailOpen();
        CancellationTokenSource? cancellation;
        lock (_sync)
        {
            cancellation = _coordinatorCancellation;
            // Nothing was started, so only the interceptor is removed (any failure is logged) and
            // no stop event is logged.
            if (!_isRunning && !_isStarting && cancellation is null)
            {
                SafeUninstall();
                return;
            }
        }
        Exception? monitorStopFailure = null;
        // A monitor stop failure is held back so the interceptor, loop and subscription are still
        // released, then rethrown wrapped at the end.
        try { _inactivityMonitor.StopAsync().GetAwaiter().GetResult(); }
        catch (Exception exception) { monitorStopFailure = exception; }
        SafeUninstall();
        cancellation?.Cancel();
        WaitForCoordinator();
        lock (_sync)
        {
            _stateMachine.StateChanged -= OnStateChanged;
            _coordinatorCancellation?.Dispose();
            _coordinatorCancellation = null;
            _coordinatorTask = Task.CompletedTask;
            _isRunning = false;
            _isStarting = false;
        }
        SafeLog("CoordinatorStopped");
        if (monitorStopFailure is not null)
            throw new InvalidOperationException("Le coordinateur a libere les entrees mais la surveillance ne s'est pas arretee proprement.", monitorStopFailure);
    }

    /// <summary>
    /// Manual lock: from Monitoring it arms first and then triggers. It returns true only when this
    /// call raised the lock, and false when not running, still starting, or in any state that
    /// cannot reach ArmedHidden.
    /// </summary>
    public bool TryLockNow()
    {
        lock (_lockTransitionSync)
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_isDisposed, this);
                if (!_isRunning || _isStarting) return false;
            }

            if (_stateMachine.CurrentState == ProtectionState.Monitoring)
            {
                // If Arm fails because the state already became ArmedHidden after the check, the
                // lock goes ahead; any other InvalidOperationException propagates.
                try { _stateMachine.Arm(); }
                catch (InvalidOperationException exception)
                when (_stateMachine.CurrentState == ProtectionState.ArmedHidden)
                {
                    Trace.TraceInformation("Natural lock transition won race: {0}", exception.GetType().Name);
                }
            }
            // For example, an already LockedVisible or Authenticating state is logged and returns
            // false.
            if (_stateMachine.CurrentState != ProtectionState.ArmedHidden)
            {
                SafeLog("ManualLockIgnored", _stateMachine.CurrentState.ToString());
                return false;
            }

            _stateMachine.TriggerLock();
            SafeLog("ManualLockTriggered");
            SafeInvokeLockTriggered();
            return true;
        }
    }

    public void BeginAuthenticationAttempt()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            // The state machine then rejects any state other than LockedVisible or Authenticating.
            if (!_isRunning) throw new InvalidOperationException("Le coordinateur doit être actif pour authentifier.");
        }
        _stateMachine.BeginAuthentication();
        SafeLog("AuthenticationAttemptStarted");
    }

    public void CancelAuthenticationAttempt()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            // Unlike Begin and Complete, cancelling while not running is a silent no-op.
            if (!_isRunning) return;
        }
        _stateMachine.CancelAuthentication();
        SafeLog("AuthenticationAttemptCanceled");
    }

    public void CompleteAuthenticatedUnlock()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            if (!_isRunning) throw new InvalidOperationException("Le coordinateur doit être actif pour déverrouiller.");
        }
        // Monitoring means the unlock already happened, so this returns quietly.
        if (_stateMachine.CurrentState == ProtectionState.Monitoring) return;
        if (_stateMachine.CurrentState is not (ProtectionState.LockedVisible or ProtectionState.Authenticating))
            throw new InvalidOperationException($"Le déverrouillage est invalide depuis {_stateMachine.CurrentState}.");

        // Gate teardown starts before any transition, because each transition below is synced into
        // the gate through OnStateChanged.
        _inputGate.BeginUnlockTeardown();
        // CompleteUnlock accepts only Authenticating, so LockedVisible passes through it; the full
        // path is LockedVisible, Authenticating, Unlocking, Active, Monitoring, with an event at
        // each step.
        if (_stateMachine.CurrentState == ProtectionState.LockedVisible)
            _stateMachine.BeginAuthentication();
        _stateMachine.CompleteUnlock();
        // The monitor's cycle is reset before the state returns to Monitoring.
        _inactivityMonitor.ResetCycle();
        _stateMachine.BeginMonitoring();
        SafeLog("AuthenticatedUnlockCompleted");
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        // _isDisposed is set only at the end, inside finally, so it becomes true even when Stop
        // throws.
        lock (_sync) if (_isDisposed) return;
        try { Stop(); }
        finally
        {
            // Channel completion and disposal of the interceptor and the monitor run even if Stop
            // throws.
            _signalChannel.Complete();
            _inputInterceptor.Dispose();
            await _inactivityMonitor.DisposeAsync().ConfigureAwait(false);
            lock (_sync) _isDisposed = true;
        }
    }

    /// <summary>
    /// Handles signals until the channel ends or the token is cancelled. TriggerLock goes through
    /// HandleTriggerLock, hook failures and interceptor stops put the gate into fail-open, and
    /// other kinds are ignored.
    /// </summary>
    private async Task ConsumeSignalsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var signal in _signalChannel.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                switch (signal.Kind)
                {
                    case InputEngineSignalKind.TriggerLock:
                        HandleTriggerLock();
                        break;
                    case InputEngineSignalKind.HookFailure:
                        _inputGate.EnterFailOpen();
                        SafeLog("HookFailure", signal.DiagnosticCode);
                        break;
                    case InputEngineSignalKind.InterceptorStopped:
                        _inputGate.EnterFailOpen();
                        SafeLog("InterceptorStopped");
                        break;
                }
            }
        }
        catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation from Stop or a failed Start goes only to Trace.
            Trace.TraceInformation("Coordinator stopped: {0}", exception.GetType().Name);
        }
        catch (Exception exception)
        {
            // Any other error ends the loop with input released, and no further signals are
            // handled until the next Start.
            _inputGate.EnterFailOpen();
            SafeLog("CoordinatorFailure", exception.GetType().Name);
        }
        finally
        {
            SafeLog("CoordinatorConsumerStopped");
        }
    }

    /// <summary>
    /// Only ArmedHidden locks; in any other state the gate is re-synced to the actual state and the
    /// trigger is logged as ignored.
    /// </summary>
    private void HandleTriggerLock()
    {
        lock (_lockTransitionSync)
        {
            if (_stateMachine.CurrentState == ProtectionState.ArmedHidden)
            {
                _stateMachine.TriggerLock();
                SafeLog("TriggerLock");
                SafeInvokeLockTriggered();
                return;
            }
            _inputGate.Synchronize(_stateMachine.CurrentState);
            SafeLog("TriggerLockIgnored", _stateMachine.CurrentState.ToString());
        }
    }

    /// <summary>
    /// Runs on the thread that made the transition, after the state machine has released its lock.
    /// The gate is synced before subscribers run, and a subscriber exception is logged rather than
    /// thrown back into the transition.
    /// </summary>
    private void OnStateChanged(object? sender, ProtectionState state)
    {
        _inputGate.Synchronize(state);
        try { StateChanged?.Invoke(this, state); }
        catch (Exception exception) { SafeLog("StateSubscriberFailure", exception.GetType().Name); }
    }

    private void SafeInvokeLockTriggered()
    {
        try { LockTriggered?.Invoke(this, EventArgs.Empty); }
        catch (Exception exception) { SafeLog("LockSubscriberFailure", exception.GetType().Name); }
    }

    private void SafeUninstall()
    {
        try { _inputInterceptor.Uninstall(); }
        catch (Exception exception) { SafeLog("HookUninstallFailure", exception.GetType().Name); }
    }

    /// <summary>
    /// A timeout ends the wait without error; a faulted loop is only logged.
    /// </summary>
    private void WaitForCoordinator()
    {
        Task task;
        lock (_sync) task = _coordinatorTask;
        try { task.Wait(StopTimeout); }
        catch (AggregateException exception) { SafeLog("CoordinatorStopFailure", exception.GetBaseException().GetType().Name); }
    }

    /// <summary>
    /// Logger failures go to Trace warnings so logging cannot interrupt locking, unlocking or
    /// teardown.
    /// </summary>
    private void SafeLog(string eventName, string? detail = null)
    {
        try { _logger.TryLog(new InputEngineLogEntry(DateTimeOffset.UtcNow, eventName, detail)); }
        catch (Exception exception) { Trace.TraceWarning("Input decision logging unavailable: {0}", exception.GetType().Name); }
    }
}
