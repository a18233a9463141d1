/*
 * Shows a recoverable error as a modal dialog on the UI dispatcher; the returned task completes
 * once the user dismisses it.
 */
using System.Windows;
using System.Windows.Threading;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.UI.Lifetime;

public sealed class WpfUserErrorNotifier : IUserErrorNotifier
{
    private readonly Dispatcher _dispatcher;

    public WpfUserErrorNotifier(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public async Task ShowRecoverableErrorAsync(string message, CancellationToken cancellationToken = default)
    {
        // Rejects null, empty or whitespace messages before anything is dispatched.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        await _dispatcher.InvokeAsync(() =>
            new CyberDialogWindow("SolvaVia — Récupération", message).ShowDialog(),
            DispatcherPriority.Normal,
            cancellationToken);
    }
}
