/*
 * Wraps UserConsentVerifier in two calls that turn platform errors into status values. Any
 * exception other than cancellation becomes PlatformError, and each status is paired with a
 * localized message. Verification looks up the active window, or else the main window, on the
 * application dispatcher. On Windows 11 builds it requests a prompt owned by that window;
 * otherwise it uses the unowned prompt.
 */
using System.Windows;
using System.Windows.Interop;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Localization;
using SolvaVia.Core.Models;
using Windows.Security.Credentials.UI;

namespace SolvaVia.UI.Platform;

/// <summary>
/// Windows Hello through the WinRT UserConsentVerifier. From Windows 11 the prompt is owned by
/// the application's active window (the lock overlay), so it is not hidden behind it.
/// </summary>
public sealed class WindowsHelloPlatformAdapter : IWindowsHelloPlatformAdapter
{
    public async Task<WindowsHelloAvailability> CheckAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        WindowsHelloAvailabilityStatus status;
        try
        {
            // AsTask ties the WinRT operation to the token, so cancellation escapes as
            // OperationCanceledException. A value outside the five known ones maps to Unknown.
            status = await UserConsentVerifier.CheckAvailabilityAsync().AsTask(cancellationToken).ConfigureAwait(false) switch
            {
                UserConsentVerifierAvailability.Available => WindowsHelloAvailabilityStatus.Available,
                UserConsentVerifierAvailability.DeviceBusy => WindowsHelloAvailabilityStatus.DeviceBusy,
                UserConsentVerifierAvailability.DeviceNotPresent => WindowsHelloAvailabilityStatus.DeviceNotPresent,
                UserConsentVerifierAvailability.DisabledByPolicy => WindowsHelloAvailabilityStatus.DisabledByPolicy,
                UserConsentVerifierAvailability.NotConfiguredForUser => WindowsHelloAvailabilityStatus.NotConfiguredForUser,
                _ => WindowsHelloAvailabilityStatus.Unknown,
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            status = WindowsHelloAvailabilityStatus.PlatformError;
        }

        // Only Available and NotConfiguredForUser have their own messages. DeviceBusy,
        // PlatformError and every other status share WindowsHello_Unavailable.
        return new WindowsHelloAvailability(status, UiStrings.Get(status switch
        {
            WindowsHelloAvailabilityStatus.Available => "WindowsHello_Available",
            WindowsHelloAvailabilityStatus.NotConfiguredForUser => "Unlock_HelloNotConfigured",
            _ => "WindowsHello_Unavailable",
        }));
    }

    public async Task<WindowsHelloVerificationResult> RequestVerificationAsync(string message, CancellationToken cancellationToken = default)
    {
        // An empty or whitespace message throws before any platform call.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        WindowsHelloVerificationStatus status;
        try
        {
            var owner = await FindOwnerWindowAsync().ConfigureAwait(false);
            // Build 22000 is the first Windows 11 build. An owner handle of 0, meaning no window
            // or no handle yet, also falls back to the unowned prompt.
            var operation = owner != 0 && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)
                ? UserConsentVerifierInterop.RequestVerificationForWindowAsync(owner, message)
                : UserConsentVerifier.RequestVerificationAsync(message);
            status = await operation.AsTask(cancellationToken).ConfigureAwait(false) switch
            {
                UserConsentVerificationResult.Verified => WindowsHelloVerificationStatus.Verified,
                UserConsentVerificationResult.Canceled => WindowsHelloVerificationStatus.Canceled,
                UserConsentVerificationResult.RetriesExhausted => WindowsHelloVerificationStatus.RetriesExhausted,
                UserConsentVerificationResult.DeviceBusy => WindowsHelloVerificationStatus.DeviceBusy,
                UserConsentVerificationResult.DeviceNotPresent => WindowsHelloVerificationStatus.DeviceNotPresent,
                UserConsentVerificationResult.DisabledByPolicy => WindowsHelloVerificationStatus.DisabledByPolicy,
                UserConsentVerificationResult.NotConfiguredForUser => WindowsHelloVerificationStatus.NotConfiguredForUser,
                _ => WindowsHelloVerificationStatus.Unknown,
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            status = WindowsHelloVerificationStatus.PlatformError;
        }

        // Verified, Canceled and NotConfiguredForUser get their own messages. Every other status,
        // RetriesExhausted included, shares WindowsHello_Failed.
        return new WindowsHelloVerificationResult(status, UiStrings.Get(status switch
        {
            WindowsHelloVerificationStatus.Verified => "Unlock_HelloSuccess",
            WindowsHelloVerificationStatus.Canceled => "WindowsHello_Canceled",
            WindowsHelloVerificationStatus.NotConfiguredForUser => "Unlock_HelloNotConfigured",
            _ => "WindowsHello_Failed",
        }));
    }

    /// <summary>
    /// Runs on the WPF dispatcher because Windows and IsActive must be read on the UI thread.
    /// Returns 0 when there is no Application.
    /// </summary>
    private static async Task<nint> FindOwnerWindowAsync()
    {
        var application = Application.Current;
        if (application is null) return 0;
        return await application.Dispatcher.InvokeAsync(() =>
        {
            var window = application.Windows.OfType<Window>().FirstOrDefault(static candidate => candidate.IsActive)
                ?? application.MainWindow;
            // WindowInteropHelper.Handle is 0 for a window whose native handle hasn't been created
            // yet.
            return window is null ? 0 : new WindowInteropHelper(window).Handle;
        });
    }
}
