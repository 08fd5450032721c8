using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Inventory;

/// <summary>
/// Reads what changes while you watch, using the same SolarWinds that has been keeping it all along: the syslog and traps it
/// was given and the VRF states it asks the devices for each poll. Like the inventory, nothing is sent anywhere.
///
/// Which entities that is differs between versions. Some give the node of a log entry one name, some another, so the
/// properties are asked for rather than assumed; a version that kept no syslog of its own is read as a version that never
/// received one; and a version without VRF polling is answered with no VRFs rather than asked and left to fail.
/// </summary>
public static class LiveReader
{
    private const string Source = "Live";
    /// <summary>
    /// IN lists are cut to this many ids per query, so 450 nodes take three queries: 200, 200 and
    /// 50.
    /// </summary>
    private const int Chunk = 200;
    /// <summary>
    /// Row cap per entity and batch. Rows come newest first, so a busy window loses its oldest
    /// rows, not its latest.
    /// </summary>
    private const int MaxRows = 2000;

    // What a given SolarWinds keeps under its names — found once and kept, like the inventory's sub-views.
    // Weakly keyed, so a dropped connection is not held for the life of the process.
    private static readonly ConditionalWeakTable<ISwis, Schema> Schemas = new();

                private sealed class Schema
        {
            /// <summary>Entity, node, name and state columns. Null when no VRF table could be found.</summary>
            public (string Entity, string Node, string Name, string Status)? Vrf { get; set; }

            public bool Read { get; set; }
            public List<(string Entity, string Time, string Node, string Text, bool? Trap)> Logs { get; } = [];
        }

    /// <summary>What the logs are asked from — tests.</summary>
    public static async Task<string?> EventSourceAsync(ISwis swis, CancellationToken ct = default)
    {
        var schema = await SchemaAsync(swis, ct);
        // Null, not an empty string, when no log entity had a time, node and text column.
        return schema.Logs.Count == 0
            ? null
            : string.Join(", ", schema.Logs.Select(l => l.Entity));
    }

    /// <summary>
    /// What happened on the nodes asked about since the window began — what the inspector reports first, before the
    /// pattern has had time to be learned.
    /// </summary>
    public static async Task<IReadOnlyList<NetworkEvent>> EventsAsync(
        ISwis swis, IReadOnlyCollection<int> nodeIds, TimeSpan window,
        AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;

        // What this version keeps the syslog and traps in, and what it calls what.
        var schema = await SchemaAsync(swis, ct);

        var events = new List<NetworkEvent>();
        // Rounded up and never below one minute: a 90-second window asks for 2 minutes, a zero
        // window for 1.
        var minutes = Math.Max(1, (int)Math.Ceiling(window.TotalMinutes));

        // One pass per log entity. When Orion.OLM.LogEntry exists it is the only entity; otherwise
        // syslog and traps are read separately.
        foreach (var (entity, time, node, text, trap) in schema.Logs)
        {
            // Non-positive ids are dropped, repeats removed and the rest sorted before chunking.
            // No ids means no query and an empty result.
            foreach (var batch in nodeIds.Where(id => id > 0).Distinct().Order().Chunk(Chunk))
            {
                try
                {
                    var rows = await swis.QueryAsync(
                        $"SELECT TOP {MaxRows} {node}, {time}, {text} FROM {entity} " +
                        $"WHERE {time} >= ADDMINUTE(-{minutes}, GETUTCDATE()) AND {node} IN ({string.Join(",", batch)}) " +
                        $"ORDER BY {time} DESC", ct: ct);

                    foreach (var r in rows)
                    {
                        var summary = r[text]?.ToString();
                        // Rows without text have nothing to classify and are dropped.
                        if (string.IsNullOrEmpty(summary)) continue;
                        // trap is null for the combined log entity, so Classify decides from the
                        // text.
                        events.Add(EventClassifier.Classify(Time(r[time]), Json.Int(r[node]), summary, trap));
                    }
                }
                catch (SwisRequestException ex)
                {
                    // A failed batch costs only its own rows; the remaining batches and entities
                    // are still read.
                    log.Debug(Source, $"{entity} couldn't be read ({ex.Message}).");
                }
            }
        }

        return Dedupe(events);
    }

    /// <summary>Most outages reach the logs from two sides of a link at once.</summary>
    public static IReadOnlyList<NetworkEvent> Dedupe(IEnumerable<NetworkEvent> events)
    {
        // Worse wins: the trap and its native log line would both match.
        static int Worse(NetworkEvent e) => (e.IsTrap ? 2 : 0) + (e.Summary.Contains("(line protocol)") ? 1 : 0);

        // Newest first. Within one timestamp the lower rank comes first, so the higher-ranked copy
        // is met later and replaces it.
        var all = events.OrderByDescending(e => e.TimeUtc).ThenBy(Worse).ToList();
        var kept = new List<NetworkEvent>();
        foreach (var e in all)
        {
            // A match needs the same node, kind and VLAN within 5 seconds, plus either one trap
            // and one syslog line or the same non-empty ports in the same order. Other never
            // merges. The comparison is with the entry already kept, so its time is that of
            // whichever copy won.
            var i = kept.FindIndex(k => k.NodeId == e.NodeId
                && k.Kind == e.Kind
                && k.Kind != EventKind.Other
                && Math.Abs((k.TimeUtc - e.TimeUtc).TotalSeconds) <= 5
                && k.Vlan == e.Vlan
                && (k.IsTrap != e.IsTrap || (k.Ports.Count > 0 && k.Ports.SequenceEqual(e.Ports))));
            if (i < 0) { kept.Add(e); continue; }
            var rest = kept[i];
            var worse = Worse(e) >= Worse(rest) ? e : rest;
            var better = ReferenceEquals(worse, e) ? rest : e;
            // The winner keeps its own time, kind and summary; only details it lacks are taken
            // from the other copy.
            kept[i] = worse with
            {
                Vrf = worse.Vrf ?? better.Vrf,
                Peer = worse.Peer ?? better.Peer,
                Vlan = worse.Vlan ?? better.Vlan,
                Ports = worse.Ports.Count > 0 ? worse.Ports : better.Ports,
            };
        }
        // Still newest first, as sorted above.
        return kept;
    }

    // ---------------------------------------------------------------- link ports

    /// <summary>
    /// SolarWinds' own stitching, read back: for each device asked about, which neighbour each of its ports leads to.
    /// The name a port appears under there decides the name the other end's syslog reports it as in the log text, so the
    /// link is drawn with the name the logs carry — and kept separate from the inventory's edges, which those logs never
    /// see. Key is <see cref="EventClassifier.PortKey"/>; the neighbour is keyed by id, which is all any caller does with it.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, int>> PortNeighborsAsync(
        ISwis swis, int nodeId, CancellationToken ct = default)
    {
        // Keys come from PortKey, so "Gi0/1" and "GigabitEthernet0/1" land on one entry.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var p = new Dictionary<string, object?> { ["n"] = nodeId };
            var links = await swis.QueryAsync(
                "SELECT SrcNodeID, SrcInterfaceID, DestNodeID, DestInterfaceID FROM Orion.TopologyConnections " +
                "WHERE SrcNodeID = @n OR DestNodeID = @n", p, ct);

            var names = new Dictionary<int, List<string>>();
            IReadOnlyList<JsonObject> ifs;
            try
            {
                // Name and Caption do say different things on some versions (DEVICE·Gi0/1 versus Gi0/1), so both
                // are read: neither alone is what the logs call the port.
                ifs = await swis.QueryAsync(
                    "SELECT InterfaceID, Name, Caption FROM Orion.NPM.Interfaces WHERE NodeID = @n", p, ct);
            }
            catch (SwisRequestException)
            {
                // A version without the Name column is asked for Caption alone. A second failure
                // falls to the outer catch.
                ifs = await swis.QueryAsync(
                    "SELECT InterfaceID, Caption FROM Orion.NPM.Interfaces WHERE NodeID = @n", p, ct);
            }

            foreach (var i in ifs)
            {
                // Each name is cut to its first word, then to what follows the last '·':
                // "DEVICE·Gi0/1" and "Gi0/1 uplink" both give "Gi0/1". Blank names add nothing.
                names[Json.Int(i["InterfaceID"])] = [.. new[] { i["Name"]?.ToString(), i["Caption"]?.ToString() }
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x!.Split(' ')[0].Split('·')[^1].Trim())
                    .Where(x => x.Length > 0)];
            }

            foreach (var l in links)
            {
                var srcNode = Json.Int(l["SrcNodeID"]);
                int otherIf, otherNode;
                // The interface taken is always the one on nodeId's side of the link, since names
                // holds only that node's interfaces. The node taken is the far end.
                if (srcNode != nodeId) { (otherIf, otherNode) = (Json.Int(l["DestInterfaceID"]), srcNode); }
                else { (otherIf, otherNode) = (Json.Int(l["SrcInterfaceID"]), Json.Int(l["DestNodeID"])); }

                // Links from a node to itself, and interfaces with no usable name, are skipped.
                if (otherNode == nodeId || !names.TryGetValue(otherIf, out var n)) continue;
                foreach (var name in n)
                    // First wins: where the same two ends share several links, either answers which neighbour the port faces.
                    result.TryAdd(EventClassifier.PortKey(name), otherNode);
            }
        }
        catch (SwisRequestException ex)
        {
            // A failed query leaves the map empty rather than throwing.
            AppLog.Instance.Debug(Source, $"Ports of node {nodeId} couldn't be matched to neighbours ({ex.Message}).");
        }
        return result;
    }

    /// <summary>
    /// VRFs that are down right now, per node — what the map answers for while nothing has been beaten out of it yet.
    /// Keyed case-insensitively: a name drawn with one case must find its key had it arrived in another.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, IReadOnlySet<string>>> VrfsDownAsync(
        ISwis swis, IReadOnlyCollection<int> nodeIds, CancellationToken ct = default)
    {
        var result = new Dictionary<int, IReadOnlySet<string>>();
        var schema = await SchemaAsync(swis, ct);
        // When this version has no usable VRF entity, the answer is no VRFs and nothing is
        // queried.
        if (schema.Vrf is not (var (entity, node, name, status))) return result;

        // As for the logs, non-positive ids are dropped and repeats removed before chunking.
        var ids = nodeIds.Where(id => id > 0).ToHashSet();
        foreach (var batch in ids.Order().Chunk(Chunk))
        {
            try
            {
                var rows = await swis.QueryAsync(
                    $"SELECT {node}, {name}, {status} FROM {entity} WHERE {node} IN ({string.Join(",", batch)})", ct: ct);
                foreach (var r in rows)
                {
                    // Only down rows are kept, so a node with nothing down has no key at all.
                    if (!IsDown(r[status])) continue;
                    var n = r[name]?.ToString();
                    if (string.IsNullOrEmpty(n)) continue;
                    var id = Json.Int(r[node]);
                    if (!result.TryGetValue(id, out var set))
                        result[id] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    ((HashSet<string>)set).Add(n);
                }
            }
            catch (SwisRequestException ex)
            {
                AppLog.Instance.Debug(Source, $"VRF state couldn't be read ({ex.Message}).");
            }
        }
        return result;
    }

    // SolarWinds puts the polled status in the same column differently from one version to the next: some write it
    // as its number, some as what it is called. Either way, only a down VRF is reported.
    public static bool IsDown(JsonNode? value)
    {
        if (value is null) return false;
        var s = value.ToString().Trim();
        // A number is down only when it is 2, so "1" is not. Text is down when it contains "down"
        // in any case, such as "Down".
        return int.TryParse(s, out var number) ? number == 2 : s.Contains("down", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A time without a zone is read as UTC. One that cannot be parsed becomes now, so the event is
    /// kept and shows as current.
    /// </summary>
    private static DateTime Time(JsonNode? node) =>
        DateTime.TryParse(node?.ToString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
            ? time
            : DateTime.UtcNow;

    // ---------------------------------------------------------------- schema discovery

    // Orion.OLM.LogEntry holds both the syslog and the SNMP traps where it exists; otherwise they are read from
    // Orion.SysLog and Orion.Traps. Message is preferred over TrapType as the text.
    // Orion.Routing.VRF is the polled VRF state (OperStatus: 1 up / 2 down).
    private static async Task<Schema> SchemaAsync(ISwis swis, CancellationToken ct)
    {
        // Only a completed discovery is cached. After a failure the next call asks again.
        if (Schemas.TryGetValue(swis, out var kept) && kept.Read) return kept;
        // Filled apart and kept only once whole: two callers at once, or a retry after a failed lookup, never add twice.
        var schema = new Schema();

        async Task<List<string>> ColumnsAsync(string entity)
        {
            var rows = await swis.QueryAsync(
                "SELECT Name FROM Metadata.Property WHERE EntityName = @e",
                new Dictionary<string, object?> { ["e"] = entity }, ct);
            return rows.Select(r => (string?)r["Name"]).OfType<string>().ToList();
        }

        try
        {
            var found = await swis.QueryAsync(
                "SELECT FullName FROM Metadata.Entity WHERE FullName IN ('Orion.OLM.LogEntry', 'Orion.SysLog', 'Orion.Traps') " +
                "OR FullName LIKE 'Orion.Routing.VRF%'", ct: ct);
            var names = found.Select(r => (string?)r["FullName"]).OfType<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Where the combined entity exists, SysLog and Traps are not read, so nothing is
            // counted twice; the trap flag is then left unknown.
            var sources = names.Contains("Orion.OLM.LogEntry")
                ? new (string Entity, bool? Trap)[] { ("Orion.OLM.LogEntry", null) }
                : new (string Entity, bool? Trap)[] { ("Orion.SysLog", false), ("Orion.Traps", true) }
                    .Where(x => names.Contains(x.Entity)).ToArray();

            foreach (var (entity, trap) in sources)
            {
                var cols = await ColumnsAsync(entity);
                // The first listed name the entity has wins, whatever its case. An entity lacking
                // any of the three columns is skipped.
                var time = FindColumn(cols, "DateTime", "TimeStamp", "ObservationTimestamp");
                var node = FindColumn(cols, "NodeID");
                var text = FindColumn(cols, "Message", "TrapType");
                if (time is null || node is null || text is null) continue;
                schema.Logs.Add((entity, time, node, text, trap));
            }

            // Only the exact entity name is used, whatever else the LIKE returned.
            foreach (var entity in names.Where(n => n.Equals("Orion.Routing.VRF", StringComparison.OrdinalIgnoreCase)))
            {
                var cols = await ColumnsAsync(entity);
                var node = FindColumn(cols, "NodeID");
                var name = FindColumn(cols, "Name", "VRFName", "VrfName");
                var status = FindColumn(cols, "OperStatus", "OperationalStatus", "Status", "VrfOperStatus", "State");
                if (node is null || name is null || status is null) continue;
                schema.Vrf = (entity, node, name, status);
            }

            AppLog.Instance.Debug(Source,
                $"Events from {(schema.Logs.Count == 0 ? "nowhere" : string.Join(", ", schema.Logs.Select(l => l.Entity)))}; " +
                $"VRF state {(schema.Vrf is { } vrf ? "from " + vrf.Entity + "." + vrf.Status : "not kept")}.");
            schema.Read = true;
            // Two discoveries running at once both complete, and the later store replaces the
            // earlier one.
            Schemas.AddOrUpdate(swis, schema);
        }
        catch (SwisRequestException ex)
        {
            // The empty schema is still returned: callers see no events and no VRFs until a later
            // call succeeds.
            AppLog.Instance.Warning(Source, $"Couldn't find where SolarWinds keeps syslog and traps ({ex.Message}).");
        }
        return schema;
    }

    /// <summary>
    /// This must rank events the same way as Worse in Dedupe.
    /// </summary>
    internal static int DedupeRank(NetworkEvent e) =>
        (e.IsTrap ? 2 : 0) + (e.Summary.Contains("(line protocol)") ? 1 : 0);

    /// <summary>
    /// The order of options is the preference. The first one present is returned in the casing the
    /// entity uses, or null when none is present.
    /// </summary>
    internal static string? FindColumn(List<string> cols, params string[] options)
        => options.Select(o => cols.FirstOrDefault(c => c.Equals(o, StringComparison.OrdinalIgnoreCase)))
                   .FirstOrDefault(c => c != null);
}
