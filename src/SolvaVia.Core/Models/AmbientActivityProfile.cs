/*
 * Maps an ambient preset, plus optional user percentages, to the numbers that drive the background
 * animation. Create picks a fixed base profile per preset and applies the shared veil value. With
 * custom tuning on, each percentage is clamped to its ApplicationSettings bounds, turned into a
 * scale, and applied, and each result is clamped again.
 */
using SolvaVia.Core.Enums;
using System;

namespace SolvaVia.Core.Models;

public sealed record AmbientActivityProfile(
    double LayerIntensity,
    double MotionDurationScale,
    double RouteVariety,
    double ParticlePresence,
    double LaserPresence,
    double PulseCycleSeconds,
    double VeilMultiplier);

public static class AmbientVisualPolicy
{
    /// <summary>
    /// Every enabled preset starts with this veil value, and custom background visibility scales
    /// around it.
    /// </summary>
    public const double DarkVeilRefinementMultiplier = 0.88;

    public static AmbientActivityProfile Create(
        AmbientVisualPreset preset,
        bool customEnabled = false,
        int backgroundVisibilityPercent = 100,
        int animationDensityPercent = 100,
        int glowIntensityPercent = 100,
        int motionIntensityPercent = 100)
    {
        // Disabled returns at once with zero presence and a duration scale of 1, ignoring all
        // custom percentages.
        if (preset == AmbientVisualPreset.Disabled)
        {
            return new AmbientActivityProfile(0, 1, 0, 0, 0, 0, 0);
        }

        // Any preset not listed falls to the calmest base, with no laser and an 18-second pulse.
        var profile = preset switch
        {
            AmbientVisualPreset.Moderate => new AmbientActivityProfile(1.04, 0.86, 0.46, 0.50, 0.14, 13, 1),
            AmbientVisualPreset.High => new AmbientActivityProfile(1.08, 0.70, 0.75, 0.78, 0.32, 9, 1),
            AmbientVisualPreset.Ultra => new AmbientActivityProfile(1.12, 0.56, 1.00, 1.00, 0.55, 6.5, 1),
            _ => new AmbientActivityProfile(1.00, 1.00, 0.18, 0.25, 0.00, 18, 1)
        };
        profile = profile with { VeilMultiplier = DarkVeilRefinementMultiplier };
        if (!customEnabled)
        {
            return profile;
        }

        // Density and motion divide the duration, so higher percentages mean faster motion: High
        // at 50% density and 100% motion gives 0.70 / 0.5 = 1.40.
        var animationScale = Math.Clamp(animationDensityPercent, ApplicationSettings.MinimumAmbientAnimationDensityPercent, ApplicationSettings.MaximumAmbientAnimationDensityPercent) / 100.0;
        var motionScale = Math.Clamp(motionIntensityPercent, ApplicationSettings.MinimumAmbientMotionIntensityPercent, ApplicationSettings.MaximumAmbientMotionIntensityPercent) / 100.0;
        var glowScale = Math.Clamp(glowIntensityPercent, ApplicationSettings.MinimumAmbientGlowIntensityPercent, ApplicationSettings.MaximumAmbientGlowIntensityPercent) / 100.0;
        var backgroundScale = Math.Clamp(backgroundVisibilityPercent, ApplicationSettings.MinimumAmbientBackgroundVisibilityPercent, ApplicationSettings.MaximumAmbientBackgroundVisibilityPercent) / 100.0;
        // The pulse also divides by density, so 50% turns 9 seconds into 18. Lower background
        // visibility raises the veil: 50% gives 0.88 × 1.5 = 1.32, clamped to 1.16.
        return profile with
        {
            LayerIntensity = Math.Clamp(profile.LayerIntensity * glowScale, 0.60, 1.55),
            MotionDurationScale = Math.Clamp(profile.MotionDurationScale / (animationScale * motionScale), 0.34, 1.80),
            RouteVariety = Math.Clamp(profile.RouteVariety * animationScale, 0, 1),
            ParticlePresence = Math.Clamp(profile.ParticlePresence * animationScale, 0, 1),
            LaserPresence = Math.Clamp(profile.LaserPresence * animationScale, 0, 0.68),
            PulseCycleSeconds = Math.Clamp(profile.PulseCycleSeconds / animationScale, 4.8, 28),
            VeilMultiplier = Math.Clamp(DarkVeilRefinementMultiplier * (2 - backgroundScale), 0.70, 1.16)
        };
    }
}
