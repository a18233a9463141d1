/*
 * XAML markup extension whose constructor takes a resource key and whose ProvideValue returns the
 * string that UiStrings.Get yields for that key.
 */
using System.Windows.Markup;
using SolvaVia.Core.Localization;

namespace SolvaVia.UI.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return UiStrings.Get(Key);
    }
}
