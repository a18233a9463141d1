/*
 * Manages every top-level window of the WPF client: it opens, reuses, re-hosts and closes them on
 * the UI dispatcher for callers that may run on any thread. Each window kind is held in at most
 * one field. Its Closed handler clears that field only if the closing window is still the tracked
 * one, and deliberate closes detach first so the handler finds nothing to do. Each public show
 * path checks, in order, the shutdown flag, the commercial block and the protection overlay before
 * it touches any window. Settings and security pages are built as separate windows whose content
 * is taken and shown inside the main window. A commercial access change closes the secondary
 * windows, hides the main one and shows the blocked window; when access returns, the blocked
 * window is removed and the main window comes back if the blocked window was on screen.
 */
using System.Windows;
using System.Windows.Threading;
using SolvaVia.Core.Commercial;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.UI;
using SolvaVia.UI.Accessibility;
using SolvaVia.UI.Commercial;
using SolvaVia.UI.Diagnostics;
using SolvaVia.UI.OwnerExperience;
using SolvaVia.UI.Pairing;
using SolvaVia.UI.Settings;
using SolvaVia.UI.Shortcuts;

namespace SolvaVia.UI.Lifetime;

public sealed class WpfApplicationWindowHost : IApplicationWindowHost
{
    /// <summary>
    /// Window fields are read and changed from work run through this dispatcher, so they need no
    /// locking.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly IOverlayEngine _overlayEngine;
    private readonly IProtectionCommandService _protection;
    private readonly ISettingsService _settingsService;
    private readonly IWindowsHelloService _windowsHelloService;
    private readonly ICredentialEngine _credentialEngine;
    private readonly IOwnerExperienceSettingsService _ownerExperienceSettingsService;
    private readonly ITrustedDeviceService _trustedDeviceService;
    private readonly IHardwareSecurityKeyService _hardwareSecurityKeyService;
    private readonly IRecoveryMediaService _recoveryMediaService;
    private readonly ITrustPolicySettingsService _trustPolicySettingsService;
    private readonly ITrustPolicyAvailabilityService _trustPolicyAvailabilityService;
    private readonly DesktopPairingService _pairingService;
    /// <summary>
    /// Called each time a settings window is built, so every new form receives the manager current
    /// at that moment.
    /// </summary>
    private readonly Func<KeyboardShortcutManager> _getKeyboardShortcutManager;
    private readonly Func<ApplicationSettings, Task> _applySettingsAsync;
    private readonly Func<Task> _refreshAuthenticationAsync;
    private readonly Action _refreshRuntimeState;
    private readonly AccessibilityService _accessibility;
    /// <summary>
    /// Lets the main window be created lazily on first show and created again after a previous
    /// instance has closed and been detached.
    /// </summary>
    private Func<MainWindow>? _mainWindowFactory;
    private MainWindow? _mainWindow;
    private SettingsWindow? _settingsWindow;
    private ChangePasswordWindow? _changePasswordWindow;
    private DiagnosticWindow? _diagnosticWindow;
    private TrustedDevicesWindow? _trustedDevicesWindow;
    private CommercialBlockedWindow? _commercialBlockedWindow;
    private readonly IWindowsSessionLockService? _windowsSessionLock;
    private readonly ISafeExitCoordinator? _safeExit;
    private readonly IRecoveryReadinessEvaluator? _recoveryReadiness;
    private readonly IProtectionTestService? _protectionTest;
    private readonly ICommercialAccessPolicy? _commercialAccess;
    private readonly CommercialPortalConfiguration? _commercialPortal;
    private readonly AccountSyncHost? _accountSyncHost;
    private readonly Func<string>? _readCommercialStatus;
    private Func<DiagnosticWindow>? _diagnosticWindowFactory;
    /// <summary>
    /// Set once by CloseAllAsync and never reset; after that, show, recover and hide calls return
    /// without touching windows.
    /// </summary>
    private bool _closingAll;

    public WpfApplicationWindowHost(
        Dispatcher dispatcher,
        IOverlayEngine overlayEngine,
        IProtectionCommandService protection,
        ISettingsService settingsService,
        IWindowsHelloService windowsHelloService,
        ICredentialEngine credentialEngine,
        IOwnerExperienceSettingsService ownerExperienceSettingsService,
        ITrustedDeviceService trustedDeviceService,
        IHardwareSecurityKeyService hardwareSecurityKeyService,
        IRecoveryMediaService recoveryMediaService,
        ITrustPolicySettingsService trustPolicySettingsService,
        ITrustPolicyAvailabilityService trustPolicyAvailabilityService,
        DesktopPairingService pairingService,
        Func<KeyboardShortcutManager> getKeyboardShortcutManager,
        Func<ApplicationSettings, Task> applySettingsAsync,
        Func<Task> refreshAuthenticationAsync,
        Action refreshRuntimeState,
        AccessibilityService accessibility,
        IWindowsSessionLockService? windowsSessionLock = null,
        ISafeExitCoordinator? safeExit = null,
        IRecoveryReadinessEvaluator? recoveryReadiness = null,
        IProtectionTestService? protectionTest = null,
        ICommercialAccessPolicy? commercialAccess = null,
        CommercialPortalConfiguration? commercialPortal = null,
        AccountSyncHost? accountSyncHost = null,
        Func<string>? readCommercialStatus = null)
    {
        _dispatcher = dispatcher;
        _overlayEngine = overlayEngine;
        _protection = protection;
        _settingsService = settingsService;
        _windowsHelloService = windowsHelloService;
        _credentialEngine = credentialEngine;
        _ownerExperienceSettingsService = ownerExperienceSettingsService;
        _trustedDeviceService = trustedDeviceService;
        _hardwareSecurityKeyService = hardwareSecurityKeyService;
        _recoveryMediaService = recoveryMediaService;
        _trustPolicySettingsService = trustPolicySettingsService;
        _trustPolicyAvailabilityService = trustPolicyAvailabilityService;
        _pairingService = pairingService;
        _getKeyboardShortcutManager = getKeyboardShortcutManager;
        _applySettingsAsync = applySettingsAsync;
        _refreshAuthenticationAsync = refreshAuthenticationAsync;
        _refreshRuntimeState = refreshRuntimeState;
        _accessibility = accessibility;
        _windowsSessionLock = windowsSessionLock;
        _safeExit = safeExit;
        _recoveryReadiness = recoveryReadiness;
        _protectionTest = protectionTest;
        _commercialAccess = commercialAccess;
        _commercialPortal = commercialPortal;
        _accountSyncHost = accountSyncHost;
        _readCommercialStatus = readCommercialStatus;
        // Unsubscribed again in CloseAllAsync, so a policy that outlives this host stops calling
        // back into closed windows.
        if (_commercialAccess is not null)
            _commercialAccess.AccessChanged += CommercialAccess_AccessChanged;
    }

    /// <summary>
    /// True while the overlay is visible or the protection snapshot reports a lock; show paths
    /// return early in that case so no window appears over it.
    /// </summary>
    public bool IsOverlayActive => _overlayEngine.IsVisible || _protection.Snapshot.IsLocked;

    public void AttachMainWindow(MainWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // The check is against the current field only; once the attached window closes,
        // MainWindow_Closed clears the field and a new attach is accepted.
        if (_mainWindow is not null)
            throw new InvalidOperationException("La fenêtre principale est déjà attachée.");

        TrackMainWindow(window);
    }

    public void AttachMainWindowFactory(Func<MainWindow> mainWindowFactory)
    {
        ArgumentNullException.ThrowIfNull(mainWindowFactory);
        if (_mainWindowFactory is not null)
            throw new InvalidOperationException("La fabrique de fenêtre principale est déjà attachée.");

        _mainWindowFactory = mainWindowFactory;
    }
    public void AttachDiagnosticWindowFactory(Func<DiagnosticWindow> diagnosticWindowFactory)
    {
        ArgumentNullException.ThrowIfNull(diagnosticWindowFactory);
        if (_diagnosticWindowFactory is not null)
            throw new InvalidOperationException("La fabrique de diagnostic est déjà attachée.");

        _diagnosticWindowFactory = diagnosticWindowFactory;
    }

    /// <summary>
    /// The dispatch is awaited, so the returned task completes only after the window has been shown
    /// and activated on the UI thread.
    /// </summary>
    public async Task ShowMainAsync(CancellationToken cancellationToken)
        => await _dispatcher.InvokeAsync(() =>
        {
            if (_closingAll)
                return;
            // While blocked, the request is redirected to the blocked window instead of being
            // dropped.
            if (IsCommerciallyBlocked)
            {
                ShowCommercialBlockedWindow();
                return;
            }

            if (IsOverlayActive)
                return;

            MainWindow window = GetOrCreateMainWindow();
            // Runtime state is refreshed before the window is shown, so it never appears with
            // stale data.
            _refreshRuntimeState();
            if (!window.IsVisible)
                window.Show();

            window.EnsureImmersiveFullscreen();
            window.Activate();
            window.Focus();
        }, DispatcherPriority.Normal, cancellationToken);

    public async Task<bool> RecoverAsync(CancellationToken cancellationToken)
        => await _dispatcher.InvokeAsync(() =>
        {
            if (_closingAll)
                return false;

            // A settings window that reports IsEmbedded is kept even when its own window is not
            // loaded; only a non-embedded one that is not loaded is dropped.
            if (_settingsWindow is not null && !_settingsWindow.IsLoaded && !_settingsWindow.IsEmbedded)
                DetachSettingsWindow();

            if (_mainWindow is not null && !_mainWindow.IsLoaded)
                DetachMainWindow(_mainWindow);

            // Reports whether a main window can be shown. For example, with the window detached
            // above but a factory attached, this returns true and the next show creates a fresh
            // window.
            return _mainWindow is not null || _mainWindowFactory is not null;
        }, DispatcherPriority.Normal, cancellationToken);

    public async Task HideMainAsync(CancellationToken cancellationToken)
        => await _dispatcher.InvokeAsync(() =>
        {
            if (!_closingAll)
                _mainWindow?.Hide();
        }, DispatcherPriority.Normal, cancellationToken);

    public async Task ShowSettingsAsync(CancellationToken cancellationToken)
    {
        // This first check happens off the dispatcher and avoids queueing work. It is repeated
        // inside, because access can change while the call waits in the queue.
        if (IsCommerciallyBlocked)
        {
            await ShowCommercialBlockedAsync(cancellationToken);
            return;
        }

        // InvokeAsync with an async lambda yields an operation whose result is the inner task;
        // Unwrap makes the caller wait until the content is hosted and initialized, not just until
        // the lambda reaches its first await.
        await _dispatcher.InvokeAsync(async () =>
        {
            if (_closingAll)
                return;
            if (IsCommerciallyBlocked)
            {
                ShowCommercialBlockedWindow();
                return;
            }

            if (IsOverlayActive)
                return;

            // Creates, shows and focuses the main window first, since the settings content is
            // placed inside it.
            MainWindow mainWindow = PrepareMainWindowForNavigation();

            // Each opening shows the settings as they are now: the previous form (and its unsaved edits) goes.
            if (_settingsWindow is not null)
            {
                SettingsWindow previous = _settingsWindow;
                DetachSettingsWindow();
                previous.Close();
            }

            // Built from the current values of both settings services, so an unsaved form from
            // earlier cannot leak into this one.
            var viewModel = new SettingsWindowViewModel(
                _settingsService.Current,
                _ownerExperienceSettingsService.Current);

            // The three callbacks let the settings page open diagnostics, the trusted devices page
            // and the home content back through this host and the main window.
            var window = new SettingsWindow(
                viewModel,
                _settingsService,
                _windowsHelloService,
                _credentialEngine,
                _ownerExperienceSettingsService,
                _trustedDeviceService,
                _hardwareSecurityKeyService,
                _recoveryMediaService,
                _trustPolicySettingsService,
                _trustPolicyAvailabilityService,
                _pairingService,
                _getKeyboardShortcutManager(),
                _accessibility,
                ShowDiagnostic,
                () => ShowTrustedDevicesAsync(false),
                () => mainWindow.ShowHomeContentAsync(),
                _windowsSessionLock,
                _safeExit,
                _recoveryReadiness,
                _protectionTest,
                _accountSyncHost,
                _readCommercialStatus);

            // The handlers are attached before the window is stored in the field, so
            // DetachSettingsWindow can always remove them from the tracked instance.
            window.SettingsSaved += SettingsWindow_SettingsSaved;
            window.Closed += SettingsWindow_Closed;
            _settingsWindow = window;
            window.ResetScrollPosition();

            // The content is handed to the main window before InitializeEmbeddedAsync runs, so
            // initialization works on content that is already hosted.
            await mainWindow.ShowSettingsContentAsync(
                window.TakeContentForEmbeddedHost(),
                window.InitialFocus);

            await window.InitializeEmbeddedAsync();
        }, DispatcherPriority.Normal, cancellationToken).Task.Unwrap();
    }
    public async Task ShowChangePasswordAsync(CancellationToken cancellationToken)
    {
        if (IsCommerciallyBlocked)
        {
            await ShowCommercialBlockedAsync(cancellationToken);
            return;
        }

        await _dispatcher.InvokeAsync(() =>
        {
            if (_closingAll)
                return;
            if (IsCommerciallyBlocked)
            {
                ShowCommercialBlockedWindow();
                return;
            }

            if (IsOverlayActive)
                return;

            // At most one change-password window exists; a repeat request restores it from
            // minimized and brings it forward.
            if (_changePasswordWindow is not null)
            {
                if (_changePasswordWindow.WindowState == WindowState.Minimized)
                    _changePasswordWindow.WindowState = WindowState.Normal;

                _changePasswordWindow.Show();
                _changePasswordWindow.Activate();
                _changePasswordWindow.Focus();
                return;
            }

            var window = new ChangePasswordWindow(_credentialEngine, _accessibility);

            // An owner is set only when the main window is visible; otherwise the dialog stands
            // alone.
            if (_mainWindow?.IsVisible == true)
                window.Owner = _mainWindow;

            window.Closed += ChangePasswordWindow_Closed;
            _changePasswordWindow = window;
            window.Show();
            window.Activate();
        }, DispatcherPriority.Normal, cancellationToken);
    }

    /// <summary>
    /// true maps to the AccessMethods page and false maps to TrustedDevices.
    /// </summary>
    public Task ShowTrustedDevicesAsync(bool focusSecurityKeys, CancellationToken cancellationToken = default)
        => ShowSecurityPageAsync(
            focusSecurityKeys ? SecurityPage.AccessMethods : SecurityPage.TrustedDevices,
            cancellationToken);

    public async Task ShowSecurityPageAsync(SecurityPage page, CancellationToken cancellationToken = default)
    {
        if (IsCommerciallyBlocked)
        {
            await ShowCommercialBlockedAsync(cancellationToken);
            return;
        }

        await _dispatcher.InvokeAsync(async () =>
        {
            if (_closingAll)
                return;
            if (IsCommerciallyBlocked)
            {
                ShowCommercialBlockedWindow();
                return;
            }

            if (IsOverlayActive)
                return;

            // The existing window is reused: the page is switched and its content is hosted again
            // in the main window, without a second initialization.
            if (_trustedDevicesWindow is not null)
            {
                _trustedDevicesWindow.SelectPage(page);
                await PrepareMainWindowForNavigation().ShowSecurityContentAsync(
                    _trustedDevicesWindow.TakeContentForEmbeddedHost(),
                    _trustedDevicesWindow.GetInitialFocus(page),
                    page);
                return;
            }

            var window = new TrustedDevicesWindow(
                new TrustedDevicesViewModel(
                    _trustedDeviceService,
                    _hardwareSecurityKeyService,
                    _recoveryMediaService,
                    _trustPolicySettingsService,
                    _trustPolicyAvailabilityService),
                _accessibility,
                _pairingService,
                page);

            window.Closed += TrustedDevicesWindow_Closed;
            _trustedDevicesWindow = window;

            await PrepareMainWindowForNavigation().ShowSecurityContentAsync(
                window.TakeContentForEmbeddedHost(),
                window.GetInitialFocus(page),
                page);

            // Runs only for a newly created window, after its content is already shown in the main
            // window.
            await window.InitializeEmbeddedAsync();
        }, DispatcherPriority.Normal, cancellationToken).Task.Unwrap();
    }

    /// <summary>
    /// Queued at Send, the highest dispatcher priority, so it runs ahead of show requests still
    /// waiting at Normal.
    /// </summary>
    public async Task CloseAllAsync(CancellationToken cancellationToken)
        => await _dispatcher.InvokeAsync(() =>
        {
            if (_closingAll)
                return;

            // Raised before any window is closed, so Closed handlers and queued access changes
            // fired during teardown see the flag and cannot reopen anything.
            _closingAll = true;
            _accountSyncHost?.Cancel();
            if (_commercialAccess is not null)
                _commercialAccess.AccessChanged -= CommercialAccess_AccessChanged;
            // The blocked window goes first; ShowCommercialBlockedWindow also checks the flag, so
            // it cannot come back.
            CloseCommercialBlockedWindow();

            if (_settingsWindow is not null)
            {
                SettingsWindow settingsWindow = _settingsWindow;
                DetachSettingsWindow();
                settingsWindow.SettingsSaved -= SettingsWindow_SettingsSaved;
                settingsWindow.Closed -= SettingsWindow_Closed;
                settingsWindow.Close();
            }

            if (_diagnosticWindow is not null)
            {
                DiagnosticWindow diagnosticWindow = _diagnosticWindow;
                diagnosticWindow.Closed -= DiagnosticWindow_Closed;
                _diagnosticWindow = null;
                diagnosticWindow.Close();
            }

            if (_changePasswordWindow is not null)
            {
                ChangePasswordWindow changePasswordWindow = _changePasswordWindow;
                changePasswordWindow.Closed -= ChangePasswordWindow_Closed;
                _changePasswordWindow = null;
                changePasswordWindow.Close();
            }

            if (_trustedDevicesWindow is not null)
            {
                TrustedDevicesWindow trustedDevicesWindow = _trustedDevicesWindow;
                trustedDevicesWindow.Closed -= TrustedDevicesWindow_Closed;
                _trustedDevicesWindow = null;
                trustedDevicesWindow.Close();
            }

            // The main window is handled last, after every window that may use it as owner or host
            // is gone.
            if (_mainWindow is not null)
            {
                MainWindow window = _mainWindow;
                window.AllowApplicationClose();
                DetachMainWindow(window);
                window.Close();
            }
        }, DispatcherPriority.Send, cancellationToken);

    /// <summary>
    /// async void because it is an event handler; settings are applied first, then authentication
    /// is refreshed with the new values. Exceptions are raised on the dispatcher context, not
    /// returned to the window.
    /// </summary>
    private async void SettingsWindow_SettingsSaved(ApplicationSettings settings)
    {
        await _applySettingsAsync(settings);
        await _refreshAuthenticationAsync();
    }

    private void SettingsWindow_Closed(object? sender, EventArgs eventArgs)
    {
        // Ignores a Closed event from any window other than the one currently tracked, such as a
        // form that was already replaced.
        if (sender is not SettingsWindow closedWindow || !ReferenceEquals(_settingsWindow, closedWindow))
            return;

        DetachSettingsWindow();
    }

    private void ChangePasswordWindow_Closed(object? sender, EventArgs eventArgs)
    {
        if (sender is ChangePasswordWindow closedWindow && ReferenceEquals(closedWindow, _changePasswordWindow))
        {
            closedWindow.Closed -= ChangePasswordWindow_Closed;
            _changePasswordWindow = null;
        }
    }

    private void TrustedDevicesWindow_Closed(object? sender, EventArgs eventArgs)
    {
        if (sender is TrustedDevicesWindow closedWindow && ReferenceEquals(closedWindow, _trustedDevicesWindow))
        {
            closedWindow.Closed -= TrustedDevicesWindow_Closed;
            _trustedDevicesWindow = null;
        }
    }

    /// <summary>
    /// Called through the callback given to the settings window, without a dispatcher hop. The
    /// block check comes first, so a blocked user sees the blocked window even when no diagnostic
    /// factory is attached.
    /// </summary>
    private void ShowDiagnostic()
    {
        if (IsCommerciallyBlocked)
        {
            ShowCommercialBlockedWindow();
            return;
        }

        if (_closingAll || IsOverlayActive || _diagnosticWindowFactory is null)
            return;

        if (_diagnosticWindow is not null)
        {
            _diagnosticWindow.Activate();
            _diagnosticWindow.Focus();
            return;
        }

        var window = _diagnosticWindowFactory();
        // A standalone settings window owns the dialog; when there is no settings window or it is
        // embedded, the main window owns it, and the owner may be null if no main window exists.
        window.Owner = _settingsWindow is null || _settingsWindow.IsEmbedded
            ? _mainWindow
            : _settingsWindow;
        window.Closed += DiagnosticWindow_Closed;
        _diagnosticWindow = window;
        window.Show();
        window.Activate();
    }

    private void DiagnosticWindow_Closed(object? sender, EventArgs eventArgs)
    {
        if (sender is DiagnosticWindow closedWindow && ReferenceEquals(closedWindow, _diagnosticWindow))
        {
            closedWindow.Closed -= DiagnosticWindow_Closed;
            _diagnosticWindow = null;
        }
    }

    /// <summary>
    /// Throws when neither a main window nor a factory is attached.
    /// </summary>
    private MainWindow GetOrCreateMainWindow()
    {
        if (_mainWindow is not null)
            return _mainWindow;

        MainWindow window = (_mainWindowFactory
            ?? throw new InvalidOperationException("La fabrique de fenêtre principale n'est pas attachée.")).Invoke();

        TrackMainWindow(window);

        // Registered as the application main window, which WpfShutdownAuthorizationService reads
        // as the owner of its dialog.
        Application.Current!.MainWindow = window;
        return window;
    }

    /// <summary>
    /// Shared by the settings and security paths: makes sure a main window exists and is visible,
    /// fullscreen and focused before content is placed in it.
    /// </summary>
    private MainWindow PrepareMainWindowForNavigation()
    {
        MainWindow window = GetOrCreateMainWindow();
        _refreshRuntimeState();
        if (!window.IsVisible)
            window.Show();

        window.EnsureImmersiveFullscreen();
        window.Activate();
        window.Focus();
        return window;
    }

    /// <summary>
    /// Every tracked main window gets the Closed handler, so a window the user closes is dropped
    /// and the factory can replace it.
    /// </summary>
    private void TrackMainWindow(MainWindow window)
    {
        _mainWindow = window;
        window.Closed += MainWindow_Closed;
    }

    private void MainWindow_Closed(object? sender, EventArgs eventArgs)
    {
        if (sender is MainWindow closedWindow && ReferenceEquals(_mainWindow, closedWindow))
            DetachMainWindow(closedWindow);
    }

    /// <summary>
    /// Removes the handler before clearing the field, so a later Close on this window does not call
    /// back into the host.
    /// </summary>
    private void DetachMainWindow(MainWindow window)
    {
        window.Closed -= MainWindow_Closed;
        _mainWindow = null;
    }

    private void DetachSettingsWindow()
    {
        if (_settingsWindow is null)
            return;

        _settingsWindow.SettingsSaved -= SettingsWindow_SettingsSaved;
        _settingsWindow.Closed -= SettingsWindow_Closed;
        _settingsWindow = null;
    }

    /// <summary>
    /// A missing policy means not blocked: with _commercialAccess null the expression is null ==
    /// false, which is false.
    /// </summary>
    private bool IsCommerciallyBlocked =>
        _commercialAccess?.Current.NormalConfigurationAccess == false;

    private async Task ShowCommercialBlockedAsync(CancellationToken cancellationToken)
    {
        await _dispatcher.InvokeAsync(
            ShowCommercialBlockedWindow,
            DispatcherPriority.Normal,
            cancellationToken);
    }

    /// <summary>
    /// The snapshot argument is ignored; the change is posted to the dispatcher, which then reads
    /// the policy's current state, so the event may be raised from any thread.
    /// </summary>
    private void CommercialAccess_AccessChanged(object? sender, CommercialAccessSnapshot snapshot)
    {
        _dispatcher.BeginInvoke(
            ApplyCommercialAccessToWindows,
            DispatcherPriority.Normal);
    }

    /// <summary>
    /// Runs asynchronously after the event, so the shutdown flag is checked again here.
    /// </summary>
    private void ApplyCommercialAccessToWindows()
    {
        if (_closingAll)
            return;

        if (IsCommerciallyBlocked)
        {
            CloseNormalProductWindowsForCommercialBlock();
            ShowCommercialBlockedWindow();
            return;
        }

        // Read before the blocked window is closed; the main window is brought back only if the
        // user was looking at the blocked window, and not while the overlay is active.
        bool reopenMain = _commercialBlockedWindow?.IsVisible == true;
        CloseCommercialBlockedWindow();
        if (reopenMain && !IsOverlayActive)
        {
            MainWindow window = GetOrCreateMainWindow();
            _refreshRuntimeState();
            if (!window.IsVisible)
                window.Show();
            window.EnsureImmersiveFullscreen();
            window.Activate();
            window.Focus();
        }
    }

    private void ShowCommercialBlockedWindow()
    {
        if (_closingAll || !IsCommerciallyBlocked)
            return;

        // Reaching this point while blocked with no portal configuration throws instead of leaving
        // the user without any window.
        CommercialPortalConfiguration configuration = _commercialPortal
            ?? throw new InvalidOperationException("COMMERCIAL_PORTAL_CONFIGURATION_REQUIRED");
        // The blocked window is created once and reused until it is closed.
        if (_commercialBlockedWindow is null)
        {
            _commercialBlockedWindow = new CommercialBlockedWindow(
                configuration,
                _accountSyncHost,
                _readCommercialStatus);
            _commercialBlockedWindow.Closed += CommercialBlockedWindow_Closed;
        }

        // Show, restore and activate are repeated on each call, so a hidden or minimized blocked
        // window comes back to the front.
        if (!_commercialBlockedWindow.IsVisible)
            _commercialBlockedWindow.Show();
        if (_commercialBlockedWindow.WindowState == WindowState.Minimized)
            _commercialBlockedWindow.WindowState = WindowState.Normal;
        _commercialBlockedWindow.Activate();
        _commercialBlockedWindow.Focus();
    }

    private void CloseNormalProductWindowsForCommercialBlock()
    {
        if (_settingsWindow is not null)
        {
            SettingsWindow settingsWindow = _settingsWindow;
            DetachSettingsWindow();
            settingsWindow.Close();
        }

        if (_diagnosticWindow is not null)
        {
            DiagnosticWindow diagnosticWindow = _diagnosticWindow;
            diagnosticWindow.Closed -= DiagnosticWindow_Closed;
            _diagnosticWindow = null;
            diagnosticWindow.Close();
        }

        if (_changePasswordWindow is not null)
        {
            ChangePasswordWindow changePasswordWindow = _changePasswordWindow;
            changePasswordWindow.Closed -= ChangePasswordWindow_Closed;
            _changePasswordWindow = null;
            changePasswordWindow.Close();
        }

        if (_trustedDevicesWindow is not null)
        {
            TrustedDevicesWindow trustedDevicesWindow = _trustedDevicesWindow;
            trustedDevicesWindow.Closed -= TrustedDevicesWindow_Closed;
            _trustedDevicesWindow = null;
            trustedDevicesWindow.Close();
        }

        // The main window is only hidden, not closed, so the same instance can be shown again when
        // access returns.
        _mainWindow?.Hide();
    }

    private void CloseCommercialBlockedWindow()
    {
        if (_commercialBlockedWindow is null)
            return;

        // The field is detached before Close, so CommercialBlockedWindow_Closed sees a different
        // reference and does nothing.
        CommercialBlockedWindow window = _commercialBlockedWindow;
        window.Closed -= CommercialBlockedWindow_Closed;
        _commercialBlockedWindow = null;
        window.Close();
    }

    private void CommercialBlockedWindow_Closed(object? sender, EventArgs eventArgs)
    {
        if (sender is CommercialBlockedWindow window && ReferenceEquals(window, _commercialBlockedWindow))
        {
            window.Closed -= CommercialBlockedWindow_Closed;
            _commercialBlockedWindow = null;
        }
    }
}
