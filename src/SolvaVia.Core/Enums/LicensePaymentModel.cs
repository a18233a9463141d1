/*
 * Whether a license is paid monthly or permanent; Monthly is the zero default.
 */
namespace SolvaVia.Core.Enums
{
    public enum LicensePaymentModel
    {
        Monthly = 0,
        Permanent,
    }
}
