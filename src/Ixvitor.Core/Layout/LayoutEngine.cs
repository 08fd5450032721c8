using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Tiers;

namespace Ixvitor.Core.Layout;

/// <summary>Lays a network out by tier (rows top to bottom in <see cref="Tier"/> order, as
/// <see cref="AutoPlacer"/> reads them) in the shapes the Tidy up menu offers, and pushes
/// overlapping boxes apart.</summary>
public static class LayoutEngine
{
    /// <summary>The gap every overlap check in the app is run with.</summary>
    const double Gap = 12;

    /// <summary>One placement per node of <paramref name="inv"/>, on the grid, none overlapping.
    /// Nodes missing from <paramref name="tiers"/> count as Access, as the workspace shows them.</summary>
    public static IReadOnlyList<Placement> Arrange(
        NetworkInventory inv, IReadOnlyDictionary<int, TierAssignment> tiers, LayoutOptions? options = null)
    {
        using var _ = Perf.Measure(Perf.Layout);
        options ??= new();
        // Returning here keeps Net and Columns off an empty node list, where Max and Average would
        // throw.
        if (inv.Nodes.Count == 0) return [];
        var net = new Net(inv, tiers, options);
        // Radial asks for rows that never wrap, so each tier becomes one ring. Layered wraps tiers
        // at the count Columns picks.
        var at = options.Style switch
        {
            LayoutStyle.Tree => net.Tree(),
            LayoutStyle.Radial => net.Wheel(net.Rows(int.MaxValue)),
            LayoutStyle.Layered => net.Flat(net.Rows(net.Columns())),
            _ => Auto(net, options.TargetAspect),
        };
        // Every style has to return a position for every node id, or this lookup throws.
        var placed = inv.Nodes.Select(n => new Placement(n.NodeId, n.Opid, net.Label[n.NodeId],
            LabelMetrics.Snap(at[n.NodeId].X), LabelMetrics.Snap(at[n.NodeId].Y))).ToList();
        // Built apart already; this only catches what snapping or odd options squeezed together.
        return Resolve(placed, 10);
    }

    /// <summary>Moves boxes off one another, in at most <paramref name="maxPasses"/> passes: of two
    /// touching boxes the later in the list moves, to the nearest free grid cell (sideways first).
    /// The list keeps its order, opids and labels.</summary>
    public static IReadOnlyList<Placement> Resolve(IReadOnlyList<Placement> placements, int maxPasses)
    {
        var ps = placements.ToList();
        for (int pass = 0; pass < maxPasses; pass++)
        {
            var items = ps.Select(Item).ToList();
            // By reference: a map may hold one device twice, and those two items are equal.
            var index = items.Select((it, i) => (it, i))
                .ToDictionary(t => t.it, t => t.i, (IEqualityComparer<PlacedItem>)ReferenceEqualityComparer.Instance);
            // Of each colliding pair only the later index is queued. The set holds an index once,
            // however many pairs it is in.
            var pending = OverlapChecker.Find(items, Gap)
                .Select(c => Math.Max(index[c.A], index[c.B])).ToHashSet();
            if (pending.Count == 0) break;
            // The search reaches further on each pass, for piles a short reach can't clear.
            int reachX = 10 * (pass + 1), reachY = 4 * (pass + 1);
            // Cost is |dx| + 2.5·|dy|, with ties going to fewer rows and then leftmost. (0,0)
            // comes first, and (0,±1) at 2.5 falls between (±2,0) and (±3,0).
            var cells = (from dx in Enumerable.Range(-reachX, 2 * reachX + 1)
                         from dy in Enumerable.Range(-reachY, 2 * reachY + 1)
                         orderby Math.Abs(dx) + 2.5 * Math.Abs(dy), Math.Abs(dy), dx
                         select (dx * LabelMetrics.Grid, dy * LabelMetrics.Grid)).ToList();
            // Ascending order. Each index leaves the set before its search, so it is checked
            // against items already handled this pass, not against those still waiting.
            foreach (var i in pending.Order().ToList())
            {
                pending.Remove(i);
                var me = ps[i];
                // Only what could touch a box somewhere in the search area.
                var near = ps.Where((p, j) => j != i && !pending.Contains(j)
                        && Math.Abs(p.X - me.X) <= reachX * LabelMetrics.Grid + Gap
                            + (LabelMetrics.FootprintWidth(p.Label) + LabelMetrics.FootprintWidth(me.Label)) / 2
                        && Math.Abs(p.Y - me.Y) <= reachY * LabelMetrics.Grid + 96)
                    .Select(Item).ToList();
                // The current cell is tried first and kept if nothing near touches it. If no cell
                // in reach is clear, the item stays put until the next, wider pass.
                foreach (var (dx, dy) in cells)
                {
                    var here = new PlacedItem(me.Opid, me.Label, me.X + dx, me.Y + dy);
                    if (near.Any(o => OverlapChecker.Touch(here, o, Gap) is not null)) continue;
                    ps[i] = me with { X = me.X + dx, Y = me.Y + dy };
                    break;
                }
            }
        }
        return ps;
    }

    static PlacedItem Item(Placement p) => new(p.Opid, p.Label, p.X, p.Y);

    /// <summary>Redundant links read best as rows, a tree as a tree: unless the tree comes out
    /// wider than the wanted shape and rows come nearer it (a wide tier of small fan-outs).</summary>
    static Dictionary<int, (double X, double Y)> Auto(Net net, double aspect)
    {
        var rows = net.Flat(net.Rows(net.Columns()));
        if (!net.IsForest) return rows;
        var tree = net.Tree();
        var treeShape = Shape(tree);
        // Tree wins when it is no wider than the target (shape ≤ 0), or overshoots by no more than
        // rows miss either way: tree 0.4 against rows −0.3 picks rows. The 192 and 96 keep a
        // one-node map off a zero span.
        return treeShape <= 0 || treeShape <= Math.Abs(Shape(rows)) ? tree : rows;

        // Log of width to height over the wanted aspect: 0 is on target, above it too wide.
        double Shape(Dictionary<int, (double X, double Y)> at) => Math.Log(
            (at.Values.Max(p => p.X) - at.Values.Min(p => p.X) + 192)
            / (at.Values.Max(p => p.Y) - at.Values.Min(p => p.Y) + 96) / aspect);
    }

    /// <summary>The network as the styles read it: tiers, labels, column widths and, for the
    /// tree, each node's parent.</summary>
    sealed class Net
    {
        readonly NetworkInventory _inv;
        readonly LayoutOptions _o;
        readonly Dictionary<int, Tier> _tier;
        /// <summary>
        /// One entry per non-root node, each along a real link. IsForest compares this count with
        /// the distinct undirected links.
        /// </summary>
        readonly Dictionary<int, int> _parent = new();
        public readonly Dictionary<int, string> Label;

        public Net(NetworkInventory inv, IReadOnlyDictionary<int, TierAssignment> tiers, LayoutOptions o)
        {
            (_inv, _o) = (inv, o);
            _tier = inv.Nodes.ToDictionary(n => n.NodeId, n => tiers.GetValueOrDefault(n.NodeId)?.Tier ?? Tier.Access);
            Label = inv.Nodes.ToDictionary(n => n.NodeId, o.LabelFor);
            FindParents();
        }

        IEnumerable<IGrouping<Tier, NetworkNode>> ByTier() => _inv.Nodes.GroupBy(n => _tier[n.NodeId]).OrderBy(g => g.Key);

        /// <summary>Width of a node's column: its box plus room to spare, at least
        /// MinColumnSpacing, in whole 64-px slots so centres stay on the grid.</summary>
        int Slot(int id) => LabelMetrics.CeilToSlot(Math.Max(_o.MinColumnSpacing, LabelMetrics.FootprintWidth(Label[id]) + 24));

        /// <summary>Pitch between two rows of one tier.</summary>
        int Pitch(Tier t) => t == Tier.Endpoint ? _o.EndpointRowSpacing : _o.FanOutRowSpacing;

        /// <summary>True when no link is left over once every node has its parent: a tree.</summary>
        public bool IsForest => _inv.Links.Select(l => (Math.Min(l.A, l.B), Math.Max(l.A, l.B))).Distinct().Count() == _parent.Count;

        /// <summary>A node's parent is a neighbour in the nearest tier above it; failing that, a
        /// neighbour of its own tier that leads up (a chain of switches); else it is a root.</summary>
        void FindParents()
        {
            var reached = new HashSet<int>();
            var queue = new Queue<int>();
            foreach (var tier in ByTier())
            {
                foreach (var n in tier)
                {
                    var up = _inv.Neighbors(n.NodeId).Where(v => _tier[v] < tier.Key).ToList();
                    if (up.Count == 0) continue;
                    _parent[n.NodeId] = up.MaxBy(v => _tier[v]);
                    reached.Add(n.NodeId);
                    queue.Enqueue(n.NodeId);
                }
                // Walks same-tier links. Because reached.Add sits inside the filter, each node is
                // marked as it is taken and never gets a second parent.
                void Walk()
                {
                    while (queue.TryDequeue(out var u))
                        foreach (var v in _inv.Neighbors(u).Where(v => _tier[v] == tier.Key && reached.Add(v)))
                        {
                            _parent[v] = u;
                            queue.Enqueue(v);
                        }
                }
                Walk();
                // Anything still unreached has no way up, so it becomes a root with no parent
                // entry and seeds its own walk.
                foreach (var n in tier)
                    if (reached.Add(n.NodeId)) { queue.Enqueue(n.NodeId); Walk(); }
            }
        }

        /// <summary>Tree: each node centred over the span of what hangs off it. Children that
        /// have none of their own fill a grid (EndpointColumns wide for endpoints, MaxFanOut for
        /// the rest); a tier takes as many rows as its deepest chain or grid needs.</summary>
        public Dictionary<int, (double X, double Y)> Tree()
        {
            var kids = _inv.Nodes.ToDictionary(n => n.NodeId, _ => new List<int>());
            foreach (var n in _inv.Nodes)
                if (_parent.TryGetValue(n.NodeId, out var p)) kids[p].Add(n.NodeId);
            var width = new Dictionary<int, int>();
            var x = new Dictionary<int, double>();
            var sub = new Dictionary<int, int>();

            // A node's children as blocks: each child with children of its own alone, the
            // others grouped per tier into a grid.
            List<List<int>> Blocks(int id) => kids[id].Where(k => kids[k].Count > 0).Select(k => new List<int> { k })
                .Concat(kids[id].Where(k => kids[k].Count == 0).GroupBy(k => _tier[k]).Select(g => g.ToList())).ToList();
            int Cols(List<int> block) => Math.Min(block.Count,
                Math.Max(1, _tier[block[0]] == Tier.Endpoint ? _o.EndpointColumns : _o.MaxFanOut));
            // Every cell is as wide as the widest member: five endpoints in four columns, widest
            // 128, gives 4 × 128 = 512.
            int BlockWidth(List<int> block) => Cols(block) * block.Max(Width);
            int Width(int id)
            {
                if (!width.TryGetValue(id, out var w))
                    width[id] = w = Math.Max(Slot(id), Blocks(id).Sum(BlockWidth));
                return w;
            }
            void Place(int id, double left, int row)
            {
                x[id] = left + Width(id) / 2;
                sub[id] = row;
                var blocks = Blocks(id);
                left += (Width(id) - blocks.Sum(BlockWidth)) / 2;
                foreach (var block in blocks)
                {
                    int cols = Cols(block), cell = block.Max(Width);
                    for (int i = 0; i < block.Count; i++)
                    {
                        // A child of another tier starts at row 0 of its own band. i / cols adds
                        // the grid row within the block.
                        var k = block[i];
                        // Under a parent of its own tier a node goes a row lower within that tier.
                        Place(k, left + i % cols * cell + (cell - Width(k)) / 2,
                            (_tier[k] == _tier[id] ? row + 1 : 0) + i / cols);
                    }
                    left += cols * cell;
                }
            }

            double start = 0;
            foreach (var root in ByTier().SelectMany(g => g).Where(n => !_parent.ContainsKey(n.NodeId)))
            {
                Place(root.NodeId, start, 0);
                start += Width(root.NodeId);
            }

            // Each tier's band starts BandSpacing below the last row of the tier above.
            var top = new Dictionary<Tier, double>();
            double y = 0;
            foreach (var tier in ByTier())
            {
                top[tier.Key] = y;
                // With a deepest row index of 2, pitch 96 and BandSpacing 160, the next band
                // starts 2 × 96 + 160 = 352 lower.
                y += tier.Max(n => sub[n.NodeId]) * Pitch(tier.Key) + _o.BandSpacing;
            }
            return _inv.Nodes.ToDictionary(n => n.NodeId,
                n => (x[n.NodeId], top[_tier[n.NodeId]] + sub[n.NodeId] * Pitch(_tier[n.NodeId])));
        }

        /// <summary>How many nodes a row may hold before the tier wraps onto another row, picked
        /// so the whole map comes nearest TargetAspect.</summary>
        public int Columns()
        {
            var counts = ByTier().Select(g => (Tier: g.Key, Count: g.Count())).ToList();
            double slot = _inv.Nodes.Average(n => Slot(n.NodeId));
            return Enumerable.Range(1, counts.Max(c => c.Count)).MinBy(k =>
            {
                double w = counts.Max(c => Math.Min(k, c.Count)) * slot;
                // (c.Count + k − 1) / k is the row count rounded up. One is taken off because the
                // first row adds no pitch; 96 adds one row's height.
                double h = counts.Sum(c => ((c.Count + k - 1) / k - 1) * Pitch(c.Tier))
                           + (counts.Count - 1) * _o.BandSpacing + 96;
                // The log distance scores too wide and too tall by the same factor alike. On a
                // tie, MinBy keeps the smallest k.
                return Math.Abs(Math.Log(w / h / _o.TargetAspect));
            });
        }

        /// <summary>Tier rows, top tier first. Each tier is ordered by where its neighbours above
        /// sit (fewer crossing links); one holding more than <paramref name="perRow"/> nodes is
        /// dealt round-robin onto several rows so each row still spans its parents.</summary>
        public List<(Tier Tier, List<int> Ids)> Rows(int perRow)
        {
            var rows = new List<(Tier, List<int>)>();
            var order = new Dictionary<int, double>();
            foreach (var tier in ByTier())
            {
                // Sorted by the mean position of neighbours in tiers above. Nodes with none get
                // MaxValue and go last, keeping inventory order since OrderBy is stable.
                var ids = tier.Select(n => n.NodeId)
                    .OrderBy(id => _inv.Neighbors(id).Where(order.ContainsKey).Select(v => order[v])
                        .DefaultIfEmpty(double.MaxValue).Average()).ToList();
                int count = (int)Math.Ceiling(ids.Count / (double)perRow);
                for (int r = 0; r < count; r++)
                {
                    // Dealt by index: 7 ids on 3 rows give {0,3,6}, {1,4} and {2,5}, so each row
                    // spans the tier's whole order.
                    var row = ids.Where((_, i) => i % count == r).ToList();
                    // Position along the row in 0..1, for the tier below to sort by.
                    for (int i = 0; i < row.Count; i++) order[row[i]] = (i + 0.5) / row.Count;
                    rows.Add((tier.Key, row));
                }
            }
            return rows;
        }

        double Step(List<(Tier Tier, List<int> Ids)> rows, int i) =>
            rows[i].Tier == rows[i - 1].Tier ? Pitch(rows[i].Tier) : _o.BandSpacing;

        /// <summary>Layered: each row centred on x = 0.</summary>
        public Dictionary<int, (double X, double Y)> Flat(List<(Tier Tier, List<int> Ids)> rows)
        {
            var at = new Dictionary<int, (double, double)>();
            double y = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                if (r > 0) y += Step(rows, r);
                // Slots are multiples of 64, so the half-sum and half-slot are whole multiples of
                // 32 and centres land on the grid.
                double left = -rows[r].Ids.Sum(Slot) / 2;
                foreach (var id in rows[r].Ids)
                {
                    at[id] = (left + Slot(id) / 2, y);
                    left += Slot(id);
                }
            }
            return at;
        }

        /// <summary>Radial: the Core row in the middle (the top row when there is none), each other row
        /// in order a ring around it, wide enough that neighbours on it clear each other whichever way the ring runs there.</summary>
        public Dictionary<int, (double X, double Y)> Wheel(List<(Tier Tier, List<int> Ids)> rows)
        {
            rows = [.. rows.Where(r => r.Tier == Tier.Core), .. rows.Where(r => r.Tier != Tier.Core)];
            var at = new Dictionary<int, (double, double)>();
            double radius = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                // Arc per node: the diagonal of its column and a row's height, so neighbours
                // clear each other sideways, up and down, or both.
                var arcs = rows[r].Ids.Select(id => Math.Sqrt(Slot(id) * (double)Slot(id) + 96 * 96)).ToList();
                double total = arcs.Sum();
                // A lone first-row node sits at the origin. Any other ring takes the radius whose
                // circumference equals its arcs, but at least Step beyond the last ring; a 128-px
                // slot gives an arc of √(128² + 96²) = 160.
                radius = r == 0 ? (arcs.Count == 1 ? 0 : total / (2 * Math.PI))
                    : Math.Max(radius + Step(rows, r), total / (2 * Math.PI));
                // Round the whole ring, each node's share of it in proportion to its arc.
                double angle = -Math.PI / 2;
                for (int i = 0; i < arcs.Count; i++)
                {
                    // Starts at −π/2, which is straight up since y grows downward. Each node sits
                    // at the middle of its share.
                    double mid = angle + Math.PI * arcs[i] / total;
                    at[rows[r].Ids[i]] = (radius * Math.Cos(mid), radius * Math.Sin(mid));
                    angle += 2 * Math.PI * arcs[i] / total;
                }
            }
            return at;
        }
    }
}
