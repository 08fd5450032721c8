/*
 * Code-behind for the dependencies page. It loads rows on first show and puts confirmation
 * dialogs, built by Confirm, in front of the view model's create, remove and mode-switch actions.
 * Every handler reads the view model through Vm, so the DataContext must be a
 * DependenciesViewModel.
 */
namespace Ixvitor.App.Views;

using System.Windows.Controls;
using Wpf.Ui.Controls;
using Ixvitor.App.ViewModels;

public partial class DependenciesView : System.Windows.Controls.UserControl
{
    public DependenciesView()
    {
        InitializeComponent();
        this.Loaded += async (_, _) =>
        {
            // Loads only when Rows exists, is empty and no load is running, so returning to the
            // page keeps the rows already there. A null Rows also skips the load, because null
            // compared with 0 is false.
            if (this.DataContext is Ixvitor.App.ViewModels.DependenciesViewModel vm
                && vm.Rows?.Count == 0
                && !vm.IsBusy)
            {
                await vm.LoadAsync().ConfigureAwait(true);
            }
        };
    }

    /// <summary>
    /// A plain cast, so a DataContext of any other type throws here.
    /// </summary>
    private Ixvitor.App.ViewModels.DependenciesViewModel Vm
        => (Ixvitor.App.ViewModels.DependenciesViewModel)this.DataContext;

    private async void Create_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        int count = Vm.SelectedCount;
        if (count == 0)
        {
            return;
        }

        // The plural is built inline: a count of 1 gives "dependency" and a count of 3 gives
        // "dependencies".
        if (await Confirm(
            "Create dependencies?",
            $"Create {count} dependenc{(count == 1 ? "y" : "ies")} in SolarWinds? Child devices will show as Unreachable (not Down) when a parent is down, and their alerts are suppressed.",
            "Create"))
        {
            await Vm.CreateSelectedAsync().ConfigureAwait(true);
        }
    }

    private async void DeleteOwn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing happens when the view model reports none of its own dependencies.
        if (this.Vm.OwnCount == 0)
        {
            return;
        }

        if (await Confirm(
            "Remove Ixvitor-created dependencies?",
            $"Remove the {this.Vm.OwnCount} dependencies Ixvitor created? Dependencies made by hand or by SolarWinds are not touched.",
            "Remove"))
        {
            await this.Vm.DeleteOwnAsync().ConfigureAwait(true);
        }
    }

    private async void SwitchMode_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The clicked element sits in a row template, so its DataContext is the row; any other
        // DataContext is ignored.
        object? data = (sender as System.Windows.FrameworkElement)?.DataContext;
        if (data is not Ixvitor.App.ViewModels.DependencyRow row)
        {
            return;
        }

        // Switching a manual child to automatic removes its hand-picked dependencies;
        // say so before switching.
        if (row.ChildIsManual)
        {
            int losing = this.Vm.ManualParentsOf(row);
            if (!await Confirm(
                "Switch to automatic?",
                $"{row.Child} will get its parents from the network links. {losing} hand-picked dependency(ies) on it will be removed.",
                "Switch"))
            {
                return;
            }
        }

        // Reached directly for a switch to manual, and only after confirmation for a manual child
        // switching to automatic.
        await this.Vm.SwitchModeAsync(row).ConfigureAwait(true);
    }

    private static async System.Threading.Tasks.Task<bool> Confirm(string title, string text, string action)
    {
        var box = new MessageBox { Title = title, Content = text, PrimaryButtonText = action, CloseButtonText = "Cancel" };
        return await box.ShowDialogAsync() == MessageBoxResult.Primary;
    }
}
