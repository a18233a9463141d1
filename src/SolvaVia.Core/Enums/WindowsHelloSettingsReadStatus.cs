/*
 * Outcome of loading stored Windows Hello settings, with Success as zero.
 */
namespace SolvaVia.Core.Enums
{
    public enum WindowsHelloSettingsReadStatus
    {
        Success = 0,
        Missing,
        Corrupted,
        UnsupportedVersion,
        Unavailable
    }
}
