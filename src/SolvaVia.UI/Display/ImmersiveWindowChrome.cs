/*
 * Makes a borderless WPF window maximize to either the whole monitor or only its work area. Attach
 * removes the standard frame and, once the native handle exists, hooks the window procedure to
 * answer WM_GETMINMAXINFO with the chosen rectangle. The classicChrome callback is read on every
 * query, so the surface can change at runtime. Refresh applies the current surface to a window
 * that is already maximized by resizing it through SetWindowPos.
 */
using System.Windows;
using System.Windows.Interop;
using SolvaVia.Services;
using System.Runtime.InteropServices;

namespace SolvaVia.UI.Display;

public enum ImmersiveSurface
{
    FullMonitor,
    WorkArea
}

public sealed class ImmersiveWindowChrome
{
    private const int WmGetMinMaxInfo = 0x0024;
    private const uint MonitorDefaultToNearest = 0x00000002;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpFrameChanged = 0x0020;
    private readonly Window _window;
    private readonly Func<bool> _classicChrome;

    private ImmersiveWindowChrome(Window window, Func<bool> classicChrome)
    {
        _window = window;
        _classicChrome = classicChrome;
    }

    /// <summary>
    /// When the callback returns true, the work area is used, so the space the taskbar holds stays
    /// uncovered.
    /// </summary>
    public ImmersiveSurface Surface => _classicChrome() ? ImmersiveSurface.WorkArea : ImmersiveSurface.FullMonitor;

    public static ImmersiveWindowChrome Attach(Window window, Func<bool> classicChrome)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(classicChrome);
        var chrome = new ImmersiveWindowChrome(window, classicChrome);
        window.WindowStyle = WindowStyle.None;
        // The hook waits for SourceInitialized because no HWND exists before it, so Attach must
        // run before the window's source is created.
        window.SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(chrome.WndProc);
        return chrome;
    }

    public void Refresh()
    {
        var handle = new WindowInteropHelper(_window).Handle;
        // Does nothing before the handle exists, when the window is not maximized, or when the
        // monitor lookup fails.
        if (handle == IntPtr.Zero || _window.WindowState != WindowState.Maximized || !TryGetSurface(handle, out var surface))
            return;

        // Size comes from the rectangle's edges, e.g. Left 0, Right 1920, Top 0, Bottom 1040 gives
        // 1920 by 1040; SwpFrameChanged makes Windows recalculate the frame.
        SetWindowPos(handle, IntPtr.Zero, surface.Left, surface.Top, surface.Right - surface.Left,
            surface.Bottom - surface.Top, SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages fall through with handled left false, so WPF's default processing still
        // runs.
        if (message != WmGetMinMaxInfo || !TryGetSurface(hwnd, out var surface, out var monitor))
            return IntPtr.Zero;

        var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // MaxPosition is relative to the monitor's origin, while the rectangles use virtual-screen
        // coordinates; e.g. a 40-pixel taskbar on top gives Y = 40.
        info.MaxPosition = new NativePoint { X = surface.Left - monitor.Left, Y = surface.Top - monitor.Top };
        info.MaxSize = new NativePoint { X = surface.Right - surface.Left, Y = surface.Bottom - surface.Top };
        // Writes the adjusted structure back into the buffer Windows supplied; false because there
        // is no old content to free.
        Marshal.StructureToPtr(info, lParam, false);
        handled = true;
        return IntPtr.Zero;
    }

    private bool TryGetSurface(IntPtr handle, out NativeRect surface) => TryGetSurface(handle, out surface, out _);

    private bool TryGetSurface(IntPtr handle, out NativeRect surface, out NativeRect monitorBounds)
    {
        // GetMonitorInfo requires Size to be set before the call.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // The nearest monitor is used, so a window that is off-screen or spans monitors still gets
        // one.
        var monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            surface = monitorBounds = default;
            return false;
        }

        monitorBounds = info.Monitor;
        surface = Surface == ImmersiveSurface.WorkArea ? info.WorkArea : info.Monitor;
        return true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Field order must match the native MINMAXINFO layout, because the struct is marshalled
    /// straight from lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
