// Stands in for WPF-UI's ThemesDictionary: the theme's colours as application resources.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>Used in App.xaml as &lt;ui:ThemesDictionary Theme="Dark"/&gt;.</summary>
public class ThemesDictionary : ResourceDictionary
{
    internal const string AccentBrushKey = "AccentBrush";
    internal const string AccentTextBrushKey = "AccentTextBrush";

    private ApplicationTheme _theme;

    public ThemesDictionary() => Fill();

    public ApplicationTheme Theme
    {
        get => _theme;
        set { _theme = value; Fill(); }
    }

    // Dark is the only theme asked for. WPF's own controls take their colours from the
    // SystemColors keys, so those are set too, or their text would be dark on dark.
    private void Fill()
    {
        this["ApplicationBackgroundBrush"] = Brush(0x20, 0x20, 0x20);
        this[SystemColors.WindowBrushKey] = Brush(0x2B, 0x2B, 0x2B);
        this[SystemColors.ControlBrushKey] = Brush(0x3A, 0x3A, 0x3A);
        this[SystemColors.WindowTextBrushKey] = Brush(0xF2, 0xF2, 0xF2);
        this[SystemColors.ControlTextBrushKey] = Brush(0xF2, 0xF2, 0xF2);
        this[SystemColors.GrayTextBrushKey] = Brush(0x8A, 0x8A, 0x8A);
        this[AccentBrushKey] = Brush(0x00, 0x5F, 0xB8);
        this[AccentTextBrushKey] = Brush(0x60, 0xCD, 0xFF);
    }

    private static SolidColorBrush Brush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
