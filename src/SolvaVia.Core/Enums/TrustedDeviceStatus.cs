/*
 * Lifecycle state of a trusted device: active, suspended or revoked.
 */
namespace SolvaVia.Core.Enums
{
    public enum TrustedDeviceStatus
    {
        Active = 0,
        Suspended,
        Revoked,
    }
}
