/*
 * Keeps each KeyboardShortcutAction's global hotkey registered with an IGlobalHotKeySource.
 * ToggleProtection is the only action. It raises ShortcutInvoked when the source reports that
 * action's id. A shortcut must pass KeyboardShortcutValidation before it is registered under the
 * action's fixed id. The dictionary holds only shortcuts whose registration succeeded. The manager
 * disposes the hotkey source it was given.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Shortcuts;

public enum KeyboardShortcutAction
{
    ToggleProtection
}

public sealed class KeyboardShortcutManager : IDisposable
{
    private readonly IGlobalHotKeySource _hotKeys;
    private readonly Dictionary<KeyboardShortcutAction, KeyboardShortcut> _shortcuts = [];

    public KeyboardShortcutManager(IGlobalHotKeySource hotKeys, KeyboardShortcut protectionShortcut)
    {
        _hotKeys = hotKeys ?? throw new ArgumentNullException(nameof(hotKeys));
        _hotKeys.HotKeyPressed += OnHotKeyPressed;
        // The failure reason is discarded, so GetShortcut returns null when the initial shortcut
        // was invalid or couldn't be registered.
        TryUpdateShortcut(KeyboardShortcutAction.ToggleProtection, protectionShortcut, out _);
    }

    public event EventHandler<KeyboardShortcutAction>? ShortcutInvoked;

    public KeyboardShortcut? GetShortcut(KeyboardShortcutAction action)
        => _shortcuts.TryGetValue(action, out var shortcut) ? shortcut : null;

    public bool TryUpdateShortcut(KeyboardShortcutAction action, KeyboardShortcut shortcut, out string? failureReason)
    {
        if (!KeyboardShortcutValidation.IsValid(shortcut, out var invalidReason))
        {
            failureReason = invalidReason;
            return false;
        }

        var id = GetId(action);
        if (_hotKeys.TryRegister(id, shortcut, out failureReason))
        {
            _shortcuts[action] = shortcut;
            return true;
        }

        // After a failed registration, the last accepted shortcut is registered again under the
        // same id, and that call's result is ignored. failureReason still describes the rejected
        // attempt. With no earlier shortcut, the action stays unbound.
        if (_shortcuts.TryGetValue(action, out var previous))
            _hotKeys.TryRegister(id, previous, out _);
        return false;
    }

    public void Dispose()
    {
        _hotKeys.HotKeyPressed -= OnHotKeyPressed;
        // The manager owns the source and disposes it after unsubscribing.
        _hotKeys.Dispose();
    }

    private void OnHotKeyPressed(object? sender, int id)
    {
        // Only the protection id raises the event; any other id is ignored.
        if (id == KeyboardShortcutIds.Protection)
            ShortcutInvoked?.Invoke(this, KeyboardShortcutAction.ToggleProtection);
    }

    /// <summary>
    /// Throws for any action without a fixed id.
    /// </summary>
    private static int GetId(KeyboardShortcutAction action) => action switch
    {
        KeyboardShortcutAction.ToggleProtection => KeyboardShortcutIds.Protection,
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };
}
