/*
 * Collapses the bound element when the value is null, whitespace-only or not a string, and shows
 * it otherwise; converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolvaVia.UI.DesignSystem;

public sealed class EmptyStringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
