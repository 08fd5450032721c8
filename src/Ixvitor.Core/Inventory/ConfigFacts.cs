/*
 * Reads the text of a device configuration and collects facts about it: VLANs and their names,
 * VRFs, routing protocols, BGP AS numbers, OSPF areas, HSRP and VRRP groups, spanning-tree mode
 * and priorities, and small IPv4 link subnets. Parse walks the lines once and tests each against
 * the regex fields in a fixed order. It carries the current single VLAN, router block and SVI
 * state from line to line, and the first matching branch usually ends work on that line. When some
 * line ends in '{' and no line starts with "set ", ParseBraces walks the lines again as nested
 * blocks, sending each block header to Block and each statement to Statement. PriorityFor,
 * Switches and SharesLinkSubnet then read the collected sets.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Ixvitor.Core.Inventory;

/// <summary>Device facts read from a copied running configuration.</summary>
public sealed partial class ConfigFacts
{
    /// <summary>
    /// Captures a VLAN list such as "10,20-25" from a global vlan line; VlanName is only tried on
    /// the indented line that follows a single-VLAN line.
    /// </summary>
    private static readonly Regex VlanLine = new(@"^vlan\s+(\d[\d,\-\s]*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VlanName = new(@"^\s+name\s+""?([^""]+?)""?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AccessVlan = new(@"^\s*switchport\s+access\s+vlan\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The captured name "forwarding" is rejected in Parse, so an interface "vrf forwarding X" line
    /// never records a VRF called forwarding.
    /// </summary>
    private static readonly Regex Vrf = new(@"^(?:vrf\s+definition|ip\s+vrf|vrf\s+context|vrf\s+instance|vrf)\s+(\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 2 is the token after the protocol, and it is kept as a BGP AS only when it is numeric.
    /// </summary>
    private static readonly Regex Router = new(@"^router\s+(ospfv3|ospf|bgp|eigrp|isis|rip)\b\s*(\S*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex OspfArea = new(@"\barea\s+(\d+(?:\.\d+\.\d+\.\d+)?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds the group number for "standby N ip|priority|preempt" and group 2 for "hsrp N";
    /// exactly one of them succeeds.
    /// </summary>
    private static readonly Regex Hsrp = new(@"^\s+(?:standby\s+(\d+)\s+(?:ip|priority|preempt)|hsrp\s+(\d+))\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Vrrp = new(@"^\s+vrrp\s+(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StpModeLine = new(@"^spanning-tree\s+mode\s+(\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the VLAN or instance list, group 2 a numeric priority and group 3 "primary" or
    /// "secondary"; Priority(m) reads groups 2 and 3.
    /// </summary>
    private static readonly Regex StpVlan = new(@"^spanning-tree\s+vlan\s+([\d,\-\s]+?)\s+(?:priority\s+(\d+)|root\s+(primary|secondary))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StpMst = new(@"^spanning-tree\s+mst\s+([\d,\-\s]+?)\s+(?:priority\s+(\d+)|root\s+(primary|secondary))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StpGlobal = new(@"^spanning-tree\s+priority\s+(\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the address, followed by either a prefix length in group 2 or a dotted mask in
    /// group 3; AddLinkSubnet(Match) chooses between them.
    /// </summary>
    private static readonly Regex Address = new(
        @"(?:^\s+ip(?:v4)?\s+address|^\s+set\s+ip|\bfamily\s+inet\s+address)\s+(\d+\.\d+\.\d+\.\d+)(?:/(\d+)|\s+(\d+\.\d+\.\d+\.\d+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Only a numbered SVI opens an SVI context.
    private static readonly Regex SviLine = new(@"^interface\s+(?:vlan|vlanif|bvi|irb)\s*\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Junos set lines on irb or vlan interfaces are SVI addresses, so Parse keeps them out of
    /// LinkSubnets.
    /// </summary>
    private static readonly Regex JunSvi = new(@"^set\s+interfaces\s+(?:irb|vlan)\s", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex JunVlan = new(@"^set\s+vlans\s+(\S+)\s+vlan-id\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex JunVrf = new(@"^set\s+routing-instances\s+(\S+)\s+instance-type\s+vrf\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 2 captures an area only when one appears later on the same set line.
    /// </summary>
    private static readonly Regex JunProto = new(
        @"^set\s+(?:routing-instances\s+\S+\s+)?protocols\s+(ospf3|ospf|bgp|isis|rip)\b(?:.*\barea\s+(\S+))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex JunAs = new(@"^set\s+routing-options\s+autonomous-system\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex JunVrrp = new(@"\bvrrp-group\s+(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// AddVlan caps the set at MaxVlans entries.
    /// </summary>
    public HashSet<int> Vlans { get; } = new();
    public Dictionary<int, string> VlanNames { get; } = new();
    public HashSet<string> Vrfs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Routing { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Held as strings, so a dotted AS such as "65000.1" is kept as written.
    /// </summary>
    public HashSet<string> BgpAs { get; } = new();
    public HashSet<string> OspfAreas { get; } = new();
    public HashSet<string> Redundancy { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string StpMode { get; private set; }
    public bool PeerSwitch { get; private set; }
    public Dictionary<int, int> VlanPriority { get; } = new();
    /// <summary>
    /// Holds spanning-tree VLAN ranges at least MaxVlans wide, which Range will not expand; the
    /// order of entries matters to PriorityFor.
    /// </summary>
    public List<(int First, int Last, int Priority)> RangePriority { get; } = new();
    public Dictionary<int, int> MstPriority { get; } = new();
    public int? GlobalPriority { get; private set; }
    /// <summary>
    /// Each entry is a network address as a big-endian uint paired with its prefix length, for /29
    /// to /31 only.
    /// </summary>
    public HashSet<(uint, int)> LinkSubnets { get; } = new();

    public const int DefaultPriority = 32768;

    /// <summary>The effective STP priority for a VLAN: the most specific
    /// configured value, else the global one, else the default.</summary>
    public int PriorityFor(int vlan)
    {
        // Ranges are checked from last to first, so a later line wins. Example: (1,2000,4096)
        // followed by (1000,3000,8192) gives VLAN 1500 a priority of 8192.
        if (VlanPriority.TryGetValue(vlan, out var own)) return own;
        for (var i = RangePriority.Count - 1; i >= 0; i--)
        {
            var (first, last, priority) = RangePriority[i];
            if (vlan >= first && vlan <= last) return priority;
        }
        return GlobalPriority ?? DefaultPriority;
    }
    public bool SetsPriority => VlanPriority.Count > 0 || RangePriority.Count > 0 || MstPriority.Count > 0 || GlobalPriority is not null;
    /// <summary>
    /// Any one hint is enough: a switchport or ethernet-switching line, a VLAN, an STP mode or any
    /// priority.
    /// </summary>
    public bool Switches => _switching || Vlans.Count > 0 || StpMode is not null || SetsPriority;

    private bool _switching;

    public bool SharesLinkSubnet(ConfigFacts other) => LinkSubnets.Overlaps(other.LinkSubnets);

    public static ConfigFacts Parse(string config)
    {
        var facts = new ConfigFacts();
        if (string.IsNullOrEmpty(config)) return facts;

        int? lastVlan = null;
        string context = null;
        var inSvi = false;
        // CRLF is normalised first, so that TrimEnd and the column-0 checks see the same line
        // shapes.
        var lines = config.Replace("\r\n", "\n").Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // This test runs on every line before the blank and comment check.
            if (line.Contains("switchport", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("ethernet-switching", StringComparison.OrdinalIgnoreCase))
                facts._switching = true;
            // Blank and comment lines end the VLAN-name context but keep the router and SVI
            // context.
            if (line.Length == 0 || line[0] is '!' or '#') { lastVlan = null; continue; }
            // A new global line ends the SVI/VLAN context before we read it.
            if (!char.IsWhiteSpace(line[0])) { lastVlan = null; context = null; inSvi = SviLine.IsMatch(line); }

            Match m;
            // Example: "vlan 10" followed by " name Users" stores VlanNames[10] = "Users".
            if (lastVlan is { } lv && char.IsWhiteSpace(line[0]) && (m = VlanName.Match(line)).Success)
            { facts.VlanNames[lv] = m.Groups[1].Value.Trim(); continue; }
            if ((m = VlanLine.Match(line)).Success)
            {
                var ids = Range(m.Groups[1].Value);
                foreach (var id in ids) facts.AddVlan(id);
                // A list such as "vlan 10,20" has no single VLAN to name, so the name context is
                // cleared.
                lastVlan = ids.Count == 1 ? ids[0] : null;
                continue;
            }
            if ((m = AccessVlan.Match(line)).Success)
            { facts.AddVlan(int.Parse(m.Groups[1].Value)); continue; }
            // There is no continue here, so an address line still reaches the tests below it.
            if (!inSvi && !JunSvi.IsMatch(line) && (m = Address.Match(line)).Success)
                facts.AddLinkSubnet(m);
            if ((m = Router.Match(line)).Success)
            {
                var proto = m.Groups[1].Value.ToLowerInvariant();
                // The router block is remembered so that later indented area and VRRP lines are
                // read in the right context.
                context = proto;
                facts.Routing.Add(proto switch
                {
                    "ospfv3" => "OSPFv3",
                    "ospf" => "OSPF",
                    "bgp" => "BGP",
                    "eigrp" => "EIGRP",
                    "isis" => "IS-IS",
                    _ => "RIP"
                });
                // "router bgp" with no number, or with a word after it, records BGP but no AS.
                if (proto == "bgp" && System.Text.RegularExpressions.Regex.IsMatch(m.Groups[2].Value, @"^\d+(\.\d+)?$"))
                    facts.BgpAs.Add(m.Groups[2].Value);
                continue;
            }
            // Areas come from lines inside an OSPF router block, or from "ip ospf ... area"
            // interface lines in any block.
            if (context is "ospf" or "ospfv3" && char.IsWhiteSpace(line[0]) && (m = OspfArea.Match(line)).Success)
            { facts.OspfAreas.Add(Area(m.Groups[1].Value)); continue; }
            if (char.IsWhiteSpace(line[0]) &&
                System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s+ip(v6)?\s+ospf\s+") &&
                (m = OspfArea.Match(line)).Success)
            { facts.OspfAreas.Add(Area(m.Groups[1].Value)); continue; }
            if ((m = Hsrp.Match(line)).Success)
            { facts.Redundancy.Add("HSRP " + (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)); continue; }
            // VRRP lines inside a router block are not recorded as redundancy groups.
            if (context is null && (m = Vrrp.Match(line)).Success)
            { facts.Redundancy.Add("VRRP " + m.Groups[1].Value); continue; }
            if (!inSvi && (m = Vrf.Match(line)).Success && !m.Groups[1].Value.Equals("forwarding", StringComparison.OrdinalIgnoreCase))
            { facts.Vrfs.Add(m.Groups[1].Value); continue; }
            if ((m = StpModeLine.Match(line)).Success) { facts.StpMode = m.Groups[1].Value.ToLowerInvariant(); continue; }
            if (line.Trim().Equals("peer-switch", StringComparison.OrdinalIgnoreCase))
            { facts.PeerSwitch = true; continue; }
            if ((m = StpVlan.Match(line)).Success)
            {
                // Example: "spanning-tree vlan 1-4094 priority 4096" is too wide for Range, so
                // WideRanges adds (1, 4094, 4096). "priority 2" is scaled to 8192.
                foreach (var v in Range(m.Groups[1].Value))
                    facts.VlanPriority[v] = Priority(m);
                // Ranges too wide to expand are kept as bounds.
                foreach (var (first, last) in WideRanges(m.Groups[1].Value))
                    facts.RangePriority.Add((first, last, Priority(m)));
                continue;
            }
            if ((m = StpMst.Match(line)).Success)
            {
                // MST instance lists are only expanded; wide instance ranges are dropped.
                foreach (var v in Range(m.Groups[1].Value))
                    facts.MstPriority[v] = Priority(m);
                continue;
            }
            if ((m = StpGlobal.Match(line)).Success)
            {
                // A value of 1 to 15 is taken as a multiple of 4096, so "priority 3" becomes
                // 12288.
                var value = int.Parse(m.Groups[1].Value);
                facts.GlobalPriority = Multiplied(value);
                continue;
            }
            if ((m = JunVlan.Match(line)).Success)
            {
                var id = int.Parse(m.Groups[2].Value);
                facts.AddVlan(id);
                // TryAdd keeps the first name seen for a VLAN id.
                facts.VlanNames.TryAdd(id, m.Groups[1].Value);
                continue;
            }
            if ((m = JunVrf.Match(line)).Success) { facts.Vrfs.Add(m.Groups[1].Value); continue; }
            if ((m = JunAs.Match(line)).Success) { facts.BgpAs.Add(m.Groups[1].Value); continue; }
            if ((m = JunProto.Match(line)).Success)
            {
                var proto = m.Groups[1].Value.ToLowerInvariant();
                facts.Routing.Add(proto switch
                {
                    "ospf3" => "OSPFv3",
                    "ospf" => "OSPF",
                    "bgp" => "BGP",
                    "isis" => "IS-IS",
                    _ => "RIP"
                });
                if (m.Groups[2].Success) facts.OspfAreas.Add(Area(m.Groups[2].Value));
                continue;
            }
            if ((m = JunVrrp.Match(line)).Success) { facts.Redundancy.Add("VRRP " + m.Groups[1].Value); continue; }
        }

        // Brace-and-semicolon configuration (Junos): rebuild enough structure
        // to recover the same facts from `show configuration` output.
        if (lines.Any(l => l.TrimEnd().EndsWith('{')) &&
            !lines.Any(l => l.StartsWith("set ", StringComparison.OrdinalIgnoreCase)))
            facts.ParseBraces(lines);

        return facts;
    }

    /// <summary>
    /// The path list is a stack of open block headers, outermost first. A '}' pops it and does
    /// nothing when the stack is empty; a line ending in ';' goes to Statement with that ';'
    /// removed.
    /// </summary>
    private void ParseBraces(IEnumerable<string> lines)
    {
        var path = new List<string>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("/*")) continue;
            // Block runs after the push, so path[^1] is the header that was just opened.
            if (line.EndsWith('{')) { path.Add(line[..^1].Trim()); Block(path); }
            else if (line.StartsWith('}')) { if (path.Count > 0) path.RemoveAt(path.Count - 1); }
            else if (line.EndsWith(';')) Statement(path, line[..^1].Trim());
        }
    }

    private void Block(List<string> path)
    {
        var inner = Inner(path);
        var tag = path[^1];
        // Inner strips the routing-instances prefix, so protocols inside an instance are
        // classified the same way as top-level ones.
        if (inner is ["protocols", "rstp" or "mstp" or "vstp"]) StpMode = inner[1];
        if (inner is ["protocols", var protocol] && JunRouting(protocol) is { } name) Routing.Add(name);
        if (inner is ["protocols", "ospf" or "ospf3", var area] && area.StartsWith("area ", StringComparison.OrdinalIgnoreCase))
            OspfAreas.Add(Area(area[5..].Trim()));
        if (tag.StartsWith("vrrp-group ", StringComparison.OrdinalIgnoreCase))
            Redundancy.Add("VRRP " + tag[11..].Trim());
        if (tag.Contains("ethernet-switching", StringComparison.OrdinalIgnoreCase)) _switching = true;
        if (tag.StartsWith("address ", StringComparison.OrdinalIgnoreCase))
            BraceAddress(path, tag[8..].Trim());
    }

    private void Statement(List<string> path, string s)
    {
        var inner = Inner(path);
        // The vlans, routing-instances and routing-options checks match the full path, so they
        // apply only at top level. The AS check takes the first token after autonomous-system.
        if (path is ["vlans", var name] && s.StartsWith("vlan-id ", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(s[8..].Trim(), out var vid))
        { AddVlan(vid); VlanNames.TryAdd(vid, name); return; }
        if (path is ["routing-instances", var instance] && s.Equals("instance-type vrf", StringComparison.OrdinalIgnoreCase))
        { Vrfs.Add(instance); return; }
        if (path is ["routing-options"] && s.StartsWith("autonomous-system ", StringComparison.OrdinalIgnoreCase))
        { BgpAs.Add(s[18..].Trim().Split(' ')[0]); return; }
        // A bridge-priority whose value cannot be parsed, or that sits outside rstp, mstp or vstp
        // blocks, records nothing.
        if (s.StartsWith("bridge-priority ", StringComparison.OrdinalIgnoreCase) && JunPriority(s[16..].Trim()) is { } pr)
        {
            if (inner is ["protocols", "vstp", var info] && info.StartsWith("vlan ", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(info[5..].Trim(), out var vv))
            { VlanPriority[vv] = pr; return; }
            if (inner is ["protocols", "mstp", var msti] && msti.StartsWith("msti ", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(msti[5..].Trim(), out var mm))
            { MstPriority[mm] = pr; return; }
            // Only a priority placed directly under the protocol block becomes the global
            // priority.
            if (inner is ["protocols", "rstp" or "mstp" or "vstp"])
            { GlobalPriority = pr; return; }
            return;
        }
        if (s.StartsWith("address ", StringComparison.OrdinalIgnoreCase))
        { BraceAddress(path, s[8..].Trim()); return; }
        // An area statement at any depth below ospf or ospf3 counts.
        if (inner is ["protocols", "ospf" or "ospf3", ..] &&
            s.StartsWith("area ", StringComparison.OrdinalIgnoreCase))
        { OspfAreas.Add(Area(s[5..].Trim())); return; }
    }

    // Routing-instances nest protocols under the instance name; classify
    // what the instance declares as if it stood at the top level.
    private static List<string> Inner(List<string> path) =>
        path is ["routing-instances", _, .. var rest] ? rest : path;

    private void BraceAddress(List<string> path, string address)
    {
        // Only addresses under `family inet` on interfaces other than
        // SVIs (irb, vlan) count as link addresses.
        if (path is not ["interfaces", var unit, ..] ||
            unit.StartsWith("irb", StringComparison.OrdinalIgnoreCase) ||
            unit.StartsWith("vlan", StringComparison.OrdinalIgnoreCase)) return;
        if (!path.Any(e => e.Equals("family inet", StringComparison.OrdinalIgnoreCase))) return;
        if (address.Split(' ')[0].Split('/') is [var ip, var pfx] && int.TryParse(pfx, out var length))
            AddLinkSubnet(ip, length);
    }

    /// <summary>
    /// Protocols not listed return null, and Block then adds nothing for them.
    /// </summary>
    private static string JunRouting(string proto) => proto.ToLowerInvariant() switch
    {
        "ospf" => "OSPF",
        "ospf3" => "OSPFv3",
        "bgp" => "BGP",
        "isis" => "IS-IS",
        "rip" => "RIP",
        _ => null
    };

    // Junos bridge-priority may be written in kilo units ("4k" = 4096)
    // or as the raw value.
    private static int? JunPriority(string text) =>
        text.EndsWith('k') && int.TryParse(text[..^1], out var n)
            ? n * 1024
            : int.TryParse(text, out var raw) ? raw : null;

    /// <summary>
    /// Ids outside 1 to 4094 are dropped. After 1024 VLANs have been stored, new ids are ignored.
    /// </summary>
    private void AddVlan(int id) { if (id is >= 1 and <= 4094 && Vlans.Count < MaxVlans) Vlans.Add(id); }

    private const int MaxVlans = 1024;

    private void AddLinkSubnet(Match m)
    {
        if (m.Groups[2].Success)
        {
            AddLinkSubnet(m.Groups[1].Value, int.Parse(m.Groups[2].Value));
            return;
        }
        // IOS and Arista carry a dotted-quad mask; only contiguous ones are subnets.
        if (!IPAddress.TryParse(m.Groups[3].Value, out var mask)) return;
        var bits = BinaryPrimitives.ReadUInt32BigEndian(mask.GetAddressBytes());
        var length = BitOperations.PopCount(bits);
        if ((int)bits == (length == 0 ? 0 : -1 << (32 - length)))
            AddLinkSubnet(m.Groups[1].Value, length);
    }

    private void AddLinkSubnet(string address, int prefix)
    {
        // Only IPv4 point-to-point prefixes (/29 to /31) identify a link.
        if (prefix is < 29 or > 31 || !IPAddress.TryParse(address, out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetwork) return;
        var ipBits = BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());
        LinkSubnets.Add((ipBits & (uint.MaxValue << (32 - prefix)), prefix));
    }

    // "root primary" means 24576 and "root secondary" 28672.
    private static int Priority(Match m) =>
        m.Groups[2].Success ? Multiplied(int.Parse(m.Groups[2].Value))
            : m.Groups[3].Value.Equals("primary", StringComparison.OrdinalIgnoreCase) ? 24576 : 28672;

    /// <summary>
    /// Values 1 to 15 are treated as multiples of 4096; every other value, including 0, is returned
    /// unchanged.
    /// </summary>
    private static int Multiplied(int p) => p is >= 1 and <= 15 ? p * 4096 : p;

    /// <summary>
    /// Yields exactly the dash ranges that Range skips for width, using the same hi - lo &gt;=
    /// MaxVlans test. Reversed ranges are yielded by neither method.
    /// </summary>
    private static IEnumerable<(int First, int Last)> WideRanges(string text)
    {
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-');
            if (dash > 0 && int.TryParse(part[..dash].Trim(), out var lo) && int.TryParse(part[(dash + 1)..].Trim(), out var hi)
                && hi - lo >= MaxVlans)
                yield return (lo, hi);
        }
    }

    // Junos writes OSPF areas as dotted quads; reduce to the integer form
    // so backbone area 0.0.0.0 and a bare 0 count as the same area.
    private static string Area(string text)
    {
        var parts = text.Split('.');
        if (parts.Length != 4 || !parts.All(p => byte.TryParse(p, out _))) return text;
        return parts.Aggregate(0L, (acc, p) => acc * 256 + byte.Parse(p)).ToString();
    }

    /// <summary>Expand IOS VLAN expressions such as 10,20-25.</summary>
    public static List<int> Range(string text)
    {
        // Parts that cannot be parsed are skipped and duplicates are kept. Example: "10,20-22"
        // gives 10, 20, 21, 22.
        var ids = new List<int>();
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-');
            if (dash < 0) { if (int.TryParse(part, out var v)) ids.Add(v); continue; }
            if (int.TryParse(part[..dash].Trim(), out var a) && int.TryParse(part[(dash + 1)..].Trim(), out var b) &&
                b >= a && b - a < MaxVlans)
                for (var i = a; i <= b; i++) ids.Add(i);
        }
        return ids;
    }
}
