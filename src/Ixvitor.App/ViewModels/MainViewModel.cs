using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.App.Services;
using Ixvitor.App.Views;
using Ixvitor.Core.Licensing;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.App.ViewModels;

/// <summary>The shell: one view-model per page, the page shown, and what joins them once signed in.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private const string Source = "App";
    /// <summary>
    /// One client shared by every instance. Each request is limited to 15 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The pages a locked licence leaves.</summary>
    private static readonly Page[] LockedPages = [Page.License, Page.Settings, Page.Log];

    public MainViewModel(Session session)
    {
        Session = session;
        State = new AppState(session);
        Maps = new MapsViewModel(State,
            map => new MapEditorWindow(new MapEditorViewModel(State, map)).Show(),
            map =>
            {
                var backups = new BackupsViewModel(session, map, State.Rights.MapsNote);
                backups.Restored += () => _ = Maps.RefreshAsync();   // a restore changes the map: the page's reused results are stale
                new BackupsWindow(backups).Show();
            },
            Navigate);
        Overview = new OverviewViewModel(session, Navigate, Maps);
        Build = new BuildViewModel(State);
        Visio = new VisioViewModel(State);
        Dependencies = new DependenciesViewModel(State);
        Log = LogViewModel.Shared;
        Performance = new PerformanceViewModel();
        License = new LicenseViewModel(State, new LicenseService(new LicenseStore(LicenseStore.DefaultFolder)));
        // Settings asks for a restart through this view-model's RestartRequested event.
        Settings = new SettingsViewModel(session, () => RestartRequested?.Invoke());
    }

    public Session Session { get; }
    public AppState State { get; }

    public OverviewViewModel Overview { get; }
    public MapsViewModel Maps { get; }
    public BuildViewModel Build { get; }
    public VisioViewModel Visio { get; }
    public DependenciesViewModel Dependencies { get; }
    public LogViewModel Log { get; }
    public PerformanceViewModel Performance { get; }
    public LicenseViewModel License { get; }
    public SettingsViewModel Settings { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentView))]
    private Page _currentPage = Page.Overview;

    /// <summary>A revoked licence leaves only the License, Settings and Log pages.</summary>
    [ObservableProperty] private bool _isLocked;

    /// <summary>The licence and update line under the navigation.</summary>
    [ObservableProperty] private string? _statusLine;

    public object CurrentView => CurrentPage switch
    {
        Page.Maps => Maps,
        Page.Build => Build,
        Page.Visio => Visio,
        Page.Dependencies => Dependencies,
        Page.Log => Log,
        Page.Performance => Performance,
        Page.License => License,
        Page.Settings => Settings,
        _ => Overview,
    };

    public event Action<string>? UpdateProblem;
    public event Action? RestartRequested;

    [RelayCommand]
    private void Navigate(Page page)
    {
        // While locked, any page outside LockedPages opens License instead.
        if (IsLocked && !LockedPages.Contains(page)) page = Page.License;
        CurrentPage = page;
    }

    public void SignOut() => RestartRequested?.Invoke();

    /// <summary>Joins the parts once the window is up: rights, the licence and its gates, updates, the first refresh.</summary>
    public async Task StartAsync()
    {
        // Rights are read before anything else, because the pages' RightsLoaded calls and the
        // later steps depend on them.
        State.Rights = await AccountRights.ReadAsync(Session.Client);
        Maps.RightsLoaded();
        Dependencies.RightsLoaded();
        Build.Writer.RightsLoaded();
        Visio.Writer.RightsLoaded();

        // Subscribed before the first check so that later re-checks (import, remove, online
        // refresh) also go through ApplyLicense. CheckAsync itself doesn't raise the event.
        License.StatusChanged += ApplyLicense;
        ApplyLicense(await License.CheckAsync());

        var settings = LocalSettings.Load();
        // This runs after the first check. If anything newer arrives, StatusChanged applies it
        // again.
        if (settings.CheckRevocationsOnline) await License.RefreshOnlineAsync(Http);
        if (settings.CheckForUpdates)
        {
            await Updater.Shared.CheckAsync();
            // InstallAsync returns problem text, or null when there was nothing to report.
            if (Updater.Shared.Available && await Updater.Shared.InstallAsync() is { } problem)
                UpdateProblem?.Invoke(problem);
        }

        State.BuildCompleted += () => _ = Maps.RefreshAsync();
        // A locked app skips the first Overview refresh.
        if (!IsLocked) await Overview.RefreshAsync();
    }

    /// <summary>Writes follow the licence on a real connection, and in the demo only when it asks for one;
    /// exports follow it everywhere. Only a vendor-signed licence file makes the mode Full.</summary>
    private void ApplyLicense(LicenseStatus? status)
    {
        FreeUse.Update(status);
        Session.ApplyLicense(status, License.Error);

        // With no status, the error from the failed check takes its place.
        StatusLine = status?.Message ?? License.Error;
        // A null status doesn't lock the app; only Locked mode does.
        IsLocked = status?.Mode == LicenseMode.Locked;
        if (IsLocked)
        {
            AppLog.Instance.Warning(Source, status!.Message);
            // This sets the page directly rather than through Navigate.
            CurrentPage = Page.License;
        }
    }
}
