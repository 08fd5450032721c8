/*
 * Code-behind that builds the New map dialog in code. It holds two text boxes prefilled from the
 * WritePanelViewModel, plus the last web sign-in failure when there is one. The typed name and
 * console address are handed to CreateMapAsync only when Create is pressed.
 */
using System.Windows;
using System.Windows.Controls;
using Ixvitor.App.ViewModels;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace Ixvitor.App.Views;

/// <summary>The Write step of Build and of a drawing: which map, what changes, and the write itself.</summary>
public partial class WritePanelView : UserControl
{
    public WritePanelView() => InitializeComponent();

    /// <summary>Asks for the new map's name (and the web console SolarWinds creates maps through), then creates it.</summary>
    private async void NewMap_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WritePanelViewModel vm) return;

        var name = new TextBox { Text = vm.SuggestedMapName(), Margin = new Thickness(0, 4, 0, 12) };
        var console = new TextBox { Text = vm.WebConsoleAddress(), Margin = new Thickness(0, 4, 0, 0) };
        var panel = new StackPanel { Width = 420 };
        panel.Children.Add(new TextBlock { Text = "Name of the new map" });
        panel.Children.Add(name);
        panel.Children.Add(new TextBlock
        {
            Text = "Web console address (newer SolarWinds versions create maps only there; your sign-in is used)",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(console);
        // The earlier failure, when the view-model has one, is shown dimmed under the address so
        // it can be corrected before trying again.
        if (vm.WebSignInFailure is { } failure)
            panel.Children.Add(new TextBlock { Text = "Last time: " + failure, TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(0, 6, 0, 0) });

        var dialog = new MessageBox
        {
            Title = "New map",
            Content = panel,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
        };
        // Cancel or closing the dialog ends here, so no map is created; the text boxes are read
        // only after Create.
        if (await dialog.ShowDialogAsync() != MessageBoxResult.Primary) return;
        await vm.CreateMapAsync(name.Text, console.Text);
    }
}
