// Stands in for WPF-UI's theme and accent managers.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance;

/// <summary>The app asks only for the dark theme.</summary>
public enum ApplicationTheme
{
    Dark,
}

public static class ApplicationThemeManager
{
    /// <summary>Puts the theme's colours in the application's resources. There is no backdrop
    /// or system accent to follow in this stand-in, so the last two arguments change nothing.</summary>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent)
    {
        if (Application.Current is not { } app) return;
        var themes = app.Resources.MergedDictionaries.OfType<ThemesDictionary>().FirstOrDefault();
        if (themes is null)
            app.Resources.MergedDictionaries.Insert(0, new ThemesDictionary { Theme = theme });
        else
            themes.Theme = theme;
    }
}

public static class ApplicationAccentColorManager
{
    /// <summary>The plain controls use two accents: the deepest for filled (primary) buttons,
    /// which carry white text, and the lightest for link text on the dark background.</summary>
    public static void Apply(Color systemAccent, Color primaryAccent, Color secondaryAccent, Color tertiaryAccent)
    {
        if (Application.Current is not { } app) return;
        app.Resources[ThemesDictionary.AccentBrushKey] = Frozen(systemAccent);
        app.Resources[ThemesDictionary.AccentTextBrushKey] = Frozen(tertiaryAccent);
    }

    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
