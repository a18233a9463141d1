/*
 * Defines the contract for an overlay that can be shown, hidden and refreshed, and for the
 * per-display presenter that renders an OverlayLayout. The presenter's staged path has defaults:
 * StageAsync falls back to ShowAsync, RevealAsync does nothing, and the snapshot-taking
 * UpdateAsync forwards to the plain one. A presenter that implements only the required members
 * therefore becomes visible at staging time.
 */
using SolvaVia.Core.Models;
namespace SolvaVia.Core.Interfaces;
public interface IOverlayEngine:IAsyncDisposable
{
    bool IsVisible{get;}
    OverlaySession? CurrentSession{get;}
    string? LastError{get;}
    event EventHandler<OverlaySessionChangedEventArgs> SessionChanged;
    Task ShowAsync(CancellationToken cancellationToken=default);
    Task HideAsync(CancellationToken cancellationToken=default);
    Task RefreshAsync(CancellationToken cancellationToken=default);
    /// <summary>
    /// Defaults to null, so an engine that records no presentation attempts need not implement it.
    /// </summary>
    OverlayPresentationSnapshot? LastAttemptedPresentation=>null;
}
public interface IOverlayPresenter:IAsyncDisposable
{
    string DisplayId{get;}
    bool IsVisible{get;}
    Task ShowAsync(OverlayLayout layout,CancellationToken cancellationToken=default);
    Task UpdateAsync(OverlayLayout layout,CancellationToken cancellationToken=default);
    Task CloseAsync(CancellationToken cancellationToken=default);
    Task StageAsync(OverlayLayout layout,OverlayPresentationSnapshot presentation,CancellationToken cancellationToken=default)
        =>ShowAsync(layout,cancellationToken);
    Task RevealAsync(CancellationToken cancellationToken=default)=>Task.CompletedTask;
    Task UpdateAsync(OverlayLayout layout,OverlayPresentationSnapshot presentation,CancellationToken cancellationToken=default)
        =>UpdateAsync(layout,cancellationToken);
}
