/*
 * Immutable shortcut made of three modifier flags plus one key name, compared by value as a
 * record.
 */
namespace SolvaVia.Core.Models;

public sealed record KeyboardShortcut(
    bool Ctrl,
    bool Alt,
    bool Shift,
    string Key)
{
    /// <summary>
    /// Modifiers always come in the order Ctrl, Alt, Shift, then the key, so Shift and Ctrl with
    /// key "K" gives "Ctrl + Shift + K".
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string>();

        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");

        parts.Add(Key);

        return string.Join(" + ", parts);
    }
}
