/*
 * Freezes a versioned, timestamped set of monitors. The constructor requires a positive version,
 * at least one display and distinct monitor identities, then builds the topology from its private
 * copy.
 */
using SolvaVia.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaVia.Core.Models;

/// <summary>Instantané immuable d'une topologie d'écrans.</summary>
public sealed class DisplaySnapshot
{
    private readonly DisplayDescriptor[] _displays;

    public DisplaySnapshot(
        long version,
        DateTimeOffset capturedAt,
        IEnumerable<DisplayDescriptor> displays)
    {
        if (version <= 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        ArgumentNullException.ThrowIfNull(displays);

        // Enumerates the input once into a private array, so later changes to the caller's
        // collection do not alter the snapshot.
        _displays = displays.ToArray();
        if (_displays.Length == 0)
        {
            throw new ArgumentException("Un instantané requiert au moins un écran.", nameof(displays));
        }

        if (_displays
            .GroupBy(display => display.Identity)
            .Any(group => group.Count() > 1))
        {
            throw new ArgumentException("Les identités de moniteurs doivent être uniques.", nameof(displays));
        }

        Version = version;
        CapturedAt = capturedAt;
        Topology = ScreenTopology.Create(_displays);
    }

    public long Version { get; }
    public DateTimeOffset CapturedAt { get; }
    public IReadOnlyList<DisplayDescriptor> Displays => _displays;
    public ScreenTopology Topology { get; }
    /// <summary>
    /// Single throws unless exactly one display is primary; this rule is checked on each access,
    /// not by the constructor.
    /// </summary>
    public DisplayDescriptor PrimaryDisplay => _displays.Single(display => display.IsPrimary);
}
