/*
 * Code-behind for the backups dialog. It refreshes the view model's list each time the window
 * loads and restores the selected backup once the user confirms.
 */
namespace Ixvitor.App.Views;

using System.Windows.Controls;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Maps;
using Wpf.Ui.Controls;

public partial class BackupsWindow : FluentWindow
{
    private readonly BackupsViewModel _vm;

    public BackupsWindow(BackupsViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        Loaded += (_, _) => vm.Refresh();
    }

    /// <summary>
    /// Does nothing without a selection. The prompt shows the backup's time in short general format
    /// and its device count. RestoreAsync runs only on Restore and continues on the UI thread.
    /// </summary>
    private async void Restore_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        MapBackup? backup = this._vm.Selected;
        if (backup == null)
        {
            return;
        }

        MessageBox box = new()
        {
            Title = "Restore this backup?",
            Content = $"Put \"{this._vm.Map.DisplayName}\" back to how it was on {backup.Taken:g} " +
                $"({backup.DeviceCount} devices)?\n\n" +
                "The map as it is now is backed up first, so you can undo this. " +
                "If the map is open in the SolarWinds editor, reload it there before saving.",
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
        };
        if (await box.ShowDialogAsync() == MessageBoxResult.Primary)
        {
            await this._vm.RestoreAsync().ConfigureAwait(true);
        }
    }
}
