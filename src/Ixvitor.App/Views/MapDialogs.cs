/*
 * Builds two maps-page dialogs in code and passes the user's choices back to MapsViewModel. The
 * update dialog gets the outdated maps, shows each as a ticked checkbox paired with its row, and
 * sends only the rows still ticked to vm.UpdateAllAsync. The unmapped dialog gets the devices that
 * are on no map and lists them in a read-only grid, with a checkbox that hides endpoints. When
 * exports are allowed, it can write the rows currently shown to a CSV file. Only I/O and access
 * errors from that write are caught, and they are reported through vm.Error.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Ixvitor.App.Views;

/// <summary>The smaller maps-page dialogs: updating all, and the unmapped list.</summary>
public static class MapDialogs
{
    /// <summary>Update every outdated map, but let the user untick any they want left as it is.</summary>
    public static async Task UpdateAllAsync(MapsViewModel vm)
    {
        var outdated = await vm.OutdatedAsync();
        if (outdated.Count == 0)
        {
            await new MessageBox { Title = "Update all maps", Content = "Every map is up to date.", CloseButtonText = "OK" }
                .ShowDialogAsync();
            return;
        }

        var list = new StackPanel();
        // Each checkbox is stored with its row so the ticked state can be turned back into rows
        // once the dialog closes, because the StackPanel children carry no row reference.
        var boxes = new List<(CheckBox Box, MapRow Row)>();
        foreach (var row in outdated)
        {
            var box = new CheckBox
            {
                IsChecked = true,
                Margin = new Thickness(0, 3, 0, 3),
                Content = row.DisplayName + "  ·  " + row.UpdateText,
                ToolTip = row.FreshnessDetail
            };
            boxes.Add((box, row));
            list.Children.Add(box);
        }

        var panel = new StackPanel { MaxWidth = 460 };
        panel.Children.Add(new TextBlock
        {
            Text = "New devices are added where they belong (under their parent, making room in the row if needed, never on another device's link) and outdated devices are taken off. Each map is backed up first; Backups puts any of them back.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var confirm = new MessageBox
        {
            Title = $"Update {outdated.Count} map(s)",
            Content = panel,
            PrimaryButtonText = "Update the ticked maps",
            CloseButtonText = "Cancel"
        };
        // Any result other than the primary button, including closing the dialog, returns without
        // updating anything.
        if (await confirm.ShowDialogAsync() != MessageBoxResult.Primary)
        {
            return;
        }

        // IsChecked is a nullable bool, so comparing it with true counts only ticked boxes. If the
        // user unticks every box, an empty list is still passed to UpdateAllAsync.
        await vm.UpdateAllAsync(boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Row).ToList());
    }

    /// <summary>Devices on no map, and saving the list out as CSV.</summary>
    public static async Task UnmappedAsync(MapsViewModel vm, bool showNoIssues)
    {
        var all = await vm.UnmappedAsync();
        if (all.Count == 0)
        {
            // Nothing to list: say so only where the person asked for the list.
            if (showNoIssues)
                await new MessageBox { Title = "Devices on no map", Content = "Every device is on a map.", CloseButtonText = "Close" }.ShowDialogAsync();
            return;
        }

        var onlyNetwork = new CheckBox { Content = "Network devices only (no endpoints)", IsChecked = false, Margin = new Thickness(0, 0, 0, 8) };
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column,
            MaxHeight = 380, Height = 380, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            CanUserResizeRows = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0)
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new System.Windows.Data.Binding(nameof(MapRow.UnmappedDevice.Name)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Address", Binding = new System.Windows.Data.Binding(nameof(MapRow.UnmappedDevice.Address)), Width = 120 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Tier", Binding = new System.Windows.Data.Binding(nameof(MapRow.UnmappedDevice.Tier)), Width = 100 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Type", Binding = new System.Windows.Data.Binding(nameof(MapRow.UnmappedDevice.Type)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        var count = new TextBlock { Margin = new Thickness(0, 8, 0, 0), Opacity = 0.75, TextWrapping = TextWrapping.Wrap };

        // The filter is worked out again on each call, so the grid refresh and the CSV export both
        // follow the checkbox as it stands at that moment. With the box unticked it returns the
        // same list as all. With it ticked, a list of 40 holding 30 endpoints gives 10 rows.
        IReadOnlyList<MapRow.UnmappedDevice> Shown() => onlyNetwork.IsChecked == true
            ? all.Where(d => d.Tier != Core.Tiers.Tier.Endpoint).ToList()
            : all;

        void Refresh()
        {
            var rows = Shown();
            grid.ItemsSource = rows;
            // All is known to be non-empty here, so the text reads like "10 of 40 unmapped
            // device(s)". The export note is appended only when exports are not allowed.
            count.Text = $"{rows.Count} of {all.Count} unmapped device(s). Add them from a map's Add / remove, or tag a map so it picks them up." +
                (FreeUse.ExportsAllowed ? "" : " " + FreeUse.ExportNote);
        }
        // Both events are hooked because ticking and unticking each change which rows are shown.
        onlyNetwork.Checked += (_, _) => Refresh();
        onlyNetwork.Unchecked += (_, _) => Refresh();
        // Called once before the dialog opens, so the grid and the count are filled when it first
        // appears.
        Refresh();

        var panel = new StackPanel();
        panel.Children.Add(onlyNetwork);
        panel.Children.Add(grid);
        panel.Children.Add(count);

        var confirm = new MessageBox
        {
            Title = "Devices on no map",
            Content = panel,
            Width = 760, MaxWidth = 760,
            PrimaryButtonText = "Save as CSV…",
            IsPrimaryButtonEnabled = FreeUse.ExportsAllowed,
            CloseButtonText = "Close"
        };
        // The primary button is already disabled without export rights, but ExportsAllowed is
        // checked again here so the write path does not depend on the button state alone.
        if (await confirm.ShowDialogAsync() != MessageBoxResult.Primary || !FreeUse.ExportsAllowed)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "Unmapped devices.csv", Filter = "CSV (*.csv)|*.csv" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The header goes in front of the data rows, which are built from the current filter. The
        // sequence is lazy and is only enumerated while the file is being written.
        var lines = Shown()
            .Select(d => Csv.Row(d.Name, d.Address, d.Tier.ToString(), d.Type))
            .Prepend("Name,Address,Tier,Type");
        try
        {
            // UTF8Encoding(true) writes a UTF-8 byte order mark at the start of the file.
            await File.WriteAllLinesAsync(dialog.FileName, lines, new System.Text.UTF8Encoding(true));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException are caught and turned into a
            // message on the view model. Any other exception propagates to the caller.
            vm.Error = $"Couldn't save the list ({e.Message}).";
        }
    }
}
