using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>Choix de présentation figés à la création d'une session overlay.</summary>
public sealed record OverlayPresentationSnapshot(
    ProtectionPresentationMode Mode,
    int OverlayOpacityPercent,
    bool ReducedMotionEnabled)
{
    /// <summary>
    /// Visible mode at the default opacity, with reduced motion off.
    /// </summary>
    public static OverlayPresentationSnapshot VisibleDefault { get; } =
        new(ProtectionPresentationMode.Visible, ApplicationSettings.DefaultOverlayOpacityPercent, false);

    /// <summary>
    /// Only Confidential mode counts as opaque, whatever the opacity percent says.
    /// </summary>
    public bool IsOpaque => Mode == ProtectionPresentationMode.Confidential;
}
