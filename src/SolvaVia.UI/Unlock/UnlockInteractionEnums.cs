/*
 * Actions and normalized keys used by the unlock screen's keyboard handling.
 */
namespace SolvaVia.UI.Unlock;

public enum UnlockInteractionAction
{
    None,
    Submit,
    MoveFocusNext,
    MoveFocusPrevious,
    KeepOverlayOpen,
    ToggleDiscreetReveal,
    CancelAuthentication
}

public enum UnlockInteractionKey
{
    Other,
    Enter,
    Tab,
    ShiftTab,
    Escape,
    ToggleDiscreetReveal
}
