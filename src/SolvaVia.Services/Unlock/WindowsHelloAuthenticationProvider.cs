/*
 * Adapts the Windows Hello service to the unlock provider contract. IsAvailable needs both the
 * user's Windows Hello setting and platform availability. AuthenticateAsync runs the service's
 * verification and maps its status to an UnlockResult.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class WindowsHelloAuthenticationProvider : IAuthenticationProvider
{
    private readonly IWindowsHelloService _windowsHelloService;

    public WindowsHelloAuthenticationProvider(IWindowsHelloService windowsHelloService)
    {
        _windowsHelloService = windowsHelloService;
    }

    public AuthenticationProviderType ProviderType => AuthenticationProviderType.WindowsHello;

    public bool IsAvailable =>
        _windowsHelloService.CurrentSettings.WindowsHelloEnabled
        && _windowsHelloService.CurrentAvailability.IsAvailable;

    public async Task<UnlockResult> AuthenticateAsync(
        UnlockRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A request aimed at another provider returns ProviderUnavailable without starting a
        // verification prompt.
        if (request.ProviderType != ProviderType)
        {
            return UnlockResult.ProviderUnavailable(
                ProviderType,
                "La demande ne cible pas Windows Hello.");
        }

        var verification = await _windowsHelloService
            .VerifyAsync(cancellationToken)
            .ConfigureAwait(false);

        // Verified maps to Success, Canceled to Cancelled and PlatformError to Failure. Any other
        // status becomes ProviderUnavailable. The service's message is passed through unchanged in
        // every case.
        return verification.Status switch
        {
            WindowsHelloVerificationStatus.Verified => UnlockResult.Success(ProviderType, verification.Message),
            WindowsHelloVerificationStatus.Canceled => UnlockResult.Cancelled(ProviderType, verification.Message),
            WindowsHelloVerificationStatus.PlatformError => UnlockResult.Failure(ProviderType, verification.Message),
            _ => UnlockResult.ProviderUnavailable(ProviderType, verification.Message)
        };
    }
}
