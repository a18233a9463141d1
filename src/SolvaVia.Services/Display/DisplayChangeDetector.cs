/*
 * Reports how one display snapshot differs from the one before it, as a flags kind plus lists of
 * added, removed and reconfigured monitor identities. Both snapshots are keyed by identity.
 * Identities found only in one snapshot count as added or removed, and those in both are compared
 * field by field. Every list is sorted by ordinal comparison of the identity value, so the result
 * does not depend on the order in which displays were listed.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Display;

/// <summary>
/// Compares immutable topology snapshots independent of Win32 event order.
/// </summary>
public sealed class DisplayChangeDetector
{
    public DisplayTopologyChange Detect(DisplaySnapshot? previous, DisplaySnapshot current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // With no earlier snapshot, every current display is reported as added, and the kind is
        // DisplayAdded even when the current snapshot holds no displays.
        if (previous is null)
        {
            return new DisplayTopologyChange(
                DisplayTopologyChangeKind.DisplayAdded,
                current.Displays.Select(display => display.Identity).ToArray(),
                [],
                []);
        }

        // ToDictionary throws if a snapshot lists the same identity twice.
        var before = previous.Displays.ToDictionary(display => display.Identity);
        var after = current.Displays.ToDictionary(display => display.Identity);
        // Example: before {A, B} and after {B, C} give added [C] and removed [A], and only B is
        // compared in the loop below.
        var added = after.Keys.Where(identity => !before.ContainsKey(identity))
            .OrderBy(identity => identity.Value, StringComparer.Ordinal)
            .ToArray();
        var removed = before.Keys.Where(identity => !after.ContainsKey(identity))
            .OrderBy(identity => identity.Value, StringComparer.Ordinal)
            .ToArray();
        var reconfigured = new List<MonitorIdentity>();
        // The kind is built as a bit set: each differing aspect ORs in its own flag, so one result
        // can carry several kinds at once.
        var kind = DisplayTopologyChangeKind.None;
        if (added.Length != 0)
        {
            kind |= DisplayTopologyChangeKind.DisplayAdded;
        }

        if (removed.Length != 0)
        {
            kind |= DisplayTopologyChangeKind.DisplayRemoved;
        }

        foreach (var identity in before.Keys
                     .Where(after.ContainsKey)
                     .OrderBy(item => item.Value, StringComparer.Ordinal))
        {
            var previousDisplay = before[identity];
            var currentDisplay = after[identity];
            var changed = false;
            if (previousDisplay.Bounds != currentDisplay.Bounds)
            {
                kind |= DisplayTopologyChangeKind.BoundsChanged;
                changed = true;
            }

            if (previousDisplay.DpiX != currentDisplay.DpiX ||
                previousDisplay.DpiY != currentDisplay.DpiY)
            {
                kind |= DisplayTopologyChangeKind.DpiChanged;
                changed = true;
            }

            if (previousDisplay.IsPrimary != currentDisplay.IsPrimary)
            {
                kind |= DisplayTopologyChangeKind.PrimaryDisplayChanged;
                changed = true;
            }

            if (previousDisplay.Orientation != currentDisplay.Orientation)
            {
                kind |= DisplayTopologyChangeKind.OrientationChanged;
                changed = true;
            }

            // A display enters the reconfigured list once, however many of its fields changed, and
            // the sorted loop keeps that list ordered as well.
            if (changed)
            {
                reconfigured.Add(identity);
            }
        }

        // Checked at topology level too, so a primary switch is reported even when no display
        // present in both snapshots changed its IsPrimary, for example when the old primary was
        // removed and a newly added display is primary.
        if (previous.Topology.PrimaryMonitor != current.Topology.PrimaryMonitor)
        {
            kind |= DisplayTopologyChangeKind.PrimaryDisplayChanged;
        }

        return new DisplayTopologyChange(kind, added, removed, reconfigured);
    }
}
