using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.Core.Health;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// The map canvas: the devices on it, their links and what is wrong with them, with selection,
/// search, arranging and undo.
/// </summary>
public sealed partial class LayoutWorkspace : ObservableObject
{
    /// <summary>How long a device keeps a badge after the most recent problem with it.</summary>
    public static readonly TimeSpan BadgeWindow = TimeSpan.FromMinutes(15);

    private NetworkInventory? _inventory;

    [ObservableProperty] private int _collisionCount;
    [ObservableProperty] private string? _hoverText;
    [ObservableProperty] private bool _hasLayout;
    [ObservableProperty] private bool _showsHealth;
    [ObservableProperty] private string? _siteProperty;
    private IReadOnlyDictionary<int, string>? _siteGroups;
    private int _siteFetch;   // a newer choice abandons an older fetch still in flight

    /// <summary>Fetches the value of a property for each node. Set by the shell.</summary>
    public Func<string, Task<IReadOnlyDictionary<int, string>>>? LoadPropertyValues { get; set; }

    /// <summary>Switch the site boxes to a property, or off (null), fetching its values once.</summary>
    public async Task ShowSiteBoxesAsync(string? property)
    {
        // Bumped before the null branch, so switching the boxes off also discards a fetch still in
        // flight.
        int fetch = ++_siteFetch;
        if (property == null || LoadPropertyValues == null)
        {
            _siteGroups = null;
            SiteProperty = null;
            Redraw();
            return;
        }
        var groups = await LoadPropertyValues(property);
        if (fetch != _siteFetch) return;
        _siteGroups = groups;
        SiteProperty = property;
        Redraw();
    }

    /// <summary>The site boxes for the nodes on screen right now, under the chosen property.</summary>
    public IReadOnlyList<SiteBox> SiteBoxesNow() => _siteGroups == null
        ? Array.Empty<SiteBox>()
        : SiteBoxes.Compute(Nodes.Where(n => n.NodeId > 0)
            .Select(n => (n.NodeId, n.Label, n.X, n.Y)), _siteGroups);
    [ObservableProperty] private bool _eventsAvailable;
    [ObservableProperty] private int _problemCount;
    [ObservableProperty] private string? _eventsNote;

    /// <summary>What is flapping, and in which VLAN, in plain words. Null when nothing is.</summary>
    [ObservableProperty] private string? _loopText;
    [ObservableProperty] private string? _simulationText;
    [ObservableProperty] private CanvasNode? _selected;
    [ObservableProperty] private int _selectionCount;
    [ObservableProperty] private string? _searchNote;

    /// <summary>Something on the canvas changed and it should be drawn again.</summary>
    public event System.Action? Changed;
    /// <summary>Fit the whole map into sight; the shell decides how big the sight is.</summary>
    public event System.Action? FitRequested;
    /// <summary>Fit specific devices into sight; the shell decides how big the sight is.</summary>
    public event System.Action<IReadOnlyCollection<CanvasNode>>? FitNodesRequested;

    /// <summary>
    /// Fired when the user asks for a node to move to another tier. The shell decides what that
    /// means for the map.
    /// </summary>
    public event System.Action<CanvasNode, Tier>? TierChangeRequested;

    /// <summary>The shell should bring this device into sight.</summary>
    public event System.Action<CanvasNode>? FocusRequested;

    /// <summary>A device was added to the map.</summary>
    public event System.Action<CanvasNode>? NodeAdded;

    /// <summary>Whether devices may be added to and removed from this map.</summary>
    public bool AllowAddRemove { get; init; }

    /// <summary>Whether the user may move a device to another tier.</summary>
    public bool AllowTierChange { get; init; } = true;

    /// <summary>Works out the tier of a device that is not on the map yet.</summary>
    public Func<NetworkNode, TierAssignment>? TierFor { get; set; }

    /// <summary>
    /// The tier-change hint wins over the add/remove one when both are allowed.
    /// </summary>
    public string Hint => AllowTierChange
        ? "Drag to move · Ctrl+click or Shift+drag to select several · right-click to change tier · Ctrl+Z undo · double-click to fit"
        : AllowAddRemove
            ? "Drag to move · Ctrl+click or Shift+drag to select several · Delete removes · Ctrl+Z undo · double-click a device to zoom to it"
            : "Drag to move · Ctrl+click or Shift+drag to select several · arrow keys nudge · Ctrl+Z undo · double-click to fit";

    public MapFilterViewModel Filter { get; }
    public ObservableCollection<CanvasNode> Nodes { get; } = new();
    public List<(int A, int B)> Links { get; } = new();
    public List<MapDecoration> Decorations { get; } = new();
    public List<(int, int)> DrawingOnlyLinks { get; } = new();

    /// <summary>The properties the site boxes can be grouped by.</summary>
    public IReadOnlyList<string> SitePropertyNames { get; set; } = Array.Empty<string>();

    /// <summary>Links known to be down, each as (lower id, higher id).</summary>
    public HashSet<(int, int)> DownLinks { get; } = new();
    public ObservableCollection<EventRow> EventRows { get; } = new();

    /// <summary>The worst recent problem per device.</summary>
    public Dictionary<int, NetworkEvent> Badges { get; } = new();
    public HashSet<(int, int)> LoopLinks { get; } = new();
    public HashSet<int> LoopNodes { get; } = new();

    /// <summary>Health a simulation puts on devices, over their real health.</summary>
    public Dictionary<int, DeviceHealth> Simulated { get; } = new();
    public HashSet<CanvasNode> Selection { get; } = new();
    public Dictionary<int, Highlight> Highlights { get; } = new();
    public ObservableCollection<CanvasNode> Suggestions { get; } = new();

    [ObservableProperty] private string _searchText = "";

    private readonly Stack<Edit> _undo = new();
    private readonly Stack<Edit> _redo = new();

    public LayoutWorkspace()
    {
        // Scope reads Nodes each time it is called, so it follows later changes to the map.
        Filter = new MapFilterViewModel
        {
            Scope = () => Nodes.Where(n => n.NodeId > 0).Select(n => n.NodeId).ToList(),
            Extend = AddLiveFacets,
        };
        Filter.Changed += Redraw;
    }

    /// <summary>
    /// At most one of these holds for a node: HideOthers decides whether filtered-out nodes hide or
    /// dim.
    /// </summary>
    public bool IsHidden(CanvasNode n) => Filter.HideOthers && Filter.IsFilteredOut(n.NodeId);
    public bool IsDimmed(CanvasNode n) => !Filter.HideOthers && Filter.IsFilteredOut(n.NodeId);

    /// <summary>Adds what only the canvas knows (health, tier) to what the filter can pick from.</summary>
    private NetworkFacts AddLiveFacets(NetworkFacts facts)
    {
        var onMap = Nodes.Where(n => n.NodeId > 0).ToList();
        // Status comes from HealthOf, so a running simulation shows up in the filter.
        if (ShowsHealth)
            facts = facts.With("Status", onMap.GroupBy(n => n.NodeId).ToDictionary(g => g.Key, g => HealthOf(g.First()) switch
            {
                DeviceHealth.Up => "Up",
                DeviceHealth.Alert => "Up, with an alert",
                DeviceHealth.Down => "Down",
                DeviceHealth.Unknown => "Unreachable or unknown",
                _ => "",
            }));
        return facts.With("Tier", onMap.GroupBy(n => n.NodeId).ToDictionary(g => g.Key, g => g.First().Tier.ToString()));
    }

    /// <summary>
    /// One line per pair of devices and protocol, for the adjacencies between devices on the map.
    /// A line touching a device that is down is drawn as down.
    /// </summary>
    public IReadOnlyList<AdjacencyLine> AdjacencyLines()
    {
        if (!Filter.ShowAdjacencies || Filter.Facts.Adjacencies.Count == 0) return Array.Empty<AdjacencyLine>();
        // Only positive ids take part. When one id is on the map more than once, the first node
        // stands for it.
        var byId = Nodes.Where(n => n.NodeId > 0).GroupBy(n => n.NodeId).ToDictionary(g => g.Key, g => g.First());
        return Filter.Facts.Adjacencies
            .Where(a => a.PeerId is int peer && peer != a.NodeId && byId.ContainsKey(a.NodeId) && byId.ContainsKey(peer))
            .GroupBy(a => (Low: Math.Min(a.NodeId, a.PeerId!.Value), High: Math.Max(a.NodeId, a.PeerId.Value), a.Protocol))
            .Select(g =>
            {
                // Any down report makes the pair down. Up needs at least one up report and none
                // down. Null means every report was unknown.
                bool? isUp = g.Any(x => x.IsUp == false) ? false : g.Any(x => x.IsUp == true) ? true : (bool?)null;
                var state = string.Join(" / ", g.Select(x => x.State).Distinct());
                var a = byId[g.Key.Low];
                var b = byId[g.Key.High];
                if (IsDown(a) || IsDown(b))
                {
                    isUp = false;
                    // When both ends are down, the text names the lower-id device.
                    state = (IsDown(a) ? a.Label : b.Label) + " is down";
                }
                return new AdjacencyLine(a, b, g.Key.Protocol, isUp, state);
            })
            .ToList();
    }

    public bool IsDown(CanvasNode n) => HealthOf(n) == DeviceHealth.Down;

    public void SetDownLinks(IReadOnlySet<(int, int)> links)
    {
        // Skips the redraw when the set of down links is unchanged.
        if (DownLinks.SetEquals(links)) return;
        DownLinks.Clear();
        DownLinks.UnionWith(links);
        Changed?.Invoke();
    }

    /// <summary>
    /// Uses the same (lower, higher) key order as DownLinks, so either argument order finds the
    /// link.
    /// </summary>
    public bool IsLinkDown(CanvasNode a, CanvasNode b) =>
        IsDown(a) || IsDown(b) || DownLinks.Contains((Math.Min(a.NodeId, b.NodeId), Math.Max(a.NodeId, b.NodeId)));

    /// <summary>
    /// Fills the event list, the badges and the loop marks from the events of the devices on the
    /// map. <paramref name="ports"/> maps, per device, a port to the device on its other end.
    /// </summary>
    public void ApplyEvents(IReadOnlyList<NetworkEvent> events,
        IReadOnlyDictionary<int, IReadOnlyDictionary<string, int>> ports, DateTime nowUtc)
    {
        var byId = Nodes.Where(n => n.NodeId > 0).GroupBy(n => n.NodeId).ToDictionary(g => g.Key, g => g.First());

        EventRows.Clear();
        foreach (var e in events.Where(e => byId.ContainsKey(e.NodeId)).OrderByDescending(e => e.TimeUtc))
            EventRows.Add(new EventRow(e, byId[e.NodeId].Label, nowUtc));

        Badges.Clear();
        LoopLinks.Clear();
        LoopNodes.Clear();
        // The window is inclusive, so an event exactly 15 minutes old still counts. Events for
        // devices not on the map are dropped here, as in the list above.
        var recent = events.Where(e => byId.ContainsKey(e.NodeId) && nowUtc - e.TimeUtc <= BadgeWindow).ToList();
        // Worst first, then newest: the first problem seen for a device is its badge.
        foreach (var e in recent.Where(e => e.IsProblem).OrderBy(e => Severity(e.Kind)).ThenByDescending(e => e.TimeUtc))
            Badges.TryAdd(e.NodeId, e);

        var loops = recent.Where(e => e.Kind == EventKind.Loop).ToList();
        foreach (var loop in loops)
        {
            LoopNodes.Add(loop.NodeId);
            // A loop on a device with no port map still marks the device, but no link.
            if (!ports.TryGetValue(loop.NodeId, out var neighbours)) continue;
            foreach (var port in loop.Ports)
            {
                // A peer that is not on the map marks neither a node nor a link.
                if (neighbours.TryGetValue(EventClassifier.PortKey(port), out var peer) && byId.ContainsKey(peer))
                {
                    LoopNodes.Add(peer);
                    LoopLinks.Add((Math.Min(loop.NodeId, peer), Math.Max(loop.NodeId, peer)));
                }
            }
        }
        LoopText = loops.Count == 0 ? null : LoopSummary(loops, byId);
        ProblemCount = Badges.Count;
        Changed?.Invoke();
    }

    private static string LoopSummary(List<NetworkEvent> loops, Dictionary<int, CanvasNode> byId)
    {
        var latest = loops.OrderByDescending(e => e.TimeUtc).First();
        // byId holds every loop's device because recent was filtered by it. At most three distinct
        // names are listed.
        var devices = string.Join(", ", loops.Select(e => byId[e.NodeId].Label).Distinct().Take(3));
        var vlans = loops.Select(e => e.Vlan).OfType<int>().Distinct().Order().ToList();
        // Ports are shown only when the newest loop event carries exactly two.
        var ports = latest.Ports.Count == 2 ? $" ({latest.Ports[0]} ↔ {latest.Ports[1]})" : "";
        return "Possible loop: MAC addresses flapping on " + devices + ports
            + (vlans.Count == 0 ? "" : " in VLAN " + string.Join(", ", vlans))
            + $" · {loops.Count} message(s) in the last {BadgeWindow.TotalMinutes:0} min";
    }

    /// <summary>Lower is worse; decides which problem a device's badge shows.</summary>
    public static int Severity(EventKind kind) => kind switch
    {
        EventKind.Loop => 0,
        EventKind.PortBlocked => 1,
        EventKind.RootChange or EventKind.TopologyChange => 2,
        EventKind.NeighborDown => 3,
        EventKind.LinkDown => 4,
        EventKind.Restart => 6,
        _ => 9,
    };

    [RelayCommand]
    public void ShowEvent(EventRow? row)
    {
        // Nothing happens when the event's device is no longer on the map.
        var node = row == null ? null : Nodes.FirstOrDefault(n => n.NodeId == row.Event.NodeId);
        if (node == null) return;
        Selected = node;
        FocusRequested?.Invoke(node);
    }

    [RelayCommand]
    public void ShowLoop()
    {
        var nodes = Nodes.Where(n => LoopNodes.Contains(n.NodeId)).ToList();
        if (nodes.Count == 0) return;
        SelectMany(nodes, add: false);
        FitNodesRequested?.Invoke(nodes);
    }

    /// <summary>The health to show for a device: the simulated one while a simulation runs.</summary>
    public DeviceHealth HealthOf(CanvasNode n) =>
        Simulated.TryGetValue(n.NodeId, out var simulated) ? simulated : n.Health;

    public void SetSimulation(IEnumerable<int> down, IEnumerable<int> unreachable, string? text)
    {
        Simulated.Clear();
        foreach (var id in unreachable) Simulated[id] = DeviceHealth.Unknown;
        // Down is written after unreachable, so an id in both lists ends up Down.
        foreach (var id in down) Simulated[id] = DeviceHealth.Down;
        SimulationText = text;
        Changed?.Invoke();
    }

    [RelayCommand]
    public void ClearSimulation()
    {
        // Skips the redraw when no simulation is in effect.
        if (Simulated.Count == 0 && SimulationText == null) return;
        Simulated.Clear();
        SimulationText = null;
        Changed?.Invoke();
    }

    // ------------------------------------------------------- Selection

    public void SelectOnly(CanvasNode? node)
    {
        Selection.Clear();
        if (node != null) Selection.Add(node);
        SyncSelected();
    }

    public void Toggle(CanvasNode node)
    {
        if (!Selection.Remove(node)) Selection.Add(node);
        SyncSelected();
    }

    public void SelectMany(IEnumerable<CanvasNode> nodes, bool add)
    {
        if (!add) Selection.Clear();
        foreach (var n in nodes) Selection.Add(n);
        SyncSelected();
    }

    /// <summary>
    /// Hidden nodes are left out; dimmed ones are selected.
    /// </summary>
    [RelayCommand]
    public void SelectAll() => SelectMany(Nodes.Where(n => !IsHidden(n)), add: false);

    [RelayCommand]
    public void ClearSelection() => SelectOnly(null);

    private void SyncSelected()
    {
        SelectionCount = Selection.Count;
        var single = Selection.Count == 1 ? Selection.First() : null;
        if (!ReferenceEquals(Selected, single))
        {
            // Setting Selected redraws on its own.
            Selected = single;
            return;
        }
        Changed?.Invoke();
    }

    partial void OnSelectedChanged(CanvasNode? value)
    {
        Highlights.Clear();
        // When Selected is set from outside, as ShowEvent and Pick do, the selection collapses to
        // that one node.
        if (value != null && (Selection.Count != 1 || !Selection.Contains(value)))
        {
            Selection.Clear();
            Selection.Add(value);
        }
        else if (value == null && Selection.Count == 1)
        {
            // Only a single selection is cleared here. SyncSelected sets Selected to null for any
            // count other than one, and that must not wipe a selection of several nodes.
            Selection.Clear();
        }
        SelectionCount = Selection.Count;
        Changed?.Invoke();
    }

    public void SetHighlights(IEnumerable<int> parents, IEnumerable<int> children)
    {
        Highlights.Clear();
        foreach (var id in children) Highlights[id] = Highlight.Child;
        // Parents are written last, so an id in both lists shows as a parent.
        foreach (var id in parents) Highlights[id] = Highlight.Parent;
        Changed?.Invoke();
    }

    // ------------------------------------------------------- Search and adding

    partial void OnSearchTextChanged(string value)
    {
        using var scope = Perf.Measure(Perf.Search);
        Suggestions.Clear();
        SearchNote = null;
        var q = value.Trim();
        if (q.Length == 0) return;
        // At most 8 suggestions come from the map. Addable devices then get 8 minus min(count, 5)
        // slots, so always at least 3. With 8 on the map that leaves 3; with 2 it leaves 6, up to
        // 11 in all.
        var onMap = Search(Nodes, q).Take(8).ToList();
        foreach (var n in onMap) Suggestions.Add(n);
        // Leave room for a few devices that could be added, even when the map fills the list.
        if (AllowAddRemove)
            foreach (var n in FindAddable(q, 8 - Math.Min(onMap.Count, 5))) Suggestions.Add(n);
        if (Suggestions.Count == 0)
            SearchNote = AllowAddRemove ? "No device matches" : "No device on this map matches";
    }

    /// <summary>Devices from the inventory that match and are not on the map yet, as candidates.</summary>
    public IReadOnlyList<CanvasNode> FindAddable(string query, int max)
    {
        var q = query.Trim();
        if (!AllowAddRemove || _inventory == null || q.Length == 0) return Array.Empty<CanvasNode>();
        var placed = Nodes.Select(n => n.NodeId).ToHashSet();
        return Search(_inventory.Nodes
                .Where(n => !placed.Contains(n.NodeId)
                    && (n.Caption.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || (n.IpAddress?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
                .Select(CandidateFor), q)
            .Take(max)
            .ToList();
    }

    /// <summary>Removes these devices from the working copy (recorded for undo).</summary>
    public void Remove(IEnumerable<CanvasNode> nodes)
    {
        Selection.Clear();
        foreach (var n in nodes) Selection.Add(n);
        RemoveSelected();
    }

    /// <summary>A device from the inventory as it would look on the map, not placed yet.</summary>
    public CanvasNode CandidateFor(NetworkNode n)
    {
        var tier = TierFor?.Invoke(n);
        return new CanvasNode
        {
            NodeId = n.NodeId,
            Opid = n.Opid,
            Label = n.Caption,
            Ip = n.IpAddress,
            Tier = tier?.Tier ?? Tier.Access,
            Reason = tier?.Reason ?? "",
            IsCandidate = true,
        };
    }

    /// <summary>
    /// Devices whose name, name without domain or address matches, best match first: exact, then
    /// starts with, then contains; shorter names before longer ones.
    /// </summary>
    public static IEnumerable<CanvasNode> Search(IEnumerable<CanvasNode> nodes, string query)
    {
        static int Rank(string? field, string q) =>
            string.IsNullOrEmpty(field) ? 99
            : field.Equals(q, StringComparison.OrdinalIgnoreCase) ? 0
            : field.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 1
            : field.Contains(q, StringComparison.OrdinalIgnoreCase) ? 2
            : 99;

        return nodes
            .Select(n =>
            {
                var shortName = n.Label.Contains('.') ? n.Label.Substring(0, n.Label.IndexOf('.')) : n.Label;
                return (Node: n, Score: Math.Min(Math.Min(Rank(n.Label, query), Rank(shortName, query)), Rank(n.Ip, query)));
            })
            .Where(x => x.Score < 99)
            .OrderBy(x => x.Score)
            .ThenBy(x => x.Node.Label.Length)
            .ThenBy(x => x.Node.Label, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Node);
    }

    /// <summary>Goes to a suggestion (the first one when none is given), adding it first when it is a candidate.</summary>
    [RelayCommand]
    public void Pick(CanvasNode? node)
    {
        node ??= Suggestions.FirstOrDefault();
        if (node == null) return;
        if (node.IsCandidate) node = Add(node);
        // This is cleared even when Add returns null. Clearing it also empties Suggestions through
        // OnSearchTextChanged; node was taken before that.
        SearchText = "";
        if (node == null) return;
        Selected = node;
        FocusRequested?.Invoke(node);
    }

    /// <summary>Starts the canvas over with these placements; undo starts empty.</summary>
    public void Load(NetworkInventory inv, IReadOnlyList<Placement> placements, IReadOnlyDictionary<int, TierAssignment>? tiers)
    {
        _inventory = inv;
        DrawingOnlyLinks.Clear();
        Simulated.Clear();
        SimulationText = null;
        Nodes.Clear();
        Selection.Clear();
        Selected = null;
        // History is dropped before the nodes are replaced, so no undo step can refer to a node of
        // the previous map.
        _undo.Clear();
        _redo.Clear();
        NotifyHistory();
        foreach (var p in placements)
        {
            // A placement whose device is missing from the inventory keeps its label but gets no
            // address. Without a tier assignment it goes to Access.
            var node = inv.ById.GetValueOrDefault(p.NodeId);
            var tier = tiers?.GetValueOrDefault(p.NodeId);
            Nodes.Add(new CanvasNode
            {
                NodeId = p.NodeId,
                Opid = p.Opid,
                Label = p.Label,
                Ip = node?.IpAddress,
                Tier = tier?.Tier ?? Tier.Access,
                Reason = tier?.Reason ?? "",
                X = p.X,
                Y = p.Y,
            });
        }
        // Rebuilt only after every node is added, since links need the whole new set of ids.
        RebuildLinks();
        HasLayout = Nodes.Count > 0;
        Recheck();
        FitRequested?.Invoke();
    }

    /// <summary>The inventory's links between devices that are on the map.</summary>
    private void RebuildLinks()
    {
        Links.Clear();
        if (_inventory == null) return;
        var ids = Nodes.Select(n => n.NodeId).ToHashSet();
        Links.AddRange(_inventory.Links.Where(l => ids.Contains(l.A) && ids.Contains(l.B)).Select(l => (l.A, l.B)));
    }

    /// <summary>Sets a node to a position, snapped to the grid and recorded for undo.</summary>
    public void Move(CanvasNode node, int x, int y) =>
        CommitMoves([(node, node.X, node.Y)], [(node, x, y)]);

    /// <summary>
    /// Moves nodes from where they were to their targets (or leaves them where they are now when no
    /// targets are given), snaps them to the grid and records whatever actually moved as one step.
    /// </summary>
    public void CommitMoves(IReadOnlyList<(CanvasNode Node, int X, int Y)> from,
        IReadOnlyList<(CanvasNode Node, int X, int Y)>? to = null)
    {
        // With no targets, each node's target is its current position, so this only snaps and
        // records the difference from the given start. Every node in from needs an entry in to,
        // and a node listed twice in to throws.
        var targets = (to ?? from.Select(f => (f.Node, f.Node.X, f.Node.Y)).ToList())
            .ToDictionary(t => t.Node, t => (t.X, t.Y));
        var moved = new List<(CanvasNode Node, int FromX, int FromY, int ToX, int ToY)>();
        foreach (var (node, x, y) in from)
        {
            var (toX, toY) = targets[node];
            node.X = LabelMetrics.Snap(toX);
            node.Y = LabelMetrics.Snap(toY);
            // This compares after snapping, so a move that snaps back onto its start is not
            // recorded.
            if (node.X != x || node.Y != y) moved.Add((node, x, y, node.X, node.Y));
        }
        if (moved.Count > 0) Record(new MoveEdit(moved));
        Recheck();
    }

    /// <summary>Moves a node while it is being dragged; nothing is recorded.</summary>
    public static void MoveLive(CanvasNode node, double x, double y)
    {
        // No snapping, overlap check or undo record happens here. CommitMoves with the start
        // positions as from supplies all three.
        node.X = (int)Math.Round(x);
        node.Y = (int)Math.Round(y);
    }

    /// <summary>
    /// Puts a candidate on the map next to where it belongs, shifting neighbours to make room.
    /// Returns the node on the map, or null when it cannot be added.
    /// </summary>
    public CanvasNode? Add(CanvasNode candidate)
    {
        var node = AllowAddRemove ? _inventory?.ById.GetValueOrDefault(candidate.NodeId) : null;
        if (node == null) return null;
        var existing = Nodes.FirstOrDefault(n => n.NodeId == candidate.NodeId);
        // A device already on the map is returned as it is, with nothing recorded.
        if (existing != null) return existing;

        var result = AutoPlacer.PlaceWithRoom(
            Nodes.Select(n => new PlacedNode(n.NodeId, n.Opid, n.Label, n.X, n.Y, n.Tier)).ToList(),
            node, candidate.Label, candidate.Tier, _inventory!, null);
        // Nodes sharing an Opid resolve to the first one. Shifted entries whose Opid is not on the
        // map are skipped.
        var byOpid = Nodes.DistinctBy(n => n.Opid).ToDictionary(n => n.Opid);
        var shifted = result.Shifted
            .Where(s => byOpid.ContainsKey(s.Opid))
            .Select(s => (Node: byOpid[s.Opid], FromX: byOpid[s.Opid].X, FromY: byOpid[s.Opid].Y, ToX: s.X, ToY: s.Y))
            .ToList();
        // Shifted and added positions are taken from AutoPlacer as they are; they are not passed
        // through Snap here.
        foreach (var s in shifted)
        {
            s.Node.X = s.ToX;
            s.Node.Y = s.ToY;
        }

        var added = new CanvasNode
        {
            NodeId = candidate.NodeId,
            Opid = candidate.Opid,
            Label = candidate.Label,
            Ip = candidate.Ip,
            Tier = candidate.Tier,
            Reason = candidate.Reason,
            X = result.X,
            Y = result.Y,
        };
        Nodes.Add(added);
        RebuildLinks();
        // The room made for it and the device itself are one step to undo.
        Edit edit = shifted.Count != 0
            ? new GroupEdit([new MoveEdit(shifted), new AddEdit(added)])
            : new AddEdit(added);
        Record(edit);
        Recheck();
        // Fires after the undo record and the overlap check, so handlers see the final state.
        NodeAdded?.Invoke(added);
        return added;
    }

    /// <summary>Removes the selected devices from the working copy (recorded for undo).</summary>
    [RelayCommand]
    public void RemoveSelected()
    {
        if (!AllowAddRemove || Selection.Count == 0) return;
        // Indices are taken before anything is removed. RemoveEdit keeps them so that undo can put
        // each node back at its old index.
        var removed = Selection
            .Select(n => (Node: n, Index: Nodes.IndexOf(n)))
            .Where(r => r.Index >= 0)
            .OrderByDescending(r => r.Index)  // remove from the end so indices stay valid
            .ToList();
        foreach (var r in removed) Nodes.RemoveAt(r.Index);
        Selection.Clear();
        Selected = null;
        RebuildLinks();
        Record(new RemoveEdit(removed));
        Recheck();
    }

    public void RequestTierChange(CanvasNode node, Tier tier) => TierChangeRequested?.Invoke(node, tier);

    /// <summary>Asks the canvas to draw again.</summary>
    public void Redraw() => Changed?.Invoke();

    /// <summary>Re-run the overlap check, for callers that changed a node's position directly.</summary>
    public void Recheck()
    {
        // Every flag is reset first, because below only nodes in a colliding pair get set.
        foreach (var n in Nodes) n.IsColliding = false;
        var collisions = OverlapChecker.Find(
            Nodes.Select(n => new PlacedItem(n.Opid, n.Label, n.X, n.Y)).ToList(), 12);
        var byOpid = Nodes.DistinctBy(n => n.Opid).ToDictionary(n => n.Opid);
        foreach (var c in collisions)
        {
            byOpid[c.A.Opid].IsColliding = true;
            byOpid[c.B.Opid].IsColliding = true;
        }
        CollisionCount = collisions.Count;
        Changed?.Invoke();
    }

    /// <summary>
    /// Every device that is sitting on a line, and the line it is on. Recomputed when the placement lands or a node is moved; never stored.
    /// </summary>
    public IReadOnlyList<LinkHit> DevicesOnLinks() =>
        LinkClearance.Find(ToPlacements(), Links);

    [RelayCommand]
    public void FixOverlaps()
    {
        // Clear the overlaps first, then lift devices off the lines they sit on.
        var arranged = LayoutEngine.Resolve(ToPlacements(), 50);
        var fixedUp = LinkClearance.Fix(arranged, Links, null, 4, 10, 4, 1, false).DistinctBy(p => p.Opid).ToDictionary(p => p.Opid);
        // One gesture, so a single undo puts everything back.
        var before = Nodes.Select(n => (n, n.X, n.Y)).ToList();
        // fixedUp is keyed by Opid, so every node needs its Opid in the result, and nodes sharing
        // an Opid get the same position.
        CommitMoves(before, Nodes.Select(n => (n, fixedUp[n.Opid].X, fixedUp[n.Opid].Y)).ToList());
    }

    /// <summary>Tidy up in the default shape; see <see cref="TidyUpAs"/>.</summary>
    [RelayCommand]
    public void TidyUp() => TidyUpAs(LayoutStyle.Auto);

    /// <summary>
    /// Re-lay out either the selected devices (when more than one is selected) or the whole map,
    /// in the chosen shape. Keeps the arrangement where it is; fewer than two devices to arrange
    /// leaves everything alone.
    /// </summary>
    public void TidyUpAs(LayoutStyle style)
    {
        if (_inventory == null) return;
        // The selection is used when it has more than one node, otherwise the whole map. Nodes
        // whose device is not in the inventory keep their positions.
        var pool = (Selection.Count > 1 ? Selection.ToList() : Nodes.ToList())
            .Where(n => _inventory.ById.ContainsKey(n.NodeId)).ToList();
        if (pool.Count < 2) return;
        var ids = pool.Select(n => n.NodeId).ToHashSet();
        // The subset carries the full link list along with the chosen devices.
        var subset = new NetworkInventory(
            _inventory.Nodes.Where(n => ids.Contains(n.NodeId)), _inventory.Links);
        var tierMap = pool.DistinctBy(n => n.NodeId).ToDictionary(n => n.NodeId,
            n => new TierAssignment(n.NodeId, n.Tier, n.Reason));
        var arranged = LayoutEngine.Arrange(subset, tierMap, new LayoutOptions { Style = style });
        var byId = arranged.ToDictionary(p => p.NodeId);
        // Put it back on the grid on the corner it started from, so a tidy-up does not drag the whole map elsewhere.
        var dx = LabelMetrics.Snap(pool.Min(n => n.X) - arranged.Min(p => p.X));
        var dy = LabelMetrics.Snap(pool.Min(n => n.Y) - arranged.Min(p => p.Y));
        CommitMoves(
            pool.Select(n => (n, n.X, n.Y)).ToList(),
            pool.Select(n => (n, byId[n.NodeId].X + dx, byId[n.NodeId].Y + dy)).ToList());
        // Only fit the whole map when it was the whole map that moved; otherwise the user's view wins.
        if (Selection.Count <= 1) FitRequested?.Invoke();
    }

    // Distance between two nodes' box centres so their labels do not run into one another, and
    // between columns of one row, without packing nodes tighter than a box allows.
    private static int RowHeight => LabelMetrics.CeilToGrid(96);
    /// <summary>
    /// Footprints of 100 and 140 give 120 + 24 = 144, then rounded up to the grid.
    /// </summary>
    private static int MinDistanceX(CanvasNode a, CanvasNode b) =>
        LabelMetrics.CeilToGrid(
            (LabelMetrics.FootprintWidth(a.Label) + LabelMetrics.FootprintWidth(b.Label)) / 2 + 24);

    [RelayCommand] public void AlignRow() => Arrange(horizontal: true, even: false);
    [RelayCommand] public void AlignColumn() => Arrange(horizontal: false, even: false);
    [RelayCommand] public void DistributeHorizontally() => Arrange(horizontal: true, even: true, keepOtherAxis: true);
    [RelayCommand] public void DistributeVertically() => Arrange(horizontal: false, even: true, keepOtherAxis: true);

    /// <summary>
    /// Aligns the selection onto one axis and, for <paramref name="even"/>, spaces it out
    /// along it. Works from the order the nodes are currently in, so that order stays as it
    /// was left.
    /// </summary>
    private void Arrange(bool horizontal, bool even, bool keepOtherAxis = false)
    {
        var nodes = Selection.ToList();
        // Spacing only means something with three or more nodes; aligning needs two.
        if (nodes.Count < (even ? 3 : 2)) return;

        // Ties on the main axis break on the other axis, so nodes already in one line keep a
        // definite order.
        var ordered = (horizontal ? nodes.OrderBy(n => n.X).ThenBy(n => n.Y) : nodes.OrderBy(n => n.Y).ThenBy(n => n.X)).ToList();
        // Aligning puts every node on the snapped mean of the other axis: Y of 100, 140 and 200
        // snaps 146.67.
        var axis = LabelMetrics.Snap(horizontal ? nodes.Average(n => n.Y) : nodes.Average(n => n.X));
        var from = horizontal ? ordered[0].X : ordered[0].Y;
        var to = horizontal ? ordered[^1].X : ordered[^1].Y;
        // Ends at 0 and 300 with four nodes give a step of 100, so 0, 100, 200, 300 before gaps
        // are enforced.
        var step = even ? (double)(to - from) / (ordered.Count - 1) : 0;

        var moves = new List<(CanvasNode, int X, int Y)>();
        var previous = 0;
        for (var i = 0; i < ordered.Count; i++)
        {
            var n = ordered[i];
            var along = even ? (int)Math.Round(from + i * step) : (horizontal ? n.X : n.Y);
            // Each node keeps at least the minimum gap from the one before it, which can push
            // later nodes past their old positions.
            if (i > 0) along = Math.Max(along, previous + (horizontal ? MinDistanceX(ordered[i - 1], n) : RowHeight));
            along = LabelMetrics.Snap(along);
            // Snapping can pull a node onto or behind the previous one. One grid step beyond it
            // keeps the positions strictly increasing.
            if (i > 0 && along <= previous) along = previous + LabelMetrics.Grid;
            previous = along;
            // Align moves every node onto the shared axis; Distribute keeps each node's other
            // coordinate.
            var keep = keepOtherAxis ? (horizontal ? n.Y : n.X) : axis;
            moves.Add(horizontal ? (n, along, keep) : (n, keep, along));
        }
        // One CommitMoves for the whole selection, so it undoes as a single step.
        CommitMoves(nodes.Select(n => (n, n.X, n.Y)).ToList(), moves);
    }

    /// <summary>The current arrangement, for a mode not built from inventory.</summary>
    public IReadOnlyList<Placement> ToPlacements() =>
        Nodes.Select(n => new Placement(n.NodeId, n.Opid, n.Label, n.X, n.Y)).ToList();

    [RelayCommand]
    public void Fit() => FitRequested?.Invoke();

    // ------------------------------------------------------- Nudging and undo

    [RelayCommand] private void NudgeLeft() => Nudge(-LabelMetrics.Grid, 0);
    [RelayCommand] private void NudgeRight() => Nudge(LabelMetrics.Grid, 0);
    [RelayCommand] private void NudgeUp() => Nudge(0, -LabelMetrics.Grid);
    [RelayCommand] private void NudgeDown() => Nudge(0, LabelMetrics.Grid);

    /// <summary>
    /// The far nudges move 128 units at a time, and the result is still snapped.
    /// </summary>
    [RelayCommand] private void NudgeLeftFar() => Nudge(-128, 0);
    [RelayCommand] private void NudgeRightFar() => Nudge(128, 0);
    [RelayCommand] private void NudgeUpFar() => Nudge(0, -128);
    [RelayCommand] private void NudgeDownFar() => Nudge(0, 128);

    public void Nudge(int dx, int dy)
    {
        var nodes = Selection.ToList();
        if (nodes.Count == 0) return;
        var before = nodes.Select(n => (n, n.X, n.Y)).ToList();
        var after = before.Select(t => (t.n, t.n.X + dx, t.n.Y + dy)).ToList();
        // Snaps to the grid like any other move, then records the net move once.
        CommitMoves(before, after);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// A new edit discards everything that could have been redone.
    /// </summary>
    private void Record(Edit edit)
    {
        _undo.Push(edit);
        _redo.Clear();
        NotifyHistory();
    }

    private void NotifyHistory()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    public void Undo()
    {
        // Checked again because the method is public and can be called without the command's
        // CanExecute.
        if (_undo.Count == 0) return;
        var edit = _undo.Pop();
        Revert(edit, undo: true);
        _redo.Push(edit);
        NotifyHistory();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    public void Redo()
    {
        if (_redo.Count == 0) return;
        var edit = _redo.Pop();
        Revert(edit, undo: false);
        _undo.Push(edit);
        NotifyHistory();
    }

    /// <summary>Takes an edit back (<paramref name="undo"/>) or applies it again.</summary>
    private void Revert(Edit edit, bool undo)
    {
        switch (edit)
        {
            case GroupEdit group:
                // A group is undone in reverse order, so an added device is removed before the
                // neighbours shifted for it move back.
                foreach (var e in undo ? group.Edits.Reverse() : group.Edits) Revert(e, undo);
                return;
            case MoveEdit move:
                foreach (var (node, fromX, fromY, toX, toY) in move.Moves)
                {
                    node.X = undo ? fromX : toX;
                    node.Y = undo ? fromY : toY;
                }
                break;
            case AddEdit add when undo:
                Nodes.Remove(add.Node);
                Selection.Remove(add.Node);
                if (ReferenceEquals(Selected, add.Node)) Selected = null;
                break;
            case AddEdit add:
                // Redo appends the same node instance at the end of Nodes.
                Nodes.Add(add.Node);
                break;
            case RemoveEdit remove when undo:
                // Put back in index order so every device lands where it was.
                foreach (var (node, index) in remove.Removed.OrderBy(r => r.Index))
                    Nodes.Insert(Math.Min(index, Nodes.Count), node);
                break;
            case RemoveEdit remove:
                foreach (var (node, _) in remove.Removed)
                {
                    Nodes.Remove(node);
                    Selection.Remove(node);
                }
                if (Selected != null && !Nodes.Contains(Selected)) Selected = null;
                break;
        }
        // Moves do not change which devices are on the map, so links stay as they are.
        if (edit is not MoveEdit) RebuildLinks();
        Recheck();
    }

    /// <summary>
    /// Drops everything the user built up. Used when the canvas is about to start over, so undo
    /// never reaches back into a different network.
    /// </summary>
    public void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
        NotifyHistory();
    }

    /// <summary>An adjacency between two devices on the map, for one protocol. <c>IsUp</c> is null when unknown.</summary>
    public sealed record AdjacencyLine(CanvasNode A, CanvasNode B, string Protocol, bool? IsUp, string State);

    private abstract record Edit;

    private sealed record MoveEdit(IReadOnlyList<(CanvasNode Node, int FromX, int FromY, int ToX, int ToY)> Moves) : Edit;

    private sealed record AddEdit(CanvasNode Node) : Edit;

    private sealed record RemoveEdit(IReadOnlyList<(CanvasNode Node, int Index)> Removed) : Edit;

    private sealed record GroupEdit(IReadOnlyList<Edit> Edits) : Edit;
}
