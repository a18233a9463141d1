using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Constructs one passive presenter for a physical display layout.  A
    /// WinUI adapter supplies the implementation without introducing a
    /// WinUI dependency into the core overlay layer.
    /// </summary>
    public interface IOverlayPresenterFactory
    {
        /// <summary>
        /// Called per layout; the returned presenter covers that one display.
        /// </summary>
        IOverlayPresenter Create(OverlayLayout layout);
    }
}
