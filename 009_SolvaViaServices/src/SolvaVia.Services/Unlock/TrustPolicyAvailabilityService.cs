using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Unlock;

public sealed class TrustPolicyAvailabilityService : ITrustPolicyAvailabilityService
{
    private readonly IAuthenticationMethodCoordinator _authenticationMethodCoordinator;
    private readonly ITrustedDeviceService _trustedDeviceService;

    public TrustPolicyAvailabilityService(
        IAuthenticationMethodCoordinator authenticationMethodCoordinator,
        ITrustedDeviceService trustedDeviceService)
    {
        _authenticationMethodCoordinator = authenticationMethodCoordinator;
        _trustedDeviceService = trustedDeviceService;
    }

    public TrustPolicyAvailability GetAvailability()
    {
        var registeredFamilies = GetRegisteredFamilies();
        var availableNowFamilies = GetAvailableNowFamilies();
        var availableTrustWeight = registeredFamilies.Sum(TrustWeights.For);
        var availableDistinctFamilies = registeredFamilies.Count;

        var thresholds = Enum.GetValues<TrustPolicyLevel>()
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
            thresholds,
            registeredFamilies.ToArray(),
            availableNowFamilies.ToArray());
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default) =>
        _authenticationMethodCoordinator.RefreshAsync(cancellationToken);

    private HashSet<AuthenticationFactorFamily> GetRegisteredFamilies()
    {
        var families = new HashSet<AuthenticationFactorFamily>();

        if (_authenticationMethodCoordinator
            .GetAvailability(AuthenticationProviderType.LocalPin)
            .IsEnabled)
        {
            families.Add(AuthenticationFactorFamily.Knowledge);
        }

        if (_authenticationMethodCoordinator
            .GetAvailability(AuthenticationProviderType.Biometric)
            .IsEnabled)
        {
            families.Add(AuthenticationFactorFamily.Biometric);
        }

        if (_authenticationMethodCoordinator
            .GetAvailability(AuthenticationProviderType.FidoPasskey)
            .IsEnabled)
        {
            families.Add(AuthenticationFactorFamily.Passkey);
        }

        var hasTrustedMobile = _trustedDeviceService.Devices.Any(device =>
            device.Category == TrustedDeviceCategory.MobileCompanion
            && device.DeviceStatus == TrustedDeviceStatus.Trusted
            && device.DevicePermissions.HasFlag(TrustedDevicePermissions.UnlockSession));

        if (hasTrustedMobile)
        {
            families.Add(AuthenticationFactorFamily.PossessionMobile);
        }

        return families;
    }

    private HashSet<AuthenticationFactorFamily> GetAvailableNowFamilies()
    {
        var families = new HashSet<AuthenticationFactorFamily>();

        void AddWhenAvailable(
            AuthenticationProviderType provider,
            AuthenticationFactorFamily family)
        {
            if (_authenticationMethodCoordinator.GetAvailability(provider).IsAvailable)
            {
                families.Add(family);
            }
        }

        AddWhenAvailable(AuthenticationProviderType.LocalPin, AuthenticationFactorFamily.Knowledge);
        AddWhenAvailable(AuthenticationProviderType.Biometric, AuthenticationFactorFamily.Biometric);
        AddWhenAvailable(AuthenticationProviderType.FidoPasskey, AuthenticationFactorFamily.Passkey);

        return families;
    }
}
