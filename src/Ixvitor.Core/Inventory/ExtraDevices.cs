using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using System.Net;
using System.Text.Json;

namespace Ixvitor.Core.Inventory;

public sealed record ExtraDevice(NetworkNode? Node, string Name, string? Address, ExtraKind Kind, string Reason)
{
    /// <summary>
    /// Only devices monitored in SolarWinds can actually be added.
    /// </summary>
    public bool CanAdd => Node != null;
}

/// <summary>
/// Looks beyond the selected devices. 
/// <br/>One SolarWinds device can hold several addresses, and a neighbour that had no place in your selection can still belong here.
/// <br/>Your own IP ranges are the rule: a device only counts when it actually has an address inside one of them,
/// or when it sits directly on one of your devices.
/// <br/>Nothing is added automatically — the editor shows these and you decide.
/// </summary>
public static class ExtraDevices
{
    private const string Source = "Inventory";

    public static async Task<IReadOnlyList<ExtraDevice>> FindAsync(
        ISwis swis, NetworkInventory all, IReadOnlyCollection<System.Net.IPNetwork> networks,
        IReadOnlySet<int> selected, AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        // Keyed by NodeId and filled first-come, so pass order sets the reason shown: other
        // address, then topology, then discovery.
        var found = new Dictionary<int, ExtraDevice>();
        // Keyed by neighbour name, or IP when there is no name, ignoring case, so repeated reports
        // collapse into one entry.
        var notMonitored = new Dictionary<string, ExtraDevice>(StringComparer.OrdinalIgnoreCase);

        void Add(NetworkNode n, ExtraKind kind, string? address, string reason)
        {
            // Selected devices are never listed, and the first reason found for a device is kept.
            if (!selected.Contains(n.NodeId) && !found.ContainsKey(n.NodeId))
                found[n.NodeId] = new ExtraDevice(n, n.Caption, address ?? n.IpAddress, kind, reason);
        }

        // --- 1. Another address of a device, inside your ranges ---
        // A device that carries one of your addresses but is listed under a main IP outside them would otherwise be missed.
        var allAddresses = await AllAddressesAsync(swis, log, ct);
        foreach (var (id, ip) in allAddresses)
        {
            // With no ranges given, this pass finds nothing.
            if (networks.Count == 0 || !all.ById.TryGetValue(id, out var n)) continue;
            if (!IPAddress.TryParse(ip, out var parsed) || !networks.Any(net => net.Contains(parsed))) continue;
            // A device whose main address is already inside a range is not reported here.
            if (n.Ip is not { } main || !networks.Any(net => net.Contains(main))) Add(n, ExtraKind.OtherAddress, ip,
                $"Main address {n.IpAddress} is outside your ranges, but it also has {ip}");
        }

        // --- 2. Direct neighbours in the topology ---
        var linkLayers = all.Links.ToDictionary(l => (Math.Min(l.A, l.B), Math.Max(l.A, l.B)), l => l.Layer);
        foreach (var id in selected)
            foreach (var other in all.Neighbors(id))
                if (all.ById.TryGetValue(other, out var o) && all.ById.TryGetValue(id, out var mine))
                    Add(o, ExtraKind.Connected,
                        null, $"Connected to {mine.ShortName} ({linkLayers.GetValueOrDefault((Math.Min(id, other), Math.Max(id, other)), "link")})");

        // --- 3. Neighbours reported by the devices themselves ---
        var byIp = new Dictionary<string, NetworkNode>(StringComparer.OrdinalIgnoreCase);
        // Main addresses go in first; with TryAdd, a main address wins over the same IP held as a
        // secondary address by another node.
        foreach (var n in all.Nodes)
            if (n.IpAddress is { } ip) byIp.TryAdd(ip, n);
        foreach (var (id, ip) in allAddresses)
            if (all.ById.TryGetValue(id, out var owner)) byIp.TryAdd(ip, owner);

        var byName = new Dictionary<string, NetworkNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in all.Nodes)
        {
            // Caption before ShortName; on a clash the first node keeps the name.
            byName.TryAdd(n.Caption, n);
            byName.TryAdd(n.ShortName, n);
        }

        foreach (var (id, protocol, rawName, ip) in await DiscoveryNeighborsAsync(swis, selected, log, ct))
        {
            if (!all.ById.TryGetValue(id, out var n)) continue;
            var name = CleanName(rawName);
            // An IP match is preferred; a name is tried in full, then without its domain.
            var device = (ip != null && byIp.GetValueOrDefault(ip) is { } byAddress)
                ? byAddress
                : (name == null ? null : byName.GetValueOrDefault(name) ?? byName.GetValueOrDefault(ShortName(name)));
            if (device != null) Add(device, ExtraKind.Neighbor, ip, $"{protocol} neighbour of {n.ShortName}");
            else
            {
                // A neighbour with neither name nor IP is dropped.
                var key = name ?? ip;
                if (key != null && !notMonitored.ContainsKey(key))
                    notMonitored[key] = new ExtraDevice(null, name ?? ip!, ip, ExtraKind.NotMonitored,
                        $"{protocol} neighbour of {n.ShortName}, but not monitored in SolarWinds (add it there first)");
            }
        }

        // Monitored finds are sorted by kind, then name; unmonitored neighbours always come last.
        var result = found.Values.OrderBy(e => e.Kind).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Concat(notMonitored.Values.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        if (result.Count > 0) log.Info(Source,
            $"Found {found.Count} more device(s) that belong with the selection, and {notMonitored.Count} unmonitored neighbour(s).");
        return result;
    }

    /// <summary>
    /// Every address a SolarWinds device holds, not only the main one.
    /// A device only has one main address in Orion; a router with six interfaces in a range carries them all here.
    /// </summary>
    public static async Task<IReadOnlyList<(int NodeId, string Ip)>> AllAddressesAsync(ISwis swis, AppLog log, CancellationToken ct)
    {
        try
        {
            var rows = await swis.QueryAsync("SELECT NodeID, IPAddress FROM Orion.NodeIPAddresses", ct: ct);
            // Rows with a null or empty address are dropped.
            return rows.Select(r => (Json.Int(r["NodeID"]), (string?)r["IPAddress"] ?? ""))
                .Where(x => x.Item2.Length > 0).ToList();
        }
        catch (SwisRequestException ex) { log.Debug(Source, $"Other node addresses aren't available ({ex.Message})."); return []; }
    }

    /// <summary>
    /// CDP and LLDP neighbours are separate tables per brand, and their columns carry different names.
    /// Rather than derive names that may not exist and fail one by one, the real field names are read first,
    /// and every table existing on this SWIS is kept together with what it actually calls things.
    /// </summary>
    private static async Task<List<(int NodeId, string Protocol, string? Name, string? Ip)>> DiscoveryNeighborsAsync(
        ISwis swis, IReadOnlySet<int> selected, AppLog log, CancellationToken ct)
    {
        var results = new List<(int, string, string?, string?)>();
        // With nothing selected, no queries are sent.
        if (selected.Count == 0) return results;
        IReadOnlyList<string> names;
        try
        {
            var rows = await swis.QueryAsync("SELECT FullName FROM Metadata.Entity WHERE FullName LIKE '%Cdp%' OR FullName LIKE '%Lldp%'", ct: ct);
            names = rows.Select(r => (string?)r["FullName"]).OfType<string>().ToList();
        }
        catch (SwisRequestException ex) { log.Debug(Source, $"CDP/LLDP tables can't be listed ({ex.Message})."); return results; }

        foreach (var entity in names)
        {
            try
            {
                var props = await swis.QueryAsync("SELECT Name FROM Metadata.Property WHERE EntityName = @e",
                    new Dictionary<string, object?> { ["e"] = entity }, ct);
                var cols = props.Select(r => (string?)r["Name"]).OfType<string>().ToList();
                var node = cols.FirstOrDefault(c => c.Equals("NodeID", StringComparison.OrdinalIgnoreCase));
                // Preference order for the name column: SystemName, then DeviceId, then
                // RemoteDevice.
                var name = cols.FirstOrDefault(c => c.Contains("SystemName", StringComparison.OrdinalIgnoreCase))
                           ?? cols.FirstOrDefault(c => c.Contains("DeviceId", StringComparison.OrdinalIgnoreCase))
                           ?? cols.FirstOrDefault(c => c.Contains("RemoteDevice", StringComparison.OrdinalIgnoreCase));
                var ipcol = cols.FirstOrDefault(c => c.Contains("Remote", StringComparison.OrdinalIgnoreCase)
                             && c.Contains("Address", StringComparison.OrdinalIgnoreCase) && !c.Contains("Mac", StringComparison.OrdinalIgnoreCase))
                            ?? cols.FirstOrDefault(c => c.Contains("IPAddress", StringComparison.OrdinalIgnoreCase));
                // A table needs a NodeID column and at least one of name or address to be usable.
                if (node == null || (name == null && ipcol == null)) continue;

                var protocol = entity.Contains("Lldp", StringComparison.OrdinalIgnoreCase) ? "LLDP" : "CDP";
                var select = string.Join(", ", new[] { node, name, ipcol }.OfType<string>());
                // IDs are ints, so the IN list carries only numbers; chunks of 400 keep each query
                // bounded.
                foreach (var chunk in selected.Chunk(400))
                {
                    var rows = await swis.QueryAsync(
                        $"SELECT {select} FROM {entity} WHERE {node} IN ({string.Join(",", chunk)})", ct: ct);
                    foreach (var r in rows)
                        results.Add((Json.Int(r[node]), protocol, name == null ? null : r[name]?.ToString(),
                                     ipcol == null ? null : NormalizeIp(r[ipcol]?.ToString())));
                }
            }
            catch (SwisRequestException ex) { log.Debug(Source, $"{entity} couldn't be read ({ex.Message})."); }
        }
        return results;
    }

    /// <summary>
    /// Devices report their neighbours' names with a suffix in parentheses; that part is dropped.
    /// </summary>
    private static string? CleanName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var v = raw.Trim();
        var paren = v.IndexOf('(');
        // paren > 0 keeps a name that begins with "(" whole; "sw1(FOC1)" becomes "sw1".
        if (paren > 0) v = v[..paren];
        return v.Trim();
    }

    /// <summary>
    /// The name without its domain part, because a device usually knows itself as just its own name.
    /// </summary>
    private static string ShortName(string name)
        => name.Contains('.') && !IPAddress.TryParse(name, out _) ? name[..name.IndexOf('.')] : name;

    private static string? NormalizeIp(string? raw)
        => raw != null && IPAddress.TryParse(raw.Trim(), out var ip) ? ip.ToString() : null;
}
