using System.Windows.Controls;

namespace Ixvitor.App.Views;

/// <summary>
/// Thin file, same as MapsView: all logic stays in SettingsViewModel.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Only loads the XAML; behaviour belongs in the view model.
    /// </summary>
    public SettingsView() => InitializeComponent();
}
