/*
 * Hosts the main shell window: its custom title bar and window states, a collapsible sidebar,
 * switching between dashboard panels and embedded pages, the quick protection-mode and
 * overlay-intensity controls, personalization, and the live protection status card. Settings,
 * owner-experience settings and protection status arrive as events, possibly off the UI thread,
 * and are marshalled to the dispatcher before any element is touched. Quick settings saves share
 * two flags: one stops programmatic control updates from being read as user edits, the other stops
 * overlapping saves. Closing is intercepted, so the window either hides to the tray or asks the
 * application lifetime to exit, unless AllowApplicationClose was called first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SolvaVia.UI.Diagnostics;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using SolvaVia.UI.Accessibility;
using SolvaVia.UI.DesignSystem;
using SolvaVia.UI.Display;
using SolvaVia.UI.Motion;
using SolvaVia.UI.OwnerExperience;
using SolvaVia.UI.Settings;
using UiButton = System.Windows.Controls.Button;
using UiCheckBox = System.Windows.Controls.CheckBox;
using UiComboBox = System.Windows.Controls.ComboBox;
using UiPanel = System.Windows.Controls.Panel;
using UiTextBox = System.Windows.Controls.TextBox;

namespace SolvaVia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by the sidebar width animation and the content fade and slide, so both navigation
    /// motions last 160 ms.
    /// </summary>
    private static readonly Duration PrimaryNavigationDuration = new(TimeSpan.FromMilliseconds(160));
    /// <summary>
    /// The sidebar animates between these two widths. If the sidebar has not been laid out yet,
    /// they also serve as the starting width.
    /// </summary>
    private const double ExpandedSidebarWidth = 230;
    private const double CollapsedSidebarWidth = 72;

    private readonly MainViewModel _viewModel;
    private readonly ISettingsService _settingsService;
    private readonly IOwnerExperienceSettingsService _ownerExperienceSettingsService;
    private readonly IApplicationWindowCoordinator _windowCoordinator;
    private readonly Func<Task> _openSettingsAsync;
    private readonly ISystemTrayService _systemTray;
    private readonly IProtectionCommandService _protectionCommands;
    private readonly IApplicationLifetimeService _applicationLifetime;
    private readonly AccessibilityService _accessibility;
    private readonly ISoundEffectService? _soundEffectService;
    private readonly Func<SecurityPage, Task>? _openSecurityPageAsync;
    private readonly Func<bool> _isSoundSuppressed;
    /// <summary>
    /// Debounces overlay-intensity saves. Each slider movement restarts it, and its tick performs a
    /// single save.
    /// </summary>
    private readonly DispatcherTimer _overlaySaveTimer;
    private SettingsFormViewModel? _personalizationViewModel;
    /// <summary>
    /// Stays false until AllowApplicationClose runs. While it is false, Window_Closing cancels
    /// every close and turns it into hide-to-tray or an exit request.
    /// </summary>
    private bool _allowApplicationClose;
    private bool _isSidebarExpanded = true;
    /// <summary>
    /// Null until the first snapshot is applied. A null value lets the first presentation skip both
    /// the success pulse and the change announcement.
    /// </summary>
    private bool? _lastProtectionIsProtected;
    /// <summary>
    /// The last snapshot shown on screen. Queued refreshes compare against it with != and skip
    /// repainting when it is unchanged.
    /// </summary>
    private ProtectionRuntimeSnapshot? _lastPresentedProtectionSnapshot;
    /// <summary>
    /// Set to 0 or 1 with Interlocked. It coalesces status events from any thread into a single
    /// pending dispatcher callback.
    /// </summary>
    private int _protectionRefreshQueued;
    /// <summary>
    /// While true, slider ValueChanged events come from code rather than the user and are ignored,
    /// so no save is scheduled.
    /// </summary>
    private bool _isApplyingQuickSettings;
    /// <summary>
    /// True while a quick mode save or an overlay save is awaiting. It disables the quick controls
    /// and makes new save requests return early.
    /// </summary>
    private bool _isQuickSettingsSaving;
    private ImmersiveWindowChrome? _immersiveChrome;
    /// <summary>
    /// Holds whether the previous state was Minimized, so OnStateChanged can detect a restore from
    /// the taskbar.
    /// </summary>
    private bool _wasMinimized;

    public MainWindow(
        MainViewModel viewModel,
        ISettingsService settingsService,
        IOwnerExperienceSettingsService ownerExperienceSettingsService,
        IApplicationWindowCoordinator windowCoordinator,
        Func<Task> openSettingsAsync,
        ISystemTrayService systemTray,
        IProtectionCommandService protectionCommands,
        IApplicationLifetimeService applicationLifetime,
        AccessibilityService accessibility,
        ISoundEffectService? soundEffectService = null,
        Func<SecurityPage, Task>? openSecurityPageAsync = null,
        Func<bool>? isSoundSuppressed = null)
    {
        _viewModel = viewModel;
        _settingsService = settingsService;
        _ownerExperienceSettingsService = ownerExperienceSettingsService;
        _windowCoordinator = windowCoordinator;
        ArgumentNullException.ThrowIfNull(openSettingsAsync);
        _openSettingsAsync = openSettingsAsync;
        _systemTray = systemTray;
        _protectionCommands = protectionCommands;
        _applicationLifetime = applicationLifetime;
        _accessibility = accessibility;
        _soundEffectService = soundEffectService;
        _openSecurityPageAsync = openSecurityPageAsync;
        // With no suppression callback, sound is treated as never suppressed, so discreet-mode
        // notices stay hidden.
        _isSoundSuppressed = isSoundSuppressed ?? (() => false);
        // This DispatcherTimer constructor starts the timer at once. That is why it is stopped
        // right away and only started again by slider movement.
        _overlaySaveTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(300),
            DispatcherPriority.Background,
            HomeOverlaySaveTimer_Tick,
            Dispatcher);
        _overlaySaveTimer.Stop();
        // Raised before InitializeComponent, so slider value changes during XAML loading and the
        // first ApplyQuickProtectionControls call do not schedule a save.
        // ApplyQuickProtectionControls restores the prior flag value, so it stays true until it is
        // cleared below.
        _isApplyingQuickSettings = true;
        InitializeComponent();
        // The lambda reads the current settings each time it is called, so later changes to
        // classic chrome are seen without re-attaching.
        _immersiveChrome = ImmersiveWindowChrome.Attach(
            this,
            () => _settingsService.Current.ClassicWindowChromeEnabled);
        ApplyWindowChromeMode(settingsService.Current);
        ApplyProtectionPresentationLabel(settingsService.Current);
        ApplyQuickProtectionControls();
        _isApplyingQuickSettings = false;
        UpdateRestoreControl();
        // The subscriptions made here and below are removed in Window_Closed.
        _settingsService.SettingsChanged += OnSettingsChanged;
        _ownerExperienceSettingsService.SettingsChanged += OnOwnerExperienceSettingsChanged;
        DataContext = viewModel;
        _protectionCommands.StatusChanged += OnProtectionStatusChanged;
        // The initial snapshot is applied without an announcement. Because
        // _lastProtectionIsProtected is still null, no pulse runs either.
        ApplyProtectionSnapshot(_protectionCommands.Snapshot, announce: false);
        // The recovery probe button is shown only in validation mode. Its handler checks the same
        // flag again.
        RecoveryProbeButton.Visibility = viewModel.IsValidationMode ? Visibility.Visible : Visibility.Collapsed;
        UpdateNavigationSelection(HomeNavigationButton);
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Closed += Window_Closed;
        _accessibility.RegisterWindow(this, SidebarToggleButton);
    }

    /// <summary>
    /// Lets the next Close actually close the window instead of hiding it to the tray.
    /// </summary>
    internal void AllowApplicationClose()
    {
        _allowApplicationClose = true;
    }

    /// <summary>
    /// Maximizes the window if it is not already maximized, then asks the immersive chrome to
    /// refresh even when the state did not change.
    /// </summary>
    internal void EnsureImmersiveFullscreen()
    {
        if (WindowState != WindowState.Maximized)
        {
            WindowState = WindowState.Maximized;
        }

        _immersiveChrome?.Refresh();
    }

    private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // A double-click on the top bar toggles maximize and restore, and is consumed so it does
        // not also start a drag.
        if (eventArgs.ClickCount == 2)
        {
            ToggleWindowState();
            eventArgs.Handled = true;
            return;
        }

        // Dragging is only attempted from the Normal state with the button still held. A maximized
        // window is not moved.
        if (WindowState != WindowState.Normal || eventArgs.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // The event may end before the shell enters its native drag loop.
        }
    }

    private void MinimizeWindow_Click(object sender, RoutedEventArgs eventArgs)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        WindowState = WindowState.Minimized;
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    private void ToggleWindowState_Click(object sender, RoutedEventArgs eventArgs)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        ToggleWindowState();
    }

    private void ToggleWindowState()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    /// <summary>
    /// Restoring from Minimized always goes back to maximized. For example, Minimized to Normal
    /// sets the restore flag, and EnsureImmersiveFullscreen then sets Maximized. That re-enters
    /// this method with _wasMinimized now false, so the recursion stops after one level.
    /// </summary>
    protected override void OnStateChanged(EventArgs eventArgs)
    {
        base.OnStateChanged(eventArgs);
        bool restoredFromMinimized = _wasMinimized && WindowState != WindowState.Minimized;
        _wasMinimized = WindowState == WindowState.Minimized;
        if (restoredFromMinimized)
        {
            EnsureImmersiveFullscreen();
        }

        UpdateRestoreControl();
    }

    /// <summary>
    /// Switches the classic restore button's icon, tooltip and automation name between restore and
    /// maximize to match the current state.
    /// </summary>
    private void UpdateRestoreControl()
    {
        // Named elements are null before InitializeComponent, and state changes can arrive before
        // then.
        if (ClassicRestoreIcon is null || ClassicRestoreButton is null)
        {
            return;
        }

        bool isMaximized = WindowState == WindowState.Maximized;
        ClassicRestoreIcon.SetResourceReference(
            Path.DataProperty,
            isMaximized ? "CyberIconWindowRestore" : "CyberIconWindowMaximize");
        string actionName = UiStrings.Get(isMaximized ? "Window_Restore" : "Window_Maximize");
        ClassicRestoreButton.ToolTip = actionName;
        AutomationProperties.SetName(
            ClassicRestoreButton,
            UiStrings.Get(isMaximized ? "Window_RestoreAutomation" : "Window_MaximizeAutomation"));
    }

    private void ApplyWindowChromeMode(ApplicationSettings settings)
    {
        ClassicWindowControls.Visibility = settings.ClassicWindowChromeEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        _immersiveChrome?.Refresh();
    }

    /// <summary>
    /// Settings events may be raised on a worker thread. On the UI thread the changes are applied
    /// directly; otherwise the same three steps are posted to the dispatcher, using the settings
    /// carried by the event.
    /// </summary>
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs eventArgs)
    {
        ApplicationSettings settings = eventArgs.Current;
        if (Dispatcher.CheckAccess())
        {
            ApplyWindowChromeMode(settings);
            ApplyProtectionPresentationLabel(settings);
            ApplyQuickProtectionControls();
            return;
        }

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyWindowChromeMode(settings);
            ApplyProtectionPresentationLabel(settings);
            ApplyQuickProtectionControls();
        }));
    }

    /// <summary>
    /// Unlike OnSettingsChanged, this reads _settingsService.Current when it runs, combining it
    /// with the owner settings the service now holds.
    /// </summary>
    private void OnOwnerExperienceSettingsChanged(
        object? sender,
        OwnerExperienceSettings settings)
    {
        if (Dispatcher.CheckAccess())
        {
            ApplyProtectionPresentationLabel(_settingsService.Current);
            ApplyQuickProtectionControls();
            return;
        }

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyProtectionPresentationLabel(_settingsService.Current);
            ApplyQuickProtectionControls();
        }));
    }

    /// <summary>
    /// The label and its automation name are kept identical, so screen readers announce the visible
    /// mode text.
    /// </summary>
    private void ApplyProtectionPresentationLabel(ApplicationSettings settings)
    {
        QuickProtectionMode currentMode = GetQuickProtectionMode(
            settings,
            _ownerExperienceSettingsService.Current);
        CurrentProtectionPresentationText.Text = GetQuickProtectionModeLabel(currentMode);
        AutomationProperties.SetName(
            CurrentProtectionPresentationText,
            CurrentProtectionPresentationText.Text);
    }

    /// <summary>
    /// Discreet mode takes precedence. For example, DiscreetModeEnabled with Confidential
    /// presentation yields Discreet, while Confidential without discreet yields HiddenBackground
    /// and everything else yields Standard.
    /// </summary>
    private static QuickProtectionMode GetQuickProtectionMode(
        ApplicationSettings settings,
        OwnerExperienceSettings ownerSettings)
    {
        if (ownerSettings.DiscreetModeEnabled)
        {
            return QuickProtectionMode.Discreet;
        }

        return settings.ProtectionPresentationMode == ProtectionPresentationMode.Confidential
            ? QuickProtectionMode.HiddenBackground
            : QuickProtectionMode.Standard;
    }

    /// <summary>
    /// Any unrecognised mode falls back to the Standard label.
    /// </summary>
    private static string GetQuickProtectionModeLabel(QuickProtectionMode mode)
    {
        string key = mode switch
        {
            QuickProtectionMode.HiddenBackground => "Home_ModeHiddenBackground",
            QuickProtectionMode.Discreet => "Home_ModeDiscreet",
            _ => "Home_ModeStandard"
        };
        return UiStrings.Get(key);
    }

    /// <summary>
    /// Repaints every quick-protection control from the persisted settings. The previous value of
    /// the applying flag is saved and restored so nested calls, including those during
    /// construction, do not clear it early.
    /// </summary>
    private void ApplyQuickProtectionControls()
    {
        if (!IsInitialized)
        {
            return;
        }

        ApplicationSettings settings = _settingsService.Current;
        QuickProtectionMode currentMode = GetQuickProtectionMode(
            settings,
            _ownerExperienceSettingsService.Current);
        bool previousApplyingState = _isApplyingQuickSettings;
        _isApplyingQuickSettings = true;
        try
        {
            // Setting Value here raises ValueChanged, which the handler ignores because the
            // applying flag is set.
            HomeOverlayIntensitySlider.Minimum = 15.0;
            HomeOverlayIntensitySlider.Maximum = 70.0;
            HomeOverlayIntensitySlider.Value = settings.OverlayOpacityPercent;
            HomeOverlayIntensityValueText.Text = $"{settings.OverlayOpacityPercent}%";
            AutomationProperties.SetName(
                HomeOverlayIntensityValueText,
                UiStrings.Format("Settings_CurrentIntensityFormat", settings.OverlayOpacityPercent));

            ApplyProtectionModeButtonState(
                StandardProtectionModeButton,
                currentMode == QuickProtectionMode.Standard);
            ApplyProtectionModeButtonState(
                HiddenBackgroundProtectionModeButton,
                currentMode == QuickProtectionMode.HiddenBackground);
            ApplyProtectionModeButtonState(
                DiscreetProtectionModeButton,
                currentMode == QuickProtectionMode.Discreet);
            // All three mode buttons are disabled during any quick save, so a second mode cannot
            // be chosen mid-save.
            StandardProtectionModeButton.IsEnabled = !_isQuickSettingsSaving;
            HiddenBackgroundProtectionModeButton.IsEnabled = !_isQuickSettingsSaving;
            DiscreetProtectionModeButton.IsEnabled = !_isQuickSettingsSaving;
            // In HiddenBackground mode the overlay intensity cannot be changed, and the help text
            // below explains why.
            HomeOverlayIntensitySlider.IsEnabled = !_isQuickSettingsSaving &&
                                                   currentMode != QuickProtectionMode.HiddenBackground;
            HomeOverlayIntensityHelpText.Text = UiStrings.Get(currentMode == QuickProtectionMode.HiddenBackground
                ? "Home_OverlayHiddenModeHelp"
                : "Settings_OverlayDescription");
            // This overwrites QuickProtectionStatusText. Callers that want a different final
            // message announce it after this method runs.
            string statusText = UiStrings.Format("Home_ModeSelectedFormat", GetQuickProtectionModeLabel(currentMode));
            QuickProtectionStatusText.Text = statusText;
            AutomationProperties.SetName(QuickProtectionStatusText, statusText);
        }
        finally
        {
            _isApplyingQuickSettings = previousApplyingState;
        }
    }

    /// <summary>
    /// Styles are set by resource reference so theme resource changes still apply. Only the
    /// selected button gets help text; the others have it cleared.
    /// </summary>
    private void ApplyProtectionModeButtonState(UiButton button, bool isSelected)
    {
        button.SetResourceReference(
            StyleProperty,
            isSelected ? "ProtectionModeOptionButtonSelected" : "ProtectionModeOptionButton");
        AutomationProperties.SetHelpText(
            button,
            isSelected
                ? UiStrings.Format("Home_ModeSelectedFormat", GetButtonModeLabel(button))
                : string.Empty);
    }

    private static string GetButtonModeLabel(UiButton button)
    {
        // Uses TextBlock text when the content is a TextBlock, otherwise the content's ToString,
        // and an empty string when there is no content.
        return button.Content is TextBlock textBlock
            ? textBlock.Text
            : button.Content?.ToString() ?? string.Empty;
    }

    private async void StandardProtectionMode_Click(object sender, RoutedEventArgs eventArgs)
    {
        await SelectQuickProtectionModeAsync(QuickProtectionMode.Standard);
    }

    private async void HiddenBackgroundProtectionMode_Click(
        object sender,
        RoutedEventArgs eventArgs)
    {
        await SelectQuickProtectionModeAsync(QuickProtectionMode.HiddenBackground);
    }

    private async void DiscreetProtectionMode_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Choosing Discreet while already in Discreet does nothing and shows no confirmation
        // dialog.
        if (GetQuickProtectionMode(_settingsService.Current, _ownerExperienceSettingsService.Current) ==
            QuickProtectionMode.Discreet)
        {
            return;
        }

        // If the confirmation is declined, a polite cancellation status is announced and the
        // controls are repainted from the persisted settings.
        if (!DiscreetModeConfirmationWindow.Confirm(this))
        {
            AnnounceQuickProtectionStatus(
                UiStrings.Get("DiscreetConfirm_Cancelled"),
                assertive: false);
            ApplyQuickProtectionControls();
            return;
        }

        await SelectQuickProtectionModeAsync(QuickProtectionMode.Discreet);
    }

    /// <summary>
    /// Saves a mode change as up to two settings writes: application settings first, then owner
    /// settings. Any failure rolls back only the writes that succeeded and announces an assertive
    /// failure message.
    /// </summary>
    private async Task SelectQuickProtectionModeAsync(QuickProtectionMode mode)
    {
        // Re-entry guard. A click that arrives while another quick save is running is dropped.
        if (_isQuickSettingsSaving)
        {
            return;
        }

        // Stops any pending overlay save. Its slider value is folded into targetSettings below, so
        // the intensity is saved together with the mode.
        _overlaySaveTimer.Stop();
        ApplicationSettings previousSettings = _settingsService.Current;
        OwnerExperienceSettings previousOwnerSettings = _ownerExperienceSettingsService.Current;
        // Only HiddenBackground maps to Confidential. Both Standard and Discreet use Visible
        // presentation and differ only in the owner-experience flag.
        ApplicationSettings targetSettings = previousSettings.With(
            overlayOpacityPercent: (int)Math.Round(HomeOverlayIntensitySlider.Value),
            protectionPresentationMode: mode == QuickProtectionMode.HiddenBackground
                ? ProtectionPresentationMode.Confidential
                : ProtectionPresentationMode.Visible);
        OwnerExperienceSettings targetOwnerSettings = previousOwnerSettings with
        {
            DiscreetModeEnabled = mode == QuickProtectionMode.Discreet
        };
        bool applicationSettingsSaved = false;
        bool ownerSettingsSaved = false;
        string? finalStatus = null;
        bool finalStatusIsAssertive = false;

        _isQuickSettingsSaving = true;
        ApplyQuickProtectionControls();
        try
        {
            // Each store is written only when its target compares unequal to the previous value.
            // For example, Standard to Discreet with an unchanged slider may skip the application
            // save and write only the owner flag.
            if (targetSettings != previousSettings)
            {
                SettingsOperationResult result = await _settingsService.SaveAsync(targetSettings);
                if (!result.IsSuccess)
                {
                    // A failed result is turned into an exception so one catch block handles
                    // rollback for both result failures and thrown failures.
                    throw new InvalidOperationException(result.Message);
                }

                applicationSettingsSaved = true;
            }

            if (targetOwnerSettings != previousOwnerSettings)
            {
                await _ownerExperienceSettingsService.SaveAsync(targetOwnerSettings);
                ownerSettingsSaved = true;
            }

            // ConfigureAwait(true) resumes on the UI thread, which the label update and control
            // repaint that follow require.
            await _viewModel.ApplySettingsAsync(_settingsService.Current).ConfigureAwait(true);
            ApplyProtectionPresentationLabel(_settingsService.Current);
            finalStatus = UiStrings.Format("Home_ModeSelectedFormat", GetQuickProtectionModeLabel(mode));
        }
        catch (Exception)
        {
            await RollBackQuickProtectionModeAsync(
                previousSettings,
                previousOwnerSettings,
                applicationSettingsSaved,
                ownerSettingsSaved);
            finalStatus = UiStrings.Get("Home_ModeSaveFailed");
            finalStatusIsAssertive = true;
        }
        finally
        {
            _isQuickSettingsSaving = false;
            ApplyQuickProtectionControls();
        }

        // The announcement happens after the finally block, because ApplyQuickProtectionControls
        // there rewrites the status text, and the success or failure message must be the last text
        // shown.
        if (finalStatus is not null)
        {
            AnnounceQuickProtectionStatus(finalStatus, finalStatusIsAssertive);
        }
    }

    /// <summary>
    /// Reverts in the opposite order of saving: owner settings first, then application settings.
    /// Only stores flagged as saved are reverted, and the view model is then re-applied from
    /// whatever application settings are now current.
    /// </summary>
    private async Task RollBackQuickProtectionModeAsync(
        ApplicationSettings previousSettings,
        OwnerExperienceSettings previousOwnerSettings,
        bool applicationSettingsSaved,
        bool ownerSettingsSaved)
    {
        try
        {
            if (ownerSettingsSaved)
            {
                await _ownerExperienceSettingsService.SaveAsync(previousOwnerSettings);
            }

            if (applicationSettingsSaved)
            {
                await _settingsService.SaveAsync(previousSettings);
            }

            await _viewModel.ApplySettingsAsync(_settingsService.Current).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // The visible status already reports the failed save. Keep the shell responsive.
        }
    }

    /// <summary>
    /// Updates the percentage text at once but defers the save. Restarting the timer on every
    /// change means a drag with movements every 50 ms produces one save, 300 ms after the last
    /// movement.
    /// </summary>
    private void HomeOverlayIntensitySlider_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> eventArgs)
    {
        if (_isApplyingQuickSettings || !IsInitialized)
        {
            return;
        }

        // Rounds the slider's double value, so 42.6 is shown and saved as 43%.
        int intensity = (int)Math.Round(eventArgs.NewValue);
        HomeOverlayIntensityValueText.Text = $"{intensity}%";
        AutomationProperties.SetName(
            HomeOverlayIntensityValueText,
            UiStrings.Format("Settings_CurrentIntensityFormat", intensity));
        _overlaySaveTimer.Stop();
        _overlaySaveTimer.Start();
    }

    private async void HomeOverlaySaveTimer_Tick(object? sender, EventArgs eventArgs)
    {
        // Stopped first so the timer acts as a one-shot. A later slider movement starts it again.
        _overlaySaveTimer.Stop();
        // A mode save already in progress carries the slider value in its own settings, so this
        // tick backs off.
        if (_isQuickSettingsSaving)
        {
            return;
        }

        int intensity = (int)Math.Round(HomeOverlayIntensitySlider.Value);
        ApplicationSettings previousSettings = _settingsService.Current;
        // No write happens when the rounded value already matches the saved one, for example after
        // dragging away and back.
        if (intensity == previousSettings.OverlayOpacityPercent)
        {
            return;
        }

        _isQuickSettingsSaving = true;
        ApplyQuickProtectionControls();
        bool saveFailed = false;
        try
        {
            SettingsOperationResult result = await _settingsService.SaveAsync(previousSettings.With(
                overlayOpacityPercent: intensity));
            if (!result.IsSuccess)
            {
                // Both a failed result and an exception set the same flag, so either one produces
                // the single assertive announcement below.
                saveFailed = true;
            }
        }
        catch (Exception)
        {
            saveFailed = true;
        }
        finally
        {
            _isQuickSettingsSaving = false;
            ApplyQuickProtectionControls();
        }

        if (saveFailed)
        {
            AnnounceQuickProtectionStatus(
                UiStrings.Get("Home_OverlaySaveFailed"),
                assertive: true);
        }
    }

    /// <summary>
    /// Sets the visible text and announces the same text through the accessibility service, polite
    /// or assertive as requested.
    /// </summary>
    private void AnnounceQuickProtectionStatus(string message, bool assertive)
    {
        QuickProtectionStatusText.Text = message;
        _accessibility.AnnounceStatus(QuickProtectionStatusText, message, assertive);
    }

    /// <summary>
    /// After the view model starts, the runtime state is refreshed so the bound state reflects the
    /// result.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.StartAsync();
        _viewModel.RefreshRuntimeState();
    }

    /// <summary>
    /// Suspends through the protection command service rather than the view model, then refreshes
    /// the view model's runtime state.
    /// </summary>
    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        await _protectionCommands.SuspendAsync();
        _viewModel.RefreshRuntimeState();
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        await _openSettingsAsync();
    }

    private async void HomeNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        ShowProductView(DashboardPanel);
        await _accessibility.FocusAsync(GetHomeFocusTarget());
    }

    private void SidebarToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        SetSidebarExpanded(!_isSidebarExpanded);
    }

    /// <summary>
    /// Changing to the current state does nothing. Otherwise the navigation items and labels are
    /// shown or hidden, the toggle is restyled, and the width is animated unless reduced motion is
    /// enabled.
    /// </summary>
    private void SetSidebarExpanded(bool expanded)
    {
        if (_isSidebarExpanded == expanded)
        {
            return;
        }

        _isSidebarExpanded = expanded;
        // ActualWidth is 0 before the first layout. In that case expanding starts from 72 and
        // collapsing from 230. Reading it before the running animation is cleared lets a toggle
        // mid-animation start from the width currently on screen.
        double fromWidth = SidebarSurface.ActualWidth > 0
            ? SidebarSurface.ActualWidth
            : expanded ? CollapsedSidebarWidth : ExpandedSidebarWidth;
        double toWidth = expanded ? ExpandedSidebarWidth : CollapsedSidebarWidth;

        NavigationDestinations.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        SidebarWindowControls.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        SidebarToggleLabel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        SidebarToggleButton.HorizontalContentAlignment = expanded
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Center;
        SidebarToggleButton.Padding = expanded
            ? new Thickness(12, 10, 12, 10)
            : new Thickness(8, 10, 8, 10);
        // Mirrors the toggle icon horizontally while expanded, so it points the opposite way.
        if (SidebarToggleIcon.RenderTransform is ScaleTransform iconTransform)
        {
            iconTransform.ScaleX = expanded ? -1 : 1;
        }

        string actionLabel = UiStrings.Get(expanded ? "Navigation_HideSidebar" : "Navigation_ShowSidebar");
        SidebarToggleButton.ToolTip = actionLabel;
        AutomationProperties.SetName(SidebarToggleButton, actionLabel);
        AutomationProperties.SetHelpText(SidebarToggleButton, actionLabel);

        // Passing null removes any running width animation so the local Width assigned next can
        // take effect.
        SidebarSurface.BeginAnimation(FrameworkElement.WidthProperty, null);
        SidebarSurface.Width = toWidth;
        if (!_settingsService.Current.ReducedMotionEnabled)
        {
            // FillBehavior.Stop hands control back to the local Width, already set to the target,
            // once the animation ends.
            SidebarSurface.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(
                fromWidth,
                toWidth,
                PrimaryNavigationDuration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
        }

        // Focus is kept on the toggle, because expanding or collapsing shows or hides the other
        // sidebar items. The focus task is not awaited.
        _ = _accessibility.FocusAsync(SidebarToggleButton);
    }

    /// <summary>
    /// When the sidebar is collapsed, home navigation focuses the sidebar toggle instead of the
    /// advanced-mode button.
    /// </summary>
    private FrameworkElement GetHomeFocusTarget()
    {
        return _isSidebarExpanded
            ? AdvancedModeNavigationButton
            : SidebarToggleButton;
    }

    private async void ProtectionLevelNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        await OpenSecurityPageAsync(SecurityPage.ProtectionLevel);
    }

    private async void AccessMethodsNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        await OpenSecurityPageAsync(SecurityPage.AccessMethods);
    }

    private async void TrustedDevicesNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        await OpenSecurityPageAsync(SecurityPage.TrustedDevices);
    }

    private async void RecoveryMediaNavigation_Click(
        object sender,
        RoutedEventArgs eventArgs)
    {
        await OpenSecurityPageAsync(SecurityPage.RecoveryMedia);
    }

    private async void TemporaryAccessNavigation_Click(
        object sender,
        RoutedEventArgs eventArgs)
    {
        await OpenSecurityPageAsync(SecurityPage.TemporaryAccess);
    }

    /// <summary>
    /// Plays the click sound and, when a page-opening callback was supplied, awaits it. Without a
    /// callback, the click only plays the sound.
    /// </summary>
    private async Task OpenSecurityPageAsync(SecurityPage page)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        if (_openSecurityPageAsync is not null)
        {
            await _openSecurityPageAsync(page);
        }
    }

    /// <summary>
    /// Each visit creates a new draft from the current settings, which discards unsaved edits. The
    /// old draft's handler is detached first so it no longer refreshes sound availability.
    /// </summary>
    private async void PersonalizationNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        if (_personalizationViewModel is not null)
        {
            _personalizationViewModel.PropertyChanged -= OnPersonalizationPropertyChanged;
        }

        _personalizationViewModel = new SettingsFormViewModel(_settingsService.Current);
        _personalizationViewModel.PropertyChanged += OnPersonalizationPropertyChanged;
        PersonalizationPanel.DataContext = _personalizationViewModel;
        PersonalizationStatusText.Text = string.Empty;
        RefreshSoundAvailability();
        ShowProductView(PersonalizationPanel);
        await _accessibility.FocusAsync(PersonalizationPresetComboBox);
    }

    private async void ActivityNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        ShowProductView(ActivityPanel);
        await _accessibility.FocusAsync(ActivityPanel);
    }

    /// <summary>
    /// The sound to preview is named by the button's Tag string. Tags that are missing or do not
    /// parse as a SoundEffectId do nothing.
    /// </summary>
    private void PreviewSound_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (sender is UiButton button &&
            button.Tag is string tag &&
            Enum.TryParse(tag, out SoundEffectId soundEffectId))
        {
            _soundEffectService?.PlayIfEnabled(soundEffectId);
        }
    }

    private void OnPersonalizationPropertyChanged(
        object? sender,
        PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName is nameof(SettingsFormViewModel.SoundEnabled)
            or nameof(SettingsFormViewModel.SoundVolumePercent))
        {
            RefreshSoundAvailability();
        }
    }

    /// <summary>
    /// Previews require sound to be usable in the saved settings and enabled in the draft. For
    /// example, saved SoundEnabled with volume 0 disables every preview, and a draft with sound
    /// enabled then shows the save-first notice. Discreet mode disables every preview except
    /// reveal.
    /// </summary>
    private void RefreshSoundAvailability()
    {
        var discreetModeActive = _isSoundSuppressed();
        ApplicationSettings settings = _settingsService.Current;
        bool savedSoundUsable = settings.SoundEnabled && settings.SoundVolumePercent > 0;
        bool draftSoundEnabled = _personalizationViewModel?.SoundEnabled ?? settings.SoundEnabled;
        bool draftSoundUsable = savedSoundUsable && draftSoundEnabled;
        PreviewProtectionButton.IsEnabled = draftSoundUsable && !discreetModeActive;
        PreviewReleaseButton.IsEnabled = draftSoundUsable && !discreetModeActive;
        PreviewUiButton.IsEnabled = draftSoundUsable && !discreetModeActive;
        PreviewRevealButton.IsEnabled = draftSoundUsable;
        SoundDiscreetNoticeText.Visibility = discreetModeActive
            ? Visibility.Visible
            : Visibility.Collapsed;
        SoundSaveFirstNoticeText.Visibility = draftSoundEnabled && !savedSoundUsable
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// TryBuild receives the stored FirstRunCompleted value, so saving personalization does not
    /// change it. A failed build shows the draft's validation message without announcing it.
    /// </summary>
    private async void SavePersonalization_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_personalizationViewModel is null ||
            !_personalizationViewModel.TryBuild(_settingsService.Current.FirstRunCompleted, out ApplicationSettings? settings) ||
            settings is null)
        {
            PersonalizationStatusText.Text = _personalizationViewModel?.ValidationMessage ?? string.Empty;
            return;
        }

        SettingsOperationResult result = await _settingsService.SaveAsync(settings);
        if (!result.IsSuccess)
        {
            PersonalizationStatusText.Text = result.Message;
            _accessibility.AnnounceStatus(PersonalizationStatusText, PersonalizationStatusText.Text);
            return;
        }

        // Ambient resources are pushed only after a successful save, so the visible ambient look
        // matches what was persisted.
        ApplyAmbientResources(settings);
        RefreshSoundAvailability();
        PersonalizationStatusText.Text = UiStrings.Get("Personalization_Saved");
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        _accessibility.AnnounceStatus(PersonalizationStatusText, PersonalizationStatusText.Text);
    }

    /// <summary>
    /// Writes ambient values into the application-wide resource dictionary. Elements that reference
    /// these keys dynamically pick up the new values.
    /// </summary>
    private static void ApplyAmbientResources(ApplicationSettings settings)
    {
        ResourceDictionary resources = Application.Current.Resources;
        resources["CyberAmbientVisualPreset"] = settings.AmbientVisualPreset;
        resources["CyberReducedMotionEnabled"] = settings.ReducedMotionEnabled;
        resources["CyberCustomAmbientEnabled"] = settings.CustomAmbientEnabled;
        resources["CyberAmbientBackgroundVisibilityPercent"] = settings.AmbientBackgroundVisibilityPercent;
        resources["CyberAmbientAnimationDensityPercent"] = settings.AmbientAnimationDensityPercent;
        resources["CyberAmbientGlowIntensityPercent"] = settings.AmbientGlowIntensityPercent;
        resources["CyberAmbientMotionIntensityPercent"] = settings.AmbientMotionIntensityPercent;
    }

    /// <summary>
    /// The current destination's button is disabled and all other navigation buttons are enabled.
    /// Passing a button that is not in this list enables them all.
    /// </summary>
    private void UpdateNavigationSelection(UiButton selected)
    {
        HomeNavigationButton.IsEnabled = selected != HomeNavigationButton;
        ProtectionLevelNavigationButton.IsEnabled = selected != ProtectionLevelNavigationButton;
        AccessMethodsNavigationButton.IsEnabled = selected != AccessMethodsNavigationButton;
        TrustedDevicesNavigationButton.IsEnabled = selected != TrustedDevicesNavigationButton;
        RecoveryMediaNavigationButton.IsEnabled = selected != RecoveryMediaNavigationButton;
        TemporaryAccessNavigationButton.IsEnabled = selected != TemporaryAccessNavigationButton;
        PersonalizationNavigationButton.IsEnabled = selected != PersonalizationNavigationButton;
        ActivityNavigationButton.IsEnabled = selected != ActivityNavigationButton;
        SettingsNavigationButton.IsEnabled = selected != SettingsNavigationButton;
        AdvancedModeNavigationButton.IsEnabled = selected != AdvancedModeNavigationButton;
    }

    /// <summary>
    /// Shows exactly one of the four built-in panels, hides the embedded content host, and resets
    /// scrolling when the panel is a ScrollViewer. The selected panel maps to its navigation
    /// button, with Home as the fallback, including for DashboardPanel.
    /// </summary>
    private void ShowProductView(FrameworkElement selected)
    {
        DashboardPanel.Visibility = selected == DashboardPanel ? Visibility.Visible : Visibility.Collapsed;
        AdvancedPanel.Visibility = selected == AdvancedPanel ? Visibility.Visible : Visibility.Collapsed;
        PersonalizationPanel.Visibility = selected == PersonalizationPanel ? Visibility.Visible : Visibility.Collapsed;
        ActivityPanel.Visibility = selected == ActivityPanel ? Visibility.Visible : Visibility.Collapsed;
        PrimaryContentHost.Visibility = Visibility.Collapsed;
        if (selected is ScrollViewer scrollViewer)
        {
            scrollViewer.ScrollToTop();
            scrollViewer.ScrollToHorizontalOffset(0);
        }
        UiButton selectedButton = selected == PersonalizationPanel
            ? PersonalizationNavigationButton
            : selected == ActivityPanel
                ? ActivityNavigationButton
                : selected == AdvancedPanel
                    ? AdvancedModeNavigationButton
                    : HomeNavigationButton;
        UpdateNavigationSelection(selectedButton);
        AnimatePrimaryContent(selected);
    }

    internal async Task ShowTrustedDevicesContentAsync(
        FrameworkElement content,
        FrameworkElement initialFocus)
    {
        await ShowSecurityContentAsync(content, initialFocus, SecurityPage.TrustedDevices);
    }

    internal async Task ShowSecurityContentAsync(
        FrameworkElement content,
        FrameworkElement initialFocus,
        SecurityPage page)
    {
        ShowEmbeddedProductView(content, GetSecurityNavigationButton(page));
        await _accessibility.FocusAsync(initialFocus);
    }

    /// <summary>
    /// Unknown pages highlight the protection-level button.
    /// </summary>
    private UiButton GetSecurityNavigationButton(SecurityPage page)
    {
        return page switch
        {
            SecurityPage.ProtectionLevel => ProtectionLevelNavigationButton,
            SecurityPage.AccessMethods => AccessMethodsNavigationButton,
            SecurityPage.TrustedDevices => TrustedDevicesNavigationButton,
            SecurityPage.RecoveryMedia => RecoveryMediaNavigationButton,
            SecurityPage.TemporaryAccess => TemporaryAccessNavigationButton,
            _ => ProtectionLevelNavigationButton
        };
    }

    internal async Task ShowSettingsContentAsync(
        FrameworkElement content,
        FrameworkElement initialFocus)
    {
        ShowEmbeddedProductView(content, SettingsNavigationButton);
        await _accessibility.FocusAsync(initialFocus);
    }

    internal async Task ShowHomeContentAsync()
    {
        ShowProductView(DashboardPanel);
        await _accessibility.FocusAsync(GetHomeFocusTarget());
    }

    /// <summary>
    /// Content is reassigned only when it is a different instance, so showing the same page again
    /// keeps the existing element in the host.
    /// </summary>
    private void ShowEmbeddedProductView(FrameworkElement content, UiButton selectedNavigation)
    {
        DashboardPanel.Visibility = Visibility.Collapsed;
        AdvancedPanel.Visibility = Visibility.Collapsed;
        PersonalizationPanel.Visibility = Visibility.Collapsed;
        ActivityPanel.Visibility = Visibility.Collapsed;
        if (!ReferenceEquals(PrimaryContentHost.Content, content))
        {
            PrimaryContentHost.Content = content;
        }

        PrimaryContentHost.Visibility = Visibility.Visible;
        UpdateNavigationSelection(selectedNavigation);
        AnimatePrimaryContent(content);
    }

    /// <summary>
    /// Clears running opacity and slide animations first, so a quick sequence of navigations does
    /// not stack them. With reduced motion, the content is shown fully opaque and untransformed.
    /// </summary>
    private void AnimatePrimaryContent(FrameworkElement content)
    {
        content.BeginAnimation(OpacityProperty, null);
        if (content.RenderTransform is TranslateTransform translateTransform)
        {
            translateTransform.BeginAnimation(TranslateTransform.YProperty, null);
        }

        if (_settingsService.Current.ReducedMotionEnabled)
        {
            content.Opacity = 1;
            content.RenderTransform = Transform.Identity;
            return;
        }

        // Content fades from 0.96 to 1 opacity and slides up 4 pixels over 160 ms.
        var transform = new TranslateTransform(0, 4);
        content.RenderTransform = transform;
        content.Opacity = 0.96;
        var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        content.BeginAnimation(OpacityProperty, new DoubleAnimation(0.96, 1, PrimaryNavigationDuration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        });
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(4, 0, PrimaryNavigationDuration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        });
        // The base values are set to the final state after the animations start. With
        // FillBehavior.Stop, the animations override them while running and reveal these values
        // when they finish.
        content.Opacity = 1;
        transform.Y = 0;
    }

    /// <summary>
    /// A suspended or stopped state activates protection and presents the new snapshot at once with
    /// an announcement. A running state plays the pulse and ambient reaction, then locks.
    /// </summary>
    private async void ProtectNow_Click(object sender, RoutedEventArgs eventArgs)
    {
        ProtectionRuntimeSnapshot snapshot = _protectionCommands.Snapshot;
        if (snapshot.IsSuspended || !snapshot.IsRunning)
        {
            await _protectionCommands.ActivateAsync();
            _viewModel.RefreshRuntimeState();
            ApplyProtectionSnapshot(_protectionCommands.Snapshot, announce: true);
            return;
        }

        BeginPulse(ProtectNowButton, "CyberProtectionPulseStoryboard");
        AmbientBackground.React(AmbientReaction.ProtectionActivated);
        await _protectionCommands.LockNowAsync();
        _viewModel.RefreshRuntimeState();
    }

    /// <summary>
    /// The view model is refreshed directly, but the visual snapshot update goes through the queue
    /// so that it runs on the dispatcher.
    /// </summary>
    private void OnProtectionStatusChanged(
        object? sender,
        ProtectionRuntimeSnapshot snapshot)
    {
        _viewModel.RefreshRuntimeState();
        QueueProtectionSnapshotRefresh();
    }

    private void QueueProtectionSnapshotRefresh()
    {
        // The exchange returns 0 only for the first caller, so a burst of events queues a single
        // dispatcher callback. No callback is queued once dispatcher shutdown has started.
        if (Dispatcher.HasShutdownStarted ||
            Interlocked.Exchange(ref _protectionRefreshQueued, 1) != 0)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before the snapshot is read, so an event arriving while this
            // runs queues another refresh instead of being lost.
            Interlocked.Exchange(ref _protectionRefreshQueued, 0);
            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }

            ProtectionRuntimeSnapshot snapshot = _protectionCommands.Snapshot;
            if (snapshot != _lastPresentedProtectionSnapshot)
            {
                // Announcements are made only once the window is loaded. Earlier refreshes update
                // the visuals silently.
                ApplyProtectionSnapshot(snapshot, announce: IsLoaded);
            }
        }));
    }

    /// <summary>
    /// Maps the snapshot to three states. Running and not suspended means protected; suspended
    /// means paused, even if running; anything else means stopped. Each state gets its own title,
    /// description, badge, brush and action text.
    /// </summary>
    private void ApplyProtectionSnapshot(
        ProtectionRuntimeSnapshot snapshot,
        bool announce)
    {
        _lastPresentedProtectionSnapshot = snapshot;
        bool isProtected = snapshot.IsRunning && !snapshot.IsSuspended;
        bool isPaused = snapshot.IsSuspended;
        string title = UiStrings.Get(isProtected
            ? "Main_ProtectionProtected"
            : isPaused ? "Main_ProtectionPaused" : "Main_ProtectionStopped");
        string description = UiStrings.Get(isProtected
            ? "Main_ProtectionProtectedDescription"
            : isPaused ? "Main_ProtectionPausedDescription" : "Main_ProtectionStoppedDescription");
        string badgeStyle = isProtected
            ? "CyberSuccessBadge"
            : isPaused ? "CyberWarningBadge" : "CyberCriticalBadge";
        string stateBrushKey = isProtected
            ? "CyberSuccessBrush"
            : isPaused ? "CyberWarningBrush" : "CyberCriticalBrush";
        HeroProtectionTitleText.Text = title;
        HeroProtectionDescriptionText.Text = description;
        HeroStatusText.Text = title;
        ProtectionSummaryText.Text = title;
        HeroShieldSignature.Animated = isProtected;
        HeroStatusBadge.SetResourceReference(StyleProperty, badgeStyle);
        HeroStatusDot.SetResourceReference(Shape.FillProperty, stateBrushKey);
        ProtectionStatusCard.SetResourceReference(Border.BorderBrushProperty, stateBrushKey);
        ProtectionStatusAccent.SetResourceReference(Border.BackgroundProperty, stateBrushKey);

        string actionName = isProtected
            ? UiStrings.Get("Main_ProtectNow")
            : UiStrings.Get(isPaused ? "Main_ResumeProtection" : "Main_ActivateProtection");
        ProtectNowButton.Content = actionName;
        // The button is disabled during transitions, and also while protected and already locked.
        // For example, protected and locked gives a disabled button, while paused gives an enabled
        // resume button.
        ProtectNowButton.IsEnabled = !snapshot.IsTransitioning &&
                                     (!isProtected || !snapshot.IsLocked);

        AutomationProperties.SetName(HeroProtectionTitleText, title);
        AutomationProperties.SetName(HeroStatusText, title);
        AutomationProperties.SetName(ProtectionSummaryText, title);
        AutomationProperties.SetName(ProtectNowButton, actionName);
        AutomationProperties.SetHelpText(
            ProtectNowButton,
            isProtected ? UiStrings.Get("Main_ProtectNowHelp") : description);

        // The pulse runs only on a known change from false to true. A change in either direction
        // counts as a status change for announcements, and the first snapshot counts as neither.
        bool becameProtected = _lastProtectionIsProtected == false && isProtected;
        bool changedStatus = _lastProtectionIsProtected.HasValue &&
                             _lastProtectionIsProtected.Value != isProtected;
        _lastProtectionIsProtected = isProtected;
        if (becameProtected)
        {
            BeginPulse(HeroStatusBadge, "CyberSuccessPulseStoryboard");
        }

        if (announce && changedStatus)
        {
            _accessibility.AnnounceStatus(ProtectionSummaryText, title);
        }
    }

    private async void AdvancedMode_Click(object sender, RoutedEventArgs e)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        ShowProductView(AdvancedPanel);
        await _accessibility.FocusAsync(BackToDashboardButton);
    }

    private async void BackToDashboard_Click(object sender, RoutedEventArgs e)
    {
        _soundEffectService?.PlayIfEnabled(SoundEffectId.UiClick);
        ShowProductView(DashboardPanel);
        await _accessibility.FocusAsync(GetHomeFocusTarget());
    }

    /// <summary>
    /// Cancel must be set before the first await. The closing event reads it when this handler
    /// returns at that await.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs eventArgs)
    {
        if (_allowApplicationClose)
        {
            return;
        }

        eventArgs.Cancel = true;

        // Without an initialized tray there is nowhere to hide to, so the close becomes an
        // application exit request.
        if (!_systemTray.IsInitialized)
        {
            await _applicationLifetime.RequestExitAsync();
            return;
        }

        await _windowCoordinator.HideMainAsync();
        await _systemTray.NotifyMainWindowHiddenAsync();
    }

    /// <summary>
    /// Outside validation mode this does nothing. In validation mode it throws an
    /// InvalidOperationException from the click handler.
    /// </summary>
    private void RecoveryProbe_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!_viewModel.IsValidationMode)
        {
            return;
        }

        throw new InvalidOperationException("RecoveryProbe");
    }

    /// <summary>
    /// State-related properties trigger a snapshot refresh even before the window is loaded. The
    /// status-text announcements below run only after loading.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName is nameof(MainViewModel.IsRunning) or
            nameof(MainViewModel.CurrentState) or
            nameof(MainViewModel.WindowTitle))
        {
            QueueProtectionSnapshotRefresh();
            return;
        }

        if (!IsLoaded)
        {
            return;
        }

        switch (eventArgs.PropertyName)
        {
            case nameof(MainViewModel.LastError):
                _accessibility.AnnounceStatus(LastErrorText, _viewModel.LastError, assertive: true);
                break;
            case nameof(MainViewModel.UnlockStatus):
                _accessibility.AnnounceStatus(UnlockStatusText, _viewModel.UnlockStatus);
                break;
            case nameof(MainViewModel.WindowsHelloStatus):
                _accessibility.AnnounceStatus(WindowsHelloStatusText, _viewModel.WindowsHelloStatus);
                break;
        }
    }

    /// <summary>
    /// Storyboards run only when MotionPreferences.ShouldAnimate allows it for both the
    /// reduced-motion setting and the system client-area animation flag. A missing or
    /// non-Storyboard resource is skipped.
    /// </summary>
    private void BeginPulse(FrameworkElement target, string resourceKey)
    {
        if (!MotionPreferences.ShouldAnimate(
                _settingsService.Current.ReducedMotionEnabled,
                SystemParameters.ClientAreaAnimation))
        {
            return;
        }

        if (TryFindResource(resourceKey) is Storyboard storyboard)
        {
            storyboard.Begin(target);
        }
    }

    /// <summary>
    /// Reverses every subscription made in the constructor and the personalization handler, and
    /// stops the debounce timer and detaches its tick so no save runs after closing.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs eventArgs)
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _protectionCommands.StatusChanged -= OnProtectionStatusChanged;
        _settingsService.SettingsChanged -= OnSettingsChanged;
        _ownerExperienceSettingsService.SettingsChanged -= OnOwnerExperienceSettingsChanged;
        _overlaySaveTimer.Stop();
        _overlaySaveTimer.Tick -= HomeOverlaySaveTimer_Tick;
        if (_personalizationViewModel is not null)
        {
            _personalizationViewModel.PropertyChanged -= OnPersonalizationPropertyChanged;
        }

        Closed -= Window_Closed;
    }

    /// <summary>
    /// The quick mode is not stored as a value of its own. It is derived from the presentation mode
    /// and the owner's discreet flag, and saving it writes back to those two settings.
    /// </summary>
    private enum QuickProtectionMode
    {
        Standard,
        HiddenBackground,
        Discreet
    }
}
