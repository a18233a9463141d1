/*
 * Thread-safe protection state machine: Active to Monitoring to ArmedHidden to LockedVisible,
 * LockedVisible to and from Authenticating, then Unlocking back to Active, with StopMonitoring
 * returning any of these to Active. Each check and write happens under _sync, and StateChanged is
 * raised after the lock is released, so handlers can read CurrentState or call back in without
 * deadlocking, but another thread may change the state before a handler runs. A request that is
 * already satisfied returns without an event, and every other invalid request throws
 * InvalidOperationException naming both states.
 */
using System;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.Services.Orchestration;

public sealed class ProtectionStateMachine : IProtectionStateMachine
{
    private readonly object _sync = new();
    /// <summary>
    /// Every instance starts in Active.
    /// </summary>
    private ProtectionState _currentState = ProtectionState.Active;

    public ProtectionState CurrentState
    {
        get { lock (_sync) return _currentState; }
    }

    public event EventHandler<ProtectionState>? StateChanged;

    /// <summary>
    /// Accepts Active and also ArmedHidden, so an armed but untriggered state can go back to
    /// Monitoring without locking.
    /// </summary>
    public void BeginMonitoring()
    {
        ProtectionState? raisedState = null;
        lock (_sync)
        {
            switch (_currentState)
            {
                case ProtectionState.Active:
                case ProtectionState.ArmedHidden:
                    _currentState = ProtectionState.Monitoring;
                    raisedState = _currentState;
                    break;
                case ProtectionState.Monitoring:
                    return;
                default:
                    throw InvalidTransition(_currentState, ProtectionState.Monitoring);
            }
        }
        StateChanged?.Invoke(this, raisedState.Value);
    }

    public void Arm()
    {
        lock (_sync)
        {
            if (_currentState != ProtectionState.Monitoring) throw InvalidTransition(_currentState, ProtectionState.ArmedHidden);
            _currentState = ProtectionState.ArmedHidden;
        }
        StateChanged?.Invoke(this, ProtectionState.ArmedHidden);
    }

    /// <summary>
    /// Already Active returns without an event; every other listed state, including mid-unlock,
    /// drops straight to Active.
    /// </summary>
    public void StopMonitoring()
    {
        bool raise = false;
        lock (_sync)
        {
            switch (_currentState)
            {
                case ProtectionState.Active:
                    return;
                case ProtectionState.Monitoring or ProtectionState.ArmedHidden or ProtectionState.LockedVisible or ProtectionState.Authenticating or ProtectionState.Unlocking:
                    _currentState = ProtectionState.Active;
                    raise = true;
                    break;
                default:
                    throw InvalidTransition(_currentState, ProtectionState.Active);
            }
        }
        if (raise) StateChanged?.Invoke(this, ProtectionState.Active);
    }

    public void TriggerLock()
    {
        bool raise = false;
        lock (_sync)
        {
            // A second trigger while locked is a no-op, so the manual lock and the signal loop can
            // both request a lock without throwing.
            if (_currentState == ProtectionState.LockedVisible) return;
            if (_currentState != ProtectionState.ArmedHidden) throw InvalidTransition(_currentState, ProtectionState.LockedVisible);
            _currentState = ProtectionState.LockedVisible;
            raise = true;
        }
        if (raise) StateChanged?.Invoke(this, ProtectionState.LockedVisible);
    }

    public void BeginAuthentication()
    {
        lock (_sync)
        {
            if (_currentState == ProtectionState.Authenticating) return;
            if (_currentState != ProtectionState.LockedVisible) throw InvalidTransition(_currentState, ProtectionState.Authenticating);
            _currentState = ProtectionState.Authenticating;
        }
        StateChanged?.Invoke(this, ProtectionState.Authenticating);
    }

    public void CancelAuthentication()
    {
        lock (_sync)
        {
            if (_currentState == ProtectionState.LockedVisible) return;
            if (_currentState != ProtectionState.Authenticating) throw InvalidTransition(_currentState, ProtectionState.LockedVisible);
            _currentState = ProtectionState.LockedVisible;
        }
        StateChanged?.Invoke(this, ProtectionState.LockedVisible);
    }

    /// <summary>
    /// Two steps, each with its own event: Unlocking, then Active. The move to Active does not
    /// recheck the state, so whatever state an Unlocking handler sets is replaced by Active.
    /// </summary>
    public void CompleteUnlock()
    {
        lock (_sync)
        {
            if (_currentState != ProtectionState.Authenticating) throw InvalidTransition(_currentState, ProtectionState.Unlocking);
            _currentState = ProtectionState.Unlocking;
        }
        StateChanged?.Invoke(this, ProtectionState.Unlocking);
        lock (_sync) _currentState = ProtectionState.Active;
        StateChanged?.Invoke(this, ProtectionState.Active);
    }

    private static InvalidOperationException InvalidTransition(ProtectionState current, ProtectionState requested)
        => new($"Transition invalide : {current} -> {requested}.");
}
