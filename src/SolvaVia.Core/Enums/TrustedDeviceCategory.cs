/*
 * Broad class of trusted device, with Other as the zero default.
 */
namespace SolvaVia.Core.Enums
{
    public enum TrustedDeviceCategory
    {
        Other = 0,
        Mobile,
        Hardware,
    }
}
