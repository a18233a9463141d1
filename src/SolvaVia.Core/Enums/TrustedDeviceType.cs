/*
 * Kind of trusted device, including SecurityKey; Desktop is zero.
 */
namespace SolvaVia.Core.Enums
{
    public enum TrustedDeviceType
    {
        Desktop = 0,
        Laptop,
        Mobile,
        Tablet,
        Other,
        SecurityKey,
    }
}
