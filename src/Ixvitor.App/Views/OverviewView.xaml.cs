using System.Windows;
using System.Windows.Controls;
using Ixvitor.App.ViewModels;

namespace Ixvitor.App.Views;

/// <summary>
/// The Overview's maps strip: a compact version of the Maps view's checks, with the same
/// actions, so a ticket's answer doesn't require a trip across the app.
/// </summary>
public partial class OverviewView : UserControl
{
    public OverviewView() => InitializeComponent();

    /// <summary>
    /// This view's DataContext must be an OverviewViewModel. Its MapsCheck model receives the same
    /// dialog actions as the Maps view.
    /// </summary>
    private MapsViewModel Maps => ((OverviewViewModel)DataContext).MapsCheck;

    private async void UpdateAll_Click(object sender, RoutedEventArgs e) =>
        await MapDialogs.UpdateAllAsync(Maps);

    /// <summary>
    /// Unlike the Maps view, which passes true, this passes showNoIssues false.
    /// </summary>
    private async void Unmapped_Click(object sender, RoutedEventArgs e) =>
        await MapDialogs.UnmappedAsync(Maps, showNoIssues: false);
}
