/*
 * States and decisions for activating an application version, choosing what the launcher starts
 * and recording recovery. Idle, CannotStart and None are the 0 defaults.
 */
namespace SolvaVia.Updater.Resilience;

public enum ApplicationActivationStage
{
    Idle,
    Staged,
    Activating,
    Trial,
    AwaitingHealth,
    RollingBack,
}

public enum LauncherDecision
{
    CannotStart,
    StartActive,
    StartLastKnownGood,
    StartLegacy,
}

public enum ApplicationRecoveryAction
{
    None,
    DiscardedIncompleteStaging,
    RealignedRestartRequired,
    Committed,
    RolledBackRestartRequired,
    RolledBackToLegacyRestartRequired,
    RollbackImpossible,
    RecoveryRequired,
}
