using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Infrastructure.Input;

/// <summary>
/// Decides, for each low-level input, whether it reaches Windows. Input passes freely while
/// protection only watches; the first input while armed triggers the lock; while the overlay is
/// shown everything is held back except what the unlock panel needs once it is interactive.
/// Teardown and fail-open release all input until the next state is synchronized.
/// </summary>
public sealed class InputGate : IInputGate
{
    private readonly object _sync = new();
    private ProtectionState _state = ProtectionState.Active;
    private bool _unlockInteraction;
    private bool _teardown;
    private bool _failOpen;
    private bool _lockTriggered;

    public InputDecision Evaluate(InputSignal signal)
    {
        lock (_sync)
        {
            // Fail-open and teardown win over every state, so no input is held back until
            // Synchronize clears them.
            if (_failOpen || _teardown) return InputDecision.Forward;
            switch (_state)
            {
                case ProtectionState.ArmedHidden:
                    // Only the first input while armed returns TriggerLock. Every later input is
                    // suppressed until Synchronize resets the flag, so one burst of input cannot
                    // queue several lock signals.
                    if (_lockTriggered) return InputDecision.Suppress;
                    _lockTriggered = true;
                    return InputDecision.TriggerLock;
                case ProtectionState.LockedVisible or ProtectionState.Authenticating:
                    // System shortcuts stay suppressed even once the unlock panel is interactive,
                    // so they cannot leave the lock screen.
                    return _unlockInteraction && !signal.IsSystemShortcut
                        ? InputDecision.Forward
                        : InputDecision.Suppress;
                default:
                    return InputDecision.Forward;
            }
        }
    }

    public void Synchronize(ProtectionState state)
    {
        lock (_sync)
        {
            _state = state;
            // Any new state clears the trigger and fail-open, so a fresh ArmedHidden can trigger
            // once again.
            _lockTriggered = false;
            _failOpen = false;
            // Unlock interaction and teardown survive a move between LockedVisible and
            // Authenticating. Any other state clears them.
            if (state is not (ProtectionState.LockedVisible or ProtectionState.Authenticating))
            {
                _unlockInteraction = false;
                _teardown = false;
            }
        }
    }

    public void SetUnlockInteractionMode(bool enabled)
    {
        lock (_sync) _unlockInteraction = enabled;
    }

    public void BeginUnlockTeardown()
    {
        lock (_sync) _teardown = true;
    }

    public void EnterFailOpen()
    {
        lock (_sync) _failOpen = true;
    }
}
