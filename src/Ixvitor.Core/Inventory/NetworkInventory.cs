using System.Net;

namespace Ixvitor.Core.Inventory;

public sealed record NetworkNode(
    int NodeId, string Caption, string IpAddress, string Vendor,
    string MachineType, NodeCategory Category, int InstanceSiteId, string Uri)
{
    /// <summary>Opaque identifier built from the instance site and the node id.</summary>
    public string Opid => InstanceSiteId + "_Orion.Nodes_" + NodeId;

    public IPAddress? Ip => IPAddress.TryParse(IpAddress, out var ip) ? ip : null;

    /// <summary>Short device name — the DNS name's first label, or the caption itself when it is already a bare name.</summary>
    public string ShortName =>
        Caption.Contains('.') && !IPAddress.TryParse(Caption, out _)
            ? Caption[..Caption.IndexOf('.')]
            : Caption;

    public override string ToString() => Caption;
}

public sealed record NetworkLink(int A, int B, string Layer)
{
    /// <summary>
    /// Any id other than B returns B's partner A, even one not on this link.
    /// </summary>
    public int Other(int nodeId) => nodeId == A ? B : A;
}

/// <summary>Nodes + adjacency, ordered by <see cref="NetworkNode.Caption"/> so path rendering is stable.</summary>
public sealed class NetworkInventory
{
    public IReadOnlyList<NetworkNode> Nodes { get; }
    public IReadOnlyList<NetworkLink> Links { get; }
    public IReadOnlyDictionary<int, NetworkNode> ById { get; }
    private readonly Dictionary<int, List<int>> _neighbors;

    public NetworkInventory(IEnumerable<NetworkNode> nodes, IEnumerable<NetworkLink> links)
    {
        Nodes = nodes.OrderBy(n => n.Caption, StringComparer.OrdinalIgnoreCase).ToList();
        // Throws on a duplicate NodeId.
        ById = Nodes.ToDictionary(n => n.NodeId);
        // Links touching an unknown node are dropped here, so the neighbour indexing below cannot
        // throw.
        Links = links.Where(l => ById.ContainsKey(l.A) && ById.ContainsKey(l.B)).ToList();
        _neighbors = Nodes.ToDictionary(n => n.NodeId, _ => new List<int>());
        foreach (var l in Links)
        {
            _neighbors[l.A].Add(l.B);
            _neighbors[l.B].Add(l.A);
        }
    }

    public IReadOnlyList<int> Neighbors(int nodeId) =>
        _neighbors.TryGetValue(nodeId, out var n) ? n : [];

    public int Degree(int nodeId) => Neighbors(nodeId).Count;

    /// <summary>Nodes whose IP is inside any of the supplied networks (VRF-style scoping); links now dangling are dropped.</summary>
    public NetworkInventory Filter(IReadOnlyCollection<IPNetwork> networks)
    {
        // An empty scope means no filtering, not an empty inventory.
        if (networks.Count == 0) return this;
        // Nodes without a parseable IP are excluded; the constructor drops the links left
        // dangling.
        return new NetworkInventory(
            Nodes.Where(n => n.Ip is { } ip && networks.Any(net => net.Contains(ip))),
            Links);
    }

    /// <summary>Deduplication of parsed adjacency rows; a pair seen from both ends keeps every distinct layer tag.</summary>
    public static IReadOnlyList<NetworkLink> MergeLinks(IEnumerable<(int A, int B, string Layer)> rows)
    {
        var map = new Dictionary<(int, int), string>();
        foreach (var (a, b, layer) in rows)
        {
            // Self-loops are dropped and never reach the adjacency.
            if (a == b) continue;
            // Normalising the pair to (smaller, larger) merges rows seen from either end, so (7,3)
            // and (3,7) share one link.
            var key = a < b ? (a, b) : (b, a);
            var tag = string.IsNullOrWhiteSpace(layer) ? "L2" : layer;
            if (map.TryGetValue(key, out var existing))
            {
                // Tags accumulate once each in arrival order: L2, L3, L2 gives "L2+L3".
                if (!existing.Split('+').Contains(tag)) map[key] = existing + "+" + tag;
            }
            else map[key] = tag;
        }
        return map.Select(kv => new NetworkLink(kv.Key.Item1, kv.Key.Item2, kv.Value)).ToList();
    }
}
