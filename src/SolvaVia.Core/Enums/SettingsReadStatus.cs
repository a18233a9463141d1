/*
 * Outcome of reading settings; Missing is zero, so an unset value reads as not found.
 */
namespace SolvaVia.Core.Enums
{
    public enum SettingsReadStatus
    {
        Missing = 0,
        Success,
        RecoveredFromBackup,
        LegacySource,
        Corrupted,
        UnsupportedVersion,
        Unavailable
    }
}
