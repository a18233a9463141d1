namespace SolvaVia.UI.Motion;

/// <summary>
/// Decale legerement les couches d'arriere-plan en fonction de la position du curseur.
/// </summary>
public static class AmbientParallax
{
    public const double MaximumOffsetPixels = 16;
    public const int MinimumSampleIntervalMilliseconds = 90;
    public const double MinimumNormalizedStep = 0.015;
    public const int GlideMilliseconds = 720;
    public const int SettleMilliseconds = 1100;

    public const double FlareDepth = 1.00;
    public const double SceneDepth = 0.62;
    public const double HaloDepth = 0.34;

    /// <summary>
    /// Convertit une position dans l'etendue centree sur -1..1.
    /// </summary>
    public static double Normalize(double position, double extent)
    {
        // A zero or negative extent yields the centre, which also avoids dividing by zero.
        if (extent <= 0)
        {
            return 0;
        }
        // Example: position 300 in extent 400 gives 0.75 * 2 - 1 = 0.5.
        return Math.Clamp((position / extent) * 2.0 - 1.0, -1.0, 1.0);
    }

    /// <summary>
    /// Produit un decalage borne pour une couche donnee.
    /// </summary>
    public static double Offset(double normalized, double depth, double motionScale)
    {
        var clampedPosition = Math.Clamp(normalized, -1.0, 1.0);
        // Scale may exceed 1 up to 1.5. Full flare depth at 1.5 gives 24 px, which the outer clamp
        // cuts to 16.
        var clampedScale = Math.Clamp(motionScale, 0.0, 1.5);
        return Math.Clamp(
            clampedPosition * depth * clampedScale * MaximumOffsetPixels,
            -MaximumOffsetPixels,
            MaximumOffsetPixels);
    }

    /// <summary>
    /// Coalesce les echantillons de souris pour ne pas reconstruire la geometrie
    /// de la grille, des motes et des spirales a chaque message d'entree.
    /// </summary>
    public static bool ShouldResample(
        long nowTicks,
        long lastSampleTicks,
        double normalizedX,
        double normalizedY,
        double lastNormalizedX,
        double lastNormalizedY)
    {
        // A negative last tick means no sample yet, so the first one always passes.
        if (lastSampleTicks < 0)
        {
            return true;
        }
        // Both ticks must be in milliseconds for this interval to mean 90 ms.
        if (nowTicks - lastSampleTicks < MinimumSampleIntervalMilliseconds)
        {
            return false;
        }
        var deltaX = Math.Abs(normalizedX - lastNormalizedX);
        var deltaY = Math.Abs(normalizedY - lastNormalizedY);
        // Movement on either axis alone is enough, e.g. 0.015 is 0.75% of the extent.
        return deltaX >= MinimumNormalizedStep || deltaY >= MinimumNormalizedStep;
    }
}
