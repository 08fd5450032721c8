/*
 * Runs the Build tab through selecting devices, reviewing their tiers, previewing the laid-out map
 * and handing it to the writer. InitializeAsync loads the inventory and its /24 subnets.
 * LoadSelection then builds a NetworkInventory from typed ranges, ticked subnets and picker
 * matches. ClassifyAsync tiers that selection and FindExtrasAsync offers neighbours outside it.
 * Preview arranges the tiered selection into Workspace and publishes it to AppState. The selection
 * and tiers live in _selection and _tiers, which Writer reads through a callback, and most
 * commands go through Run, which manages the busy flag and error text.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.App.Services;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

/// <summary>Where the person building is: picking what to map, seeing the arrangement, writing it.</summary>
public enum BuildStep { Select, Review, Preview, Write }

/// <summary>The Build tab's own model: networks in, a laid-out map out, ready to save.</summary>
public sealed partial class BuildViewModel : ObservableObject
{
    /// <summary>
    /// Tag used on every log entry written from here.
    /// </summary>
    private const string Source = "Build";
    private readonly AppState _state;
    /// <summary>
    /// The devices and links being mapped; null until LoadSelection succeeds, and replaced by
    /// AddExtras.
    /// </summary>
    private NetworkInventory? _selection;
    /// <summary>
    /// Tier per NodeId for _selection, produced by ClassifyAsync and patched by OnRowTierChanged.
    /// </summary>
    private IReadOnlyDictionary<int, TierAssignment>? _tiers;
    /// <summary>
    /// Set while Rows is rebuilt so that any tier-change callback raised then is ignored rather
    /// than recorded as an override.
    /// </summary>
    private bool _suppressTierEvents;

    public WritePanelViewModel Writer { get; }
    public LayoutWorkspace Workspace { get; } = new();

    [ObservableProperty] private BuildStep _step;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;

    /// <summary>Typed network ranges, one or many.</summary>
    [ObservableProperty] private string _networksText = "";
    [ObservableProperty] private string? _pickNote;

    /// <summary>The device-pickers — by naming rule, then by what's configured (of any device).</summary>
    public MapFilterViewModel Pick { get; } = new() { TaggableOnly = true };
    [ObservableProperty] private bool _includeEndpoints = true;
    [ObservableProperty] private string _busyText = "";

    /// <summary>One <c>/24</c> per subnet found on the monitored devices, ticked to choose.</summary>
    public ObservableCollection<SubnetChoice> Discovered { get; } = new();

    /// <summary>The devices sorted into tiers: edit each device, then <see cref="ApplyRulesCommand"/> re-sorts.</summary>
    public ObservableCollection<TierRow> Rows { get; } = new();

    [ObservableProperty] private string _tierSummary = "";

    /// <summary>Rule editor.</summary>
    [ObservableProperty] private string _coreWords = "";
    [ObservableProperty] private string _distributionWords = "";
    [ObservableProperty] private string _accessWords = "";
    [ObservableProperty] private string _edgeWords = "";
    [ObservableProperty] private string? _criticalityProperty;
    [ObservableProperty] private string _criticalityMap = "1=Core, 2=Distribution, 3=Access, 4=Access";
    public ObservableCollection<string> CustomProperties { get; } = new();

    /// <summary>Neighbours of the mapped set that fell outside the chosen ranges — offered, never added silently.</summary>
    public ObservableCollection<ExtraRow> Extras { get; } = new();
    [ObservableProperty] private string? _extrasSummary;
    [ObservableProperty] private bool _showExtras;

    public BuildViewModel(AppState state)
    {
        _state = state;
        // Writer gets a callback rather than values, so it always sees the current selection and
        // tiers; it returns null until both exist.
        Writer = new WritePanelViewModel(state, Workspace, () =>
        {
            if (_selection == null || _tiers == null) return null;
            return (_selection, _tiers);
        });
        // Recomputed on every picker change: an empty filter clears the note, otherwise 3 matches
        // gives "Plus 3 device(s) matching …", with the endpoint suffix chosen from
        // IncludeEndpoints at that moment.
        Pick.Changed += () =>
            PickNote = Pick.Current.IsEmpty
                ? null
                : $"Plus {Pick.Matches?.Count ?? 0} device(s) matching {Pick.Current.Text}" + (IncludeEndpoints ? "." : " (network devices only).");
        // A tier change made on the map is stored as an override, then the selection is re-tiered
        // and laid out in the background; Run reports any failure.
        Workspace.TierChangeRequested += (node, tier) =>
        {
            _state.Rules.Overrides[node.NodeId] = tier;
            AppLog.Instance.Info(Source, $"{node.Label} set to {tier}.");
            _ = Run("Sorting devices into tiers…", ReclassifyAndLayoutAsync);
        };
        // The rule editor starts from the current keywords, joined as "a, b, c".
        CoreWords = string.Join(", ", state.Rules.Keywords[Tier.Core]);
        DistributionWords = string.Join(", ", state.Rules.Keywords[Tier.Distribution]);
        AccessWords = string.Join(", ", state.Rules.Keywords[Tier.Access]);
        EdgeWords = string.Join(", ", state.Rules.Keywords[Tier.Edge]);
    }

    /// <summary>
    /// Computed from Step, so OnStepChanged raises its change notification by hand.
    /// </summary>
    public bool IsSelect => Step == BuildStep.Select;

    public async Task InitializeAsync()
    {
        // Loads only once: skipped if subnets were already discovered or another job is running.
        if (Discovered.Count > 0 || IsBusy) return;
        await Run("Reading devices from SolarWinds…", async () =>
        {
            NetworkInventory inv = await _state.InventoryAsync();
            foreach ((IPNetwork network, int devices) in Subnets.Discover24s(inv))
                Discovered.Add(new SubnetChoice(network, devices));
            SetUpPick(inv);
            // Cleared first so a repeated load does not list properties twice.
            CustomProperties.Clear();
            foreach (string property in await InventoryLoader.CustomPropertiesAsync(_state.Session.Client))
                CustomProperties.Add(property);
        });
    }

    [RelayCommand]
    private void SelectAll() { foreach (SubnetChoice d in Discovered) d.IsChecked = true; }

    [RelayCommand]
    private void SelectNone() { foreach (SubnetChoice d in Discovered) d.IsChecked = false; }

    [RelayCommand]
    private Task ReloadDevices() => Run("Reloading devices…", async () =>
    {
        NetworkInventory inv = await _state.InventoryAsync(reload: true);
        SetUpPick(inv);
        // The picker is reloaded only if it had already loaded, so new inventory reaches its
        // results.
        if (Pick.IsLoaded) await Pick.ReloadAsync();

        // Ticks are remembered by network text, so a /24 that is still discovered after the reload
        // stays ticked, and new ones start unticked.
        var keep = Discovered.Where(d => d.IsChecked).Select(d => d.Network.ToString()).ToHashSet();
        Discovered.Clear();
        foreach ((IPNetwork network, int devices) in Subnets.Discover24s(inv))
            Discovered.Add(new SubnetChoice(network, devices) { IsChecked = keep.Contains(network.ToString()) });
    });

    [RelayCommand]
    private Task LoadSelection() => Run("Sorting devices into tiers…", async () =>
    {
        // A parse error in the typed ranges stops here and is shown as the error.
        if (!Subnets.TryParse(NetworksText, out var typed, out string error))
        {
            Error = error;
            return;
        }
        // Typed and ticked networks together; the same network may appear twice, which is harmless
        // for matching.
        List<IPNetwork> nets = typed.Concat(Discovered.Where(d => d.IsChecked).Select(d => d.Network)).ToList();
        DeviceFilter pickFilter = Pick.Current;
        if (nets.Count == 0 && pickFilter.IsEmpty)
        {
            Error = "Type at least one network (for example 10.20.0.0/24), tick one from the list, or pick devices by what they carry.";
            return;
        }

        NetworkInventory all = await _state.InventoryAsync();
        // No picked IDs when the filter is empty or its matches have not loaded.
        HashSet<int> picked = pickFilter.IsEmpty ? [] : Pick.Matches?.ToHashSet() ?? [];
        // A node is kept if its IP lies in any chosen network or its ID was picked; all links are
        // kept, not just those between chosen nodes.
        var chosen = new NetworkInventory(
            all.Nodes.Where(n => n.Ip != null && nets.Any(net => net.Contains(n.Ip)) || picked.Contains(n.NodeId)),
            all.Links);
        // Applied after the union, so picked endpoints are dropped too when endpoints are
        // excluded.
        if (!IncludeEndpoints) chosen = new NetworkInventory(chosen.Nodes.Where(TierClassifier.IsNetworkDevice), chosen.Links);
        if (chosen.Nodes.Count == 0)
        {
            // The message names the filter when no networks were given, otherwise the networks.
            Error = nets.Count == 0 ? "No monitored devices match that filter." : "No monitored devices are in those networks.";
            return;
        }
        _selection = chosen;
        Writer.TagSubnets = nets.Where(n => n.PrefixLength < 32).DistinctBy(n => n.ToString()).ToList();
        // The picker filter is passed on only when it can be used for tagging.
        Writer.TagFilter = pickFilter.CanTag ? pickFilter : DeviceFilter.None;
        SetUpPreviewFilter(all);
        AppLog.Instance.Info(Source, $"Selected {chosen.Nodes.Count} devices and {chosen.Links.Count} links in {nets.Count} network(s)" +
            (pickFilter.IsEmpty ? "." : $" and matching {pickFilter.Text}."));

        // The step moves to Review before the extras search, which still runs inside this Run and
        // so keeps the busy state.
        await ClassifyAsync();
        Step = BuildStep.Review;
        await FindExtrasAsync(nets);
    });

    private void SetUpPick(NetworkInventory inv)
    {
        ISwis client = _state.Session.Client;
        // Both lambdas capture this client and inventory, so the picker keeps using them until
        // SetUpPick runs again.
        Pick.Loader = (scope, configs) => NetworkFactsLoader.LoadAsync(client, inv, scope, configs);
        List<int> ids = [.. inv.Nodes.Select(n => n.NodeId)];
        Pick.Scope = () => ids;
    }

    /// <summary>The preview's own picker — it works over the whole selection, not the ranges.</summary>
    private void SetUpPreviewFilter(NetworkInventory all)
    {
        ISwis client = _state.Session.Client;
        // Works over the whole inventory; reloaded without waiting if it had already loaded.
        Workspace.Filter.Loader = (scope, configs) => NetworkFactsLoader.LoadAsync(client, all, scope, configs);
        if (Workspace.Filter.IsLoaded) _ = Workspace.Filter.ReloadAsync();
    }

    /// <summary>Looks outside the chosen ranges for what the mapped devices connect to. Nothing is added; the person decides.</summary>
    private async Task FindExtrasAsync(IReadOnlyCollection<IPNetwork> nets)
    {
        // Old extras are cleared and hidden first, so nothing stale shows if there is no
        // selection.
        Extras.Clear();
        ShowExtras = false;
        if (_selection == null) return;

        BusyText = "Looking for connected devices outside your ranges…";
        NetworkInventory all = await _state.InventoryAsync();
        var inMap = _selection.Nodes.Select(n => n.NodeId).ToHashSet();
        // With endpoints excluded, only network devices are kept, but neighbours with no monitored
        // node are still listed.
        foreach (ExtraDevice extra in (await ExtraDevices.FindAsync(_state.Session.Client, all, nets, inMap))
            .Where(e => IncludeEndpoints || e.Node == null || TierClassifier.IsNetworkDevice(e.Node)))
            Extras.Add(new ExtraRow(extra));

        // Rows that can be added versus unmonitored ones; for example 2 and 1 produce the combined
        // message, and 0 and 0 clear the summary.
        int addable = Extras.Count(x => x.CanAdd);
        int unmonitored = Extras.Count - addable;
        ExtrasSummary = (addable, unmonitored) switch
        {
            (0, 0) => null,
            (_, 0) => $"{addable} more device(s) look like they belong with these networks. Tick any you want on the map.",
            (0, _) => $"{unmonitored} neighbour(s) of these devices aren't monitored in SolarWinds, so they can't go on the map until they are.",
            _ => $"{addable} more device(s) look like they belong with these networks, and {unmonitored} neighbour(s) SolarWinds doesn't monitor. Tick any you want on the map.",
        };
        ShowExtras = Extras.Count > 0;
    }

    [RelayCommand]
    private Task AddExtras() => Run("Adding devices…", async () =>
    {
        if (_selection == null) return;
        // Only ticked rows that can be added; for those the node is expected to be present.
        var chosen = Extras.Where(x => x.IsChecked && x.CanAdd).Select(x => x.Extra.Node!).ToList();
        if (chosen.Count == 0) return;

        NetworkInventory all = await _state.InventoryAsync();
        // Chosen nodes are appended and duplicates removed by NodeId, keeping the first
        // occurrence.
        _selection = new NetworkInventory(
            _selection.Nodes.Concat(chosen).DistinctBy(n => n.NodeId),
            all.Links);   // the links already knew these devices; they were just not shown
        // Copied to a list first because rows are removed from the collection being filtered.
        foreach (ExtraRow row in Extras.Where(x => x.IsChecked && x.CanAdd).ToList()) Extras.Remove(row);
        ShowExtras = Extras.Count > 0;
        AppLog.Instance.Info(Source, $"Added {chosen.Count} device(s) from outside the ranges: {string.Join(", ", chosen.Select(n => n.ShortName))}.");
        await ClassifyAsync();
    });

    [RelayCommand] private void HideExtras() => ShowExtras = false;
    [RelayCommand] private void TickAllExtras() { foreach (ExtraRow x in Extras.Where(x => x.CanAdd)) x.IsChecked = true; }

    /// <summary>Edited rules/overrides: re-tier without another SolarWinds query.</summary>
    [RelayCommand]
    private Task ApplyRules() => Run("Re-applying rules…", async () =>
    {
        // An invalid criticality map stops here, leaving the current tiers in place.
        if (!ReadRuleEditor()) return;
        await ClassifyAsync();
    });

    [RelayCommand]
    private void ClearOverrides()
    {
        // With overrides gone, tiers come from the rules alone.
        _state.Rules.Overrides.Clear();
        _ = Run("Re-applying rules…", ClassifyAsync);
    }

    /// <summary>Lays the map out from the reviewed tiers and opens the map preview.</summary>
    [RelayCommand]
    private Task Preview() => Run("Arranging the map…", async () =>
    {
        // Does nothing until a selection has been classified.
        if (_selection == null || _tiers == null) return;
        IReadOnlyList<Placement> placements = LayoutEngine.Arrange(_selection, _tiers);
        Workspace.Load(_selection, placements, _tiers);
        // Site boxes are set up only the first time, while the workspace has no property loader.
        if (Workspace.LoadPropertyValues == null)
            await MapEditorViewModel.SetUpSiteBoxesAsync(Workspace, _state.Session.Client);
        // The finished selection and tiers are stored on AppState before the completion notice is
        // raised.
        _state.LastBuildInventory = _selection;
        _state.LastBuildTiers = _tiers;
        _state.NotifyBuildCompleted();
        AppLog.Instance.Info(Source, $"Laid out {placements.Count} devices; {Workspace.CollisionCount} overlap(s).");
        Step = BuildStep.Preview;
    });

    /// <summary>
    /// Re-arranges from scratch with the current tiers.
    /// </summary>
    [RelayCommand] private Task Relayout() => Preview();

    [RelayCommand] private void GoToWrite() => Step = BuildStep.Write;

    /// <summary>Step pips: back to Select from anywhere, forward only through what's been done.</summary>
    [RelayCommand]
    private void GoTo(BuildStep step)
    {
        // Any step at or before the current one is allowed, and Write is also allowed whenever the
        // workspace has a layout, even from Select; Review and Preview can be reached only through
        // their commands.
        if (step <= Step || (step == BuildStep.Write && Workspace.HasLayout)) Step = step;
    }

    partial void OnStepChanged(BuildStep value)
    {
        OnPropertyChanged(nameof(IsSelect));
        // Maps load first; the plan refresh then starts on the UI context and is not awaited.
        if (value == BuildStep.Write)
            Writer.LoadMapsAsync().ContinueWith(_ => Writer.RefreshPlanAsync(),
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Re-tiers the current selection with its overrides and lays the map out again.</summary>
    private async Task ReclassifyAndLayoutAsync()
    {
        // Preview wraps itself in Run, so this nested call sets its own busy text, catches its own
        // errors and clears IsBusy when it ends.
        await ClassifyAsync();
        await Preview();
    }

    private async Task ClassifyAsync()
    {
        if (_selection == null) return;
        // Tiers come from AppState, which applies the current rules and overrides.
        _tiers = await _state.ClassifyAsync(_selection);
        _suppressTierEvents = true;
        Rows.Clear();
        // Rows are ordered by tier value, then by caption ignoring case.
        foreach (NetworkNode node in _selection.Nodes
                     .OrderBy(n => _tiers[n.NodeId].Tier)
                     .ThenBy(n => n.Caption, StringComparer.OrdinalIgnoreCase))
            Rows.Add(new TierRow(node, _tiers[node.NodeId], OnRowTierChanged));
        _suppressTierEvents = false;
        // Tiers are listed in enum order and empty ones are left out, giving for example "Core: 2
        // Access: 5".
        TierSummary = string.Join("   ", Enum.GetValues<Tier>()
            .Select(t => (Tier: t, Count: _tiers.Values.Count(a => a.Tier == t)))
            .Where(x => x.Count > 0).Select(x => $"{x.Tier}: {x.Count}"));
    }

    /// <summary>Moving a device between tiers sticks across later refreshes.</summary>
    private void OnRowTierChanged(TierRow row)
    {
        if (_suppressTierEvents) return;
        // Kept as an override so the choice survives later reclassification.
        _state.Rules.Overrides[row.Node.NodeId] = row.Tier;
        row.Reason = "Set by you";
        // A mutable dictionary is updated in place; any other dictionary is copied first, and with
        // no tiers nothing more changes.
        switch (_tiers)
        {
            case Dictionary<int, TierAssignment> dict:
                dict[row.Node.NodeId] = new TierAssignment(row.Node.NodeId, row.Tier, "Set by you");
                break;
            case not null:
            {
                Dictionary<int, TierAssignment> d = _tiers.ToDictionary();
                d[row.Node.NodeId] = new TierAssignment(row.Node.NodeId, row.Tier, "Set by you");
                _tiers = d;
                break;
            }
        }
    }

    private bool ReadRuleEditor()
    {
        // Splits on commas, trims, drops empties, lowercases and removes duplicates, so " Core,
        // CORE,,dist " becomes core and dist.
        static List<string> Words(string s) => s.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(w => w.ToLowerInvariant()).Distinct().ToList();
        TierRules r = _state.Rules;
        r.Keywords[Tier.Core] = Words(CoreWords);
        r.Keywords[Tier.Distribution] = Words(DistributionWords);
        r.Keywords[Tier.Access] = Words(AccessWords);
        r.Keywords[Tier.Edge] = Words(EdgeWords);
        // A blank property means no criticality rule, and the map text is validated only when a
        // property is set.
        r.CriticalityProperty = string.IsNullOrWhiteSpace(CriticalityProperty) ? null : CriticalityProperty;
        if (r.CriticalityProperty != null && !r.TrySetCriticalityMap(CriticalityMap, out string error))
        {
            Error = error;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Resets the busy text and error, runs the work, and always clears IsBusy; only SWIS
    /// connection or request errors and InvalidOperationException become the shown error, and any
    /// other exception propagates.
    /// </summary>
    private async Task Run(string text, Func<Task> work)
    {
        IsBusy = true;
        BusyText = text;
        Error = null;
        try
        {
            await work();
        }
        catch (Exception e) when (e is SwisConnectionException or SwisRequestException or InvalidOperationException)
        {
            Error = e.Message;
            AppLog.Instance.Error(Source, e.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
