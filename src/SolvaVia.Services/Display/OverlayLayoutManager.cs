/*
 * Checks a display list and turns it into one overlay layout per display. The layouts are sorted
 * with the primary first, then by X, Y and monitor value. Unlike the manager's normalization, this
 * rejects input that does not have exactly one primary instead of choosing one.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Display;

public sealed class OverlayLayoutManager : IOverlayLayoutManager
{
    public IReadOnlyList<OverlayLayout> CreateLayouts(
        IReadOnlyList<DisplayDescriptor> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);
        if (displays.Count == 0)
        {
            throw new ArgumentException(
                "Une disposition requiert au moins un ecran.",
                nameof(displays));
        }

        var primaryCount = 0;
        var layouts = new OverlayLayout[displays.Count];
        for (var index = 0; index < displays.Count; index++)
        {
            var display = displays[index];
            if (display.IsPrimary)
            {
                primaryCount++;
            }

            // Each display's Identity is compared with every earlier one, so a repeat throws on
            // its second occurrence.
            for (var other = 0; other < index; other++)
            {
                if (displays[other].Identity == display.Identity)
                {
                    throw new ArgumentException(
                        "Une disposition ne peut pas contenir deux fois le "
                        + "meme ecran.",
                        nameof(displays));
                }
            }

            layouts[index] = new OverlayLayout(
                display,
                display.IsPrimary);
        }

        // Zero primaries and two or more both throw, after all duplicates have been checked.
        if (primaryCount != 1)
        {
            throw new ArgumentException(
                "Une disposition doit contenir exactement un ecran principal.",
                nameof(displays));
        }

        Array.Sort(layouts, CompareLayouts);
        return layouts;
    }

    private static int CompareLayouts(OverlayLayout left, OverlayLayout right)
    {
        // The comparison is reversed here, right against left, so a true IsPrimary sorts before
        // false. The remaining keys sort ascending.
        var primary = right.Display.IsPrimary.CompareTo(left.Display.IsPrimary);
        if (primary != 0)
        {
            return primary;
        }

        var x = left.Display.Bounds.X.CompareTo(right.Display.Bounds.X);
        if (x != 0)
        {
            return x;
        }

        var y = left.Display.Bounds.Y.CompareTo(right.Display.Bounds.Y);
        return y == 0
            ? StringComparer.Ordinal.Compare(
                left.Monitor.Value,
                right.Monitor.Value)
            : y;
    }
}
