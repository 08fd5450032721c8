using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Inventory;

/// <summary>
/// Reads the facts devices can be filtered on: vendor and model from the inventory, node
/// details, <b>VLANs</b>, VRFs, routing neighbours and first-hop redundancy from SolarWinds,
/// and the rest from running configurations through NCM.
///
/// <para>Each table is found through SolarWinds' own metadata and read on its own, so a
/// SolarWinds version that lacks one can't take the rest down with it.</para>
///
/// <para>Config reading is a second, independent step: it needs NCM to hold the switch, and if
/// it's missing or says no, every other filter still works.</para>
/// </summary>
public static class NetworkFactsLoader
{
    private const string Source = "Filters";
    /// <summary>
    /// Node IDs per IN list in RowsAsync.
    /// </summary>
    private const int Chunk = 400;

    /// <summary>
    /// Configurations to read in one query. NCM stores them compressed, so larger batches
    /// take too long per round trip.
    /// </summary>
    private const int ConfigChunk = 10;

    /// <summary>
    /// Parsed configurations by <c>ConfigID</c>. They're a GUID per download, so a cached
    /// parse can't pair with the wrong text.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConfigFacts> ParsedConfigs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The running configurations of the last read, keyed by node, for the per-device view.
    /// Kept rather than returned so the facts themselves stay small and serialisable.
    /// </summary>
    public static IReadOnlyDictionary<int, ConfigFacts> LastParsed { get; private set; } = new Dictionary<int, ConfigFacts>();

    public static async Task<NetworkFacts> LoadAsync(
        ISwis swis,
        NetworkInventory inventory,
        IReadOnlyCollection<int>? scope = null,
        bool readConfigs = true,
        AppLog? log = null,
        CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        var builder = new NetworkFacts.Builder();

        IReadOnlyCollection<int> nodeIds = scope
            ?? inventory.Nodes.Select(n => n.NodeId).ToList();
        // Scope IDs not in the inventory are dropped here. Later steps index inventory.ById by
        // these IDs and rely on that.
        var ids = nodeIds.Where(inventory.ById.ContainsKey).ToHashSet();

        // Vendor and model come from the inventory itself: already loaded, already right.
        foreach (int id in ids)
        {
            var n = inventory.ById[id];
            builder.Add("Vendor", id, CleanVendor(n.Vendor));
            builder.Add("Model", id, n.MachineType);
        }

        // The OS version, polling engine and location are columns the
        // inventory query doesn't select.
        await NodeColumnsAsync(swis, builder, ids, log, ct);

        // The tables the filters can use, and each one's columns, read once.
        var entities = await EntitiesAsync(swis, log, ct);

        var columns = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        // Every call returns a new delegate over the same dictionary, so each entity's columns are
        // read from Metadata.Property once per load. The dictionary has no lock, so the steps
        // below run one after another.
        ColumnsOf CachedColumns() => async entity =>
        {
            if (!columns.TryGetValue(entity, out var cols))
                columns[entity] = cols = await ColumnsAsync(swis, entity, ct);
            return cols;
        };

        (string Entity, string Node, string Vlan)? vlanTable =
            await VlansAsync(swis, builder, ids, entities, CachedColumns(), log, ct);
        await VrfsAsync(swis, builder, ids, entities, CachedColumns(), log, ct);
        await NeighborsAsync(swis, builder, inventory, ids, entities, CachedColumns(), log, ct);
        await RedundancyAsync(swis, builder, ids, entities, CachedColumns(), log, ct);

        if (readConfigs)
        {
            // Who else carries the fetched switches' VLANs, so their roots can be found among
            // them too. An unscoped load already reads every configuration.
            Dictionary<int, HashSet<int>> peers = scope is null
                ? new()
                : await VlanPeersAsync(swis, builder, inventory, ids, vlanTable, log, ct);
            await ConfigsAsync(swis, builder, inventory, ids, peers, entities, CachedColumns(), log, ct);
        }
        else builder.Source("NCM configs", false, "Not read (switched off).");

        var facts = builder.Build();
        log.Info(Source,
            $"Read filter facts for {ids.Count} devices: {string.Join(", ", facts.Sources.Where(s => s.Found).Select(s => s.What))}.");
        return facts;
    }

    /// <summary>
    /// Only the routing adjacencies of the devices in <paramref name="scope"/>.
    /// </summary>
    public static async Task<IReadOnlyList<Adjacency>> AdjacenciesAsync(
        ISwis swis,
        NetworkInventory inventory,
        IReadOnlyCollection<int> scope,
        AppLog? log = null,
        CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        var builder = new NetworkFacts.Builder();
        var ids = scope.Where(inventory.ById.ContainsKey).ToHashSet();
        var entities = await EntitiesAsync(swis, log, ct);

        var columns = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // The same per-load column cache as in LoadAsync, here for the single neighbour step.
        await NeighborsAsync(swis, builder, inventory, ids, entities, async entity =>
        {
            if (!columns.TryGetValue(entity, out var cols))
                columns[entity] = cols = await ColumnsAsync(swis, entity, ct);
            return cols;
        }, log, ct);
        return builder.Adjacencies;
    }

    /// <summary>
    /// The other network devices that carry one of the fetched switches' VLANs, with those
    /// VLANs, read from the VLAN table. Without a VLAN table every other network device is
    /// listed with no VLANs.
    /// </summary>
    private static async Task<Dictionary<int, HashSet<int>>> VlanPeersAsync(
        ISwis swis,
        NetworkFacts.Builder builder,
        NetworkInventory inventory,
        IReadOnlySet<int> ids,
        (string Entity, string Node, string Vlan)? table,
        AppLog log,
        CancellationToken ct)
    {
        Dictionary<int, HashSet<int>> peers = new();
        // Candidates are network or uncategorised devices outside the fetched set.
        var others = inventory.Nodes.Where(n => !ids.Contains(n.NodeId)
                                                && n.Category is NodeCategory.Unknown or NodeCategory.Network)
            .Select(n => n.NodeId).ToHashSet();
        if (others.Count == 0) return peers;
        if (table is not { } t)
        {
            // No VLAN table: no information about the others, and no claim either way.
            foreach (int id in others) peers[id] = [];
            return peers;
        }
        HashSet<int> wanted = ids.SelectMany(id => builder.Of("VLAN", id))
                                 .Select(v => int.TryParse(v, out int n) ? n : 0)
                                 .Where(n => n > 0).ToHashSet();
        // The fetched switches have no VLANs, so no peers are returned. This differs from the
        // no-table case above, which lists every device.
        if (wanted.Count == 0) return peers;
        try
        {
            foreach (var row in await RowsAsync(swis, t.Entity, t.Node, [t.Vlan], others, ct))
            {
                int node = Json.Int(row[t.Node]);
                int vlan = Json.Int(row[t.Vlan]);
                // Rows for nodes outside the others set are skipped.
                if (!others.Contains(node)) continue;
                if (wanted.Contains(vlan))
                    (peers.TryGetValue(node, out var set) ? set : peers[node] = new()).Add(vlan);
            }
        }
        catch (SwisRequestException e)
        {
            log.Debug(Source, $"VLANs of other switches couldn't be read ({e.Message}).");
        }
        return peers;
    }


    /// <summary>
    /// Per-device detail: IOS version and location from <c>Orion.Nodes</c>, polling engine from
    /// <c>Orion.Engines</c>. Tried separately so a SolarWinds version that lacks one column
    /// can't take the rest down with it.
    /// </summary>
    private static async Task NodeColumnsAsync(
        ISwis swis, NetworkFacts.Builder builder, IReadOnlySet<int> ids, AppLog log, CancellationToken ct)
    {
        IReadOnlyList<JsonObject> rows = [];
        // Tried in order, and the first statement that succeeds wins.
        string[] statements =
        [
            "SELECT NodeID, IOSVersion, Location, EngineID FROM Orion.Nodes",
            // A server whose Orion.Nodes has no IOSVersion column still gives the rest.
            "SELECT NodeID, Location, EngineID FROM Orion.Nodes",
        ];
        foreach (string statement in statements)
        {
            try
            {
                rows = await swis.QueryAsync(statement, ct: ct);
                break;
            }
            catch (SwisRequestException e) { log.Debug(Source, $"Node details query not supported ({e.Message})."); }
        }

        Dictionary<int, string> engines = [];
        try
        {
            foreach (var row in await swis.QueryAsync(
                         "SELECT EngineID, ServerName FROM Orion.Engines", ct: ct))
            {
                string? name = (string?)row["ServerName"];
                if (name is not null) engines[Json.Int(row["EngineID"])] = name;
            }
        }
        catch (SwisRequestException e) { log.Debug(Source, $"Polling engines can't be read ({e.Message})."); }

        // If both statements fail, rows stays empty and no node details are added. Add skips null
        // values, so the fallback's missing IOSVersion just leaves the OS version out.
        foreach (var row in rows)
        {
            int id = Json.Int(row["NodeID"]);
            if (!ids.Contains(id)) continue;
            builder.Add("OS version", id, CleanOs(Text(row["IOSVersion"])));
            builder.Add("Location", id, Text(row["Location"]));
            // A node whose engine ID isn't in Orion.Engines gets no polling engine.
            if (row["EngineID"] is { } engine && engines.TryGetValue(Json.Int(engine), out string? name))
                builder.Add("Polling engine", id, name);
        }
    }

    /// <summary>
    /// The queryable entities the filters can use, read once from <c>Metadata.Entity</c>.
    /// Feature discovery is this one query, never a query per table that's expected to fail.
    /// </summary>
    private static async Task<IReadOnlyList<string>> EntitiesAsync(ISwis swis, AppLog log, CancellationToken ct)
    {
        try
        {
            return (await swis.QueryAsync(
                    "SELECT FullName FROM Metadata.Entity WHERE FullName LIKE 'Orion.Routing.%' "
                    + "OR FullName LIKE '%Vlan%' OR FullName LIKE '%Vrf%' "
                    + "OR FullName LIKE '%Hsrp%' OR FullName LIKE '%Vrrp%' OR FullName LIKE '%Fhrp%' "
                    + "OR FullName IN ('NCM.ConfigArchive', 'NCM.NodeProperties',"
                    + " 'Cirrus.ConfigArchive', 'Cirrus.NodeProperties')", ct: ct))
                .Select(r => (string?)r["FullName"]).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (SwisRequestException e)
        {
            // The metadata entity itself not being queryable would be news: log loudly and
            // degrade to "nothing beyond node details".
            log.Warning(Source, $"SolarWinds' table list can't be read, so only node details are available for filters ({e.Message}).");
            return [];
        }
    }

    private static async Task<IReadOnlyList<string>> ColumnsAsync(ISwis swis, string entity, CancellationToken ct)
    {
        try
        {
            var rows = await swis.QueryAsync(
                "SELECT Name FROM Metadata.Property WHERE EntityName = @e",
                new Dictionary<string, object?> { ["e"] = entity }, ct);
            // A failed lookup gives no columns, so callers skip that entity.
            return rows.Select(r => (string?)r["Name"]).OfType<string>().ToList();
        }
        catch (SwisRequestException) { return []; }
    }

    /// <summary>
    /// The first name in the given order that exists wins. The metadata's own spelling is returned,
    /// so it can index the result rows.
    /// </summary>
    private static string? Col(IReadOnlyList<string> cols, params string[] names)
        => names.Select(n => cols.FirstOrDefault(c => c.Equals(n, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(c => c is not null);

    /// <summary>Reads <paramref name="cols"/> of one table for <paramref name="ids"/>, in chunks.</summary>
    private static async Task<List<JsonObject>> RowsAsync(
        ISwis swis, string entity, string nodeCol, IEnumerable<string> cols, IReadOnlySet<int> ids,
        CancellationToken ct, string? where = null)
    {
        // The node column goes first and duplicate names are removed, so a column isn't selected
        // twice.
        string select = string.Join(", ", cols.Prepend(nodeCol).Distinct(StringComparer.OrdinalIgnoreCase));
        var rows = new List<JsonObject>();
        // IDs are sorted and sent in chunks of 400. An empty ID set sends no query and gives no
        // rows.
        foreach (int[] chunk in ids.Order().Chunk(Chunk))
        {
            string clause = $"{nodeCol} IN ({string.Join(",", chunk)})" + (where is null ? "" : $" AND {where}");
            rows.AddRange(await swis.QueryAsync($"SELECT {select} FROM {entity} WHERE {clause}", ct: ct));
        }
        return rows;
    }

    private static async Task<(string Entity, string Node, string Vlan)?> VlansAsync(
        ISwis swis, NetworkFacts.Builder builder, IReadOnlySet<int> ids, IReadOnlyList<string> entities,
        ColumnsOf cols, AppLog log, CancellationToken ct)
    {
        // Orion.NodeVlans is read first. The first table that could be read is returned, so
        // the other switches' VLANs can be read from it as well.
        List<string> used = [];
        (string Entity, string Node, string Vlan)? first = null;
        // NCM tables are left out here; configuration VLANs come from parsing the configs in
        // ConfigsAsync.
        foreach (string entity in entities
                     .Where(e => e.Contains("Vlan", StringComparison.OrdinalIgnoreCase)
                                 && !e.StartsWith("NCM.", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(e => e.Equals("Orion.NodeVlans", StringComparison.OrdinalIgnoreCase) ? 0 : 1))
        {
            var columns = await cols(entity);
            string? node = Col(columns, "NodeID"), vlan = Col(columns, "VlanId", "VlanID", "VlanNumber", "VLAN");
            if (node is null || vlan is null) continue;
            string? name = Col(columns, "VlanName", "Name");
            try
            {
                foreach (var row in await RowsAsync(swis, entity, node, new[] { vlan, name }.OfType<string>(), ids, ct))
                {
                    int id = Json.Int(row[vlan]);
                    // Only 802.1Q VLAN IDs 1 to 4094 are kept, so 0, 4095 and junk values are
                    // dropped.
                    if (id is < 1 or > 4094) continue;
                    if (!ids.Contains(Json.Int(row[node]))) continue;
                    string? label = name is null ? null : Text(row[name]);
                    // A label is added only when the name says more than the number. For example,
                    // VLAN 10 named "users" shows as "10 · users".
                    builder.Add("VLAN", Json.Int(row[node]), id.ToString(),
                        label is null || label == id.ToString() ? null : $"{id} · {label}");
                }
                used.Add(entity);
                // Every readable table adds VLANs, but only the first one is returned for the peer
                // lookup.
                first ??= (entity, node, vlan);
            }
            catch (SwisRequestException e) { log.Debug(Source, $"{entity} couldn't be read ({e.Message})."); }
        }
        builder.Source("VLANs", used.Count > 0,
            used.Count > 0 ? $"{builder.Count("VLAN")} from {string.Join(", ", used)}" : "No VLAN table found (NPM VLAN polling).");
        return first;
    }

    private static async Task VrfsAsync(
        ISwis swis, NetworkFacts.Builder builder, IReadOnlySet<int> ids, IReadOnlyList<string> entities,
        ColumnsOf cols, AppLog log, CancellationToken ct)
    {
        List<string> used = [];
        foreach (string entity in entities.Where(e => e.Contains("Vrf", StringComparison.OrdinalIgnoreCase)))
        {
            var columns = await cols(entity);
            string? node = Col(columns, "NodeID"),
                    name = Col(columns, "Name", "VRFName", "VrfName", "DisplayName");
            if (node is null || name is null) continue;
            try
            {
                foreach (var row in await RowsAsync(swis, entity, node, [name], ids, ct))
                    if (ids.Contains(Json.Int(row[node]))) builder.Add("VRF", Json.Int(row[node]), Text(row[name]));
                used.Add(entity);
            }
            catch (SwisRequestException e) { log.Debug(Source, $"{entity} couldn't be read ({e.Message})."); }
        }
        builder.Source("VRFs", used.Count > 0,
            used.Count > 0 ? $"{builder.Count("VRF")} from {string.Join(", ", used)}" : "No VRF table found (NPM VRF polling).");
    }

    /// <summary>
    /// Routing neighbours polled by NPM, from <c>Orion.Routing.Neighbors</c> or another
    /// <c>Orion.Routing.*Neighbors</c> table. Each becomes an adjacency, paired with the
    /// neighbour's device where SolarWinds knows its address. Everything is read as text, so
    /// an IPv6 address or a char column is neither lost nor a crash.
    /// </summary>
    private static async Task NeighborsAsync(
        ISwis swis, NetworkFacts.Builder builder, NetworkInventory inventory, IReadOnlySet<int> ids,
        IReadOnlyList<string> entities, ColumnsOf cols, AppLog log, CancellationToken ct)
    {
        // The exact Orion.Routing.Neighbors is preferred. Otherwise the first
        // Orion.Routing.*Neighbors table in metadata order is used.
        string? entity = entities.FirstOrDefault(e => e.Equals("Orion.Routing.Neighbors", StringComparison.OrdinalIgnoreCase))
                         ?? entities.FirstOrDefault(e => e.StartsWith("Orion.Routing.", StringComparison.OrdinalIgnoreCase)
                                                         && e.EndsWith("Neighbors", StringComparison.OrdinalIgnoreCase));
        if (entity is null)
        {
            builder.Source("Routing neighbours", false, "No routing neighbour table found (NPM routing polling).");
            return;
        }

        var columns = await cols(entity);
        string? node = Col(columns, "NodeID"),
                ip = Col(columns, "NeighborIP", "NeighborIPAddress", "IPAddress");
        if (node is null || ip is null)
        {
            builder.Source("Routing neighbours", false, $"{entity} doesn't have the expected columns.");
            return;
        }

        // ProtocolID is resolved to a name from the protocol tables; a protocol with no such
        // table still appears, by ID.
        string? protocol = Col(columns, "ProtocolID");
        string? status = Col(columns, "ProtocolStatus", "Status");
        string? statusText = Col(columns, "ProtocolStatusDescription", "StatusDescription", "StateDescription");
        string? deleted = Col(columns, "IsDeleted");
        try
        {
            // These lookups run inside the try, so a failure in one of them marks the whole
            // neighbour source as not found.
            var protocols = protocol is null ? [] : await ProtocolNamesAsync(swis, entities, cols, ct);
            var states = protocol is null || status is null ? [] : await StateNamesAsync(swis, entities, cols, ct);
            var byIp = await AddressesAsync(swis, inventory, log, ct);

            var rows = await RowsAsync(swis, entity, node,
                [ip, ..new[] { protocol, status, statusText, deleted }.OfType<string>()], ids, ct);
            int count = 0;
            foreach (var row in rows)
            {
                // IsDeleted may come back as a boolean or as 1/0.
                if (deleted is not null && row[deleted] is JsonValue d)
                {
                    // A textual IsDeleted counts only as "1", "true" or "True". Any other text
                    // keeps the row.
                    bool isDeleted = d.TryGetValue<bool>(out bool b) ? b : Text(d) is "1" or "true" or "True";
                    if (isDeleted) continue;
                }
                int deviceId = Json.Int(row[node]);
                if (!ids.Contains(deviceId)) continue;

                string address = Text(row[ip]) ?? "";
                // Without a ProtocolID column the name is "Routing". An ID the protocol tables
                // don't name shows as, for example, "Protocol 7".
                int protocolCode = protocol is null ? 0 : Json.Int(row[protocol]);
                string protocolName = NormalizeProtocol(
                    protocols.GetValueOrDefault(protocolCode) ?? (protocol is null ? "Routing" : $"Protocol {protocolCode}"));
                int? code = status is null ? null : Json.Int(row[status], -1);
                // The polled description is preferred. The state table is the fallback, keyed by
                // protocol and code.
                string? text = (statusText is null ? null : Text(row[statusText]))
                    ?? (code is { } c ? states.GetValueOrDefault((protocolCode, c)) : null);
                bool? up = IsUp(protocolName, code, text);

                // Parsing and printing again puts the address in the same text form used by
                // AddressesAsync keys. For example, "2001:DB8:0::1" becomes "2001:db8::1".
                int? peer = IPAddress.TryParse(address, out var parsed) && byIp.TryGetValue(parsed.ToString(), out int peerId)
                    ? peerId : null;
                builder.Adjacency(new Adjacency(deviceId, peer, address, protocolName, up, text ?? (up == true ? "Up" : up == false ? "Down" : "Unknown")));
                builder.Add("Routing protocol", deviceId, protocolName);
                count++;
            }
            // One summary per node over every adjacency in this builder. An unknown state counts
            // as up.
            foreach (var group in builder.Adjacencies.GroupBy(a => a.NodeId))
                builder.Add("Routing adjacencies", group.Key,
                    group.Any(a => a.IsUp == false) ? "Some down" : "All up");
            builder.Source("Routing neighbours", true, $"{count} from {entity}");
        }
        catch (SwisRequestException e)
        {
            builder.Source("Routing neighbours", false, $"{entity} couldn't be read ({e.Message}).");
        }
    }

    /// <summary>
    /// Protocol ID to display name, from the first <c>Orion.Routing.*Protocol*</c> table that
    /// gives any. State tables are read separately.
    /// </summary>
    private static async Task<Dictionary<int, string>> ProtocolNamesAsync(ISwis swis, IReadOnlyList<string> entities,
        ColumnsOf cols, CancellationToken ct)
    {
        Dictionary<int, string> result = [];
        // State tables are skipped here because they map codes, not protocol IDs, to names.
        foreach (string entity in entities.Where(e =>
            e.StartsWith("Orion.Routing.", StringComparison.OrdinalIgnoreCase)
            && e.Contains("Protocol", StringComparison.OrdinalIgnoreCase)
            && !e.Contains("State", StringComparison.OrdinalIgnoreCase)))
        {
            var columns = await cols(entity);
            string? id = Col(columns, "ProtocolID"), name = Col(columns, "DisplayName", "Name");
            if (id is null || name is null) continue;
            // A table that also has ProtocolStatus lists neighbours, not protocol names.
            if (Col(columns, "ProtocolStatus") is not null) continue;
            try
            {
                foreach (var row in await swis.QueryAsync($"SELECT {id}, {name} FROM {entity}", ct: ct))
                {
                    string? value = Text(row[name]);
                    if (value is not null) result[Json.Int(row[id])] = value;
                }
                // Stops at the first table that gives any names, and only that table's names are
                // used.
                if (result.Count > 0) break;
            }
            catch (SwisRequestException) { }
        }
        return result;
    }

    /// <summary>(protocol ID, state code) → display name, from the protocol's state table.</summary>
    private static async Task<Dictionary<(int, int), string>> StateNamesAsync(ISwis swis, IReadOnlyList<string> entities,
        ColumnsOf cols, CancellationToken ct)
    {
        Dictionary<(int, int), string> result = [];
        foreach (string entity in entities.Where(e =>
            e.StartsWith("Orion.Routing.", StringComparison.OrdinalIgnoreCase)
            && e.Contains("State", StringComparison.OrdinalIgnoreCase)))
        {
            var columns = await cols(entity);
            string? id = Col(columns, "ProtocolID"), st = Col(columns, "ProtocolStatus", "Status"),
                    name = Col(columns, "DisplayName", "Name", "Description");
            if (id is null || st is null || name is null) continue;
            try
            {
                foreach (var row in await swis.QueryAsync($"SELECT {id}, {st}, {name} FROM {entity}", ct: ct))
                {
                    string? value = Text(row[name]);
                    if (value is not null) result[(Json.Int(row[id]), Json.Int(row[st]))] = value;
                }
                // As above, the first table with any rows wins.
                if (result.Count > 0) break;
            }
            catch (SwisRequestException) { }
        }
        return result;
    }

    /// <summary>
    /// Every IP address SolarWinds knows on the inventory's devices, for pairing a neighbour
    /// with the device it's on: the primary node address first, then every further address
    /// of those devices. Keyed by the text form IPAddress.ToString() produces.
    /// </summary>
    private static async Task<Dictionary<string, int>> AddressesAsync(
        ISwis swis, NetworkInventory inventory, AppLog log, CancellationToken ct)
    {
        Dictionary<string, int> byIp = new(StringComparer.OrdinalIgnoreCase);
        foreach (var n in inventory.Nodes)
            if (n.Ip is { } ip) byIp.TryAdd(ip.ToString(), n.NodeId);
        foreach ((int id, string text) in await ExtraDevices.AllAddressesAsync(swis, log, ct))
            if (IPAddress.TryParse(text, out var ip) && inventory.ById.ContainsKey(id))
                byIp.TryAdd(ip.ToString(), id);
        return byIp;
    }

    /// <summary>Collapses SolarWinds' protocol tables onto the names NCM uses, so the two agree.</summary>
    public static string NormalizeProtocol(string name)
    {
        string upper = name.ToUpperInvariant();
        // OSPFv3 must be tested before OSPF, because "OSPFV3" also contains "OSPF".
        if (upper.Contains("OSPFV3") || upper.Contains("OSPF3")) return "OSPFv3";
        if (upper.Contains("OSPF")) return "OSPF";
        if (upper.Contains("BGP")) return "BGP";
        if (upper.Contains("EIGRP")) return "EIGRP";
        if (upper.Contains("IS-IS") || upper.Contains("ISIS")) return "IS-IS";
        if (upper.Contains("RIP")) return "RIP";
        return name.Trim();
    }

    /// <summary>
    /// Whether an adjacency is established: from the polled description when it's a familiar
    /// word, otherwise from the protocol's state code; <c>null</c> when neither tells.
    /// </summary>
    public static bool? IsUp(string protocol, int? code, string? text)
    {
        // A polled description is the most legible answer when it's one of the familiar words.
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Case, hyphens and spaces are removed, so "2-Way" becomes "2way" and "Open Sent"
            // becomes "opensent".
            string word = text.ToLowerInvariant().Replace("-", "").Replace(" ", "");
            // Up words are tested before down words. A description that matches both counts as up.
            if (word.Contains("full") || word.Contains("established") || word.Contains("2way")
                || word.Contains("twoway") || word == "up") return true;
            if (word.Contains("down") || word.Contains("idle") || word.Contains("active")
                || word.Contains("connect") || word.Contains("init") || word.Contains("exstart")
                || word.Contains("exchange") || word.Contains("loading") || word.Contains("attempt")
                || word.Contains("open")) return false;
        }
        switch (protocol)
        {
            // OSPF: 4 (2-way) and 8 (full) are established, any other code up to 7 isn't.
            case "OSPF" or "OSPFv3" when code is >= 1:
                // For example, 8 gives true, 5 gives false, and 9 gives null.
                return code is 4 or 8 ? true : code <= 7 ? false : null;
            // BGP: 1 to 5 not yet, 6 Established.
            case "BGP" when code is >= 1:
                return code is >= 1 and <= 5 ? false : code == 6 ? true : null;
        }
        // Other protocols, and codes that are missing or below 1, give null.
        return null;
    }

    /// <summary>
    /// First-hop redundancy groups as polled: one value per protocol and group, the protocol
    /// taken from the row when it names one, otherwise from the table.
    /// </summary>
    private static async Task RedundancyAsync(ISwis swis, NetworkFacts.Builder builder, IReadOnlySet<int> ids,
        IReadOnlyList<string> entities, ColumnsOf cols, AppLog log, CancellationToken ct)
    {
        foreach (string entity in entities.Where(e => e.Contains("Hsrp", StringComparison.OrdinalIgnoreCase)
                                                      || e.Contains("Vrrp", StringComparison.OrdinalIgnoreCase)
                                                      || e.Contains("Fhrp", StringComparison.OrdinalIgnoreCase)))
        {
            var columns = await cols(entity);
            string? node = Col(columns, "NodeID"),
                    group = columns.FirstOrDefault(c => c.Contains("Group", StringComparison.OrdinalIgnoreCase)
                                                        && !c.Contains("IP", StringComparison.OrdinalIgnoreCase));
            if (node is null || group is null) continue;
            string? kind = Col(columns, "Protocol", "ProtocolName", "Type");
            string fixedKind = entity.Contains("Vrrp", StringComparison.OrdinalIgnoreCase) ? "VRRP"
                : entity.Contains("Hsrp", StringComparison.OrdinalIgnoreCase) ? "HSRP" : "FHRP";
            try
            {
                foreach (var row in await RowsAsync(swis, entity, node, new[] { group, kind }.OfType<string>(), ids, ct))
                {
                    if (!ids.Contains(Json.Int(row[node]))) continue;
                    // The row's protocol is used only when it names VRRP or HSRP; otherwise the
                    // table's name decides. Values look like "HSRP 10".
                    string protocol = kind is null ? fixedKind
                        : Text(row[kind])?.ToUpperInvariant() is { } t && (t.Contains("VRRP") || t.Contains("HSRP"))
                            ? (t.Contains("VRRP") ? "VRRP" : "HSRP") : fixedKind;
                    if (Text(row[group]) is { } id) builder.Add("HSRP / VRRP", Json.Int(row[node]), $"{protocol} {id}");
                }
            }
            catch (SwisRequestException e) { log.Debug(Source, $"{entity} couldn't be read ({e.Message})."); }
        }
    }

    /// <summary>
    /// Running configurations, through NCM's own information model. <c>NodeProperties</c> pairs
    /// each NCM node with its core node, the archive gives the latest running configuration of
    /// each by its download time, and its text is parsed once per <c>ConfigID</c>.
    /// </summary>
    private static async Task ConfigsAsync(
        ISwis swis, NetworkFacts.Builder builder, NetworkInventory inventory, IReadOnlySet<int> ids,
        IReadOnlyDictionary<int, HashSet<int>> peers, IReadOnlyList<string> entities, ColumnsOf cols, AppLog log, CancellationToken ct)
    {
        // NCM tables are preferred over Cirrus ones when both are listed.
        string? framework = entities.Contains("NCM.ConfigArchive", StringComparer.OrdinalIgnoreCase) ? "NCM"
            : entities.Contains("Cirrus.ConfigArchive", StringComparer.OrdinalIgnoreCase) ? "Cirrus"
            : null;
        if (framework is null || !entities.Contains(framework + ".NodeProperties", StringComparer.OrdinalIgnoreCase))
        {
            builder.Source("NCM configs", false, "NCM isn't installed, or this account can't see its configs. Spanning tree needs them.");
            return;
        }

        string archive = framework + ".ConfigArchive", props = framework + ".NodeProperties";
        var archiveColumns = await cols(archive);
        var propertyColumns = await cols(props);
        string? cfgId = Col(archiveColumns, "ConfigID"), cfgNode = Col(archiveColumns, "NodeID"),
                cfgType = Col(archiveColumns, "ConfigType"),
                cfgTime = Col(archiveColumns, "DownloadTime", "AttemptedDownloadTime"),
                cfgText = Col(archiveColumns, "Config"),
                ncmNode = Col(propertyColumns, "NodeID"), coreNode = Col(propertyColumns, "CoreNodeID");
        if (cfgId is null || cfgNode is null || cfgTime is null || cfgText is null || ncmNode is null || coreNode is null)
        {
            builder.Source("NCM configs", false, $"{archive} doesn't have the expected columns.");
            return;
        }

        try
        {
            // Only the network devices among the scope and its VLAN peers are paired with
            // their core node.
            HashSet<int> network = new(ids.Where(id => inventory.ById[id].Category is NodeCategory.Unknown or NodeCategory.Network)
                                             .Concat(peers.Keys));
            Dictionary<string, int> toCore = new(StringComparer.OrdinalIgnoreCase);
            foreach (var row in await swis.QueryAsync($"SELECT {ncmNode}, {coreNode} FROM {props}", ct: ct))
            {
                string? node = Text(row[ncmNode]);
                // Only GUID-shaped NCM node IDs are kept, because they are quoted into the archive
                // query below.
                if (node is not null && Guid.TryParse(node, out _) && network.Contains(Json.Int(row[coreNode])))
                    toCore[node] = Json.Int(row[coreNode]);
            }
            // Peer configurations serve only root election for the fetched switches. If NCM holds
            // none of the fetched switches, nothing is read.
            if (!toCore.Values.Any(ids.Contains))
            {
                builder.Source("NCM configs", true, "NCM manages none of these devices.");
                return;
            }

            Dictionary<int, (string Id, DateTime Downloaded)> latest = new();
            // Running configurations only.
            foreach (string[] keys in toCore.Keys.Chunk(100))
            {
                string filter = $"{cfgNode} IN ({string.Join(",", keys.Select(k => $"'{k}'"))})"
                                + (cfgType is null ? "" : $" AND {cfgType} = 'Running'");
                foreach (var row in await swis.QueryAsync(
                             $"SELECT {cfgId}, {cfgNode}, {cfgTime} FROM {archive} WHERE {filter}", ct: ct))
                {
                    string? id = Text(row[cfgId]);
                    // Config IDs are quoted into the text query below, so only GUID-shaped ones
                    // are kept.
                    if (id is null || !Guid.TryParse(id, out _)) continue;
                    string? node = Text(row[cfgNode]);
                    if (node is null || !toCore.TryGetValue(node, out int core)) continue;
                    // A time that won't parse becomes MinValue, so any dated download beats it.
                    DateTime when = DateTime.TryParse(Text(row[cfgTime]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t) ? t : DateTime.MinValue;
                    // Only a strictly later download replaces the current one. On a tie the first
                    // row read stays.
                    if (!latest.TryGetValue(core, out var seen) || when > seen.Downloaded) latest[core] = (id, when);
                }
            }

            // The cache is static and shared across loads. Entries are never removed here, so a
            // config ID seen before is not downloaded again.
            var missing = latest.Values.Select(v => v.Id).Where(id => !ParsedConfigs.ContainsKey(id)).ToList();
            foreach (string[] batch in missing.Chunk(ConfigChunk))
            {
                foreach (var row in await swis.QueryAsync(
                             $"SELECT {cfgId}, {cfgText} FROM {archive} WHERE {cfgId} IN ({string.Join(",", batch.Select(id => $"'{id}'"))})", ct: ct))
                {
                    string? id = Text(row[cfgId]);
                    if (id is not null) ParsedConfigs[id] = ConfigFacts.Parse((string)row[cfgText]!);
                }
            }
            // Configs whose text didn't come back are left out rather than failing the load.
            Dictionary<int, ConfigFacts> parsed = latest
                .Where(kv => ParsedConfigs.ContainsKey(kv.Value.Id))
                .ToDictionary(kv => kv.Key, kv => ParsedConfigs[kv.Value.Id]);
            // Replaced on every read. It also holds peers' configurations, not only the fetched
            // switches'.
            LastParsed = parsed;

            // The fetched switches themselves are what their filters are about.
            foreach (var (id, f) in parsed)
                if (ids.Contains(id)) Merge(builder, id, f);

            // For the spanning-tree roots, a fetched switch carries the VLANs its facts list, a peer
            // the VLANs the VLAN table gave it.
            AddRoots(builder, parsed, (id, vlan) => ids.Contains(id)
                    ? builder.Of("VLAN", id).Contains(vlan.ToString())
                    : peers.TryGetValue(id, out var set) && set.Contains(vlan),
                ids, inventory);

            // direct counts the fetched switches; the rest are VLAN peers.
            int direct = parsed.Keys.Count(ids.Contains);
            builder.Source("NCM configs", true,
                $"{direct} running configs"
                + (parsed.Count > direct ? $" (+{parsed.Count - direct} of switches sharing their VLANs, for root bridges)" : "")
                + "; read in memory only, never saved");
        }
        catch (SwisRequestException e)
        {
            builder.Source("NCM configs", false, $"NCM configs couldn't be read ({e.Message}).");
        }
    }

    private static void Merge(NetworkFacts.Builder builder, int id, ConfigFacts f)
    {
        foreach (int vlan in f.Vlans)
            builder.Add("VLAN", id, vlan.ToString(), f.VlanNames.TryGetValue(vlan, out string? n) ? $"{vlan} · {n}" : null);
        foreach (string vrf in f.Vrfs) builder.Add("VRF", id, vrf);
        foreach (string p in f.Routing) builder.Add("Routing protocol", id, p);
        foreach (string area in f.OspfAreas) builder.Add("OSPF area", id, area);
        foreach (string asn in f.BgpAs) builder.Add("BGP AS", id, asn);
        foreach (string r in f.Redundancy) builder.Add("HSRP / VRRP", id, r);
        builder.Add("Spanning-tree mode", id, f.StpMode);
    }

    /// <summary>
    /// Elects spanning-tree roots per VLAN and per MST instance among the parsed
    /// configurations: the lowest bridge priority within each layer-2 component of the
    /// switches that carry it. A priority at the 32 768 default names no root, and equal
    /// lowest priorities are shown as a tie, with their candidates, rather than as the root.
    /// </summary>
    public static void AddRoots(
        NetworkFacts.Builder b, IReadOnlyDictionary<int, ConfigFacts> parsed,
        Func<int, int, bool>? carries = null, IReadOnlySet<int>? onlyFor = null,
        NetworkInventory? topology = null)
    {
        // By default a device carries a VLAN if its VLAN facet lists it.
        carries ??= (id, vlan) => b.Of("VLAN", id).Contains(vlan.ToString());
        // Layer-2 links between switches, both ways round.
        ILookup<int, int> l2 = (topology?.Links ?? []).Where(IsLayer2Link)
            .SelectMany(l => new[] { (l.A, l.B), (l.B, l.A) }).ToLookup(p => p.Item1, p => p.Item2);
        List<(string Role, int Id, string What, int Priority)> picks = [];

        // A VLAN with only a priority set, and never listed, still gets an election.
        foreach (int vlan in parsed.Values.SelectMany(c => c.Vlans.Concat(c.VlanPriority.Keys)).Distinct())
        {
            // A configured device must be a switch. A device without a config passes if carries
            // says so.
            bool CarriesVlan(int id) => IsSwitch(id)
                && (parsed.TryGetValue(id, out var c) && (c.Vlans.Contains(vlan) || c.VlanPriority.ContainsKey(vlan))
                    || carries(id, vlan));
            // Only parsed devices are members, but the walk may pass through unparsed carriers
            // between them.
            foreach (var (members, known) in Components(parsed.Keys.Where(CarriesVlan).ToList(), CarriesVlan))
                Elect(members.Select(id => (id, parsed[id].PriorityFor(vlan))).ToList(), $"VLAN {vlan}", known);
        }

        // Every device using MST competes in every instance. A device with no priority for an
        // instance falls back to its global priority, then to the default.
        foreach (int mst in parsed.Values.SelectMany(c => c.MstPriority.Keys).Distinct())
            foreach (var (members, known) in Components(
                         parsed.Where(kv => UsesMst(kv.Value)).Select(kv => kv.Key).ToList(), MayRunMst))
                Elect(members.Select(id => (id, parsed[id].MstPriority.TryGetValue(mst, out int p) ? p : parsed[id].GlobalPriority ?? ConfigFacts.DefaultPriority)).ToList(),
                    $"MST {mst}", known);

        // One label per role and VLAN or instance. Different components can elect different
        // priorities, for example "VLAN 10 · priority 4096–8192".
        foreach (var group in picks.GroupBy(p => (p.Role, p.What)))
        {
            int low = group.Min(p => p.Priority), high = group.Max(p => p.Priority);
            string what = group.Key.What + " · priority " + (low == high ? low.ToString() : $"{low}–{high}");
            foreach (var (role, id, name, _) in group) b.Add(role, id, name, what);
        }

        // Same link subnet, resolved from the configurations already fetched.
        bool SharesLinkSubnet(int a, int z) =>
            parsed.TryGetValue(a, out var ca) && parsed.TryGetValue(z, out var cz) && ca.SharesLinkSubnet(cz);

        // A device with no parsed configuration may be a switch; one with a configuration is what it says.
        bool IsSwitch(int id) => !parsed.TryGetValue(id, out var c) || c.Switches;

        // A link reported at layer 2 whose ends don't share a routed link subnet.
        bool IsLayer2Link(NetworkLink l) => l.Layer.Split('+').Contains("L2") && !SharesLinkSubnet(l.A, l.B);

        bool MayRunMst(int id) => !parsed.TryGetValue(id, out var c) || UsesMst(c);

        // The carriers split into layer-2 components, walking links through devices that pass.
        // Carriers with no links at all form one component that isn't known to be connected.
        IEnumerable<(List<int> Carriers, bool Known)> Components(List<int> carriers, Func<int, bool> passes)
        {
            // With no layer-2 links known at all, every carrier forms one component that is
            // treated as connected.
            if (!l2.Any()) { yield return (carriers, true); yield break; }
            var unlinked = carriers.Where(id => !l2[id].Any()).ToList();
            if (unlinked.Count > 0) yield return (unlinked, false);
            var mine = carriers.ToHashSet();
            var seen = new HashSet<int>(unlinked);
            foreach (int start in carriers.Where(id => !seen.Contains(id)))
            {
                var found = new List<int>();
                var queue = new Queue<int>([start]);
                seen.Add(start);
                while (queue.TryDequeue(out int id))
                {
                    // Devices walked through but not carrying the VLAN connect the component but
                    // aren't in it.
                    if (mine.Contains(id)) found.Add(id);
                    foreach (int n in l2[id]) if (passes(n) && seen.Add(n)) queue.Enqueue(n);
                }
                yield return (found, true);
            }
        }

        void Elect(List<(int Id, int Priority)> carriers, string what, bool known)
        {
            if (carriers.Count == 0) return;
            int best = carriers.Min(c => c.Priority);
            // Nothing below the default priority means nobody configured a root.
            if (best >= ConfigFacts.DefaultPriority) return;
            var tied = carriers.Where(c => c.Priority == best).ToList();
            // Two tied peer switches count as one root pair, and both are reported as the root.
            string role = tied.Count == 1 || (tied.Count == 2 && tied.All(c => parsed[c.Id].PeerSwitch))
                ? "Spanning-tree root" : "Root bridge tie";
            // A tie among switches that aren't known to be linked isn't reported.
            if (role == "Root bridge tie" && !known) return;
            // A tie lists its candidates.
            if (role == "Root bridge tie" && topology is not null)
            {
                var names = tied.Select(c => topology.ById.TryGetValue(c.Id, out var n) ? n.ShortName : c.Id.ToString())
                               .Order(StringComparer.OrdinalIgnoreCase).ToList();
                // At most three names are shown; five candidates give "a, b, c +2".
                what += " · " + string.Join(", ", names.Take(3)) + (names.Count > 3 ? $" +{names.Count - 3}" : "");
            }
            foreach (var c in tied)
                if (onlyFor is null || onlyFor.Contains(c.Id)) picks.Add((role, c.Id, what, best));
        }
    }

    private static string? Text(JsonNode? node)
    {
        if (node is null) return null;
        // JSON strings are used as they are. Numbers and booleans use their JSON text. Blank text
        // becomes null.
        string? value = node is JsonValue v && v.TryGetValue(out string? s) ? s : node.ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// The release from SolarWinds' IOSVersion, cut before the release marks and the copyright
    /// notice that may follow it.
    /// </summary>
    public static string? CleanOs(string? os)
    {
        if (string.IsNullOrWhiteSpace(os)) return null;
        string v = os.Trim();
        foreach (string mark in new[] { ", RELEASE", " RELEASE SOFTWARE", " Copyright" })
        {
            int at = v.IndexOf(mark, StringComparison.OrdinalIgnoreCase);
            // A mark at position 0 is ignored so the result can't become empty. For example,
            // "15.2(4)E10, RELEASE SOFTWARE (fc2)" becomes "15.2(4)E10".
            if (at > 0) v = v[..at];
        }
        return v.TrimEnd(',', ' ');
    }

    private static string? CleanVendor(string? vendor)
    {
        if (string.IsNullOrWhiteSpace(vendor)) return null;
        string v = vendor.Trim();
        // Suffixes are removed in list order, each at most once. "Example Networks, Inc." loses ",
        // Inc." and then " Networks", giving "Example".
        foreach (string suffix in new[] { ", Inc.", " Inc.", ", Inc", " Inc", " Networks", " Systems", ", LLC", " Corporation", " Corp." })
            if (v.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) v = v[..^suffix.Length].TrimEnd(',', ' ');
        return v;
    }

    /// <summary>Whether a configuration runs MST or sets an MST instance priority.</summary>
    internal static bool UsesMst(ConfigFacts f) => f.StpMode == "mst" || f.MstPriority.Count > 0;

    private delegate Task<IReadOnlyList<string>> ColumnsOf(string entity);
}
