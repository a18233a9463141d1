/*
 * Forwards the panel's four button clicks to the shared update controller instance, which is also
 * the panel's data context for bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolvaVia.UI.Updates;

/// <summary>
/// Panneau d'action reliant les commandes existantes à l'état affiché.
/// Il ne télécharge, ne relance et n'ouvre rien lui-même.
/// </summary>
public partial class UpdateBridgePanel : UserControl
{
    public UpdateBridgePanel()
    {
        InitializeComponent();
        // The data context is assigned once here. A null or later-replaced Instance is not picked
        // up by the bindings.
        DataContext = UpdateBridgeController.Instance;
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        var controller = UpdateBridgeController.Instance;
        // Each handler reads Instance again at click time and does nothing when it is null.
        if (controller is null) return;
        await controller.CheckAsync(manual: true);
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        var controller = UpdateBridgeController.Instance;
        if (controller is null) return;
        await controller.InstallFromUserClickAsync();
    }

    private void Later_Click(object sender, RoutedEventArgs e)
        => UpdateBridgeController.Instance?.Later();

    private void Notes_Click(object sender, RoutedEventArgs e)
        => UpdateBridgeController.Instance?.Notes();
}
