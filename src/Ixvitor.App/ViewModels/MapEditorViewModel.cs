/*
 * Edits one SolarWinds map end to end. LoadAsync reads the network inventory and the map, matches
 * map devices to inventory nodes by Opid, and records their positions in _saved as the baseline
 * that the moved, added and removed counts are diffed against. It then starts a timer loop that
 * recolours device health and applies syslog/trap events and polled link state to the workspace.
 * It also checks the map against its tag for new and outdated devices. SaveAsync writes only the
 * diff, moves the baseline forward, sets up dependencies for added devices and records remove
 * choices in the tag. Nearly every member relies on LoadAsync having run first, because _inventory
 * and _loaded stay null until it does.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.App.Services;
using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Health;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// One map open end to end: loads it from SolarWinds, lets the user tidy
/// the layout, and writes the difference back. Saving only changes what
/// the user changed; reset discards.
/// </summary>
public sealed partial class MapEditorViewModel : ObservableObject
{
    /// <summary>
    /// Source name that every log entry from this editor is filed under.
    /// </summary>
    private const string Source = "Map editor";

    /// <summary>
    /// Shared application state: the session and its SWIS client, the account's rights, the cached
    /// inventory and tier classification.
    /// </summary>
    private readonly AppState _state;
    /// <summary>
    /// Baseline of Opid to position as last read from or written to SolarWinds. Moved, Added and
    /// Removed all diff the workspace against it. LoadAsync replaces it and SaveAsync advances it.
    /// </summary>
    private Dictionary<string, (int X, int Y)> _saved = [];
    /// <summary>
    /// Null until LoadAsync succeeds, so the methods that need it return early or skip their work
    /// while it is null.
    /// </summary>
    private NetworkInventory? _inventory;
    /// <summary>
    /// The map as last read from SolarWinds. CheckForOutsideChangesAsync diffs a fresh read against
    /// it, and SaveAsync re-reads it after writing.
    /// </summary>
    private MapProject? _loaded;
    /// <summary>
    /// Tiers worked out among the devices on the map only. SaveAsync sets up dependencies for added
    /// devices only once this is set.
    /// </summary>
    private IReadOnlyDictionary<int, TierAssignment>? _tiers;

    /// <summary>How often the map re-reads current device status.</summary>
    public static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(30);

    /// <summary>How often the map re-reads events and, for polled kinds, current state.</summary>
    public static readonly TimeSpan EventInterval = TimeSpan.FromSeconds(10);

    /// <summary>How far back the listeners read syslog and traps; older flaps don't show.</summary>
    public static readonly TimeSpan EventWindow = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Tiers are fixed here, taken from the classification, while devices may still be added or
    /// removed.
    /// </summary>
    public LayoutWorkspace Workspace { get; } = new()
    {
        AllowTierChange = false,
        AllowAddRemove = true,
    };

    /// <summary>
    /// Wires the workspace and the details panel to each other. Details is built before any handler
    /// uses it.
    /// </summary>
    public MapEditorViewModel(AppState state, MapSummary map)
    {
        _state = state;
        Map = map;
        Details = new NodeDetailsViewModel(state.Session.Client, state.Rights.DependenciesNote);
        // Any edit recomputes the three change counts, which in turn drives CanSave, HasChanges
        // and ChangeSummary.
        Workspace.Changed += UpdateChangeCounts;
        // A newly added device gets its status colour at once instead of waiting for the next
        // timer tick.
        Workspace.NodeAdded += _ => RefreshStatusAsync();
        Workspace.PropertyChanged += (_, e) =>
        {
            // Selecting on the canvas loads that device into the details panel; the task is not
            // awaited.
            if (e.PropertyName == nameof(LayoutWorkspace.Selected))
                _ = Details.ShowAsync(Workspace.Selected);
        };
        Details.RelatedChanged += (parents, children) =>
            Workspace.SetHighlights(parents, children);
        Workspace.Filter.PropertyChanged += (_, e) =>
        {
            // Acts only on the moment the filter finishes loading. Its adjacencies become the
            // polled baseline, and live state is applied over them with no cancellation.
            if (e.PropertyName != nameof(MapFilterViewModel.IsLoaded) || !Workspace.Filter.IsLoaded)
                return;
            _polledAdjacencies = Workspace.Filter.Facts.Adjacencies;
            _ = ApplyLiveStateAsync(DateTime.UtcNow, CancellationToken.None);
        };
        Details.SimulationRequested += (down, unreachable, text) =>
            Workspace.SetSimulation(down, unreachable, text);
        Details.PropertyChanged += (_, e) =>
        {
            // Closing the details panel clears the canvas selection so the two stay in step.
            if (e.PropertyName == nameof(NodeDetailsViewModel.Node) && Details.Node == null)
                Workspace.Selected = null;
        };
    }

    /// <summary>The map this editor opened, used for backups and restores.</summary>
    public MapSummary Map { get; }

    /// <summary>The logged-in session, for devices added beyond the filter.</summary>
    public Session Session => _state.Session;

    public NodeDetailsViewModel Details { get; }

    /// <summary>
    /// Both tag texts are computed, so _tag's NotifyPropertyChangedFor attributes are what refresh
    /// them.
    /// </summary>
    public bool IsTagged => !Tag.IsEmpty;
    public string TagText => Tag.IsEmpty ? "Nothing tagged" : "Tagged: " + Tag.Text;
    /// <summary>
    /// CanSave depends on this, so the save button greys out while any load or save runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave))]
    private bool _isBusy;

    /// <summary>
    /// Each change count notifies every property derived from it, because those are computed and
    /// raise no change events of their own.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave)),
     NotifyPropertyChangedFor(nameof(HasChanges)), NotifyPropertyChangedFor(nameof(ChangeCount)),
     NotifyPropertyChangedFor(nameof(ChangeSummary))]
    private int _movedCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave)),
     NotifyPropertyChangedFor(nameof(HasChanges)), NotifyPropertyChangedFor(nameof(ChangeCount)),
     NotifyPropertyChangedFor(nameof(ChangeSummary))]
    private int _addedCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave)),
     NotifyPropertyChangedFor(nameof(HasChanges)), NotifyPropertyChangedFor(nameof(ChangeCount)),
     NotifyPropertyChangedFor(nameof(ChangeSummary))]
    private int _removedCount;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _done;

    [ObservableProperty]
    private string? _backupPath;

    /// <summary>Library items, links and other elements on the map that aren't devices.</summary>
    [ObservableProperty]
    private int _otherElements;

    [ObservableProperty]
    private string? _statusSummary;

    /// <summary>
    /// Adjacencies from the last poll, or from the filter's own load. While this is null,
    /// ApplyLiveStateAsync draws down links only.
    /// </summary>
    private IReadOnlyList<Adjacency>? _polledAdjacencies;
    /// <summary>
    /// IP-to-node lookup for event peers. It is built the first time an event carries a peer and is
    /// not rebuilt after that.
    /// </summary>
    private Dictionary<string, int>? _nodeOfIp;

    /// <summary>
    /// Cancels the timer loop that StartLiveStatus runs; replaced each time the loop is started.
    /// </summary>
    private CancellationTokenSource? _live;

    /// <summary>
    /// Reads SolarWinds status for every device on the map and colours the
    /// icons: green, amber for a warning or active alert, red for down,
    /// grey for unknown or unreachable. Unreachable is checked for, not
    /// guessed from an elevated status.
    /// </summary>
    public async Task RefreshStatusAsync(CancellationToken ct = default)
    {
        // Negative ids are placeholders for map elements with no inventory node, so they are never
        // queried. With no real devices, nothing is read and the colours stay as they are.
        var ids = Workspace.Nodes.Select(n => n.NodeId).Where(id => id > 0).ToList();
        if (ids.Count == 0)
            return;

        using var timing = Perf.Measure(Perf.Status);
        try
        {
            // Statuses come keyed by node id. A device missing from the result gets a null status
            // below.
            var statuses = await NodeHealthReader.StatusesChunkedAsync(_state.Session.Client, ids, ct);
            var alerted = await NodeHealthReader.AlertedNodesAsync(_state.Session.Client, ct);
            foreach (var node in Workspace.Nodes)
            {
                // s is null when SolarWinds returned no status for the node, and StatusText is
                // then cleared.
                var s = statuses.GetValueOrDefault(node.NodeId);
                node.Health = s.ToHealth(alerted.Contains(node.NodeId));
                // Status code 1 on an alerted node reads "Up, with an active alert". Every other
                // case shows SolarWinds' own status text.
                node.StatusText = s == null ? null
                    : alerted.Contains(node.NodeId) && s.Code == 1 ? "Up, with an active alert"
                    : s.Text;
            }
            Workspace.ShowsHealth = true;
            // Events and polled state are refreshed in the same pass, so the overlays and the
            // colours describe the same moment.
            await RefreshLiveAsync(ids, polled: true, ct);
            Workspace.Filter.RefreshLive();
            Workspace.Redraw();
            // With 2 down, none alerted and 1 unknown, this reads "2 down · 1 unreachable or
            // unknown  ·  status as of 3:04:05 PM, refreshes every 30 s".
            var parts = new List<string>();
            var down = Count(DeviceHealth.Down);
            if (down > 0) parts.Add($"{down} down");
            var alertCount = Count(DeviceHealth.Alert);
            if (alertCount > 0) parts.Add($"{alertCount} alerted");
            var unknown = Count(DeviceHealth.Unknown);
            if (unknown > 0) parts.Add($"{unknown} unreachable or unknown");
            StatusSummary = $"{(parts.Count == 0 ? "All devices up" : string.Join(" · ", parts))}  ·  " +
                            $"status as of {DateTime.Now:h:mm:ss tt}, refreshes every " +
                            $"{StatusInterval.TotalSeconds:0} s";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            // Only connection and request failures are reported here, and the timer retries on its
            // next full tick. Other exceptions propagate to the caller.
            StatusSummary = "Couldn't read status (" + ex.Message + "); will try again.";
        }
    }

    public int ChangeCount => MovedCount + AddedCount + RemovedCount;
    public bool HasChanges => ChangeCount > 0;
    /// <summary>
    /// Saving needs no operation running, at least one change, and an account whose map rights
    /// aren't blocked.
    /// </summary>
    public bool CanSave => !IsBusy && HasChanges && !_state.Rights.MapsBlocked;
    public string? RightsNote => _state.Rights.MapsNote;

    /// <summary>
    /// Opids the user took off the map through the outdated-device commands. RememberChoicesAsync
    /// counts these as deliberate removals.
    /// </summary>
    private readonly HashSet<string> _removedAsStale = [];

    /// <summary>Whether this account may change the map's tag.</summary>
    public bool CanChangeTag => !_state.Rights.MapsBlocked;

    /// <summary>Devices expected on the map by its tag but with no node in it.</summary>
    public ObservableCollection<NetworkNode> MissingDevices { get; } = [];

    /// <summary>Devices on the map that the tag no longer matches, or that have gone.</summary>
    public ObservableCollection<StaleDevice> StaleDevices { get; } = [];

    /// <summary>
    /// Stays empty until CheckFreshnessAsync reads the map's tag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TagText)), NotifyPropertyChangedFor(nameof(IsTagged))]
    private MapTag _tag = MapTag.Empty;

    [ObservableProperty]
    private string _addQuery = "";

    /// <summary>Devices that can be added beyond the map's tag and filter.</summary>
    public ObservableCollection<CanvasNode> AddResults { get; } = [];

    /// <summary>
    /// Generated hook that runs on every change to AddQuery, including the reset to "" in
    /// AddDevice. It shows at most 10 candidates.
    /// </summary>
    partial void OnAddQueryChanged(string value)
    {
        AddResults.Clear();
        foreach (var candidate in Workspace.FindAddable(value, 10))
            AddResults.Add(candidate);
    }

    [ObservableProperty]
    private string? _suggestedTag;

    [ObservableProperty]
    private bool _showCheckBox;

    private IReadOnlyDictionary<string, IReadOnlyDictionary<int, string>> _propertyValues
        = new Dictionary<string, IReadOnlyDictionary<int, string>>();

    /// <summary>
    /// Per-node VRFs found down at the last poll, merged with events by ApplyLiveStateAsync.
    /// </summary>
    private IReadOnlyDictionary<int, IReadOnlySet<string>> _polledVrfs
        = new Dictionary<int, IReadOnlySet<string>>();
    /// <summary>
    /// Events from the last EventWindow, replaced on each read. They feed both the down links and
    /// the adjacency overlay.
    /// </summary>
    private IReadOnlyList<NetworkEvent> _events = [];
    /// <summary>
    /// Port-to-neighbour maps per node, fetched once per node and then reused on every later tick.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyDictionary<string, int>> _ports = [];

    /// <summary>
    /// Each count is a full diff against _saved, so the counts stay correct after undo or any other
    /// edit.
    /// </summary>
    private void UpdateChangeCounts()
    {
        MovedCount = Moved().Count;
        AddedCount = Added().Count;
        RemovedCount = Removed().Count;
    }

    /// <summary>
    /// Checks the map against SolarWinds: devices newly found by the map's
    /// tag that aren't on it, and devices on it the tag no longer covers or
    /// that are gone.
    /// </summary>
    private async Task CheckFreshnessAsync()
    {
        // Needs both the loaded map and the inventory, so it does nothing before LoadAsync
        // succeeds.
        if (_loaded is null || _inventory is null)
            return;
        try
        {
            try
            {
                // A request failure while reading the tag falls back to no tag, and the check goes
                // on. A connection failure goes to the outer catch instead.
                Tag = await MapTags.ReadAsync(_state.Session.Client, Map.ProjectId);
            }
            catch (SwisRequestException ex)
            {
                Tag = MapTag.Empty;
                AppLog.Instance.Warning(Source, "Couldn't read the map's subnet tag (" + ex.Message + ").");
            }
            _propertyValues = await MapFreshness.PropertyValuesAsync(
                _state.Session.Client, [Tag]);
            var freshness = await MapFreshness.CheckAsync(
                _state.Session.Client, _loaded, _inventory, Tag);
            MissingDevices.Clear();
            foreach (var device in freshness.Missing)
                MissingDevices.Add(device);
            StaleDevices.Clear();
            foreach (var device in freshness.Stale)
                StaleDevices.Add(device);
            // IPs of the devices now on the map. Nodes with no inventory entry yield null.
            var onMap = Workspace.Nodes.Select(n => _inventory.ById.GetValueOrDefault(n.NodeId)?.Ip);
            // A subnet tag is suggested only for an untagged map. When nothing can be suggested,
            // the empty join is turned into null below.
            SuggestedTag = Tag.IsEmpty
                ? string.Join(", ", MapTags.Suggest(onMap).Select(x => x.Network))
                : null;
            if (SuggestedTag == "")
                SuggestedTag = null;
            // Opens the box when there is anything to act on. This is also how a box closed
            // earlier comes back.
            ShowCheckBox = MissingDevices.Count > 0 || StaleDevices.Count > 0 || SuggestedTag != null;
            // Logs only when the check found something to add or remove.
            if (freshness.OutdatedCount > 0)
            {
                AppLog.Instance.Info(Source, $"\"{Map.DisplayName}\": " +
                    $"{freshness.Missing.Count} new device(s) in its subnets, " +
                    $"{freshness.Stale.Count} to remove.");
            }
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            AppLog.Instance.Warning(Source, "Couldn't check the map for new and outdated devices (" + ex.Message + ").");
        }
    }

    /// <summary>Adds every device that has appeared in the subnets, at the edit position.</summary>
    [RelayCommand]
    private void AddAllMissing()
    {
        // Iterates over a copy because matched devices are removed from MissingDevices during the
        // loop. A device that Workspace.Add rejects (null) stays listed.
        var added = 0;
        foreach (var device in MissingDevices.ToList())
        {
            if (Workspace.Add(Workspace.CandidateFor(device)) is null)
                continue;
            MissingDevices.Remove(device);
            added++;
        }
        if (added > 0)
            Done = $"Added {added} device(s) matching the map's tag. Review where they landed, then save.";
        UpdateBoxVisibility();
    }

    [RelayCommand]
    private void AddMissing(NetworkNode? node)
    {
        if (node is null)
            return;
        // Hands the device to the workspace's pick and drops it from the list regardless of where
        // it lands.
        Workspace.Pick(Workspace.CandidateFor(node));
        MissingDevices.Remove(node);
        UpdateBoxVisibility();
    }

    [RelayCommand(CanExecute = nameof(CanChangeTag))]
    private async Task IgnoreMissing(NetworkNode? node)
    {
        // Ignoring a device is stored in the tag, so it needs a tag. The device leaves the list
        // only if the tag saves.
        if (node is null || Tag.IsEmpty)
            return;
        if (await SaveTagAsync(Tag.WithIgnored([node.NodeId], [])))
            MissingDevices.Remove(node);
        UpdateBoxVisibility();
    }

    /// <summary>
    /// Removes a device from the map (with Save) and stops offering it as outdated.
    /// If it still matches the map's tag it will be offered as new again; set
    /// the tag's filter to stop that.
    /// </summary>
    [RelayCommand]
    private void RemoveStale(StaleDevice? device)
    {
        if (device is null)
            return;
        // Removes every node with the device's Opid, and records the Opid so the next save counts
        // this as a deliberate removal.
        Workspace.Remove(Workspace.Nodes.Where(n => n.Opid == device.Opid).ToList());
        _removedAsStale.Add(device.Opid);
        StaleDevices.Remove(device);
        UpdateBoxVisibility();
    }

    [RelayCommand]
    private void RemoveAllStale()
    {
        // Opids are deduplicated, so the message counts devices and not canvas nodes.
        var opids = StaleDevices.Select(d => d.Opid).ToHashSet();
        Workspace.Remove(Workspace.Nodes.Where(n => opids.Contains(n.Opid)).ToList());
        _removedAsStale.UnionWith(opids);
        if (opids.Count > 0)
            Done = $"Took {opids.Count} outdated device(s) off the map. Save to remove them in SolarWinds.";
        StaleDevices.Clear();
        UpdateBoxVisibility();
    }

    [RelayCommand(CanExecute = nameof(CanChangeTag))]
    private async Task TagWithSuggestion()
    {
        // An unparsable suggestion does nothing. Otherwise the suggested networks become the tag
        // with an empty second list, and the re-check can then fill MissingDevices.
        if (SuggestedTag == null || !Subnets.TryParse(SuggestedTag, out var networks, out _))
            return;
        if (!await SaveTagAsync(new MapTag(networks, [])))
            return;
        await CheckFreshnessAsync();
    }

    [RelayCommand]
    private void CloseCheckBox()
    {
        // Hides the box until UpdateBoxVisibility or the next freshness check opens it again.
        ShowCheckBox = false;
    }

    private void UpdateBoxVisibility()
    {
        // Unlike CheckFreshnessAsync, a suggestion keeps the box open only while the map is still
        // untagged, so saving a tag stops it holding the box open.
        ShowCheckBox = MissingDevices.Count > 0 || StaleDevices.Count > 0 ||
            (Tag.IsEmpty && SuggestedTag != null);
    }

    /// <summary>
    /// Tag changes only after SolarWinds accepts the write. On failure, Error is set and logged and
    /// false is returned.
    /// </summary>
    private async Task<bool> SaveTagAsync(MapTag tag)
    {
        try
        {
            await MapTags.SaveAsync(_state.Session.Client, Map.ProjectId, tag);
            Tag = tag;
            return true;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or MapNotFoundException)
        {
            Error = "Couldn't save the map's tag in SolarWinds (" + ex.Message + ").";
            AppLog.Instance.Error(Source, Error);
            return false;
        }
    }

    [RelayCommand]
    private void AddDevice(CanvasNode? candidate)
    {
        // Also drops the device from MissingDevices when it was listed there. Clearing AddQuery
        // empties AddResults through OnAddQueryChanged.
        if (candidate is null)
            return;
        Workspace.Pick(candidate);
        var node = _inventory?.ById.GetValueOrDefault(candidate.NodeId);
        if (node is not null)
            MissingDevices.Remove(node);
        AddQuery = "";
    }

    /// <summary>
    /// The loader captures this inventory, and a filter that is already loaded reloads so it uses
    /// it. The reload task is not awaited.
    /// </summary>
    private void SetUpFilter(NetworkInventory inventory)
    {
        var filter = Workspace.Filter;
        filter.Loader = async (scope, configs) =>
            await NetworkFactsLoader.LoadAsync(_state.Session.Client, inventory, scope, configs);
        filter.TagAction = TagWithFilterAsync;
        // When this account may change maps, tagging is limited only by FreeUse.ExportsBlockedBy;
        // otherwise the rights note, or a fixed sentence, explains why it is blocked.
        filter.TagBlockedBy = CanChangeTag ? FreeUse.ExportsBlockedBy : RightsNote ?? "This account can't change maps.";
        if (filter.IsLoaded)
            filter.ReloadAsync();
    }

    /// <summary>
    /// Keeps the tag's networks and replaces only its filter, then re-checks so newly matching
    /// devices appear.
    /// </summary>
    private async Task TagWithFilterAsync(DeviceFilter filter)
    {
        if (!CanChangeTag)
            return;
        var tag = Tag with { Filter = filter };
        if (!await SaveTagAsync(tag))
            return;
        Done = "Tagged with " + filter.Text + ". New devices that match are offered in " +
               "\"Keep this map current\".";
        AppLog.Instance.Info(Source, $"\"{Map.DisplayName}\" tagged with the filter {filter.Text}.");
        await CheckFreshnessAsync();
    }

    /// <summary>
    /// Shared with other screens through its static form. Property values load only when a property
    /// is chosen, and a failed read gives an empty map and a warning.
    /// </summary>
    public static async Task SetUpSiteBoxesAsync(LayoutWorkspace workspace, ISwis swis)
    {
        workspace.SitePropertyNames = await InventoryLoader.CustomPropertiesAsync(swis);
        workspace.LoadPropertyValues = async name =>
        {
            try { return await InventoryLoader.CustomPropertyValuesAsync(swis, name); }
            catch (Exception ex) when (ex is SwisRequestException or ArgumentException)
            {
                AppLog.Instance.Warning(Source, $"Couldn't read {name} for site boxes ({ex.Message}).");
                return new Dictionary<int, string>();
            }
        };
        // The remembered property is restored only if it still exists, matched without regard to
        // case but shown with the server's spelling.
        var saved = LocalSettings.Load().SiteBoxProperty;
        if (saved is not null &&
            workspace.SitePropertyNames.Contains(saved, StringComparer.OrdinalIgnoreCase))
        {
            await workspace.ShowSiteBoxesAsync(
                workspace.SitePropertyNames.First(n => n.Equals(saved, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Also used for Reset and after a backup restore; it rebuilds everything from SolarWinds and
    /// discards unsaved edits.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        Error = null;
        try
        {
            _inventory = await _state.InventoryAsync();

            var project = await _state.Session.Maps.LoadAsync(Map);
            _loaded = project;
            // Inventory Opids must be unique here, because ToDictionary throws ArgumentException
            // on a duplicate key.
            var byOpid = _inventory.Nodes.ToDictionary(n => n.Opid);
            var devices = MapData.Devices(project.Data);

            // Map devices with no inventory node get ids -1, -2, -3 and so on. Three unmatched
            // devices get -1, -2 and -3, which are distinct and negative; the rest of the code
            // reads a negative id as "not a node".
            var unknownId = -1;
            var placements = devices
                .Select(d => byOpid.TryGetValue(d.Opid, out var node)
                    ? new Placement(node.NodeId, d.Opid, node.Caption, d.X, d.Y)
                    : new Placement(unknownId--, d.Opid, MapNames.Fallback(d), d.X, d.Y))
                .ToList();
            // When an Opid appears twice on the map, DistinctBy keeps the first position as the
            // baseline.
            _saved = placements.DistinctBy(p => p.Opid).ToDictionary(p => p.Opid, p => (p.X, p.Y));

            // The devices on the map are tiered among themselves; devices
            // added later are tiered by where they sit in the whole network.
            var scope = new NetworkInventory(
                _inventory.Nodes.Where(n => _saved.ContainsKey(n.Opid)), _inventory.Links);
            // The map's own devices are tiered within the map, while TierFor uses tiers for the
            // whole network.
            var tiers = await _state.ClassifyAsync(scope);
            var allTiers = await _state.ClassifyAsync(_inventory);
            // A device that the whole-network tiering doesn't cover is treated as Edge with an
            // empty reason.
            Workspace.TierFor = n =>
                allTiers.TryGetValue(n.NodeId, out var tier)
                    ? tier
                    : new TierAssignment(n.NodeId, Core.Tiers.Tier.Edge, "");
            _tiers = tiers;

            // Everything that isn't a default node element is kept as a decoration. Children that
            // MapNames.Decoration can't turn into one are dropped by OfType.
            Workspace.Decorations.Clear();
            Workspace.Decorations.AddRange(
                MapData.Children(project.Data)
                    .Where(c => (string?)c["type"] != "NodeType.default")
                    .Select(c => MapNames.Decoration(c))
                    .OfType<MapDecoration>());
            OtherElements = Workspace.Decorations.Count;

            IReadOnlyList<ExistingDependency> dependencies;
            try
            {
                // Without dependencies the editor still opens, with an empty list and a warning.
                dependencies = await DependencyPlanner.ExistingAsync(_state.Session.Client);
            }
            catch (SwisRequestException ex)
            {
                dependencies = [];
                AppLog.Instance.Warning(Source, "Couldn't read dependencies: " + ex.Message);
            }

            // The order matters: the details context and workspace need the placements first, then
            // the filter and site boxes, then counts (zero straight after a load), status, the
            // live loop, and the freshness check that needs _loaded and the workspace nodes.
            Details.SetContext(_inventory, dependencies, placements.Select(p => p.Opid), scope, tiers);
            Workspace.Load(_inventory, placements, tiers);
            SetUpFilter(_inventory);
            await SetUpSiteBoxesAsync(Workspace, _state.Session.Client);
            UpdateChangeCounts();
            AppLog.Instance.Info(Source,
                $"Opened \"{Map.DisplayName}\": {placements.Count} devices as saved in SolarWinds.");
            await RefreshStatusAsync();
            StartLiveStatus();
            await CheckFreshnessAsync();
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or
            MapNotFoundException or InvalidDataException)
        {
            // Known failures show in Error and the log. The finally clears IsBusy in every case.
            Error = ex.Message;
            AppLog.Instance.Error(Source, ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-reads events for everything, and (when <paramref name="polled"/>)
    /// current polled state, filling or advancing the per-device tallies the
    /// overlays draw from and the down links simulation counts from.
    /// </summary>
    private async Task RefreshLiveAsync(
        IReadOnlyCollection<int> ids, bool polled, CancellationToken ct)
    {
        var swis = _state.Session.Client;
        try
        {
            // A null source means the server offers no events. Events are skipped, but the polled
            // part below still runs.
            var source = await LiveReader.EventSourceAsync(swis, ct);
            Workspace.EventsAvailable = source != null;
            var now = DateTime.UtcNow;
            if (source != null)
            {
                _events = await LiveReader.EventsAsync(swis, ids, EventWindow, ct: ct);
                // Port neighbours are fetched only for nodes whose loop, link-down or
                // neighbour-down events are still within LiveState.Hold. Each node is fetched once
                // and then cached.
                foreach (var node in _events
                    .Where(e => e.Kind is EventKind.Loop or EventKind.LinkDown or
                        EventKind.NeighborDown
                    && now - e.TimeUtc <= LiveState.Hold)
                    .Select(e => e.NodeId)
                    .Distinct())
                {
                    if (!_ports.ContainsKey(node))
                        _ports[node] = await LiveReader.PortNeighborsAsync(swis, node, ct);
                }
                Workspace.ApplyEvents(_events, _ports, now);
                Workspace.EventsNote = $"Syslog and traps from the last " +
                    $"{EventWindow.TotalMinutes:0} min ({source}), read every " +
                    $"{EventInterval.TotalSeconds:0} s · as of {DateTime.Now:h:mm:ss tt}";
            }
            // Polled adjacencies and down VRFs are reread only on full ticks, and only after the
            // filter has loaded with an inventory present.
            if (polled && Workspace.Filter.IsLoaded && _inventory is not null)
            {
                _polledAdjacencies = await NetworkFactsLoader.AdjacenciesAsync(
                    swis, _inventory, ids, ct: ct);
                _polledVrfs = await LiveReader.VrfsDownAsync(swis, ids, ct);
            }
            // Runs even when no event source exists, so polled state still reaches the overlays.
            await ApplyLiveStateAsync(now, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes up to the timer loop or RefreshStatusAsync, which end quietly. It
            // must not be turned into a retry message.
            throw;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            Workspace.EventsNote = "Couldn't read events (" + ex.Message + "); will try again.";
        }
    }

    /// <summary>
    /// What the listeners and the last poll together say, kept applied
    /// between polls. The panels update at once, no need to refresh.
    /// </summary>
    private async Task ApplyLiveStateAsync(DateTime nowUtc, CancellationToken ct)
    {
        // Down links come from events and port maps alone, so they update even before the filter
        // loads.
        Workspace.SetDownLinks(
            LiveState.DownLinks(_events, _ports, nowUtc));

        if (!Workspace.Filter.IsLoaded || _polledAdjacencies is null || _inventory is null)
            return;
        // The lookup is built only when some event names a peer that needs resolving.
        if (_nodeOfIp == null && _events.Any(e => e.Peer is not null))
        {
            // TryAdd keeps the first node for an IP, and inventory nodes are added before extra
            // devices, so an inventory node wins a shared address.
            var byIp = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in _inventory.Nodes)
            {
                var ip = node.Ip;
                if (ip != null) byIp.TryAdd(ip.ToString(), node.NodeId);
            }
            // Peers of traps can be extra devices too.
            foreach (var (id, ip) in await ExtraDevices.AllAddressesAsync(_state.Session.Client, AppLog.Instance, ct))
                byIp.TryAdd(ip, id);
            _nodeOfIp = byIp;
        }
        // A peer IP that resolves to no node becomes null for LiveState.
        Workspace.Filter.UpdateLive(
            LiveState.Adjacencies(_polledAdjacencies, _events, ip =>
                _nodeOfIp?.TryGetValue(ip, out var id) == true ? id : null, nowUtc),
            LiveState.VrfsDown(_polledVrfs, _events, nowUtc));
    }

    private void StartLiveStatus()
    {
        // Cancels any previous loop, so calling LoadAsync again (Reset or a restore) never leaves
        // two loops running.
        _live?.Cancel();
        // The loop keeps its own token, so replacing _live later stops only the old loop.
        var cts = _live = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(EventInterval);
            try
            {
                // Events are read every tick; status, with polled state,
                // every few ticks.
                var every = Math.Max(1, (int)Math.Round(StatusInterval / EventInterval));
                var tick = 0;
                while (await timer.WaitForNextTickAsync(cts.Token))
                {
                    tick++;
                    // With every at 3 (30 s over 10 s), ticks 3, 6, 9 and so on do a full status
                    // refresh, and the other ticks read events only.
                    var full = tick % every == 0;
                    // The refresh runs on the UI thread because it changes bound collections and
                    // properties. Unwrap waits for the whole async refresh, so ticks never
                    // overlap; PeriodicTimer merges any ticks missed in the meantime.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                        () => full
                            ? RefreshStatusAsync(cts.Token)
                            : RefreshLiveAsync(
                                Workspace.Nodes.Select(n => n.NodeId).Where(id => id > 0).ToList(),
                                polled: false, cts.Token)).Task.Unwrap();
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// Cancelling ends the loop at its next wait or refresh. A later StartLiveStatus cancels it
    /// again without harm.
    /// </summary>
    public void StopLiveStatus()
    {
        _live?.Cancel();
    }

    /// <summary>Changes unsaved, as a sentence for the buttons.</summary>
    public string ChangeSummary
    {
        get
        {
            var parts = new List<string>();
            if (MovedCount > 0) parts.Add($"{MovedCount} moved");
            if (AddedCount > 0) parts.Add($"{AddedCount} added");
            if (RemovedCount > 0) parts.Add($"{RemovedCount} removed");
            // With 2 moved, 0 added and 1 removed this reads "2 moved, 1 removed, not saved yet".
            return parts.Count == 0 ? "no unsaved changes" : string.Join(", ", parts) + ", not saved yet";
        }
    }

    /// <summary>
    /// Checks the map's current state against SolarWinds, so something can
    /// warn before a restored older layout is put back.
    /// </summary>
    public async Task<MapDiff?> CheckForOutsideChangesAsync()
    {
        // Nothing to compare before a load.
        if (_loaded is null)
            return null;
        IsBusy = true;
        try
        {
            // Returns null both when nothing changed and when the read failed. Only Error tells
            // the two apart.
            var now = await _state.Session.Maps.LoadAsync(Map);
            var diff = MapDiff.Between(_loaded, now);
            if (diff.Any)
                AppLog.Instance.Warning(Source,
                    $"\"{Map.DisplayName}\" changed in SolarWinds since it was opened: {diff.Describe()}.");
            return diff.Any ? diff : null;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or
            MapNotFoundException or InvalidDataException)
        {
            Error = ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>One line of the check, for the button that opens it.</summary>
    public sealed record CheckItem(StatusKind Kind, string Title, string Detail);

    /// <summary>
    /// What the map would show if exported or reported on, checked now.
    /// </summary>
    public IReadOnlyList<CheckItem> CheckMap()
    {
        // Sorts names without regard to case and caps them at five. Seven names give the first
        // five and " and 2 more".
        static string NameList(IEnumerable<string> names)
        {
            var sorted = names.Order(StringComparer.OrdinalIgnoreCase).ToList();
            return sorted.Count > 5
                ? string.Join(", ", sorted.Take(5)) + $" and {sorted.Count - 5} more"
                : string.Join(", ", sorted);
        }

        var items = new List<CheckItem>();
        var nodes = Workspace.Nodes.ToList();

        if (Workspace.CollisionCount > 0)
            items.Add(new CheckItem(StatusKind.Warning,
                $"{Workspace.CollisionCount} name overlap(s)",
                "Arrange > Fix overlaps (or Tidy up) spaces them out."));
        else
            items.Add(new CheckItem(StatusKind.Good, "No overlapping names",
                "Every device name on the map can be read."));

        // onLinks may be null, and the property pattern treats null as no problem.
        var onLinks = Workspace.DevicesOnLinks();
        if (onLinks is { Count: > 0 })
            items.Add(new CheckItem(StatusKind.Bad,
                $"{onLinks.Count} device(s) sit on a link they aren't part of",
                NameList(onLinks.Select(h => h.Node.Label)) +
                ". They look connected when they aren't. Arrange > Fix overlaps moves them clear."));

        // Negative ids mark map elements that matched no inventory node in LoadAsync.
        var notNodes = nodes.Where(n => n.NodeId < 0).ToList();
        if (notNodes.Count > 0)
            items.Add(new CheckItem(StatusKind.Warning,
                $"{notNodes.Count} element(s) aren't SolarWinds nodes",
                NameList(notNodes.Select(n => n.Label)) +
                ". They may be deleted or unmanaged devices; select them and press Delete to tidy the map."));

        // Node ids at either end of any link drawn on this map.
        var linked = Workspace.Links.SelectMany(l => new[] { l.A, l.B }).ToHashSet();
        // Resolves dependency child URIs to node ids. With no inventory, every dependency resolves
        // to 0 and is filtered out.
        var byUri = _inventory?.Nodes.Where(n => n.Uri != null)
            .ToDictionary(n => n.Uri!, n => n.NodeId, StringComparer.OrdinalIgnoreCase)
            ?? [];
        var withParents = Details.Dependencies.Select(d =>
                byUri.GetValueOrDefault(d.ChildUri ?? "")).Where(id => id > 0)
            .ToHashSet();
        var noLinks = nodes.Where(n => n.NodeId > 0 && !linked.Contains(n.NodeId)).ToList();
        if (noLinks.Count > 0)
            items.Add(new CheckItem(StatusKind.Warning,
                $"{noLinks.Count} device(s) with no links on this map",
                NameList(noLinks.Select(n =>
                    _inventory?.ById.GetValueOrDefault(n.NodeId)?.ShortName ?? n.Label)) +
                ". SolarWinds hasn't found a connection to anything else here " +
                "(check topology or CDP/LLDP polling)."));

        // Only linked devices in a tier after Distribution need a parent. Unlinked ones were
        // already reported above. The good line shows only when SolarWinds has some dependencies.
        var unparented = nodes.Where(n =>
            n.NodeId > 0 && linked.Contains(n.NodeId) && !withParents.Contains(n.NodeId) &&
            n.Tier > Core.Tiers.Tier.Distribution).ToList();
        if (unparented.Count > 0)
            items.Add(new CheckItem(StatusKind.Warning,
                $"{unparented.Count} device(s) with no dependencies",
                NameList(unparented.Select(n =>
                    _inventory?.ById.GetValueOrDefault(n.NodeId)?.ShortName ?? n.Label)) +
                ". If the device above them fails they alert as Down instead of Unreachable. " +
                "Click one and choose Automatic, or write the map from Build with dependencies on."));
        else if (Details.Dependencies.Count > 0)
            items.Add(new CheckItem(StatusKind.Good, "Dependencies cover the map",
                "Every linked device below the core has a parent in SolarWinds."));

        // Counts over this method's snapshot of nodes and hides the class-level Count.
        int Count(DeviceHealth h) => nodes.Count(n => n.Health == h);
        var down = Count(DeviceHealth.Down);
        var unknown = Count(DeviceHealth.Unknown);
        var alerted = Count(DeviceHealth.Alert);
        if (down > 0)
            items.Add(new CheckItem(StatusKind.Bad, $"{down} device(s) down",
                NameList(nodes.Where(n => n.Health == DeviceHealth.Down)
                    .Select(n => n.Label)) + "."));
        if (unknown > 0)
            items.Add(new CheckItem(StatusKind.Warning, $"{unknown} unreachable or unknown",
                NameList(nodes.Where(n => n.Health == DeviceHealth.Unknown)
                    .Select(n => n.Label)) +
                ". Usually hidden behind a device that's down; their alerts are held."));
        if (alerted > 0)
            items.Add(new CheckItem(StatusKind.Warning, $"{alerted} device(s) with warnings or alerts",
                NameList(nodes.Where(n => n.Health == DeviceHealth.Alert)
                    .Select(n => n.Label)) + "."));
        // Claims all is up only once status has actually been read, since ShowsHealth is set by
        // the first refresh.
        if (down + unknown + alerted == 0 && Workspace.ShowsHealth)
            items.Add(new CheckItem(StatusKind.Good, "Everything is up",
                "No devices on this map are down, alerted or unreachable."));

        return items;
    }

    [RelayCommand]
    private async Task Reset()
    {
        // Clears the last message, then reloads, which rebuilds _saved from SolarWinds and so
        // discards every unsaved edit.
        Done = null;
        await LoadAsync();
    }

    /// <summary>What differs from SolarWinds, as placements of the new layout.</summary>
    private List<Placement> Moved()
    {
        // A device counts as moved only if it is in the baseline at a different spot. Saved at
        // (100, 40) and now at (120, 40), it is moved.
        var now = Workspace.ToPlacements();
        return now.Where(p => _saved.TryGetValue(p.Opid, out var was) &&
                              (was.X != p.X || was.Y != p.Y)).ToList();
    }

    private List<Placement> Added()
    {
        // Any Opid missing from the baseline counts as added, including one removed and then put
        // back after a save.
        var now = Workspace.ToPlacements();
        return now.Where(p => !_saved.ContainsKey(p.Opid)).ToList();
    }

    private List<string> Removed()
    {
        // Baseline Opids with no node left on the canvas.
        var onMap = Workspace.Nodes.Select(n => n.Opid).ToHashSet();
        return _saved.Keys.Where(opid => !onMap.Contains(opid)).ToList();
    }

    /// <summary>Writes the difference and says what was saved. True if it was.</summary>
    public async Task<bool> SaveAsync()
    {
        // With nothing to write it returns false at once without touching IsBusy or the messages.
        var moved = Moved();
        var added = Added();
        var removedOpids = Removed().ToHashSet();
        if (moved.Count + added.Count + removedOpids.Count == 0)
            return false;

        IsBusy = true;
        Error = null;
        Done = null;
        try
        {
            // Moved and added placements go in one list, and removed Opids separately. The writer
            // returns the backup it made and the plan it carried out.
            var (backup, plan) = await MapWriter.WriteAsync(
                _state.Session.Maps, Map, [.. moved, .. added],
                false, true, null, null, default, default, removedOpids);
            BackupPath = backup;
            // The counts come from the writer's plan. Removals are reported as 0 unless the plan
            // removed others.
            Done = $"Saved to \"{Map.DisplayName}\": {plan.Moves.Count} moved, " +
                   $"{plan.Adds.Count} added, {(plan.RemoveOthers ? plan.NotInLayout.Count : 0)} removed.";

            // The saved baseline becomes what we just wrote, and the undo
            // history no longer applies: it follows the file.
            foreach (var p in moved.Concat(added))
                _saved[p.Opid] = (p.X, p.Y);
            // After this the counts drop to zero, and a save straight after has nothing to do.
            foreach (var opid in removedOpids)
                _saved.Remove(opid);
            Workspace.ClearHistory();
            UpdateChangeCounts();

            // New devices get SolarWinds dependencies too, set up the way the
            // builder would: against the device above them where there is one,
            // otherwise underneath a core device that's there to be that.
            if (added.Count > 0 && _inventory != null && _tiers != null)
            {
                // Dependencies are planned among the devices now on the map, tiered together as
                // one scope.
                var onMap = Workspace.Nodes.Select(n => n.NodeId).ToHashSet();
                var scope = new NetworkInventory(
                    _inventory.Nodes.Where(n => onMap.Contains(n.NodeId)), _inventory.Links);
                var allTiers = await _state.ClassifyAsync(scope);
                var existing = await DependencyPlanner.ExistingAsync(_state.Session.Client);

                var wired = 0;
                // A device is skipped if it has no URI or is already the child of a dependency.
                // Otherwise automatic dependencies are made, and their count is summed for the
                // message.
                foreach (var placement in added)
                {
                    var device = _inventory.ById.GetValueOrDefault(placement.NodeId);
                    if (device?.Uri is null || existing.Any(e =>
                        string.Equals(e.ChildUri, device.Uri, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    var (_, made) = await DeviceDependencies.MakeAutomaticAsync(
                        _state.Session.Client, device, scope, allTiers);
                    wired += made;
                }
                if (wired > 0)
                    Done += $" {wired} dependency(ies) set up for the new devices.";
            }

            Done += " Refresh the map in SolarWinds to see it.";

            // Records choices in the tag only after the map write has succeeded.
            await RememberChoicesAsync(added, removedOpids);

            // The map in SolarWinds changed, so a warning about an outside
            // edit no longer applies.
            _loaded = await _state.Session.Maps.LoadAsync(Map);
            return true;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or
            MapNotFoundException or InvalidDataException or MapWriteRefusedException or IOException)
        {
            // On any listed failure the baseline and history stay as they were, so the changes
            // remain pending.
            Error = ex.Message;
            AppLog.Instance.Error(Source, ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Example: with removed {a, b, c}, b still listed as missing, c removed as outdated and c
    /// re-added, only b is recorded as removed.
    /// </summary>
    private async Task RememberChoicesAsync(
        IReadOnlyCollection<Placement> added, IReadOnlyCollection<string> removedOpids)
    {
        // A remove is a choice only where it parts from what was offered, or
        // from what was already offered and let go. Off a map entirely, away
        // from the tag, and moved to another map are not the same thing.
        var addedOpids = added.Select(a => a.Opid).ToHashSet();
        var shown = MissingDevices.Select(d => d.Opid).ToHashSet();
        var removed = removedOpids
            .Where(o => shown.Contains(o) || _removedAsStale.Contains(o))
            .Where(o => !addedOpids.Contains(o))
            .ToList();
        // Nothing to record, so the tag isn't written.
        if (added.Count == 0 && removed.Count == 0)
            return;
        try
        {
            // Removed Opids and added node ids both go into the tag. Tag is updated only if the
            // write succeeds, and a request failure is logged while the map save still counts.
            var tag = Tag.IgnoreMany(removed, added.Select(a => a.NodeId));
            await MapTags.SaveAsync(_state.Session.Client, Map.ProjectId, tag);
            Tag = tag;
        }
        catch (SwisRequestException ex)
        {
            AppLog.Instance.Warning(Source, "The map was saved, but its tag wasn't updated: " + ex.Message);
        }
    }

    /// <summary>
    /// Used for the status summary, counting the workspace's current health colours.
    /// </summary>
    private int Count(DeviceHealth health) => Workspace.Nodes.Count(n => n.Health == health);

    /// <summary>
    /// A restore rewrites the map in SolarWinds, so the editor reloads to show it and reset its
    /// baseline.
    /// </summary>
    public BackupsViewModel CreateBackups()
    {
        var backups = new BackupsViewModel(_state.Session, Map, _state.Rights.MapsNote);
        backups.Restored += () => LoadAsync();
        return backups;
    }
}
