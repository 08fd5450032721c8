/*
 * Hosts the map editor window and wires its buttons and its closing to MapEditorViewModel, which
 * holds the working edits. Loading starts when the window has loaded, and live status stops when
 * it closes. A save first checks for changes made in SolarWinds since the map was opened. If there
 * are any, it offers Save anyway or Reload; otherwise it asks for confirmation with a change
 * summary and an overlap warning. Every save then goes through SaveCheckedAsync, which runs
 * compatibility checks before and after vm.SaveAsync. Closing with unsaved changes is held back
 * until the user agrees to discard them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Wpf.Ui.Controls;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core;
using Ixvitor.Core.Health;
using Ixvitor.Core.Maps;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Ixvitor.App.Views;

/// <summary>
/// The diagram on its own. It is editable - every change is a working edit, and
/// Save is the only thing that writes to SolarWinds.
/// </summary>
public partial class MapEditorWindow : FluentWindow
{
    private readonly MapEditorViewModel _vm;
    /// <summary>
    /// Set only after the user agrees to discard, so the second Close call passes through OnClosing
    /// without asking again.
    /// </summary>
    private bool _closeConfirmed;

    public MapEditorWindow(MapEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        // Gives the details part of the view model this window's yes/no dialog, so its prompts
        // look the same as the ones here.
        vm.Details.Confirm = Confirm;
        Loaded += async (_, _) => await vm.LoadAsync();
        Closed += (_, _) => vm.StopLiveStatus();
    }

    private void AddRemove_Click(object sender, RoutedEventArgs e)
    {
        AddPopup.IsOpen = true;
        // Focus is queued at Input priority instead of being set directly, so it runs after the
        // popup opening has been processed.
        Dispatcher.BeginInvoke(() => AddInput.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void AddInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter adds the first search result only when one exists. With no results the key is left
        // unhandled.
        if (e.Key == Key.Enter && _vm.AddResults.FirstOrDefault() is { } first)
        {
            _vm.AddDeviceCommand.Execute(first);
            AddPopup.IsOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            AddPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// This handler only closes the add popup and does no removal itself.
    /// </summary>
    private void RemoveSelected_Click(object sender, RoutedEventArgs e) => AddPopup.IsOpen = false;

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Another administrator may have changed this map in SolarWinds since it was
        // opened here. Never overwrite that without asking, and say what changed.
        var fresher = await _vm.CheckForOutsideChangesAsync();
        if (fresher is not null)
        {
            var choice = await new MessageBox
            {
                Title = "The map changed in SolarWinds",
                Content = $"Since you opened \"{_vm.Map.DisplayName}\" here, it was changed in SolarWinds: {fresher.Describe()}.\n\n" +
                          $"Save anyway: your changes ({_vm.ChangeSummary.Replace(", not saved yet", "")}) are written and everything else keeps the newer SolarWinds version.\n" +
                          $"Reload: show the newer version and drop your moves.",
                PrimaryButtonText = "Save anyway",
                SecondaryButtonText = "Reload",
                CloseButtonText = "Cancel"
            }.ShowDialogAsync();
            if (choice == MessageBoxResult.Primary)
            {
                await SaveCheckedAsync();
            }
            else if (choice == MessageBoxResult.Secondary)
            {
                await _vm.LoadAsync();
            }
            // Returns after every choice so the normal confirmation below is not shown as well.
            // Cancel does nothing.
            return;
        }

        // Overlapping names only add a warning to the prompt and never block the save.
        var overlaps = _vm.Workspace.CollisionCount;
        var text = $"Save {_vm.ChangeSummary.Replace(", not saved yet", "")} on \"{_vm.Map.DisplayName}\" in SolarWinds? The map is backed up first, and only what you changed is sent."
            + (_vm.AddedCount > 0 ? " New devices get their dependencies set up from the links on the map." : "");
        if (overlaps > 0)
        {
            text += $"\n\n{overlaps} device name(s) will overlap. Use Fix overlaps first if you'd rather not.";
        }

        if (await Confirm("Save to SolarWinds?", text, "Save"))
        {
            await SaveCheckedAsync();
        }
    }

    /// <summary>
    /// The single compatibility-gated write path for the map editor: check this
    /// SolarWinds version and map format first, save, then ask whether it worked.
    /// </summary>
    private async Task SaveCheckedAsync()
    {
        // When the pre-write gate returns false, nothing is sent to SolarWinds.
        if (!await CompatibilityGate.BeforeWriteAsync(_vm.Session, _vm.Map))
        {
            return;
        }
        // The post-write check runs only when SaveAsync reports success.
        if (await _vm.SaveAsync())
        {
            await CompatibilityGate.AfterWriteAsync(_vm.Session, _vm.Map, "map window save");
        }
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        // Findings are ranked Bad 3, Warning 2, Muted 1 and anything else 0, highest first.
        // OrderByDescending is stable, so two Warnings keep the order CheckMap gave them.
        var findings = _vm.CheckMap()
            .OrderByDescending(i => i.Kind == StatusKind.Bad ? 3 : i.Kind == StatusKind.Warning ? 2 : i.Kind == StatusKind.Muted ? 1 : 0)
            .ToList();
        var list = new StackPanel { Width = 560 };
        var brushes = new Ixvitor.App.Converters.StatusToBrushConverter();
        foreach (var finding in findings)
        {
            var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            // The status converter is called directly to get the same dot colour a binding would
            // produce. The converter parameter is passed as null.
            var dot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 5, 12, 0), VerticalAlignment = VerticalAlignment.Top, Fill = (Brush)brushes.Convert(finding.Kind, typeof(Brush), null!, System.Globalization.CultureInfo.CurrentCulture) };
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = finding.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = finding.Detail, TextWrapping = TextWrapping.Wrap, Opacity = 0.8, FontSize = 12.5 });
            Grid.SetColumn(text, 1);
            row.Children.Add(dot);
            row.Children.Add(text);
            list.Children.Add(row);
        }
        await new MessageBox { Title = "Map check: " + _vm.Map.DisplayName, Content = new ScrollViewer { Content = list, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, CloseButtonText = "Close", Width = 640, MaxWidth = 640, SizeToContent = SizeToContent.Height }
            .ShowDialogAsync();
    }

    private void Backups_Click(object sender, RoutedEventArgs e)
    {
        // Opened with Show rather than ShowDialog, so the backups window stays modeless while
        // owned by this window.
        var window = new BackupsWindow(_vm.CreateBackups()) { Owner = this };
        window.Show();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // With no unsaved changes, or after the user has confirmed, the close goes ahead
        // unchanged.
        if (!_vm.HasChanges || _closeConfirmed)
        {
            return;
        }
        // Cancel has to be set before the first await. The async void method returns to WPF at
        // that await, and the closing decision is taken at that point.
        e.Cancel = true;
        if (await Confirm("Discard your changes?", $"Not saved to SolarWinds yet: {_vm.ChangeSummary.Replace(", not saved yet", "")}.", "Discard"))
        {
            _closeConfirmed = true;
            // Calling Close again re-enters OnClosing, which now leaves early through the
            // _closeConfirmed check.
            Close();
        }
    }

    private static async Task<bool> Confirm(string title, string text, string action)
    {
        var box = new MessageBox { Title = title, Content = text, PrimaryButtonText = action, CloseButtonText = "Cancel" };
        // Only the primary button counts as yes. Cancel or dismissing the box returns false.
        return await box.ShowDialogAsync() == MessageBoxResult.Primary;
    }
}
