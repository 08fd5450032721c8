using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ixvitor.App.Converters;

/// <summary>Shows an element only while its value is set (null and "" hide it).</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only null and "" hide the element; whitespace, zero or false still show it. Collapsed also
    /// gives up layout space.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null or "" ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
