/*
 * Supplies the native handle of the application's active window, falling back to the main window,
 * or reports that no handle is available.
 */
using System.Windows;
using System.Windows.Interop;

namespace SolvaVia.UI.Interop;

public interface IWindowHandleProvider
{
    WindowHandleResult GetCurrentWindowHandle();
}

public sealed record WindowHandleResult(bool IsAvailable, IntPtr Handle)
{
    public static WindowHandleResult Unavailable { get; } = new(false, IntPtr.Zero);
}

public sealed class WindowHandleProvider : IWindowHandleProvider
{
    public WindowHandleResult GetCurrentWindowHandle()
    {
        var application = Application.Current;
        if (application is null)
            return WindowHandleResult.Unavailable;

        // Invoke runs the lookup on the UI thread and blocks the caller until it finishes.
        return application.Dispatcher.Invoke(() =>
        {
            var window = application.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive)
                ?? application.MainWindow;
            var handle = window is null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
            // A window whose native handle does not exist yet yields a zero handle, which is
            // reported as unavailable.
            return handle == IntPtr.Zero ? WindowHandleResult.Unavailable : new WindowHandleResult(true, handle);
        });
    }
}
