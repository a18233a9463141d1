using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

/// <summary>Classification ergonomique des appareils de confiance.</summary>
public static class TrustedDeviceClassification
{
    /// <summary>
    /// - materiel (cles de securite FIDO2 physiques) ;
    /// - mobile (iOS, dont la variante associee par QR Code) ;
    /// - tout le reste : Autres.
    /// </summary>
    public static TrustedDeviceCategory Categorize(TrustedDeviceType deviceType) => deviceType switch
    {
        TrustedDeviceType.SecurityKey => TrustedDeviceCategory.Hardware,
        TrustedDeviceType.Mobile or TrustedDeviceType.Tablet => TrustedDeviceCategory.Mobile,
        _ => TrustedDeviceCategory.Other,
    };
}
