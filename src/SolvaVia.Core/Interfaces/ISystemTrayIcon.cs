/*
 * InitializeAsync supplies SystemTrayCallbacks together with a first TrayPresentation, and
 * UpdateAsync takes later presentations; IsInitialized reports setup, and disposal is async.
 */
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

public interface ISystemTrayIcon : IAsyncDisposable
{
    bool IsInitialized { get; }

    Task InitializeAsync(
        SystemTrayCallbacks callbacks,
        TrayPresentation presentation,
        CancellationToken cancellationToken = default);

    Task UpdateAsync(TrayPresentation presentation, CancellationToken cancellationToken = default);
}
