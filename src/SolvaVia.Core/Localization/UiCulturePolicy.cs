/*
 * Restricts the UI culture to two names, with fr-CA as the default. Every public member goes
 * through TryNormalize, which maps any input to the stored casing or reports it as unsupported.
 */
using System.Globalization;
namespace SolvaVia.Core.Localization;
public static class UiCulturePolicy
{
    public const string DefaultCultureName="fr-CA";
    public const string EnglishCultureName="en-CA";
    private static readonly string[] Supported=[DefaultCultureName,EnglishCultureName];
    public static IReadOnlyList<string> SupportedCultureNames=>Supported;
    public static bool IsSupported(string? cultureName)=>TryNormalize(cultureName,out _);
    /// <summary>
    /// Unknown, null or blank names yield fr-CA, so " EN-ca " becomes en-CA and de-DE becomes
    /// fr-CA.
    /// </summary>
    public static string NormalizeOrDefault(string? cultureName)=>TryNormalize(cultureName,out string normalized)?normalized:DefaultCultureName;
    public static CultureInfo GetCulture(string? cultureName)=>CultureInfo.GetCultureInfo(NormalizeOrDefault(cultureName));
    /// <summary>
    /// The match trims and ignores case but is otherwise exact, so "en" or "en-US" does not match.
    /// On failure, normalized still holds the default.
    /// </summary>
    private static bool TryNormalize(string? cultureName,out string normalized)
    {
        normalized=DefaultCultureName;
        if(string.IsNullOrWhiteSpace(cultureName))return false;
        foreach(string candidate in Supported)
        {
            if(string.Equals(cultureName.Trim(),candidate,StringComparison.OrdinalIgnoreCase))
            {
                normalized=candidate;
                return true;
            }
        }
        return false;
    }
}
