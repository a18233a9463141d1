/*
 * Walks one InputGate through the protection states and checks what it decides for an ordinary key
 * and for a system shortcut. The gate's answer depends on more than the state it was last
 * synchronized to: it also depends on whether a lock was already triggered, the unlock interaction
 * mode, unlock teardown and fail-open.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Input;

namespace SolvaVia.Tests;

public sealed partial class InfrastructureTests
{
    /// <summary>
    /// The shortcut signal is this key with the shortcut flag set and a different input code, so
    /// the two differ only where the gate distinguishes them.
    /// </summary>
    private static readonly InputSignal Key = new(InputSignalKind.KeyboardKeyDown, DateTimeOffset.UnixEpoch, 0x100, false, false, 0x41);
    private static readonly InputSignal AltTab = Key with { IsSystemShortcut = true, InputCode = 0x09 };

    [Fact]
    public void InputGate_PassesOnlyWhatEachProtectionStateAllows()
    {
        var gate = new InputGate();
        gate.Synchronize(ProtectionState.Monitoring);
        Assert.Equal(InputDecision.Forward, gate.Evaluate(Key));

        gate.Synchronize(ProtectionState.ArmedHidden);
        // Only the first key while ArmedHidden triggers the lock; the gate remembers this and
        // suppresses the key that follows.
        Assert.Equal(InputDecision.TriggerLock, gate.Evaluate(Key));
        Assert.Equal(InputDecision.Suppress, gate.Evaluate(Key));

        gate.Synchronize(ProtectionState.LockedVisible);
        Assert.Equal(InputDecision.Suppress, gate.Evaluate(Key));
        // With unlock interaction mode on, Authenticating forwards ordinary keys but still
        // suppresses system shortcuts.
        gate.SetUnlockInteractionMode(true);
        gate.Synchronize(ProtectionState.Authenticating);
        Assert.Equal(InputDecision.Forward, gate.Evaluate(Key));
        Assert.Equal(InputDecision.Suppress, gate.Evaluate(AltTab));

        // During unlock teardown even the shortcut is forwarded.
        gate.BeginUnlockTeardown();
        Assert.Equal(InputDecision.Forward, gate.Evaluate(AltTab));

        // Passing through Monitoring and ArmedHidden into LockedVisible again ends the teardown
        // pass-through, so keys are suppressed again.
        gate.Synchronize(ProtectionState.Monitoring);
        gate.Synchronize(ProtectionState.ArmedHidden);
        gate.Synchronize(ProtectionState.LockedVisible);
        Assert.Equal(InputDecision.Suppress, gate.Evaluate(Key));
        // Fail-open forwards everything, shortcuts included, even while the state is still
        // LockedVisible.
        gate.EnterFailOpen();
        Assert.Equal(InputDecision.Forward, gate.Evaluate(AltTab));
    }
}
