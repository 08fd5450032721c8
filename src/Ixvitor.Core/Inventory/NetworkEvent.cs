/*
 * Turns one syslog line or SNMP trap text into a NetworkEvent record. Classify tests a fixed
 * sequence of vendor-message patterns, and the first one that matches decides the event kind. Each
 * branch then pulls out the VLAN, ports, peer or VRF it needs and builds a one-line summary. Port
 * names go through Short so that long and abbreviated IOS spellings agree, and PortKey reduces
 * them further to a comparison key. For neighbour events, whether the state counts as up or down
 * is decided by NetworkFactsLoader.IsUp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixvitor.Core.Inventory;

/// <summary>One change or observation that happened on the network (a flapping port, a
/// neighbour going down, a propagated topology change…), with the details parsed out of
/// the message.</summary>
public sealed record NetworkEvent(
    DateTime TimeUtc,
    int NodeId,
    EventKind Kind,
    string Summary,
    string Message)
{
    /// <summary>VLAN the event applies to, when the message says which one.</summary>
    public int? Vlan { get; init; }

    /// <summary>Port(s) involved, in short Cisco-IOS form.</summary>
    public IReadOnlyList<string> Ports { get; init; } = Array.Empty<string>();

    /// <summary>VRF involved, if any (BGP/VRF down…).</summary>
    public string? Vrf { get; init; }

    /// <summary>Peer address for adjacency events (OSPF/BGP neighbour address).</summary>
    public string? Peer { get; init; }

    /// <summary>Came in as an SNMP trap (otherwise it's syslog).</summary>
    public bool IsTrap { get; init; }

    /// <summary>
    /// True for the failure kinds listed; any other kind, including the matching up or recovered
    /// kinds, TopologyChange and Other, is not a problem.
    /// </summary>
    public bool IsProblem => Kind is EventKind.Loop or EventKind.RootChange or EventKind.NeighborDown
        or EventKind.LinkDown or EventKind.VrfDown or EventKind.VpcFault or EventKind.PortBlocked or EventKind.Restart;
}

/// <summary>Turns a raw syslog line or an SNMP varbind description into a <see cref="NetworkEvent"/>.</summary>
public static class EventClassifier
{
    /// <summary>
    /// Every pattern below shares these options, so "VLAN" and "vlan" match alike.
    /// </summary>
    private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    // -- vendor message names (root-cause, in order) --
    private static readonly Regex LoopRx        = new(@"MACFLAP|MAC_FLAP|is flapping|Loops? detected|mac.?move|MAC_MOVE|L2ALD_MAC_MOVE|moved from (?:port )?\S+ to", O);
    private static readonly Regex BlockedRx     = new(@"BPDUGUARD|BPDU ?guard|LOOPGUARD|loop ?guard|ERR_?DISABLE|err-disable|ROOTGUARD|root ?guard", O);
    /// <summary>
    /// Classify tests this only when NbrRx does not match, so neighbour messages that mention vPC
    /// stay neighbour events.
    /// </summary>
    private static readonly Regex VpcRx         = new(@"\bVPC\b|PEER_KEEP_ALIVE|peer-keepalive|peer.?link", O);
    private static readonly Regex RootRx        = new(@"ROOTCHANGE|Root Changed|newRoot|new root", O);
    private static readonly Regex TopoRx        = new(@"topologyChange|TOPOTRAP|Topology Change|TOPOLOGY_CHANGE|\bTCN\b", O);
    private static readonly Regex NbrRx         = new(@"ADJCHG|ADJCHANGE|ospfNbrStateChange|ospfVirtNbrStateChange|bgpBackwardTransition|bgpEstablished|BGP_NEIGHBOR|OSPF_NEIGHBOR|RPD_OSPF_NBRDOWN|RPD_OSPF_NBRUP|bgp_.*state|neighbou?r .* (?:down|up)|\bnbr\b", O);
    private static readonly Regex LinkRx        = new(@"UPDOWN|linkDown|linkUp|changed state to (?:up|down)|LINK_DOWN|LINK_UP|SNMP_TRAP_LINK|link (?:is )?(?:up|down)|port \S+ is now (?:on|off)-?line", O);
    private static readonly Regex VrfRx         = new(@"mplsL3VpnVrf(?:Up|Down)|\bvrf\b.*\b(?:up|down)\b", O);
    private static readonly Regex RestartRx     = new(@"coldStart|warmStart|\bRESTART\b|reload requested|system (?:re)?boot", O);

    // -- field extraction --
    private static readonly Regex VlanRx        = new(@"\bvlan\s*(\d{1,4})\b", O);
    /// <summary>
    /// The lazy captures end at whitespace, comma, period, semicolon or end of text, so "between
    /// Gi1/0/1 and Gi1/0/2." yields Gi1/0/1 and Gi1/0/2 without the trailing period.
    /// </summary>
    private static readonly Regex PortPairRx    = new(@"(?:between|among)\s+(?:ports?\s+)?(\S+?)\s+and\s+(?:port\s+)?(\S+?)(?=[\s,.;]|$)", O);
    private static readonly Regex MovedRx       = new(@"from\s+(?:port\s+|interface\s+)?(\S+?)\s+to\s+(?:port\s+|interface\s+)?(\S+?)(?=[\s,.;]|$)", O);
    /// <summary>
    /// Accepts either a name that starts with a letter and contains a digit, or a bare slot/port
    /// such as 1/0/3.
    /// </summary>
    private static readonly Regex InterfaceRx   = new(@"(?:Interface|interface|port|Port|ifName)\s+([A-Za-z][\w\-]*\d[\w/.:\-]*|\d+/\d+(?:/\d+)?)", O);
    private static readonly Regex OnPortRx      = new(@"\bon\s+([A-Za-z][\w\-]*\d[\w/.:\-]*)", O);
    private static readonly Regex RootPortRx    = new(@"Root Port is\s+(\S+?)(?=[\s.]|$)", O);
    private static readonly Regex PeerRx        = new(@"(?:Nbr|neighbou?r|ospfNbrIpAddr\S*\s*=)\s*(\d+\.\d+\.\d+\.\d+)", O);
    /// <summary>
    /// Classify takes the last match, so in "from FULL to DOWN" the state is DOWN.
    /// </summary>
    private static readonly Regex ToStateRx     = new(@"\bto\s+(\w+)", O);
    private static readonly Regex StateTrapRx   = new(@"(?:ospfNbrState|bgpPeerState)\S*\s*=\s*(\w+)", O);
    private static readonly Regex VrfNameRx     = new(@"\bvrf\s+(?:name\s+)?""?([\w\-]+)""?", O);
    /// <summary>
    /// Group 1 is the first sub-identifier after the column, read as a name length, and group 2
    /// holds the rest; OidName decodes them.
    /// </summary>
    private static readonly Regex VrfOidRx      = new(@"mplsL3VpnVrfOperStatus\.(\d+)((?:\.\d+)+)", O);

    // Long-form IOS names back to their abbreviations, so two notations for one port
    // (the SNMP ifName this product stores, and a device name in a syslog line) share a
    // key.
    private static readonly (string Long, string Short)[] LongNames =
    {
        ("HundredGigE", "Hu"), ("FortyGigabitEthernet", "Fo"), ("TwentyFiveGigE", "Twe"),
        ("TenGigabitEthernet", "Te"), ("TenGigE", "Te"), ("GigabitEthernet", "Gi"),
        ("FastEthernet", "Fa"), ("Port-channel", "Po"), ("port-channel", "Po"), ("Ethernet", "Eth"),
    };

    /// <summary>
    /// The order of checks sets the kind when text fits several patterns; for example, an
    /// err-disable line that also mentions MAC flapping becomes Loop. A null message is treated as
    /// empty text, and when isTrap is null, a "-MIB:" marker in the text means a trap.
    /// </summary>
    public static NetworkEvent Classify(DateTime timeUtc, int nodeId, string message, bool? isTrap = null)
    {
        string text = message ?? "";
        bool trap = isTrap ?? text.Contains("-MIB:", StringComparison.OrdinalIgnoreCase);

        // At most four digits are captured, so int.Parse cannot overflow; "vlan 10" gives 10.
        int? vlan = VlanRx.Match(text) is { Success: true } vm ? int.Parse(vm.Groups[1].Value) : null;
        // Captures time, node, text and trap flag; each branch then adds its extracted fields with
        // a with-expression.
        NetworkEvent Event(EventKind kind, string summary)
            => new(timeUtc, nodeId, kind, summary, text) { IsTrap = trap };
        string VlanText() => vlan is { } v ? $" in VLAN {v}" : "";

        if (LoopRx.IsMatch(text))
        {
            // The "between A and B" form is preferred over "from A to B"; when neither matches,
            // Ports is empty and the summary has no "between" part.
            var m = PortPairRx.Match(text) is { Success: true } p ? p : MovedRx.Match(text);
            var ports = m.Success ? new[] { Short(m.Groups[1].Value), Short(m.Groups[2].Value) } : Array.Empty<string>();
            return Event(EventKind.Loop, "MAC flapping" + VlanText()
                + (ports.Length == 2 ? $" between {ports[0]} and {ports[1]}" : "")) with { Vlan = vlan, Ports = ports };
        }

        if (BlockedRx.IsMatch(text))
        {
            string? port = FirstPort(text);
            // Keywords are checked in order, so a line containing both "bpdu" and "loop" reports
            // BPDU guard; with no keyword it is error-disabled.
            string kind = Regex.IsMatch(text, "bpdu", RegexOptions.IgnoreCase) ? "BPDU guard"
                        : Regex.IsMatch(text, "loop", RegexOptions.IgnoreCase) ? "loop guard"
                        : Regex.IsMatch(text, "root ?guard", RegexOptions.IgnoreCase) ? "root guard" : "error-disabled";
            return Event(EventKind.PortBlocked, $"{port ?? "A port"} blocked ({kind}){VlanText()}") with
            {
                Vlan = vlan,
                Ports = port is null ? Array.Empty<string>() : new[] { port },
            };
        }

        if (VpcRx.IsMatch(text) && !NbrRx.IsMatch(text))
        {
            // Recovery words make the event Other rather than VpcFault.
            bool recovered = Regex.IsMatch(text, @"\b(recovered|restored|is up|established)\b", RegexOptions.IgnoreCase);
            string what = Regex.IsMatch(text, "keep.?alive", RegexOptions.IgnoreCase) ? "vPC peer keep-alive" : "vPC peer-link";
            return recovered ? Event(EventKind.Other, $"{what} restored") : Event(EventKind.VpcFault, $"{what} failed");
        }

        if (RootRx.IsMatch(text))
        {
            // The switch counts as the new root when the text says so or when it is the newRoot
            // trap.
            bool becameRoot = Regex.IsMatch(text, @"this switch is root|none \(this", RegexOptions.IgnoreCase) || text.Contains("newRoot", StringComparison.OrdinalIgnoreCase);
            // A root port of "none" leaves the port unset.
            string? port = RootPortRx.Match(text) is { Success: true } rp && !rp.Groups[1].Value.Equals("none", StringComparison.OrdinalIgnoreCase) ? Short(rp.Groups[1].Value) : null;
            string summary = becameRoot ? $"Became the spanning-tree root{VlanText()}"
                : $"New spanning-tree root{VlanText()}" + (port is null ? "" : $", now reached through {port}");
            return Event(EventKind.RootChange, summary) with { Vlan = vlan, Ports = port is null ? Array.Empty<string>() : new[] { port } };
        }

        if (TopoRx.IsMatch(text))
            return Event(EventKind.TopologyChange, $"Spanning-tree topology change{VlanText()}") with { Vlan = vlan };

        if (NbrRx.IsMatch(text))
        {
            // OSPF is the default when neither "bgp" nor "eigrp" appears.
            string proto = Regex.IsMatch(text, "bgp", RegexOptions.IgnoreCase) ? "BGP"
                         : Regex.IsMatch(text, "eigrp", RegexOptions.IgnoreCase) ? "EIGRP" : "OSPF";
            string? state = StateTrapRx.Match(text) is { Success: true } sm ? sm.Groups[1].Value
                          : ToStateRx.Matches(text).LastOrDefault()?.Groups[1].Value;
            // When a state word is found, the event is down only if IsUp returns false, so an
            // unknown (null) result counts as up; without a state word, keywords decide.
            bool down = state is not null ? NetworkFactsLoader.IsUp(proto, null, state) == false
                        : Regex.IsMatch(text, @"\b(down|idle|backwardTransition)\b", RegexOptions.IgnoreCase);
            string? peer = PeerRx.Match(text) is { Success: true } pm ? pm.Groups[1].Value : null;
            string? port = OnPortRx.Match(text) is { Success: true } om ? Short(om.Groups[1].Value) : null;
            string? vrf = VrfNameRx.Match(text) is { Success: true } vn ? vn.Groups[1].Value : null;
            string summary = $"{proto} neighbour{(peer is null ? "" : " " + peer)}{(port is null ? "" : " on " + port)}{(vrf is null ? "" : " (VRF " + vrf + ")")} {(down ? "down" : "up")}";
            return Event(down ? EventKind.NeighborDown : EventKind.NeighborUp, summary) with
            {
                Peer = peer,
                Ports = port is null ? Array.Empty<string>() : new[] { port },
                Vrf = vrf,
            };
        }

        if (LinkRx.IsMatch(text))
        {
            // ifOperStatus value 2 is down in IF-MIB; any text without these markers is reported
            // as up.
            bool down = Regex.IsMatch(text, @"linkDown|to down|LINK_DOWN|is down|link down|off-?line|ifOperStatus\S*\s*=\s*2\b", RegexOptions.IgnoreCase);
            string? port = FirstPort(text);
            // LINEPROTO lines are labelled as line-protocol changes, which tells them apart from
            // physical link changes.
            string which = text.Contains("LINEPROTO", StringComparison.OrdinalIgnoreCase) ? " (line protocol)" : "";
            return Event(down ? EventKind.LinkDown : EventKind.LinkUp, $"{port ?? "A link"}{which} {(down ? "down" : "up")}") with
            {
                Ports = port is null ? Array.Empty<string>() : new[] { port },
            };
        }

        if (VrfRx.IsMatch(text))
        {
            // Down needs "VrfDown" or the word down, and no "VrfUp" anywhere in the text.
            bool down = Regex.IsMatch(text, @"VrfDown|\bdown\b", RegexOptions.IgnoreCase) && !text.Contains("VrfUp", StringComparison.OrdinalIgnoreCase);
            // The name decoded from the OID suffix takes precedence over a "vrf NAME" phrase.
            string? vrf = VrfOidRx.Match(text) is { Success: true } vm2 ? OidName(vm2.Groups[1].Value, vm2.Groups[2].Value)
                        : (VrfNameRx.Match(text) is { Success: true } vn2 ? vn2.Groups[1].Value : null);
            return Event(down ? EventKind.VrfDown : EventKind.VrfUp, $"VRF{(vrf is null ? "" : " " + vrf)} {(down ? "down" : "up")}") with { Vrf = vrf };
        }

        if (RestartRx.IsMatch(text))
            return Event(EventKind.Restart, text.Contains("warmStart", StringComparison.OrdinalIgnoreCase) ? "Restarted (warm start)" : "Restarted");

        // Unmatched text becomes Other, with the shortened message as its summary.
        return Event(EventKind.Other, Trim(text));
    }

    /// <summary>Cisco-IOS short form of a port name, so that "GigabitEthernet1/0/49" and
    /// "Gi1/0/49" compare equal.</summary>
    public static string Short(string port)
    {
        // Leading and trailing punctuation is stripped first. A long prefix is replaced only when
        // a digit follows it, so "GigabitEthernet1/0/49," becomes "Gi1/0/49", while a bare
        // "Ethernet" is left unchanged. Matching ignores case, and the first matching pair wins.
        string p = port.Trim().TrimEnd(',', '.', ';', ')').TrimStart('(');
        foreach (var (lng, shr) in LongNames)
            if (p.StartsWith(lng, StringComparison.OrdinalIgnoreCase) && p.Length > lng.Length && char.IsDigit(p[lng.Length]))
                return shr + p[lng.Length..];
        return p;
    }

    /// <summary>Canonical comparison key for a port name: the Cisco-IOS short form,
    /// lower-cased, with any leading letters compressed to two (so both "Gi" and
    /// "GigabitEthernet" reduce to "gi", and "Eth" / "Ethernet" to "et").</summary>
    public static string PortKey(string port)
    {
        // Short handles the long forms first, then the result is lower-cased.
        string p = Short(port).ToLowerInvariant();
        int i = 0;
        while (i < p.Length && (char.IsLetter(p[i]) || p[i] == '-')) i++;
        string letters = p[..i].TrimEnd('-');
        // For example, "Eth1/5" gives "et1/5" and "Te1/1" stays "te1/1".
        return (letters.Length > 2 ? letters[..2] : letters) + p[i..];
    }

    /// <summary>
    /// Returns the first interface mention in short form, or null when there is none.
    /// </summary>
    private static string? FirstPort(string text) =>
        InterfaceRx.Match(text) is { Success: true } m ? Short(m.Groups[1].Value) : null;

    // Reverse the length-prefixed OID encoding used as the vrf-id suffix:
    // a length, then one character per sub-identifier.
    private static string? OidName(string length, string rest)
    {
        // Parts that are not numbers become -1, which fails the printable-range check below.
        var codes = rest.Trim('.').Split('.').Select(s => int.TryParse(s, out int v) ? v : -1).ToList();
        // The length must be between 1 and the number of codes, and each used code must be
        // printable ASCII (32 to 126); otherwise the result is null. Codes after the given length
        // are ignored, so ".4.98.108.117.101" with length 4 gives "blue".
        if (!int.TryParse(length, out int len) || len <= 0 || len > codes.Count || codes.Take(len).Any(c => c < 32 || c > 126))
            return null;
        return new string(codes.Take(len).Select(c => (char)c).ToArray());
    }

    private static string Trim(string text)
    {
        // When a '%' appears after the start but within the first 80 characters, the text before
        // it (such as a timestamp) is dropped.
        int ch = text.IndexOf('%');
        string t = (ch > 0 && ch < 80 ? text[ch..] : text).Trim();
        // Summaries longer than 140 characters are cut and end with an ellipsis.
        return t.Length <= 140 ? t : t[..140] + "…";
    }
}
