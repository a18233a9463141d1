/*
 * A styled message or confirmation dialog: the public constructor gives a single OK button, and
 * ShowConfirmation shows a modal confirm-and-cancel version and reports whether the owner
 * confirmed.
 */
using System.Windows;
using SolvaVia.Core.Localization;

namespace SolvaVia.UI.Lifetime;

public partial class CyberDialogWindow : Window
{
    public CyberDialogWindow(string title, string message)
        : this(title, message, UiStrings.Get("Common_Ok"), null)
    {
    }

    private CyberDialogWindow(string title, string message, string confirmText, string? cancelText)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
        if (cancelText is null)
        {
            // With no cancel button, the confirm button also answers Escape.
            CancelButton.Visibility = Visibility.Collapsed;
            ConfirmButton.IsCancel = true;
        }
        else
        {
            CancelButton.Content = cancelText;
        }

        // Attaches to the visible main window unless this window is the main window; otherwise it
        // centres on the screen.
        if (Application.Current?.MainWindow is { IsVisible: true } owner && !ReferenceEquals(owner, this))
            Owner = owner;
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    public static bool ShowConfirmation(
        string title,
        string message,
        string confirmText = "",
        string cancelText = "",
        Window? owner = null)
    {
        var window = new CyberDialogWindow(
            title,
            message,
            string.IsNullOrEmpty(confirmText) ? UiStrings.Get("Common_Confirm") : confirmText,
            string.IsNullOrEmpty(cancelText) ? UiStrings.Get("Common_Cancel") : cancelText);
        // An explicit owner overrides the one chosen in the constructor and centres the dialog on
        // it.
        if (owner is not null)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // ShowDialog yields true only when Confirm_Click set DialogResult; every other way of
        // closing counts as not confirmed.
        return window.ShowDialog() == true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs eventArgs) => DialogResult = true;
}
