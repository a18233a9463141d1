using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using SolvaVia.Core.Localization;
using SolvaVia.UI.Unlock;

namespace SolvaVia.UI.OwnerExperience;

/// <summary>
/// A one-time confirmation step: the owner must press the current reveal shortcut once
/// to confirm, and <c>Escape</c> or a Cancel press declines. The shortcut press's
/// modifiers are read here as ordinary window input.
/// </summary>
public partial class DiscreetModeConfirmationWindow : Window
{
    public DiscreetModeConfirmationWindow()
    {
        InitializeComponent();
        ShortcutText.Text = DiscreetRevealShortcut.DisplayText;
        AutomationProperties.SetName(ShortcutText, DiscreetRevealShortcut.DisplayText);
        // Focus goes to the window on load, so the first key press reaches PreviewKeyDown without
        // a click.
        Loaded += (_, _) => Keyboard.Focus(this);
    }

    /// <summary>
    /// Shows the confirmation for <paramref name="owner"/> and returns <c>true</c> only
    /// when the owner completed the confirmation shortcut; any other outcome (Cancel,
    /// Escape) yields <c>false</c>.
    /// </summary>
    public static bool Confirm(Window owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var window = new DiscreetModeConfirmationWindow { Owner = owner };
        // ShowDialog yields false or null when the window is closed any other way, so only a
        // completed shortcut confirms.
        return window.ShowDialog() == true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Some key combinations (notably Alt-chords) deliver the real key through SystemKey.
        var key = eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;
        // Escape is tested before the shortcut, so it always declines.
        if (key == Key.Escape)
        {
            eventArgs.Handled = true;
            DialogResult = false;
            Close();
            return;
        }

        // Modifiers are read at the moment the main key goes down, so the full chord must be held
        // then.
        if (DiscreetRevealShortcut.Matches(key, Keyboard.Modifiers))
        {
            eventArgs.Handled = true;
            DialogResult = true;
            Close();
            return;
        }

        // A pure modifier transition is not a "wrong combination" to answer; the owner
        // simply has not finished assembling the full chord yet.
        if (IsModifierOnly(key)) return;

        // Tab, Enter and Space move to and press Cancel.
        if (key is Key.Tab or Key.Enter or Key.Space) return;

        // Any other key shows the error, stays handled so no control acts on it, and leaves the
        // window open for another try.
        ConfirmationStatusText.Text = UiStrings.Get("DiscreetConfirm_Incorrect");
        ConfirmationStatusText.SetResourceReference(TextBlock.ForegroundProperty, "CyberCriticalBrush");
        AutomationProperties.SetName(ConfirmationStatusText, ConfirmationStatusText.Text);
        eventArgs.Handled = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The Windows keys count as modifiers here, as do both sides of Ctrl, Alt and Shift.
    /// </summary>
    private static bool IsModifierOnly(Key key) => key is
        Key.LeftCtrl or Key.RightCtrl
        or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift
        or Key.LWin or Key.RWin;
}
