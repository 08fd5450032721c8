/*
 * Maps a StatusKind value from a binding to one of four shared brushes. Anything else, including
 * null or a value of another type, falls through to the muted brush. The brushes are built once
 * and frozen, so every bound element shares the same read-only instances.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Ixvitor.Core.Health;

namespace Ixvitor.App.Converters;

/// <summary>A status's colour: green for good, grey for muted, amber for a warning, red for bad.</summary>
public sealed class StatusToBrushConverter : IValueConverter
{
    private static readonly Brush Good = Frozen(0x22, 0xC5, 0x5E);
    private static readonly Brush Muted = Frozen(0x94, 0xA3, 0xB8);
    private static readonly Brush Warning = Frozen(0xF5, 0x9E, 0x0B);
    private static readonly Brush Bad = Frozen(0xEF, 0x44, 0x44);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        StatusKind.Good => Good,
        StatusKind.Warning => Warning,
        StatusKind.Bad => Bad,
        _ => Muted,
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Freezing makes the brush read-only, which lets one static instance serve every binding and
    /// be used from any thread.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
