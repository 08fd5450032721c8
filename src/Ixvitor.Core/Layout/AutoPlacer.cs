using Ixvitor.Core.Inventory;
using Ixvitor.Core.Tiers;

namespace Ixvitor.Core.Layout;

/// <summary>Places a newly added node near its placed neighbours while keeping
/// labels 12px apart and existing links clear. Nodes without a placed neighbour
/// go on their tier's row, or on a new row below the map.</summary>
public static partial class AutoPlacer
{
    const int Step = 64;

    public static (int X, int Y) Place(
        IReadOnlyList<PlacedNode> onMap,
        NetworkNode node,
        string label,
        Tier tier,
        NetworkInventory inventory,
        LayoutOptions? options = null)
    {
        options ??= new();
        // Ideal needs at least one placed node, because Min and Max throw on an empty map.
        if (onMap.Count == 0) return (0, 0);
        var (x, y, _) = Ideal(onMap, node, label, tier, inventory, options);
        return NearestSpot(onMap, LinksFor(onMap, node, inventory), node, label, x, y, options);
    }

    /// <summary>As <see cref="Place"/>, but when a node placed under its parents
    /// would land too far from its ideal spot, the nodes on its row from that spot
    /// rightward are pushed aside and the node takes the opened room.</summary>
    public static PlacementResult PlaceWithRoom(
        IReadOnlyList<PlacedNode> onMap,
        NetworkNode node,
        string label,
        Tier tier,
        NetworkInventory inventory,
        LayoutOptions? options = null)
    {
        options ??= new();
        if (onMap.Count == 0) return new(0, 0, Array.Empty<(string, int, int)>());
        var (x, y, routeRow) = Ideal(onMap, node, label, tier, inventory, options);
        var links = LinksFor(onMap, node, inventory);
        var pos = NearestSpot(onMap, links, node, label, x, y, options);
        // Crowded means the node moved more than three steps (192px) sideways or left its intended
        // row.
        bool crowded = Math.Abs(pos.X - x) > 3 * Step || pos.Y != y;
        if (!routeRow || !crowded) return new(pos.X, pos.Y, Array.Empty<(string, int, int)>());

        var band = onMap.Where(n => Math.Abs(n.Y - y) <= 16).ToList();
        var left = band.Where(n => n.X < x).MaxBy(n => n.X);
        // The node stands at least one label spacing right of its nearest left neighbour in the
        // band.
        var spanX = left == null ? x : Math.Max(x, left.X + MinDistance(left.Label, label));
        var right = band.Where(n => n.X >= x).MinBy(n => n.X);
        // The room still missing before the right neighbour. For example, spanX 320, spacing 128
        // and right.X 400 give an overshoot of 48.
        int overshoot = right == null ? 0 : Math.Max(0, spanX + MinDistance(label, right.Label) - right.X);
        foreach (int extra in Enumerable.Range(0, 5))
        {
            // Each further try widens the shift by one more step, up to four extra steps.
            int width = overshoot == 0 ? 0 : LabelMetrics.CeilToSlot(overshoot) + extra * Step;
            // Nodes right of x move on this row and on every row below it, so the rows beneath
            // keep their horizontal relation to it. A width of 0 leaves the map unchanged.
            var trial = onMap.Select(n => width > 0 && n.X >= x && n.Y >= y - 16
                ? n with { X = n.X + width } : n).ToList();
            // A trial is kept only if the node fits at spanX and the shift adds no overlaps or
            // link clashes beyond those the map already has.
            if (!Fits(trial, links, node, label, spanX, y)
                || OverlapChecker.Find(Placements(trial).Select(Item).ToList(), 12).Count
                    > OverlapChecker.Find(Placements(onMap).Select(Item).ToList(), 12).Count
                || LinkClearance.Find(Placements(trial).Append(new Placement(node.NodeId, "new", label, spanX, y)).ToList(), links).Count
                    > LinkClearance.Find(Placements(onMap), links).Count)
                continue;
            // Zip pairs each node with its original, which relies on Select keeping onMap's order.
            // Only the nodes that moved are reported.
            var shifted = trial.Zip(onMap).Where(t => t.First.X != t.Second.X)
                .Select(t => (t.First.Opid, t.First.X, t.First.Y)).ToList();
            return new(spanX, y, shifted);
        }
        // If none of the five widths works, fall back to the nearest spot without pushing
        // anything.
        return new(pos.X, pos.Y, Array.Empty<(string, int, int)>());
    }

    /// <summary>Centre spacing that keeps two labels' boxes 12px apart.</summary>
    static int MinDistance(string a, string b)
        => LabelMetrics.CeilToGrid((LabelMetrics.FootprintWidth(a) + LabelMetrics.FootprintWidth(b)) / 2 + 24);

    static List<(int A, int B)> LinksFor(IReadOnlyList<PlacedNode> onMap, NetworkNode node, NetworkInventory inventory)
    {
        // Only links whose both ends are on the map or are the new node count.
        var ids = onMap.Select(n => n.NodeId).Append(node.NodeId).ToHashSet();
        return inventory.Links.Where(l => ids.Contains(l.A) && ids.Contains(l.B))
            .Select(l => (l.A, l.B)).ToList();
    }

    static List<Placement> Placements(IEnumerable<PlacedNode> nodes)
        => nodes.Select(n => new Placement(n.NodeId, n.Opid, n.Label, n.X, n.Y)).ToList();

    static PlacedItem Item(Placement p) => new(p.Opid, p.Label, p.X, p.Y);

    /// <summary>Nearest spot to the ideal where adding the node keeps every
    /// existing link clear; if <see cref="LinkClearance"/> finds none, the
    /// nearest spot free of overlaps.</summary>
    static (int X, int Y) NearestSpot(
        IReadOnlyList<PlacedNode> onMap, IReadOnlyCollection<(int A, int B)> links,
        NetworkNode node, string label, int x, int y, LayoutOptions options)
    {
        var existing = Placements(onMap);
        var newcomer = new Placement(node.NodeId, "new", label, x, y);
        var clear = LinkClearance.NearestClear(existing, links, newcomer, x, y, 10, 4, 1, false);
        return clear ?? NearestFree(onMap, label, x, y, options);
    }

    /// <summary>The preferred spot for the node, snapped to the grid.
    /// <c>routeRow</c> marks a node placed under its lower-tier neighbours.</summary>
    static (int X, int Y, bool RouteRow) Ideal(
        IReadOnlyList<PlacedNode> onMap, NetworkNode node, string label, Tier tier,
        NetworkInventory inventory, LayoutOptions options)
    {
        // DistinctBy stops ToDictionary from throwing on a repeated NodeId, and the first entry
        // wins.
        var byId = onMap.DistinctBy(n => n.NodeId).ToDictionary(n => n.NodeId);
        var neighbours = inventory.Neighbors(node.NodeId)
            .Select(id => byId.GetValueOrDefault(id)).OfType<PlacedNode>().ToList();
        var sameTier = onMap.Where(n => n.Tier == tier).ToList();
        // With an even count this takes the upper middle: 100, 200, 300, 400 gives 300.
        int? tierY = sameTier.Count > 0 ? Median(sameTier.Select(n => n.Y)) : null;
        bool routeRow = false;

        int x, y;
        var above = neighbours.Where(n => n.Tier < tier).ToList();
        if (above.Count > 0)
        {
            // Under its parents of the lowest tier: centred on them, on its
            // tier's row if that lies below them, else a fixed gap below.
            var top = above.Min(p => p.Tier);
            var parents = above.Where(p => p.Tier == top).ToList();
            x = (int)parents.Average(p => p.X);
            int parentY = parents.Max(p => p.Y);
            // Endpoints always sit a fixed spacing under their parents and ignore any existing
            // tier row.
            y = tier == Tier.Endpoint ? parentY + options.EndpointRowSpacing
                : tierY is { } ty && ty > parentY ? ty
                : parentY + options.BandSpacing;
            routeRow = true;
        }
        else if (neighbours.Count > 0)
        {
            var peer = neighbours.FirstOrDefault(n => n.Tier == tier);
            if (peer != null) { x = peer.X + Step; y = peer.Y; }
            else
            {
                // Higher-tier hub: over its topmost neighbour, on its tier's
                // row or one band above that neighbour.
                var anchor = neighbours.MinBy(n => n.Y)!;
                x = anchor.X; y = tierY ?? anchor.Y - options.BandSpacing;
            }
        }
        else if (tierY is { } row)
        {
            // No placed neighbour: park it on its tier's row, right of
            // everything on it.
            x = sameTier.Max(n => n.X + (int)LabelMetrics.FootprintWidth(n.Label) / 2)
                + (int)LabelMetrics.FootprintWidth(label) / 2 + Step;
            y = row;
        }
        else
        {
            // Its tier has no row yet: start one band below the map,
            // at its left edge.
            x = onMap.Min(n => n.X);
            y = onMap.Max(n => n.Y) + options.BandSpacing;
        }

        return (LabelMetrics.Snap(x), LabelMetrics.Snap(y), routeRow);
    }

    public static (int X, int Y) NearestFree(
        IReadOnlyList<PlacedNode> onMap, string label, int x, int y, LayoutOptions options)
    {
        var others = onMap.Select(n => new PlacedItem(n.Opid, n.Label, n.X, n.Y)).ToList();
        bool Free(int cx, int cy)
        {
            var me = new PlacedItem("new", label, cx, cy);
            return others.All(o => OverlapChecker.Touch(me, o, 12) == null);
        }

        // Row by row downward, widening to both sides along each row.
        for (int row = 0; row < 12; row++)
        for (int ring = 0; ring < 120; ring++)
        {
            // Ring 0, 1, 2, 3, 4 give dx 0, -64, +64, -128, +128, so each row is tried at the
            // ideal x first and then alternately left and right, one step wider each time.
            int dx = (ring + 1) / 2 * Step * (ring % 2 == 0 ? 1 : -1);
            int cy = y + row * options.EndpointRowSpacing;
            if (Free(x + dx, cy)) return (x + dx, cy);
        }
        // If all 12 × 120 spots are taken, the node goes two bands below the lowest node.
        return (x, onMap.Max(n => n.Y) + options.BandSpacing * 2);
    }

    static int Median(IEnumerable<int> values)
    {
        var ordered = values.Order().ToList();
        return ordered[ordered.Count / 2];
    }
}
