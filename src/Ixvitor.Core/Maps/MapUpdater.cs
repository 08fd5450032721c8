using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.Core.Maps;

/// <summary>
/// One button for "the network changed": rebuild the map so finding anything is easy, everything's on it, and everything's wired up.
///
/// It's the twin of <see cref="MapWriter"/>. The writer takes whatever placements you hand it. This decides the placements. It
/// doesn't re-place anything. A device that's already on the map stays where it is. A device that's new comes in through
/// <see cref="AutoPlacer.PlaceWithRoom"/>, so if it would land somewhere that's taken, only the icons in the way move.
/// (A device that's no longer there comes off.)
///
/// And the links, which are the point: new devices that have no dependency yet get one; see
/// <see cref="DeviceDependencies.MakeAutomaticAsync"/>. Existing lines aren't touched.
/// </summary>
public static class MapUpdater
{
    private const string Source = "Update maps";

    /// <summary>
    /// The new positions. Nothing else moves except an icon in the way of a new one. <paramref name="remove"/> is who isn't on
    /// this map any more, so they won't be dragged into the middle of it.
    /// </summary>
    public static IReadOnlyList<Placement> Plan(IReadOnlyList<MapDevice> devices, NetworkInventory inventory,
        IReadOnlyDictionary<int, TierAssignment> tiers, IReadOnlyCollection<NetworkNode> add,
        IReadOnlySet<string> remove, out int madeRoom)
    {
        // A node with no tier assignment is treated as Access.
        Tier TierOf(int id) => tiers.TryGetValue(id, out var t) ? t.Tier : Tier.Access;

        var byOpid = inventory.Nodes.GroupBy(n => n.Opid).ToDictionary(g => g.Key, g => g.First());
        // Each unknown device gets its own id (-1, -2, …), so none collide with each other or with
        // real nodes.
        var unknown = -1;                                    // negative, so it never matches a real node
        var onMap = devices
            .Where(d => !remove.Contains(d.Opid))
            .Select(d => byOpid.TryGetValue(d.Opid, out var n)
                ? new PlacedNode(n.NodeId, d.Opid, n.Caption, d.X, d.Y, TierOf(n.NodeId))
                : new PlacedNode(unknown--, d.Opid, string.IsNullOrWhiteSpace(d.DisplayName) ? d.Opid : d.DisplayName, d.X, d.Y, Tier.Access))
            .ToList();

        // DistinctBy keeps the first position of a repeated Opid, so ToDictionary can't throw.
        var original = onMap.DistinctBy(n => n.Opid).ToDictionary(n => n.Opid, n => (n.X, n.Y));

        var shifted = new HashSet<string>();
        // Adds already on the map are skipped. Tier-then-caption order makes placement repeatable,
        // and each placed add becomes an obstacle for the next.
        foreach (var node in add.Where(n => !onMap.Any(m => m.NodeId == n.NodeId))
                                .OrderBy(n => TierOf(n.NodeId))
                                .ThenBy(n => n.Caption, StringComparer.OrdinalIgnoreCase))
        {
            var result = AutoPlacer.PlaceWithRoom(onMap, node, node.Caption, TierOf(node.NodeId), inventory);
            foreach (var (opid, nx, ny) in result.Shifted)
            {
                var i = onMap.FindIndex(m => m.Opid == opid);
                // A shifted Opid not on the map is ignored.
                if (i < 0) continue;
                onMap[i] = onMap[i] with { X = nx, Y = ny };
                // Only devices that were on the map count as making room. A new device pushed by a
                // later one is still placed as new.
                if (original.ContainsKey(opid)) shifted.Add(opid);
            }
            onMap.Add(new PlacedNode(node.NodeId, node.Opid, node.Caption, result.X, result.Y, TierOf(node.NodeId)));
        }

        // Count the ones that actually moved.
        madeRoom = shifted.Count(o => original[o] != (onMap.First(m => m.Opid == o).X, onMap.First(m => m.Opid == o).Y));
        // Only new devices and moved existing ones become placements. Unmoved devices stay put
        // because WriteAsync runs without removeOthers.
        return onMap
            .Where(m => !original.TryGetValue(m.Opid, out var o) || o != (m.X, m.Y))
            .Select(m => new Placement(m.NodeId, m.Opid, m.Label, m.X, m.Y))
            .ToList();
    }

    public static async Task<MapUpdateResult> ApplyAsync(ISwis swis, MapRepository repo, MapSummary map,
        NetworkInventory inventory, IReadOnlyDictionary<int, TierAssignment> tiers,
        IReadOnlyCollection<NetworkNode> add, IReadOnlySet<string> remove,
        AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;

        // Loaded for planning only. WriteAsync loads the map again itself.
        var loaded = await repo.LoadAsync(map, ct);
        var positions = Plan(MapData.Devices(loaded.Data), inventory, tiers, add, remove, out var madeRoom);

        // Overlaps don't refuse this write. Only Opids in remove come off, and link metrics stay
        // as stored.
        var (backup, plan) = await MapWriter.WriteAsync(repo, map, positions, removeOthers: false, allowCollisions: true, log: log, ct: ct,
            metrics: LinkMetrics.KeepCurrent, remove: remove);

        // A device that already has a dependency stays exactly as it is; every other new device gets one.
        var deps = 0;
        // Dependencies are only looked at when the plan added a device.
        if (plan.Adds.Count > 0)
        {
            // Re-read after the write, so the scope is what the server now holds.
            var onMap = MapData.Devices((await repo.LoadAsync(map, ct)).Data)
                .Select(d => inventory.Nodes.FirstOrDefault(n => n.Opid == d.Opid)?.NodeId ?? 0)
                .Where(id => id > 0).ToHashSet();
            // Automatic dependencies are chosen only among nodes on this map.
            var scope = new NetworkInventory(inventory.Nodes.Where(n => onMap.Contains(n.NodeId)), inventory.Links);
            var existing = await DependencyPlanner.ExistingAsync(swis, ct);
            // Every node in add is considered, including ones Plan found already on the map. Nodes
            // without a Uri are skipped.
            foreach (var device in add.Where(n => n.Uri != null))
            {
                if (existing.Any(e => string.Equals(e.ChildUri, device.Uri, StringComparison.OrdinalIgnoreCase))) continue;
                deps += (await DeviceDependencies.MakeAutomaticAsync(swis, device, scope, tiers, ct)).Created;
            }
        }

        // The removed count is the size of the requested set, not a count of devices actually
        // found on the map.
        log.Success(Source, $"\"{map.DisplayName}\": {plan.Adds.Count} added, {remove.Count} removed, {madeRoom} moved to make room, {deps} dependencies.");
        return new MapUpdateResult(backup, plan.Adds.Count, remove.Count, madeRoom, deps);
    }
}
