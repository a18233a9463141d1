/*
 * Extension that places each authentication provider type in its factor family, so a YubiKey
 * counts as the Fido2 family.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public static class AuthenticationFactorFamilyMapping
{
    /// <summary>
    /// Unlike the label lookup, an unmatched provider throws ArgumentOutOfRangeException carrying
    /// the value, so callers may pass only these four types; none maps to TrustedDevice.
    /// </summary>
    public static AuthenticationFactorFamily ToFamily(this AuthenticationProviderType providerType) => providerType switch
    {
        AuthenticationProviderType.Password => AuthenticationFactorFamily.Password,
        AuthenticationProviderType.WindowsHello => AuthenticationFactorFamily.WindowsHello,
        AuthenticationProviderType.YubiKey => AuthenticationFactorFamily.Fido2,
        AuthenticationProviderType.RecoveryMedia => AuthenticationFactorFamily.RecoveryMedia,
        _ => throw new ArgumentOutOfRangeException(nameof(providerType), providerType, "Ce fournisseur d'authentification n'a pas de famille de confiance associée.")
    };
}
