/*
 * Show, hide and refresh are serialized through one gate, whether they come from callers, from
 * protection state changes or from display topology events; each session change is published
 * through SessionChanged. The session field is accessed with Volatile, so IsVisible and
 * CurrentSession can be read without the gate. _lastError keeps the message of the last failed
 * operation and is cleared by the next success. Disposal unsubscribes from both events before
 * hiding.
 */
using System.Diagnostics;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Presentation;

/// <summary>
/// Shows one overlay session on every display while protection is locked, hides it
/// after unlock and refreshes it when the display topology changes.
/// </summary>
public sealed class OverlayEngine : IOverlayEngine
{
    private readonly IOverlayManager _overlays;
    private readonly IDisplayManager _displays;
    private readonly IOverlayPresentationOptionsProvider _presentation;
    private readonly IProtectionStateMachine _stateMachine;
    private readonly IClock _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null means hidden. Only Publish writes this field, and only inside the gate.
    /// </summary>
    private OverlaySession? _session;
    private string? _lastError;

    public OverlayEngine(
        IOverlayManager overlays,
        IDisplayManager displays,
        IOverlayPresentationOptionsProvider presentation,
        IProtectionStateMachine stateMachine,
        IClock clock)
    {
        _overlays = overlays ?? throw new ArgumentNullException(nameof(overlays));
        _displays = displays ?? throw new ArgumentNullException(nameof(displays));
        _presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
        _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _stateMachine.StateChanged += OnStateChanged;
        _displays.SnapshotChanged += OnSnapshotChangedAsync;
    }

    public bool IsVisible => Volatile.Read(ref _session) is not null;

    public OverlaySession? CurrentSession => Volatile.Read(ref _session);

    public string? LastError => Volatile.Read(ref _lastError);

    public event EventHandler<OverlaySessionChangedEventArgs>? SessionChanged;

    public Task ShowAsync(CancellationToken cancellationToken = default) => RunAsync(ShowCoreAsync, cancellationToken);

    public Task HideAsync(CancellationToken cancellationToken = default) => RunAsync(HideCoreAsync, cancellationToken);

    public Task RefreshAsync(CancellationToken cancellationToken = default) => RunAsync(RefreshCoreAsync, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        _stateMachine.StateChanged -= OnStateChanged;
        _displays.SnapshotChanged -= OnSnapshotChangedAsync;
        // Unsubscribing first stops new state or display events from queueing more work behind
        // this hide.
        await HideAsync().ConfigureAwait(false);
    }

    private async Task RunAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        // The token cancels this wait and whatever the operation itself observes; it does not undo
        // work already done.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await operation(cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref _lastError, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The message is stored and the exception rethrown. Cancellation neither records nor
            // clears an error.
            Volatile.Write(ref _lastError, exception.Message);
            throw;
        }
        finally { _gate.Release(); }
    }

    private async Task ShowCoreAsync(CancellationToken cancellationToken)
    {
        // Showing twice does nothing. The display snapshot is initialized only when a new session
        // is needed.
        if (_session is not null) return;
        var snapshot = await _displays.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The session is built from that snapshot's displays, the clock's time and presentation
        // options captured at this moment.
        var session = OverlaySession.Create(snapshot.Displays, _clock.UtcNow, _presentation.Capture());
        await _overlays.ShowAsync(session, cancellationToken).ConfigureAwait(false);
        // Published only after the overlay manager has shown the session, so a show that throws
        // leaves the engine reporting hidden.
        Publish(session);
    }

    private async Task HideCoreAsync(CancellationToken cancellationToken)
    {
        // The manager is always told to hide, whatever the session field holds. The change event
        // fires only if a session existed.
        await _overlays.HideAsync(cancellationToken).ConfigureAwait(false);
        if (_session is not null) Publish(null);
    }

    private async Task RefreshCoreAsync(CancellationToken cancellationToken)
    {
        if (_session is null) return;
        // Keeps the session but swaps in the displays of the current snapshot, without
        // initializing the display manager again.
        var session = _session.WithDisplays(_displays.CurrentSnapshot.Displays);
        await _overlays.RefreshAsync(session, cancellationToken).ConfigureAwait(false);
        Publish(session);
    }

    private void Publish(OverlaySession? session)
    {
        Volatile.Write(ref _session, session);
        // Handlers run synchronously inside the gate, so a handler that blocks on Show, Hide or
        // Refresh deadlocks.
        SessionChanged?.Invoke(this, new OverlaySessionChangedEventArgs(session is not null, session));
    }

    /// <summary>
    /// The handler returns at once, and the follow-up work queues on the gate.
    /// </summary>
    private void OnStateChanged(object? sender, ProtectionState state) => _ = FollowProtectionStateAsync();

    private async Task FollowProtectionStateAsync()
    {
        try
        {
            // The state is read when the gate is entered, not when the event fired, so follow-ups
            // that were queued act on the latest state. LockedVisible and Authenticating show the
            // overlay; every other state hides it.
            await RunAsync(cancellationToken =>
                _stateMachine.CurrentState is ProtectionState.LockedVisible or ProtectionState.Authenticating
                    ? ShowCoreAsync(cancellationToken)
                    : HideCoreAsync(cancellationToken),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Failures, including a failed show, are only traced by exception type; _lastError
            // already holds the message.
            Trace.TraceWarning("Overlay follow-up failed: {0}", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Refreshes only when the event asks for it and an overlay is up. RefreshCoreAsync checks the
    /// session again under the gate.
    /// </summary>
    private Task OnSnapshotChangedAsync(
        object sender,
        DisplaySnapshotChangedEventArgs eventArgs,
        CancellationToken cancellationToken)
        => eventArgs.RequiresOverlayRefresh && IsVisible ? RefreshAsync(cancellationToken) : Task.CompletedTask;
}
