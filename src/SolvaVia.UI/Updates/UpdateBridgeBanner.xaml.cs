/*
 * Code-behind for the update banner. It binds to the shared bridge controller and forwards the
 * check, install, later and notes clicks to it. Each handler re-reads the instance and does
 * nothing when it is null.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolvaVia.UI.Updates;

public partial class UpdateBridgeBanner : UserControl
{
    public UpdateBridgeBanner()
    {
        InitializeComponent();
        // The data context is captured once here. If the instance is null at construction, the
        // bindings stay empty even if it is set later.
        DataContext = UpdateBridgeController.Instance;
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        if (UpdateBridgeController.Instance is { } bridge)
            await bridge.CheckAsync(true);
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (UpdateBridgeController.Instance is { } bridge)
            await bridge.InstallFromUserClickAsync();
    }

    private void Later_Click(object sender, RoutedEventArgs e) =>
        UpdateBridgeController.Instance?.Later();

    private void Notes_Click(object sender, RoutedEventArgs e) =>
        UpdateBridgeController.Instance?.Notes();
}
