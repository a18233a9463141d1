/*
 * Hosts the add-device view model as its data context and registers the window for accessibility
 * so Escape closes it. Loading starts the flow, and closing cancels it and then disposes the
 * model; the buttons forward to the model's async methods.
 */
using System.Windows;
using SolvaVia.UI.Accessibility;

namespace SolvaVia.UI.Pairing;

public partial class AddDeviceWindow : Window
{
    private readonly AddDeviceViewModel _viewModel;

    public AddDeviceWindow(AddDeviceViewModel viewModel, AccessibilityService accessibility)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        accessibility.RegisterWindow(this, CloseButton, closeOnEscape: true);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs eventArgs)
    {
        await _viewModel.InitializeAsync();
    }

    /// <summary>
    /// Cancel runs before Dispose so the active session is ended. Dispose then makes any start
    /// still in flight end its own session.
    /// </summary>
    private async void Window_Closed(object? sender, EventArgs eventArgs)
    {
        await _viewModel.CancelAsync();
        _viewModel.Dispose();
    }

    private void Close_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    private async void Retry_Click(object sender, RoutedEventArgs eventArgs)
    {
        await _viewModel.RestartAsync();
    }

    private async void ContinueToPairing_Click(object sender, RoutedEventArgs eventArgs)
    {
        await _viewModel.ContinueToPairingAsync();
    }
}
