/*
 * Works out which trust policy levels the current unlock factors can satisfy.
 * GetRegisteredFamilies asks the authentication method coordinator which providers are enabled,
 * maps them to factor families, and adds TrustedDevice when a qualifying mobile device exists.
 * GetAvailableNowFamilies makes the same mapping from the coordinator's IsAvailable flag.
 * GetAvailability checks every TrustPolicyLevel against the weight and count of the registered
 * families. RefreshAsync only forwards to the coordinator's refresh.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class TrustPolicyAvailabilityService : ITrustPolicyAvailabilityService
{
    private readonly IAuthenticationMethodCoordinator _authenticationMethodCoordinator;
    private readonly ITrustedDeviceService _trustedDeviceService;
    /// <summary>
    /// Read only for trusted device expiry checks. When no provider is injected it falls back to
    /// the system clock, so tests can pass a fixed one.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public TrustPolicyAvailabilityService(
        IAuthenticationMethodCoordinator authenticationMethodCoordinator,
        ITrustedDeviceService trustedDeviceService,
        TimeProvider? timeProvider = null)
    {
        _authenticationMethodCoordinator = authenticationMethodCoordinator;
        _trustedDeviceService = trustedDeviceService;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public TrustPolicyAvailability GetAvailability()
    {
        var registeredFamilies = GetRegisteredFamilies();
        var availableNowFamilies = GetAvailableNowFamilies();
        // A trusted phone that counts (active, unexpired, allowed to unlock) can unlock now; it has no presence to probe.
        if (registeredFamilies.Contains(AuthenticationFactorFamily.TrustedDevice))
        {
            availableNowFamilies.Add(AuthenticationFactorFamily.TrustedDevice);
        }
        // Weight and count come from the registered set, not the available-now set, so a level can
        // be reported as reachable while a factor is absent right now. For example, with Password
        // and WindowsHello enabled, the weight is TrustWeights.For(Password) +
        // TrustWeights.For(WindowsHello) and the count is 2.
        var availableTrustWeight = registeredFamilies.Sum(TrustWeights.For);
        var availableDistinctFamilies = registeredFamilies.Count;

        // Every enum value gets an entry. A level counts only when both thresholds hold, so ample
        // weight from one family still fails a level that needs two distinct families.
        var levelAvailability = Enum.GetValues<TrustPolicyLevel>()
            .ToDictionary(
                level => level,
                level =>
                {
                    var definition = TrustPolicyDefinition.For(level);
                    return availableTrustWeight >= definition.RequiredTrust
                        && availableDistinctFamilies >= definition.RequiredDistinctFamilies;
                });

        return new TrustPolicyAvailability(
            availableTrustWeight,
            availableDistinctFamilies,
            levelAvailability,
            registeredFamilies.ToArray(),
            availableNowFamilies.ToArray());
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default) =>
        _authenticationMethodCoordinator.RefreshAsync(cancellationToken);

    /// <summary>
    /// Registration is judged by IsEnabled, while GetAvailableNowFamilies uses IsAvailable.
    /// </summary>
    private HashSet<AuthenticationFactorFamily> GetRegisteredFamilies()
    {
        var families = new HashSet<AuthenticationFactorFamily>();

        if (_authenticationMethodCoordinator
            .GetAvailability(AuthenticationProviderType.Password)
            .IsEnabled)
        {
            families.Add(AuthenticationFactorFamily.Password);
        }

        if (_authenticationMethodCoordinator
            .GetAvailability(AuthenticationProviderType.WindowsHello)
            .IsEnabled)
        {
            families.Add(AuthenticationFactorFamily.WindowsHello);
        }

        // The YubiKey provider is reported under the Fido2 family.
        if (_authenticationMethodCoordinator
            .GetAvailability(AuthenticationProviderType.YubiKey)
            .IsEnabled)
        {
            families.Add(AuthenticationFactorFamily.Fido2);
        }

        // One qualifying device is enough. It must be a mobile, be active and have the Unlock
        // flag. A null ExpiresAt means no expiry, and the comparison is strict, so a device
        // expiring at exactly the current instant no longer counts.
        var hasTrustedMobile = _trustedDeviceService.Devices.Any(device =>
            device.Category == TrustedDeviceCategory.Mobile
            && device.DeviceStatus == TrustedDeviceStatus.Active
            && device.DevicePermissions.HasFlag(TrustedDevicePermissions.Unlock)
            && (device.ExpiresAt is null || device.ExpiresAt > _timeProvider.GetUtcNow()));

        if (hasTrustedMobile)
        {
            families.Add(AuthenticationFactorFamily.TrustedDevice);
        }

        return families;
    }

    /// <summary>
    /// Only the three provider-backed families are checked here. GetAvailability adds TrustedDevice
    /// from the registered set.
    /// </summary>
    private HashSet<AuthenticationFactorFamily> GetAvailableNowFamilies()
    {
        var families = new HashSet<AuthenticationFactorFamily>();

        // The local function captures the families set and fills it in place.
        void AddWhenAvailable(
            AuthenticationProviderType provider,
            AuthenticationFactorFamily family)
        {
            if (_authenticationMethodCoordinator.GetAvailability(provider).IsAvailable)
            {
                families.Add(family);
            }
        }

        AddWhenAvailable(AuthenticationProviderType.Password, AuthenticationFactorFamily.Password);
        AddWhenAvailable(AuthenticationProviderType.WindowsHello, AuthenticationFactorFamily.WindowsHello);
        AddWhenAvailable(AuthenticationProviderType.YubiKey, AuthenticationFactorFamily.Fido2);

        return families;
    }
}
