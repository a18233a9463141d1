/*
 * Maps each recognised unlock key to exactly one action, and any other key value, including
 * undefined enum values, to None, so callers handle no key cases themselves.
 */
namespace SolvaVia.UI.Unlock;

public static class UnlockInteractionPolicy
{
    public static UnlockInteractionAction Resolve(UnlockInteractionKey key) => key switch
    {
        UnlockInteractionKey.Enter => UnlockInteractionAction.Submit,
        UnlockInteractionKey.Tab => UnlockInteractionAction.MoveFocusNext,
        UnlockInteractionKey.ShiftTab => UnlockInteractionAction.MoveFocusPrevious,
        UnlockInteractionKey.Escape => UnlockInteractionAction.CancelAuthentication,
        UnlockInteractionKey.ToggleDiscreetReveal => UnlockInteractionAction.ToggleDiscreetReveal,
        _ => UnlockInteractionAction.None,
    };
}
