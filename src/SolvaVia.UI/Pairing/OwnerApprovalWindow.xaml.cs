/*
 * Shows an OwnerApprovalViewModel and records the owner's choice. Approve marks it approved and
 * then closes. Refuse, or closing the window any other way, leaves it unapproved. RefuseButton is
 * registered with accessibility, with closeOnEscape set.
 */
using System.Windows;
using SolvaVia.UI.Accessibility;

namespace SolvaVia.UI.Pairing;

public sealed partial class OwnerApprovalWindow : Window
{
    private readonly OwnerApprovalViewModel _viewModel;

    public OwnerApprovalWindow(OwnerApprovalViewModel viewModel, AccessibilityService accessibility)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        accessibility.RegisterWindow(this, RefuseButton, closeOnEscape: true);
    }

    private void Approve_Click(object sender, RoutedEventArgs eventArgs)
    {
        _viewModel.Approve();
        Close();
    }

    private void Refuse_Click(object sender, RoutedEventArgs eventArgs) => Close();
}
