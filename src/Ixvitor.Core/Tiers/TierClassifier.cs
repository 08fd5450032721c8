/*
 * Gives every inventory node a tier in two passes. Decide first judges each node on its own data,
 * in priority order: a user override, a name keyword, not being a network device, an edge device
 * type, then a mapped criticality value. Nodes it can't decide are all network devices, and they
 * go to ByTopology. ByTopology picks core anchors and searches outward through network links,
 * assigning distribution or access by hop count. For devices the search can't reach, it falls back
 * to link count.
 */
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;

namespace Ixvitor.Core.Tiers;

/// <summary>Decides a <see cref="Tier"/> for every node on the map.</summary>
public static class TierClassifier
{
    public static IReadOnlyDictionary<int, TierAssignment> Classify(
        NetworkInventory inventory, TierRules rules,
        IReadOnlyDictionary<int, string>? criticalityValues = null)
    {
        using var timing = Perf.Measure(Perf.Tiers);

        var assigned = new Dictionary<int, TierAssignment>();
        var undecided = new List<NetworkNode>();

        foreach (var node in inventory.Nodes)
        {
            var decision = Decide(node, rules, criticalityValues);
            if (decision == null)
                undecided.Add(node);
            else
                assigned[node.NodeId] = decision;
        }

        if (undecided.Count > 0)
        {
            // ByTopology is a lazy iterator that reads this same dictionary. Its anchor list is
            // copied with ToList before the first yield, so the writes made here don't change
            // which nodes it treats as core.
            foreach (var r in ByTopology(inventory, undecided, assigned))
                assigned[r.NodeId] = r;
        }

        return assigned;
    }

    /// <summary>True for things like switches and routers.</summary>
    public static bool IsNetworkDevice(NetworkNode node) => node.Category switch
    {
        NodeCategory.Network => true,
        NodeCategory.Other or NodeCategory.Server => false,
        _ => LooksLikeNetworkVendor(node),
    };

    // What we decide on this node's own information. Null means "can't tell from this node alone".
    private static TierAssignment? Decide(NetworkNode node, TierRules rules, IReadOnlyDictionary<int, string>? critical)
    {
        if (rules.Overrides.TryGetValue(node.NodeId, out var forced))
            return new TierAssignment(node.NodeId, forced, "Set by you");

        var name = node.ShortName.ToLowerInvariant();
        // The first tier in KeywordOrder with a matching word wins, so a name that matches words
        // for two tiers takes the earlier one.
        foreach (var tier in TierRules.KeywordOrder)
        {
            if (!rules.Keywords.TryGetValue(tier, out var words)) continue;
            var word = words.FirstOrDefault(w => w.Length > 0 && ContainsToken(name, w.ToLowerInvariant()));
            if (word != null)
                return new TierAssignment(node.NodeId, IsNetworkDevice(node) || tier == Tier.Endpoint ? tier : Tier.Endpoint,
                    IsNetworkDevice(node) ? $"Name contains \"{word}\"" : "Not a network device");
        }

        if (!IsNetworkDevice(node))
            return new TierAssignment(node.NodeId, Tier.Endpoint,
                node.Category == NodeCategory.Unknown ? "Not recognized as a network device" : $"SolarWinds category: {node.Category}");

        var type = (node.MachineType + " " + node.Vendor).ToLowerInvariant();
        // This is an ordinal substring test against a lowercased string, so EdgeDeviceTypes
        // entries only match when written in lowercase.
        if (rules.EdgeDeviceTypes.FirstOrDefault(t => type.Contains(t)) != null)
            return new TierAssignment(node.NodeId, Tier.Edge, $"Device type: {node.MachineType}");

        if (critical != null && rules.CriticalityProperty is { } prop
            && critical.TryGetValue(node.NodeId, out var value) && rules.CriticalityMap.TryGetValue(value.Trim(), out var mapped))
            return new TierAssignment(node.NodeId, mapped, $"{prop} = {value}");

        return null;
    }

    // Work out the rest from how each device connects to the rest.
    private static IEnumerable<TierAssignment> ByTopology(NetworkInventory inv, List<NetworkNode> undecided,
                                                          Dictionary<int, TierAssignment> decided)
    {
        var network = inv.Nodes.Where(IsNetworkDevice).Select(n => n.NodeId).ToHashSet();
        var anchors = decided.Values.Where(a => a.Tier == Tier.Core).Select(a => a.NodeId).ToList();
        var mostLinks = network.Select(inv.Degree).DefaultIfEmpty(0).Max();

        string anchorReason;
        // Existing core nodes count as anchors only if they have at least half as many links as
        // the busiest network device. With a maximum of 10, a core node with 4 links (8 < 10)
        // isn't enough, so the most connected undecided network device is promoted to Core, with
        // ties broken by caption.
        if (!anchors.Any(a => inv.Degree(a) * 2 >= mostLinks))
        {
            var pick = undecided.Where(n => network.Contains(n.NodeId)).OrderByDescending(n => inv.Degree(n.NodeId)).ThenBy(n => n.Caption).FirstOrDefault();
            // A device with no links is never made core. In that case anchors may stay empty, and
            // every undecided node falls through to the link-count rule.
            if (pick != null && inv.Degree(pick.NodeId) > 0)
            {
                anchors.Add(pick.NodeId);
                yield return new TierAssignment(pick.NodeId, Tier.Core, $"Most connected device ({inv.Degree(pick.NodeId)} links)");
            }
            anchorReason = anchors.Count > 1 ? "the core" : "the most connected device";
        }
        else
            anchorReason = "the core";

        var dist = new Dictionary<int, int>();
        var queue = new Queue<int>();
        foreach (var a in anchors) { dist[a] = 0; queue.Enqueue(a); }
        while (queue.Count > 0)
        {
            var n = queue.Dequeue();
            // Only network devices get a distance, so paths never pass through servers or
            // endpoints.
            foreach (var m in inv.Neighbors(n))
                if (!dist.ContainsKey(m) && network.Contains(m)) { dist[m] = dist[n] + 1; queue.Enqueue(m); }
        }

        foreach (var node in undecided)
        {
            if (anchors.Contains(node.NodeId)) continue;
            // One hop from an anchor gives distribution, and two or more gives access. A distance
            // of 0 belongs only to anchors, which are skipped above.
            if (dist.TryGetValue(node.NodeId, out var d))
                yield return new TierAssignment(node.NodeId, d <= 0 ? Tier.Distribution : d == 1 ? Tier.Distribution : Tier.Access,
                    $"{d} hop{(d == 1 ? "" : "s")} from {anchorReason}");
            else
            {
                var links = inv.Degree(node.NodeId);
                // Unreachable devices with 4 or more links go to distribution. The rest, including
                // isolated ones, go to access.
                yield return new TierAssignment(node.NodeId, links >= 4 ? Tier.Distribution : Tier.Access,
                    links == 0 ? "No connections; placed with access" : $"{links} links (not connected to the core)");
            }
        }
    }

    // Is this word a whole part of the name, or the name plus a number ("HQ-CORE1", "CORE1")?
    private static bool ContainsToken(string name, string word) =>
        name.Split(['-', '_', '.', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Any(p => p == word || (p.StartsWith(word) && p.Length > word.Length && char.IsDigit(p[word.Length])))
        || (word.Contains('-') && name.Contains(word));

    private static bool LooksLikeNetworkVendor(NetworkNode node)
    {
        var v = (node.Vendor + " " + node.MachineType).ToLowerInvariant();
        // These are plain substring tests over vendor plus machine type, so a generic word like
        // "switch" or "router" in the model name is enough.
        return new[] { "cisco", "juniper", "aruba", "arista", "fortinet", "palo alto", "hpe switch",
                       "procurve", "extreme", "brocade", "mikrotik", "ubiquiti", "meraki", "switch", "router", "firewall" }
               .Any(v.Contains);
    }
}
