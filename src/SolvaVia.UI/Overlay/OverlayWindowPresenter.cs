/*
 * Creates one overlay window lazily on the UI thread, positions and tints it from the latest
 * layout and presentation, and shows it; the unlock panel inside is handed to UnlockPresenter once
 * the window is visible. The calls go StageAsync, then RevealAsync, with UpdateAsync for later
 * changes and CloseAsync at the end; ShowAsync does the first two with the current presentation.
 * Window changes are dispatched at Send priority, while the visibility flag is volatile so callers
 * on other threads read it directly. The window refuses to close until CloseAsync asks.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.UI.Unlock;

namespace SolvaVia.UI.Overlay;

/// <summary>
/// The lock overlay on one display: a borderless topmost window covering the display, opaque or translucent as the
/// session's presentation says. On the display that hosts authentication it carries the unlock panel
/// (UnlockHost, driven by UnlockPresenter). Calls may come from any thread; the window lives on the UI thread.
/// </summary>
public sealed class OverlayWindowPresenter : IOverlayPresenter
{
    private static readonly IntPtr HwndTopmost = new(-1);
    private const uint SwpNoActivate = 0x0010;
    private readonly Dispatcher _dispatcher;
    private readonly UnlockPresenter _unlockPresenter;
    private OverlayLayout _layout;
    private OverlayPresentationSnapshot _presentation = OverlayPresentationSnapshot.VisibleDefault;
    private Window? _window;
    private UnlockHost? _host;
    private bool _closing;
    /// <summary>
    /// Written on the UI thread and read from any thread through IsVisible.
    /// </summary>
    private volatile bool _isVisible;

    public OverlayWindowPresenter(Dispatcher dispatcher, UnlockPresenter unlockPresenter, OverlayLayout layout)
    {
        _dispatcher = dispatcher;
        _unlockPresenter = unlockPresenter;
        _layout = layout;
    }

    public string DisplayId => _layout.Display.Id;

    public bool IsVisible => _isVisible;

    public async Task ShowAsync(OverlayLayout layout, CancellationToken cancellationToken = default)
    {
        await StageAsync(layout, _presentation, cancellationToken).ConfigureAwait(false);
        await RevealAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task StageAsync(OverlayLayout layout, OverlayPresentationSnapshot presentation,
        CancellationToken cancellationToken = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            if (_window is null)
            {
                // Starts collapsed; UnlockPresenter receives it once the window is revealed.
                _host = new UnlockHost
                {
                    Visibility = Visibility.Collapsed,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // AllowsTransparency needs WindowStyle.None and lets the background alpha show the
                // desktop through; ShowActivated is fixed from the first layout, so only an
                // authentication display takes focus when first shown.
                _window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    AllowsTransparency = true,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ShowActivated = layout.HostsAuthentication,
                    Content = new Grid { Children = { _host } }
                };
                // Close requests are cancelled until CloseAsync sets _closing, so Alt+F4 or any
                // other close request leaves the overlay up.
                _window.Closing += (_, eventArgs) => eventArgs.Cancel = !_closing;
            }

            Apply(layout, presentation);
        }, DispatcherPriority.Send, cancellationToken).Task;

    public async Task RevealAsync(CancellationToken cancellationToken = default)
    {
        await _dispatcher.InvokeAsync(() =>
        {
            // Revealing before staging is refused.
            Window window = _window ?? throw new InvalidOperationException("OVERLAY_NOT_STAGED");
            window.Show();
            window.WindowState = WindowState.Maximized;
            // Only the authentication display is activated, so overlays on other displays do not
            // take focus from it.
            if (_layout.HostsAuthentication)
                window.Activate();
            _isVisible = true;
        }, DispatcherPriority.Send, cancellationToken);
        // Runs after the window is shown, outside the dispatcher call; _host is set whenever
        // _window is, which the check above ensures.
        await _unlockPresenter.ApplyAsync(_host!, _layout.HostsAuthentication, cancellationToken).ConfigureAwait(false);
    }

    public Task UpdateAsync(OverlayLayout layout, CancellationToken cancellationToken = default) =>
        UpdateAsync(layout, _presentation, cancellationToken);

    public async Task UpdateAsync(OverlayLayout layout, OverlayPresentationSnapshot presentation,
        CancellationToken cancellationToken = default)
    {
        await _dispatcher.InvokeAsync(() => Apply(layout, presentation), DispatcherPriority.Send, cancellationToken);
        // A staged but hidden overlay skips the panel update; RevealAsync applies it when the
        // window appears.
        if (_isVisible)
            await _unlockPresenter.ApplyAsync(_host!, layout.HostsAuthentication, cancellationToken).ConfigureAwait(false);
    }

    public async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        // The panel is detached before the window closes.
        if (_host is { } host)
            await _unlockPresenter.DetachAsync(host, cancellationToken).ConfigureAwait(false);
        await _dispatcher.InvokeAsync(() =>
        {
            // Set before Close so the Closing handler lets this close through.
            _closing = true;
            _window?.Close();
            // Clearing the fields makes a later StageAsync build a new window.
            _window = null;
            _host = null;
            _isVisible = false;
        }, DispatcherPriority.Send, cancellationToken);
    }

    public async ValueTask DisposeAsync() => await CloseAsync(CancellationToken.None).ConfigureAwait(false);

    private void Apply(OverlayLayout layout, OverlayPresentationSnapshot presentation)
    {
        _layout = layout;
        _presentation = presentation;
        Window window = _window!;
        // Alpha is scaled from the percentage: 60% gives 60 * 255 / 100 = 153, and an opaque
        // presentation always gives 255.
        byte alpha = presentation.IsOpaque ? byte.MaxValue : (byte)(presentation.OverlayOpacityPercent * 255 / 100);
        window.Background = new SolidColorBrush(Color.FromArgb(alpha, 0, 0, 0));

        // Placed in physical pixels on its display, then maximized there so that it covers the whole display
        // whatever its DPI.
        WindowState state = window.WindowState;
        window.WindowState = WindowState.Normal;
        DisplayBounds bounds = layout.Display.Bounds;
        // EnsureHandle creates the native window even before Show, so staging can place a window
        // that is not yet visible; HwndTopmost keeps it above normal windows and SwpNoActivate
        // leaves focus where it is.
        SetWindowPos(new WindowInteropHelper(window).EnsureHandle(), HwndTopmost,
            bounds.X, bounds.Y, bounds.Width, bounds.Height, SwpNoActivate);
        window.WindowState = state;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy,
        uint flags);
}
