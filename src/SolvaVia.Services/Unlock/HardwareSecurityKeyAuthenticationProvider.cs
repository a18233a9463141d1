/*
 * Unlocks with a FIDO2 security key. Availability is derived from the trusted device registry, and
 * verification is delegated to the hardware key service's VerifyAnyAsync. Its outcome and expected
 * exceptions are translated into UnlockResult values.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class HardwareSecurityKeyAuthenticationProvider : IAuthenticationProvider
{
    private readonly IHardwareSecurityKeyService _hardwareSecurityKeyService;
    private readonly ITrustedDeviceService _trustedDeviceService;

    public HardwareSecurityKeyAuthenticationProvider(
        IHardwareSecurityKeyService hardwareSecurityKeyService,
        ITrustedDeviceService trustedDeviceService)
    {
        _hardwareSecurityKeyService = hardwareSecurityKeyService;
        _trustedDeviceService = trustedDeviceService;
    }

    public AuthenticationProviderType ProviderType => AuthenticationProviderType.YubiKey;

    /// <summary>
    /// The provider is available when at least one device is an active security key with the Unlock
    /// permission and non-blank credential id, public key and user handle. A key missing any of
    /// these does not count.
    /// </summary>
    public bool IsAvailable => _trustedDeviceService.Devices.Any(device =>
        device.DeviceType == TrustedDeviceType.SecurityKey
        && device.DeviceStatus == TrustedDeviceStatus.Active
        && device.DevicePermissions.HasFlag(TrustedDevicePermissions.Unlock)
        && !string.IsNullOrWhiteSpace(device.CredentialIdBase64)
        && !string.IsNullOrWhiteSpace(device.PublicKeyBase64)
        && !string.IsNullOrWhiteSpace(device.Fido2UserHandleBase64));

    public async Task<UnlockResult> AuthenticateAsync(UnlockRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A request aimed at another provider type is answered as "provider unavailable" rather
        // than as a failed attempt.
        if (request.ProviderType != ProviderType)
        {
            return UnlockResult.ProviderUnavailable(
                ProviderType,
                "La demande ne cible pas une clé de sécurité.");
        }

        // Availability is rechecked here, so a key revoked after selection is refused before the
        // hardware is touched.
        if (!IsAvailable)
        {
            return UnlockResult.ProviderUnavailable(
                ProviderType,
                "Aucune clé de sécurité active n'est enregistrée.");
        }

        try
        {
            var result = await _hardwareSecurityKeyService.VerifyAnyAsync(cancellationToken)
                .ConfigureAwait(false);
            // Cancellation is checked before success, so a cancelled verification maps to
            // Cancelled whatever Succeeded holds.
            if (result.IsCanceled)
            {
                return UnlockResult.Cancelled(ProviderType, result.Message);
            }

            return result.Succeeded
                ? UnlockResult.Success(ProviderType, result.Message)
                : UnlockResult.Failure(ProviderType, result.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown by the service becomes a Cancelled result instead of an
            // exception.
            return UnlockResult.Cancelled(ProviderType, "Vérification annulée.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // Only InvalidOperationException and ArgumentException are turned into a failure; any
            // other exception propagates to the caller.
            return UnlockResult.Failure(ProviderType, "Impossible de vérifier la clé. SolvaVia reste verrouillé.");
        }
    }
}
