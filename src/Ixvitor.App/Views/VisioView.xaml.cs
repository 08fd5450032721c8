using System.Windows.Controls;
using Ixvitor.App.ViewModels;

namespace Ixvitor.App.Views;

/// <summary>A map from a drawing: open it, match its shapes to devices, preview, write.</summary>
public partial class VisioView : UserControl
{
    public VisioView() => InitializeComponent();

    // A device chosen by hand changes the count of matched shapes.
    private void Match_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        (DataContext as VisioViewModel)?.UpdateSummary();
}
