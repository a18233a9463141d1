/*
 * Assigns each authentication factor family a fixed trust bonus, exposed both as named constants
 * and through a lookup by family.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>
/// Barème public du bonus de confiance associé à chaque famille d'authentification.
/// </summary>
public static class TrustWeights
{
    public const int Password = 2;
    public const int TrustedDevice = 2;
    public const int RecoveryMedia = 2;
    public const int WindowsHello = 3;
    public const int Fido2 = 3;

    /// <summary>
    /// An unlisted family throws rather than weighing zero. With these values, Password (2) and
    /// Fido2 (3) together total 5, while either of the 2-point families alone gives 2.
    /// </summary>
    public static int For(AuthenticationFactorFamily family)
        => family switch
        {
            AuthenticationFactorFamily.Password => Password,
            AuthenticationFactorFamily.TrustedDevice => TrustedDevice,
            AuthenticationFactorFamily.RecoveryMedia => RecoveryMedia,
            AuthenticationFactorFamily.WindowsHello => WindowsHello,
            AuthenticationFactorFamily.Fido2 => Fido2,
            _ => throw new ArgumentOutOfRangeException(nameof(family), family, "Famille d'authentification inconnue du barème de confiance.")
        };
}
