/*
 * Polls an idle-time provider at a fixed interval. When idle time reaches the timeout while the
 * protection state machine is Monitoring, it arms the machine and raises
 * InactivityThresholdReached. A generation counter numbers each idle cycle: start, stop, reset,
 * dispose and a drop in idle time each begin a new cycle, and a cycle arms at most once, so
 * neither stale nor repeated polls arm twice. An optional pre-lock safety check can veto arming,
 * and each distinct refusal is reported once. All shared fields are guarded by _sync, and events
 * are raised outside it.
 */
namespace SolvaVia.Services.Monitoring;

using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

public sealed class InactivityMonitor : IInactivityMonitor, IAsyncDisposable
{
    private readonly IIdleTimeProvider _idleTimeProvider;
    private readonly IClock _clock;
    private readonly IProtectionStateMachine _stateMachine;
    private readonly IPreLockSafetyCheck? _preLockSafetyCheck;
    private readonly object _sync = new();
    /// <summary>
    /// The refusal status last reported. The same status is not reported again until it changes, a
    /// new cycle begins or arming succeeds.
    /// </summary>
    private PreLockSafetyStatus? _lastRefusedStatus;

    private CancellationTokenSource? _monitoringCancellation;
    private Task _completion = Task.CompletedTask;
    private InactivitySettings? _settings;
    private TimeSpan _currentIdleDuration;
    /// <summary>
    /// Clock timestamp set by ResetCycle. Until Timeout has passed since then, arming is held off
    /// even if the provider reports long idle time. Null means no barrier.
    /// </summary>
    private long? _armingBarrierTimestamp;
    /// <summary>
    /// The generation that has already armed. Comparing it with the current generation makes one
    /// idle period arm only once.
    /// </summary>
    private long? _armedGeneration;
    /// <summary>
    /// A poll reads this before calling the provider. If the value has changed afterwards, the poll
    /// drops its result.
    /// </summary>
    private long _cycleGeneration;
    private string? _lastError;
    private bool _isRunning;
    /// <summary>
    /// Set by stop or dispose so that polls already in flight stop acting before the loop itself
    /// ends.
    /// </summary>
    private bool _stopRequested;
    private bool _isDisposed;

    public InactivityMonitor(
        IIdleTimeProvider idleTimeProvider,
        IClock clock,
        IProtectionStateMachine stateMachine,
        IPreLockSafetyCheck? preLockSafetyCheck = null)
    {
        _idleTimeProvider = idleTimeProvider;
        _clock = clock;
        _stateMachine = stateMachine;
        _preLockSafetyCheck = preLockSafetyCheck;
    }

    public event EventHandler<InactivityStatus>? StatusChanged;

    public event EventHandler? InactivityThresholdReached;

    public event EventHandler<PreLockSafetyResult>? AutomaticLockRefused;

    public bool IsRunning
    {
        get
        {
            lock (_sync) return _isRunning;
        }
    }

    public InactivitySettings? Settings
    {
        get
        {
            lock (_sync) return _settings;
        }
    }

    public TimeSpan CurrentIdleDuration
    {
        get
        {
            lock (_sync) return _currentIdleDuration;
        }
    }

    public string? LastError
    {
        get
        {
            lock (_sync) return _lastError;
        }
    }

    public Task Completion
    {
        get
        {
            lock (_sync) return _completion;
        }
    }

    public Task<bool> StartAsync(InactivitySettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A cancelled token gives a cancelled task and disabled settings give false, both before
        // any state is touched.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<bool>(cancellationToken);
        }

        if (!settings.IsEnabled)
        {
            return Task.FromResult(false);
        }

        CancellationTokenSource monitoringCancellation;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);

            // A second start returns false. Its settings are ignored, and the current run keeps
            // its own.
            if (_isRunning)
            {
                return Task.FromResult(false);
            }

            // Linked to the caller's token, so cancelling the token given to StartAsync later also
            // ends the loop.
            monitoringCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _monitoringCancellation = monitoringCancellation;
            _settings = settings;
            _currentIdleDuration = TimeSpan.Zero;
            _armingBarrierTimestamp = null;
            _armedGeneration = null;
            _cycleGeneration++;
            _lastError = null;
            _lastRefusedStatus = null;
            _stopRequested = false;
            _isRunning = true;
        }

        try
        {
            // Called before the loop so that the first poll already sees the Monitoring state.
            _stateMachine.BeginMonitoring();
            // The first poll, and any event it raises, runs on the caller's thread before the
            // loop's first delay.
            var completion = MonitorLoopAsync(settings, monitoringCancellation);

            lock (_sync)
            {
                _completion = completion;
            }
        }
        catch
        {
            // Reached when BeginMonitoring throws. The run is undone so that a later StartAsync
            // can try again.
            lock (_sync)
            {
                _monitoringCancellation = null;
                _settings = null;
                _isRunning = false;
            }

            monitoringCancellation.Dispose();
            throw;
        }

        return Task.FromResult(true);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource? monitoringCancellation;
        Task completion;

        lock (_sync)
        {
            monitoringCancellation = _monitoringCancellation;
            completion = _completion;
            if (monitoringCancellation is not null)
            {
                // The new generation makes a poll caught between its two locked sections drop its
                // result at once, even before the cancellation reaches the loop.
                _stopRequested = true;
                _cycleGeneration++;
                _armedGeneration = null;
            }
        }

        // With nothing running, StopMonitoring is still called, so the state machine is told to
        // stop monitoring either way.
        if (monitoringCancellation is null)
        {
            _stateMachine.StopMonitoring();
            return;
        }

        try
        {
            monitoringCancellation.Cancel();
        }
        catch (ObjectDisposedException exception)
        {
            System.Diagnostics.Trace.TraceInformation("Monitoring cancellation race: {0}", exception.GetType().Name);
            // Stop races the loop, which disposes its CancellationTokenSource in its finally
            // block. The caller then still waits on the loop with its own cancellationToken.
        }

        // The caller's token bounds only this wait. The loop has already been cancelled and
        // finishes on its own.
        await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resets the idle cycle of a running monitor so that it arms again only once
    /// <c>Timeout</c> has elapsed from now.
    /// Throws <see cref="InvalidOperationException"/> when the monitor is not running.
    /// </summary>
    public void ResetCycle()
    {
        lock (_sync)
        {
            if (!_isRunning || _settings is null)
            {
                throw new InvalidOperationException("La surveillance doit etre active pour reinitialiser son cycle.");
            }

            _cycleGeneration++;
            // Example: with Timeout 5 min and a reset at T, a poll at T+1 min that reads 10 min
            // idle does not arm. The first poll at or after T+5 min that still reads at least 5
            // min idle arms.
            _armingBarrierTimestamp = _clock.Timestamp;
            _armedGeneration = null;
            _currentIdleDuration = TimeSpan.Zero;
            _lastError = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            // A repeated dispose returns at once. The first marks the monitor disposed, so
            // StartAsync then throws, and waits for the loop through StopAsync.
            if (_isDisposed) return;
            _isDisposed = true;
            _stopRequested = true;
            _cycleGeneration++;
            _armedGeneration = null;
        }

        await StopAsync().ConfigureAwait(false);
    }

    private async Task MonitorLoopAsync(InactivitySettings settings, CancellationTokenSource monitoringCancellation)
    {
        try
        {
            while (true)
            {
                var cancellationToken = monitoringCancellation.Token;
                cancellationToken.ThrowIfCancellationRequested();

                ObserveIdleTime(settings);

                // The delay goes through the clock with this run's token, so a stop interrupts a
                // pending wait and lands in the catch below.
                await _clock.DelayAsync(settings.PollingInterval, monitoringCancellation.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException exception)
            when (monitoringCancellation.IsCancellationRequested)
        {
            // Only cancellation of this run's own source is absorbed. Any other exception, such as
            // one from an event handler, faults Completion after the cleanup below.
            System.Diagnostics.Trace.TraceInformation("Monitoring stopped: {0}", exception.GetType().Name);
            // Expected path on StopAsync or DisposeAsync while a poll delay is pending.
        }
        finally
        {
            // Before the run is released: a run started after it must not have its state stopped.
            _stateMachine.StopMonitoring();
            lock (_sync)
            {
                // Fields are cleared only if the stored source still belongs to this run.
                if (ReferenceEquals(_monitoringCancellation, monitoringCancellation))
                {
                    _monitoringCancellation = null;
                    _completion = Task.CompletedTask;
                    _isRunning = false;
                    _armingBarrierTimestamp = null;
                    _armedGeneration = null;
                    _stopRequested = false;
                }
            }

            // Disposed after the state is cleared. StopAsync may still hold this source, which is
            // why its Cancel call handles ObjectDisposedException.
            monitoringCancellation.Dispose();
        }
    }

    /// <summary>
    /// One poll. It reads the generation, calls the provider outside the lock, then checks the run
    /// and the generation again before writing, so a stop or reset during the call wins.
    /// </summary>
    private void ObserveIdleTime(InactivitySettings settings)
    {
        long cycleGeneration;

        lock (_sync)
        {
            if (!_isRunning || _stopRequested)
            {
                return;
            }

            cycleGeneration = _cycleGeneration;
        }

        IdleTimeResult idleTimeResult;
        try
        {
            // Convert any provider exception to a Failure result so the monitor loop
            // keeps running instead of silently disabling automatic locking.
            idleTimeResult = _idleTimeProvider.GetIdleTime();
        }
        catch (Exception exception)
        {
            idleTimeResult = IdleTimeResult.Failure(
                $"Le fournisseur d'inactivite a leve une erreur : {exception.Message}");
        }

        // A failure keeps the last idle duration, records the error and publishes an unavailable
        // status. It never arms.
        if (!idleTimeResult.IsSuccess)
        {
            lock (_sync)
            {
                if (!_isRunning || _stopRequested || cycleGeneration != _cycleGeneration)
                {
                    return;
                }

                _lastError = idleTimeResult.Error;
            }

            PublishStatus(isIdleTimeAvailable: false, idleTimeResult.Error);
            return;
        }

        bool shouldArm = false;
        PreLockSafetyResult? pendingSafetyRefusal = null;
        lock (_sync)
        {
            if (!_isRunning || _stopRequested || cycleGeneration != _cycleGeneration)
            {
                return;
            }

            // An idle time lower than the last reading means input since the previous poll, and a
            // new cycle begins. Example: 6 min, then 0.5 min, gives a new generation, so the next
            // crossing can arm again.
            if (_stateMachine.CurrentState == ProtectionState.Monitoring
                && idleTimeResult.IdleTime < _currentIdleDuration)
            {
                _cycleGeneration++;
                cycleGeneration = _cycleGeneration;
                _armedGeneration = null;
                _lastRefusedStatus = null;
            }

            _currentIdleDuration = idleTimeResult.IdleTime;
            _lastError = null;

            // A null barrier, meaning no reset since start, counts as elapsed.
            var timeoutSinceArming = _armingBarrierTimestamp is null
                || _clock.GetElapsedTime(_armingBarrierTimestamp.Value) >= settings.Timeout;

            // All three must hold: Monitoring state, barrier passed, and idle at or past Timeout.
            // Example: with Timeout 3 min, polls reading 2:50 and then 3:05 arm on the second.
            if (_stateMachine.CurrentState == ProtectionState.Monitoring
                && timeoutSinceArming
                && idleTimeResult.IdleTime >= settings.Timeout)
            {
                if (_armedGeneration != cycleGeneration)
                {
                    var safety = EvaluatePreLockSafety();
                    if (safety is null)
                    {
                        _lastRefusedStatus = null;
                        _armedGeneration = cycleGeneration;
                        // Arm is called inside the lock so no other poll can arm the same
                        // generation. The event waits until the lock is released.
                        _stateMachine.Arm();
                        shouldArm = true;
                    }
                    else if (_lastRefusedStatus != safety.Status)
                    {
                        _lastRefusedStatus = safety.Status;
                        pendingSafetyRefusal = safety;
                    }
                }
            }
        }

        PublishStatus(isIdleTimeAvailable: true, error: null);

        if (shouldArm)
        {
            InactivityThresholdReached?.Invoke(this, EventArgs.Empty);
        }

        if (pendingSafetyRefusal is not null)
        {
            AutomaticLockRefused?.Invoke(this, pendingSafetyRefusal);
        }
    }

    /// <summary>
    /// Null allows arming. No check allows arming, and a check that throws refuses it with Unknown
    /// at the Standard level.
    /// </summary>
    private PreLockSafetyResult? EvaluatePreLockSafety()
    {
        if (_preLockSafetyCheck is null)
        {
            return null;
        }

        try
        {
            var result = _preLockSafetyCheck.Evaluate();
            return result.IsSafeToLock ? null : result;
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceError("Pre-lock safety check failed, refusing to arm: {0}", exception.GetType().Name);
            return PreLockSafetyResult.Unknown(TrustPolicyLevel.Standard);
        }
    }

    /// <summary>
    /// The idle duration is read under the lock, but the time and state are read when the event is
    /// raised. Handlers run on whichever thread ran the poll.
    /// </summary>
    private void PublishStatus(bool isIdleTimeAvailable, string? error)
    {
        TimeSpan currentIdleDuration;

        lock (_sync)
        {
            currentIdleDuration = _currentIdleDuration;
        }

        StatusChanged?.Invoke(
            this,
            new InactivityStatus(
                _clock.UtcNow,
                currentIdleDuration,
                isIdleTimeAvailable,
                error,
                _stateMachine.CurrentState));
    }
}
