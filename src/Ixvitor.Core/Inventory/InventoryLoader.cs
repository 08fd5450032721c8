using System.Net;
using System.Text.Json.Nodes;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Inventory;

/// <summary>
/// Builds a <see cref="NetworkInventory"/> from Orion's topology objects.
/// </summary>
public static class InventoryLoader
{
    private const string Source = "Inventory";

    public static async Task<NetworkInventory> LoadAsync(
        ISwis swis,
        CancellationToken ct = default,
        AppLog? log = null)
    {
        log ??= AppLog.Instance;
        using var _ = Perf.Measure(Perf.Inventory);

        // Older servers may lack some of these columns. Fall back to fewer
        // requested columns rather than failing outright.
        var nodeRows = await QueryWithFallback(
            swis, log, ct,
            "SELECT NodeID, Caption, IPAddress, Vendor, MachineType, Category, InstanceSiteId, Uri FROM Orion.Nodes",
            "SELECT NodeID, Caption, IPAddress, Vendor, MachineType, Uri FROM Orion.Nodes");

        var nodes = nodeRows.Select(ParseNode).ToList();

        IReadOnlyList<JsonObject> linkRows;
        try
        {
            linkRows = await QueryWithFallback(
                swis, log, ct,
                "SELECT SrcNodeID, DestNodeID, LayerType, SrcInterfaceID, DestInterfaceID FROM Orion.TopologyConnections",
                "SELECT SrcNodeID, DestNodeID, LayerType FROM Orion.TopologyConnections");
        }
        catch (SwisRequestException ex)
        {
            // Nodes alone are still a useful picture.
            log.Warning(Source, $"Topology isn't available ({ex.Message}). Devices will be placed without connections.");
            linkRows = Array.Empty<JsonObject>();
        }

        // Interface IDs missing from the leaner query read as 0, so those rows all count as
        // unwired.
        var rows = linkRows.Select(r => (
            A: Int(r["SrcNodeID"]),
            B: Int(r["DestNodeID"]),
            Layer: (string)r["LayerType"]!,
            Wired: Int(r["SrcInterfaceID"]) > 0 || Int(r["DestInterfaceID"]) > 0)).ToList();

        // L3 links without an interface at either end only say that two
        // devices share a subnet. A device in too many of them is taken for
        // the hub of a flat management network, and its links of that kind
        // are dropped; wired links always stay.
        var deduced = DropSubnetHubs(rows, nodes.Count, out var hubs);
        // The rows dropped here are counted as rows.Count - deduced.Count.
        if (hubs.Count > 0)
        {
            var hubNodes = hubs.Select(h => nodes.FirstOrDefault(n => n.NodeId == h)?.Caption ?? h.ToString());
            log.Info(Source, $"Ignored {rows.Count - deduced.Count} L3 links that only share a subnet with {string.Join(", ", hubNodes)} (a flat management network, not routing).");
        }

        // Merged after hub rows are removed, so those rows never reach the merged links.
        var links = NetworkInventory.MergeLinks(deduced);

        var inventory = new NetworkInventory(nodes, links);
        log.Info(Source, $"Loaded {inventory.Nodes.Count} nodes and {inventory.Links.Count} links ({rows.Count} topology rows merged).");
        return inventory;
    }

    /// <summary>
    /// Drops subnet-membership links that belong to a hub: an unwired L3
    /// link is dropped when either end takes part in at least
    /// max(8, <paramref name="nodeCount"/> / 5) distinct such links.
    ///
    /// Also writes out the hubs found, so the caller can report which devices
    /// were discounted.
    /// </summary>
    public static IReadOnlyList<(int A, int B, string LayerType)> DropSubnetHubs(
        IReadOnlyList<(int A, int B, string LayerType, bool Wired)> rows,
        int nodeCount,
        out IReadOnlyList<int> hubs)
    {
        // Floored at eight so small sites don't lose real links.
        var threshold = Math.Max(8, nodeCount / 5);
        // Both directions and Distinct give each end one count per distinct partner, however many
        // duplicate rows exist. Threshold examples: 100 nodes gives 20, 30 nodes gives 8.
        var degree = (from r in rows
                      where IsSubnetOnly(r)
                      from p in new[] { (A: r.A, B: r.B), (A: r.B, B: r.A) }
                      select p)
            .Distinct()
            .GroupBy(p => p.A)
            .ToDictionary(g => g.Key, g => g.Count());
        var found = (from kv in degree where kv.Value >= threshold select kv.Key).ToHashSet();

        hubs = found.ToArray();

        var deduced = new List<(int A, int B, string LayerType)>();
        // Wired and non-L3 rows always stay; an unwired L3 row goes if either end is a hub.
        deduced.AddRange(from r in rows
                         where !IsSubnetOnly(r) || !found.Contains(r.A) && !found.Contains(r.B)
                         select (r.A, r.B, r.LayerType));
        return deduced;
    }

    /// <summary>
    /// The device custom properties Orion has defined, sorted.
    /// </summary>
    public static async Task<IReadOnlyList<string>> CustomPropertiesAsync(
        ISwis swis, CancellationToken ct = default)
    {
        try
        {
            var rows = await swis.QueryAsync(
                "SELECT Field FROM Orion.CustomProperty WHERE TargetEntity = 'Orion.NodesCustomProperties'",
                ct: ct);
            return rows.Select(r => (string?)r["Field"]).OfType<string>().OrderBy(s => s).ToList();
        }
        catch (SwisRequestException)
        {
            // The listing may not be available on a locked-down server.
            return Array.Empty<string>();
        }
    }

    /// <summary>NodeId to that node's value for <paramref name="property"/>.</summary>
    public static async Task<IReadOnlyDictionary<int, string>> CustomPropertyValuesAsync(
        ISwis swis, string property, CancellationToken ct = default)
    {
        // This interpolates into the query, so keep it to letters, digits and
        // underscores.
        if (!property.All(c => char.IsLetterOrDigit(c) || c == '_'))
            throw new ArgumentException("Invalid custom property name.", nameof(property));

        var rows = await swis.QueryAsync(
            $"SELECT NodeID, {property} AS Value FROM Orion.NodesCustomProperties",
            ct: ct);

        // Nodes with a null value are left out.
        return rows
            .Where(r => r["Value"] != null)
            .ToDictionary(r => Int(r["NodeID"]), r => r["Value"]!.ToString()!);
    }

    private static async Task<IReadOnlyList<JsonObject>> QueryWithFallback(
        ISwis swis, AppLog log, CancellationToken ct, params string[] queries)
    {
        // Queries run richest first; the first one that succeeds is returned.
        for (var i = 0; i < queries.Length; i++)
        {
            try
            {
                return await swis.QueryAsync(queries[i], ct: ct);
            }
            catch (SwisRequestException ex) when (i < queries.Length - 1)
            {
                // Columns the server doesn't know about fail the whole query,
                // so run a leaner one. The final attempt propagates instead.
                log.Debug(Source, $"Query not supported on this version, trying a simpler one ({ex.Message}).");
            }
        }
        // Reached only when no queries are passed.
        return Array.Empty<JsonObject>();
    }

    /// <summary>
    /// Without the Category and InstanceSiteId columns (the fallback query), nodes get Unknown and
    /// site 0.
    /// </summary>
    private static NetworkNode ParseNode(JsonObject r) => new(
        Int(r["NodeID"]),
        (string?)r["Caption"] ?? $"Node {Int(r["NodeID"])}",
        (string?)r["IPAddress"],
        (string?)r["Vendor"],
        (string?)r["MachineType"],
        r["Category"] is { } c ? (NodeCategory)Int(c) : NodeCategory.Unknown,
        r["InstanceSiteId"] is { } s ? Int(s) : 0,
        (string?)r["Uri"]);

    private static int Int(JsonNode? node) => Ixvitor.Core.Swis.Json.Int(node, 0);

    internal static bool IsSubnetOnly((int A, int B, string LayerType, bool Wired) r) =>
        !r.Wired && string.Equals(r.LayerType, "L3", StringComparison.OrdinalIgnoreCase);
}
