/*
 * Asks the user, through a modal authentication window on the UI dispatcher, whether shutdown may
 * proceed. The window receives the unlock controller, owner credentials and the Windows Hello
 * setting as it stands at the call. It is centred over the application main window when that
 * window is visible. A dialog result of true counts as authorized; any other outcome returns the
 * result the window recorded.
 */
using System.Windows;
using System.Windows.Threading;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.UI.Accessibility;

namespace SolvaVia.UI.Lifetime;

public sealed class WpfShutdownAuthorizationService : IShutdownAuthorizationService
{
    private readonly Dispatcher _dispatcher;
    private readonly IUnlockController _unlockController;
    private readonly ICredentialEngine _ownerCredentials;
    private readonly ISettingsService _settingsService;
    private readonly IApplicationEventLogger _logger;
    private readonly IClock _clock;
    private readonly AccessibilityService _accessibility;

    public WpfShutdownAuthorizationService(
        Dispatcher dispatcher,
        IUnlockController unlockController,
        ISettingsService settingsService,
        IApplicationEventLogger logger,
        IClock clock,
        AccessibilityService accessibility,
        ICredentialEngine ownerCredentials)
    {
        _dispatcher = dispatcher;
        _unlockController = unlockController;
        _ownerCredentials = ownerCredentials;
        _settingsService = settingsService;
        _logger = logger;
        _clock = clock;
        _accessibility = accessibility;
    }

    public async Task<ShutdownAuthorizationResult> AuthorizeAsync(CancellationToken cancellationToken = default)
    {
        return await _dispatcher.InvokeAsync(() =>
        {
            var window = new ShutdownAuthenticationWindow(
                _unlockController,
                _settingsService.Current.WindowsHelloEnabled,
                _logger,
                _clock,
                _accessibility,
                _ownerCredentials);

            // Application.Current is assumed non-null; a hidden main window is not used as owner,
            // and the dialog then keeps its default position.
            Window? owner = Application.Current!.MainWindow;
            if (owner is not null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // ShowDialog blocks inside a nested dispatcher loop until the window closes, so the
            // awaited task completes only after the user has answered.
            return window.ShowDialog() == true
                ? ShutdownAuthorizationResult.Authorized
                : window.AuthorizationResult;
        }, DispatcherPriority.Normal, cancellationToken);
    }
}
