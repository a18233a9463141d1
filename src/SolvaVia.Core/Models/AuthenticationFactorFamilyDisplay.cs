/*
 * Returns the localized label shown for each authentication factor family, looked up in UiStrings
 * under one fixed key per family.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Localization;

namespace SolvaVia.Core.Models;

public static class AuthenticationFactorFamilyDisplay
{
    /// <summary>
    /// Any family value without a key here falls back to its plain enum name, which is not
    /// localized, rather than throwing.
    /// </summary>
    public static string GetLabel(AuthenticationFactorFamily family) => family switch
    {
        AuthenticationFactorFamily.Password => UiStrings.Get("FactorFamily_Password", null),
        AuthenticationFactorFamily.WindowsHello => UiStrings.Get("FactorFamily_WindowsHello", null),
        AuthenticationFactorFamily.Fido2 => UiStrings.Get("FactorFamily_Fido2", null),
        AuthenticationFactorFamily.RecoveryMedia => UiStrings.Get("FactorFamily_RecoveryMedia", null),
        AuthenticationFactorFamily.TrustedDevice => UiStrings.Get("FactorFamily_TrustedDevice", null),
        _ => family.ToString()
    };
}
