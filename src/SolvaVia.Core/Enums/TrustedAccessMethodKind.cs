/*
 * Kinds of method a user can use to prove access, with Password as the zero default.
 */
namespace SolvaVia.Core.Enums
{
    public enum TrustedAccessMethodKind
    {
        Password = 0,
        WindowsHello,
        MobileTrustedDevice,
        HardwareSecurityKey,
    }
}
