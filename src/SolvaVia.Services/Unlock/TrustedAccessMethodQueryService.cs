/*
 * Builds a status for each trusted access method kind. Password and Windows Hello are copied from
 * the authentication coordinator. Mobile devices and hardware keys are derived from the trusted
 * device registry, and the hardware key path also queries the FIDO2 platform.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class TrustedAccessMethodQueryService : ITrustedAccessMethodQueryService
{
    /// <summary>
    /// A single shared empty list is used as the device list for coordinator-based statuses, which
    /// never carry device ids.
    /// </summary>
    private static readonly IReadOnlyList<Guid> NoDevices = Array.Empty<Guid>();
    private readonly IAuthenticationMethodCoordinator _authenticationMethodCoordinator;
    private readonly ITrustedDeviceService _trustedDeviceService;
    private readonly IHardwareSecurityKeyService _hardwareSecurityKeyService;

    public TrustedAccessMethodQueryService(
        IAuthenticationMethodCoordinator authenticationMethodCoordinator,
        ITrustedDeviceService trustedDeviceService,
        IHardwareSecurityKeyService hardwareSecurityKeyService)
    {
        _authenticationMethodCoordinator = authenticationMethodCoordinator;
        _trustedDeviceService = trustedDeviceService;
        _hardwareSecurityKeyService = hardwareSecurityKeyService;
    }

    public async Task<IReadOnlyList<TrustedAccessMethodStatus>> GetStatusesAsync(
        CancellationToken cancellationToken = default)
    {
        // One status is produced per enum value, in declared order, each awaited in turn. An enum
        // value that GetStatusAsync does not handle makes the whole call throw
        // ArgumentOutOfRangeException.
        var kinds = Enum.GetValues<TrustedAccessMethodKind>();
        var statuses = new List<TrustedAccessMethodStatus>(kinds.Length);
        foreach (var kind in kinds)
        {
            statuses.Add(await GetStatusAsync(kind, cancellationToken).ConfigureAwait(false));
        }

        return statuses;
    }

    /// <summary>
    /// Only the hardware key branch does asynchronous work; the others are computed synchronously
    /// and wrapped in completed tasks.
    /// </summary>
    public Task<TrustedAccessMethodStatus> GetStatusAsync(
        TrustedAccessMethodKind kind,
        CancellationToken cancellationToken = default)
        => kind switch
        {
            TrustedAccessMethodKind.Password =>
                Task.FromResult(FromCoordinator(AuthenticationProviderType.Password, kind)),
            TrustedAccessMethodKind.WindowsHello =>
                Task.FromResult(FromCoordinator(AuthenticationProviderType.WindowsHello, kind)),
            TrustedAccessMethodKind.MobileTrustedDevice =>
                Task.FromResult(GetMobileTrustedDeviceStatus()),
            TrustedAccessMethodKind.HardwareSecurityKey =>
                GetHardwareSecurityKeyStatusAsync(cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };

    private TrustedAccessMethodStatus FromCoordinator(
        AuthenticationProviderType providerType,
        TrustedAccessMethodKind kind)
    {
        var availability = _authenticationMethodCoordinator.GetAvailability(providerType);
        return new TrustedAccessMethodStatus(
            kind,
            availability.IsEnabled,
            availability.IsAvailable,
            availability.Message,
            NoDevices);
    }

    /// <summary>
    /// "Configured" means any mobile-category device regardless of status, while "available" needs
    /// at least one Active one. Example: one active and one suspended phone → configured,
    /// available, message "1 appareil(s)…", ids of the active phone only.
    /// </summary>
    private TrustedAccessMethodStatus GetMobileTrustedDeviceStatus()
    {
        var mobileDevices = _trustedDeviceService.Devices
            .Where(device => device.Category == TrustedDeviceCategory.Mobile)
            .ToArray();
        var activeDeviceIds = mobileDevices
            .Where(device => device.DeviceStatus == TrustedDeviceStatus.Active)
            .Select(device => device.DeviceId)
            .ToArray();
        var hasMobileDevices = mobileDevices.Length > 0;
        var hasActiveDevices = activeDeviceIds.Length > 0;
        var message = hasActiveDevices
            ? $"{activeDeviceIds.Length} appareil(s) de confiance actif(s)."
            : hasMobileDevices
                ? "Les appareils associés sont suspendus ou révoqués."
                : "Aucun téléphone ou tablette de confiance associé.";
        return new TrustedAccessMethodStatus(
            TrustedAccessMethodKind.MobileTrustedDevice,
            hasMobileDevices,
            hasActiveDevices,
            message,
            activeDeviceIds);
    }

    private async Task<TrustedAccessMethodStatus> GetHardwareSecurityKeyStatusAsync(
        CancellationToken cancellationToken)
    {
        // Devices are selected by DeviceType alone. Unlock permission and stored credential fields
        // are not examined here.
        var keyDevices = _trustedDeviceService.Devices
            .Where(device => device.DeviceType == TrustedDeviceType.SecurityKey)
            .ToArray();
        var activeDeviceIds = keyDevices
            .Where(device => device.DeviceStatus == TrustedDeviceStatus.Active)
            .Select(device => device.DeviceId)
            .ToArray();
        var isConfigured = keyDevices.Length > 0;
        // The platform is queried even when no key is configured, because its message is shown in
        // that case. Exceptions from this call are not caught here.
        var platformAvailability = await _hardwareSecurityKeyService
            .GetPlatformAvailabilityAsync(cancellationToken)
            .ConfigureAwait(false);
        // Example: one active key but the platform unsupported → configured true, available false,
        // message "Les clés de sécurité associées sont indisponibles.".
        var isAvailable = isConfigured && activeDeviceIds.Length > 0 && platformAvailability.IsSupported;
        var message = isConfigured
            ? isAvailable
                ? $"{activeDeviceIds.Length} clé(s) de sécurité active(s)."
                : "Les clés de sécurité associées sont indisponibles."
            : platformAvailability.Message;

        return new TrustedAccessMethodStatus(
            TrustedAccessMethodKind.HardwareSecurityKey,
            isConfigured,
            isAvailable,
            message,
            activeDeviceIds);
    }
}
