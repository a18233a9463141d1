using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Event handler with cancellation semantics for detector/coordinator wiring.
/// </summary>
public delegate Task DisplaySnapshotChangedHandler(object sender, DisplaySnapshotChangedEventArgs eventArgs, CancellationToken cancellationToken);

/// <summary>
/// Cross-platform monitor lifecycle contract used by overlay placement and
/// coordination.  It deliberately depends on no WinUI, hook, service, lock, or
/// Windows API type.
/// </summary>
public interface IDisplayManager : IAsyncDisposable
{
    /// <summary>
    /// Read synchronously; InitializeAsync and RefreshAsync replace the snapshot.
    /// </summary>
    DisplaySnapshot CurrentSnapshot { get; }
    /// <summary>
    /// Handlers return a Task and take a CancellationToken, unlike EventHandler, so the raiser can
    /// await them and cancel them.
    /// </summary>
    event DisplaySnapshotChangedHandler SnapshotChanged;

    /// <summary>
    /// Loads an initial snapshot and starts retained provider subscriptions for
    /// detectors that are healthy and enabled.
    /// </summary>
    Task<DisplaySnapshot> InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes the snapshot from the same provider used by the manager, using
    /// the supplied reason for diagnostics and event category evaluation.
    /// </summary>
    Task<DisplayTopologyChange> RefreshAsync(
        DisplayChangeReason reason,
        CancellationToken cancellationToken = default);
}
