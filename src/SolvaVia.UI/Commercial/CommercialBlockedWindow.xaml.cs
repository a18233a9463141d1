/*
 * A window holding the account sync panel, attached to the given host and status source, and a
 * button that opens the configured portal address through the shell.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace SolvaVia.UI.Commercial;

public partial class CommercialBlockedWindow : Window
{
    private readonly CommercialPortalConfiguration _configuration;

    public CommercialBlockedWindow(
        CommercialPortalConfiguration configuration,
        AccountSyncHost? accountSyncHost,
        Func<string>? readCommercialStatus)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        InitializeComponent();
        LicenseSyncPanel.Attach(accountSyncHost, readCommercialStatus);
    }

    private void OpenPortal_Click(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            Process.Start(new ProcessStartInfo(_configuration.PortalUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // If the shell cannot open the address, the button is disabled rather than failing
            // again on every click.
            OpenPortalButton.IsEnabled = false;
        }
    }
}
