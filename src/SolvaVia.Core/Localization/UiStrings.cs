/*
 * Looks up UI text in the embedded UiStrings resources for the requested or current UI culture.
 */
using System.Globalization;
using System.Resources;
[assembly:NeutralResourcesLanguage("fr-CA")]
namespace SolvaVia.Core.Localization;
public static class UiStrings
{
    private static readonly ResourceManager Manager=new("SolvaVia.Core.Localization.UiStrings",typeof(UiStrings).Assembly);
    public static string Get(string key,CultureInfo? culture=null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Falls back to fr-CA and then to "[key]", so a missing entry shows as visible bracketed
        // text and never as null.
        return Manager.GetString(key,culture??CultureInfo.CurrentUICulture)
            ?? Manager.GetString(key,CultureInfo.GetCultureInfo(UiCulturePolicy.DefaultCultureName))
            ?? "["+key+"]";
    }
    /// <summary>
    /// Formats numbers and dates with CurrentCulture, while the text itself comes from Get's
    /// default, CurrentUICulture.
    /// </summary>
    public static string Format(string key,params object[] arguments)
        =>string.Format(CultureInfo.CurrentCulture,Get(key),arguments);
}
