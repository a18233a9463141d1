/*
 * Runs a password change. Save copies the three password boxes into char arrays and clears the
 * boxes. It calls DeleteAsync with the current password, then InitializeAsync with the new pair.
 * If the new password is refused, it re-creates the old one or switches to a reset layout. The
 * _currentPasswordConsumed flag carries over between clicks. All copies are zeroed in finally.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.UI.Accessibility;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace SolvaVia.UI;

public partial class ChangePasswordWindow : Window
{
    private readonly ICredentialEngine _credentialEngine;
    private readonly AccessibilityService _accessibility;
    private bool _isSaving;
    /// <summary>
    /// True after DeleteAsync succeeds until the old password is restored; while true, a retry
    /// skips DeleteAsync and goes straight to InitializeAsync.
    /// </summary>
    private bool _currentPasswordConsumed;

    public ChangePasswordWindow(ICredentialEngine credentialEngine, AccessibilityService accessibility)
    {
        _credentialEngine = credentialEngine;
        _accessibility = accessibility;
        InitializeComponent();
        _accessibility.RegisterWindow(this, CurrentPasswordInput);
    }

    private async void Save_Click(object sender, RoutedEventArgs eventArgs)
    {
        // An async void handler can run again during an await, so this flag and the disabled
        // button allow only one save at a time.
        if (_isSaving)
        {
            return;
        }

        _isSaving = true;
        SaveButton.IsEnabled = false;
        var newPassword = NewPasswordInput.Password.ToCharArray();
        var confirmation = ConfirmationInput.Password.ToCharArray();
        // The boxes are cleared before any await, so the char arrays hold the only copies the code
        // keeps.
        NewPasswordInput.Clear();
        ConfirmationInput.Clear();

        var current = CurrentPasswordInput.Password.ToCharArray();
        CurrentPasswordInput.Clear();

        try
        {
            if (!_currentPasswordConsumed)
            {
                var verification = await _credentialEngine.DeleteAsync(current);
                if (!verification.IsSuccess)
                {
                    StatusText.Text = verification.Message;
                    _accessibility.AnnounceStatus(
                        StatusText,
                        verification.Message,
                        assertive: true);
                    await _accessibility.FocusAsync(CurrentPasswordInput);
                    return;
                }

                _currentPasswordConsumed = true;
            }

            var initialization = await _credentialEngine.InitializeAsync(
                newPassword,
                confirmation);
            StatusText.Text = initialization.Message;

            if (initialization.IsSuccess)
            {
                _accessibility.AnnounceStatus(StatusText, initialization.Message);
                Close();
                return;
            }

            // The new password was refused: put the old one back so the owner is never left without one.
            if (current.Length > 0 && (await _credentialEngine.InitializeAsync(current, current)).IsSuccess)
            {
                // The old password is back, so the next attempt must pass DeleteAsync again.
                _currentPasswordConsumed = false;
            }
            else
            {
                // Reached when the current entry was empty or restoring it failed; from then on
                // the window offers only creating a password.
                EnterRecoveryState();
            }
            _accessibility.AnnounceStatus(
                StatusText,
                initialization.Message,
                assertive: true);
            await _accessibility.FocusAsync(NewPasswordInput);
        }
        finally
        {
            // Runs on every path, early returns included, so no plain copy outlives the click.
            Zero(current);
            Zero(newPassword);
            Zero(confirmation);
            _isSaving = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void EnterRecoveryState()
    {
        CurrentPasswordPanel.Visibility = Visibility.Collapsed;
        CurrentPasswordInput.IsEnabled = false;
        HeadingText.Text = UiStrings.Get("Password_ResetTitle");
        IntroText.Text = UiStrings.Get("Password_ResetDescription");
        SaveButton.Content = UiStrings.Get("Password_CreateAction");
    }

    private static void Zero(char[] buffer)
    {
        // Viewing the chars as bytes lets ZeroMemory clear both bytes of each char; an empty array
        // is left as is.
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(buffer.AsSpan()));
    }
}
