/*
 * Holds one fixed key combination and checks raw WPF key input against it, while DisplayText
 * formats the same key for on-screen hints so both stay in step.
 */
using SolvaVia.Core.Models;
using SolvaVia.Core.Localization;
using System.Windows.Input;

namespace SolvaVia.UI.Unlock;

public static class DiscreetRevealShortcut
{
    public static readonly KeyboardShortcut Shortcut = new(
        true,
        false,
        true,
        "Y");
    public static string DisplayText =>
        UiStrings.Format("DiscreetRevealShortcut_Format", Shortcut.Key);

    public static bool Matches(Key key, ModifierKeys modifiers)
    {
        // The stored key is text, so it is parsed into a Key on each call; a name that does not
        // parse never matches.
        if (!Enum.TryParse(Shortcut.Key, ignoreCase: true, out Key expectedKey)
            || key != expectedKey)
            return false;

        // Each flag set on the shortcut adds its modifier, and unset flags add nothing.
        ModifierKeys expectedModifiers = ModifierKeys.None;
        if (Shortcut.Ctrl) expectedModifiers |= ModifierKeys.Control;
        if (Shortcut.Alt) expectedModifiers |= ModifierKeys.Alt;
        if (Shortcut.Shift) expectedModifiers |= ModifierKeys.Shift;

        // Exact equality distinguishes Ctrl+Alt sourced from AltGr on International keyboards.
        return modifiers == expectedModifiers;
    }
}
