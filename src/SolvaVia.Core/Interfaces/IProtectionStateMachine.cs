/*
 * Holds a current ProtectionState that changes through parameterless transition methods; those
 * methods return nothing, so any outcome is seen only through CurrentState or StateChanged.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Interfaces;

public interface IProtectionStateMachine
{
    ProtectionState CurrentState { get; }

    void BeginMonitoring();

    void Arm();

    void StopMonitoring();

    void TriggerLock();

    void BeginAuthentication();

    void CancelAuthentication();

    void CompleteUnlock();

    event EventHandler<ProtectionState>? StateChanged;
}
