namespace Ixvitor.Core.Inventory;

/// <summary>
/// The named facets an inventory tag can carry, and which of them can be carried as a tag.
/// A tag is a name formed from one of these facets plus a value.
/// </summary>
public static class Facets
{
    /// <summary>Whether the node is responding.</summary>
    public const string Status = "Status";

    /// <summary>The inferred device role. Not carried as a tag.</summary>
    public const string Tier = "Tier";

    /// <summary>The routing adjacencies the node has. Not carried as a tag.</summary>
    public const string Adjacency = "Routing adjacencies";

    /// <summary>The node declares a VRF operationally down. Not carried as a tag.</summary>
    public const string VrfDown = "VRF down";

    /// <summary>The set of VRFs seen on a node.</summary>
    public const string Vrf = "VRF";

    /// <summary>A VLAN seen on a node.</summary>
    public const string Vlan = "VLAN";

    /// <summary>A routing protocol observed on the node.</summary>
    public const string Routing = "Routing protocol";

    /// <summary>The OSPF area the node's interfaces sit in.</summary>
    public const string OspfArea = "OSPF area";

    /// <summary>The local BGP autonomous system.</summary>
    public const string BgpAs = "BGP AS";

    /// <summary>HSRP or VRRP on the node.</summary>
    public const string Redundancy = "HSRP / VRRP";

    /// <summary>The spanning-tree root bridge.</summary>
    public const string StpRoot = "Spanning-tree root";

    /// <summary>The spanning-tree root bridge tie.</summary>
    public const string StpTie = "Root bridge tie";

    /// <summary>The spanning-tree mode the node runs.</summary>
    public const string StpMode = "Spanning-tree mode";

    /// <summary>Device manufacturer.</summary>
    public const string Vendor = "Vendor";

    /// <summary>Device model.</summary>
    public const string Model = "Model";

    /// <summary>Full running image version.</summary>
    public const string OsVersion = "OS version";

    /// <summary>The free-text location of the node.</summary>
    public const string Location = "Location";

    /// <summary>The polling engine the node belongs to.</summary>
    public const string Engine = "Polling engine";

    /// <summary>The all-up bucket of the routing-adjacency filter.</summary>
    public const string AllUp = "All up";

    /// <summary>The some-down bucket of the routing-adjacency filter.</summary>
    public const string SomeDown = "Some down";

    /// <summary>Whether a facet can be carried as a tag.</summary>
    public static bool CanTag(string facet) =>
        facet != Status && facet != Tier && facet != Adjacency && facet != VrfDown;

    /// <summary>Facets in a stable order for the UI and the report.</summary>
    public static readonly string[] Order =
    [
        Status, Tier, Vrf, VrfDown, Vlan, Routing, Adjacency, OspfArea, BgpAs,
        Redundancy, StpRoot, StpTie, StpMode, Vendor, Model, OsVersion, Location, Engine,
    ];
}
