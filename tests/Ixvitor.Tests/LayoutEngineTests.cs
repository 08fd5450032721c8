/*
 * Checks LayoutEngine.Arrange for every layout style on fourteen devices with a redundant core
 * loop, a chain and a wide fan-out. It then checks that Resolve spreads devices piled on one
 * point. Placements are turned into PlacedItem so OverlapChecker can test them.
 */
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Tiers;
using Xunit;

namespace Ixvitor.Tests;

public class LayoutEngineTests
{
    /// <summary>
    /// Name and address come from the id, so id 3 gives device-3.example.net and 10.0.0.3.
    /// </summary>
    static NetworkNode Node(int id) => new(id, $"device-{id}.example.net", $"10.0.0.{id}", "Cisco", "Catalyst", NodeCategory.Network, 1, $"swis://{id}");

    static PlacedItem Item(Placement p) => new(p.Opid, p.Label, p.X, p.Y);

    [Theory]
    [InlineData(LayoutStyle.Auto)]
    [InlineData(LayoutStyle.Tree)]
    [InlineData(LayoutStyle.Layered)]
    [InlineData(LayoutStyle.Radial)]
    public void Arrange_places_every_node_once_apart_and_tier_below_tier(LayoutStyle style)
    {
        // 1 edge, 2 cores (both under the edge: a redundant loop), 2 distribution, 3 access
        // (3 chained off 2), 6 endpoints (5 under one switch, more than a grid row).
        Tier[] tierOf = [Tier.Edge, Tier.Core, Tier.Core, Tier.Distribution, Tier.Distribution,
            Tier.Access, Tier.Access, Tier.Access, .. Enumerable.Repeat(Tier.Endpoint, 6)];
        (int, int)[] links = [(1, 2), (1, 3), (2, 3), (2, 4), (3, 5), (4, 6), (4, 7), (7, 8),
            (6, 9), (6, 10), (6, 11), (6, 12), (6, 13), (8, 14)];
        var inv = new NetworkInventory(Enumerable.Range(1, 14).Select(Node), links.Select(l => new NetworkLink(l.Item1, l.Item2, "L2")));
        // tierOf is zero-based while ids start at 1, hence NodeId - 1.
        var tiers = inv.Nodes.ToDictionary(n => n.NodeId, n => new TierAssignment(n.NodeId, tierOf[n.NodeId - 1], "test"));

        var ps = LayoutEngine.Arrange(inv, tiers, new LayoutOptions { Style = style, UseShortNames = true });

        // The sorted ids must be exactly 1 to 14: none missing and none placed twice.
        Assert.Equal(Enumerable.Range(1, 14), ps.Select(p => p.NodeId).Order());
        Assert.All(ps, p => Assert.Equal(inv.ById[p.NodeId].ShortName, p.Label));
        // Every coordinate must be a multiple of LabelMetrics.Grid.
        Assert.All(ps, p => Assert.True(p.X % LabelMetrics.Grid == 0 && p.Y % LabelMetrics.Grid == 0));
        Assert.Empty(OverlapChecker.Find(ps.Select(Item).ToList(), 12));
        // Rows run down the page; the wheel's rings run outward from the core devices in the middle, the other tiers in order.
        var cores = ps.Where(p => tiers[p.NodeId].Tier == Tier.Core).ToList();
        var (x, y) = (cores.Average(p => p.X), cores.Average(p => p.Y));
        // For Radial, depth is the distance from the cores' mean point; for the other styles it is
        // Y.
        Func<Placement, double> depth = style == LayoutStyle.Radial
            ? p => Math.Sqrt(Math.Pow(p.X - x, 2) + Math.Pow(p.Y - y, 2))
            : p => p.Y;
        var byTier = ps.GroupBy(p => tiers[p.NodeId].Tier)
            .OrderBy(g => style == LayoutStyle.Radial && g.Key == Tier.Core ? -1 : (int)g.Key).ToList();
        Assert.Equal(5, byTier.Count);
        for (int t = 1; t < byTier.Count; t++)
            Assert.True(byTier[t].Min(depth) > byTier[t - 1].Max(depth), $"{byTier[t].Key} is not below {byTier[t - 1].Key}");
    }

    [Fact]
    public void Resolve_spreads_a_pile_keeping_order_and_opids()
    {
        // Nine placements, all at (64, 64).
        var pile = Enumerable.Range(1, 9).Select(i => new Placement(i, $"o{i}", $"switch-{i}", 64, 64)).ToList();

        var ps = LayoutEngine.Resolve(pile, 50);

        // Order and opids must survive the spreading.
        Assert.Equal(pile.Select(p => p.Opid), ps.Select(p => p.Opid));
        Assert.Empty(OverlapChecker.Find(ps.Select(Item).ToList(), 12));
    }
}
