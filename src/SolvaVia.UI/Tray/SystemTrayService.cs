/*
 * Owns a WinForms NotifyIcon whose icon, tooltip and five menu items are redrawn from
 * ITrayStatePresenter on each status change or RefreshAsync. Every use of the icon is marshalled
 * onto the given WPF Dispatcher, so callers may be on any thread. Nothing shows until
 * InitializeAsync has run, and after DisposeAsync, Present and the balloon do nothing. Clicks run
 * the matching SystemTrayCallbacks with no token.
 */
using System.Windows.Forms;
using System.Windows.Threading;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;

namespace SolvaVia.UI.Tray;

/// <summary>
/// The notification-area icon: its state icon and tooltip follow protection; its menu opens the app, protects or
/// pauses, locks now, opens the settings and exits (SystemTrayCallbacks); it tells the owner when the main window
/// hides into it. It lives on the UI thread.
/// </summary>
public sealed class SystemTrayService : ISystemTrayService
{
    private readonly Dispatcher _dispatcher;
    private readonly IProtectionCommandService _protection;
    private readonly ITrayStatePresenter _presenter;
    private readonly SystemTrayCallbacks _callbacks;
    /// <summary>
    /// Created once and kept across redraws; Present only relabels them and enables or disables
    /// them.
    /// </summary>
    private readonly ToolStripMenuItem _open = new();
    private readonly ToolStripMenuItem _toggle = new();
    private readonly ToolStripMenuItem _lockNow = new();
    private readonly ToolStripMenuItem _settings = new();
    private readonly ToolStripMenuItem _exit = new();
    private NotifyIcon? _icon;

    public SystemTrayService(Dispatcher dispatcher, IProtectionCommandService protection,
        ITrayStatePresenter presenter, SystemTrayCallbacks callbacks)
    {
        _dispatcher = dispatcher;
        _protection = protection;
        _presenter = presenter;
        _callbacks = callbacks;
        _open.Click += (_, _) => Run(_callbacks.OpenAsync);
        _toggle.Click += (_, _) => Run(_callbacks.ToggleProtectionAsync);
        _lockNow.Click += (_, _) => Run(_callbacks.LockNowAsync);
        _settings.Click += (_, _) => Run(_callbacks.OpenSettingsAsync);
        _exit.Click += (_, _) => Run(_callbacks.ExitAsync);
    }

    public bool IsInitialized => _icon is not null;

    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // A second call returns without creating another icon or subscribing twice.
            if (_icon is not null)
                return;

            _icon = new NotifyIcon
            {
                ContextMenuStrip = new ContextMenuStrip
                {
                    Items = { _open, _toggle, _lockNow, new ToolStripSeparator(), _settings, _exit }
                }
            };
            _icon.DoubleClick += (_, _) => Run(_callbacks.OpenAsync);
            _protection.StatusChanged += OnStatusChanged;
            Present();
            // Shown only after Present has set an icon and text.
            _icon.Visible = true;
        }, DispatcherPriority.Normal, cancellationToken).Task;

    public Task RefreshAsync(CancellationToken cancellationToken = default) =>
        _dispatcher.InvokeAsync(Present, DispatcherPriority.Normal, cancellationToken).Task;

    /// <summary>
    /// Shows a five-second balloon titled with the current tooltip. Nothing happens before
    /// initialization or after disposal.
    /// </summary>
    public Task NotifyMainWindowHiddenAsync(CancellationToken cancellationToken = default) =>
        _dispatcher.InvokeAsync(
            () => _icon?.ShowBalloonTip(5000, _icon.Text, UiStrings.Get("Main_BackgroundWorking"), ToolTipIcon.Info),
            DispatcherPriority.Normal, cancellationToken).Task;

    public async ValueTask DisposeAsync() =>
        await _dispatcher.InvokeAsync(() =>
        {
            if (_icon is null)
                return;

            // Unsubscribes first so no new Present is queued. A Present already queued finds _icon
            // null and returns.
            _protection.StatusChanged -= OnStatusChanged;
            _icon.Visible = false;
            _icon.ContextMenuStrip?.Dispose();
            _icon.Icon?.Dispose();
            _icon.Dispose();
            _icon = null;
        });

    /// <summary>
    /// The redraw is queued on the dispatcher and not awaited.
    /// </summary>
    private void OnStatusChanged(object? sender, ProtectionRuntimeSnapshot snapshot) =>
        _dispatcher.InvokeAsync(Present);

    private void Present()
    {
        if (_icon is null)
            return;

        TrayPresentation presentation = _presenter.Present(_protection.Snapshot);
        using (var stream = System.Windows.Application.GetResourceStream(
                   new Uri($"pack://application:,,,/Assets/Tray/{presentation.Icon}.ico")).Stream)
        {
            System.Drawing.Icon? previous = _icon.Icon;
            _icon.Icon = new System.Drawing.Icon(stream);
            previous?.Dispose();
        }

        // Cut to the 127 characters that NotifyIcon.Text accepts. For example, a 200-character
        // tooltip keeps its first 127.
        _icon.Text = presentation.ToolTip.Length > 127 ? presentation.ToolTip[..127] : presentation.ToolTip;
        Label(_open, presentation.OpenLabel, presentation.CanOpen);
        Label(_toggle, presentation.ToggleProtectionLabel, presentation.CanToggleProtection);
        Label(_lockNow, presentation.LockNowLabel, presentation.CanLockNow);
        Label(_settings, presentation.SettingsLabel, presentation.CanOpenSettings);
        Label(_exit, presentation.ExitLabel, presentation.CanExit);
    }

    private static void Label(ToolStripMenuItem item, string text, bool enabled)
    {
        item.Text = text;
        item.Enabled = enabled;
    }

    /// <summary>
    /// Fire-and-forget from event handlers: the click returns at once while the callback runs with
    /// CancellationToken.None.
    /// </summary>
    private static async void Run(Func<CancellationToken, Task> callback) => await callback(CancellationToken.None);
}
