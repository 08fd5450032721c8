using System.Text.Json.Nodes;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.Core.Dependencies;

/// <summary>
/// Builds the planned dependency tree from the discovered topology. A dependency tells
/// SolarWinds which device a device's status depends on, so a parent going down marks its
/// children as unreachable instead of raising a deluge of individual alerts.
///
/// Every node is attached to the BFS tree rooted at a core device. A reachable node hangs
/// off its neighbours one hop closer to the root, or at the same distance with a lower tier
/// number. An endpoint never becomes a parent and hangs off every non-endpoint neighbour.
/// Endpoints are never parents and other parents are never further from the root, so there
/// are no dependency cycles, which SolarWinds rejects. The proposed dependencies follow the
/// real links hop by hop, from endpoints up to their switches and through the switch chain
/// to a core.
/// </summary>
public static class DependencyPlanner
{
    public const string Tag = "Created by Ixvitor";
    const string Source = "Dependencies";

    /// <summary>
    /// The core switch to anchor the dependency tree on: the one a SolarWinds poller
    /// polls from (a device matching a poller IP), so the polled path is what drives the
    /// cascade; else the most connected core; else the most connected switch overall.
    /// In the wizard's current device scope.
    /// </summary>
    /// <returns>The root, or null when no device with links exists in scope.</returns>
    public static NetworkNode? DefaultRoot(NetworkInventory inv,
        IReadOnlyDictionary<int, TierAssignment> tiers,
        IReadOnlyCollection<string> pollerIps)
    {
        // A poller's own device wins, but only if it has links; a device without links can't
        // anchor anything.
        var root = inv.Nodes.FirstOrDefault(n => n.IpAddress != null && pollerIps.Contains(n.IpAddress) && inv.Degree(n.NodeId) > 0);
        if (root is not null) return root;
        // Ties on degree break by caption, so the same inventory always gives the same default
        // root.
        return inv.Nodes.Where(n => tiers.TryGetValue(n.NodeId, out var t) && t.Tier == Tier.Core && inv.Degree(n.NodeId) > 0)
            .OrderByDescending(n => inv.Degree(n.NodeId))
            .ThenBy(n => n.Caption)
            .FirstOrDefault()
               ?? inv.Nodes.Where(TierClassifier.IsNetworkDevice).Where(n => inv.Degree(n.NodeId) > 0)
                   .OrderByDescending(n => inv.Degree(n.NodeId))
                   .ThenBy(n => n.Caption)
                   .FirstOrDefault();
    }

    /// <summary>
    /// The planned parent/child pairs, ordered by the child's distance from the root,
    /// then by its caption.
    /// </summary>
    public static IReadOnlyList<ProposedDependency> Plan(NetworkInventory inv,
        IReadOnlyDictionary<int, TierAssignment> tiers, int rootId)
    {
        using var perf = Perf.Measure(Perf.Dependencies);
        // An unknown root gives an empty plan rather than an error.
        if (!inv.ById.TryGetValue(rootId, out var root)) return [];
        var direction = "to " + root.ShortName;

        bool IsLeaf(int id) => tiers.TryGetValue(id, out var t) && t.Tier == Tier.Endpoint;

        // BFS from the root: its tree distance for every reachable node.
        var dist = new Dictionary<int, int>();
        var q = new Queue<int>();
        // The first visit fixes a node's shortest hop count, and distance 0 marks the root.
        foreach (var seed in new[] { rootId })
        {
            dist[seed] = 0;
            q.Enqueue(seed);
        }
        while (q.Count > 0)
        {
            var id = q.Dequeue();
            // Endpoints get a distance, but the search never continues through them, so no path
            // runs via a server or PC. The root is expanded even when it is an endpoint.
            if (dist[id] > 0 && IsLeaf(id)) continue; // leaves aren't transited
            foreach (var nb in inv.Neighbors(id))
            {
                if (dist.ContainsKey(nb)) continue;
                dist[nb] = dist[id] + 1;
                q.Enqueue(nb);
            }
        }

        // Each reachable non-root node hangs off its neighbours one hop closer to the root,
        // or at the same distance with a lower tier number. An endpoint never becomes the
        // parent of anything and hangs off every reachable non-endpoint neighbour.
        var proposed = new List<ProposedDependency>();
        // Nodes the search never reached get no dependency at all.
        var children = inv.Nodes.Where(n => dist.TryGetValue(n.NodeId, out var d) && d > 0);
        foreach (var child in children)
        {
            var d = dist[child.NodeId];
            var isLeaf = IsLeaf(child.NodeId);
            // A parent must be a reached non-endpoint, and a child may get several. A
            // same-distance parent needs a strictly lower tier number, so two peers never depend
            // on each other. Example: a switch at distance 3 with neighbours at 2, 3 and 4 takes
            // the one at 2, and takes the one at 3 only if that one has a lower tier.
            foreach (var p in inv.Neighbors(child.NodeId).Where(p =>
                         dist.TryGetValue(p, out var pd) && !IsLeaf(p) && (isLeaf || pd < d || (pd == d && Depth(p) < Depth(child.NodeId)))))
            {
                proposed.Add(new(inv.ById[p], child, $"{inv.ById[p].ShortName} is one hop closer {direction}"));
            }
        }
        // Sorting by distance puts each parent's own row before its children's rows.
        return proposed.OrderBy(r => dist[r.Child.NodeId]).ThenBy(r => r.Child.Caption, StringComparer.OrdinalIgnoreCase).ToList();

        // A device without a tier assignment ranks as 3 in the same-distance comparison.
        int Depth(int id) => tiers.TryGetValue(id, out var t) ? (int)t.Tier : 3;
    }

    /// <summary>The IPs of the active SolarWinds polling engines (empty if there are none or the query is refused).</summary>
    public static async Task<IReadOnlyList<string>> PollerIpsAsync(ISwis swis, CancellationToken ct = default)
    {
        try
        {
            // Rows with a null IP are dropped.
            return (await swis.QueryAsync("SELECT IP FROM Orion.Engines", ct: ct)).Select(r => (string?)r["IP"]).OfType<string>().ToList();
        }
        catch (SwisRequestException) // query refused
        {
            return [];
        }
    }

    /// <summary>Every dependency currently in SolarWinds.</summary>
    public static async Task<IReadOnlyList<ExistingDependency>> ExistingAsync(ISwis swis, CancellationToken ct = default) =>
        (await swis.QueryAsync("SELECT Name, ParentUri, ChildUri, AutoManaged, Description, Uri FROM Orion.Dependencies", ct: ct))
        .Select(r => new ExistingDependency((string?)r["Name"] ?? "", (string?)r["ParentUri"] ?? "", (string?)r["ChildUri"] ?? "",
            r["AutoManaged"] is JsonValue j && j.TryGetValue<bool>(out var am) && am, (string?)r["Description"], (string?)r["Uri"] ?? ""))
        .ToList();

    /// <summary>Creates the proposed dependencies, skipping ones that already exist.</summary>
    public static async Task<int> CreateAsync(ISwis swis, IEnumerable<ProposedDependency> deps,
        IReadOnlyList<ExistingDependency> existing, AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        var have = existing.Select(e => (e.ParentUri, e.ChildUri)).ToHashSet();
        int created = 0;
        foreach (var d in deps)
        {
            // Pairs already in SolarWinds are skipped by exact parent and child URI, whoever made
            // them. Devices without a URI can't be linked.
            if (d.Parent.Uri is null || d.Child.Uri is null || have.Contains((d.Parent.Uri, d.Child.Uri))) continue;
            // The description carries Tag, which sets these apart from dependencies made
            // elsewhere.
            await swis.CreateAsync("Orion.Dependencies", new Dictionary<string, object?>
            {
                ["Name"] = d.Name,
                ["ParentUri"] = d.Parent.Uri,
                ["ChildUri"] = d.Child.Uri,
                ["Description"] = $"{Tag} on {DateTime.Now:yyyy-MM-dd}",
            }, ct);
            // Counts only dependencies actually sent, not the ones that were skipped.
            created++;
        }
        log.Success(Source, $"Created {created} dependenc{(created == 1 ? "y" : "ies")}.");
        return created;
    }

    /// <summary>
    /// Removes only what this application created, recognized by the description tag.
    /// Dependencies configured elsewhere in SolarWinds are never touched.
    /// </summary>
    public static async Task<int> DeleteOwnAsync(ISwis swis, IReadOnlyList<ExistingDependency> existing, AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        // Entries without a URI can't be deleted and aren't counted.
        var own = existing.Where(e => e.CreatedByIxvitor && e.Uri.Length > 0).ToList();
        foreach (var d in own)
            await swis.DeleteAsync(d.Uri, ct);
        log.Info(Source, $"Removed {own.Count} Ixvitor-created dependenc{(own.Count == 1 ? "y" : "ies")}.");
        return own.Count;
    }
}
