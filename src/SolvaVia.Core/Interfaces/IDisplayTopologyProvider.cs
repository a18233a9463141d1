using SolvaVia.Core.Models;

namespace SolvaVia.Core.Interfaces;

/// <summary>
/// Pure platform abstraction used by unit tests and future WinUI adapters.
/// Filtering and sorting are deliberately left to consumers.
/// </summary>
public interface IDisplayTopologyProvider
{
    /// <summary>
    /// Enumerates monitors connected to the current Windows session.
    /// The implementation must not throw while simply inspecting display state.
    /// </summary>
    IReadOnlyList<DisplayDescriptor> GetDisplays();
}
