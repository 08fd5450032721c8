// Stands in for WPF-UI's SymbolIcon and SymbolRegular: a glyph of the Windows icon font.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>The symbols the app names. Each value is the symbol's code point in Windows'
/// own icon font (Segoe Fluent Icons, or Segoe MDL2 Assets before Windows 11).</summary>
public enum SymbolRegular
{
    Dismiss12 = 0xE711,
    Filter16 = 0xE71C,
    Search20 = 0xE721,
    Share16 = 0xE72D,
    Keyboard16 = 0xE765,
    Grid16 = 0xE8A9,
    AlertUrgent16 = 0xEA8F,
}

/// <summary>An icon; XAML may give it as the symbol's name alone (Icon="Filter16").</summary>
[TypeConverter(typeof(SymbolIconConverter))]
public class SymbolIcon : TextBlock
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(default(SymbolRegular), (d, e) => ((SymbolIcon)d).Show()));

    public SymbolIcon()
    {
        FontFamily = IconFont;
        Show();
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    // No symbol set (or a binding that found none) shows nothing.
    private void Show() => Text = Symbol == default ? "" : ((char)(int)Symbol).ToString();
}

/// <summary>Makes a SymbolIcon from a symbol's name.</summary>
public class SymbolIconConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string name
            ? new SymbolIcon { Symbol = Enum.Parse<SymbolRegular>(name.Trim()) }
            : base.ConvertFrom(context, culture, value);
}
