using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Tiers;
using Xunit;

namespace Ixvitor.Tests;

public class AutoPlacerTests
{
    static NetworkNode Node(int id) => new(id, $"dev-{id}", $"10.0.0.{id}", "Cisco", "Catalyst", NodeCategory.Network, 1, $"swis://{id}");

    [Fact]
    public void PlaceWithRoom_lands_on_no_box_and_no_line()
    {
        // The new node's ideal spot (under 1, on the full distribution row at y=256) lies on the 1-2 link, so room must be made.
        List<PlacedNode> onMap =
        [
            new(1, "o1", "dev-1", 0, 0, Tier.Core),
            new(2, "o2", "dev-2", 0, 512, Tier.Access),
            .. new[] { -192, -128, -64, 64, 128, 192 }.Select((x, i) => new PlacedNode(10 + i, $"o{10 + i}", $"dev-{10 + i}", x, 256, Tier.Distribution)),
        ];
        var inv = new NetworkInventory(Enumerable.Range(1, 4).Concat(Enumerable.Range(10, 6)).Select(Node), [new NetworkLink(1, 2, "L2"), new NetworkLink(1, 4, "L2")]);

        var spot = AutoPlacer.PlaceWithRoom(onMap, Node(4), "dev-4", Tier.Distribution, inv);

        var shifted = spot.Shifted.ToDictionary(s => s.Opid);
        var after = onMap.Select(n => shifted.TryGetValue(n.Opid, out var s) ? n with { X = s.X, Y = s.Y } : n).ToList();
        var me = new PlacedItem("new", "dev-4", spot.X, spot.Y);
        Assert.All(after, n => Assert.Null(OverlapChecker.Touch(me, new PlacedItem(n.Opid, n.Label, n.X, n.Y), 12)));
        Assert.False(LinkClearance.OnAnyLink(after.Select(n => new Placement(n.NodeId, n.Opid, n.Label, n.X, n.Y)).ToList(),
            [(1, 2)], spot.X, spot.Y, 4));
    }
}
