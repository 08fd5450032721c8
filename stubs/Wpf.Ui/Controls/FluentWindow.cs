// Stands in for WPF-UI's FluentWindow: a plain Window in the theme's colours.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>Only None is asked for: a plain window has no backdrop.</summary>
public enum WindowBackdropType
{
    None,
}

public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, SystemColors.WindowTextBrushKey);
    }
}
