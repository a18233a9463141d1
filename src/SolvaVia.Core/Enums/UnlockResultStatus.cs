/*
 * Outcome of an unlock attempt, separating failure, cancellation, lockout and an unavailable
 * provider from Success.
 */
namespace SolvaVia.Core.Enums
{
    public enum UnlockResultStatus
    {
        Success = 0,
        Failure,
        Cancelled,
        NotImplemented,
        LockedOut,
        ProviderUnavailable
    }
}
