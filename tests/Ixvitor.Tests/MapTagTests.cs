/*
 * Checks how MapTags writes a MapTag into a map's description text and reads it back, and when
 * MapTag.Matches accepts a node. Format keeps the user's own lines and replaces any earlier tag
 * line; Parse recovers subnets, properties, filter and ignored ids. Matching is tried by subnet,
 * by property value and by filter facet, and it fails when the tag is empty.
 */
using Xunit;
using System.Net;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Maps;

namespace Ixvitor.Tests;

public class MapTagTests
{
    static readonly NetworkNode Node = new(5, "sw-5", "10.0.0.5", "Cisco", "Catalyst", NodeCategory.Network, 1, "swis://n5");

    [Fact]
    public void Format_then_Parse_gives_the_tag_back_and_keeps_other_lines()
    {
        // The property value holds a comma, a semicolon and a percent sign, and the model value
        // holds a comma and a colon, so Format must escape them for Parse to return them whole.
        var tag = new MapTag([IPNetwork.Parse("10.0.0.0/24"), IPNetwork.Parse("192.168.1.0/24")], [9, 3],
            [new PropertyMatch("Site", "Branch 9, east; 50%")])
        {
            Filter = new DeviceFilter([new FacetMatch(Facets.Vendor, "Cisco"), new FacetMatch(Facets.Model, "C9300, 48:P"),
                new FacetMatch(Facets.Status, "Up")]),     // Status can't be carried as a tag
        };

        string text = MapTags.Format("Our notes\n[Ixvitor] subnets=1.1.1.0/24\n", tag);
        var back = MapTags.Parse(text);

        Assert.StartsWith("Our notes\n", text);
        Assert.Equal(["10.0.0.0/24", "192.168.1.0/24"], back.Subnets.Select(s => s.ToString()));
        Assert.Equal(tag.Properties, back.Properties);
        // Status cannot be stored in a tag, so only the first two criteria come back.
        Assert.Equal(tag.Filter.Criteria.Take(2), back.Filter.Criteria);
        // Ignored was given as 9, 3 and comes back sorted as 3, 9.
        Assert.Equal([3, 9], back.Ignored);
        // Formatting MapTag.Empty over the text leaves nothing that parses as a tag.
        Assert.True(MapTags.Parse(MapTags.Format(text, MapTag.Empty)).IsEmpty);
    }

    [Fact]
    public void Property_lines_as_the_maps_page_shows_them_read_back()
    {
        List<PropertyMatch> props = [new("Site", "Branch 9"), new("City", "a = b")];

        // string.Join uses each PropertyMatch's text form; the value "a = b" contains the
        // separator and still reads back whole.
        Assert.True(MapTags.TryParseProperties(string.Join("\n", props), ["Site", "City"], out var back, out _));
        Assert.Equal(props, back);
    }

    [Theory]
    [InlineData("10.0.0.0/24", null, null, true)]
    [InlineData(null, "branch 9", null, true)]
    [InlineData(null, null, "Cisco", true)]
    [InlineData("10.9.0.0/24", "Branch 1", "Juniper", false)]
    [InlineData(null, null, null, false)]
    public void Matches_by_subnet_property_or_filter_never_when_empty(string? subnet, string? site, string? vendor, bool expected)
    {
        // Node 5 is passed as ignored, yet the first three rows still expect a match, so the
        // ignored list does not block Matches.
        var tag = new MapTag(subnet is null ? [] : [IPNetwork.Parse(subnet)], [Node.NodeId],
            site is null ? null : [new PropertyMatch("Site", site)])
        {
            Filter = new DeviceFilter(vendor is null ? [] : [new FacetMatch(Facets.Vendor, vendor)]),
        };
        // Node 5's Site is "Branch 9". The second row's "branch 9" still matches, so the property
        // comparison ignores case.
        var values = new Dictionary<string, IReadOnlyDictionary<int, string>> { ["Site"] = new Dictionary<int, string> { [5] = "Branch 9" } };
        var facts = new NetworkFacts.Builder().Add(Facets.Vendor, 5, "Cisco").Build();

        Assert.Equal(expected, tag.Matches(Node, values, facts));
    }

    [Fact]
    public void IgnoreMany_turns_opids_into_node_ids()
    {
        // Opids ending in Orion.Nodes_N become node N and the group opid is dropped. Node 9, named
        // in the second list, leaves the result, and node 4, already ignored, appears once: 4 and
        // 12.
        var tag = new MapTag([], [4, 9]).IgnoreMany(["1_Orion.Nodes_12", "1_Orion.Groups_7", "1_Orion.Nodes_4"], [9]);

        Assert.Equal([4, 12], tag.Ignored.Order());
    }
}
