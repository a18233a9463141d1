/*
 * Evaluate maps each input signal to a decision; the other methods align the gate with protection
 * state, unlock interaction, teardown and fail-open.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces
{
    public interface IInputGate
    {
        InputDecision Evaluate(InputSignal signal);
        void Synchronize(ProtectionState state);
        void SetUnlockInteractionMode(bool enabled);
        void BeginUnlockTeardown();
        void EnterFailOpen();
    }
}
