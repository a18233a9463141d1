/*
 * Supplies page background profiles and reaction kinds, plus a non-interactive border whose glow
 * child pulses briefly in a colour chosen by the reaction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SolvaVia.UI.Motion;

namespace SolvaVia.UI.DesignSystem;

public enum AmbientBackgroundProfile
{
    Dashboard,
    Settings,
    TrustedDevices,
    Authentication,
    Discreet
}

public enum AmbientReaction
{
    ProtectionActivated,
    AuthenticationSucceeded,
    AuthenticationFailed,
    TrustedDeviceDetected
}

public sealed class AmbientCyberBackground : Border
{
    private static readonly Duration ReactionDuration = new(TimeSpan.FromMilliseconds(900));
    private readonly Border _glow = new() { Opacity = 0 };

    public AmbientCyberBackground()
    {
        // Keeps the background out of hit testing and tab order so clicks and keyboard focus reach
        // the content above it.
        IsHitTestVisible = false;
        Focusable = false;
        Child = _glow;
    }

    public void React(AmbientReaction reaction)
    {
        // Skips the pulse when MotionPreferences rejects animation, given the app's reduced-motion
        // resource and the system animation setting.
        if (!MotionPreferences.ShouldAnimate(
                TryFindResource("CyberReducedMotionEnabled") is true,
                SystemParameters.ClientAreaAnimation))
        {
            return;
        }

        // A resource reference lets the brush follow theme changes; ProtectionActivated falls to
        // the cyan default.
        _glow.SetResourceReference(BackgroundProperty, reaction switch
        {
            AmbientReaction.AuthenticationSucceeded => "CyberSuccessBrush",
            AmbientReaction.AuthenticationFailed => "CyberCriticalBrush",
            AmbientReaction.TrustedDeviceDetected => "SparkleVioletBrush",
            _ => "SparkleCyanBrush"
        });
        // Over 900 ms the opacity rises to 0.25 at 270 ms and returns to 0; SnapshotAndReplace
        // starts a new pulse from the current opacity.
        var pulse = new DoubleAnimationUsingKeyFrames { Duration = ReactionDuration };
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromPercent(0.3)));
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        _glow.BeginAnimation(OpacityProperty, pulse, HandoffBehavior.SnapshotAndReplace);
    }
}
