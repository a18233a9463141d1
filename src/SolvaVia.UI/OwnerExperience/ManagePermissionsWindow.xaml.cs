/*
 * Shows the permission editor with the view-model as its binding source. Save closes the window
 * with a true result only after a successful save; otherwise the window stays open to show the
 * status.
 */
using System.Windows;

namespace SolvaVia.UI.OwnerExperience;

public partial class ManagePermissionsWindow : Window
{
    private readonly ManagePermissionsViewModel _viewModel;

    public ManagePermissionsWindow(ManagePermissionsViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    private async void Save_Click(object sender, RoutedEventArgs eventArgs)
    {
        await _viewModel.SaveAsync();
        if (_viewModel.SavedSuccessfully)
        {
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs eventArgs) => Close();
}
