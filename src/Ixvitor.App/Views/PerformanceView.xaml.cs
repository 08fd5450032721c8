using System.Windows;
using Ixvitor.App.ViewModels;

namespace Ixvitor.App.Views;

/// <summary>
/// Thin code-behind; the logic lives in PerformanceViewModel. It starts/stops its polling
/// as this page is loaded and unloaded.
/// </summary>
public partial class PerformanceView : System.Windows.Controls.UserControl
{
    public PerformanceView()
    {
        InitializeComponent();
        // The "as" cast with "?." makes a missing or different DataContext a no-op. Loaded and
        // Unloaded can fire repeatedly, so Start and Stop always pair up.
        Loaded += (_, _) => (DataContext as PerformanceViewModel)?.Start();
        Unloaded += (_, _) => (DataContext as PerformanceViewModel)?.Stop();
    }
}
