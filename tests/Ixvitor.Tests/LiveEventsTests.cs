/*
 * Checks how live messages map onto polled topology. LiveState.Adjacencies marks down only the
 * adjacencies a neighbour message names, and LiveState.DownLinks turns a port-down message into
 * the link its port leads to. Ports is a small ISwis that answers any query with one topology
 * connection or one interface and refuses writes.
 */
using System.Text.Json.Nodes;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Swis;
using Xunit;

namespace Ixvitor.Tests;

/// <summary>The rules the editor's live overlay rests on: which adjacency a neighbour message names, which link a port message names.</summary>
public class LiveEventsTests
{
    static readonly DateTime Now = DateTime.UtcNow;

    [Fact]
    public void A_neighbour_message_marks_only_the_adjacency_it_names()
    {
        // Routers 1 and 2 share an OSPF and a BGP session; 3 has one OSPF session with 1.
        Adjacency[] polled =
        [
            new(1, 2, "10.0.0.2", "OSPF", true), new(1, 2, "10.9.9.2", "BGP", true),
            new(2, 1, "10.0.0.1", "OSPF", true), new(2, 1, "10.9.9.1", "BGP", true),
            new(1, 3, "10.0.1.3", "OSPF", true), new(3, 1, "10.0.1.1", "OSPF", true),
        ];
        // Maps a neighbour address to its node; an address not in the table gives null.
        var ips = new Dictionary<string, int> { ["10.0.0.2"] = 2, ["10.9.9.2"] = 2, ["10.0.1.3"] = 3, ["10.0.0.1"] = 1, ["10.0.1.1"] = 1 };
        // Each message is logged by router 1 a minute ago and names the peer's address.
        NetworkEvent Down(string peer) => EventClassifier.Classify(Now.AddMinutes(-1), 1,
            $"%OSPF-5-ADJCHG: Process 1, Nbr {peer} on Gi0/1 from FULL to DOWN, Neighbor Down: Dead timer expired");

        var live = LiveState.Adjacencies(polled, [Down("10.0.0.2"), Down("10.0.1.3")], ip => ips.TryGetValue(ip, out var id) ? id : null, Now);

        // The OSPF row from 1 to 2 and both rows between 1 and 3 go down; the BGP row from 1 to 2
        // and both rows from 2 to 1 stay up.
        Assert.Equal([false, true, true, true, false, false], live.Select(a => a.IsUp));
    }

    /// <summary>Answers a node's links and interfaces, as SolarWinds' stitching does.</summary>
    sealed class Ports(int node, int neighbour, string name, string caption) : ISwis
    {
        public string Host => "test";
        public string User => "test";
        public string? WritesBlockedBy { get; set; }
        /// <summary>
        /// A query naming TopologyConnections gets one link from the node's interface 1 to the
        /// neighbour's interface 2; every other query gets interface 1 with the given name and
        /// caption.
        /// </summary>
        public Task<IReadOnlyList<JsonObject>> QueryAsync(string swql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<JsonObject>>(swql.Contains("TopologyConnections")
                ? [new() { ["SrcNodeID"] = node, ["SrcInterfaceID"] = 1, ["DestNodeID"] = neighbour, ["DestInterfaceID"] = 2 }]
                : [new() { ["InterfaceID"] = 1, ["Name"] = name, ["Caption"] = caption }]);
        public Task UpdateAsync(string uri, IReadOnlyDictionary<string, object?> properties, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string> CreateAsync(string entity, IReadOnlyDictionary<string, object?> properties, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteAsync(string uri, CancellationToken ct = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_port_down_message_marks_the_link_its_port_leads_to()
    {
        // The Name carries the device, the Caption a description, and the port itself a hyphen.
        var ports = await LiveReader.PortNeighborsAsync(new Ports(7, 4, "edge-fw-01·ge-0/0/24", "ge-0/0/24 · Uplink to core-sw-01"), 7);
        // The message names ge-0/0/24, which must match interface 1 through its Name and Caption,
        // since the ifIndex 524 it also carries is not that id.
        var down = EventClassifier.Classify(Now.AddMinutes(-1), 7,
            "mib2d[1822]: SNMP_TRAP_LINK_DOWN: ifIndex 524, ifAdminStatus up(1), ifOperStatus down(2), ifName ge-0/0/24");

        // ports maps node 7's port names to neighbours, so the down port yields the link pair (4,
        // 7).
        Assert.Equal([(4, 7)], LiveState.DownLinks([down], new Dictionary<int, IReadOnlyDictionary<string, int>> { [7] = ports }, Now));
    }
}
