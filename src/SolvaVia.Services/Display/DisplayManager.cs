/*
 * Keeps the current display topology snapshot, rebuilding it from the topology provider on each
 * refresh and comparing it with the previous one through the change detector. RefreshAsync
 * validates and orders the reported displays, stores the resulting snapshot, logs the outcome and,
 * when needed, awaits each SnapshotChanged handler in turn. InitializeAsync returns the existing
 * snapshot or performs the first refresh. Refreshes and disposal are serialized by one semaphore,
 * while CurrentSnapshot is read lock-free with volatile semantics. A new snapshot replaces the old
 * one only when the detector reports changes, so versions advance by one per real change.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Display;

public sealed class DisplayManager : IDisplayManager, IAsyncDisposable
{
    private readonly IDisplayTopologyProvider _topologyProvider;
    private readonly DisplayChangeDetector _changeDetector;
    private readonly IApplicationEventLogger? _logger;
    private readonly IClock _clock;
    /// <summary>
    /// Written only while _refreshGate is held and published with Volatile.Write. It is null before
    /// the first refresh and after disposal.
    /// </summary>
    private DisplaySnapshot? _currentSnapshot;
    private bool _isDisposed;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public DisplayManager(
        IDisplayTopologyProvider topologyProvider,
        DisplayChangeDetector changeDetector,
        IClock clock,
        IApplicationEventLogger? logger = null)
    {
        _topologyProvider = topologyProvider ?? throw new ArgumentNullException(nameof(topologyProvider));
        _changeDetector = changeDetector ?? throw new ArgumentNullException(nameof(changeDetector));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger;
    }

    /// <summary>
    /// Lock-free read. Callers may see null before initialization or after DisposeAsync.
    /// </summary>
    public DisplaySnapshot? CurrentSnapshot => Volatile.Read(ref _currentSnapshot);

    public event DisplaySnapshotChangedHandler? SnapshotChanged;

    public async Task<DisplaySnapshot> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Two concurrent first calls can both see null. The gate then serializes their refreshes,
        // and the later one compares against the earlier snapshot.
        var existing = CurrentSnapshot;
        if (existing is not null)
        {
            return existing;
        }

        await RefreshAsync(DisplayChangeReason.Initialization, cancellationToken).ConfigureAwait(false);
        // Throws if DisposeAsync cleared the snapshot between the refresh and this read.
        return CurrentSnapshot
            ?? throw new InvalidOperationException(
                "L'initialisation de la topologie n'a produit aucun instantané.");
    }

    public async Task<DisplayTopologyChange> RefreshAsync(
        DisplayChangeReason reason,
        CancellationToken cancellationToken = default)
    {
        // If the wait is cancelled, WaitAsync throws before the try block, so Release is correctly
        // not called.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            var previousSnapshot = _currentSnapshot;
            // Validation failures throw here, before anything is stored, so the current snapshot
            // stays unchanged.
            var descriptors = NormalizeDisplays(_topologyProvider.GetDisplays());
            // The first snapshot gets version 1, and later ones get the previous version + 1. The
            // checked addition throws OverflowException rather than wrapping.
            var newSnapshot = new DisplaySnapshot(
                previousSnapshot is null ? 1L : checked(previousSnapshot.Version + 1L),
                _clock.UtcNow,
                descriptors);
            var change = _changeDetector.Detect(previousSnapshot, newSnapshot);
            // With no changes, the previous snapshot is kept with its version and timestamp. For
            // example, if the previous snapshot is version 4 and nothing changed, CurrentSnapshot
            // stays version 4 and the version 5 built above is discarded.
            var current = change.HasChanges || previousSnapshot is null
                ? newSnapshot
                : previousSnapshot;
            // DisplaySettingsChanged and PowerResume ask subscribers to rebuild overlays even when
            // the topology compares equal.
            var requiresOverlayRefresh = change.HasChanges || reason is
                DisplayChangeReason.DisplaySettingsChanged or
                DisplayChangeReason.PowerResume;

            // Stored before logging and notifying, so handlers and readers of CurrentSnapshot
            // already see the snapshot being reported.
            Volatile.Write(ref _currentSnapshot, current);
            await LogSnapshotAsync(
                previousSnapshot is null
                    ? "DisplayTopologyInitialized"
                    : change.HasChanges
                        ? "DisplayTopologyChanged"
                        : "DisplayTopologyUnchanged",
                reason,
                current,
                change,
                cancellationToken).ConfigureAwait(false);

            // Kind is a flag set, so the DPI and primary warnings can both be written for one
            // refresh.
            if ((change.Kind & DisplayTopologyChangeKind.DpiChanged) != 0)
            {
                await SafeLogAsync(
                    ApplicationEventLevel.Warning,
                    "DisplayDpiChanged",
                    $"Displays={change.Updated.Count}",
                    cancellationToken).ConfigureAwait(false);
            }

            if ((change.Kind & DisplayTopologyChangeKind.PrimaryDisplayChanged) != 0)
            {
                await SafeLogAsync(
                    ApplicationEventLevel.Warning,
                    "PrimaryDisplayChanged",
                    "AuthenticationHostReassigned",
                    cancellationToken).ConfigureAwait(false);
            }

            if (requiresOverlayRefresh)
            {
                // The event is raised only when this flag is true, so the arguments always carry
                // true. Handlers run while the gate is still held, so other refreshes and disposal
                // wait until every handler finishes.
                await PublishChangedAsync(
                    new DisplaySnapshotChangedEventArgs(
                        current,
                        change,
                        reason,
                        requiresOverlayRefresh),
                    cancellationToken).ConfigureAwait(false);
            }

            // The change is returned even when the previous snapshot was kept.
            return change;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The wait is not cancellable and runs after any in-flight refresh. A second call finds
        // _isDisposed set and returns.
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Dropping the subscribers ensures no handler is invoked after disposal.
            SnapshotChanged = null;
            Volatile.Write(ref _currentSnapshot, null);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Throws on an empty list, a null entry or a repeated Identity. Otherwise it forces exactly
    /// one primary: the first display after sorting by reported primary first, then X, Y and
    /// identity. For example, if no display is reported as primary, the one at X=-1920 wins over
    /// the one at X=0. The list is sorted again because WithPrimary may change flags that the first
    /// sort used.
    /// </summary>
    private static DisplayDescriptor[] NormalizeDisplays(
        IReadOnlyList<DisplayDescriptor> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);
        if (displays.Count == 0)
        {
            throw new InvalidOperationException(
                "Windows n'a retourné aucun écran actif.");
        }

        if (displays.Any(static display => display is null))
        {
            throw new InvalidOperationException(
                "La topologie contient un descripteur nul.");
        }

        if (displays
            .GroupBy(static display => display.Identity)
            .Any(static group => group.Count() > 1))
        {
            throw new InvalidOperationException(
                "Windows a retourné deux fois le même moniteur.");
        }

        var ordinal = displays
            .OrderByDescending(static display => display.IsPrimary)
            .ThenBy(static display => display.Bounds.X)
            .ThenBy(static display => display.Bounds.Y)
            .ThenBy(static display => display.Identity.Value, StringComparer.Ordinal)
            .ToArray();
        var selectedPrimary = ordinal[0].Identity;

        return ordinal
            .Select(display => display.WithPrimary(
                display.Identity == selectedPrimary))
            .OrderByDescending(static display => display.IsPrimary)
            .ThenBy(static display => display.Bounds.X)
            .ThenBy(static display => display.Bounds.Y)
            .ThenBy(static display => display.Identity.Value, StringComparer.Ordinal)
            .ToArray();
    }

    private async Task PublishChangedAsync(
        DisplaySnapshotChangedEventArgs eventArgs,
        CancellationToken cancellationToken)
    {
        // The handler list is copied before iterating. An exception from a handler stops the
        // remaining handlers and propagates out of RefreshAsync after the snapshot has already
        // been stored.
        var handlers = SnapshotChanged?.GetInvocationList()
            .Cast<DisplaySnapshotChangedHandler>()
            .ToArray() ?? Array.Empty<DisplaySnapshotChangedHandler>();
        foreach (var handler in handlers)
        {
            await handler(this, eventArgs, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every snapshot event is written at Warning level, with the outcome text
    /// "Reason=…;Displays=…;Change=…".
    /// </summary>
    private Task LogSnapshotAsync(
        string eventName,
        DisplayChangeReason reason,
        DisplaySnapshot snapshot,
        DisplayTopologyChange change,
        CancellationToken cancellationToken)
    {
        return SafeLogAsync(
            ApplicationEventLevel.Warning,
            eventName,
            $"Reason={reason};Displays={snapshot.Displays.Count};Change={change.Kind}",
            cancellationToken);
    }

    /// <summary>
    /// Does nothing without a logger. Any exception from the logger, including cancellation, is
    /// swallowed after tracing its type name, so logging never fails a refresh.
    /// </summary>
    private async Task SafeLogAsync(
        ApplicationEventLevel level,
        string eventName,
        string outcome,
        CancellationToken cancellationToken)
    {
        if (_logger is null)
        {
            return;
        }

        try
        {
            await _logger.WriteAsync(
                new ApplicationEvent(
                    _clock.UtcNow,
                    level,
                    eventName,
                    nameof(DisplayManager),
                    outcome),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Display logging unavailable: {0}",
                exception.GetType().Name);
        }
    }
}
