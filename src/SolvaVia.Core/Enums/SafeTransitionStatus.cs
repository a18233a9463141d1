/*
 * Result of a safe-state transition, including a deferral while locked.
 */
namespace SolvaVia.Core.Enums
{
    public enum SafeTransitionStatus
    {
        Completed = 0,
        AlreadySafe,
        DeferredWhileLocked,
        Failed,
    }
}
