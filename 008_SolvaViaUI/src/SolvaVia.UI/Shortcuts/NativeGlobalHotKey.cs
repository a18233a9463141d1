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
