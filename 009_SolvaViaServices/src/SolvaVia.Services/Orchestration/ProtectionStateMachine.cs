using System;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.Services.Orchestration;

public sealed class ProtectionStateMachine : IProtectionStateMachine
{
    private readonly object _sync = new();
    private ProtectionState _currentState = ProtectionState.Stopped;

    public ProtectionState CurrentState
    {
        get { lock (_sync) return _currentState; }
    }

    public event EventHandler<ProtectionState>? StateChanged;

    public void BeginMonitoring()
    {
        ProtectionState? raisedState = null;
        lock (_sync)
        {
            switch (_currentState)
            {
                case ProtectionState.Stopped:
                case ProtectionState.Armed:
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
            if (_currentState != ProtectionState.Monitoring) throw InvalidTransition(_currentState, ProtectionState.Armed);
            _currentState = ProtectionState.Armed;
        }
        StateChanged?.Invoke(this, ProtectionState.Armed);
    }

    public void StopMonitoring()
    {
        bool raise = false;
        lock (_sync)
        {
            switch (_currentState)
            {
                case ProtectionState.Stopped:
                    return;
                case ProtectionState.Monitoring or ProtectionState.Armed or ProtectionState.LockRequested or ProtectionState.Authenticating or ProtectionState.Unlocked:
                    _currentState = ProtectionState.Stopped;
                    raise = true;
                    break;
                default:
                    throw InvalidTransition(_currentState, ProtectionState.Stopped);
            }
        }
        if (raise) StateChanged?.Invoke(this, ProtectionState.Stopped);
    }

    public void TriggerLock()
    {
        bool raise = false;
        lock (_sync)
        {
            if (_currentState == ProtectionState.LockRequested) return;
            if (_currentState != ProtectionState.Armed) throw InvalidTransition(_currentState, ProtectionState.LockRequested);
            _currentState = ProtectionState.LockRequested;
            raise = true;
        }
        if (raise) StateChanged?.Invoke(this, ProtectionState.LockRequested);
    }

    public void BeginAuthentication()
    {
        lock (_sync)
        {
            if (_currentState == ProtectionState.Authenticating) return;
            if (_currentState != ProtectionState.LockRequested) throw InvalidTransition(_currentState, ProtectionState.Authenticating);
            _currentState = ProtectionState.Authenticating;
        }
        StateChanged?.Invoke(this, ProtectionState.Authenticating);
    }

    public void CancelAuthentication()
    {
        lock (_sync)
        {
            if (_currentState == ProtectionState.LockRequested) return;
            if (_currentState != ProtectionState.Authenticating) throw InvalidTransition(_currentState, ProtectionState.LockRequested);
            _currentState = ProtectionState.LockRequested;
        }
        StateChanged?.Invoke(this, ProtectionState.LockRequested);
    }

    public void CompleteUnlock()
    {
        lock (_sync)
        {
            if (_currentState != ProtectionState.Authenticating) throw InvalidTransition(_currentState, ProtectionState.Unlocked);
            _currentState = ProtectionState.Unlocked;
        }
        StateChanged?.Invoke(this, ProtectionState.Unlocked);
        lock (_sync) _currentState = ProtectionState.Stopped;
        StateChanged?.Invoke(this, ProtectionState.Stopped);
    }

    private static InvalidOperationException InvalidTransition(ProtectionState current, ProtectionState requested)
        => new($"Transition invalide : {current} -> {requested}.");
}
