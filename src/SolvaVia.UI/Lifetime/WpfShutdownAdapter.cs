using System.Windows;
using System.Windows.Threading;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;

namespace SolvaVia.UI.Lifetime;

/// <summary>
/// The application's side of exiting, in ShutdownCoordinator's order: the owner confirms and authorizes in the
/// shutdown window (whose Cancel is the confirmation's no), then protection stops, the windows close, the tray icon
/// goes and the application shuts down.
/// </summary>
public sealed class WpfShutdownAdapter : IApplicationShutdownAdapter
{
    private readonly Dispatcher _dispatcher;
    private readonly IShutdownAuthorizationService _authorization;
    private readonly IProtectionCommandService _protection;
    private readonly IApplicationWindowCoordinator _windows;
    /// <summary>
    /// Resolved at disposal time rather than at construction; it can yield null, and then there is
    /// no tray to dispose.
    /// </summary>
    private readonly Func<ISystemTrayService?> _tray;

    public WpfShutdownAdapter(Dispatcher dispatcher, IShutdownAuthorizationService authorization,
        IProtectionCommandService protection, IApplicationWindowCoordinator windows, Func<ISystemTrayService?> tray)
    {
        _dispatcher = dispatcher;
        _authorization = authorization;
        _protection = protection;
        _windows = windows;
        _tray = tray;
    }

    /// <summary>
    /// Always answers yes. A refusal comes back through AuthorizeExitAsync, since one window both
    /// confirms and authorizes.
    /// </summary>
    public Task<bool> ConfirmExitAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<ShutdownAuthorizationResult> AuthorizeExitAsync(CancellationToken cancellationToken = default) =>
        _authorization.AuthorizeAsync(cancellationToken);

    public Task StopProtectionAsync(CancellationToken cancellationToken = default) =>
        _protection.SuspendAsync(cancellationToken);

    public Task CloseWindowsAsync(CancellationToken cancellationToken = default) =>
        _windows.CloseAllAsync(cancellationToken);

    public async Task DisposeTrayAsync(CancellationToken cancellationToken = default)
    {
        if (_tray() is { } tray)
            await tray.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Application.Shutdown has to run on the dispatcher's thread, so it is marshalled there. The
    /// returned task completes once the call has run.
    /// </summary>
    public Task ShutdownApplicationAsync(CancellationToken cancellationToken = default) =>
        _dispatcher.InvokeAsync(() => Application.Current.Shutdown(), DispatcherPriority.Normal, cancellationToken).Task;
}
