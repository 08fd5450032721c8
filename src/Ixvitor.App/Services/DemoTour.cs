using Ixvitor.App.ViewModels;
using Ixvitor.App.Views;
using Ixvitor.Core.Logging;

namespace Ixvitor.App.Services;

/// <summary>The demo shown by itself (started with --tour): every page in turn, with a pause on each.</summary>
public static class DemoTour
{
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(6);

    /// <summary>The tour also makes the demo look like a real site (see DemoSwis).</summary>
    public static bool Active { get; } = Environment.GetCommandLineArgs().Contains("--tour");

    public static async Task RunAsync(MainViewModel vm, MainWindow window)
    {
        AppLog.Instance.Info("Tour", "Demo tour started.");
        // Every Page value in declaration order, so a page added to the enum joins the tour
        // without changes here.
        foreach (var page in Enum.GetValues<Page>())
        {
            if (!window.IsVisible) return; // closed mid-tour
            vm.NavigateCommand.Execute(page);
            await Task.Delay(Pause);
        }
        // A tour that runs to the end leaves the window on the Overview page.
        vm.NavigateCommand.Execute(Page.Overview);
    }
}
