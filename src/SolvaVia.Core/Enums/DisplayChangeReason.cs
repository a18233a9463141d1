/*
 * Cause passed to a display snapshot refresh, starting at zero with Initialization.
 */
namespace SolvaVia.Core.Enums
{
    public enum DisplayChangeReason
    {
        Initialization = 0,
        DisplaySettingsChanged,
        PowerResume,
        SessionReconnect,
        ManualRefresh,
        Recovery,
    }
}
