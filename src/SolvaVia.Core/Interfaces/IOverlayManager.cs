/*
 * Overlay manager contract: show or refresh the overlay from an OverlaySession, or hide it, all
 * cancellable. PresenterCount reports how many presenters the manager currently holds, one per
 * display layout when built through the presenter factory.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolvaVia.Core.Interfaces
{
    using SolvaVia.Core.Models;

    /// <summary>
    /// Passive opaque overlay coordinator for all detected displays.
    /// </summary>
    public interface IOverlayManager
    {
        int PresenterCount { get; }

        Task ShowAsync(
            OverlaySession session,
            CancellationToken cancellationToken = default);

        Task RefreshAsync(
            OverlaySession session,
            CancellationToken cancellationToken = default);

        Task HideAsync(
            CancellationToken cancellationToken = default);
    }
}
