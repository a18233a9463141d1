/*
 * Builds an immutable snapshot of a multi-display layout from observed display descriptors. Create
 * is the only way to get an instance: it rejects empty input or input without exactly one primary
 * display, then takes the rectangle enclosing every display and flags any negative origin.
 */
namespace SolvaVia.Core.Models;

/// <summary>
/// Instantané de la disposition des écrans : bornes unifiées et présence d'origines négatives.
/// </summary>
public sealed record ScreenTopology
{
    /// <summary>
    /// Private, so every instance passes the checks in Create.
    /// </summary>
    private ScreenTopology(int displayCount, DisplayBounds virtualBounds, MonitorIdentity primaryMonitor, bool hasNegativeCoordinates)
    {
        DisplayCount = displayCount;
        VirtualBounds = virtualBounds;
        PrimaryMonitor = primaryMonitor;
        HasNegativeCoordinates = hasNegativeCoordinates;
    }

    /// <summary>Nombre d'écrans observés.</summary>
    public int DisplayCount { get; }
    /// <summary>Rectangle englobant tous les écrans.</summary>
    public DisplayBounds VirtualBounds { get; }
    /// <summary>Moniteur principal courant.</summary>
    public MonitorIdentity PrimaryMonitor { get; }
    /// <summary>Indique une disposition à origine négative.</summary>
    public bool HasNegativeCoordinates { get; }

    /// <summary>Construit une topologie à partir d'écrans observés.</summary>
    public static ScreenTopology Create(IReadOnlyList<DisplayDescriptor> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);
        if (displays.Count == 0)
        {
            throw new ArgumentException("Une topologie requiert au moins un écran.", nameof(displays));
        }

        DisplayDescriptor[] primary = displays.Where(display => display.IsPrimary).ToArray();
        // Rejects both the case with no primary display and the case with several.
        if (primary.Length != 1)
        {
            throw new ArgumentException("Une topologie doit contenir exactement un écran principal.", nameof(displays));
        }

        int minimumX = displays.Min(display => display.Bounds.X);
        int minimumY = displays.Min(display => display.Bounds.Y);
        int maximumRight = displays.Max(display => display.Bounds.Right);
        int maximumBottom = displays.Max(display => display.Bounds.Bottom);
        // Example: displays starting at X -1920 and 0, with a greatest Right of 2560, give X -1920
        // and width 4480. checked makes an overflowing difference throw OverflowException instead
        // of wrapping.
        DisplayBounds virtualBounds = checked(new DisplayBounds(minimumX, minimumY, maximumRight - minimumX, maximumBottom - minimumY));
        // The -1920 above sets the negative-coordinates flag.
        return new ScreenTopology(displays.Count, virtualBounds, primary[0].Identity, minimumX < 0 || minimumY < 0);
    }
}
