using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Read-only source of the latest owner presentation state.  WinUI will
    /// provide an adapter; the core overlay manager never references WinUI.
    /// </summary>
    public interface IOverlayPresentationOptionsProvider
    {
        /// <summary>
        /// Capture returns a snapshot, so a caller works from one state rather than live values.
        /// </summary>
        OverlayPresentationSnapshot Capture();
    }
}
