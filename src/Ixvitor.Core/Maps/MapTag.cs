using System.Net;
using Ixvitor.Core.Inventory;

namespace Ixvitor.Core.Maps;

/// <summary>Which devices a map should hold: nodes in its subnets, with its property values or through its filter, less the ones put aside.</summary>
public sealed record MapTag(IReadOnlyList<IPNetwork> Subnets, IReadOnlyList<int> Ignored, IReadOnlyList<PropertyMatch>? Properties = null)
{
    public static MapTag Empty { get; } = new([], []);

    /// <summary>
    /// A null list becomes empty, so members never see null.
    /// </summary>
    public IReadOnlyList<PropertyMatch> Properties { get; init; } = Properties ?? [];

    public DeviceFilter Filter { get; init; } = DeviceFilter.None;

    /// <summary>Nothing that produces devices; ignored nodes alone don't make a tag.</summary>
    public bool IsEmpty => Subnets.Count == 0 && Properties.Count == 0 && Filter.IsEmpty;

    public string SubnetsText => string.Join(", ", Subnets);

    /// <summary>
    /// Empty parts are dropped, and an empty tag reads "nothing" even when nodes are ignored.
    /// </summary>
    public string Text => IsEmpty ? "nothing" : string.Join("; ", new[]
        {
            SubnetsText,
            string.Join(", ", Properties),
            Filter.IsEmpty ? "" : Filter.Text,
            Ignored.Count == 0 ? "" : $"{Ignored.Count} ignored",
        }.Where(s => s.Length > 0));

    public bool Matches(NetworkNode n, IReadOnlyDictionary<string, IReadOnlyDictionary<int, string>>? propertyValues, NetworkFacts? facts)
    {
        if (IsEmpty) return false;
        // Subnets are tried first, then properties, then the filter. The first hit wins.
        if (n.Ip is { } ip && Subnets.Any(s => s.Contains(ip))) return true;
        // The stored value is trimmed and compared case-insensitively. p.Value isn't trimmed.
        if (Properties.Any(p => propertyValues?.GetValueOrDefault(p.Name)?.GetValueOrDefault(n.NodeId) is { } v
                                && string.Equals(v.Trim(), p.Value, StringComparison.OrdinalIgnoreCase)))
            return true;
        // Without facts the filter never matches.
        return facts != null && Filter.Matches(n.NodeId, facts);
    }

    /// <summary>
    /// Union runs before Except, so a node named in both lists ends up not ignored. Union also
    /// removes duplicates.
    /// </summary>
    public MapTag WithIgnored(IEnumerable<int> ignore, IEnumerable<int> unignore) =>
        this with { Ignored = Ignored.Union(ignore).Except(unignore).ToList() };

    /// <summary>Puts aside the devices removed from the map (by their opid) and takes back the ones added.</summary>
    public MapTag IgnoreMany(IEnumerable<string> opids, IEnumerable<int> unignoreNodeIds) =>
        WithIgnored(opids.Select(NodeIdOf).Where(id => id > 0), unignoreNodeIds);

    private static int NodeIdOf(string opid)
    {
        int at = opid.LastIndexOf("Orion.Nodes_", StringComparison.Ordinal);
        // For example, "…Orion.Nodes_42" gives 42. Anything without a number gives 0, which
        // IgnoreMany drops.
        return at >= 0 && int.TryParse(opid[(at + "Orion.Nodes_".Length)..], out int id) ? id : 0;
    }
}
