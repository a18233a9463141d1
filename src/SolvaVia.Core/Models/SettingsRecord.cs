/*
 * Immutable snapshot of application settings: eight values are required, and the rest take
 * defaults so a caller may omit them; nullable ones keep an unset value apart from false or zero.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Record equality compares every positional value, and with-expressions copy it with chosen values
/// changed.
/// </summary>
public sealed record SettingsRecord(
    int Version,
    long InactivityDelayTicks,
    bool PasswordEnabled,
    bool WindowsHelloEnabled,
    bool StartWithWindows,
    bool CheckUpdatesOnStartup,
    bool ShowNotifications,
    bool FirstRunCompleted,
    int OverlayOpacityPercent = 0,
    bool? SoundEnabled = null,
    int? SoundVolumePercent = null,
    bool? ReducedMotionEnabled = null,
    KeyboardShortcut? ProtectionShortcut = null,
    string? UiCultureName = null,
    AmbientVisualPreset? AmbientVisualPreset = null,
    bool? CustomAmbientEnabled = null,
    int? AmbientBackgroundVisibilityPercent = null,
    int? AmbientAnimationDensityPercent = null,
    int? AmbientGlowIntensityPercent = null,
    int? AmbientMotionIntensityPercent = null,
    bool? ClassicWindowChromeEnabled = null,
    ProtectionPresentationMode? ProtectionPresentationMode = null);
