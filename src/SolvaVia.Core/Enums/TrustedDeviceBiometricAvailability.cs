/*
 * Trusted device biometric support; Unknown is the zero default, separate from Unavailable.
 */
namespace SolvaVia.Core.Enums
{
    public enum TrustedDeviceBiometricAvailability
    {
        Unknown = 0,
        Available,
        Unavailable,
    }
}
