using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Health;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// What the node panel shows about the element you clicked on the map: the
/// matching node's status, hardware health and dependencies. Elements that
/// aren't SolarWinds nodes just say so.
/// </summary>
public sealed partial class NodeDetailsViewModel : ObservableObject
{
    /// <summary>
    /// A note on why changes are turned off, shown instead of the mode note.
    /// Null = changes allowed.
    /// </summary>
    private readonly string _blockedNote;
    private readonly ISwis _swis;

    private const string Source = "Map editor";
    private CancellationTokenSource _cts;
    private NetworkInventory _inventory;
    private NetworkInventory _scope;
    private IReadOnlyDictionary<int, TierAssignment> _tiers;
    private IReadOnlyList<ExistingDependency> _dependencies;
    private ISet<string> _onMap;

    public NodeDetailsViewModel(ISwis swis, string blockedNote = null)
    {
        _swis = swis;
        _blockedNote = blockedNote;
        _dependencies = [];
        _onMap = new HashSet<string>();
        DependsOn = [];
        DependedOnBy = [];
        HardwareProblems = [];
        ParentChoices = [];
    }

    /// <summary>False when changes are blocked and the panel is view-only.</summary>
    public bool CanChange => _blockedNote == null;

    /// <summary>Every dependency on the SolarWinds server, read at load. Not observable.</summary>
    public IReadOnlyList<ExistingDependency> Dependencies => _dependencies;

    public ObservableCollection<LinkedDeviceRow> DependsOn { get; }
    public ObservableCollection<LinkedDeviceRow> DependedOnBy { get; }
    public ObservableCollection<HardwareProblem> HardwareProblems { get; }
    public ObservableCollection<NetworkNode> ParentChoices { get; }

    /// <summary>
    /// What the selected device does to the devices hanging off it, worked out
    /// from the dependencies: the devices it alone keeps reachable (down with
    /// it), how many stay up through another parent, and the ones left
    /// unreachable.
    /// </summary>
    [ObservableProperty] private string _simulationText;

    /// <summary>Asks the window to show the simulated placement on the map itself.</summary>
    public event Action<IReadOnlyCollection<int>, IReadOnlyCollection<int>, string> SimulationRequested;

    /// <summary>
    /// Works only from the dependencies read at load or the last reload, not from live state.
    /// Nothing is sent to the server.
    /// </summary>
    [RelayCommand]
    private void SimulateOutage()
    {
        var device = Device;
        if (device == null || _inventory == null) return;

        // Dependencies point at URIs, but the simulator works in node IDs. URIs with no inventory
        // node resolve to null. Two nodes whose URIs differ only in case would make ToDictionary
        // throw.
        var byUri = _inventory.Nodes.Where(n => n.Uri != null)
            .ToDictionary(n => n.Uri, n => n.NodeId, StringComparer.OrdinalIgnoreCase);
        var result = OutageSimulator.Simulate(
            OutageSimulator.ParentsOf(_dependencies,
                uri => byUri.TryGetValue(uri, out var id) ? id : null),
            [device.NodeId]);

        // Example: two devices relying only on this one gives "2 device(s) turn Unreachable and
        // their alerts are held: a, b."
        var text = result.Unreachable.Count == 0
            ? $"If {device.ShortName} goes down, nothing else is affected: no device depends only on it."
            : $"If {device.ShortName} goes down, {result.Unreachable.Count} device(s) turn Unreachable and "
              + $"their alerts are held: {Names(result.Unreachable)}.";
        if (result.Protected > 0)
            text += $" {result.Protected} stay up through another parent ({Names(result.StillUp)}).";

        SimulationText = text;
        SimulationRequested?.Invoke(
            result.Down.ToList(),
            result.Unreachable.ToList(),
            text + " This is only a simulation; nothing changed in SolarWinds.");
        // The text is logged without the simulation disclaimer that the map banner gets.
        AppLog.Instance.Info(Source, "Simulated outage: " + text);

        string Names(IEnumerable<int> ids)
        {
            // IDs missing from the inventory are dropped from the list, not shown as blanks. Names
            // are sorted case-insensitively.
            var all = ids.Select(id => _inventory.ById.GetValueOrDefault(id)?.ShortName)
                .OfType<string>().Order(StringComparer.OrdinalIgnoreCase).ToList();
            // The list is capped at six names. For example, nine names show the first six and then
            // "and 3 more".
            return all.Count > 6
                ? string.Join(", ", all.Take(6)) + $" and {all.Count - 6} more"
                : string.Join(", ", all);
        }
    }

    /// <summary>
    /// Tells the window which devices are this one's parents and which are its
    /// children, by node ID.
    /// </summary>
    public event Action<IReadOnlyList<int>, IReadOnlyList<int>> RelatedChanged;

    /// <summary>Asks the window to confirm a destructive action. true = go ahead.</summary>
    public Func<string, string, string, Task<bool>> Confirm { get; set; }

    /// <summary>
    /// This must run before ShowAsync, because ShowAsync does nothing past Clear while _inventory
    /// is null. The map's OPIDs are copied into a set, so later changes to the caller's sequence
    /// don't reach the panel.
    /// </summary>
    public void SetContext(NetworkInventory inventory, IReadOnlyList<ExistingDependency> dependencies,
        IEnumerable<string> opidsOnMap, NetworkInventory scope, IReadOnlyDictionary<int, TierAssignment> tiers)
    {
        _inventory = inventory;
        _dependencies = dependencies;
        _onMap = opidsOnMap.ToHashSet();
        _scope = scope;
        _tiers = tiers;
    }

    public bool IsOpen => Node != null;
    public string DeviceType => Device == null ? "" : string.Join(" · ", new[] { Device.IpAddress, Device.Vendor, Device.MachineType }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// The device was switched to manual but had no dependency rows to convert,
    /// so it still reads as automatic. IsManual counts it as manual.
    ///
    /// IsManual is what turns the hierarchy editor on and off, so this changing
    /// has to raise it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManual), nameof(IsAutomatic))]
    private bool _manualPending;

    /// <summary>
    /// What the device is set to: <see cref="DependencyMode.Manual"/> means
    /// someone chose the parents by hand, <see cref="DependencyMode.Automatic"/>
    /// means they're kept up to date from the links on this map.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManual), nameof(IsAutomatic))]
    private DependencyMode _mode;

    public bool IsManual => Mode == DependencyMode.Manual || ManualPending;
    public bool IsAutomatic => !IsManual;

    [ObservableProperty] private CanvasNode _node;
    [ObservableProperty] private NetworkNode _device;
    [ObservableProperty] private StatusInfo _status;
    [ObservableProperty] private HardwareHealth _hardware;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isChanging;
    [ObservableProperty] private string _error;
    [ObservableProperty] private string _modeNote;
    [ObservableProperty] private NetworkNode _selectedParent;

    partial void OnNodeChanged(CanvasNode value) => OnPropertyChanged(nameof(IsOpen));
    partial void OnDeviceChanged(NetworkNode value) => OnPropertyChanged(nameof(DeviceType));

    public async Task ShowAsync(CanvasNode node)
    {
        // Cancels any load still running for the previously shown element.
        _cts?.Cancel();
        // ManualPending lives only here and not on the server. It survives a reload of the same
        // element, which is how a change's reload keeps it. It is dropped as soon as another
        // element is shown.
        if (!ReferenceEquals(Node, node)) ManualPending = false;
        Node = node;
        Clear();
        // A null node closes the panel, and Close relies on this.
        if (node == null || _inventory == null) return;

        Device = _inventory.ById.GetValueOrDefault(node.NodeId);
        if (Device?.Uri == null)
        {
            Error = "This element isn't a SolarWinds node, so there's no status or dependencies to show.";
            return;
        }

        // The token is kept locally so that this load can still tell it was superseded after a
        // newer ShowAsync replaces _cts.
        var cts = _cts = new CancellationTokenSource();
        IsLoading = true;
        try
        {
            var byUri = _inventory.Nodes.Where(n => n.Uri != null)
                .ToDictionary(n => n.Uri, StringComparer.OrdinalIgnoreCase);
            var parents = _dependencies.Where(d => SameUri(d.ChildUri, Device.Uri)).ToList();
            var children = _dependencies.Where(d => SameUri(d.ParentUri, Device.Uri)).ToList();

            // URIs with no inventory node become ID 0, so the status query keeps one entry per
            // related dependency.
            var related = parents.Select(d => d.ParentUri).Concat(children.Select(d => d.ChildUri))
                .Select(u => byUri.GetValueOrDefault(u ?? "")?.NodeId ?? 0);
            var statuses = await NodeHealthReader.StatusesAsync(_swis, related.Append(Device.NodeId), cts.Token);
            var hardware = await NodeHealthReader.HardwareAsync(_swis, Device.NodeId, cts.Token);
            // A newer ShowAsync may have started during the awaits. Returning here stops these
            // results from overwriting its panel.
            if (cts.IsCancellationRequested) return;

            Mode = DeviceDependencies.ModeOf(Device.Uri, _dependencies);
            // Once the server itself reads as Manual, the pending flag has nothing left to cover.
            if (Mode == DependencyMode.Manual) ManualPending = false;
            ModeNote = _blockedNote ?? (IsManual
                ? "You pick this device's parents. Ixvitor won't add or remove them."
                : "Ixvitor works out this device's parents from the links on this map and keeps them up to date.");
            Status = statuses.GetValueOrDefault(Device.NodeId);

            Hardware = hardware;
            foreach (var p in hardware.Problems) HardwareProblems.Add(p);

            foreach (var d in parents)
                DependsOn.Add(Row(d, d.ParentUri, byUri, statuses)
                    with { CanRemove = CanChange && IsManual && !d.AutoManaged });
            foreach (var d in children)
                DependedOnBy.Add(Row(d, d.ChildUri, byUri, statuses));

            RelatedChanged?.Invoke(
                parents.Select(d => byUri.GetValueOrDefault(d.ParentUri ?? "")?.NodeId).OfType<int>().ToList(),
                children.Select(d => byUri.GetValueOrDefault(d.ChildUri ?? "")?.NodeId).OfType<int>().ToList());

            // Existing parents and the device itself are left out of the choices. Devices on this
            // map are listed first, then the rest, each group by caption.
            var taken = parents.Select(d => d.ParentUri).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var n in _inventory.Nodes
                .Where(n => n.Uri != null && n.NodeId != Device.NodeId && !taken.Contains(n.Uri))
                .OrderBy(n => _onMap.Contains(n.Opid) ? 0 : 1)
                .ThenBy(n => n.Caption, StringComparer.OrdinalIgnoreCase))
                ParentChoices.Add(n);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            // A superseded load stays silent, so its error can't land on the newer element's
            // panel.
            if (cts.IsCancellationRequested) return;
            Error = ex.Message;
            AppLog.Instance.Error(Source, ex.Message);
        }
        finally
        {
            // A superseded load leaves IsLoading to the load that replaced it.
            if (!cts.IsCancellationRequested) IsLoading = false;
        }
    }

    /// <summary>Reads the dependency rules and the panel again.</summary>
    [RelayCommand]
    private Task Refresh() => ReloadAsync();

    /// <summary>
    /// The task is discarded, because ShowAsync(null) finishes without awaiting anything.
    /// </summary>
    [RelayCommand]
    private void Close() => ShowAsync(null);

    /// <summary>Takes the hierarchy off Ixvitor and lets the person pick the parents.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task MakeManual()
    {
        if (IsManual) return;
        await Change(async device =>
        {
            // Nothing on the Dependencies table means nothing to convert, so make the
            // switch anyway.
            var changed = await DeviceDependencies.MakeManualAsync(_swis, device);
            // Zero converted rows means the server still reads as automatic. The flag makes the
            // panel treat the device as manual anyway.
            if (changed == 0) ManualPending = true;
        });
    }

    /// <summary>Hands the hierarchy back to Ixvitor and rebuilds it from the links on this map.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task MakeAutomatic()
    {
        if (IsAutomatic) return;
        await Change(async device =>
        {
            // Nothing to undo: the switch to manual never changed anything on the
            // server. Just put the flag back.
            if (ManualPending && Mode == DependencyMode.Automatic)
            {
                ManualPending = false;
                return;
            }

            // Without scope or tiers there is nothing to rebuild parents from. Change still
            // reloads the panel afterwards.
            if (_scope == null || _tiers == null) return;

            // Only the parent rows currently shown are counted for the warning.
            var handPicked = DependsOn.Count(r => r.Dependency.IsManual);
            if (handPicked > 0 && Confirm != null
                && !await Confirm("Switch to automatic?",
                    $"This removes {handPicked} hand-picked dependency(ies) on {device.Caption} and " +
                    "lets Ixvitor work out its parents from the links on this map.", "Switch"))
                return;

            // Cleared before the server call, so the flag is already gone if the call throws.
            ManualPending = false;
            var (_, added) = await DeviceDependencies.MakeAutomaticAsync(_swis, device, _scope, _tiers);
            if (added == 0)
                AppLog.Instance.Warning(Source, "No parents found for " + device.Caption +
                    " from the links on this map.");
        });
    }

    /// <summary>Hand-picks one parent.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private Task AddParent() => Change(async device =>
    {
        var parent = SelectedParent;
        // With no parent selected this returns, but Change still reloads.
        if (parent == null) return;
        await DeviceDependencies.AddParentAsync(_swis, parent, device);
        SelectedParent = null;
    });

    /// <summary>Removes one parent dependency.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private Task RemoveParent(LinkedDeviceRow row) => Change(async _ =>
    {
        if (row == null) return;
        if (Confirm != null && !await Confirm("Remove dependency?",
                $"{Device?.Caption} will no longer depend on {row.Name}.", "Remove"))
            return;
        await DeviceDependencies.RemoveAsync(_swis, row.Dependency);
    });

    /// <summary>Runs one change, then reloads so the panel shows what's actually there.</summary>
    private async Task Change(Func<NetworkNode, Task> work)
    {
        var device = Device;
        // IsChanging drops a second change while one is running, such as a double click, instead
        // of queueing it.
        if (device == null || IsChanging) return;
        IsChanging = true;
        Error = null;
        try
        {
            await work(device);
            // The panel always reloads after the work, so it shows what the server now holds
            // rather than what was asked for.
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException or InvalidOperationException)
        {
            Error = ex.Message;
            AppLog.Instance.Error(Source, ex.Message);
        }
        finally
        {
            IsChanging = false;
        }
    }

    /// <summary>
    /// Reads the dependency rules again, then the panel. Used after a change,
    /// and also by Refresh.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            // If the read fails, the previous _dependencies are kept, and ShowAsync below redraws
            // from them.
            _dependencies = await DependencyPlanner.ExistingAsync(_swis);
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            // Keep what's on the panel rather than blanking it if the table can't be read.
            AppLog.Instance.Warning(Source, "Couldn't read dependencies: " + ex.Message);
        }

        await ShowAsync(Node);
    }

    private LinkedDeviceRow Row(ExistingDependency d, string otherUri,
        Dictionary<string, NetworkNode> byUri, IReadOnlyDictionary<int, StatusInfo> statuses)
    {
        // The first matching label wins: CreatedByIxvitor, then AutoManaged, then the description
        // prefix. The prefix check is case-sensitive.
        var who = d.CreatedByIxvitor ? "Ixvitor (automatic)"
            : d.AutoManaged ? "SolarWinds auto"
            : d.Description?.StartsWith("Set manually in Ixvitor", StringComparison.Ordinal) == true
                ? "Manual (Ixvitor)" : "Manual";

        // A null URI is looked up as "", which matches no node and falls through to DescribeUri.
        return byUri.TryGetValue(otherUri ?? "", out var node)
            ? new LinkedDeviceRow(node.Caption, who, statuses.GetValueOrDefault(node.NodeId), _onMap.Contains(node.Opid), d)
            : new LinkedDeviceRow(DescribeUri(otherUri ?? ""), who, null, false, d);
    }

    /// <summary>
    /// Names what a dependency points at when it isn't a known node, such as a
    /// group or an interface.
    /// </summary>
    private static string DescribeUri(string uri)
    {
        // Takes the text after the last '/'. With no '/', LastIndexOf gives -1, so the whole
        // string is used. For example, "a/b/7" gives "7".
        var identity = uri[(uri.LastIndexOf('/') + 1)..];
        // Groups are checked before interfaces, so a URI containing both is labelled a group.
        if (uri.Contains("Orion.Groups", StringComparison.OrdinalIgnoreCase)) return "Group (" + identity + ")";
        if (uri.Contains("Interfaces", StringComparison.OrdinalIgnoreCase)) return "Interface (" + identity + ")";
        return identity;
    }

    private static bool SameUri(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ManualPending is left alone here. ShowAsync decides whether it survives.
    /// </summary>
    private void Clear()
    {
        Device = null;
        Status = null;
        Hardware = null;
        Error = null;
        ModeNote = null;
        SimulationText = null;
        IsLoading = false;
        DependsOn.Clear();
        DependedOnBy.Clear();
        HardwareProblems.Clear();
        ParentChoices.Clear();
    }
}
