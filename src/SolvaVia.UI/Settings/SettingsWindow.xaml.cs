/*
 * Code-behind for the settings view, which runs either as its own window or hands its content to a
 * host that embeds it. The constructor stores the host's services and optional callbacks, binds
 * the view model, and subscribes to its property changes so that status text is announced through
 * the accessibility service until the window closes. Each button handler either uses an optional
 * callback or service or, when that is absent, writes a fallback message into the view model.
 * Saving validates through the view model, may ask for discreet-mode confirmation, applies the
 * protection shortcut, persists the settings, publishes display values as application resources,
 * raises SettingsSaved, then closes or returns home.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.UI.Accessibility;
using SolvaVia.UI.Commercial;
using SolvaVia.UI.OwnerExperience;
using SolvaVia.UI.Pairing;
using SolvaVia.UI.Shortcuts;
using CoreUiStrings = SolvaVia.Core.Localization.UiStrings;

namespace SolvaVia.UI.Settings;

/// <summary>
/// Fenêtre des paramètres autonomes.
///
/// Elle enregistre les changements via le service des paramètres puis se ferme en cas de succès,
/// ou revient à l'accueil lorsqu'elle est intégrée à la fenêtre principale.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared state for every handler; each outcome is reported through its ValidationMessage,
    /// which OnViewModelPropertyChanged announces.
    /// </summary>
    private readonly SettingsWindowViewModel _viewModel;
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
    private readonly KeyboardShortcutManager _keyboardShortcutManager;
    private readonly AccessibilityService _accessibility;
    /// <summary>
    /// Optional host callbacks and services; each handler that uses one checks it for null first
    /// and then shows an unavailable message or takes a fallback path.
    /// </summary>
    private readonly Action? _showDiagnostic;
    private readonly Func<Task>? _navigateToTrustedDevicesAsync;
    private readonly Func<Task>? _returnToHomeAsync;
    private readonly IWindowsSessionLockService? _windowsSessionLock;
    private readonly ISafeExitCoordinator? _safeExit;
    private readonly IRecoveryReadinessEvaluator? _recoveryReadiness;
    private readonly IProtectionTestService? _protectionTest;
    /// <summary>
    /// Set for the whole of Save_Click so that a second click arriving while the awaited save is
    /// pending is rejected; it is reset in finally, even after an early return.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Makes InitializeContentAsync run its work once, since it is reached both from Window_Loaded
    /// and from InitializeEmbeddedAsync.
    /// </summary>
    private bool _contentInitialized;
    /// <summary>
    /// Holds the content once it is detached for an embedded host; after that it is non-null, so
    /// later calls return the same element and dialog owners are resolved from the window now
    /// showing it.
    /// </summary>
    private FrameworkElement? _embeddedContent;
    /// <summary>
    /// Set by TakeContentForEmbeddedHost; when the home callback also exists, it makes Cancel and a
    /// successful Save return home instead of closing.
    /// </summary>
    internal bool IsEmbedded { get; private set; }

    /// <summary>
    /// Se déclenche au moment où la sauvegarde a abouti.
    /// </summary>
    public event Action<ApplicationSettings>? SettingsSaved;

    /// <summary>
    /// Initialise la fenêtre des paramètres avec les services fournis par l'hôte.
    /// </summary>
    /// <param name="viewModel">état affiché par la fenêtre</param>
    /// <param name="settingsService">service d'enregistrement et chargement des paramètres</param>
    /// <param name="windowsHelloService">service de vérification Windows Hello</param>
    /// <param name="trustedDeviceService">service de gestion des appareils de confiance</param>
    /// <param name="credentialEngine">moteur de vérification d'identité de l'utilisateur</param>
    /// <param name="keyboardShortcutManager">gestionnaire des raccourcis globaux</param>
    public SettingsWindow(
        SettingsWindowViewModel viewModel,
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
        KeyboardShortcutManager keyboardShortcutManager,
        AccessibilityService accessibility,
        Action? showDiagnostic = null,
        Func<Task>? navigateToTrustedDevicesAsync = null,
        Func<Task>? returnToHomeAsync = null,
        IWindowsSessionLockService? windowsSessionLock = null,
        ISafeExitCoordinator? safeExit = null,
        IRecoveryReadinessEvaluator? recoveryReadiness = null,
        IProtectionTestService? protectionTest = null,
        AccountSyncHost? accountSyncHost = null,
        Func<string>? readCommercialStatus = null)
    {
        _viewModel = viewModel;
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
        _keyboardShortcutManager = keyboardShortcutManager;
        _accessibility = accessibility;
        _showDiagnostic = showDiagnostic;
        _navigateToTrustedDevicesAsync = navigateToTrustedDevicesAsync;
        _returnToHomeAsync = returnToHomeAsync;
        _windowsSessionLock = windowsSessionLock;
        _safeExit = safeExit;
        _recoveryReadiness = recoveryReadiness;
        _protectionTest = protectionTest;

        // Must run before any named element such as LicenseSyncPanel or SettingsDelayComboBox is
        // used below.
        InitializeComponent();
        DataContext = viewModel;
        // Reversed with null arguments in Window_Closed.
        LicenseSyncPanel.Attach(accountSyncHost, readCommercialStatus);
        // Removed again in Window_Closed, so the view model stops calling into this window once it
        // is closed.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Closed += Window_Closed;
        // Passes the delay combo box, the same element that InitialFocus exposes.
        _accessibility.RegisterWindow(this, SettingsDelayComboBox, true);
        // No test date is passed here, so the initial evaluation counts no tested media.
        RefreshRecoveryReadiness();
    }

    /// <summary>
    /// Ouvre le diagnostic de SolvaVia.
    /// </summary>
    /// <param name="sender">bouton Diagnostic ayant déclenché l'action</param>
    /// <param name="eventArgs">données de l'événement Routed</param>
    private void Diagnostic_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Without a diagnostic callback, the click only shows a message.
        if (_showDiagnostic is null)
        {
            _viewModel.ValidationMessage = "Le diagnostic n’est pas encore disponible.";
            return;
        }
        _showDiagnostic();
    }

    private async void WindowsLock_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_windowsSessionLock is null)
        {
            _viewModel.ValidationMessage = CoreUiStrings.Get("Settings_WindowsLockUnavailable");
            return;
        }

        // The service reports whether the lock started; false yields the same unavailable message
        // as a missing service.
        var locked = await _windowsSessionLock.LockWindowsAsync();
        _viewModel.ValidationMessage = CoreUiStrings.Get(locked
            ? "Settings_WindowsLockStarted"
            : "Settings_WindowsLockUnavailable");
    }

    private async void SafeExit_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_safeExit is null)
        {
            _viewModel.ValidationMessage = CoreUiStrings.Get("Settings_SafeExitUnavailable");
            return;
        }

        // Asks for restoration with autostart disabled; StartWithWindows is cleared only when the
        // result confirms autostart was actually turned off, so the displayed option matches the
        // outcome.
        var result = await _safeExit.RestoreNormalWindowsOperationAsync(disableAutostart: true);
        if (result.AutostartDisabled) _viewModel.StartWithWindows = false;
        // On failure, the coordinator's own message is shown instead of the localized one.
        _viewModel.ValidationMessage = result.IsSafe
            ? CoreUiStrings.Get("Settings_SafeExitCompleted")
            : result.Message;
    }

    private async void TestProtection_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_protectionTest is null)
        {
            _viewModel.ValidationMessage = CoreUiStrings.Get("Settings_ProtectionTestUnavailable");
            return;
        }

        // The password is copied into a char array so that it can be wiped in finally once the
        // test ends.
        var scenario = _viewModel.SelectedProtectionTestScenario!.Value;
        var password = ProtectionTestPasswordBox.Password.ToCharArray();
        try
        {
            // RunAsync receives a probe that reports whether the chosen scenario's protection is
            // in place; its Succeeded and CompletedUtc drive the readiness refresh and the
            // message.
            var result = await _protectionTest.RunAsync(scenario, async cancellationToken =>
            {
                switch (scenario)
                {
                    case ProtectionTestScenario.Password:
                        // The && chain short-circuits, so the credential engine is only called
                        // when passwords are enabled and something was typed.
                        return _viewModel.PasswordEnabled &&
                               password.Length > 0 &&
                               (await _credentialEngine.VerifyAsync(password, cancellationToken)).IsSuccess;
                    case ProtectionTestScenario.WindowsHello:
                        // This scenario always reports failure, in line with
                        // InitializeContentAsync marking Windows Hello unavailable.
                        return false;
                    case ProtectionTestScenario.HardwareSecurityKey:
                        return (await _hardwareSecurityKeyService.VerifyAnyAsync(cancellationToken)).Succeeded;
                    case ProtectionTestScenario.RecoveryMedia:
                        return (await _recoveryMediaService.ValidateAnyAsync(cancellationToken)).Succeeded;
                    case ProtectionTestScenario.TrustedDevice:
                        // Passes when at least one device is Active and carries the Unlock flag;
                        // an active device without Unlock does not count.
                        return _trustedDeviceService.Devices.Any(device =>
                            device.DeviceStatus == TrustedDeviceStatus.Active &&
                            device.DevicePermissions.HasFlag(TrustedDevicePermissions.Unlock));
                    case ProtectionTestScenario.VisibleMode:
                        return true;
                    case ProtectionTestScenario.ConfidentialMode:
                        return _viewModel.ConfidentialProtectionEnabled;
                    case ProtectionTestScenario.SafeExit:
                        // Passes only when a safe-exit coordinator was supplied.
                        return _safeExit is not null;
                    default:
                        return false;
                }
            });
            // A successful test passes its completion time, so the count of tested media becomes
            // the active count; a failed test passes null.
            RefreshRecoveryReadiness(result.Succeeded ? result.CompletedUtc : null);
            _viewModel.ValidationMessage = CoreUiStrings.Get(result.Succeeded
                ? "Settings_ProtectionTestPassed"
                : "Settings_ProtectionTestFailed");
        }
        finally
        {
            // Runs whatever the outcome, including exceptions, so the copied characters and the
            // box never keep the password.
            Array.Clear(password);
            ProtectionTestPasswordBox.Clear();
        }
    }

    /// <summary>
    /// Recomputes the readiness status from the current trust level's required families, the
    /// available families and the active recovery media count, and writes it to the view model.
    /// </summary>
    private void RefreshRecoveryReadiness(DateTimeOffset? lastSuccessfulTestUtc = null)
    {
        if (_recoveryReadiness is null)
        {
            // Without an evaluator, readiness is shown as NotVerified.
            _viewModel.SetRecoveryReadiness(RecoveryReadinessStatus.NotVerified);
            return;
        }

        try
        {
            var policy = TrustPolicyDefinition.For(_trustPolicySettingsService.CurrentLevel);
            var availability = _trustPolicyAvailabilityService.GetAvailability();
            var mediaCount = _recoveryMediaService.ActiveMediaCount;
            // The sixth argument is 0 without a test date and the active media count with one; for
            // example, 2 active media give 0 before a successful test and 2 after it.
            var report = _recoveryReadiness.Evaluate(new RecoveryReadinessInput(
                policy.RequiredDistinctFamilies,
                availability.AvailableDistinctFamilies,
                availability.AvailableDistinctFamilies,
                true,
                mediaCount,
                lastSuccessfulTestUtc is null ? 0 : mediaCount,
                lastSuccessfulTestUtc,
                true,
                null));
            _viewModel.SetRecoveryReadiness(report.Status);
        }
        catch (Exception)
        {
            // Any failure while reading the policy, the availability or the evaluation falls back
            // to NotVerified, so the exception does not escape the constructor or the click
            // handler.
            _viewModel.SetRecoveryReadiness(RecoveryReadinessStatus.NotVerified);
        }
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs eventArgs)
    {
        // GetDialogOwner parents the dialog to whichever window actually shows the settings
        // content.
        var window = new ChangePasswordWindow(_credentialEngine, _accessibility) { Owner = GetDialogOwner() };
        window.ShowDialog();
    }

    private async void TrustedDevices_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The host's navigation is preferred; the modal devices window below is used only when no
        // callback was given.
        if (_navigateToTrustedDevicesAsync is not null)
        {
            await _navigateToTrustedDevicesAsync();
            return;
        }

        var panel = new TrustedDevicesWindow(new TrustedDevicesViewModel(
            _trustedDeviceService,
            _hardwareSecurityKeyService,
            _recoveryMediaService,
            _trustPolicySettingsService,
            _trustPolicyAvailabilityService), _accessibility, _pairingService, false) { Owner = this };
        panel.ShowDialog();
    }

    private void EditProtectionShortcut_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Capture mode starts first, then the zone takes focus so that its PreviewKeyDown receives
        // the next keys.
        _viewModel.BeginCaptureProtectionShortcut();
        ShortcutCaptureZone.Focus();
    }

    private void CancelProtectionShortcutCapture_Click(object sender, RoutedEventArgs eventArgs)
        => _viewModel.CancelCaptureProtectionShortcut();

    private void ConfirmProtectionShortcut_Click(object sender, RoutedEventArgs eventArgs)
        => _viewModel.ConfirmCapturedProtectionShortcut();

    private void ShortcutCaptureZone_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Every key is marked handled so it reaches no other control; a press of a modifier alone
        // is ignored, so capture waits for the first non-modifier key.
        eventArgs.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey; for
        // example, Alt+P arrives as System with SystemKey P.
        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        if (IsModifierOnlyKey(key))
        {
            return;
        }
        // Modifiers are read from the live keyboard state at the moment the non-modifier key goes
        // down.
        var modifiers = Keyboard.Modifiers;
        _viewModel.HandleCapturedKey(
            modifiers.HasFlag(ModifierKeys.Control),
            modifiers.HasFlag(ModifierKeys.Alt),
            modifiers.HasFlag(ModifierKeys.Shift),
            key.ToString());
    }

    /// <summary>
    /// In the Key enum, LeftShift through RightAlt covers both Shift, Ctrl and Alt keys, and LWin
    /// through RWin covers both Windows keys.
    /// </summary>
    private static bool IsModifierOnlyKey(Key key)
        => key is >= Key.LeftShift and <= Key.RightAlt or >= Key.LWin and <= Key.RWin;

    private void SettingsCategories_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        // SelectionChanged bubbles up from nested selectors such as combo boxes, so only a change
        // on the categories control itself resets the scroll.
        if (Equals(eventArgs.OriginalSource, SettingsCategories))
        {
            ResetScrollPosition();
        }
    }

    internal void ResetScrollPosition()
    {
        // Deferred through the dispatcher so that it runs after the selection has been applied and
        // SelectedContent is the new tab's content.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (SettingsCategories.SelectedContent is ScrollViewer scroller)
            {
                scroller.ScrollToTop();
                scroller.ScrollToHorizontalOffset(0);
            }
        });
    }

    private async void Window_Loaded(object sender, RoutedEventArgs eventArgs) => await InitializeContentAsync();

    internal FrameworkElement TakeContentForEmbeddedHost()
    {
        // Repeated calls return the element that was already detached.
        if (_embeddedContent is not null)
        {
            return _embeddedContent;
        }
        // The content is taken off the window so that the host can parent it, since a WPF element
        // can have only one logical parent.
        _embeddedContent = Content as FrameworkElement
                           ?? throw new InvalidOperationException("Le contenu Paramètres est introuvable.");
        Content = null;
        IsEmbedded = true;
        // The ambient background stays with the window and is hidden.
        AmbientBackground.Visibility = Visibility.Collapsed;
        // Set explicitly because the detached content no longer inherits the window's DataContext.
        _embeddedContent.DataContext = _viewModel;
        _embeddedContent.HorizontalAlignment = HorizontalAlignment.Stretch;
        _embeddedContent.VerticalAlignment = VerticalAlignment.Stretch;
        return _embeddedContent;
    }

    internal Task InitializeEmbeddedAsync() => InitializeContentAsync();

    internal FrameworkElement InitialFocus => SettingsDelayComboBox;

    private Task InitializeContentAsync()
    {
        // Second and later calls do nothing.
        if (_contentInitialized)
        {
            return Task.CompletedTask;
        }
        // Windows Hello is always reported as unavailable to the view model.
        _viewModel.SetWindowsHelloAvailability(false, false, "Windows Hello a été retiré de SolvaVia.");
        _contentInitialized = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// When embedded, this resolves to the window hosting the content and falls back to this window
    /// if the content is not in one yet.
    /// </summary>
    private Window? GetDialogOwner()
        => _embeddedContent is null ? this : Window.GetWindow(_embeddedContent) ?? this;

    private async void Cancel_Click(object sender, RoutedEventArgs eventArgs)
    {
        // When embedded without a home callback, Close is called on a window that no longer holds
        // the content.
        if (IsEmbedded && _returnToHomeAsync is not null)
        {
            await _returnToHomeAsync();
            return;
        }
        Close();
    }

    private async void Save_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A save already in progress, a validation failure or a null result only re-announces the
        // current validation message.
        if (_isSaving || !_viewModel.TryBuild(true, out var requested) || requested is null)
        {
            _accessibility.AnnounceStatus(ValidationStatusText, _viewModel.ValidationMessage, true);
            return;
        }

        // Confirmation is asked only when discreet mode is being switched from off to on;
        // declining reverts the toggle and stops the save.
        if (_viewModel.DiscreetModeEnabled && !_ownerExperienceSettingsService.Current.DiscreetModeEnabled)
        {
            // The dialog owner comes from SaveButton, so it attaches to the hosting window when
            // the content is embedded.
            var owner = Window.GetWindow(SaveButton) ?? this;
            if (!DiscreetModeConfirmationWindow.Confirm(owner))
            {
                _viewModel.DiscreetModeEnabled = false;
                _viewModel.ValidationMessage = SolvaVia.Core.Localization.UiStrings.Get("DiscreetConfirm_Cancelled");
                _accessibility.AnnounceStatus(ValidationStatusText, _viewModel.ValidationMessage, false);
                return;
            }
        }
        // The flag and the button are set before the first await, which closes the window for a
        // double click.
        _isSaving = true;
        SaveButton.IsEnabled = false;
        try
        {
            if (_keyboardShortcutManager is not null)
            {
                // The shortcut is changed only when one is registered and differs; a failed update
                // aborts before anything is saved, and finally re-enables the button.
                var current = _keyboardShortcutManager.GetShortcut(KeyboardShortcutAction.ToggleProtection);
                if (current is not null
                    && current != requested.ProtectionShortcut
                    && !_keyboardShortcutManager.TryUpdateShortcut(KeyboardShortcutAction.ToggleProtection, requested.ProtectionShortcut, out var message))
                {
                    _viewModel.ValidationMessage = message ?? CoreUiStrings.Get("Settings_ShortcutCollision");
                    return;
                }
            }
            // Owner experience settings are written only after this main save succeeds.
            var result = await _settingsService.SaveAsync(requested);
            _viewModel.ValidationMessage = result.Message;
            if (result.IsSuccess)
            {
                await _ownerExperienceSettingsService.SaveAsync(new OwnerExperienceSettings(1, _viewModel.DiscreetModeEnabled));
                // Display values are published as application-wide resources under these keys.
                Application.Current.Resources["CyberReducedMotionEnabled"] = requested.ReducedMotionEnabled;
                Application.Current.Resources["CyberAmbientVisualPreset"] = requested.AmbientVisualPreset;
                Application.Current.Resources["CyberCustomAmbientEnabled"] = requested.CustomAmbientEnabled;
                Application.Current.Resources["CyberAmbientBackgroundVisibilityPercent"] = requested.AmbientBackgroundVisibilityPercent;
                Application.Current.Resources["CyberAmbientAnimationDensityPercent"] = requested.AmbientAnimationDensityPercent;
                Application.Current.Resources["CyberAmbientGlowIntensityPercent"] = requested.AmbientGlowIntensityPercent;
                Application.Current.Resources["CyberAmbientMotionIntensityPercent"] = requested.AmbientMotionIntensityPercent;
                // Raised with the requested settings only after persistence and the resource
                // updates.
                SettingsSaved?.Invoke(requested);
                if (IsEmbedded && _returnToHomeAsync is not null)
                {
                    await _returnToHomeAsync();
                    return;
                }
                Close();
            }
        }
        finally
        {
            // Runs on every exit path, including the early return on a shortcut collision and any
            // exception.
            _isSaving = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        // Only changes to these two properties are announced; all other property changes are
        // ignored.
        if (eventArgs.PropertyName == nameof(SettingsWindowViewModel.ValidationMessage))
        {
            _accessibility.AnnounceStatus(ValidationStatusText, _viewModel.ValidationMessage, true);
        }
        else if (eventArgs.PropertyName == nameof(SettingsWindowViewModel.WindowsHelloStatus))
        {
            _accessibility.AnnounceStatus(SettingsWindowsHelloStatus, _viewModel.WindowsHelloStatus, false);
        }
    }

    private void Window_Closed(object? sender, EventArgs eventArgs)
    {
        // Undoes the constructor's subscriptions and detaches the license panel from the sync
        // host.
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        LicenseSyncPanel.Attach(null, null);
        Closed -= Window_Closed;
    }
}
