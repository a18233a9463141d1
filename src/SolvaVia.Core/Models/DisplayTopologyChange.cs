/*
 * Immutable record of a display layout change, holding a kind plus the monitor identities that
 * were added, removed and updated.
 */
using System;
using System.Collections.Generic;
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record DisplayTopologyChange
{
    public DisplayTopologyChange(
        DisplayTopologyChangeKind kind,
        IReadOnlyList<MonitorIdentity> added,
        IReadOnlyList<MonitorIdentity> removed,
        IReadOnlyList<MonitorIdentity> updated)
    {
        Kind = kind;
        // Null lists throw, so consumers can enumerate all three without checks; empty lists are
        // accepted.
        Added = added ?? throw new ArgumentNullException(nameof(added));
        Removed = removed ?? throw new ArgumentNullException(nameof(removed));
        Updated = updated ?? throw new ArgumentNullException(nameof(updated));
    }

    public DisplayTopologyChangeKind Kind { get; }

    public IReadOnlyList<MonitorIdentity> Added { get; }

    public IReadOnlyList<MonitorIdentity> Removed { get; }

    public IReadOnlyList<MonitorIdentity> Updated { get; }

    /// <summary>
    /// Reads only Kind, so this is true even when all three lists are empty, unless Kind is None.
    /// </summary>
    public bool HasChanges => Kind != DisplayTopologyChangeKind.None;
}
