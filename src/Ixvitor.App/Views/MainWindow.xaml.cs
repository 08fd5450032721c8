/*
 * Hosts the main view model: it starts the model once the window has loaded, shows the model's
 * update problems in a dialog, and closes the window on the model's restart request with a flag
 * set, so the caller can tell a restart from a plain close. The sign-out and quote buttons pass
 * straight to the view model and the edition helper. The About dialog is built in code from two
 * logos and a text block.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Wpf.Ui.Controls;

namespace Ixvitor.App.Views;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _vm;

    /// <summary>True when this window was closed so that the app starts over
    /// instead of shutting down.</summary>
    public bool SignOutRequested { get; private set; }

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        // Startup waits until the window is loaded, so its work begins with the window already on
        // screen.
        Loaded += async (_, _) => await vm.StartAsync();

        vm.UpdateProblem += async problem =>
        {
            var box = new Wpf.Ui.Controls.MessageBox { Title = "Update not installed", Content = problem, CloseButtonText = "OK" };
            await box.ShowDialogAsync();
        };

        // An in-app "Restart now": flag it and close this window.
        vm.RestartRequested += () =>
        {
            // This is set before Close, so code that reads SignOutRequested after the window
            // closes sees true; a plain close leaves it false.
            SignOutRequested = true;
            Close();
        };
    }

    private async void About_Click(object sender, RoutedEventArgs e)
    {
        string version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "?";
        var stack = new System.Windows.Controls.StackPanel { Width = 460 };
        stack.Children.Add(Logo("IxvitorLogo.png", 150));
        // For a non-demo session the second joined entry is an empty string, which leaves a blank
        // line after the version line.
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 14),
            Text = string.Join(Environment.NewLine,
                $"Ixvitor for SolarWinds {version}",
                _vm.Session.IsDemo
                    ? "You're in the demo: a made-up network. To see your own, choose Use my SolarWinds in Help > Settings. For a quote, email sales@mapvendor.example."
                    : "",
                "Network maps for SolarWinds, built for you.",
                "",
                "Published by Cydevex Software LLC, Kentucky.",
                "© 2026 Cydevex Software LLC. All rights reserved.",
                "",
                "Ixvitor talks only to your SolarWinds server. Logins are saved only if you tick Remember me (in Windows Credential Manager); map backups stay in Documents\\Ixvitor\\Backups.",
                "",
                "Built with .NET and WPF (Microsoft, MIT), WPF-UI (lepoco, MIT) and CommunityToolkit.Mvvm (.NET Foundation, MIT).",
                "",
                "SolarWinds, Visio, draw.io, yEd and Lucidchart are trademarks of their owners. Ixvitor is an independent product and isn't affiliated with or endorsed by them.")
        });
        stack.Children.Add(Logo("CydevexSoftware.png", 84));
        var box = new Wpf.Ui.Controls.MessageBox { Title = "About Ixvitor", Content = stack, CloseButtonText = "Close", Width = 540, SizeToContent = SizeToContent.Height };
        await box.ShowDialogAsync();
    }

    /// <summary>
    /// Builds a centred image from the application's Assets resources through a pack URI, sized by
    /// height only.
    /// </summary>
    internal static System.Windows.Controls.Image Logo(string file, double height) => new()
    {
        Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/{file}")),
        Height = height,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    private void Quote_Click(object sender, RoutedEventArgs e) => Edition.RequestQuote();

    private void SignOut_Click(object sender, RoutedEventArgs e) => _vm.SignOut();
}
