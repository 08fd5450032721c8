using System.Collections.ObjectModel;
using Ixvitor.App.Services;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixvitor.App.ViewModels;

/// <summary>The Maps page — list, freshness with drill-down, diff-aware update, backups.</summary>
public sealed partial class MapsViewModel(
    AppState state,
    Action<MapSummary> openMap,
    Action<MapSummary> openBackups,
    Action<Page> navigate) : ObservableObject
{
    private readonly AppState _state = state;
    private readonly Action<MapSummary> _openMap = openMap;
    private readonly Action<MapSummary> _openBackups = openBackups;
    private readonly Action<Page> _navigate = navigate;
    private const string Source = "Maps";

    public List<MapRow> AllMaps { get; private set; } = [];
    public ObservableCollection<MapRow> FilteredMaps { get; } = [];
    public ObservableCollection<MapDeviceRow> Devices { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoadingDetails;
    [ObservableProperty] private string _search = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedMap))]
    private MapRow _selectedRow;

    [ObservableProperty] private MapProject _details;
    [ObservableProperty] private string _error;
    [ObservableProperty] private string _notice;
    [ObservableProperty] private int _labelCount;

    /// <summary>-1 while unknown (still scanning); shown as "—" on the card.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(OutdatedText))]
    private int _outdatedMaps = -1;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(UnmappedText))]
    private int _unmappedCount = -1;
    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanUpdate))]
    private bool _isUpdating;
    [ObservableProperty] private string _updateProgress;

    /// <summary>How long a completed scan counts as fresh. Revisiting the page inside
    /// this window reuses the last results instead of re-reading every map.</summary>
    private static readonly TimeSpan ScanReuse = TimeSpan.FromMinutes(2);

    public string OutdatedText => OutdatedMaps < 0 ? "—" : OutdatedMaps.ToString("N0");
    public string UnmappedText => UnmappedCount < 0 ? "—" : UnmappedCount.ToString("N0");

    public MapSummary SelectedMap => SelectedRow?.Map;

    /// <summary>
    /// These are computed from the rights, so RightsLoaded raises them once the rights arrive.
    /// </summary>
    public bool CanEdit => !_state.Rights.MapsBlocked;
    public bool CanUpdate => CanEdit && !IsUpdating;
    public string RightsNote => _state.Rights.MapsNote;

    public void RightsLoaded()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanUpdate));
        OnPropertyChanged(nameof(RightsNote));
    }

    /// <summary>Sequence number of the running scan; a new one abandons the old.</summary>
    private int _scan;
    private Task _lastScan = Task.CompletedTask;
    private DateTime _lastScanAt = DateTime.MinValue;
    private const int Parallel = 6;

    [RelayCommand]
    public Task RefreshAsync() => LoadListAsync(rescan: true);

    /// <summary>
    /// _lastScanAt starts at DateTime.MinValue, so the first show always scans. After that a scan
    /// runs only once the last completed one is over two minutes old.
    /// </summary>
    public Task ShowAsync() => LoadListAsync(rescan: DateTime.Now - _lastScanAt > ScanReuse);

    private async Task LoadListAsync(bool rescan)
    {
        IsLoading = true;
        Error = null;
        try
        {
            string keep = SelectedMap?.ProjectId;
            var previous = AllMaps.ToDictionary(r => r.Map.ProjectId, StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<MapSummary> maps = await _state.Session.Maps.ListMapsAsync();
            // Rows are always rebuilt. Earlier results are carried over only on the non-rescan
            // path below.
            AllMaps = [.. maps.Select(m => new MapRow(m))];

            // A plain reopen keeps each row's last result; a map without one
            // forces a rescan.
            if (!rescan)
            {
                foreach (MapRow row in AllMaps)
                {
                    // A map new since the last list, or one whose last check gave no result, makes
                    // the whole list rescan.
                    if (previous.TryGetValue(row.Map.ProjectId, out MapRow kept) && kept.Freshness is not null)
                    {
                        row.Tag = kept.Tag;
                        row.Stamp = kept.Stamp;
                        row.DeviceOpids = kept.DeviceOpids;
                        // Called last because it also raises UpdateText from the tag and stamp
                        // already copied.
                        row.SetFreshness(kept.Freshness);
                    }
                    else
                    {
                        rescan = true;
                    }
                }
            }

            ApplyFilter();
            // Selects the same map again if it is still listed and matches the search. Otherwise
            // the selection clears, which also clears the details.
            SelectedRow = FilteredMaps.FirstOrDefault(m => m.Map.ProjectId == keep);
            AppLog.Instance.Info(Source, $"Found {AllMaps.Count} map(s).");

            if (rescan)
            {
                // Not awaited, so the list shows at once. It is kept so OutdatedAsync and
                // UnmappedAsync can wait for the counts.
                _lastScan = CheckAllAsync();
            }
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reads every map's tag and cached device list, checks freshness for all of
    /// them together — per tag group, one paged SWIS read of the device inventory
    /// covering every device any map of the group reaches — and reports how many
    /// maps need attention plus how many devices sit on no map.
    /// </summary>
    private async Task CheckAllAsync()
    {
        // Claims the newest scan number. Any older scan still running sees the mismatch and stops
        // before writing results.
        int scan = ++_scan;
        // A snapshot, so a reload replacing AllMaps mid-scan doesn't change what this scan walks.
        var rows = AllMaps.ToList();
        IsChecking = true;
        try
        {
            using Perf.Scope perf = Perf.Measure("Map check");
            DateTime started = DateTime.Now;

            // Tags come from the map descriptions.
            IReadOnlyDictionary<string, string> descriptions = await MapTags.ReadAllDescriptionsAsync(_state.Session.Client);

            // Current inventory and tiers — shared with the update, so a map updated
            // a minute ago costs no second read, and the unmapped count reads the same.
            NetworkInventory inventory = await _state.InventoryAsync();

            foreach (MapRow row in rows)
            {
                string description = descriptions.GetValueOrDefault(row.Map.ProjectId);
                row.Tag = MapTags.Parse(description);
                row.Stamp = MapTags.ParseStamp(description);
            }

            // Each map's current device list; read in parallel, capped. The files are
            // small — only the reads are the cost — so six are enough to keep SWIS
            // busy without flooding it.
            using var gate = new SemaphoreSlim(Parallel);
            (string projectId, IReadOnlyList<MapDevice> devices, MapTag tag)?[] loaded =
                await Task.WhenAll(rows.Select(async row =>
                {
                    await gate.WaitAsync();
                    try
                    {
                        // Checked after the gate is taken, so reads still queued for an abandoned
                        // scan never reach SWIS.
                        if (scan != _scan)
                        {
                            return null;
                        }
                        IReadOnlyList<MapDevice> devices = MapData.Devices((await _state.Session.Maps.LoadAsync(row.Map)).Data);
                        // Set here, before freshness is known, because the unmapped count needs it
                        // even when the freshness check later fails.
                        row.DeviceOpids = devices.Select(d => d.Opid).ToHashSet();
                        return ((string, IReadOnlyList<MapDevice>, MapTag)?)(row.Map.ProjectId, devices, row.Tag);
                    }
                    catch (Exception ex) when (ex is MapNotFoundException or InvalidDataException or SwisRequestException)
                    {
                        // A skipped map is neither current nor stale: its card says so.
                        row.SetFreshness(null);
                        // Failed maps become null entries and are dropped by the OfType filter
                        // below.
                        return null;
                    }
                    finally
                    {
                        gate.Release();
                    }
                }));

            // A newer scan has started. Leave the counters and IsChecking to it.
            if (scan != _scan)
            {
                return;
            }

            // The whole check in one pass: inventory read once per tag group, the
            // children resolved across all maps together.
            List<(string, IReadOnlyList<MapDevice>, MapTag)> work =
                loaded.OfType<(string, IReadOnlyList<MapDevice>, MapTag)>().ToList();
            IReadOnlyDictionary<string, Freshness> results =
                await MapFreshness.CheckAllAsync(_state.Session.Client, work, inventory);

            if (scan != _scan)
            {
                return;
            }

            foreach (MapRow row in rows)
            {
                // Maps with no result keep whatever they already show, e.g. "Couldn't check" for a
                // skipped one.
                if (results.TryGetValue(row.Map.ProjectId, out Freshness freshness))
                {
                    row.SetFreshness(freshness);
                }
            }

            // Rows without a result aren't counted, so the figure covers checked maps only.
            OutdatedMaps = rows.Count(r => r.Freshness is { UpToDate: false });

            // A map whose device list couldn't be read adds only the opids it already carried,
            // which is none for a freshly built row. So its devices count as unmapped.
            HashSet<string> mapped = rows.SelectMany(r => r.DeviceOpids).ToHashSet();
            UnmappedCount = inventory.Nodes.Count(n => !mapped.Contains(n.Opid));

            // Only a completed scan is recorded, so after a failure the next visit to the page
            // scans again.
            _lastScanAt = DateTime.Now;
            AppLog.Instance.Info(Source, $"Checked {rows.Count} map(s) in {(DateTime.Now - started).TotalSeconds:0.0} s: {OutdatedMaps} outdated, {UnmappedCount} device(s) on no map.");
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            // Rows keep whatever the check could still determine; the error area
            // holds just the overall note, not a pile of per-map complaints.
            foreach (MapRow row in rows.Where(r => r.Freshness is null))
            {
                row.SetFreshness(null);
            }
            AppLog.Instance.Warning(Source, "Couldn't check the maps for outdated devices (" + ex.Message + ").");
        }
        finally
        {
            // Only the newest scan clears the flag, so an abandoned one can't hide the spinner of
            // the one still running.
            if (scan == _scan)
            {
                IsChecking = false;
            }
        }
    }

    partial void OnSearchChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        FilteredMaps.Clear();
        // An empty search shows every map. Otherwise it matches names case-insensitively anywhere
        // in the name.
        foreach (MapRow row in AllMaps.Where(m => Search.Length == 0 ||
            m.DisplayName.Contains(Search, StringComparison.OrdinalIgnoreCase)))
        {
            FilteredMaps.Add(row);
        }
    }

    /// <summary>
    /// Fire and forget. LoadDetailsAsync handles the SWIS, missing-map and bad-data errors itself.
    /// </summary>
    partial void OnSelectedRowChanged(MapRow value) => _ = LoadDetailsAsync(value?.Map);

    private int _detailsLoad;

    private async Task LoadDetailsAsync(MapSummary map)
    {
        // Each selection takes a new number. A load that finishes after a newer one began drops
        // its result.
        int load = ++_detailsLoad;
        Devices.Clear();
        Details = null;
        Notice = null;
        if (map is null)
        {
            return;
        }
        IsLoadingDetails = true;
        try
        {
            MapProject project = await _state.Session.Maps.LoadAsync(map);
            if (SelectedMap != map || load != _detailsLoad)
            {
                return; // superseded by a newer selection
            }
            Details = project;

            // Resolve device opids to names; unknown opids simply have no name.
            NetworkInventory inventory = await _state.InventoryAsync();
            Dictionary<string, NetworkNode> byOpid = inventory.Nodes.ToDictionary(n => n.Opid);
            if (SelectedMap != map || load != _detailsLoad)
            {
                return;
            }

            // Cleared again right before filling, so the list holds only this load's devices.
            Devices.Clear();
            foreach (MapDevice device in MapData.Devices(project.Data).OrderBy(d => d.Y).ThenBy(d => d.X))
            {
                Devices.Add(new MapDeviceRow(
                    MapNames.For(device, byOpid),
                    device.Opid,
                    device.X,
                    device.Y));
            }
            // Labels are the children whose type is exactly "LabelType.default".
            LabelCount = MapData.Children(project.Data)
                .Count(c => (string)c["type"] == "LabelType.default");
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException
                                      or MapNotFoundException or InvalidDataException)
        {
            Error = ex.Message;
            AppLog.Instance.Error(Source, ex.Message);
        }
        finally
        {
            IsLoadingDetails = false;
        }
    }

    /// <summary>Suggests the subnets a map's devices live in, for a map that has no tag yet.</summary>
    public async Task<string> SuggestedSubnetsAsync()
    {
        if (Details is null)
        {
            return "";
        }
        NetworkInventory inventory = await _state.InventoryAsync();
        Dictionary<string, NetworkNode> byOpid = inventory.Nodes.ToDictionary(n => n.Opid);
        IEnumerable<System.Net.IPAddress> ips = MapData.Devices(Details.Data)
            .Select(d => byOpid.GetValueOrDefault(d.Opid)?.Ip);
        return string.Join(", ", MapTags.Suggest(ips).Select(s => s.Network));
    }

    /// <summary>The names of the custom properties SolarWinds offers, for the tag editor.</summary>
    public Task<IReadOnlyList<string>> CustomPropertyNamesAsync()
        => InventoryLoader.CustomPropertiesAsync(_state.Session.Client);

    /// <summary>Writes the tag of the selected map. Returns false and sets Error on a bad entry.</summary>
    public async Task<bool> SaveTagAsync(string subnetsText, string propertiesText = "")
    {
        MapRow row = SelectedRow;
        if (row is null)
        {
            return false;
        }
        if (!Subnets.TryParse(subnetsText, out List<System.Net.IPNetwork> networks, out string subnetProblem))
        {
            Error = subnetProblem;
            return false;
        }
        // Custom property names are read from SolarWinds only when properties were entered. Empty
        // text is checked against an empty list.
        IReadOnlyList<string> known = propertiesText.Trim().Length == 0
            ? Array.Empty<string>()
            : await CustomPropertyNamesAsync();
        if (!MapTags.TryParseProperties(propertiesText, known, out List<PropertyMatch> properties, out string problem))
        {
            Error = problem;
            return false;
        }
        Error = null;
        try
        {
            MapTag tag = row.Tag with { Subnets = networks.DistinctBy(n => n.ToString()).ToList(), Properties = properties };
            // A tag with nothing left is stored as MapTag.Empty, which the notice reports as a
            // removal.
            if (tag.IsEmpty)
            {
                tag = MapTag.Empty;
            }
            await MapTags.SaveAsync(_state.Session.Client, row.Map.ProjectId, tag);
            // The row takes the new tag only after the save succeeded.
            row.Tag = tag;
            Notice = tag.IsEmpty
                ? "Tag removed."
                : $"Tagged with {tag.Text}. Everyone using Ixvitor on this SolarWinds sees it.";
            // The tag decides what a map should hold, so its freshness is checked again.
            _lastScan = CheckAllAsync();
            return true;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or MapNotFoundException)
        {
            Error = $"Couldn't save the tag in SolarWinds ({ex.Message}).";
            AppLog.Instance.Error(Source, Error);
            return false;
        }
    }

    [RelayCommand]
    private void OpenMap()
    {
        MapSummary map = SelectedMap;
        if (map is not null)
        {
            _openMap(map);
        }
    }

    [RelayCommand]
    private void OpenBackups()
    {
        MapSummary map = SelectedMap;
        if (map is not null)
        {
            _openBackups(map);
        }
    }

    /// <summary>All maps with an outdated result, for the confirm dialog to list.
    /// Waits for the running check so the list can't be mid-scan and empty.</summary>
    public async Task<IReadOnlyList<MapRow>> OutdatedAsync()
    {
        await _lastScan;
        return AllMaps.Where(r => r.Freshness is { UpToDate: false }).ToList();
    }

    /// <summary>Updates the chosen maps in place and says what it did.</summary>
    public async Task UpdateAllAsync(IReadOnlyList<MapRow> chosen)
    {
        // Ignores an empty choice and any call while an update is already running.
        if (chosen.Count == 0 || IsUpdating)
        {
            return;
        }
        IsUpdating = true;
        Error = null;
        Notice = null;
        var done = new List<string>();
        var failed = new List<string>();
        MapSummary firstWritten = null;

        try
        {
            // The inventory and tiers once for all maps.
            NetworkInventory inventory = await _state.InventoryAsync(reload: true);
            IReadOnlyDictionary<int, TierAssignment> tiers = await _state.ClassifyAsync(inventory);

            foreach ((MapRow row, int index) in chosen.Select((r, i) => (r, i)))
            {
                // A row without a result has nothing to apply and is skipped without appearing in
                // either list.
                if (row.Freshness is not { } freshness)
                {
                    continue;
                }
                UpdateProgress = $"Updating {index + 1} of {chosen.Count}: {row.DisplayName}…";
                // A map the gate refuses is reported as skipped and left unwritten.
                if (!await CompatibilityGate.BeforeWriteAsync(_state.Session, row.Map))
                {
                    failed.Add($"{row.DisplayName} (skipped)");
                    continue;
                }
                try
                {
                    MapUpdateResult result = await MapUpdater.ApplyAsync(
                        _state.Session.Client, _state.Session.Maps, row.Map,
                        inventory, tiers, freshness.Missing,
                        freshness.Stale.Select(s => s.Opid).ToHashSet());
                    done.Add($"{row.DisplayName}: {result.Added} added, {result.Removed} removed");
                    firstWritten ??= row.Map; // one follow-up offer covers them all
                }
                catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException
                                              or MapNotFoundException or InvalidDataException
                                              or MapWriteRefusedException or IOException)
                {
                    failed.Add($"{row.DisplayName} ({ex.Message})");
                    AppLog.Instance.Error(Source, $"Updating \"{row.DisplayName}\" failed: {ex.Message}");
                }
            }
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            failed.Add(ex.Message); // shown after the refresh, which clears Error
        }
        finally
        {
            IsUpdating = false;
            UpdateProgress = null;
        }

        // Runs after IsUpdating is cleared. The refresh resets Error, so the summary is set only
        // after it.
        await RefreshAsync();
        if (done.Count > 0)
        {
            Notice = $"Updated {done.Count} map(s). {string.Join(" · ", done)}. Each was backed up first.";
        }
        if (failed.Count > 0)
        {
            Error = "Not updated: " + string.Join("; ", failed);
        }
        if (firstWritten is not null)
        {
            // One follow-up for the whole batch, given the first map written.
            await CompatibilityGate.AfterWriteAsync(_state.Session, firstWritten, "update all maps");
        }
    }

    /// <summary>Devices in the inventory that no map has — where a new subnet map starts.</summary>
    public async Task<IReadOnlyList<MapRow.UnmappedDevice>> UnmappedAsync()
    {
        // Waits for the running scan so every row's opids are filled in before they are combined.
        await _lastScan;
        HashSet<string> mapped = AllMaps.SelectMany(r => r.DeviceOpids).ToHashSet();
        NetworkInventory inventory = await _state.InventoryAsync();
        IReadOnlyDictionary<int, TierAssignment> tiers = await _state.ClassifyAsync(inventory);
        return inventory.Nodes.Where(n => !mapped.Contains(n.Opid))
            .Select(n => new MapRow.UnmappedDevice(
                n.Caption,
                n.IpAddress ?? "",
                string.Join(" · ", new[] { n.Vendor, n.MachineType }.Where(s => !string.IsNullOrWhiteSpace(s))),
                // The network map's classification; devices without one count as generic.
                tiers.TryGetValue(n.NodeId, out TierAssignment t) ? t.Tier : Tier.Endpoint))
            .OrderBy(d => d.Tier).ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    [RelayCommand]
    private void NewFromSubnets() => _navigate(Page.Build);

    [RelayCommand]
    private void NewFromDrawing() => _navigate(Page.Visio);

    public Task ReloadDetailsAsync() => LoadDetailsAsync(SelectedMap);
}
