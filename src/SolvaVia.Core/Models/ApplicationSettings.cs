/*
 * Holds the application's user settings as an immutable, validated object and converts them to and
 * from a persisted SettingsRecord. The constructor is the single gate: it rejects an unsupported
 * version, out-of-range delays and percentages, a disabled password, an invalid shortcut and
 * undefined enum values, and only then fills in a default shortcut and a normalized culture name.
 * FromRecord is the lenient path for stored data: nullable fields fall back to defaults, and
 * out-of-range ambient percentages or undefined enums are replaced before the constructor runs.
 * With copies the current values, overriding only the non-null arguments, and goes through the
 * same constructor checks.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Localization;

namespace SolvaVia.Core.Models;

public sealed record ApplicationSettings
{
    /// <summary>
    /// Overlay opacity must lie in 15..70 inclusive. Unlike the ambient percentages, FromRecord
    /// passes the stored overlay value straight through, so a stored 80 throws on load instead of
    /// falling back to 35.
    /// </summary>
    public const int MinimumOverlayOpacityPercent = 15;
    public const int MaximumOverlayOpacityPercent = 70;
    public const int DefaultOverlayOpacityPercent = 35;
    /// <summary>
    /// Volume is checked inclusively, so 0 is accepted as a valid setting rather than rejected.
    /// </summary>
    public const int MinimumSoundVolumePercent = 0;
    public const int MaximumSoundVolumePercent = 100;
    public const int DefaultSoundVolumePercent = 60;

    /// <summary>
    /// Both delay bounds are inclusive: exactly 30 seconds or exactly 24 hours is accepted, while
    /// 29 seconds throws ArgumentOutOfRangeException.
    /// </summary>
    public static readonly TimeSpan MinimumInactivityDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaximumInactivityDelay = TimeSpan.FromHours(24);
    /// <summary>
    /// Ctrl+Shift+L is used whenever the constructor receives a null shortcut, which includes
    /// CreateDefault and any FromRecord call whose record has no shortcut.
    /// </summary>
    public static readonly KeyboardShortcut DefaultProtectionShortcut = new(Ctrl: true, Alt: false, Shift: true, Key: "L");
    /// <summary>
    /// Each ambient setting has its own range around a default of 100, for example visibility
    /// 70..115 and motion 50..125. The constructor enforces these ranges through
    /// ValidatePercentage, whereas FromRecord replaces a stored value outside them with the
    /// default.
    /// </summary>
    public const int MinimumAmbientBackgroundVisibilityPercent = 70;
    public const int MaximumAmbientBackgroundVisibilityPercent = 115;
    public const int DefaultAmbientBackgroundVisibilityPercent = 100;
    public const int MinimumAmbientAnimationDensityPercent = 50;
    public const int MaximumAmbientAnimationDensityPercent = 150;
    public const int DefaultAmbientAnimationDensityPercent = 100;
    public const int MinimumAmbientGlowIntensityPercent = 60;
    public const int MaximumAmbientGlowIntensityPercent = 140;
    public const int DefaultAmbientGlowIntensityPercent = 100;
    public const int MinimumAmbientMotionIntensityPercent = 50;
    public const int MaximumAmbientMotionIntensityPercent = 125;
    public const int DefaultAmbientMotionIntensityPercent = 100;

    /// <summary>
    /// The checks run in the order written, so when several arguments are invalid, the first
    /// failing check decides which exception is thrown. No property is assigned until every check
    /// has passed.
    /// </summary>
    public ApplicationSettings(
        int version,
        TimeSpan inactivityDelay,
        bool passwordEnabled,
        bool windowsHelloEnabled,
        bool startWithWindows,
        bool checkUpdatesOnStartup,
        bool showNotifications,
        bool firstRunCompleted,
        int overlayOpacityPercent = DefaultOverlayOpacityPercent,
        bool soundEnabled = true,
        int soundVolumePercent = DefaultSoundVolumePercent,
        bool reducedMotionEnabled = false,
        KeyboardShortcut? protectionShortcut = null,
        string? uiCultureName = null,
        AmbientVisualPreset ambientVisualPreset = AmbientVisualPreset.Light,
        bool customAmbientEnabled = false,
        int ambientBackgroundVisibilityPercent = DefaultAmbientBackgroundVisibilityPercent,
        int ambientAnimationDensityPercent = DefaultAmbientAnimationDensityPercent,
        int ambientGlowIntensityPercent = DefaultAmbientGlowIntensityPercent,
        int ambientMotionIntensityPercent = DefaultAmbientMotionIntensityPercent,
        bool classicWindowChromeEnabled = false,
        ProtectionPresentationMode protectionPresentationMode = ProtectionPresentationMode.Visible)
    {
        // Only an exact match with SettingsVersion.Current is accepted, whether the value is older
        // or newer. Because FromRecord forwards record.Version unchanged, a record from any other
        // version fails here with NotSupportedException.
        if (version != SettingsVersion.Current)
        {
            throw new NotSupportedException("La version des paramètres n'est pas prise en charge.");
        }

        if (inactivityDelay < MinimumInactivityDelay || inactivityDelay > MaximumInactivityDelay)
        {
            throw new ArgumentOutOfRangeException(
                nameof(inactivityDelay),
                $"Le délai doit être compris entre {MinimumInactivityDelay} et {MaximumInactivityDelay}.");
        }

        // A false value always throws, so every instance has PasswordEnabled set to true. With
        // copies this.PasswordEnabled and has no parameter for it.
        if (!passwordEnabled)
        {
            throw new ArgumentException("Le mot de passe local doit rester disponible comme méthode de secours.", nameof(passwordEnabled));
        }

        // The relational pattern excludes only values strictly below 15 or above 70, so both
        // bounds themselves are valid.
        if (overlayOpacityPercent is < MinimumOverlayOpacityPercent or > MaximumOverlayOpacityPercent)
        {
            throw new ArgumentOutOfRangeException(
                nameof(overlayOpacityPercent),
                $"L'intensité de l'overlay doit être comprise entre {MinimumOverlayOpacityPercent} et {MaximumOverlayOpacityPercent}.");
        }

        if (soundVolumePercent is < MinimumSoundVolumePercent or > MaximumSoundVolumePercent)
        {
            throw new ArgumentOutOfRangeException(
                nameof(soundVolumePercent),
                $"Le volume doit être compris entre {MinimumSoundVolumePercent} et {MaximumSoundVolumePercent}.");
        }

        // A null shortcut skips validation and is replaced by the default further down. A non-null
        // shortcut that fails validation throws with the error text produced by
        // KeyboardShortcutValidation.
        if (protectionShortcut is not null &&
            !KeyboardShortcutValidation.IsValid(protectionShortcut, out var shortcutError))
        {
            throw new ArgumentException(shortcutError, nameof(protectionShortcut));
        }

        // Enum.IsDefined rejects integer values cast to the enum that match no named member, such
        // as (AmbientVisualPreset)999.
        if (!Enum.IsDefined(ambientVisualPreset))
        {
            throw new ArgumentOutOfRangeException(nameof(ambientVisualPreset));
        }


        // Same named-member check as the preset above, applied to the presentation mode.
        if (!Enum.IsDefined(protectionPresentationMode))
        {
            throw new ArgumentOutOfRangeException(nameof(protectionPresentationMode));
        }


        // The four ambient checks share a helper whose exception carries only the parameter name,
        // unlike the overlay and volume checks, which also include the allowed range in their
        // message.
        ValidatePercentage(
            ambientBackgroundVisibilityPercent,
            MinimumAmbientBackgroundVisibilityPercent,
            MaximumAmbientBackgroundVisibilityPercent,
            nameof(ambientBackgroundVisibilityPercent));
        ValidatePercentage(
            ambientAnimationDensityPercent,
            MinimumAmbientAnimationDensityPercent,
            MaximumAmbientAnimationDensityPercent,
            nameof(ambientAnimationDensityPercent));
        ValidatePercentage(
            ambientGlowIntensityPercent,
            MinimumAmbientGlowIntensityPercent,
            MaximumAmbientGlowIntensityPercent,
            nameof(ambientGlowIntensityPercent));
        ValidatePercentage(
            ambientMotionIntensityPercent,
            MinimumAmbientMotionIntensityPercent,
            MaximumAmbientMotionIntensityPercent,
            nameof(ambientMotionIntensityPercent));

        this.Version = version;
        this.InactivityDelay = inactivityDelay;
        this.PasswordEnabled = passwordEnabled;
        this.WindowsHelloEnabled = windowsHelloEnabled;
        this.StartWithWindows = startWithWindows;
        this.CheckUpdatesOnStartup = checkUpdatesOnStartup;
        this.ShowNotifications = showNotifications;
        this.FirstRunCompleted = firstRunCompleted;
        this.OverlayOpacityPercent = overlayOpacityPercent;
        this.SoundEnabled = soundEnabled;
        this.SoundVolumePercent = soundVolumePercent;
        this.ReducedMotionEnabled = reducedMotionEnabled;
        // ProtectionShortcut is therefore never null, even though the parameter is nullable.
        this.ProtectionShortcut = protectionShortcut ?? DefaultProtectionShortcut;
        // The property holds whatever UiCulturePolicy.NormalizeOrDefault returns for the argument,
        // null included, not the raw argument.
        this.UiCultureName = UiCulturePolicy.NormalizeOrDefault(uiCultureName);
        this.AmbientVisualPreset = ambientVisualPreset;
        this.CustomAmbientEnabled = customAmbientEnabled;
        this.AmbientBackgroundVisibilityPercent = ambientBackgroundVisibilityPercent;
        this.AmbientAnimationDensityPercent = ambientAnimationDensityPercent;
        this.AmbientGlowIntensityPercent = ambientGlowIntensityPercent;
        this.AmbientMotionIntensityPercent = ambientMotionIntensityPercent;
        this.ClassicWindowChromeEnabled = classicWindowChromeEnabled;
        this.ProtectionPresentationMode = protectionPresentationMode;
    }

    public int Version { get; }

    public TimeSpan InactivityDelay { get; }

    public bool PasswordEnabled { get; }

    public bool WindowsHelloEnabled { get; }

    public bool StartWithWindows { get; }

    public bool CheckUpdatesOnStartup { get; }

    public bool ShowNotifications { get; }

    public bool FirstRunCompleted { get; }

    public int OverlayOpacityPercent { get; }

    public bool SoundEnabled { get; }

    public int SoundVolumePercent { get; }

    public bool ReducedMotionEnabled { get; }

    public KeyboardShortcut ProtectionShortcut { get; }

    public string UiCultureName { get; }

    public AmbientVisualPreset AmbientVisualPreset { get; }

    public bool CustomAmbientEnabled { get; }

    public int AmbientBackgroundVisibilityPercent { get; }

    public int AmbientAnimationDensityPercent { get; }

    public int AmbientGlowIntensityPercent { get; }

    public int AmbientMotionIntensityPercent { get; }

    public bool ClassicWindowChromeEnabled { get; }

    public ProtectionPresentationMode ProtectionPresentationMode { get; }

    /// <summary>
    /// Always produces enabled inactivity settings that carry this instance's delay and a fixed 500
    /// millisecond second argument, regardless of any other setting.
    /// </summary>
    public InactivitySettings ToInactivitySettings()
    {
        return new InactivitySettings(this.InactivityDelay, TimeSpan.FromMilliseconds(500), isEnabled: true);
    }

    /// <summary>
    /// The delay is stored as ticks, and FromRecord rebuilds it with TimeSpan.FromTicks, so the
    /// value round-trips exactly. For example, two minutes is written as 1,200,000,000 ticks.
    /// </summary>
    public SettingsRecord ToRecord()
    {
        return new SettingsRecord(
            this.Version,
            this.InactivityDelay.Ticks,
            this.PasswordEnabled,
            this.WindowsHelloEnabled,
            this.StartWithWindows,
            this.CheckUpdatesOnStartup,
            this.ShowNotifications,
            this.FirstRunCompleted,
            this.OverlayOpacityPercent,
            this.SoundEnabled,
            this.SoundVolumePercent,
            this.ReducedMotionEnabled,
            this.ProtectionShortcut,
            this.UiCultureName,
            this.AmbientVisualPreset,
            this.CustomAmbientEnabled,
            this.AmbientBackgroundVisibilityPercent,
            this.AmbientAnimationDensityPercent,
            this.AmbientGlowIntensityPercent,
            this.AmbientMotionIntensityPercent,
            this.ClassicWindowChromeEnabled,
            this.ProtectionPresentationMode);
    }

    /// <summary>
    /// A null argument means "keep the current value", so no property can be cleared through this
    /// method. Version and PasswordEnabled are always copied. Because the copy goes through the
    /// constructor, an invalid override such as overlayOpacityPercent: 90 throws instead of
    /// producing an invalid instance.
    /// </summary>
    public ApplicationSettings With(
        TimeSpan? inactivityDelay = null,
        bool? windowsHelloEnabled = null,
        bool? startWithWindows = null,
        bool? checkUpdatesOnStartup = null,
        bool? showNotifications = null,
        bool? firstRunCompleted = null,
        int? overlayOpacityPercent = null,
        bool? soundEnabled = null,
        int? soundVolumePercent = null,
        bool? reducedMotionEnabled = null,
        KeyboardShortcut? protectionShortcut = null,
        string? uiCultureName = null,
        AmbientVisualPreset? ambientVisualPreset = null,
        bool? customAmbientEnabled = null,
        int? ambientBackgroundVisibilityPercent = null,
        int? ambientAnimationDensityPercent = null,
        int? ambientGlowIntensityPercent = null,
        int? ambientMotionIntensityPercent = null,
        bool? classicWindowChromeEnabled = null,
        ProtectionPresentationMode? protectionPresentationMode = null)
    {
        return new ApplicationSettings(
            this.Version,
            inactivityDelay ?? this.InactivityDelay,
            this.PasswordEnabled,
            windowsHelloEnabled ?? this.WindowsHelloEnabled,
            startWithWindows ?? this.StartWithWindows,
            checkUpdatesOnStartup ?? this.CheckUpdatesOnStartup,
            showNotifications ?? this.ShowNotifications,
            firstRunCompleted ?? this.FirstRunCompleted,
            overlayOpacityPercent ?? this.OverlayOpacityPercent,
            soundEnabled ?? this.SoundEnabled,
            soundVolumePercent ?? this.SoundVolumePercent,
            reducedMotionEnabled ?? this.ReducedMotionEnabled,
            protectionShortcut ?? this.ProtectionShortcut,
            uiCultureName ?? this.UiCultureName,
            ambientVisualPreset ?? this.AmbientVisualPreset,
            customAmbientEnabled ?? this.CustomAmbientEnabled,
            ambientBackgroundVisibilityPercent ?? this.AmbientBackgroundVisibilityPercent,
            ambientAnimationDensityPercent ?? this.AmbientAnimationDensityPercent,
            ambientGlowIntensityPercent ?? this.AmbientGlowIntensityPercent,
            ambientMotionIntensityPercent ?? this.AmbientMotionIntensityPercent,
            classicWindowChromeEnabled ?? this.ClassicWindowChromeEnabled,
            protectionPresentationMode ?? this.ProtectionPresentationMode);
    }

    /// <summary>
    /// The nullable record fields fall back to the constructor's own defaults: sound on, volume 60,
    /// reduced motion, custom ambient and classic chrome off. A stored glow intensity of 200 lies
    /// outside 60..140 and becomes 100, while 90 is kept. The shortcut and culture name are
    /// forwarded unchanged, so a null shortcut gets the default, but an invalid shortcut still
    /// throws.
    /// </summary>
    public static ApplicationSettings FromRecord(SettingsRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        return new ApplicationSettings(
            record.Version,
            TimeSpan.FromTicks(record.InactivityDelayTicks),
            record.PasswordEnabled,
            record.WindowsHelloEnabled,
            record.StartWithWindows,
            record.CheckUpdatesOnStartup,
            record.ShowNotifications,
            record.FirstRunCompleted,
            record.OverlayOpacityPercent,
            record.SoundEnabled ?? true,
            record.SoundVolumePercent ?? DefaultSoundVolumePercent,
            record.ReducedMotionEnabled ?? false,
            record.ProtectionShortcut,
            record.UiCultureName,
            NormalizeAmbientVisualPreset(record.AmbientVisualPreset),
            record.CustomAmbientEnabled ?? false,
            NormalizePercentage(
                record.AmbientBackgroundVisibilityPercent,
                MinimumAmbientBackgroundVisibilityPercent,
                MaximumAmbientBackgroundVisibilityPercent,
                DefaultAmbientBackgroundVisibilityPercent),
            NormalizePercentage(
                record.AmbientAnimationDensityPercent,
                MinimumAmbientAnimationDensityPercent,
                MaximumAmbientAnimationDensityPercent,
                DefaultAmbientAnimationDensityPercent),
            NormalizePercentage(
                record.AmbientGlowIntensityPercent,
                MinimumAmbientGlowIntensityPercent,
                MaximumAmbientGlowIntensityPercent,
                DefaultAmbientGlowIntensityPercent),
            NormalizePercentage(
                record.AmbientMotionIntensityPercent,
                MinimumAmbientMotionIntensityPercent,
                MaximumAmbientMotionIntensityPercent,
                DefaultAmbientMotionIntensityPercent),
            record.ClassicWindowChromeEnabled ?? false,
            NormalizeProtectionPresentationMode(record.ProtectionPresentationMode));
    }


    /// <summary>
    /// Builds the first-run settings: a two-minute delay, start with Windows on, update checks off,
    /// and first run not yet completed. Passing a null shortcut makes the constructor apply
    /// DefaultProtectionShortcut.
    /// </summary>
    public static ApplicationSettings CreateDefault()
    {
        return new ApplicationSettings(
            SettingsVersion.Current,
            TimeSpan.FromMinutes(2),
            passwordEnabled: true,
            windowsHelloEnabled: false,
            startWithWindows: true,
            checkUpdatesOnStartup: false,
            showNotifications: true,
            firstRunCompleted: false,
            overlayOpacityPercent: DefaultOverlayOpacityPercent,
            soundEnabled: true,
            soundVolumePercent: DefaultSoundVolumePercent,
            reducedMotionEnabled: false,
            protectionShortcut: null,
            uiCultureName: UiCulturePolicy.DefaultCultureName,
            ambientVisualPreset: AmbientVisualPreset.Light,
            customAmbientEnabled: false,
            ambientBackgroundVisibilityPercent: DefaultAmbientBackgroundVisibilityPercent,
            ambientAnimationDensityPercent: DefaultAmbientAnimationDensityPercent,
            ambientGlowIntensityPercent: DefaultAmbientGlowIntensityPercent,
            ambientMotionIntensityPercent: DefaultAmbientMotionIntensityPercent,
            classicWindowChromeEnabled: false,
            protectionPresentationMode: ProtectionPresentationMode.Visible);
    }

    /// <summary>
    /// A missing or undefined stored mode becomes Visible, which is the same value the constructor
    /// uses as its default.
    /// </summary>
    private static ProtectionPresentationMode NormalizeProtectionPresentationMode(
        ProtectionPresentationMode? mode)
    {
        return mode.HasValue && Enum.IsDefined(mode.Value)
            ? mode.Value
            : ProtectionPresentationMode.Visible;
    }

    /// <summary>
    /// A missing or undefined stored preset becomes Light, which is the same value the constructor
    /// uses as its default.
    /// </summary>
    private static AmbientVisualPreset NormalizeAmbientVisualPreset(
        AmbientVisualPreset? preset)
    {
        return preset.HasValue && Enum.IsDefined(preset.Value)
            ? preset.Value
            : AmbientVisualPreset.Light;
    }
    /// <summary>
    /// Out-of-range values are replaced, not clamped. For example, a stored visibility of 116
    /// becomes the fallback of 100, not the maximum of 115. A missing value also yields the
    /// fallback.
    /// </summary>
    private static int NormalizePercentage(
        int? value,
        int minimum,
        int maximum,
        int fallback)
    {
        return value.HasValue && value.Value >= minimum && value.Value <= maximum
            ? value.Value
            : fallback;
    }

    /// <summary>
    /// Bounds are inclusive; only the constructor uses this check, for the four ambient
    /// percentages.
    /// </summary>
    private static void ValidatePercentage(
        int value,
        int minimum,
        int maximum,
        string parameterName)
    {
        if (value < minimum || value > maximum)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
