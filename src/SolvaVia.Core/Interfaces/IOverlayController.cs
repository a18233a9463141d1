namespace SolvaVia.Core.Interfaces
{
    /// <summary>
    /// Minimal passive-overlay controller contract designed for future
    /// presentation adapters and WinUI hosting.
    /// </summary>
    public interface IOverlayController
    {
        bool IsVisible { get; }

        /// <summary>
        /// Synchronous show and hide; IsVisible reports the result.
        /// </summary>
        void Show();
        void Hide();
    }
}
