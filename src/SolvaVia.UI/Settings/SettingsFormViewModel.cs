using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Settings;

/// <summary>
/// Represents the inactivity delay options exposed by the settings UI.
/// </summary>
/// <param name="Label">Text displayed to the user.</param>
/// <param name="Duration">Delay value, or <c>null</c> for a custom value.</param>
public sealed record InactivityDelayOption(string Label, TimeSpan? Duration)
{
    /// <summary>Gets a value indicating whether the option expects a custom value.</summary>
    public bool IsCustom { get => Duration is null; }

    /// <inheritdoc />
    public override string ToString() => Label;

    /// <summary>Creates the default options presented to the user.</summary>
    public static IReadOnlyList<InactivityDelayOption> CreateDefaults() =>
        new[]
        {
            new InactivityDelayOption(UiStrings.Get("Delay_30Seconds"), TimeSpan.FromSeconds(30)),
            new InactivityDelayOption(UiStrings.Get("Delay_1Minute"), TimeSpan.FromMinutes(1)),
            new InactivityDelayOption(UiStrings.Get("Delay_2Minutes"), TimeSpan.FromMinutes(2)),
            new InactivityDelayOption(UiStrings.Get("Delay_5Minutes"), TimeSpan.FromMinutes(5)),
            new InactivityDelayOption(UiStrings.Get("Delay_10Minutes"), TimeSpan.FromMinutes(10)),
            new InactivityDelayOption(UiStrings.Get("Delay_15Minutes"), TimeSpan.FromMinutes(15)),
            new InactivityDelayOption(UiStrings.Get("Delay_30Minutes"), TimeSpan.FromMinutes(30)),
            new InactivityDelayOption(UiStrings.Get("Delay_Custom"), null),
        };
}

/// <summary>
/// View model backing the editable settings dialog.
/// </summary>
public class SettingsFormViewModel : INotifyPropertyChanged
{
    private InactivityDelayOption _selectedDelay;
    /// <summary>
    /// Always overwritten in the constructor; the initial value only matters if that assignment is
    /// removed.
    /// </summary>
    private string _customMinutes = "2";
    private bool _windowsHelloEnabled;
    private bool _windowsHelloAvailable;
    private bool _startWithWindows;
    private bool _checkUpdatesOnStartup;
    private bool _showNotifications;
    private int _overlayOpacityPercent;
    private bool _soundEnabled;
    private int _soundVolumePercent;
    private bool _reducedMotionEnabled;
    private bool _classicWindowChromeEnabled;
    private bool _confidentialProtectionEnabled;
    /// <summary>
    /// Also replaced by the source shortcut in the constructor.
    /// </summary>
    private KeyboardShortcut _protectionShortcut = ApplicationSettings.DefaultProtectionShortcut;
    private AmbientPresetOption _selectedAmbientPreset;
    private bool _customAmbientEnabled;
    private int _ambientBackgroundVisibilityPercent;
    private int _ambientAnimationDensityPercent;
    private int _ambientGlowIntensityPercent;
    private int _ambientMotionIntensityPercent;
    /// <summary>
    /// Kept so IsUiLanguageChangePending can compare against the culture the dialog opened with.
    /// That comparison ignores case.
    /// </summary>
    private readonly string _initialUiCultureName;
    private UiLanguageOption _selectedUiLanguage;
    private bool _isCapturingProtectionShortcut;
    /// <summary>
    /// Null whenever no valid capture is waiting. It is a plain field, so every change must be
    /// followed by a manual CanConfirmCapturedShortcut notification.
    /// </summary>
    private KeyboardShortcut _pendingCapturedShortcut;
    private string _shortcutCaptureStatusText = string.Empty;
    private string _windowsHelloStatus = UiStrings.Get("Settings_HelloNotChecked");
    private string _validationMessage = string.Empty;

    /// <summary>
    /// Initializes the settings dialog from a copy of the current configuration.
    /// </summary>
    /// <param name="source">Current settings used as the starting point.</param>
    public SettingsFormViewModel(ApplicationSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);

        DelayOptions = InactivityDelayOption.CreateDefaults();
        // Any supported culture other than "fr-CA" gets the English Canada label. A third culture
        // would need its own resource key here.
        UiLanguageOptions = UiCulturePolicy.SupportedCultureNames
            .Select(name => new UiLanguageOption(name, UiStrings.Get(name == "fr-CA" ? "Language_FrenchCanada" : "Language_EnglishCanada")))
            .ToArray();
        AmbientPresetOptions = new[]
        {
            CreateAmbientPresetOption(AmbientVisualPreset.Disabled, "Disabled"),
            CreateAmbientPresetOption(AmbientVisualPreset.Light, "Light"),
            CreateAmbientPresetOption(AmbientVisualPreset.Moderate, "Moderate"),
            CreateAmbientPresetOption(AmbientVisualPreset.High, "High"),
            CreateAmbientPresetOption(AmbientVisualPreset.Ultra, "Ultra"),
        };
        _initialUiCultureName = source.UiCultureName;
        // First throws InvalidOperationException unless source.UiCultureName exactly matches a
        // supported culture name. This match is case-sensitive.
        _selectedUiLanguage = UiLanguageOptions.First(option => option.CultureName == source.UiCultureName);
        // Throws the same way if the persisted preset is not one of the five options built above.
        _selectedAmbientPreset = AmbientPresetOptions.First(option => option.Value == source.AmbientVisualPreset);
        // A delay that matches no predefined duration selects the last entry. This relies on
        // Custom staying last in CreateDefaults.
        _selectedDelay = DelayOptions.FirstOrDefault(option => option.Duration == source.InactivityDelay)
            ?? DelayOptions[^1];
        // Filled even when a predefined delay matched, so switching to Custom starts from the
        // current value. For example, 90 seconds gives "1.5" ("1,5" in fr-CA). A delay of 20
        // seconds gives 0.3333… minutes, which shows as "0.33".
        _customMinutes = source.InactivityDelay.TotalMinutes.ToString("0.##", CultureInfo.CurrentCulture);
        // Windows Hello always starts off. Only SetWindowsHelloAvailability can turn it on.
        _windowsHelloEnabled = false;
        // Backing fields are assigned directly, so the setters' clamping and notifications do not
        // run. Out-of-range persisted percentages reach TryBuild unchanged unless the user edits
        // them.
        _startWithWindows = source.StartWithWindows;
        _checkUpdatesOnStartup = source.CheckUpdatesOnStartup;
        _showNotifications = source.ShowNotifications;
        _overlayOpacityPercent = source.OverlayOpacityPercent;
        _soundEnabled = source.SoundEnabled;
        _soundVolumePercent = source.SoundVolumePercent;
        _reducedMotionEnabled = source.ReducedMotionEnabled;
        _classicWindowChromeEnabled = source.ClassicWindowChromeEnabled;
        // Only Confidential maps to true. Any other stored mode is saved back as Visible.
        _confidentialProtectionEnabled = source.ProtectionPresentationMode == ProtectionPresentationMode.Confidential;
        _protectionShortcut = source.ProtectionShortcut;
        _customAmbientEnabled = source.CustomAmbientEnabled;
        _ambientBackgroundVisibilityPercent = source.AmbientBackgroundVisibilityPercent;
        _ambientAnimationDensityPercent = source.AmbientAnimationDensityPercent;
        _ambientGlowIntensityPercent = source.AmbientGlowIntensityPercent;
        _ambientMotionIntensityPercent = source.AmbientMotionIntensityPercent;
    }

    /// <summary>Minimum accessibility intensity.</summary>
    public int MinimumOverlayOpacityPercent { get => 15; }

    /// <summary>Maximum accessibility intensity.</summary>
    public int MaximumOverlayOpacityPercent { get => 70; }

    /// <summary>User accessibility intensity from 15 to 70.</summary>
    public int OverlayOpacityPercent
    {
        get => _overlayOpacityPercent;
        set
        {
            // Clamps before comparing. For example, 90 becomes 70, and if 70 is already stored,
            // nothing is raised.
            var percent = Math.Clamp(value, MinimumOverlayOpacityPercent, MaximumOverlayOpacityPercent);
            if (SetField(ref _overlayOpacityPercent, percent))
            {
                // Derived properties are notified only when the stored value really changed.
                OnPropertyChanged(nameof(OverlayOpacityFraction));
                OnPropertyChanged(nameof(OverlayIntensityAutomationText));
            }
        }
    }

    /// <summary>Gets or sets whether protection uses the confidential presentation mode.</summary>
    public bool ConfidentialProtectionEnabled
    {
        get => _confidentialProtectionEnabled;
        set
        {
            if (SetField(ref _confidentialProtectionEnabled, value))
            {
                // The slider's enabled state and the mode label both depend on this flag.
                OnPropertyChanged(nameof(IsOverlayIntensityEnabled));
                OnPropertyChanged(nameof(ProtectionPresentationModeLabel));
            }
        }
    }

    /// <summary>Confidential mode does not use a visible overlay, so the intensity slider is disabled.</summary>
    public bool IsOverlayIntensityEnabled => !ConfidentialProtectionEnabled;

    /// <summary>Localized state for assistive technologies and tooltips.</summary>
    public string ProtectionPresentationModeLabel => UiStrings.Get(
        ConfidentialProtectionEnabled ? "Settings_ConfidentialProtection" : "Settings_VisibleProtection");

    /// <summary>Normalized visual intensity.</summary>
    public double OverlayOpacityFraction => OverlayOpacityPercent / 100d;

    /// <summary>Localized equivalent for assistive technologies and tooltips.</summary>
    public string OverlayIntensityAutomationText =>
        UiStrings.Format("Settings_CurrentIntensityFormat", OverlayOpacityPercent);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Options presented in the inactivity delay list.</summary>
    public IReadOnlyList<InactivityDelayOption> DelayOptions { get; }

    /// <summary>Languages the user can explicitly select.</summary>
    public IReadOnlyList<UiLanguageOption> UiLanguageOptions { get; }

    /// <summary>Predefined ambient scene options.</summary>
    public IReadOnlyList<AmbientPresetOption> AmbientPresetOptions { get; }

    /// <summary>Selected ambient preset.</summary>
    public AmbientPresetOption SelectedAmbientPreset
    {
        get => _selectedAmbientPreset;
        set
        {
            // Null is rejected so TryBuild can read Value without a check.
            ArgumentNullException.ThrowIfNull(value);
            SetField(ref _selectedAmbientPreset, value);
        }
    }

    /// <summary>Gets or sets whether individual ambient controls override the selected preset.</summary>
    public bool CustomAmbientEnabled
    {
        get => _customAmbientEnabled;
        set => SetField(ref _customAmbientEnabled, value);
    }

    /// <summary>Minimum persisted background visibility.</summary>
    public int MinimumAmbientBackgroundVisibilityPercent { get => 70; }

    /// <summary>Maximum persisted background visibility.</summary>
    public int MaximumAmbientBackgroundVisibilityPercent { get => 115; }

    /// <summary>Minimum persisted animation density.</summary>
    public int MinimumAmbientAnimationDensityPercent { get => 50; }

    /// <summary>Maximum persisted animation density.</summary>
    public int MaximumAmbientAnimationDensityPercent { get => 150; }

    /// <summary>Minimum persisted glow intensity.</summary>
    public int MinimumAmbientGlowIntensityPercent { get => 60; }

    /// <summary>Maximum persisted glow intensity.</summary>
    public int MaximumAmbientGlowIntensityPercent { get => 140; }

    /// <summary>Minimum persisted motion intensity.</summary>
    public int MinimumAmbientMotionIntensityPercent { get => 50; }

    /// <summary>Maximum persisted motion intensity.</summary>
    public int MaximumAmbientMotionIntensityPercent { get => 125; }

    /// <summary>User-selected background visibility percentage.</summary>
    public int AmbientBackgroundVisibilityPercent
    {
        get => _ambientBackgroundVisibilityPercent;
        // These literal bounds duplicate the Minimum/Maximum properties above and must be kept in
        // step with them. For example, 200 is stored as 115 and 10 as 70.
        set => SetField(ref _ambientBackgroundVisibilityPercent, Math.Clamp(value,
            70,
            115));
    }

    /// <summary>User-selected animation density percentage.</summary>
    public int AmbientAnimationDensityPercent
    {
        get => _ambientAnimationDensityPercent;
        // Same rule, with bounds 50–150.
        set => SetField(ref _ambientAnimationDensityPercent, Math.Clamp(value,
            50,
            150));
    }

    /// <summary>User-selected glow intensity percentage.</summary>
    public int AmbientGlowIntensityPercent
    {
        get => _ambientGlowIntensityPercent;
        // Same rule, with bounds 60–140.
        set => SetField(ref _ambientGlowIntensityPercent, Math.Clamp(value,
            60,
            140));
    }

    /// <summary>User-selected motion intensity percentage.</summary>
    public int AmbientMotionIntensityPercent
    {
        get => _ambientMotionIntensityPercent;
        // Same rule, with bounds 50–125.
        set => SetField(ref _ambientMotionIntensityPercent, Math.Clamp(value,
            50,
            125));
    }

    /// <summary>Stores the language explicitly chosen by the user.</summary>
    public UiLanguageOption SelectedUiLanguage
    {
        get => _selectedUiLanguage;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (SetField(ref _selectedUiLanguage, value))
            {
                // The pending flag is derived, so it has to be raised by hand after each real
                // change.
                OnPropertyChanged(nameof(IsUiLanguageChangePending));
            }
        }
    }

    /// <summary>Gets whether the selected language differs from the one the dialog opened with.</summary>
    public bool IsUiLanguageChangePending =>
        !string.Equals(SelectedUiLanguage.CultureName, _initialUiCultureName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Protection always requires a password.</summary>
    public bool PasswordEnabled { get => true; }

    /// <summary>Currently selected inactivity delay.</summary>
    public InactivityDelayOption SelectedDelay
    {
        get => _selectedDelay;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Revalidates on every switch, so the custom-minutes error clears when a predefined
            // delay is chosen and reappears when Custom is chosen.
            if (SetField(ref _selectedDelay, value))
            {
                OnPropertyChanged(nameof(IsCustomDelay));
                ValidateDelay();
            }
        }
    }

    /// <summary>Gets a value indicating whether a custom value is selected.</summary>
    public bool IsCustomDelay => SelectedDelay.IsCustom;

    /// <summary>Custom value entered in minutes.</summary>
    public string CustomMinutes
    {
        get => _customMinutes;
        set
        {
            if (SetField(ref _customMinutes, value))
            {
                // Validation runs on every edit, not only at save.
                ValidateDelay();
            }
        }
    }

    /// <summary>Gets or sets whether Windows Hello is enabled.</summary>
    public bool WindowsHelloEnabled
    {
        get => _windowsHelloEnabled;
        set
        {
            // Enabling is dropped silently while Hello is unavailable. Disabling is always
            // accepted.
            if (!_windowsHelloAvailable && value)
            {
                return;
            }

            SetField(ref _windowsHelloEnabled, value);
        }
    }

    /// <summary>Gets a value indicating whether Windows Hello is available on the device.</summary>
    public bool WindowsHelloAvailable
    {
        get => _windowsHelloAvailable;
        private set
        {
            // Losing availability forces Hello off. Gaining availability does not turn it on.
            if (SetField(ref _windowsHelloAvailable, value) && !value)
            {
                WindowsHelloEnabled = false;
            }
        }
    }

    /// <summary>Localized Windows Hello status message.</summary>
    public string WindowsHelloStatus
    {
        get => _windowsHelloStatus;
        private set => SetField(ref _windowsHelloStatus, value);
    }

    /// <summary>Gets or sets whether the application starts with Windows.</summary>
    public bool StartWithWindows
    {
        get => _startWithWindows;
        set => SetField(ref _startWithWindows, value);
    }

    /// <summary>Gets or sets whether updates are checked when the application starts.</summary>
    public bool CheckUpdatesOnStartup
    {
        get => _checkUpdatesOnStartup;
        set => SetField(ref _checkUpdatesOnStartup, value);
    }

    /// <summary>Gets or sets whether notifications are enabled.</summary>
    public bool ShowNotifications
    {
        get => _showNotifications;
        set => SetField(ref _showNotifications, value);
    }

    /// <summary>Validation message shown in the dialog.</summary>
    public string ValidationMessage
    {
        get => _validationMessage;
        set => SetField(ref _validationMessage, value);
    }

    /// <summary>Gets or sets whether sound is enabled.</summary>
    public bool SoundEnabled
    {
        get => _soundEnabled;
        set => SetField(ref _soundEnabled, value);
    }

    public int MinimumSoundVolumePercent { get => 0; }
    public int MaximumSoundVolumePercent { get => 100; }

    /// <summary>Sound volume percentage.</summary>
    public int SoundVolumePercent
    {
        get => _soundVolumePercent;
        set
        {
            // For example, -5 is stored as 0 and 130 as 100.
            var percent = Math.Clamp(value, MinimumSoundVolumePercent, MaximumSoundVolumePercent);
            if (SetField(ref _soundVolumePercent, percent))
            {
                OnPropertyChanged(nameof(SoundVolumeAutomationText));
            }
        }
    }

    /// <summary>Localized sound volume equivalent for automation.</summary>
    public string SoundVolumeAutomationText =>
        UiStrings.Format("Settings_CurrentVolumeFormat", SoundVolumePercent);

    /// <summary>Gets or sets whether the accessibility setting reduces visual motion.</summary>
    public bool ReducedMotionEnabled
    {
        get => _reducedMotionEnabled;
        set => SetField(ref _reducedMotionEnabled, value);
    }

    /// <summary>Gets or sets whether classic window chrome is used.</summary>
    public bool ClassicWindowChromeEnabled
    {
        get => _classicWindowChromeEnabled;
        set => SetField(ref _classicWindowChromeEnabled, value);
    }

    /// <summary>Global shortcut used to trigger protection mode.</summary>
    public KeyboardShortcut ProtectionShortcut
    {
        get => _protectionShortcut;
        private set
        {
            if (SetField(ref _protectionShortcut, value))
            {
                // Both texts are derived from the shortcut, so they are raised alongside it.
                OnPropertyChanged(nameof(ProtectionShortcutLabel));
                OnPropertyChanged(nameof(ProtectionShortcutAutomationText));
            }
        }
    }

    /// <summary>Human-readable keyboard shortcut.</summary>
    public string ProtectionShortcutLabel => ProtectionShortcut.ToString();

    /// <summary>Localized shortcut equivalent for assistive technologies.</summary>
    public string ProtectionShortcutAutomationText =>
        UiStrings.Format("Settings_CurrentShortcutFormat", ProtectionShortcutLabel);

    /// <summary>Gets whether the dialog is awaiting a new keyboard shortcut.</summary>
    public bool IsCapturingProtectionShortcut
    {
        get => _isCapturingProtectionShortcut;
        private set
        {
            if (SetField(ref _isCapturingProtectionShortcut, value))
            {
                OnPropertyChanged(nameof(IsNotCapturingProtectionShortcut));
            }
        }
    }

    public bool IsNotCapturingProtectionShortcut => !IsCapturingProtectionShortcut;

    /// <summary>Message shown while capturing or after rejecting a shortcut.</summary>
    public string ShortcutCaptureStatusText
    {
        get => _shortcutCaptureStatusText;
        private set => SetField(ref _shortcutCaptureStatusText, value);
    }

    /// <summary>
    /// Depends on a plain field, so callers must raise its change themselves.
    /// </summary>
    public bool CanConfirmCapturedShortcut => _pendingCapturedShortcut is not null;

    /// <summary>Starts recording a new shortcut without applying it immediately.</summary>
    public void BeginCaptureProtectionShortcut()
    {
        // Clears any earlier capture so a stale shortcut cannot be confirmed in the new session.
        _pendingCapturedShortcut = null;
        ShortcutCaptureStatusText = UiStrings.Get("Settings_PressShortcut");
        IsCapturingProtectionShortcut = true;
        // Raised even if the value did not change, because the field has no setter that would
        // notify.
        OnPropertyChanged(nameof(CanConfirmCapturedShortcut));
    }

    /// <summary>Cancels keyboard shortcut capture and leaves the original value unchanged.</summary>
    public void CancelCaptureProtectionShortcut()
    {
        // ProtectionShortcut is left untouched. Only a confirmed capture can replace it.
        _pendingCapturedShortcut = null;
        IsCapturingProtectionShortcut = false;
    }

    /// <summary>Validates and previews a captured keyboard shortcut.</summary>
    public void HandleCapturedKey(bool ctrl, bool alt, bool shift, string key)
    {
        var candidate = new KeyboardShortcut(ctrl, alt, shift, key);
        if (!KeyboardShortcutValidation.IsValid(candidate, out var error))
        {
            // A rejected key also discards any earlier valid capture, so Confirm applies only the
            // most recent key.
            _pendingCapturedShortcut = null;
            // Falls back to a generic message when the validator gives no text.
            ShortcutCaptureStatusText = error ?? UiStrings.Get("Settings_InvalidCombination");
            OnPropertyChanged(nameof(CanConfirmCapturedShortcut));
            return;
        }

        _pendingCapturedShortcut = candidate;
        ShortcutCaptureStatusText = candidate.ToString();
        OnPropertyChanged(nameof(CanConfirmCapturedShortcut));
    }

    /// <summary>Applies a valid pending shortcut.</summary>
    public void ConfirmCapturedProtectionShortcut()
    {
        // Does nothing when nothing valid is pending.
        var candidate = _pendingCapturedShortcut;
        if (candidate is null)
        {
            return;
        }

        // The private setter makes capture-and-confirm the only way to change the shortcut after
        // construction.
        ProtectionShortcut = candidate;
        _pendingCapturedShortcut = null;
        IsCapturingProtectionShortcut = false;
    }

    /// <summary>Updates the dialog with the actual Windows Hello support status.</summary>
    public void SetWindowsHelloAvailability(bool isAvailable, bool isEnabled, string message)
    {
        // Availability is set first so the WindowsHelloEnabled setter below accepts true. Enabled
        // ends up true only if both flags are true.
        WindowsHelloAvailable = isAvailable;
        WindowsHelloStatus = message;
        WindowsHelloEnabled = isAvailable && isEnabled;
    }

    /// <summary>
    /// Attempts to create an immutable <see cref="ApplicationSettings"/>.
    /// </summary>
    /// <param name="firstRunCompleted">First-run state preserved during edit.</param>
    /// <param name="settings">Generated settings on success.</param>
    public bool TryBuild(bool firstRunCompleted, out ApplicationSettings? settings)
    {
        // Stays null on every failure path.
        settings = null;
        // A delay failure has already written ValidationMessage, so it is returned as is.
        if (!TryGetDelay(out var delay))
        {
            return false;
        }

        try
        {
            // The constructor's own validation throws ArgumentException, which is caught below and
            // shown to the user. PasswordEnabled is always true here.
            settings = new ApplicationSettings(
                3,
                inactivityDelay: delay,
                windowsHelloEnabled: WindowsHelloEnabled,
                passwordEnabled: PasswordEnabled,
                startWithWindows: StartWithWindows,
                checkUpdatesOnStartup: CheckUpdatesOnStartup,
                showNotifications: ShowNotifications,
                firstRunCompleted: firstRunCompleted,
                overlayOpacityPercent: OverlayOpacityPercent,
                soundEnabled: SoundEnabled,
                soundVolumePercent: SoundVolumePercent,
                reducedMotionEnabled: ReducedMotionEnabled,
                protectionShortcut: ProtectionShortcut,
                uiCultureName: SelectedUiLanguage.CultureName,
                ambientVisualPreset: SelectedAmbientPreset.Value,
                customAmbientEnabled: CustomAmbientEnabled,
                ambientBackgroundVisibilityPercent: AmbientBackgroundVisibilityPercent,
                ambientAnimationDensityPercent: AmbientAnimationDensityPercent,
                ambientGlowIntensityPercent: AmbientGlowIntensityPercent,
                ambientMotionIntensityPercent: AmbientMotionIntensityPercent,
                classicWindowChromeEnabled: ClassicWindowChromeEnabled,
                protectionPresentationMode: ConfidentialProtectionEnabled ? ProtectionPresentationMode.Confidential : ProtectionPresentationMode.Visible);
            ValidationMessage = string.Empty;
            return true;
        }
        catch (ArgumentException exception)
        {
            // Catching ArgumentException also covers ArgumentNullException and
            // ArgumentOutOfRangeException. Other exceptions propagate to the caller.
            ValidationMessage = exception.Message;
            return false;
        }
    }

    /// <summary>Tries to resolve the selected or custom delay.</summary>
    protected bool TryGetDelay(out TimeSpan delay)
    {
        // Predefined durations skip the range check below.
        if (SelectedDelay.Duration is { } predefinedDelay)
        {
            delay = predefinedDelay;
            ValidationMessage = string.Empty;
            return true;
        }

        // AllowDecimalPoint alone rejects signs, thousands separators and surrounding spaces. The
        // decimal separator follows the current culture, so fr-CA expects "1,5". The NaN and
        // infinity checks reject non-finite results.
        if (!double.TryParse(CustomMinutes, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out var minutes)
            || double.IsNaN(minutes)
            || double.IsInfinity(minutes))
        {
            delay = default;
            ValidationMessage = UiStrings.Get("Settings_InvalidMinutes");
            return false;
        }

        // Both bounds are inclusive and come from ApplicationSettings.
        if (minutes < ApplicationSettings.MinimumInactivityDelay.TotalMinutes
            || minutes > ApplicationSettings.MaximumInactivityDelay.TotalMinutes)
        {
            delay = default;
            ValidationMessage = UiStrings.Get("Settings_MinutesOutOfRange");
            return false;
        }

        // For example, 1.5 minutes becomes 90 seconds.
        delay = TimeSpan.FromMinutes(minutes);
        ValidationMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Resource keys follow a fixed pattern. For example, "Light" reads Settings_AmbientPresetLight
    /// and Settings_AmbientPresetLightDescription, so renamed resources must keep this pattern.
    /// </summary>
    private static AmbientPresetOption CreateAmbientPresetOption(AmbientVisualPreset value, string resourceSuffix) =>
        new(
            value,
            UiStrings.Get("Settings_AmbientPreset" + resourceSuffix),
            UiStrings.Get("Settings_AmbientPreset" + resourceSuffix + "Description"));

    /// <summary>Notifies observers that a property value has changed.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Updates a field and notifies observers only when the value changes.</summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses T's default equality. An equal value leaves the field unchanged and raises nothing,
        // and the caller receives false.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// TryGetDelay updates ValidationMessage through its setter. The extra notification below
    /// re-raises it even when the text is unchanged, so listeners announce it again.
    /// </summary>
    private void ValidateDelay()
    {
        TryGetDelay(out _);
        OnPropertyChanged(nameof(ValidationMessage));
    }
}

/// <summary>
/// Represents an interface language the user can select.
/// </summary>
/// <param name="CultureName">Culture name persisted in the settings.</param>
/// <param name="DisplayName">Text displayed to the user.</param>
public sealed record UiLanguageOption(string CultureName, string DisplayName)
{
    /// <inheritdoc />
    public override string ToString() => DisplayName;
}
