using System.Collections.Generic;
using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Pure layout calculation contract used by the future WinUI host.
    /// </summary>
    public interface IOverlayLayoutManager
    {
        /// <summary>
        /// The output feeds IOverlayPresenterFactory.Create, which takes one OverlayLayout per
        /// presenter.
        /// </summary>
        IReadOnlyList<OverlayLayout> CreateLayouts(
            IReadOnlyList<DisplayDescriptor> displays);
    }
}
