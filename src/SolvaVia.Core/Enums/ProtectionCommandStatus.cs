/*
 * Result of a protection command: completed, already in the requested state, failed, invalid for
 * the current state, or rejected with the reason named.
 */
namespace SolvaVia.Core.Enums
{
    public enum ProtectionCommandStatus
    {
        Completed = 0,
        AlreadyInRequestedState,
        RejectedWhileLocked,
        RejectedWhileSuspended,
        Failed,
        RejectedUnsafeToLock,
        RejectedCommerciallyExpired,
        InvalidForState,
    }
}
