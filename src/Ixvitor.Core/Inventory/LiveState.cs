namespace Ixvitor.Core.Inventory;

/// <summary>
/// The overlay that puts a syslog event above what a poll reported, for the views that must show
/// the two at once.
/// </summary>
public static class LiveState
{
    /// <summary>
    /// How long an event is trusted to describe the state now, counted from the moment it was
    /// logged.
    /// </summary>
    public static readonly TimeSpan Hold = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The adjacency list as it stands now: the poll below, except that a neighbour whose change
    /// arrived as a message is shown by that message and not by the poll.
    /// </summary>
    public static IReadOnlyList<Adjacency> Adjacencies(
        IReadOnlyList<Adjacency> polled, IReadOnlyList<NetworkEvent> events,
        Func<string, int?> nodeOfIp, DateTime nowUtc)
    {
        // Each event is stored under its own end and peer address. It is also stored under the
        // node pair when the address maps to another node, so a message from either end reaches
        // both.
        var latest = new Dictionary<string, NetworkEvent>(StringComparer.OrdinalIgnoreCase);
        // Oldest first, so a later message about the same neighbour overwrites an earlier one.
        // Events without a peer address, or older than Hold, are left out: one logged at 10:00
        // still counts at exactly 10:15 but not a second later.
        foreach (var e in events.Where(e => e.Kind is EventKind.NeighborUp or EventKind.NeighborDown
                                            && e.Peer != null && nowUtc - e.TimeUtc <= Hold)
                                .OrderBy(e => e.TimeUtc))
        {
            var peerId = nodeOfIp(e.Peer!);
            latest[$"{e.NodeId}>{e.Peer}"] = e;
            if (peerId is int peer && peer != e.NodeId) latest[Pair(e.NodeId, peer)] = e;
        }
        // With nothing fresh, the polled list itself is returned.
        if (latest.Count == 0) return polled;
        // By the pair only where it is this end's one adjacency to that peer; else by the address the message named.
        var perPeer = polled.CountBy(a => (a.NodeId, a.PeerId)).ToDictionary();
        return polled.Select(a =>
        {
            // With two adjacencies to one peer, a pair key cannot say which one is meant, so the
            // address named in the message decides instead.
            var key = a.PeerId is int p && perPeer[(a.NodeId, p)] == 1 ? Pair(a.NodeId, p) : $"{a.NodeId}>{a.PeerIp}";
            // Falls back to the address key when the pair key found nothing.
            if (!latest.TryGetValue(key, out var e)
                && !latest.TryGetValue($"{a.NodeId}>{a.PeerIp}", out e)) return a;
            var up = e.Kind == EventKind.NeighborUp;
            // Where poll and message agree, the polled row is left as it is, state text included.
            if (a.IsUp == up) return a;
            return a with
            {
                IsUp = up,
                State = $"{(up ? "Up" : "Down")} by message at "
                      + $"{e.TimeUtc.ToLocalTime():h:mm:ss tt} (SolarWinds hasn't polled it yet)",
            };
        }).ToList();
    }

    /// <summary>
    /// The VRFs each node declares down now, as the live state overlaid on the poll's: the latest
    /// change per VRF within the hold decides membership.
    /// </summary>
    public static IReadOnlyDictionary<int, IReadOnlySet<string>> VrfsDown(
        IReadOnlyDictionary<int, IReadOnlySet<string>> polled, IReadOnlyList<NetworkEvent> events,
        DateTime nowUtc)
    {
        // Copied into new sets, so changes here never reach the polled dictionary.
        var state = polled.ToDictionary(kv => kv.Key,
            kv => new HashSet<string>(kv.Value, StringComparer.OrdinalIgnoreCase));
        foreach (var e in events.Where(e => e.Kind is EventKind.VrfDown or EventKind.VrfUp
                                            && e.Vrf != null && nowUtc - e.TimeUtc <= Hold)
                                .OrderBy(e => e.TimeUtc))
        {
            // Events apply oldest first, so the last one decides. A VrfUp removes a VRF even when
            // the poll reported it down.
            if (!state.TryGetValue(e.NodeId, out var set)) state[e.NodeId] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (e.Kind == EventKind.VrfDown) set.Add(e.Vrf!);
            else set.Remove(e.Vrf!);
        }
        // Nodes left with no VRF down are dropped from the answer.
        return state.Where(kv => kv.Value.Count > 0)
                    .ToDictionary(kv => kv.Key, kv => (IReadOnlySet<string>)kv.Value);
    }

    /// <summary>
    /// The links each node has down now. The verdict is resolved per interface, not per node:
    /// the latest message for each named port decides whether that port is down.
    /// </summary>
    public static IReadOnlySet<(int A, int B)> DownLinks(
        IReadOnlyList<NetworkEvent> events,
        IReadOnlyDictionary<int, IReadOnlyDictionary<string, int>> ports, DateTime nowUtc)
    {
        var latest = new Dictionary<(int Node, string Port), bool>();
        // Only the first port of each message counts, keyed by PortKey. A later message for the
        // same port replaces an earlier one.
        foreach (var e in events.Where(e => e.Kind is EventKind.LinkDown or EventKind.LinkUp
                                            && e.Ports.Count > 0 && nowUtc - e.TimeUtc <= Hold)
                                .OrderBy(e => e.TimeUtc))
            latest[(e.NodeId, EventClassifier.PortKey(e.Ports[0]))] = e.Kind == EventKind.LinkDown;

        var down = new HashSet<(int, int)>();
        // A link is down when either end's latest message says its port is down; an up on the far
        // end does not clear it. Ports with no known neighbour are dropped. The pair is stored
        // smaller id first, so 7–3 and 3–7 are one link.
        foreach (var ((node, port), isDown) in latest)
            if (isDown && ports.TryGetValue(node, out var local)
                && local.TryGetValue(port, out var other))
                down.Add((Math.Min(node, other), Math.Max(node, other)));
        return down;
    }

    /// <summary>The two node ids as one key, in a fixed order so both directions join up.</summary>
    private static string Pair(int a, int b) => a < b ? $"{a}-{b}" : $"{b}-{a}";
}
