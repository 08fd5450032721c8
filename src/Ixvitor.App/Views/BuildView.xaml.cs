namespace Ixvitor.App.Views;

using System.Windows.Controls;

public partial class BuildView : System.Windows.Controls.UserControl
{
    public BuildView()
    {
        InitializeComponent();
        // The view model is read on Loaded rather than in the constructor. If the DataContext is
        // another type, nothing is initialized.
        Loaded += async (_, _) =>
        {
            if (DataContext is Ixvitor.App.ViewModels.BuildViewModel vm)
            {
                await vm.InitializeAsync().ConfigureAwait(true);
            }
        };
    }

    // The pick's content loads once the group is opened.
    private async void PickExpander_Expanded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (e.OriginalSource != this.PickExpander)
        {
            // Bubbled up from a nested control; not the group itself.
            return;
        }

        // This runs on every expand of the group itself, not only the first.
        if (DataContext is Ixvitor.App.ViewModels.BuildViewModel vm)
        {
            await vm.Pick.EnsureLoadedAsync().ConfigureAwait(true);
        }
    }
}
