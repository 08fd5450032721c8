using System.Windows;
using Ixvitor.App.Services;
using Wpf.Ui.Controls;

namespace Ixvitor.App.Views;

/// <summary>Asked once, before the first start: the demo or a real SolarWinds.</summary>
public partial class StartChoiceWindow : FluentWindow
{
    public StartChoiceWindow() => InitializeComponent();

    /// <summary><see cref="StartModes.Demo"/> or <see cref="StartModes.Full"/>; null if closed without choosing.</summary>
    public string? Choice { get; private set; }

    private void Demo_Click(object sender, RoutedEventArgs e) => Choose(StartModes.Demo);

    private void Full_Click(object sender, RoutedEventArgs e) => Choose(StartModes.Full);

    private void Choose(string mode)
    {
        Choice = mode;
        // Set Choice first, because setting DialogResult closes a window shown with ShowDialog.
        // Closing without a button leaves Choice null.
        DialogResult = true;
    }
}
