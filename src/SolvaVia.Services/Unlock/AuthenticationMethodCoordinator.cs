/*
 * Reports whether each unlock method is enabled and usable by combining each registered provider's
 * own IsAvailable with two cached platform checks. RefreshAsync queries the optional hardware key
 * and recovery media services and stores the outcomes in two flags that GetAvailability reads
 * later, so security key and recovery media availability reflect the last refresh. Both flags
 * start false, so before the first refresh a registered key or medium shows as unavailable
 * whenever its service was injected. Windows Hello enabling and disabling are forwarded directly
 * to the Windows Hello service.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class AuthenticationMethodCoordinator : IAuthenticationMethodCoordinator
{
    /// <summary>
    /// Providers are keyed by their ProviderType. ToDictionary throws ArgumentException if two
    /// injected providers report the same type.
    /// </summary>
    private readonly IReadOnlyDictionary<AuthenticationProviderType, IAuthenticationProvider> _providers;
    private readonly IWindowsHelloService _windowsHelloService;
    private readonly IHardwareSecurityKeyService? _hardwareSecurityKeyService;
    private readonly IRecoveryMediaService? _recoveryMediaService;
    /// <summary>
    /// Both flags are written only by RefreshAsync and read by GetAvailability. They stay false
    /// until a refresh succeeds.
    /// </summary>
    private bool _hardwarePlatformAvailable;
    private bool _recoveryMediaPresent;

    public AuthenticationMethodCoordinator(
        IEnumerable<IAuthenticationProvider> providers,
        IWindowsHelloService windowsHelloService,
        IHardwareSecurityKeyService? hardwareSecurityKeyService = null,
        IRecoveryMediaService? recoveryMediaService = null)
    {
        _providers = providers.ToDictionary(provider => provider.ProviderType);
        _windowsHelloService = windowsHelloService;
        _hardwareSecurityKeyService = hardwareSecurityKeyService;
        _recoveryMediaService = recoveryMediaService;
    }

    public AuthenticationMethodAvailability GetAvailability(AuthenticationProviderType providerType)
    {
        if (providerType == AuthenticationProviderType.Password)
        {
            // For Password, the enabled flag is fixed at true. It counts as available only when a
            // Password provider is registered and reports IsAvailable.
            var available = _providers.TryGetValue(providerType, out var provider) && provider.IsAvailable;
            return new AuthenticationMethodAvailability(
                providerType,
                true,
                available,
                available ? "Le mot de passe local est disponible." : "Le mot de passe local est indisponible.");
        }

        // Windows Hello is always reported as neither enabled nor available, with status
        // NotSupported, whatever the Windows Hello service would say.
        if (providerType == AuthenticationProviderType.WindowsHello)
        {
            return new AuthenticationMethodAvailability(
                providerType,
                false,
                false,
                "Windows Hello a été retiré de SolvaVia.",
                WindowsHelloAvailabilityStatus.NotSupported);
        }

        if (providerType == AuthenticationProviderType.YubiKey)
        {
            var providerAvailable = _providers.TryGetValue(providerType, out var provider) && provider.IsAvailable;
            // The platform flag matters only when a key provider is available and a hardware
            // service was injected; with no service, the platform counts as available. Example:
            // provider available, service present, flag false → available false and the FIDO2
            // message.
            var platformAvailable = !providerAvailable || _hardwareSecurityKeyService is null || _hardwarePlatformAvailable;
            var available = providerAvailable && platformAvailable;
            return new AuthenticationMethodAvailability(
                providerType,
                providerAvailable,
                available,
                !providerAvailable
                    ? "Aucune cle de securite active n'est enregistree."
                    : available
                        ? "Cle enregistree. Sa presence sera verifiee lors de la selection."
                        : "Cle enregistree, mais la plateforme FIDO2 est indisponible.");
        }

        if (providerType == AuthenticationProviderType.RecoveryMedia)
        {
            var providerAvailable = _providers.TryGetValue(providerType, out var provider) && provider.IsAvailable;
            // This follows the same pattern as the key check. With a provider available and the
            // service injected but no medium detected at the last refresh, the result is enabled
            // but unavailable, with the "not inserted" message.
            var mediaAvailable = !providerAvailable || _recoveryMediaService is null || _recoveryMediaPresent;
            var available = providerAvailable && mediaAvailable;
            return new AuthenticationMethodAvailability(
                providerType,
                providerAvailable,
                available,
                !providerAvailable
                    ? "Aucun support de recuperation actif n'est enregistre."
                    : available
                        ? "Un support de recuperation enregistre est present."
                        : "Support enregistre, mais aucun support n'est insere.");
        }

        // Any provider type not handled above is reported as not enabled and not available.
        return new AuthenticationMethodAvailability(
            providerType,
            false,
            false,
            "Cette methode d'authentification n'est pas implementee.");
    }

    /// <summary>
    /// The two checks run one after the other. Any exception, including cancellation, sets the
    /// matching flag to false instead of propagating. A service that was not injected leaves its
    /// flag untouched.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (_hardwareSecurityKeyService is not null)
        {
            try
            {
                var result = await _hardwareSecurityKeyService.GetPlatformAvailabilityAsync(cancellationToken).ConfigureAwait(false);
                _hardwarePlatformAvailable = result.IsSupported;
            }
            catch (Exception)
            {
                _hardwarePlatformAvailable = false;
            }
        }

        if (_recoveryMediaService is not null)
        {
            try
            {
                _recoveryMediaPresent = await _recoveryMediaService.HasValidatedMediaPresentAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                _recoveryMediaPresent = false;
            }
        }
    }

    /// <summary>
    /// The result comes straight from the Windows Hello service. No coordinator state changes.
    /// </summary>
    public async Task<WindowsHelloActivationResult> EnableWindowsHelloAsync(CancellationToken cancellationToken = default)
        => await _windowsHelloService.EnableAsync(cancellationToken).ConfigureAwait(false);

    public async Task DisableWindowsHelloAsync(CancellationToken cancellationToken = default)
        => await _windowsHelloService.DisableAsync(cancellationToken).ConfigureAwait(false);
}
