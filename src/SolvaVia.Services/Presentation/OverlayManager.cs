/*
 * Keeps one presenter per monitor identity and reconciles that map against layouts built from a
 * session's displays. Show, Refresh and Hide all run under one single-slot semaphore. Normal
 * sessions remove presenters for monitors no longer listed, update existing ones and create
 * missing ones, rebuilding any presenter that fails. Opaque sessions stage every presenter first
 * and reveal only when every display is covered; on any failure all presenters are closed.
 * Failures are gathered during a pass and thrown together as an AggregateException once the pass
 * ends.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Services.Display;
using System.Diagnostics;

namespace SolvaVia.Services.Presentation;

/// <summary>
/// Adapts one logical overlay session to one independent topmost presenter per monitor.
/// All reconfiguration is serialized and old windows are closed before replacement to
/// avoid flicker and orphaned Win32 handles.
/// </summary>
public sealed class OverlayManager : IOverlayManager
{
    private readonly IOverlayPresenterFactory _presenterFactory;
    private readonly IOverlayLayoutManager _layoutManager;
    private readonly IApplicationEventLogger? _logger;
    private readonly IClock? _clock;
    /// <summary>
    /// Only read or changed while _operation is held, so this plain Dictionary needs no further
    /// locking.
    /// </summary>
    private readonly Dictionary<MonitorIdentity, IOverlayPresenter> _presenters = [];
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Mirrors _presenters.Count after each change so PresenterCount can be read without taking the
    /// semaphore.
    /// </summary>
    private int _presenterCount;

    public OverlayManager(
        IOverlayPresenterFactory presenterFactory,
        IOverlayLayoutManager? layoutManager = null,
        IApplicationEventLogger? logger = null,
        IClock? clock = null)
    {
        _presenterFactory = presenterFactory ?? throw new ArgumentNullException(nameof(presenterFactory));
        _layoutManager = layoutManager ?? new OverlayLayoutManager();
        _logger = logger;
        _clock = clock;
    }

    public int PresenterCount => Volatile.Read(ref _presenterCount);

    public Task ShowAsync(OverlaySession session, CancellationToken cancellationToken = default)
    { ArgumentNullException.ThrowIfNull(session); return ApplySessionAsync(session, cancellationToken); }

    /// <summary>
    /// Same path as ShowAsync, because reconciliation creates what is missing and updates what
    /// already exists.
    /// </summary>
    public Task RefreshAsync(OverlaySession session, CancellationToken cancellationToken = default)
    { ArgumentNullException.ThrowIfNull(session); return ApplySessionAsync(session, cancellationToken); }

    public async Task HideAsync(CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_presenters.Count == 0) return;
            // Snapshotted and cleared before closing, so the map and count report no overlays even
            // when some closes fail; failed presenters are not kept for a retry.
            var presenters = _presenters.Values.ToArray();
            _presenters.Clear();
            UpdateCount();

            var errors = new List<Exception>();
            foreach (var presenter in presenters)
                await CloseAndDisposeAsync(presenter, errors, "OverlayCloseFailed").ConfigureAwait(false);
            if (errors.Count > 0) throw new AggregateException("Un ou plusieurs overlays n'ont pas pu être fermés proprement.", errors);
        }
        finally { _operation.Release(); }
    }

    private async Task ApplySessionAsync(OverlaySession session, CancellationToken cancellationToken)
    {
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (session.Presentation.IsOpaque)
            {
                await ApplyConfidentialSessionAsync(session, cancellationToken).ConfigureAwait(false);
                return;
            }

            var layouts = _layoutManager.CreateLayouts(session.Displays);
            var desired = layouts.ToDictionary(layout => layout.Monitor);
            var errors = new List<Exception>();

            // ToArray materializes the stale keys first because the loop removes entries from the
            // dictionary it would otherwise be enumerating.
            foreach (var identity in _presenters.Keys.Where(identity => !desired.ContainsKey(identity)).ToArray())
            {
                var removed = _presenters[identity];
                // Dropped from the map before closing, so a failed close adds to errors but never
                // leaves a closed presenter in the map.
                _presenters.Remove(identity); UpdateCount();
                await CloseAndDisposeAsync(removed, errors, "OverlayRemovalFailed").ConfigureAwait(false);
                await SafeLogAsync(ApplicationEventLevel.Information, "OverlayRemoved", $"Remaining={PresenterCount}").ConfigureAwait(false);
            }

            foreach (var layout in layouts)
            {
                // Checked outside the try blocks, so cancellation propagates as
                // OperationCanceledException, and errors gathered so far are not thrown.
                cancellationToken.ThrowIfCancellationRequested();
                if (_presenters.TryGetValue(layout.Monitor, out var existing))
                {
                    try { await existing.UpdateAsync(layout, session.Presentation, cancellationToken).ConfigureAwait(false); }
                    catch (Exception exception) { await ReconstructAsync(layout, session.Presentation, existing, exception, errors, cancellationToken).ConfigureAwait(false); }
                }
                else
                {
                    try
                    {
                        var presenter = await CreateAndShowAsync(layout, session.Presentation, cancellationToken).ConfigureAwait(false);
                        _presenters.Add(layout.Monitor, presenter); UpdateCount();
                        await SafeLogAsync(ApplicationEventLevel.Information, "OverlayCreated", $"Count={PresenterCount}").ConfigureAwait(false);
                    }
                    catch (Exception exception) { await ReconstructAsync(layout, session.Presentation, null, exception, errors, cancellationToken).ConfigureAwait(false); }
                }
            }

            if (errors.Count > 0) throw new AggregateException("Un ou plusieurs overlays n'ont pas pu être reconstruits.", errors);
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Runs under the lock taken by ApplySessionAsync. Unlike the normal path, it does no
    /// per-monitor rebuild: the first failure stops the pass and rolls everything back.
    /// </summary>
    private async Task ApplyConfidentialSessionAsync(
        OverlaySession session,
        CancellationToken cancellationToken)
    {
        var layouts = _layoutManager.CreateLayouts(session.Displays);
        // The topology is checked before any presenter is touched. For example, three displays
        // whose three layouts include two authentication hosts fail here, and so do three displays
        // that yield only two layouts.
        if (layouts.Count != session.Displays.Count
            || layouts.Count(layout => layout.HostsAuthentication) != 1)
            throw new InvalidOperationException(
                "La topologie confidentielle doit couvrir chaque ecran et posseder un seul hote d'authentification.");
        var desired = layouts.ToDictionary(layout => layout.Monitor);
        var errors = new List<Exception>();

        foreach (var identity in _presenters.Keys.Where(i => !desired.ContainsKey(i)).ToArray())
        {
            var removed = _presenters[identity];
            _presenters.Remove(identity); UpdateCount();
            await CloseAndDisposeAsync(removed, errors, "ConfidentialOverlayRemovalFailed").ConfigureAwait(false);
        }

        foreach (var layout in layouts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (_presenters.TryGetValue(layout.Monitor, out var existing))
                {
                    await existing.UpdateAsync(layout, session.Presentation, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Only staged here; nothing is revealed until every layout has a staged
                    // presenter.
                    var presenter = _presenterFactory.Create(layout);
                    // Held before staging, so that the rollback below closes it when staging fails.
                    _presenters.Add(layout.Monitor, presenter); UpdateCount();
                    await presenter.StageAsync(layout, session.Presentation, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception) { errors.Add(exception); break; }
        }

        // After stale entries are removed and each layout keeps or adds one presenter, the counts
        // should match. This check guards against revealing partial coverage.
        if (errors.Count == 0 && _presenters.Count == layouts.Count)
        {
            foreach (var layout in layouts)
            {
                try { await _presenters[layout.Monitor].RevealAsync(cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) { errors.Add(exception); break; }
            }
        }
        else if (errors.Count == 0)
        {
            // No step failed but coverage is still short, so an error is added to force the
            // rollback below.
            errors.Add(new InvalidOperationException("La couverture confidentielle est incomplete."));
        }

        if (errors.Count > 0)
        {
            // The rollback closes every presenter, including ones that were already showing before
            // this call or were revealed earlier in this pass.
            var all = _presenters.Values.ToArray(); _presenters.Clear(); UpdateCount();
            foreach (var presenter in all)
                await CloseAndDisposeAsync(presenter, errors, "ConfidentialOverlayRollbackFailed").ConfigureAwait(false);
            throw new AggregateException(
                "La couverture confidentielle complete n'a pas pu etre garantie.", errors);
        }
        // Reached only when every presenter has been revealed.
        await SafeLogAsync(ApplicationEventLevel.Information, "ConfidentialOverlayCommitted",
            $"OpaqueCovered={PresenterCount};Displays={layouts.Count}").ConfigureAwait(false);
    }

    /// <summary>
    /// Removes and closes the failed presenter, if one is given, and then tries one fresh create.
    /// Its cleanup errors reach the caller's list even when the retry succeeds. The original
    /// failure is reported only when the retry also fails.
    /// </summary>
    private async Task ReconstructAsync(OverlayLayout layout, OverlayPresentationSnapshot presentation,
        IOverlayPresenter? failedPresenter, Exception originalFailure, ICollection<Exception> errors,
        CancellationToken cancellationToken)
    {
        if (failedPresenter is not null)
        {
            _presenters.Remove(layout.Monitor);
            UpdateCount();
            var cleanupErrors = new List<Exception>();
            await CloseAndDisposeAsync(failedPresenter, cleanupErrors,
                "OverlayReconstructionCleanupFailed").ConfigureAwait(false);
            foreach (var cleanupError in cleanupErrors)
                errors.Add(cleanupError);
        }

        try
        {
            var presenter = await CreateAndShowAsync(layout, presentation, cancellationToken).ConfigureAwait(false);
            _presenters[layout.Monitor] = presenter; UpdateCount();
            await SafeLogAsync(ApplicationEventLevel.Warning, "OverlayReconstructed", $"Count={PresenterCount}").ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Pairs the first failure with the retry failure, so the caller sees both causes.
            errors.Add(new AggregateException("La reconstruction locale de l'overlay a échoué.", originalFailure, exception));
            await SafeLogAsync(ApplicationEventLevel.Error, "OverlayReconstructionFailed", "OverlayUnavailable", exception.GetType()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stages and then reveals a new presenter. On any failure it closes and disposes that
    /// presenter before rethrowing the original exception unchanged.
    /// </summary>
    private async Task<IOverlayPresenter> CreateAndShowAsync(OverlayLayout layout, OverlayPresentationSnapshot presentation,
        CancellationToken cancellationToken)
    {
        var presenter = _presenterFactory.Create(layout);
        try
        {
            await presenter.StageAsync(layout, presentation, cancellationToken).ConfigureAwait(false);
            await presenter.RevealAsync(cancellationToken).ConfigureAwait(false);
            return presenter;
        }
        catch
        {
            // Cleanup failures are only logged inside CloseAndDisposeAsync; this list is discarded
            // so that the original exception is what surfaces.
            var cleanupErrors = new List<Exception>();
            await CloseAndDisposeAsync(
                presenter,
                cleanupErrors,
                "OverlayCreationCleanupFailed").ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Does not throw. Dispose is attempted even when close fails, and each failure is added to
    /// errors and logged under the caller's event name.
    /// </summary>
    private async Task CloseAndDisposeAsync(IOverlayPresenter presenter, ICollection<Exception> errors, string failureEventName)
    {
        // CancellationToken.None keeps a cancelled caller from skipping window cleanup.
        try { await presenter.CloseAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception)
        {
            errors.Add(exception);
            await SafeLogAsync(ApplicationEventLevel.Warning, failureEventName, "CloseFailed", exception.GetType()).ConfigureAwait(false);
        }

        try { await presenter.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception)
        {
            errors.Add(exception);
            await SafeLogAsync(ApplicationEventLevel.Warning, failureEventName, "DisposeFailed", exception.GetType()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Volatile.Write pairs with the Volatile.Read in PresenterCount.
    /// </summary>
    private void UpdateCount() => Volatile.Write(ref _presenterCount, _presenters.Count);

    /// <summary>
    /// Swallows logger failures and traces only the exception type name. It uses the injected clock
    /// when there is one, otherwise system time.
    /// </summary>
    private async Task SafeLogAsync(ApplicationEventLevel level, string eventName, string outcome, Type? exceptionType = null)
    {
        if (_logger is null) return;
        try
        {
            await _logger.WriteAsync(new ApplicationEvent(
                    _clock?.UtcNow ?? TimeProvider.System.GetUtcNow(),
                    level,
                    eventName,
                    nameof(OverlayManager),
                    outcome,
                    exceptionType?.FullName),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) { Trace.TraceWarning("Overlay logging unavailable: {0}", exception.GetType().Name); }
    }
}
