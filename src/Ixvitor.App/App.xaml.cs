/*
 * Starts the WPF app by applying the dark theme and accent colours, hooking three global error
 * handlers and logging the version, then runs the start flow that picks demo or real mode, signs
 * in and opens the main window. ShowLogin calls itself again when the main window closes with a
 * sign-out, so one process can host several sessions in turn. Fatal errors write a crash report,
 * and a later start shows any report TakeCrashReport returns. UI-thread errors are logged and
 * shown one dialog at a time, throttled by the shared RecentErrors queue and _errorShowing flag.
 */
namespace Ixvitor.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.App.Views;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Wpf.Ui.Appearance;

public partial class App : Application
{
    /// <summary>
    /// UTC times of recent UI-thread errors, trimmed by OnUnhandledException to a 5-second window
    /// so it can detect a storm of repeating errors.
    /// </summary>
    private static readonly Queue<DateTime> RecentErrors = new();

    /// <summary>
    /// True while an error dialog is open; errors that arrive meanwhile are logged but do not open
    /// another dialog.
    /// </summary>
    private static bool _errorShowing;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ApplicationThemeManager.Apply(ApplicationTheme.Dark, Wpf.Ui.Controls.WindowBackdropType.None, true);
        ApplicationAccentColorManager.Apply(
            Color.FromRgb(13, 148, 136),
            Color.FromRgb(20, 184, 166),
            Color.FromRgb(20, 184, 166),
            Color.FromRgb(45, 212, 191));

        this.DispatcherUnhandledException += OnUnhandledException;
        // SetObserved marks the faulted task's exception as handled once it has been logged.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Instance.Error("App", $"Background task failed: {args.Exception.GetBaseException()}");
            args.SetObserved();
        };
        // Runs when the process is going down from an exception nobody caught, so the crash report
        // is written for a later start to show.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                AppLog.Instance.Error("App", $"Fatal error: {ex}");
                Diagnostics.WriteCrashReport(ex);
            }
        };

        // ToString(3) keeps major.minor.build, and an assembly with no version logs "?".
        string version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "?";
        AppLog.Instance.Info("App", $"Ixvitor {version} started (.NET {Environment.Version})");

        string? report = Diagnostics.TakeCrashReport();
        if (report != null)
        {
            // Queued at idle priority rather than shown now, so the start flow below runs first
            // and the notice appears once the dispatcher has nothing more urgent.
            this.Dispatcher.BeginInvoke(new Action(() => ShowCrashNotice(report)), DispatcherPriority.ApplicationIdle);
        }

        this.ShowLogin();
    }

    /// <summary>
    /// Builds an offline session over DemoSwis; only the shown host name depends on
    /// DemoTour.Active.
    /// </summary>
    private static Session DemoSession()
    {
        AppLog.Instance.Info("App", "Demo: a made-up network; nothing connects to SolarWinds.");
        return new Session(
            new DemoSwis(),
            new ServerAddress(DemoTour.Active ? "solarwinds.example.net" : "demo.local", ServerAddress.DefaultSwisPort, null),
            false);
    }

    /// <summary>
    /// Saves the chosen start mode so later launches skip the choice dialog, and returns it so the
    /// caller can assign it in one step.
    /// </summary>
    private static string SaveStartMode(string mode)
    {
        LocalSettings settings = LocalSettings.Load();
        settings.StartMode = mode;
        settings.Save();
        AppLog.Instance.Info(
            "Settings",
            mode == StartModes.Demo ? "Ixvitor will start in the demo." : "Ixvitor will start with your SolarWinds.");
        return mode;
    }

    /// <summary>
    /// Any saved mode other than Demo or Full, including none, asks the user first. Full shows
    /// sign-in, where cancelling shuts the app down and asking for the demo saves Demo mode. Any
    /// path that leaves session null ends in the demo session.
    /// </summary>
    private void ShowLogin()
    {
        Session? session = null;
        string? mode = LocalSettings.Load().StartMode;
        if (mode is not (StartModes.Demo or StartModes.Full))
        {
            var choice = new StartChoiceWindow();
            if (choice.ShowDialog() != true || choice.Choice == null)
            {
                AppLog.Instance.Info("App", "Closed without choosing how to start.");
                this.Shutdown();
                return;
            }

            mode = SaveStartMode(choice.Choice);
        }

        if (mode == StartModes.Full)
        {
            var login = new LoginWindow();
            bool signedIn = login.ShowDialog() == true && login.Session != null;
            if (login.DemoRequested)
            {
                SaveStartMode(StartModes.Demo);
            }
            else
            {
                if (!signedIn)
                {
                    AppLog.Instance.Info("App", "Sign-in cancelled.");
                    this.Shutdown();
                    return;
                }

                session = login.Session;
            }
        }

        session ??= DemoSession();

        Diagnostics.Session = session;
        var vm = new MainViewModel(session);
        var main = new Views.MainWindow(vm);
        this.MainWindow = main;
        // The session is disposed whenever the main window closes. A sign-out then reruns the
        // whole flow with freshly loaded settings, and any other close shuts the app down.
        main.Closed += (_, _) =>
        {
            session.Dispose();
            if (main.SignOutRequested)
            {
                AppLog.Instance.Info("App", "Signed out.");
                this.ShowLogin();
                return;
            }

            this.Shutdown();
        };
        main.Show();

        // The guided tour needs a demo session, DemoTour.Active and a --tour command-line
        // argument. It is queued at idle priority after the window is shown.
        if (session.IsDemo && DemoTour.Active && Environment.GetCommandLineArgs().Contains("--tour"))
        {
            main.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new Action(async () => await DemoTour.RunAsync(vm, main)));
        }
    }

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        RecentErrors.Enqueue(now);
        // Drops entries older than 5 seconds, so the count is the number of errors in the last 5
        // seconds, this one included.
        while (RecentErrors.Count > 0 && now - RecentErrors.Peek() > TimeSpan.FromSeconds(5))
        {
            RecentErrors.Dequeue();
        }

        // Example: 26 errors inside 5 seconds push the count past 25, so the method returns with
        // e.Handled still false. WPF then treats the exception as unhandled and the app ends,
        // after the crash report is written.
        if (RecentErrors.Count > 25)
        {
            AppLog.Instance.Error("App", $"The same kind of error keeps happening; closing to avoid hanging: {e.Exception}");
            Diagnostics.WriteCrashReport(e.Exception);
            return;
        }

        e.Handled = true;
        AppLog.Instance.Error("App", $"Unexpected error: {e.Exception}");
        if (_errorShowing)
        {
            return;
        }

        // The flag is cleared on the UI thread once the dialog's task completes, whichever button
        // was chosen.
        _errorShowing = true;
        Exception error = e.Exception;
        // The details lambda runs only if the user clicks Copy details.
        ShowErrorAsync(
            "Something went wrong",
            error.Message + "\n\nIxvitor is still running. If this happened while saving a map, check the map; a backup was saved before any change. Copy the details if you want to report it; private details like IP addresses are removed.",
            () => Diagnostics.Build(error, 300))
            .ContinueWith(_ => _errorShowing = false, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static void ShowCrashNotice(string report)
    {
        _ = ShowErrorAsync(
            "Ixvitor closed unexpectedly last time",
            "A report was saved when it happened. Copy it if you want to report the problem; private details like IP addresses are removed.",
            () => report);
    }

    /// <summary>
    /// Only the primary button evaluates details and puts the text on the clipboard; OK just
    /// closes.
    /// </summary>
    private static async Task ShowErrorAsync(string title, string text, Func<string> details)
    {
        var box = new Wpf.Ui.Controls.MessageBox
        {
            Title = title,
            Content = text,
            PrimaryButtonText = "Copy details",
            CloseButtonText = "OK",
        };
        if (await box.ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            // Clipboard.SetText throws COMException when another process holds the clipboard open,
            // which here only logs a warning.
            try
            {
                Clipboard.SetText(details());
            }
            catch (COMException)
            {
                AppLog.Instance.Warning("App", "The clipboard is busy; try Copy diagnostics on the Activity Log page.");
            }
        }
    }
}
