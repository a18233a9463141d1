/*
 * Hands event handlers a new snapshot together with its change description, reason and
 * overlay-refresh flag. The snapshot and change must be non-null; the reason and flag are stored
 * as given.
 */
using SolvaVia.Core.Enums;
using System;

namespace SolvaVia.Core.Models;

/// <summary>Notification de nouvelle topologie d'écrans.</summary>
public sealed class DisplaySnapshotChangedEventArgs : EventArgs
{
    public DisplaySnapshotChangedEventArgs(
        DisplaySnapshot snapshot,
        DisplayTopologyChange change,
        DisplayChangeReason reason,
        bool requiresOverlayRefresh)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        Change = change ?? throw new ArgumentNullException(nameof(change));
        Reason = reason;
        RequiresOverlayRefresh = requiresOverlayRefresh;
    }

    public DisplaySnapshot Snapshot { get; }
    public DisplayTopologyChange Change { get; }
    public DisplayChangeReason Reason { get; }
    public bool RequiresOverlayRefresh { get; }
}
