/*
 * Immutable record of user settings for locking, overlay look, startup and shortcut, plus a
 * factory for the values used when none are saved.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record AppSettings(
    TimeSpan InactivityTimeout,
    int OverlayOpacityPercent,
    BlurIntensity Blur,
    bool AutoLockEnabled,
    bool LaunchWithWindows,
    KeyboardShortcut LockShortcut,
    bool PlayLockSound)
{
    /// <summary>
    /// Defaults: lock after two idle minutes, 35 percent overlay, light blur, with auto-lock,
    /// startup launch and lock sound all on.
    /// </summary>
    public static AppSettings CreateDefault() => new(
        InactivityTimeout: TimeSpan.FromMinutes(2),
        OverlayOpacityPercent: 35,
        Blur: BlurIntensity.Light,
        AutoLockEnabled: true,
        LaunchWithWindows: true,
        LockShortcut: new KeyboardShortcut(true, true, false, "L"),
        PlayLockSound: true);
}
