/*
 * Builds the Maps page's dialogs in code and hands every decision to the MapsViewModel taken from
 * DataContext. The new-map dialog only picks which view-model command runs. The update-all and
 * unmapped buttons pass straight through to MapDialogs. The tag editor fetches suggested subnets
 * and custom property names first, builds a form prefilled from the selected row's tag, and passes
 * both raw texts to SaveTagAsync only when the user chooses Save.
 */
using System.Windows;
using System.Windows.Controls;
using Ixvitor.App.ViewModels;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Ixvitor.App.Views;

/// <summary>
/// Thin file, same as SettingsView: glue to the dialogs; all logic stays in the ViewModel.
/// </summary>
public partial class MapsView : UserControl
{
    public MapsView() => InitializeComponent();

    /// <summary>
    /// A hard cast, so a DataContext of any other type throws when a handler runs instead of
    /// silently doing nothing.
    /// </summary>
    private MapsViewModel Vm => (MapsViewModel)DataContext;

    /// <summary>
    /// New map: from the subnets where the monitored devices are, or from a drawing. The
    /// user picks which one here.
    /// </summary>
    private async void NewMap_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new MessageBox
        {
            Title = "New map",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 440,
                Text = "From subnets: pick networks (or let Ixvitor list the ones with " +
                    "monitored devices), check each device's tier, and Ixvitor arranges the " +
                    "map and writes it into SolarWinds. The map is tagged with those subnets, " +
                    "so new devices in them are offered whenever it's opened." +
                    "\n\nFrom a drawing: open a Visio, draw.io or yEd drawing; Ixvitor matches " +
                    "its shapes to SolarWinds devices and keeps the drawing's layout."
            },
            PrimaryButtonText = "From subnets",
            SecondaryButtonText = "From a drawing",
            CloseButtonText = "Cancel"
        };
        // Cancel or closing the window matches no case, so nothing runs; neither command takes a
        // parameter.
        switch (await dialog.ShowDialogAsync())
        {
            case MessageBoxResult.Primary: Vm.NewFromSubnetsCommand.Execute(null); break;
            case MessageBoxResult.Secondary: Vm.NewFromDrawingCommand.Execute(null); break;
        }
    }

    private async void UpdateAll_Click(object sender, RoutedEventArgs e) =>
        await MapDialogs.UpdateAllAsync(Vm);

    /// <summary>
    /// The Maps page passes showNoIssues true, unlike the Overview strip.
    /// </summary>
    private async void Unmapped_Click(object sender, RoutedEventArgs e) =>
        await MapDialogs.UnmappedAsync(Vm, showNoIssues: true);

    private async void EditTag_Click(object sender, RoutedEventArgs e)
    {
        var row = Vm.SelectedRow;
        // With no row selected, the handler returns before any server lookup or dialog.
        if (row is null)
        {
            return;
        }
        // Both lookups run one after the other and finish before the dialog opens, so the form can
        // be prefilled and the hint text written up front.
        var suggested = await Vm.SuggestedSubnetsAsync();
        var propertyNames = await Vm.CustomPropertyNamesAsync();

        // The placeholder uses the server's first property name when there is one, for example
        // "Site = …", and otherwise a fixed sample.
        var props = new Wpf.Ui.Controls.TextBox
        {
            // One property per line.
            Text = string.Join("\n", row.Tag.Properties),
            PlaceholderText = propertyNames.Count > 0 ? $"{propertyNames[0]} = …" : "Site = Branch 9",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 52,
            MinWidth = 380
        };
        var input = new Wpf.Ui.Controls.TextBox
        {
            Text = row.Tag.IsEmpty ? suggested : row.Tag.SubnetsText,
            PlaceholderText = "10.20.0.0/24, 10.21.0.0/23",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            MinWidth = 380
        };

        var panel = new StackPanel { MaxWidth = 440 };
        panel.Children.Add(new TextBlock
        {
            Text = "Whenever this map is opened, Ixvitor looks for devices that match this tag " +
                "but aren't on the map yet, and offers to add them. The tag is kept in " +
                "SolarWinds (in the map's description), so everyone using Ixvitor sees " +
                "the same one.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new TextBlock { Text = "Subnets", FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(input);
        // The shortcut link only appears when there is something to suggest; clicking it
        // overwrites whatever the user has typed in the subnets box.
        if (suggested.Length > 0)
        {
            var use = new HyperlinkButton
            {
                Content = "Use the subnets this map's devices are in: " + suggested,
                Padding = new Thickness(0, 4, 0, 4),
                Margin = new Thickness(0, 8, 0, 0)
            };
            use.Click += (_, _) => input.Text = suggested;
            panel.Children.Add(use);
        }
        // Devices of a site outside its subnets, like firewalls, gateways and appliances:
        // a few custom property values catch those too.
        panel.Children.Add(new TextBlock
        {
            Text = "Custom property values (one per line)",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 4)
        });
        panel.Children.Add(props);
        panel.Children.Add(new TextBlock
        {
            Text = "Catches devices in other subnets, like a site's firewall: Site = Branch 9." +
                (propertyNames.Count > 0
                    ? " Properties on this server: " + string.Join(", ", propertyNames) + "."
                    : " This server has no node custom properties."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Margin = new Thickness(0, 6, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Leave both empty to remove the tag.",
            Opacity = 0.7,
            Margin = new Thickness(0, 8, 0, 0)
        });

        var dialog = new MessageBox
        {
            Title = "Tag \"" + row.DisplayName + "\"",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel"
        };
        // Only Save sends the raw texts on, parsing included; Cancel or closing discards both
        // boxes.
        if (await dialog.ShowDialogAsync() == MessageBoxResult.Primary)
        {
            await Vm.SaveTagAsync(input.Text, props.Text);
        }
    }
}
