/*
 * Lets the owner start an account sync with an email and password, and shows the host's progress
 * and the commercial status text. The panel holds at most one running operation, started by
 * Sync_Click and cleared when it ends. Attach swaps the host and status source and rewires the
 * host's StateChanged event, and every change funnels into Refresh, which derives all enabled
 * states and texts from the host, the status source and the running operation.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaVia.Core.Localization;

namespace SolvaVia.UI.Commercial;

public partial class AccountSyncPanel : UserControl
{
    private AccountSyncHost? _host;
    private Func<string>? _readCommercialStatus;
    private Task<AccountSyncHostStatus>? _operation;

    public AccountSyncPanel()
    {
        InitializeComponent();
        Refresh();
    }

    public void Attach(AccountSyncHost? host, Func<string>? readCommercialStatus)
    {
        // Unhooked first so a replaced host no longer refreshes this panel.
        if (_host is not null)
            _host.StateChanged -= Host_StateChanged;
        _host = host;
        _readCommercialStatus = readCommercialStatus;
        if (_host is not null)
            _host.StateChanged += Host_StateChanged;
        Refresh();
    }

    private async void Sync_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Ignores clicks without a host or while a run is still pending.
        if (_host is null || _operation is not null)
            return;

        var password = PasswordInput.Password;
        // The box is emptied before the run starts, so the password stays only in the local passed
        // to the host.
        PasswordInput.Clear();
        _operation = _host.RunAsync(EmailInput.Text.Trim(), password);
        // Refreshing here enables Cancel, which depends on the running operation.
        Refresh();
        try
        {
            await _operation;
        }
        finally
        {
            // Cleared even when the run throws, so the panel can start another sync.
            _operation = null;
            Refresh();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs) => _host?.Cancel(_operation);

    /// <summary>
    /// Refresh is queued on the control's dispatcher, so it runs on the UI thread whichever thread
    /// raises the event.
    /// </summary>
    private void Host_StateChanged(object? sender, EventArgs eventArgs) => _ = Dispatcher.BeginInvoke(Refresh);

    private void Refresh()
    {
        // Without a host the whole panel is disabled, including right after construction.
        IsEnabled = _host is not null;
        CommercialStatusText.Text = _readCommercialStatus?.Invoke() ?? string.Empty;
        SyncButton.IsEnabled = _host is { IsBusy: false };
        CancelButton.IsEnabled = _operation is not null;
        SyncStatusText.Text = _host is null ? string.Empty : StatusText(_host.Status);
    }

    private static string StatusText(AccountSyncHostStatus status) => status switch
    {
        AccountSyncHostStatus.Idle => string.Empty,
        AccountSyncHostStatus.Binding or AccountSyncHostStatus.Syncing => UiStrings.Get("AccountSync_Working"),
        AccountSyncHostStatus.EntitlementDelivered => UiStrings.Get("AccountSync_Delivered"),
        AccountSyncHostStatus.SessionRefused or AccountSyncHostStatus.SessionRequired => UiStrings.Get("AccountSync_SessionRefused"),
        AccountSyncHostStatus.Busy => UiStrings.Get("AccountSync_Busy"),
        AccountSyncHostStatus.Cancelled or AccountSyncHostStatus.TimedOut => UiStrings.Get("AccountSync_Cancelled"),
        _ => UiStrings.Get("AccountSync_Unavailable")
    };
}
