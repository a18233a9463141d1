/*
 * Registers system-wide keyboard shortcuts with Windows against a hidden message-only window, and
 * raises HotKeyPressed with the registration id when one fires. Only ids that Windows accepted are
 * tracked, so Unregister and Dispose release exactly those. TryRegister replaces any earlier
 * binding for the same id.
 */
using System.Windows;
using System.Windows.Interop;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Shortcuts;

public interface IGlobalHotKeySource : IDisposable
{
    event EventHandler<int>? HotKeyPressed;
    bool TryRegister(int id, KeyboardShortcut shortcut, out string? failureReason);
    void Unregister(int id);
}

public sealed class NativeGlobalHotKey : IGlobalHotKeySource
{
    private const int WmHotKey = 0x0312;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;
    /// <summary>
    /// Passing this parent makes HwndSource create a message-only window, which receives hotkey
    /// messages but is never shown.
    /// </summary>
    private static readonly IntPtr MessageOnlyParent = new(-3);
    private readonly HwndSource _source;
    private readonly HashSet<int> _registered = [];

    public NativeGlobalHotKey()
    {
        _source = new HwndSource(new HwndSourceParameters("SolvaVia.HotKeys") { ParentWindow = MessageOnlyParent });
        _source.AddHook(WndProc);
    }

    public event EventHandler<int>? HotKeyPressed;

    public bool TryRegister(int id, KeyboardShortcut shortcut, out string? failureReason)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        // Clears any earlier binding for this id first; if the new registration then fails, the id
        // stays unbound.
        Unregister(id);
        // The key name is parsed case-insensitively as a WPF Key; an unknown name fails with the
        // same message as a collision.
        if (!Enum.TryParse(shortcut.Key, true, out System.Windows.Input.Key key))
        {
            failureReason = SolvaVia.Core.Localization.UiStrings.Get("Settings_ShortcutCollision");
            return false;
        }

        // ModNoRepeat stops repeated messages while the keys are held; e.g. Ctrl+Shift gives
        // 0x4000 | 0x2 | 0x4 = 0x4006.
        var modifiers = ModNoRepeat
            | (shortcut.Ctrl ? ModControl : 0)
            | (shortcut.Alt ? ModAlt : 0)
            | (shortcut.Shift ? ModShift : 0);
        // Windows refuses a combination that is already registered elsewhere, which is reported as
        // a collision.
        if (!RegisterHotKey(_source.Handle, id, modifiers, (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key)))
        {
            failureReason = SolvaVia.Core.Localization.UiStrings.Get("Settings_ShortcutCollision");
            return false;
        }

        _registered.Add(id);
        failureReason = null;
        return true;
    }

    public void Unregister(int id)
    {
        if (_registered.Remove(id))
            UnregisterHotKey(_source.Handle, id);
    }

    public void Dispose()
    {
        foreach (var id in _registered.ToArray())
            Unregister(id);
        // The hook is removed before the window is destroyed so that no message arrives after
        // disposal.
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotKey)
        {
            handled = true;
            // wParam carries the id that was passed to TryRegister.
            HotKeyPressed?.Invoke(this, wParam.ToInt32());
        }

        return IntPtr.Zero;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
