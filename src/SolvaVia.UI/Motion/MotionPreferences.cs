namespace SolvaVia.UI.Motion;

/// <summary>
/// Centralise le respect de l'accessibilite pour les mouvements ambiants.
/// </summary>
public static class MotionPreferences
{
    public static bool ShouldAnimate(
        bool reducedMotionEnabled,
        bool systemAnimationsEnabled)
    {
        // Reduced motion overrides the system setting, and both must allow animation.
        return reducedMotionEnabled is false && systemAnimationsEnabled;
    }
}
