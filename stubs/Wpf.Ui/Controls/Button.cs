// Stands in for WPF-UI's Button and HyperlinkButton: WPF buttons with an appearance and an icon.
using System.Windows;

namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Primary,
    Secondary,
    Transparent,
}

/// <summary>Drawn by the style in ControlsDictionary: the icon, then the content.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(SymbolIcon), typeof(Button), new PropertyMetadata(null));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public SymbolIcon? Icon
    {
        get => (SymbolIcon?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}

/// <summary>A button that reads as a link (its style is in ControlsDictionary).</summary>
public class HyperlinkButton : Button
{
}
