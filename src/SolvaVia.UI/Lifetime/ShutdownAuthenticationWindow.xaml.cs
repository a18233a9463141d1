/*
 * Asks the owner to authorize a shutdown by password, checked by the credential engine, or by
 * Windows Hello, run through the unlock controller. Both buttons go through BeginAttempt and
 * EndAttempt so only one attempt runs at a time, and both end in CompleteAttemptAsync, which logs
 * the outcome and then closes the dialog on success or shows the message and refocuses the
 * password box on failure. AuthorizationResult starts as Cancelled, so closing without any attempt
 * reports that.
 */
using System.Windows;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.UI.Accessibility;

namespace SolvaVia.UI.Lifetime;

public partial class ShutdownAuthenticationWindow : Window
{
    private readonly IUnlockController _unlockController;
    private readonly IApplicationEventLogger _logger;
    private readonly IClock _clock;
    private readonly AccessibilityService _accessibility;
    private readonly ICredentialEngine _ownerCredentials;
    private bool _busy;

    public ShutdownAuthenticationWindow(
        IUnlockController unlockController,
        bool windowsHelloEnabled,
        IApplicationEventLogger logger,
        IClock clock,
        AccessibilityService accessibility,
        ICredentialEngine ownerCredentials)
    {
        _unlockController = unlockController;
        _logger = logger;
        _clock = clock;
        _accessibility = accessibility;
        _ownerCredentials = ownerCredentials;
        InitializeComponent();
        // The Windows Hello button is shown only when the caller says Hello is enabled.
        WindowsHelloButton.Visibility = windowsHelloEnabled ? Visibility.Visible : Visibility.Collapsed;
        _accessibility.RegisterWindow(this, PasswordInput, closeOnEscape: true);
    }

    public ShutdownAuthorizationResult AuthorizationResult { get; private set; } = ShutdownAuthorizationResult.Cancelled;

    private async void Confirm_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!BeginAttempt())
            return;

        // Copied into an array that is zeroed in finally, and the box is emptied before
        // verification starts.
        var password = PasswordInput.Password.ToCharArray();
        PasswordInput.Clear();
        try
        {
            var result = await _ownerCredentials.VerifyAsync(password);
            await CompleteAttemptAsync(result.IsSuccess, result.Message);
        }
        finally
        {
            Array.Clear(password);
            EndAttempt();
        }
    }

    private async void WindowsHello_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!BeginAttempt())
            return;

        try
        {
            // A fresh Windows Hello session with an empty secret; the request is disposed when the
            // attempt ends.
            using var request = UnlockRequest.Create(
                UnlockSession.Create(_clock.UtcNow, AuthenticationProviderType.WindowsHello),
                ReadOnlySpan<char>.Empty);
            var result = await _unlockController.AuthenticateAsync(request);
            await CompleteAttemptAsync(
                result.Status == UnlockResultStatus.Success,
                result.Message);
        }
        finally
        {
            EndAttempt();
        }
    }

    private bool BeginAttempt()
    {
        // Both click handlers run on the UI thread, so this flag alone keeps a second attempt from
        // starting while one is awaited.
        if (_busy)
            return false;
        _busy = true;
        ConfirmButton.IsEnabled = false;
        WindowsHelloButton.IsEnabled = false;
        return true;
    }

    private void EndAttempt()
    {
        _busy = false;
        ConfirmButton.IsEnabled = true;
        WindowsHelloButton.IsEnabled = true;
    }

    private async Task CompleteAttemptAsync(bool authorized, string message)
    {
        // Only the outcome is logged, never the message or any credential.
        await _logger.WriteAsync(new ApplicationEvent(
            _clock.UtcNow,
            authorized ? ApplicationEventLevel.Information : ApplicationEventLevel.Warning,
            "ShutdownAuthorization",
            nameof(ShutdownAuthenticationWindow),
            authorized ? "Authorized" : "Refused"));
        if (authorized)
        {
            AuthorizationResult = ShutdownAuthorizationResult.Authorized;
            // Setting DialogResult closes the modal window.
            DialogResult = true;
            return;
        }

        // A failure replaces Cancelled, so closing after a refusal reports Failed.
        AuthorizationResult = ShutdownAuthorizationResult.Failed;
        StatusText.Text = message;
        _accessibility.AnnounceStatus(StatusText, message, assertive: true);
        await _accessibility.FocusAsync(PasswordInput);
    }
}
