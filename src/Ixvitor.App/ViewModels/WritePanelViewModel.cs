/*
 * Lists the session's maps, builds a change plan for the selected one and writes the workspace
 * layout to it. Any change to the map, the removal option, the link-metrics choice or the
 * dependencies toggle starts a fresh plan, and a version counter keeps a slow, older load from
 * showing or clearing state. The write stays enabled only while rights allow it, the plan has no
 * collisions, there is something to change and the typed name matches the map. Creating a map
 * tries the web console first outside the demo, then falls back to copying an existing map through
 * the API. After a write it records dependencies and the map tag, then plans again.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.App.Services;
using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

public sealed partial class WritePanelViewModel : ObservableObject
{
    /// <summary>
    /// Log source name passed with each AppLog entry this view model writes.
    /// </summary>
    private const string Source = "Write";

    private readonly AppState _state;
    private readonly LayoutWorkspace _workspace;
    /// <summary>
    /// Called on every dependency refresh; when it returns null, no dependency plan is made.
    /// </summary>
    private readonly Func<(NetworkInventory Inventory, IReadOnlyDictionary<int, TierAssignment> Tiers)?> _scope;

    public WritePanelViewModel(
        AppState state,
        LayoutWorkspace workspace,
        Func<(NetworkInventory Inventory, IReadOnlyDictionary<int, TierAssignment> Tiers)?> scope)
    {
        _state = state;
        _workspace = workspace;
        _scope = scope;
        TagSubnets = [];
        TagFilter = DeviceFilter.None;
    }

    public ObservableCollection<MapSummary> Maps { get; } = [];
    public ObservableCollection<PlannedRemoval> Removals { get; } = [];
    public ObservableCollection<string> Collisions { get; } = [];

    /// <summary>
    /// Pending dependency changes count as work to do, so CanWrite can be true even when the layout
    /// plan itself changes nothing.
    /// </summary>
    private bool DependenciesToDo => SetDependencies && DependencyPlan is { HasChanges: true };

    /// <summary>
    /// The maps note wins; the dependencies note shows only when there is no maps note.
    /// </summary>
    public string RightsNote => _state.Rights.MapsNote ?? _state.Rights.DependenciesNote;
    public bool CanSetDependencies => !_state.Rights.DependenciesBlocked;

    /// <summary>
    /// Rights live in AppState and raise no change events of their own, so the properties built on
    /// them are re-announced by hand here. Turning SetDependencies off also re-plans through
    /// OnSetDependenciesChanged.
    /// </summary>
    public void RightsLoaded()
    {
        if (_state.Rights.DependenciesBlocked) SetDependencies = false;
        OnPropertyChanged(nameof(RightsNote));
        OnPropertyChanged(nameof(CanSetDependencies));
        OnPropertyChanged(nameof(CanWrite));
    }

    /// <summary>
    /// Each field marked like this re-raises CanWrite, so the write command's enabled state follows
    /// it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))]
    private MapSummary? _selectedMap;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))]
    private bool _removeOthers = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))]
    private string _confirmName = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))]
    private MapChangePlan? _plan;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))]
    private bool _isBusy;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _result;
    [ObservableProperty] private string? _backupPath;

    /// <summary>
    /// The name check trims but is case-sensitive: for a map named "Core", typing " Core " enables
    /// writing and "core" does not.
    /// </summary>
    public bool CanWrite => !IsBusy
                            && !_state.Rights.MapsBlocked
                            && SelectedMap is not null
                            && Plan is { Collisions.Count: 0 } plan
                            && (plan.HasChanges || DependenciesToDo)
                            && ConfirmName.Trim() == SelectedMap.DisplayName;

    /// <summary>
    /// Index 1 of MetricsChoices is OnlyWhenProblem, so that choice is the default.
    /// </summary>
    [ObservableProperty] private LinkMetricsChoice _selectedMetrics = MetricsChoices[1];
    [ObservableProperty] private string? _metricsNow;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))]
    private bool _setDependencies = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWrite))]
    private DependencySyncPlan? _dependencyPlan;

    [ObservableProperty] private string? _dependencySummary;
    [ObservableProperty] private bool _autoDependenciesWarning;
    /// <summary>
    /// Set from outside and merged into the map's tag after a successful write.
    /// </summary>
    public IReadOnlyList<IPNetwork> TagSubnets { get; set; }
    public DeviceFilter TagFilter { get; set; }

    /// <summary>
    /// Returns the first free name, compared without case. If "new ixvitor map" and "New Ixvitor
    /// map 2" are taken, the loop skips i = 1 and 2 and returns "New Ixvitor map 3". It ends
    /// because the set is finite.
    /// </summary>
    public string SuggestedMapName()
    {
        var taken = Maps.Select(m => m.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; ; i++)
        {
            var candidate = i == 1 ? "New Ixvitor map" : $"New Ixvitor map {i}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// A console remembered for this API host wins; otherwise it guesses https on the API host.
    /// </summary>
    public string WebConsoleAddress()
    {
        var host = _state.Session.Address.Host;
        return LocalSettings.Load().WebConsoles.TryGetValue(host, out var remembered) ? remembered : "https://" + host;
    }

    public string? WebSignInFailure => _state.Session.WebSignInFailure;

    /// <summary>Signs in to the web console with this connection's login (none in the demo); remembers a console that worked and why one didn't.</summary>
    private async Task<(IWebMaps? Web, string? Problem)> WebMapsAsync(string? webConsole)
    {
        var session = _state.Session;
        if (session.Client is not SwisClient swis) return (null, "The demo has no web console.");
        // A blank entry falls back to the remembered or guessed address.
        var address = string.IsNullOrWhiteSpace(webConsole) ? WebConsoleAddress() : webConsole.Trim();
        if (!Uri.TryCreate(address, UriKind.Absolute, out var console))
            return (null, $"\"{address}\" isn't a web address.");
        var settings = LocalSettings.Load();
        try
        {
            // The console usually serves the same certificate as the API; the one pinned at sign-in is trusted here too.
            var web = await swis.SignInToWebConsoleAsync(console,
                session.PinnedThumbprint ?? settings.TrustedCertificates.GetValueOrDefault(session.Address.ToString()));
            // Only scheme, host and port are stored, keyed by the API host, so WebConsoleAddress
            // offers this console next time.
            settings.WebConsoles[session.Address.Host] = console.GetLeftPart(UriPartial.Authority);
            settings.Save();
            session.WebSignInFailure = null;
            OnPropertyChanged(nameof(WebSignInFailure));
            return (web, null);
        }
        catch (WebSignInException ex)
        {
            session.WebSignInFailure = ex.Message;
            OnPropertyChanged(nameof(WebSignInFailure));
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Raises IsBusy for the whole call. A web-console map is selected right away; otherwise the
    /// API path runs, and any web problem is put in front of the API error so both reasons show.
    /// </summary>
    public async Task CreateMapAsync(string name, string? webConsole = null)
    {
        IsBusy = true;
        Error = null;
        try
        {
            string? webProblem = null;
            if (!_state.Session.IsDemo)
            {
                var (web, problem) = await WebMapsAsync(webConsole);
                webProblem = problem;
                if (web is not null)
                {
                    var created = await MapCreator.CreateViaWebAsync(web, _state.Session.Maps, name, null);
                    await SelectCreatedAsync(created);
                    return;
                }
                AppLog.Instance.Info(Source, $"Creating through the web console isn't possible ({problem}); trying the API.");
            }
            try
            {
                await CreateThroughApiAsync(name);
                // CreateThroughApiAsync reports a missing template through Error instead of
                // throwing, so the web problem is added here.
                if (webProblem is not null && Error is not null)
                    Error = webProblem + "\n\n" + Error;
            }
            catch (MapCreateException apiProblem) when (webProblem is not null)
            {
                Error = webProblem + "\n\n" + apiProblem.Message;
            }
        }
        catch (Exception ex) when (ex is MapCreateException or SwisConnectionException or SwisRequestException
                                     or MapNotFoundException or System.IO.InvalidDataException or HttpRequestException
                                     or WebSignInException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads so the new map is in Maps. Setting SelectedMap runs OnSelectedMapChanged, which
    /// blanks ConfirmName and starts a refresh that clears Result before its first await; the two
    /// lines after it therefore stick, prefilling the confirmation.
    /// </summary>
    private async Task SelectCreatedAsync(MapSummary created)
    {
        await LoadMapsAsync();
        SelectedMap = Maps.FirstOrDefault(m => m.ProjectId == created.ProjectId);
        ConfirmName = created.DisplayName;
        Result = $"Created the empty map \"{created.DisplayName}\". Review the plan below, then write.";
    }

    /// <summary>A new map starts out as a copy of an existing one.</summary>
    private async Task CreateThroughApiAsync(string name)
    {
        // Loads maps in list order and uses the first one that has a graph; maps without one are
        // skipped.
        var all = await _state.Session.Maps.ListMapsAsync();
        MapProject? template = null;
        foreach (var map in all)
        {
            var loaded = await _state.Session.Maps.LoadAsync(map);
            if (loaded.Graph is not null)
            {
                template = loaded;
                break;
            }
        }
        if (template is null)
        {
            Error = "Ixvitor copies the settings of an existing map, and there isn't one yet. "
                    + "Create the first map in SolarWinds, save it once, then try again.";
            return;
        }

        var created = await MapCreator.CreateAsync(_state.Session.Client, _state.Session.Maps, name, template, null);
        await SelectCreatedAsync(created);
    }

    /// <summary>
    /// Keeps the selection by ProjectId; if that map is gone, the selection becomes null.
    /// </summary>
    public async Task LoadMapsAsync()
    {
        try
        {
            var keep = SelectedMap?.ProjectId;
            Maps.Clear();
            foreach (var map in await _state.Session.Maps.ListMapsAsync()) Maps.Add(map);
            SelectedMap = Maps.FirstOrDefault(m => m.ProjectId == keep);
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            Error = ex.Message;
        }
    }

    /// <summary>
    /// Bumped by each plan refresh; only the call holding the newest value may publish a plan or
    /// clear IsBusy.
    /// </summary>
    private int _planVersion;

    [RelayCommand]
    public async Task RefreshPlanAsync()
    {
        // Everything shown from the previous plan is cleared before the load, so nothing stale
        // stays visible while it runs.
        var version = ++_planVersion;
        Error = null;
        Result = null;
        Removals.Clear();
        Collisions.Clear();
        Plan = null;

        var map = SelectedMap;
        if (map is null) { IsBusy = false; return; }   // the newest call owns IsBusy: an older load won't reset it

        IsBusy = true;
        try
        {
            var project = await _state.Session.Maps.LoadAsync(map);
            var inventory = await _state.InventoryAsync();
            // A load can be slow: the query already in flight must not put the wrong map's plan on screen.
            if (version != _planVersion) return;
            // Compares the loaded map with the current workspace placements, using live captions
            // and the chosen metrics setting.
            var plan = MapWriter.Plan(map, project, _workspace.ToPlacements(), RemoveOthers, LabelFor(inventory),
                SelectedMetrics.Value);
            MetricsNow = "  ·  now: " + LinkMetricsValues.Describe(plan.MetricsBefore);

            foreach (var removal in plan.NotInLayout) Removals.Add(removal);
            // Only the first 50 collisions are listed; Plan keeps them all, and CanWrite checks
            // the full count.
            foreach (var collision in plan.Collisions.Take(50))
                Collisions.Add(collision.ToString());
            Plan = plan;
            // Dependencies are planned only after a layout plan succeeded.
            await RefreshDependenciesAsync();
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or MapNotFoundException or System.IO.InvalidDataException)
        {
            Error = ex.Message;
        }
        finally
        {
            if (version == _planVersion) IsBusy = false;
        }
    }

    /// <summary>Writes the layout to the chosen map (backed up first), then the planned dependencies and the tag that keeps the map current.</summary>
    [RelayCommand]
    private async Task WriteAsync()
    {
        var map = SelectedMap;
        // If the compatibility gate says no, nothing changes and IsBusy is never raised.
        if (map is null || !await CompatibilityGate.BeforeWriteAsync(_state.Session, map)) return;

        IsBusy = true;
        Error = null;
        Result = null;
        // Assigned only on the success path; the catch returns, so the code after the finally
        // block runs only after a successful write.
        string done;
        try
        {
            var inventory = await _state.InventoryAsync();
            var (backup, plan) = await MapWriter.WriteAsync(_state.Session.Maps, map, _workspace.ToPlacements(), RemoveOthers,
                false, LabelFor(inventory), metrics: SelectedMetrics.Value);
            BackupPath = backup;
            done = $"Wrote \"{map.DisplayName}\" ({plan.Summary}).";
            // Applies the dependency plan from the last refresh; it isn't worked out again here.
            if (DependenciesToDo)
            {
                var (created, removed) = await DependencySync.ApplyAsync(_state.Session.Client, DependencyPlan!);
                done += $" Dependencies: {created} created, {removed} removed.";
            }
            // TagAsync returns an empty string when nothing changed or tagging failed; TrimEnd
            // then drops the trailing space.
            done += " " + await TagAsync(map);
            done = done.TrimEnd() + " Refresh the map in SolarWinds to see it.";
            Result = done;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or MapNotFoundException
                                     or System.IO.InvalidDataException or MapWriteRefusedException or System.IO.IOException)
        {
            Error = ex.Message;
            AppLog.Instance.Error(Source, ex.Message);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        await CompatibilityGate.AfterWriteAsync(_state.Session, map, "Map Build");
        await RefreshPlanAsync();
        Result = done; // the fresh plan clears it
    }

    /// <summary>
    /// Clearing the name means text typed for one map can never confirm another. Each handler below
    /// starts a refresh without awaiting it; the version counter discards the older ones.
    /// </summary>
    partial void OnSelectedMapChanged(MapSummary? value)
    {
        ConfirmName = "";
        _ = RefreshPlanAsync();
    }

    partial void OnRemoveOthersChanged(bool value)
    {
        _ = RefreshPlanAsync();
    }

    partial void OnSelectedMetricsChanged(LinkMetricsChoice value)
    {
        _ = RefreshPlanAsync();
    }

    partial void OnSetDependenciesChanged(bool value)
    {
        _ = RefreshPlanAsync();
    }

    private async Task<string> TagAsync(MapSummary map)
    {
        try
        {
            var existing = await MapTags.ReadAsync(_state.Session.Client, map.ProjectId);
            // `with` keeps whatever else the existing tag holds.
            var subnets = existing.Subnets.Concat(TagSubnets).DistinctBy(n => n.ToString()).ToList();
            var filter = existing.Filter.IsEmpty ? TagFilter : existing.Filter;
            if (subnets.Count == existing.Subnets.Count && ReferenceEquals(filter, existing.Filter)) return "";
            var tag = existing with { Subnets = subnets, Filter = filter };
            await MapTags.SaveAsync(_state.Session.Client, map.ProjectId, tag, null);
            return $"Tagged with {tag.Text}.";
        }
        catch (Exception ex) when (ex is SwisRequestException or MapNotFoundException)
        {
            AppLog.Instance.Warning(Source, $"Couldn't tag the map ({ex.Message}).");
            return "";
        }
    }

    /// <summary>
    /// Clears the old plan first, so with the toggle off, no scope, or a read failure,
    /// DependencyPlan stays null and DependenciesToDo is false.
    /// </summary>
    private async Task RefreshDependenciesAsync()
    {
        DependencyPlan = null;
        DependencySummary = null;
        AutoDependenciesWarning = false;
        if (!SetDependencies || _scope() is not { } scope) return;
        try
        {
            var plan = await DependencySync.PlanAsync(_state.Session.Client, scope.Inventory, scope.Tiers);
            DependencyPlan = plan;
            DependencySummary = plan.Summary;
            AutoDependenciesWarning = plan.AutoDependenciesOn;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            DependencySummary = $"Couldn't read dependencies: {ex.Message}";
        }
    }

    /// <summary>
    /// The order matters: the default for SelectedMetrics is taken by index.
    /// </summary>
    public static LinkMetricsChoice[] MetricsChoices { get; } =
    [
        new(LinkMetrics.KeepCurrent, "Keep the map's current setting"),
        new(LinkMetrics.OnlyWhenProblem, "Only when there's a problem (cleanest)"),
        new(LinkMetrics.Always, "Always"),
        new(LinkMetrics.Never, "Never"),
    ];

    public sealed record LinkMetricsChoice(LinkMetrics Value, string Text);

    /// <summary>The live caption for each device.</summary>
    private static Func<string, string> LabelFor(NetworkInventory inventory)
    {
        var byOpid = inventory.Nodes.ToDictionary(n => n.Opid, n => n.Caption);
        return opid => byOpid.GetValueOrDefault(opid);
    }
}
