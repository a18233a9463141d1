using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Presentation;

/// <summary>
/// Captures presentation choices once at session creation, isolating security policy
/// from later settings edits, mode switches, or motion preference changes.
/// </summary>
public sealed class SettingsOverlayPresentationOptionsProvider(ISettingsService settings)
    : IOverlayPresentationOptionsProvider
{
    private readonly ISettingsService _settings =
        settings ?? throw new ArgumentNullException(nameof(settings));

    public OverlayPresentationSnapshot Capture()
    {
        // Current is read once so all three values come from one settings object, even if it is
        // replaced during capture.
        var application = _settings.Current;
        return new OverlayPresentationSnapshot(
            application.ProtectionPresentationMode,
            application.OverlayOpacityPercent,
            application.ReducedMotionEnabled);
    }
}
