/*
 * Creates the first password. Save copies both password boxes into char arrays, clears the boxes
 * and passes the arrays to InitializeAsync. On success it sets DialogResult and closes; on failure
 * it shows and announces the message and returns focus to the new password box.
 */
using SolvaVia.Core.Interfaces;
using SolvaVia.UI.Accessibility;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;

namespace SolvaVia.UI;

public partial class CredentialSetupWindow : Window
{
    private readonly ICredentialEngine _credentialEngine;
    private readonly AccessibilityService _accessibility;
    private bool _isSaving;

    public CredentialSetupWindow(ICredentialEngine credentialEngine, AccessibilityService accessibility)
    {
        _credentialEngine = credentialEngine;
        _accessibility = accessibility;
        InitializeComponent();
        _accessibility.RegisterWindow(this, NewPasswordInput);
    }

    private async void Save_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Keeps overlapping clicks out while an earlier save is still awaiting.
        if (_isSaving)
        {
            return;
        }

        _isSaving = true;
        SaveButton.IsEnabled = false;
        var password = NewPasswordInput.Password.ToCharArray();
        var confirmation = ConfirmationInput.Password.ToCharArray();
        NewPasswordInput.Clear();
        ConfirmationInput.Clear();

        try
        {
            var result = await _credentialEngine.InitializeAsync(
                password,
                confirmation);
            StatusText.Text = result.Message;
            // The announcement is assertive only when the result failed.
            _accessibility.AnnounceStatus(StatusText, result.Message, assertive: !result.IsSuccess);
            if (result.IsSuccess)
            {
                // A caller that opened this window with ShowDialog gets true back.
                DialogResult = true;
                Close();
                return;
            }

            await _accessibility.FocusAsync(NewPasswordInput);
        }
        finally
        {
            // Clears the copies on success and on failure alike.
            Zero(password);
            Zero(confirmation);
            _isSaving = false;
            SaveButton.IsEnabled = true;
        }
    }

    private static void Zero(char[] buffer)
    {
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(buffer.AsSpan()));
    }
}
