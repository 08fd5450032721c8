/*
 * A reusable filter panel whose title, close button and view options are set from XAML through
 * dependency properties. It reports a click on its close button to the host through CloseRequested
 * instead of closing anything itself.
 */
namespace Ixvitor.App.Views;

using System;
using System.Windows.Controls;
using Ixvitor.App.ViewModels;

public partial class FilterPanelView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Registered as dependency properties so hosts can bind or set them in XAML. The defaults are
    /// this title and both switches turned on.
    /// </summary>
    public static readonly System.Windows.DependencyProperty TitleProperty =
        System.Windows.DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(FilterPanelView),
            new System.Windows.PropertyMetadata("Filter the map"));

    public static readonly System.Windows.DependencyProperty ShowCloseProperty =
        System.Windows.DependencyProperty.Register(
            nameof(ShowClose),
            typeof(bool),
            typeof(FilterPanelView),
            new System.Windows.PropertyMetadata(true));

    public static readonly System.Windows.DependencyProperty ShowViewOptionsProperty =
        System.Windows.DependencyProperty.Register(
            nameof(ShowViewOptions),
            typeof(bool),
            typeof(FilterPanelView),
            new System.Windows.PropertyMetadata(true));

    public FilterPanelView()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)this.GetValue(TitleProperty);
        set => this.SetValue(TitleProperty, value);
    }

    public bool ShowClose
    {
        get => (bool)this.GetValue(ShowCloseProperty);
        set => this.SetValue(ShowCloseProperty, value);
    }

    public bool ShowViewOptions
    {
        get => (bool)this.GetValue(ShowViewOptionsProperty);
        set => this.SetValue(ShowViewOptionsProperty, value);
    }

    /// <summary>
    /// Raised by the close button; with no subscriber the click has no effect.
    /// </summary>
    public event EventHandler? CloseRequested;

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
