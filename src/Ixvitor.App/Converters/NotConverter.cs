using System.Globalization;
using System.Windows.Data;

namespace Ixvitor.App.Converters;

/// <summary>The opposite of a flag, for "enabled unless locked".</summary>
public sealed class NotConverter : IValueConverter
{
    /// <summary>
    /// Null, false and any non-bool value all yield true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;

    /// <summary>
    /// Negation is its own inverse, so two-way bindings round-trip.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
}
