/*
 * Overall settings service readiness, starting at zero with NotInitialized.
 */
namespace SolvaVia.Core.Enums
{
    public enum SettingsServiceStatus
    {
        NotInitialized = 0,
        Ready,
        FirstRunRequired,
        Recovered,
        UnsupportedVersion,
        Unavailable
    }
}
