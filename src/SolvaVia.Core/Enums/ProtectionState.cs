/*
 * States reported by the lock coordinator's CurrentState and StateChanged; Active is the zero
 * default.
 */
namespace SolvaVia.Core.Enums
{
    public enum ProtectionState
    {
        Active = 0,
        Monitoring,
        ArmedHidden,
        LockedVisible,
        Authenticating,
        Unlocking,
    }
}
