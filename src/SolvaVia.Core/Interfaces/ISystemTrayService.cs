/*
 * Initialize, refresh and main-window-hidden calls that take nothing beyond a cancellation token;
 * disposal is async.
 */
namespace SolvaVia.Core.Interfaces;

public interface ISystemTrayService : IAsyncDisposable
{
    bool IsInitialized { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task RefreshAsync(CancellationToken cancellationToken = default);

    Task NotifyMainWindowHiddenAsync(CancellationToken cancellationToken = default);
}
