/*
 * Provides keyboard focus handling, screen-reader announcements and high-contrast backgrounds for
 * WPF windows. RegisterWindow stores a WindowRegistration for each window and hooks five of its
 * events. Loaded moves focus to the initial element, Deactivated remembers the focused element,
 * Activated restores it, Escape can close the window, and Closed removes the hooks. Overlays get a
 * background chosen by the system high-contrast mode, which is applied again whenever that setting
 * changes. Dispose detaches the static system event and every hook the service added.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Concurrent;

namespace SolvaVia.UI.Accessibility;

public sealed class AccessibilityService : IDisposable
{
    /// <summary>
    /// Shared overlay brush used while high contrast is off; it is frozen so one instance can serve
    /// every overlay window.
    /// </summary>
    private static readonly Brush StandardOverlayBrush = CreateStandardOverlayBrush();

    private bool _isDisposed;
    /// <summary>
    /// An entry exists from RegisterWindow until the window closes or the service is disposed, and
    /// each window handler checks for it before acting.
    /// </summary>
    private readonly Dictionary<Window, WindowRegistration> _windows = [];
    private readonly HashSet<Window> _overlays = [];

    public AccessibilityService()
    {
        // The static event keeps this instance reachable until Dispose removes the handler.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
    }

    public void RegisterWindow(
        Window window,
        FrameworkElement initialFocus,
        bool closeOnEscape = false)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(initialFocus);
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        // The check runs before any handler is attached, so a duplicate call leaves the existing
        // registration untouched.
        if (_windows.ContainsKey(window))
        {
            throw new InvalidOperationException(
                "La fenêtre est déjà enregistrée pour l'accessibilité."
            );
        }

        _windows.Add(window, new WindowRegistration(initialFocus, closeOnEscape));

        window.Loaded += Window_Loaded;
        window.Activated += Window_Activated;
        window.Deactivated += Window_Deactivated;
        window.PreviewKeyDown += Window_PreviewKeyDown;
        window.Closed += Window_Closed;
    }

    public void RegisterOverlay(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        // HashSet.Add returns false for a window already in the set, so an overlay is never hooked
        // twice.
        if (!_overlays.Add(window))
        {
            throw new InvalidOperationException(
                "L'overlay est déjà enregistré pour l'accessibilité."
            );
        }

        window.Closed += Overlay_Closed;
        // Applied immediately so the overlay matches the current contrast mode without waiting for
        // a setting change.
        ApplyOverlayContrast(window);
    }

    public async Task<bool> FocusAsync(
        FrameworkElement element,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(element);
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        // Runs on the element's own dispatcher at Input priority, so callers on any thread can use
        // it; a token cancelled before the callback runs cancels the operation.
        return await element.Dispatcher.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Hidden, disabled or non-focusable elements cannot take keyboard focus, so the method
            // returns false without trying.
            if (!element.IsVisible || !element.IsEnabled || !element.Focusable)
            {
                return false;
            }

            element.BringIntoView();
            element.Focus();
            Keyboard.Focus(element);

            // Reports whether focus actually landed on the element or inside it, rather than
            // assuming the Focus calls succeeded.
            return element.IsKeyboardFocusWithin;
        }, DispatcherPriority.Input, cancellationToken);
    }

    public void Announce(
        FrameworkElement source,
        string message,
        bool assertive = false)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        // The message also becomes the element's automation name, so clients that read the name on
        // a live-region change hear the new text.
        AutomationProperties.SetName(source, message);

        // Reuses the element's existing peer, otherwise creates one, with a plain FrameworkElement
        // peer as the last fallback.
        var peer = UIElementAutomationPeer.FromElement(source)
            ?? UIElementAutomationPeer.CreatePeerForElement(source)
            ?? new FrameworkElementAutomationPeer(source);

        // Notification events take precedence; when a listener exists the live-region event is not
        // raised as well.
        if (AutomationPeer.ListenerExists(AutomationEvents.Notification))
        {
            peer.RaiseNotificationEvent(
                assertive
                    ? AutomationNotificationKind.ActionAborted
                    : AutomationNotificationKind.Other,
                assertive
                    ? AutomationNotificationProcessing.ImportantMostRecent
                    : AutomationNotificationProcessing.MostRecent,
                message,
                source.Name
            );

            return;
        }

        // Fallback for clients that only listen for live-region changes; with neither listener
        // only the name is updated.
        if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    public void AnnounceStatus(
        TextBlock liveRegion,
        string message,
        bool assertive = false)
    {
        ArgumentNullException.ThrowIfNull(liveRegion);

        // Blank status text is silently ignored here, whereas Announce throws for it.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        Announce(liveRegion, message, assertive);
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;

        // Keys are copied first because UnregisterWindow removes entries from the dictionary
        // during the loop.
        foreach (var window in _windows.Keys.ToArray())
        {
            UnregisterWindow(window);
        }

        foreach (var overlay in _overlays.ToArray())
        {
            overlay.Closed -= Overlay_Closed;
        }

        _overlays.Clear();
    }

    /// <summary>
    /// The focus result is discarded; a window registered after it has loaded gets no initial focus
    /// from this handler.
    /// </summary>
    private async void Window_Loaded(
        object sender,
        RoutedEventArgs eventArgs)
    {
        if (sender is not Window window
            || !_windows.TryGetValue(window, out var registration))
        {
            return;
        }

        await FocusAsync(registration.InitialFocus);
    }

    private async void Window_Activated(
        object? sender,
        EventArgs eventArgs)
    {
        // Nothing is restored until the window has been deactivated with focus inside it, or once
        // the remembered element has been collected.
        if (sender is not Window window
            || !_windows.TryGetValue(window, out var registration)
            || registration.LastFocus is null
            || !registration.LastFocus.TryGetTarget(out var element))
        {
            return;
        }

        await FocusAsync(element);
    }

    private void Window_Deactivated(
        object? sender,
        EventArgs eventArgs)
    {
        if (sender is not Window window
            || !_windows.TryGetValue(window, out var registration))
        {
            return;
        }

        // Only elements hosted in this window are remembered, so focus sitting in another window
        // is not recorded.
        if (Keyboard.FocusedElement is FrameworkElement element
            && IsOwnedBy(window, element))
        {
            // A weak reference keeps a remembered control from staying alive after it leaves the
            // tree.
            registration.LastFocus = new WeakReference<FrameworkElement>(element);
        }
    }

    private void Window_PreviewKeyDown(
        object sender,
        KeyEventArgs eventArgs)
    {
        // PreviewKeyDown tunnels before the focused control sees the key, and marking it handled
        // keeps Escape from reaching that control.
        if (eventArgs.Key != Key.Escape
            || sender is not Window window
            || !_windows.TryGetValue(window, out var registration)
            || !registration.CloseOnEscape)
        {
            return;
        }

        eventArgs.Handled = true;
        window.Close();
    }

    private void Window_Closed(
        object? sender,
        EventArgs eventArgs)
    {
        if (sender is Window window)
        {
            UnregisterWindow(window);
        }
    }

    private void Overlay_Closed(
        object? sender,
        EventArgs eventArgs)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.Closed -= Overlay_Closed;
        _overlays.Remove(window);
    }

    private void OnSystemParametersChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName != nameof(SystemParameters.HighContrast))
        {
            return;
        }

        foreach (var overlay in _overlays.ToArray())
        {
            ApplyOverlayContrast(overlay);
        }
    }

    private static void ApplyOverlayContrast(Window window)
    {
        // SystemColors.WindowBrush follows the user's high-contrast theme.
        window.Background = SystemParameters.HighContrast
            ? SystemColors.WindowBrush
            : StandardOverlayBrush;
    }

    private static Brush CreateStandardOverlayBrush()
    {
        // Alpha 13 of 255 gives a black tint of about 5 percent.
        var brush = new SolidColorBrush(Color.FromArgb(13, 0, 0, 0));
        brush.Freeze();

        return brush;
    }

    private void UnregisterWindow(Window window)
    {
        // Remove returns false for a window that is not registered, so repeat calls do nothing.
        if (!_windows.Remove(window))
        {
            return;
        }

        window.Loaded -= Window_Loaded;
        window.Activated -= Window_Activated;
        window.Deactivated -= Window_Deactivated;
        window.PreviewKeyDown -= Window_PreviewKeyDown;
        window.Closed -= Window_Closed;
    }

    private static bool IsOwnedBy(Window window, DependencyObject element)
    {
        // GetWindow returns null for elements outside any window, so those never count as owned.
        return Window.GetWindow(element) == window;
    }

    /// <summary>
    /// Per-window state: the required initial focus target, the Escape setting, and the focus
    /// captured on the last deactivation.
    /// </summary>
    private sealed class WindowRegistration(
        FrameworkElement initialFocus,
        bool closeOnEscape)
    {
        public FrameworkElement InitialFocus { get; } = initialFocus;

        public bool CloseOnEscape { get; } = closeOnEscape;

        public WeakReference<FrameworkElement>? LastFocus { get; set; }
    }
}
