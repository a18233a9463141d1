namespace SolvaVia.UI.Motion;

/// <summary>
/// Fait suivre des etincelles a la trace du curseur. Chaque etincelle apparait
/// dans une couronne autour du pointeur, puis s'estompe.
/// </summary>
public static class CursorSparkle
{
    /// <summary>
    /// La lueur suit plus vite que le halo.
    /// </summary>
    public const int GlowGlideMilliseconds = 380;
    public const int HaloGlideMilliseconds = 720;
    public const int SettleMilliseconds = 900;

    public const int PoolSize = 14;

    public const int SampleIntervalMilliseconds = 55;
    public const double MinimumStepPixels = 6;
    public const int MinimumSpawnIntervalMilliseconds = 141;
    public const int MaximumSpawnIntervalMilliseconds = 319;

    public const double RingInnerRadiusPixels = 14;
    public const double RingOuterRadiusPixels = 46;

    public const int MinimumLifetimeMilliseconds = 620;
    public const int MaximumLifetimeMilliseconds = 1150;

    public const double MinimumPeakOpacity = 0.50;
    public const double MaximumPeakOpacity = 0.78;
    public const double MinimumScale = 0.55;
    public const double MaximumScale = 1.25;

    public const double GlowPeakOpacity = 0.18;
    public const double HaloPeakOpacity = 0.09;

    /// <summary>
    /// Une etincelle sur douze prend l'accent magenta.
    /// </summary>
    public const int MagentaAccentPeriod = 12;

    /// <summary>
    /// Repousse la requete suivante tant que deux echantillons sont trop proches
    /// dans le temps ou trop proches dans l'espace.
    /// </summary>
    public static bool ShouldResample(
        long nowTicks,
        long lastSampleTicks,
        double x,
        double y,
        double lastX,
        double lastY)
    {
        // A negative last tick means nothing has been sampled yet.
        if (lastSampleTicks < 0)
        {
            return true;
        }
        if (nowTicks - lastSampleTicks < SampleIntervalMilliseconds)
        {
            return false;
        }
        // Compares squared distances, so no square root is needed. The threshold is a 6 px circle.
        var deltaX = x - lastX;
        var deltaY = y - lastY;
        return (deltaX * deltaX) + (deltaY * deltaY)
            >= MinimumStepPixels * MinimumStepPixels;
    }

    /// <summary>
    /// L'etincelle ne nait pas a chaque echantillon retenu ; la premiere reste
    /// immediate.
    /// </summary>
    public static bool ShouldSpawn(
        long nowTicks,
        long lastSpawnTicks,
        int spawnIntervalMilliseconds)
    {
        // A negative last spawn makes the first sparkle immediate.
        if (lastSpawnTicks < 0)
        {
            return true;
        }
        return nowTicks - lastSpawnTicks >= spawnIntervalMilliseconds;
    }

    /// <summary>
    /// Convertit un tirage dans [0 ; 1] en intervalle entre deux etincelles,
    /// entre 141 ms et 319 ms.
    /// </summary>
    public static int NextSpawnIntervalMilliseconds(double unit)
    {
        // The unit is clamped and the result truncated. For example, 0.5 gives 230 ms and any unit
        // above 1 gives 319 ms.
        return (int)Lerp(
            MinimumSpawnIntervalMilliseconds,
            MaximumSpawnIntervalMilliseconds,
            unit);
    }

    /// <summary>
    /// Place l'etincelle dans la couronne a partir d'un angle et d'un rayon tires
    /// dans [0 ; 1].
    /// </summary>
    public static (double X, double Y) RingOffset(double angleUnit, double radiusUnit)
    {
        // The angle is clamped, so out-of-range draws never wrap past a full turn.
        var angle = Math.Clamp(angleUnit, 0.0, 1.0) * 2.0 * Math.PI;
        // For example, a radius unit of 0.5 places the sparkle 30 px from the pointer.
        var radius = Lerp(
            RingInnerRadiusPixels,
            RingOuterRadiusPixels,
            radiusUnit);
        return (Math.Cos(angle) * radius, Math.Sin(angle) * radius);
    }

    public static double PeakOpacity(double unit)
    {
        return Lerp(MinimumPeakOpacity, MaximumPeakOpacity, unit);
    }

    public static int LifetimeMilliseconds(double unit)
    {
        // The result is truncated. For example, 0.5 gives 885 ms.
        return (int)Lerp(MinimumLifetimeMilliseconds, MaximumLifetimeMilliseconds, unit);
    }

    public static double Scale(double unit)
    {
        return Lerp(MinimumScale, MaximumScale, unit);
    }

    public static bool IsMagentaAccent(int spawnIndex)
    {
        // Indices 11, 23, 35 and so on take the accent. Negative indices never do.
        return spawnIndex >= 0 && spawnIndex % MagentaAccentPeriod == MagentaAccentPeriod - 1;
    }

    public static int PoolSlot(int spawnIndex)
    {
        // Slots wrap every 14 spawns, so spawn 14 reuses slot 0. Negative indices fall back to
        // slot 0.
        return spawnIndex < 0 ? 0 : spawnIndex % PoolSize;
    }

    private static double Lerp(double from, double to, double unit)
    {
        return from + ((to - from) * Math.Clamp(unit, 0.0, 1.0));
    }
}
