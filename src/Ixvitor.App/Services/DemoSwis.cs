/*
 * Implements ISwis in memory. QueryAsync looks for fixed substrings in the SWQL text and returns
 * rows built from static tables of nodes, links, VLANs, routing sessions, configs and events.
 * UpdateAsync, CreateAsync and DeleteAsync change the per-instance map data, descriptions, graph
 * list and dependency list, so later queries read those writes back. Two node estates share one id
 * space, a hand-written one below 200 and a generated one from 2001 upward, and the id ranges also
 * decide addresses, sites, locations and statuses. Query matching takes the first hit in a fixed
 * order, with EventsAnswer and FactsAnswer consulted at set points, so a broad substring test must
 * stay below any narrower test whose text contains it. Each call waits a fixed delay, and each
 * write method first calls EnsureWritable, which throws when WritesBlockedBy is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.App.Services;

/// <summary>
/// In-process stand-in for SWIS so the UI can be explored without an
/// Orion server. Holds a few invented maps and answers the queries the
/// app sends with fixed data.
/// </summary>
public sealed class DemoSwis : ISwis
{
    /// <summary>
    /// Fixed host name; NodeUri and the dependency and map URIs below embed the same name as their
    /// authority.
    /// </summary>
    public string Host => "demo.local";
    /// <summary>
    /// Evaluated on every read, so the reported user follows DemoTour.Active as it changes; the
    /// Orion.Accounts row returns this value as AccountID, and graph owner "demo" is renamed the
    /// same way under the same condition.
    /// </summary>
    public string User => DemoTour.Active ? "netadmin" : "demo";

    /// <summary>
    /// Set by demo mode's Options: the account query then reports the
    /// admin, node management and map management rights as withheld.
    /// </summary>
    public static bool ReadOnlyAccount { get; set; }

    /// <summary>
    /// Why a write must be refused, or null when it is allowed. When it
    /// is set, every write raises a SwisRequestException carrying it, so
    /// the real warning path is the one that runs.
    /// </summary>
    public string? WritesBlockedBy { get; set; }

    /// <summary>
    /// Called at the start of UpdateAsync, CreateAsync and DeleteAsync before any delay or state
    /// change, so a refused write leaves maps, descriptions, graphs and dependencies untouched; the
    /// argument only labels the log line.
    /// </summary>
    private void EnsureWritable(string what)
    {
        if (WritesBlockedBy is not { } blocked)
            return;

        // The refusal is logged before the throw, so it reaches the log even when the caller
        // catches the exception.
        AppLog.Instance.Warning("SWIS", $"Refused {what}: {blocked}");
        throw new SwisRequestException(blocked);
    }

    // ---- state shared by every demo graph ----

    private readonly Dictionary<string, string> _data;
    /// <summary>
    /// Project descriptions keyed by project id; the constructor seeds two, ProjectRow reports null
    /// for the rest, and UpdateAsync adds or replaces entries.
    /// </summary>
    private readonly Dictionary<string, string> _descriptions;
    /// <summary>
    /// Display names swapped in by the Orion.Maps.Graphs branch while DemoTour.Active is true;
    /// project ids not listed here, such as those created at run time, keep their stored name
    /// through GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<string, string> TourNames = new()
    {
        ["MAPS-demo-1"] = "Headquarters",
        ["MAPS-demo-2"] = "Campus Core",
        ["MAPS-demo-3"] = "Branch 1",
        ["MAPS-demo-big"] = "Main Campus",
        ["MAPS-demo-messy"] = "Warehouse",
    };

    // ---- hand-made estate ----
    //
    // A headquarters (router, firewall, core, distribution and access
    // switches, servers) and a branch site behind it.
    private static readonly
        (int Id, string Caption, string Vendor, string Model, int Category)[] BaseNodes =
    {
        (1,   "poller-01",               "Windows",                "Windows Server",    2),
        (2,   "core-rtr-01.example.net", "Cisco",                  "Cisco ISR 4451",    1),
        (3,   "edge-fw-01.example.net",  "Fortinet, Inc.",         "FortiGate 200F",    1),
        (4,   "core-sw-01.example.net",  "Cisco",                  "Catalyst 9500",     1),
        (5,   "core-sw-02.example.net",  "Cisco",                  "Catalyst 9500",     1),
        (6,   "dist-sw-01.example.net",  "Cisco",                  "Catalyst 9300",     1),
        (7,   "dist-sw-02.example.net",  "Juniper Networks, Inc.", "EX4300",            1),
        (8,   "acc-sw-01.example.net",   "Cisco",                  "Catalyst 9200",     1),
        (9,   "acc-sw-02.example.net",   "Cisco",                  "Catalyst 9200",     1),
        (10,  "acc-sw-03.example.net",   "HPE",                    "Aruba 6100",        1),
        (11,  "acc-sw-04.example.net",   "HPE",                    "Aruba 6100",        1),
        (12,  "esx-01",                  "VMware Inc.",            "VMware ESX",        0),
        (13,  "esx-02",                  "VMware Inc.",            "VMware ESX",        0),
        (14,  "file-01",                 "Windows",                "Windows Server",    2),
        (15,  "web-01",                  "net-snmp",               "Linux",             2),
        (16,  "ups-01",                  "APC",                    "Smart-UPS",         0),
        (17,  "printer-2f",              "HP",                     "LaserJet",          0),
        // Branch site.
        (101, "br1-rtr-01.example.net",  "Cisco",                  "Cisco ISR 1100",    1),
        (102, "br1-core-sw-01.example.net", "Cisco",               "Catalyst 9300",     1),
        (103, "br1-acc-sw-01.example.net",  "HPE",                 "Aruba 6100",        1),
        (104, "br1-acc-sw-02.example.net",  "HPE",                 "Aruba 6100",        1),
        (105, "br1-cam-nvr",             "Generic",                "NVR",               0),
    };

    /// <summary>
    /// Undirected node-id pairs of the hand-made estate, 24 in all; the branch site hangs off node
    /// 2 as the chain 101-102-103-104-105, and nodes 1 and 16 have no links.
    /// </summary>
    private static readonly (int A, int B)[] BaseLinks =
    {
        (2, 3), (2, 4), (2, 5),
        (4, 5), (4, 6), (5, 6), (4, 7), (5, 7),
        (6, 8), (6, 9), (7, 10), (10, 11),
        (4, 12), (5, 12), (4, 13), (5, 13),
        (8, 14), (9, 15), (11, 17),
        (2, 101), (101, 102), (102, 103), (103, 104), (104, 105),
    };

    /// <summary>
    /// Sizes of the generated estate; with the two cores they give 2 + 12 + 60 + 326 = 400 nodes,
    /// and BigNodes, BigLinks, BigPlacements and DemoVlans all loop over these constants, so
    /// changing one reshapes all of them together.
    /// </summary>
    private const int BigAccess = 60;
    private const int BigDist = 12;
    private const int BigEndpoints = 326;

    // Id ranges of the generated estate.
    private static int BigCore(int i) => 2001 + i;
    /// <summary>
    /// Consecutive id blocks: cores 2001-2002, distribution 2011-2022, access 2101-2160, endpoints
    /// 3001-3326; the blocks stay disjoint only while BigDist is at most 90 and BigAccess at most
    /// 900, and every generated id being above 2000 is what the IpOf and status rules test for.
    /// </summary>
    private static int BigDistId(int i) => 2011 + i;
    private static int BigAccessId(int i) => 2101 + i;
    private static int BigEndpointId(int i) => 3001 + i;

    /// <summary>
    /// Yields rows in the same tuple shape as BaseNodes, in tier order; captions are one-based and
    /// zero-padded, so access index 0 becomes big-acc-001 and endpoint index 325 becomes ep-0326.
    /// </summary>
    private static IEnumerable<(int, string, string, string, int)> BigNodes()
    {
        for (var i = 0; i < 2; i++)
            yield return (BigCore(i), $"big-core-{i + 1:00}", "Cisco", "Catalyst 9600", 1);
        for (var i = 0; i < BigDist; i++)
            yield return (BigDistId(i), $"big-dist-{i + 1:00}", "Cisco", "Catalyst 9500", 1);
        for (var i = 0; i < BigAccess; i++)
            yield return (BigAccessId(i), $"big-acc-{i + 1:000}", "HPE", "Aruba 6200", 1);
        for (var i = 0; i < BigEndpoints; i++)
            yield return (BigEndpointId(i), $"ep-{i + 1:0000}", "Windows", "Windows 11", 2);
    }

    // A 400-device estate: two linked core switches, a dozen
    // distribution switches each uplinked to both cores, sixty access
    // switches spread over the distribution switches, and 326 endpoints
    // spread round-robin over the access switches.
    private static IEnumerable<(int, int)> BigLinks()
    {
        // The core-to-core link is the first of 1 + 24 + 60 + 326 = 411 generated links.
        yield return (BigCore(0), BigCore(1));
        for (var i = 0; i < BigDist; i++)
        {
            // Each distribution switch is uplinked to both cores, giving 24 links for twelve
            // switches.
            yield return (BigCore(0), BigDistId(i));
            yield return (BigCore(1), BigDistId(i));
        }
        // Access i hangs off distribution i % 12, so access 0, 12, 24, 36 and 48 share
        // distribution 0, five access switches to each distribution switch.
        for (var i = 0; i < BigAccess; i++)
            yield return (BigDistId(i % BigDist), BigAccessId(i));
        // Endpoint i hangs off access i % 60; for example endpoint 125 (id 3126) goes to access 5
        // (id 2106). Since 326 = 5 × 60 + 26, access 0 to 25 get six endpoints and the rest five.
        for (var i = 0; i < BigEndpoints; i++)
            yield return (BigAccessId(i % BigAccess), BigEndpointId(i));
    }

    /// <summary>
    /// Returns (id, x, y) for the big map: one row per tier, the switch tiers 384 apart above y 0,
    /// with access switches 192 apart.
    /// </summary>
    private static IEnumerable<(int, int, int)> BigPlacements()
    {
        // For i = 0 the core x is (−1) × 384 + 60 × 96 = 5376, and for i = 1 it is 6144, so the
        // two cores sit 768 apart around x 5760, half of the 60 × 192 access-row width.
        for (var i = 0; i < 2; i++)
            yield return (BigCore(i), (i * 2 - 1) * 2 * 192 + BigAccess * 96, -768);
        // Distribution switches are spaced five access columns apart (960), so distribution 11
        // sits at x 10560, above access 55.
        for (var i = 0; i < BigDist; i++)
            yield return (BigDistId(i), i * 192 * 5, -384);
        for (var i = 0; i < BigAccess; i++)
            yield return (BigAccessId(i), i * 192, 0);
        // Endpoints sit in their access switch's column, the same i % 60 BigLinks uses, and stack
        // down in rows of 60 spaced 128 apart; endpoint 325 lands at x 25 × 192 = 4800 and y 256 +
        // 5 × 128 = 896.
        for (var i = 0; i < BigEndpoints; i++)
            yield return (BigEndpointId(i), (i % BigAccess) * 192, 256 + (i / BigAccess) * 128);
    }

    // Every demo node: the hand-made estate plus the generated one.
    private static readonly (int Id, string Caption, string Vendor, string Model, int Category)[] DemoNodes =
        [.. BaseNodes, .. BigNodes()];

    /// <summary>
    /// 24 + 411 = 435 links; the TopologyConnections list and COUNT(SrcNodeID) read these, while
    /// DemoNodes (22 + 400 = 422 rows) feeds the node lists and COUNT(NodeID).
    /// </summary>
    private static readonly (int A, int B)[] DemoLinks =
        [.. BaseLinks, .. BigLinks()];

    // Running configs by node id, served from the config archive. Node
    // ids map to NCM node ids via NcmId and to config ids via ConfigId.
    private static readonly Dictionary<int, string> DemoConfigs = new()
    {
        [2] = "hostname core-rtr-01\nvrf definition RED\nvrf definition GUEST\n" +
              "router ospf 1\n network 192.0.2.0 0.0.0.255 area 0\n" +
              "router bgp 65010\n neighbor 198.51.100.11 remote-as 65020\n",
        [4] = "hostname core-sw-01\n" +
              "vlan 10\n name Users\nvlan 20\n name Voice\nvlan 30\n name Servers\nvlan 99\n name Management\n" +
              "spanning-tree mode rapid-pvst\nspanning-tree vlan 10,20 priority 4096\nspanning-tree vlan 30,99 priority 8192\n" +
              "interface Vlan10\n standby 10 ip 192.0.2.1\ninterface Vlan20\n standby 20 ip 192.0.2.129\n" +
              "router ospf 1\n network 192.0.2.0 0.0.0.255 area 0\n",
        [5] = "hostname core-sw-02\n" +
              "vlan 10\n name Users\nvlan 20\n name Voice\nvlan 30\n name Servers\nvlan 99\n name Management\n" +
              "spanning-tree mode rapid-pvst\nspanning-tree vlan 30,99 priority 4096\nspanning-tree vlan 10,20 priority 8192\n" +
              "interface Vlan10\n standby 10 ip 192.0.2.1\ninterface Vlan20\n standby 20 ip 192.0.2.129\n" +
              "router ospf 1\n network 192.0.2.0 0.0.0.255 area 0\n",
        [6] = "hostname dist-sw-01\nvlan 10\nvlan 20\nvlan 30\nvlan 99\n" +
              "spanning-tree mode rapid-pvst\nspanning-tree vlan 99 priority 4096\n" +
              "router ospf 1\n network 192.0.2.0 0.0.0.255 area 0\n",
        [101] = "hostname br1-rtr-01\nvrf definition RED\nrouter bgp 65020\nrouter eigrp 100\n",
        [102] = "hostname br1-core-sw-01\n" +
                "vlan 110\n name Users\nvlan 120\n name Voice\nvlan 199\n name Management\n" +
                "spanning-tree mode rapid-pvst\nspanning-tree vlan 110,120,199 root primary\n" +
                "interface Vlan110\n vrrp 110 ip 198.51.100.1\nrouter eigrp 100\n",
    };

    /// <summary>
    /// Puts the node id, zero-padded to 12 digits, into the last group of a GUID-shaped string, so
    /// node 4 gives a string ending in 000000000004; NCM rows use it as NodeID.
    /// </summary>
    private static string NcmId(int id) => $"00000000-0000-0000-0000-{id:000000000000}";

    /// <summary>
    /// Same padding under a different first group, so a node's config id and NCM node id never
    /// coincide; the config-text query finds configs by searching the SWQL for these strings.
    /// </summary>
    private static string ConfigId(int id) => $"c0000000-0000-0000-0000-{id:000000000000}";

    // Parent/child dependencies; Auto marks those described as created
    // by Ixvitor, the rest were added by hand.
    private static readonly (int Parent, int Child, bool Auto)[] DemoDependencies =
    {
        (2, 4, true), (4, 6, true), (4, 7, true), (5, 6, false),
        (6, 8, true), (6, 9, true), (7, 10, true),
        (2, 3, false),
    };

    // The dependencies as they stand: the list above, then whatever
    // Create, Update and Delete change, so a write reads back.
    private readonly List<JsonObject> _dependencies = DemoDependencies.Select(d => new JsonObject
    {
        ["Name"] = $"dep {d.Parent}-{d.Child}",
        ["ParentUri"] = NodeUri(d.Parent),
        ["ChildUri"] = NodeUri(d.Child),
        ["AutoManaged"] = false,
        ["Description"] = d.Auto
            ? "Created by Ixvitor on 2026-10-09"
            : "added by hand",
        ["Uri"] = $"swis://demo.local/Orion/Orion.Dependencies/DependencyId={d.Parent * 100 + d.Child}",
    }).ToList();

    /// <summary>
    /// Builds one Orion.Maps.Projects row. Data comes from _data, so it reflects the latest
    /// UpdateAsync or CreateAsync for that pid, and an unknown pid throws KeyNotFoundException from
    /// the dictionary indexer. EntityCount, CommitId and GraphDefinition are the same constants for
    /// every map.
    /// </summary>
    private JsonObject ProjectRow(string pid) => new()
    {
        ["ProjectID"] = pid,
        ["Data"] = _data[pid],
        ["GraphDefinition"] = "{\"NodeRules\":[]}",
        ["EntityCount"] = 6,
        ["CommitId"] = 3,
        ["Uri"] = "swis://demo.local/Orion/Orion.Maps.Projects/ProjectID=" + pid,
        ["Description"] = _descriptions.GetValueOrDefault(pid),
    };

    // ---- map data ----

    private static string IpOf(int id) => id switch
    {
        >= 100 and < 200 => $"198.51.100.{id - 100 + 10}",
        >= 200 => $"198.18.{(id - 2000) / 250}.{(id - 2000) % 250 + 1}",
        _ => $"192.0.2.{id + 10}",
    };

    /// <summary>
    /// Node URI keyed by NodeID; node rows return it as Uri, and the seeded dependencies hold
    /// ParentUri and ChildUri in this same form.
    /// </summary>
    private static string NodeUri(int id) => $"swis://demo.local/Orion/Orion.Nodes/NodeID={id}";

    /// <summary>
    /// Adds cells in order, so a repeated name keeps its last value, and a null value is stored as
    /// an explicit JSON null entry rather than left out.
    /// </summary>
    private static JsonObject Row(params (string Name, JsonNode? Value)[] cells)
    {
        var row = new JsonObject();
        foreach (var (name, value) in cells)
            row[name] = value;
        return row;
    }

    /// <summary>
    /// Serializes a map document with one node element per (id, x, y), z fixed at 0, followed by a
    /// "Server room" label. For example, Build((2, 0, 0), (3, 0, 192)) yields three children: two
    /// node elements and the label.
    /// </summary>
    private static string Build(params (int Id, int X, int Y)[] devices)
    {
        var children = new JsonArray();
        foreach (var (id, x, y) in devices)
            children.Add(new JsonObject
            {
                ["id"] = $"0_Orion.Nodes_{id}",
                ["type"] = "NodeType.default",
                ["displayName"] = "",
                ["elementStencil"] = new JsonObject
                {
                    ["transform"] = new JsonObject
                    {
                        ["position"] = new JsonObject { ["x"] = x, ["y"] = y, ["z"] = 0 },
                    },
                },
            });
        // Added after the loop, so the label is the last child of every map, the 400-node one
        // included.
        children.Add(new JsonObject
        {
            ["id"] = "_label-demo",
            ["type"] = "LabelType.default",
            ["displayName"] = "Server room",
            ["elementStencil"] = new JsonObject
            {
                ["transform"] = new JsonObject
                {
                    ["position"] = new JsonObject { ["x"] = 192, ["y"] = 96 },
                },
            },
        });

        // The resulting string is what _data stores and ProjectRow returns as Data.
        return new JsonObject { ["version"] = "4.2.0", ["children"] = children }
            .ToJsonString();
    }

    /// <summary>
    /// Seeds the per-instance state that the write methods change. The static tables above are read
    /// by the methods here but not written by them.
    /// </summary>
    public DemoSwis()
    {
        // Five projects, each key matching a ProjectId in _graphs, so the Graphs and Projects
        // answers agree until a write adds a project to only one of them.
        _data = new()
        {
            ["MAPS-demo-1"] = Build(
                (4, 0, -224), (6, -320, 0), (7, 320, 0),
                (8, -480, 224), (9, -160, 224), (10, 160, 224), (99, 480, 224)),
            ["MAPS-demo-2"] = Build((2, 0, 0), (3, 0, 192)),
            ["MAPS-demo-3"] = Build((102, 32, 32)),
            ["MAPS-demo-big"] = Build(BigPlacements().ToArray()),

            // The headquarters devices placed loosely, with irregular
            // spacing and near-overlaps: the layout Tidy up exists to
            // repair.
            ["MAPS-demo-messy"] = Build(
                (2, 410, 80), (3, 120, 300), (4, 500, 120),
                (5, 70, 40), (6, 380, 260), (7, 90, 420), (8, 260, 140),
                (9, 300, 150), (10, 640, 380), (11, 600, 60),
                (12, 200, 500), (13, 420, 470), (14, 30, 200), (15, 690, 220)),
        };
        // Only these two projects start with a description; the text is returned unchanged through
        // ProjectRow until UpdateAsync replaces it.
        _descriptions = new()
        {
            ["MAPS-demo-3"] = "[Ixvitor] props=Site:Branch%201",
            ["MAPS-demo-1"] = "Demo campus\n[Ixvitor] subnets=192.0.2.0/24; ignore=1,12,13,14,15,16,17",
        };
        // List order is the order the Orion.Maps.Graphs branch returns. Its Count is what
        // COUNT(ProjectID) reports and what CreateAsync uses to number a new GraphID.
        _graphs = new List<(string, string, string)>
        {
            ("Ixvitor Test Map", "MAPS-demo-1", "demo"),
            ("Campus Core", "MAPS-demo-2", "netops"),
            ("Lab Rack", "MAPS-demo-3", "demo"),
            ("Big Campus (400 devices)", "MAPS-demo-big", "demo"),
            ("Messy Campus (try Tidy up)", "MAPS-demo-messy", "demo"),
        };
    }
    
    /// <summary>
    /// Declared after the constructor but assigned in it; CreateAsync appends to it when a project
    /// is created.
    /// </summary>
    private readonly List<(string Name, string ProjectId, string Owner)> _graphs;

    // Display name of the graph whose project the next CREATE adds.
    private string? _pendingGraphName;

    // ---- ISwis ----

    /// <summary>Answers each query from fixed data, matched on text in the SWQL.</summary>
    public async Task<IReadOnlyList<JsonObject>> QueryAsync(
        string swql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken ct = default)
    {
        // Disposed when the method leaves by any path, so the measurement spans the delay and the
        // matching below.
        using var measure = Perf.Measure(Perf.Requests);

        // Fixed latency; a cancelled token ends the call with an OperationCanceledException before
        // any branch is chosen.
        await Task.Delay(350, ct);

        // Consulted first so that its @n-parameterised topology and interface answers win over the
        // plain Orion.TopologyConnections branch below.
        if (EventsAnswer(swql, parameters) is { } eventsAnswer)
            return eventsAnswer;

        // Account metadata: the columns the permission check reads.
        if (swql.Contains("EntityName = 'Orion.Accounts'"))
        {
            // Column names only, one row per name, matching the four columns the next branch
            // fills.
            return new[] { "AccountID", "AllowAdmin", "AllowNodeManagement", "AllowOrionMapsManagement" }
                .Select(n => new JsonObject { ["Name"] = n })
                .ToList();
        }

        // With ReadOnlyAccount set, AllowAdmin and AllowNodeManagement become "N" and
        // AllowOrionMapsManagement becomes false; the first two are strings and the third a
        // boolean, so a reader must handle both shapes.
        if (swql.Contains("FROM Orion.Accounts"))
        {
            return new[]
            {
                new JsonObject
                {
                    ["AccountID"] = User,
                    ["AllowAdmin"] = ReadOnlyAccount ? "N" : "Y",
                    ["AllowNodeManagement"] = ReadOnlyAccount ? "N" : "Y",
                    ["AllowOrionMapsManagement"] = !ReadOnlyAccount,
                },
            };
        }

        // Platform version; the tour shows a release number of its own.
        if (swql.Contains("InstalledModule"))
        {
            return new[] { new JsonObject { ["Version"] = DemoTour.Active ? "2026.2.3" : "2026.1.0 (demo)" } };
        }

        // The counts match the list answers: 422 nodes, 435 links and one per _graphs entry, so a
        // project created at run time raises the third.
        if (swql.Contains("COUNT(NodeID)"))
        {
            return [new JsonObject { ["N"] = DemoNodes.Length }];
        }
        if (swql.Contains("COUNT(SrcNodeID)"))
        {
            return [new JsonObject { ["N"] = DemoLinks.Length }];
        }
        if (swql.Contains("COUNT(ProjectID)"))
        {
            return [new JsonObject { ["N"] = _graphs.Count }];
        }

        // Both texts are needed, so a node query without Caption falls through, for example to the
        // status rollup further down. IPAddress comes from IpOf, and every row reports
        // InstanceSiteId 0.
        if (swql.Contains("FROM Orion.Nodes") && swql.Contains("Caption"))
        {
            return DemoNodes.Select(n => new JsonObject
            {
                ["NodeID"] = n.Id,
                ["Caption"] = n.Caption,
                ["IPAddress"] = IpOf(n.Id),
                ["Vendor"] = n.Vendor,
                ["MachineType"] = n.Model,
                ["Category"] = n.Category,
                ["InstanceSiteId"] = 0,
                ["Uri"] = NodeUri(n.Id),
            }).ToList();
        }

        // Plain link list with every link reported as L2 and no interface ids, unlike the per-node
        // answer in EventsAnswer.
        if (swql.Contains("Orion.TopologyConnections"))
        {
            return DemoLinks.Select(l => new JsonObject
            {
                ["SrcNodeID"] = l.A,
                ["DestNodeID"] = l.B,
                ["LayerType"] = "L2",
            }).ToList();
        }

        // Custom property values: every demo node carries a Site.
        if (swql.Contains("Orion.NodesCustomProperties") && swql.Contains("Site AS Value"))
        {
            // For example, 105 gives Branch 1, 17 gives HQ and 2106 gives Campus; the branch test
            // excludes 100 and 200, but no node has either id.
            return DemoNodes.Select(n => new JsonObject
            {
                ["NodeID"] = n.Id,
                ["Value"] = n.Id is > 100 and < 200 ? "Branch 1"
                    : n.Id < 100 ? "HQ" : "Campus",
            }).ToList();
        }

        // Reached by any custom-property query not taken above, so it lists these two field names
        // whatever the SWQL asks for.
        if (swql.Contains("Orion.CustomProperty"))
        {
            return new[]
            {
                new JsonObject { ["Field"] = "Site" },
                new JsonObject { ["Field"] = "Criticality" },
            };
        }

        // Current UTC time in round-trip format, taken from the local clock on each call.
        if (swql.Contains("GETUTCDATE"))
        {
            return new[] { new JsonObject { ["T"] = DateTime.UtcNow.ToString("O") } };
        }

        // Must be tested before the bare Orion.Engines branch, which would otherwise answer a
        // ServerName query with an address row.
        if (swql.Contains("Orion.Engines") && swql.Contains("ServerName"))
        {
            return new[]
            {
                new JsonObject
                {
                    ["EngineID"] = 1,
                    ["ServerName"] = "demo-sw01",
                    ["ServerType"] = "Primary",
                },
            };
        }

        // Returns the address IpOf gives node 1, the poller-01 entry.
        if (swql.Contains("Orion.Engines"))
        {
            return new[] { new JsonObject { ["IP"] = IpOf(1) } };
        }

        if (swql.Contains("Orion.Dependencies"))
        {
            // Deep clones, so a caller editing a returned row cannot change the stored dependency;
            // no filter is applied, so any query mentioning Orion.Dependencies gets the whole
            // current list.
            return _dependencies.Select(d => d.DeepClone().AsObject()).ToList();
        }

        // Management IP: node 101 answers with 192.0.2.250.
        if (swql.Contains("Orion.NodeIPAddresses"))
        {
            // One fixed row, whatever node the query names.
            return new[] { new JsonObject { ["NodeID"] = 101, ["IPAddress"] = "192.0.2.250" } };
        }

        // VLANs, routing, configs and OS versions.
        if (FactsAnswer(swql, parameters) is { } factsAnswer)
        {
            // FactsAnswer runs only after the node, topology and dependency branches. For entities
            // it does not know, its Metadata.Property branch returns null, which leaves the
            // metadata branches below to answer.
            return factsAnswer;
        }

        // Metadata for the map entities the save path writes.
        if (swql.Contains("Metadata.Entity") && swql.Contains("Orion.Maps"))
        {
            // Both map entities report CanCreate true, so these metadata checks never stop the map
            // writes.
            return
            [
                new JsonObject { ["FullName"] = "Orion.Maps.Graphs", ["CanCreate"] = true },
                new JsonObject { ["FullName"] = "Orion.Maps.Projects", ["CanCreate"] = true },
            ];
        }

        // The pattern matches parameters["e"] against either name, and a null parameters
        // dictionary makes the whole test false.
        if (swql.Contains("Metadata.Property")
            && parameters?["e"] is "Orion.Maps.Graphs" or "Orion.Maps.Projects")
        {
            var entity = (string)parameters["e"]!;
            // Graphs get four columns and projects four; the names match the properties
            // CreateAsync reads (DisplayName, ProjectID, Data).
            var props = entity == "Orion.Maps.Graphs"
                ? new[] { "GraphID", "DisplayName", "ProjectID", "Owner" }
                : new[] { "ProjectID", "Data", "GraphDefinition", "EntityCount" };

            return props.Select(n => new JsonObject { ["Name"] = n }).ToList();
        }

        // LLDP neighbours: any other entity lookup finds the LLDP entity;
        // one remote has no IP address, the other has one.
        if (swql.Contains("Metadata.Entity"))
        {
            // Catches every Metadata.Entity query not taken earlier (the OLM lookup goes to
            // EventsAnswer and the Orion.Routing.% lookup to FactsAnswer) and answers it with this
            // single entity.
            return new[] { new JsonObject { ["FullName"] = "Orion.NodeLldpEntry" } };
        }

        if (swql.Contains("Metadata.Property")
            && parameters?["e"] as string == "Orion.NodeLldpEntry")
        {
            return new[] { "NodeID", "RemoteSystemName", "RemoteIpAddress" }
                .Select(n => new JsonObject { ["Name"] = n }).ToList();
        }

        if (swql.Contains("FROM Orion.NodeLldpEntry"))
        {
            // Node 4's neighbour has a name like node 102's but a null address; node 8's has an
            // address and a name matching no node in DemoNodes.
            return new[]
            {
                new JsonObject { ["NodeID"] = 4, ["RemoteSystemName"] = "br1-core-sw-01.example.net", ["RemoteIpAddress"] = null },
                new JsonObject { ["NodeID"] = 8, ["RemoteSystemName"] = "lobby-ap-07", ["RemoteIpAddress"] = "203.0.113.17" },
            };
        }

        // Active alerts on nodes 8 and 2101.
        if (swql.Contains("Orion.AlertActive"))
        {
            // 2101 is the first generated access switch, so one alert falls inside the big estate.
            return new[] { new JsonObject { ["NodeID"] = 8 }, new JsonObject { ["NodeID"] = 2101 } };
        }

        // Hardware health: id 7 reports faults, 12/14/16/17 have no
        // hardware data.
        if (swql.Contains("Metadata.Property"))
        {
            // Reached only by Metadata.Property queries that no earlier branch took; an entity
            // ending in HardwareInfo gets the info columns, and anything else, a missing entity
            // included, gets the item columns.
            return (parameters?["e"] as string ?? "").EndsWith("HardwareInfo")
                ? new[] { "ID", "NodeID", "Status", "StatusDescription" }
                    .Select(n => new JsonObject { ["Name"] = n }).ToList()
                : new[] { "ID", "HardwareInfoID", "Name", "Status" }
                    .Select(n => new JsonObject { ["Name"] = n }).ToList();
        }

        if (swql.Contains("Orion.HardwareHealth.HardwareInfo"))
        {
            // Reads the node id from the "id" parameter and echoes it as ID; the node with Warning
            // here is the one whose items are listed in the next branch.
            var hid = Convert.ToInt32(parameters!["id"]);
            return hid is 12 or 14 or 16 or 17
                ? Array.Empty<JsonObject>()
                : new[] { new JsonObject
                {
                    ["ID"] = hid,
                    ["Status"] = hid == 7 ? 3 : 1,
                    ["StatusDescription"] = hid == 7 ? "Warning" : "Up",
                } };
        }

        if (swql.Contains("Orion.HardwareHealth.HardwareItem"))
        {
            // Only hardware id 7 has items, both with status 3, the same status the previous
            // branch gives id 7.
            return Convert.ToInt32(parameters!["hid"]) == 7
                ? new[]
                {
                    new JsonObject { ["ItemName"] = "Fan 2", ["Status"] = 3 },
                    new JsonObject { ["ItemName"] = "PSU 1 temperature", ["Status"] = 3 },
                }
                : Array.Empty<JsonObject>();
        }

        // Device-status rollup: a few nodes Down (2), Unreachable (12)
        // or Warning (3), the rest Up (1).
        if (swql.Contains("StatusDescription FROM Orion.Nodes"))
        {
            // Base nodes are chosen by id, and generated nodes (all above 2000) by divisibility
            // tested in the order 37, 41, 23, so an id divisible by two of these takes the first.
            // For example, 2109 = 37 × 57 is Down, 2132 = 41 × 52 is Unreachable and 2116 = 23 ×
            // 92 is Warning.
            return DemoNodes.Select(n => new JsonObject
            {
                ["NodeID"] = n.Id,
                ["Status"] = n.Id == 9 || (n.Id > 2000 && n.Id % 37 == 0) ? 2
                    : n.Id == 10 || (n.Id > 2000 && n.Id % 41 == 0) ? 12
                    : n.Id == 7 || (n.Id > 2000 && n.Id % 23 == 0) ? 3
                    : 1,
                ["StatusDescription"] = (string?)null,
            }).ToList();
        }

        if (swql.Contains("Orion.Maps.Graphs"))
        {
            // Under the tour, owner "demo" becomes "netadmin", matching User, and other owners
            // such as "netops" stay as they are. This branch comes before Orion.Maps.Projects, so
            // a query naming both entities gets graph rows.
            return _graphs.Select(g => new JsonObject
            {
                ["DisplayName"] = DemoTour.Active
                    ? TourNames.GetValueOrDefault(g.ProjectId, g.Name) : g.Name,
                ["ProjectID"] = g.ProjectId,
                ["Owner"] = DemoTour.Active && g.Owner == "demo" ? "netadmin" : g.Owner,
            }).ToList();
        }

        if (swql.Contains("Orion.Maps.Projects"))
        {
            // Optional "pid" parameter; a value that is not a string counts as absent.
            var pid = parameters?.GetValueOrDefault("pid") as string;

            // Without a pid, every project in _data is listed, created ones included; with a pid,
            // only that row is returned, and an unknown pid throws through ProjectRow.
            return pid is null
                ? _data.Keys.Select(ProjectRow).ToList()
                : [ProjectRow(pid)];
        }

        // Any event read: one change twelve days ago, so the Changes
        // tab and device-tooltip Changes panel have content offline.
        if (swql.Contains("Orion.Events"))
        {
            // Every Orion.Events query reaching here gets this same row, whatever it filters on.
            return new[]
            {
                new JsonObject
                {
                    // Recomputed from the clock on each call, in round-trip format.
                    ["NodeID"] = 9,
                    ["T"] = DateTime.UtcNow.AddDays(-12).ToString("o"),
                },
            };
        }

        // Catch-all: a single generic row.
        return new[] { new JsonObject { ["NodeID"] = 1 } };
    }

    /// <summary>
    /// Returns null when no pattern matches, which tells QueryAsync to keep looking; any non-null
    /// list, even an empty one, ends the query.
    /// </summary>
    private static IReadOnlyList<JsonObject>? EventsAnswer(
        string swql, IReadOnlyDictionary<string, object?>? parameters)
    {
        // Taken only when the SWQL names the OLM entity; the lookup then lists it together with
        // Orion.Routing.VRF.
        if (swql.Contains("Metadata.Entity") && swql.Contains("Orion.OLM.LogEntry"))
        {
            return new[]
            {
                Row(("FullName", "Orion.OLM.LogEntry")),
                Row(("FullName", "Orion.Routing.VRF")),
            };
        }
        if (swql.Contains("Metadata.Property")
            && parameters?["e"] as string == "Orion.OLM.LogEntry")
        {
            return new[] { "LogEntryID", "LogEntryTypeID", "NodeID", "DateTime", "Message" }
                .Select(c => Row(("Name", c)))
                .ToList();
        }
        if (swql.Contains("FROM Orion.OLM.LogEntry"))
        {
            // Built from the clock at query time, so the events keep the same ages relative to
            // now. Only NodeID, DateTime and Message are filled.
            return DemoEvents(DateTime.UtcNow)
                .Select(e => Row(
                    ("NodeID", e.Node),
                    ("DateTime", e.Time.ToString("O")),
                    ("Message", e.Message)))
                .ToList();
        }
        // MAC flap ports: node 6's links and interfaces, so the flapping
        // ports can be traced to their neighbours.
        if (swql.Contains("FROM Orion.TopologyConnections") && swql.Contains("@n"))
        {
            // Only node 6 has rows; other nodes, or a missing n (Convert.ToInt32 of null gives 0),
            // get an empty list that still ends the query. Interface 601 leads to node 4 and 603
            // to node 8.
            return Convert.ToInt32(parameters?["n"]) switch
            {
                6 => new[]
                {
                    Row(("SrcNodeID", 6), ("SrcInterfaceID", 601), ("DestNodeID", 4), ("DestInterfaceID", 401)),
                    Row(("SrcNodeID", 5), ("SrcInterfaceID", 501), ("DestNodeID", 6), ("DestInterfaceID", 602)),
                    Row(("SrcNodeID", 6), ("SrcInterfaceID", 603), ("DestNodeID", 8), ("DestInterfaceID", 801)),
                    Row(("SrcNodeID", 6), ("SrcInterfaceID", 604), ("DestNodeID", 9), ("DestInterfaceID", 901)),
                },
                _ => Array.Empty<JsonObject>(),
            };
        }
        if (swql.Contains("FROM Orion.NPM.Interfaces") && swql.Contains("@n"))
        {
            // Interface ids match the topology rows above, so Te1/1/1 and Gi1/0/1, the two ports
            // named in the MACFLAP messages, join to links towards nodes 4 and 8.
            return Convert.ToInt32(parameters?["n"]) switch
            {
                6 => new[]
                {
                    Row(("InterfaceID", 601), ("Name", "Te1/1/1"), ("Caption", "TenGigabitEthernet1/1/1 · Uplink to core-sw-01")),
                    Row(("InterfaceID", 602), ("Name", "Te1/1/2"), ("Caption", "TenGigabitEthernet1/1/2 · Uplink to core-sw-02")),
                    Row(("InterfaceID", 603), ("Name", "Gi1/0/1"), ("Caption", "GigabitEthernet1/0/1 · acc-sw-01")),
                    Row(("InterfaceID", 604), ("Name", "Gi1/0/2"), ("Caption", "GigabitEthernet1/0/2 · acc-sw-02")),
                },
                _ => Array.Empty<JsonObject>(),
            };
        }
        return null;
    }

    /// <summary>
    /// A few OLM messages (vendors' own severity words embedded in the
    /// free text), so the categoriser has genuine noise to filter
    /// offline. Times are offsets from now.
    /// </summary>
    private static IEnumerable<(int Node, DateTime Time, string Message)> DemoEvents(DateTime now)
    {
        // Newest first. The three MACFLAP lines repeat the same host and port pair at 50 seconds,
        // 2 minutes and 3.5 minutes, so the flap appears several times.
        yield return (6, now.AddSeconds(-50),
            "8812 dist-sw-01: %SW_MATM-4-MACFLAP_NOTIF: Host 0050.5600.1a2b in vlan 20 is flapping between port Te1/1/1 and port Gi1/0/1");
        yield return (6, now.AddMinutes(-2),
            "8807 dist-sw-01: %SW_MATM-4-MACFLAP_NOTIF: Host 0050.5600.1a2b in vlan 20 is flapping between port Te1/1/1 and port Gi1/0/1");
        yield return (6, now.AddMinutes(-3.5),
            "8801 dist-sw-01: %SW_MATM-4-MACFLAP_NOTIF: Host 0050.5600.1a2b in vlan 20 is flapping between port Te1/1/1 and port Gi1/0/1");
        yield return (6, now.AddMinutes(-4),
            "8790 dist-sw-01: %SPANTREE-5-TOPOTRAP: Topology Change Trap for vlan 20");
        yield return (2, now.AddMinutes(-5),
            "MPLS-L3VPN-STD-MIB:mplsL3VpnVrfDown : sysUpTime = 41 days, mplsL3VpnVrfOperStatus.5.71.85.69.83.84 = down(2)");
        // This syslog line and the trap one second later describe the same neighbour drop on node
        // 4, in two different message formats.
        yield return (4, now.AddMinutes(-7),
            "5521 core-sw-01: %OSPF-5-ADJCHG: Process 1, Nbr 192.0.2.17 on TenGigabitEthernet1/1/3 from FULL to DOWN, Neighbor Down: Dead timer expired");
        yield return (4, now.AddMinutes(-7).AddSeconds(1),
            "OSPF-TRAP-MIB:ospfNbrStateChange : sysUpTime = 41 days, ospfNbrIpAddr.192.0.2.17.0 = 192.0.2.17, ospfNbrState.192.0.2.17.0 = down(1)");
        yield return (7, now.AddMinutes(-9),
            "mib2d[1822]: SNMP_TRAP_LINK_DOWN: ifIndex 524, ifAdminStatus up(1), ifOperStatus down(2), ifName ge-0/0/24");
        yield return (10, now.AddMinutes(-25),
            "%SPANTREE-5-ROOTCHANGE: Root Changed for vlan 30: New Root Port is 1/1/49. New Root Mac Address is 001a.2b00.0004");
        yield return (8, now.AddMinutes(-50),
            "SNMPv2-MIB:coldStart : sysUpTime = 0 days 0 hours 2 minutes 10.00 seconds");
    }

    /// <summary>
    /// 213 rows in all. Nodes 4 to 7 carry 10, 20, 30 and 99, the access switches either 10/20/99
    /// or 10/30/99, and the branch switches 110, 120 and 199; nodes not listed have no VLANs.
    /// </summary>
    private static IEnumerable<(int Node, int Vlan)> DemoVlans()
    {
        foreach (var id in new[] { 4, 5, 6, 7 })
            foreach (var vlan in new[] { 10, 20, 30, 99 })
                yield return (id, vlan);
        foreach (var id in new[] { 8, 9 })
            foreach (var vlan in new[] { 10, 20, 99 })
                yield return (id, vlan);
        foreach (var id in new[] { 10, 11 })
            foreach (var vlan in new[] { 10, 30, 99 })
                yield return (id, vlan);
        foreach (var id in new[] { 102, 103, 104 })
            foreach (var vlan in new[] { 110, 120, 199 })
                yield return (id, vlan);
        // Each of the 14 generated core and distribution switches carries VLANs 200 to 203.
        foreach (var id in new[] { BigCore(0), BigCore(1) }.Concat(Enumerable.Range(0, BigDist).Select(BigDistId)))
            foreach (var vlan in new[] { 200, 201, 202, 203 })
                yield return (id, vlan);
        for (var i = 0; i < BigAccess; i++)
        {
            yield return (BigAccessId(i), 200);
            // Access i carries 200 plus one of 201 to 203 chosen by i % 3: access 0 gets 201,
            // access 1 gets 202, access 2 gets 203 and access 3 gets 201 again.
            yield return (BigAccessId(i), 201 + i % 3);
        }
    }

    // Routing sessions (protocol 3 = OSPF, 7 = EIGRP, 14 = BGP), each
    // reported from both ends, plus one external BGP peer.
    private static IEnumerable<(int Node, string NeighborIp, int Protocol, int State)> DemoNeighbors()
    {
        // Each tuple is (node a, node b, protocol, state); the state value is copied to
        // ProtocolStatus unchanged.
        var sessions = new[]
        {
            (2, 4, 3, 8), (2, 5, 3, 8), (2, 3, 3, 8), (4, 5, 3, 8),
            (4, 6, 3, 8), (5, 6, 3, 8), (4, 7, 3, 8), (5, 7, 3, 4),
            (2, 101, 14, 6), (101, 102, 7, 1), (BigCore(0), BigCore(1), 3, 8),
        };
        foreach (var (a, b, protocol, state) in sessions)
        {
            // Each end reports the other end's address from IpOf. Ids below 100 add 10 to the last
            // octet, ids 100 to 199 use id − 90 in the branch range, and generated ids split id −
            // 2000 into a third octet (quotient by 250) and a fourth (remainder + 1); for example,
            // 2270 gives third octet 1 and fourth 21.
            yield return (a, IpOf(b), protocol, state);
            yield return (b, IpOf(a), protocol, state);
        }
        // One-sided: the peer address belongs to no node here, so only node 2 reports this
        // session.
        yield return (2, "203.0.113.1", 14, 3);
        // Each distribution switch peers with both cores in both directions, 48 rows; with 22 rows
        // from the session list and the external peer, that makes 71 in all.
        for (var i = 0; i < BigDist; i++)
        {
            foreach (var core in new[] { BigCore(0), BigCore(1) })
            {
                yield return (core, IpOf(BigDistId(i)), 3, 8);
                yield return (BigDistId(i), IpOf(core), 3, 8);
            }
        }
    }

    /// <summary>
    /// Same contract as EventsAnswer (null means no match), covering VLAN, routing, VRF, NCM config
    /// and OS-version queries.
    /// </summary>
    private static IReadOnlyList<JsonObject>? FactsAnswer(
        string swql, IReadOnlyDictionary<string, object?>? parameters)
    {
        // The percent sign is compared as literal text, so only SWQL containing exactly this
        // pattern gets the six entities.
        if (swql.Contains("Metadata.Entity") && swql.Contains("Orion.Routing.%"))
        {
            return new[]
                {
                    "Orion.NodeVlans", "Orion.Routing.Neighbors", "Orion.Routing.RoutingProtocol",
                    "Orion.Routing.VRF", "NCM.ConfigArchive", "NCM.NodeProperties",
                }
                .Select(n => Row(("FullName", n)))
                .ToList();
        }
        // Stops here only for the six entities listed; for any other, columns is null, the method
        // returns null and QueryAsync continues.
        if (swql.Contains("Metadata.Property"))
        {
            string[]? columns = (parameters?["e"] as string) switch
            {
                "Orion.NodeVlans" => new[] { "NodeID", "VlanId" },
                "Orion.Routing.Neighbors" => new[] { "NeighborID", "NodeID", "NeighborIP", "ProtocolID", "ProtocolStatus", "IsDeleted" },
                "Orion.Routing.RoutingProtocol" => new[] { "ProtocolID", "DisplayName" },
                "Orion.Routing.VRF" => new[] { "NodeID", "Name", "RouteDistinguisher", "Status" },
                "NCM.ConfigArchive" => new[] { "ConfigID", "NodeID", "ConfigType", "DownloadTime", "Config" },
                "NCM.NodeProperties" => new[] { "NodeID", "CoreNodeID" },
                _ => null,
            };
            return columns?.Select(c => Row(("Name", c))).ToList();
        }
        if (swql.Contains("FROM Orion.NodeVlans"))
        {
            return DemoVlans()
                .Select(x => Row(("NodeID", x.Node), ("VlanId", x.Vlan)))
                .ToList();
        }
        if (swql.Contains("FROM Orion.Routing.VRF"))
        {
            return new[]
            {
                Row(("NodeID", 2), ("Name", "RED"), ("Status", 1)),
                Row(("NodeID", 2), ("Name", "GUEST"), ("Status", 2)),
                Row(("NodeID", 101), ("Name", "RED"), ("Status", 1)),
            };
        }
        if (swql.Contains("FROM Orion.Routing.RoutingProtocol"))
        {
            return new[]
            {
                Row(("ProtocolID", 3), ("DisplayName", "OSPF")),
                Row(("ProtocolID", 7), ("DisplayName", "EIGRP")),
                Row(("ProtocolID", 14), ("DisplayName", "BGP")),
            };
        }
        if (swql.Contains("FROM Orion.Routing.Neighbors"))
        {
            return DemoNeighbors()
                .Select(x => Row(
                    ("NodeID", x.Node),
                    ("NeighborIP", x.NeighborIp),
                    ("ProtocolID", x.Protocol),
                    ("ProtocolStatus", x.State),
                    ("IsDeleted", false)))
                .ToList();
        }
        if (swql.Contains("FROM NCM.NodeProperties"))
        {
            // Maps each NcmId back to its core node id, one row for each of the six nodes in
            // DemoConfigs.
            return DemoConfigs.Keys
                .Select(id => Row(("NodeID", NcmId(id)), ("CoreNodeID", id)))
                .ToList();
        }
        // Must come before the next branch, whose text this one contains. Returns only configs
        // whose ConfigId string appears in the SWQL, so node 101's config comes back only when its
        // id is named, and a query naming no known id gets an empty list.
        if (swql.Contains("ConfigID, Config FROM NCM.ConfigArchive"))
        {
            return DemoConfigs
                .Where(kv => swql.Contains(ConfigId(kv.Key)))
                .Select(kv => Row(("ConfigID", ConfigId(kv.Key)), ("Config", kv.Value)))
                .ToList();
        }
        if (swql.Contains("FROM NCM.ConfigArchive"))
        {
            // Archive listing without config text: one row for each of the six nodes with a
            // config, all with the same download time.
            return DemoConfigs.Keys
                .Select(id => Row(
                    ("ConfigID", ConfigId(id)),
                    ("NodeID", NcmId(id)),
                    ("DownloadTime", "2026-10-30T02:00:00")))
                .ToList();
        }
        if (swql.Contains("IOSVersion"))
        {
            // Only category 1 nodes get rows: ids 2 to 11, 101 to 104 and the 74 generated
            // switches. A model matching none of the release arms, such as those of nodes 10 and
            // 11, takes the default.
            return DemoNodes
                .Where(n => n.Category == 1)
                .Select(n =>
                {
                    var release = n.Model switch
                    {
                        var m when m.StartsWith("Catalyst") => "17.9.4a",
                        var m when m.StartsWith("Cisco ISR") => "17.6.5",
                        var m when m.StartsWith("FortiGate") => "7.2.8",
                        "EX4300" => "22.4R3",
                        _ => "10.13.1000",
                    };
                    // Arms are tried in order, so 9 gives HQ IDF-2, 104 gives Branch 1, 2101 gives
                    // Campus and 4 gives HQ MDF.
                    var location = n.Id switch
                    {
                        >= 100 and < 200 => "Branch 1",
                        >= 200 => "Campus",
                        >= 8 and <= 11 => "HQ IDF-2",
                        _ => "HQ MDF",
                    };
                    // EngineID 1 is the only engine the Orion.Engines answer reports.
                    return Row(
                        ("NodeID", n.Id),
                        ("IOSVersion", release),
                        ("Location", location),
                        ("EngineID", 1));
                })
                .ToList();
        }
        return null;
    }

    /// <summary>
    /// Dependency URIs are matched first, by exact string; any other URI is treated as a project
    /// URI.
    /// </summary>
    public async Task UpdateAsync(
        string uri,
        IReadOnlyDictionary<string, object?> properties,
        CancellationToken ct = default)
    {
        EnsureWritable($"UPDATE {uri}");

        await Task.Delay(400, ct);

        if (_dependencies.Find(d => (string?)d["Uri"] == uri) is { } dependency)
        {
            // Each value is serialized with System.Text.Json and replaces or adds that field, so
            // an update can add fields the seeded rows lack.
            foreach (var (name, value) in properties)
                dependency[name] = JsonSerializer.SerializeToNode(value);
            return;
        }

        // The project id is the last part of the URI; the description
        // is kept alongside the data.
        var pid = uri[(uri.LastIndexOf('=') + 1)..];

        // The pid is the text after the last '=', so …/ProjectID=MAPS-demo-3 gives MAPS-demo-3,
        // and a URI without '=' gives the whole string because LastIndexOf returns −1. A null
        // Description is stored as an empty string.
        if (properties.TryGetValue("Description", out var desc))
            _descriptions[pid] = (string?)desc ?? "";

        // Data is cast to string. The indexer adds the key if it is missing, so an unknown pid
        // gains map data without a row in _graphs.
        if (properties.TryGetValue("Data", out var data))
            _data[pid] = (string)data!;
    }

    /// <summary>
    /// Only dependencies, graphs and projects change state; any other entity just receives a
    /// generated URI.
    /// </summary>
    public async Task<string> CreateAsync(
        string entity,
        IReadOnlyDictionary<string, object?> properties,
        CancellationToken ct = default)
    {
        EnsureWritable($"CREATE {entity}");

        await Task.Delay(150, ct);

        if (entity == "Orion.Dependencies")
        {
            // The N-format GUID keeps created URIs apart from the seeded ones, whose ids are
            // parent × 100 + child, such as 204 for the 2-4 dependency.
            var uri = $"swis://demo.local/Orion/Orion.Dependencies/DependencyId={Guid.NewGuid():N}";
            // Defaults are set first, so a property of the same name supplied by the caller
            // replaces them.
            var dependency = new JsonObject { ["AutoManaged"] = false, ["Uri"] = uri };
            foreach (var (name, value) in properties)
                dependency[name] = JsonSerializer.SerializeToNode(value);
            _dependencies.Add(dependency);
            return uri;
        }

        // A graph create only records its name and returns the next GraphID, for example 6 when
        // five graphs exist. The graph enters _graphs when its project is created, so the graph
        // must be created before the project; the DisplayName key must be present.
        if (entity == "Orion.Maps.Graphs")
        {
            _pendingGraphName = (string?)properties["DisplayName"];
            var gid = _graphs.Count + 1;

            return $"swis://demo.local/Orion/Orion.Maps.Graphs/GraphID={gid}";
        }

        if (entity == "Orion.Maps.Projects")
        {
            // A project without a string ProjectID is ignored. Otherwise its Data must be a string
            // and is stored, and a graph row is added under the pending name, or under the pid if
            // no graph name was recorded, with owner "demo".
            if (properties["ProjectID"] is string pid)
            {
                _data[pid] = (string)properties["Data"]!;
                _graphs.Add((_pendingGraphName ?? pid, pid, "demo"));
            }
        }

        // Projects and any other entity get this generic URI; it is not stored, so nothing can
        // later look it up.
        return $"swis://demo.local/Orion/{entity}/Id={Guid.NewGuid():N}";
    }

    /// <summary>
    /// Not async, so a refused delete throws from the call itself rather than through the returned
    /// task. The dependency is removed at once, the delay only holds the caller, and a URI matching
    /// no dependency, a project URI included, changes nothing.
    /// </summary>
    public Task DeleteAsync(string uri, CancellationToken ct = default)
    {
        EnsureWritable($"DELETE {uri}");

        _dependencies.RemoveAll(d => (string?)d["Uri"] == uri);

        return Task.Delay(150, ct);
    }
}
