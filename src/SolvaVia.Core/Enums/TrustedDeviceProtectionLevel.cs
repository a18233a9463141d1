/*
 * Verification level of a trusted device: Standard, the zero default, or Biometric.
 */
namespace SolvaVia.Core.Enums
{
    public enum TrustedDeviceProtectionLevel
    {
        Standard = 0,
        Biometric
    }
}
