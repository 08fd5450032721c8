/*
 * Checks MapWriter.Plan and MapDiff.Between on small maps built by Map, whose children are devices
 * with just an id and a position.
 */
using System.Text.Json.Nodes;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Maps;
using Xunit;

namespace Ixvitor.Tests;

public class MapChangeTests
{
    static MapProject Map(params (string Id, int X, int Y)[] devices)
    {
        var data = new JsonObject
        {
            ["children"] = new JsonArray(devices.Select(d => (JsonNode)new JsonObject
            {
                ["type"] = MapData.DeviceType,
                ["id"] = d.Id,
                ["elementStencil"] = new JsonObject { ["transform"] = new JsonObject { ["position"] = new JsonObject { ["x"] = d.X, ["y"] = d.Y } } },
            }).ToArray()),
        };
        return new MapProject { ProjectId = "p1", DisplayName = "Site", Uri = "swis://p1", RawData = data.ToJsonString(), Data = data };
    }

    [Fact]
    public void Plan_keeps_the_first_of_a_device_held_twice()
    {
        // Device 1 is held twice at different spots; only the first copy, at (0, 0), counts.
        var map = Map(("1_Orion.Nodes_1", 0, 0), ("1_Orion.Nodes_1", 640, 0), ("1_Orion.Nodes_2", 0, 320));

        var plan = MapWriter.Plan(new MapSummary("Site", "p1", "me"), map,
            [new Placement(1, "1_Orion.Nodes_1", "a", 0, 0), new Placement(3, "1_Orion.Nodes_3", "c", 640, 640)], removeOthers: false);

        // Device 1 matches its first copy, giving no move and one unchanged; device 3 is an add;
        // device 2 stays but is not in the layout, since removeOthers is false.
        Assert.Equal((0, 1, 1, 1), (plan.Moves.Count, plan.Unchanged, plan.Adds.Count, plan.NotInLayout.Count));
    }

    [Fact]
    public void Between_counts_moved_added_and_removed_devices()
    {
        var before = Map(("a", 0, 0), ("b", 64, 0), ("b", 64, 0), ("c", 128, 0));
        var after = Map(("a", 0, 0), ("b", 96, 0), ("d", 0, 128), ("e", 0, 256));

        // b moved from 64 to 96 and counts once though held twice; d and e are added; c is
        // removed.
        Assert.Equal(new MapDiff(1, 2, 1, false), MapDiff.Between(before, after));
        // An identical map gives a diff whose Any is false.
        Assert.False(MapDiff.Between(before, Map(("a", 0, 0), ("b", 64, 0), ("b", 64, 0), ("c", 128, 0))).Any);
    }
}
