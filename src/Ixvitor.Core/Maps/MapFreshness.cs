using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Ixvitor.Core.Health;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Maps;

/// <summary>
/// Sorts a map's devices against the inventory: placed devices that went stale, and tag-matched
/// nodes not placed yet.
/// </summary>
public static class MapFreshness
{
    const string Source = "Map check";
    /// <summary>
    /// Compared with StatusInfo.Code. The same value decides the stale list here, the new-node
    /// filter and which ids CheckAllAsync asks down times for.
    /// </summary>
    const int Down = 2;

    /// A Down node counts as stale once it has been down this long.
    public static TimeSpan StaleAfter { get; set; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Works on the map data exactly as it will be written, so the preview is the saved
    /// result. Nodes have no geometry field anywhere in SolarWinds, so "moved" can't be
    /// detected - only membership is.
    /// </summary>
    public static Freshness Check(
        IEnumerable<MapDevice> devices, NetworkInventory inventory, MapTag tag,
        IReadOnlyDictionary<int, StatusInfo> statuses,
        IReadOnlyDictionary<int, DateTime?> downSince, DateTime nowUtc,
        IReadOnlyDictionary<string, IReadOnlyDictionary<int, string>>? propertyValues = null,
        NetworkFacts? facts = null)
    {
        // One node per Opid.
        var byOpid = inventory.Nodes.GroupBy(n => n.Opid).ToDictionary(g => g.Key, g => g.First());
        // A NodeOpid can appear twice in one project's Devices[]; both copies read as placed.
        var deviceList = devices.ToList();
        // Holds NodeIds, so two device copies of one node mark it placed once.
        var placed = new HashSet<int>();
        var stale = new List<StaleDevice>();
        foreach (var d in deviceList)
        {
            if (!byOpid.TryGetValue(d.Opid, out var node))
            {
                // Orion nodes only: Other-type stubs have no NodeOpid to poll, so nothing
                // can ever resolve one again.
                if (d.Opid.Contains("Orion.Nodes_", StringComparison.Ordinal))
                    stale.Add(new StaleDevice(d.Opid, null, 
                        string.IsNullOrWhiteSpace(d.DisplayName) ? d.Opid : d.DisplayName,
                        "Isn't a node in SolarWinds anymore (deleted), so the map shows an empty element."));
                // An unresolved device whose Opid isn't an Orion node is skipped without a
                // warning.
                continue;
            }
            placed.Add(node.NodeId);
            // A Down node with no downSince entry goes no further. DownSinceAsync drops unknown
            // nodes after a failed lookup, so those are never called stale.
            if (statuses.GetValueOrDefault(node.NodeId)?.Code != Down
                || !downSince.TryGetValue(node.NodeId, out var since)) continue;

            // No links reads as "connections deleted elsewhere".
            var gone = inventory.Links.Any(l => l.A == node.NodeId || l.B == node.NodeId)
                ? "" : " SolarWinds no longer has its connections.";
            // Null means the lookup ran and found neither an event nor a poll time, or found a
            // time it couldn't parse.
            if (since is null) stale.Add(new StaleDevice(d.Opid, node.NodeId, node.Caption,
                "Down for longer than SolarWinds keeps events." + gone));
            else if (nowUtc - since.Value >= StaleAfter) stale.Add(new StaleDevice(d.Opid, node.NodeId, node.Caption,
                $"Down for {Duration(nowUtc - since.Value)}." + gone));
        }

        // Ignored nodes are kept out of the new list only. A placed ignored node can still be
        // reported stale.
        var ignored = tag.Ignored.ToHashSet();
        // Only devices the tag produces - otherwise every node elsewhere in the Orion world
        // that this map doesn't hold would show up as "new" with an Add button that could
        // silently add a different node than the one it refers to.
        var newNodes = tag.IsEmpty ? [] :
            inventory.Nodes.Where(n => !placed.Contains(n.NodeId) && !ignored.Contains(n.NodeId)
                                       && tag.Matches(n, propertyValues, facts))
            // A node down for StaleAfter or longer, or for an unknown time, isn't offered as new.
            .Where(n => statuses.GetValueOrDefault(n.NodeId)?.Code != Down
                        || !downSince.TryGetValue(n.NodeId, out var s)
                        || (s is not null && nowUtc - s.Value < StaleAfter))
            .OrderBy(n => n.Caption, StringComparer.OrdinalIgnoreCase).ToList();
        // The flag is true only when the tag produces devices, matching the empty new list above.
        return new Freshness(newNodes, stale, !tag.IsEmpty);
    }

    /// <summary>
    /// Floors each unit and counts a month as 30 days. Examples: 65 days gives "2 months", 20 days
    /// gives "2 weeks", 90 minutes gives "90 minutes", and under a minute gives "1 minutes".
    /// </summary>
    public static string Duration(TimeSpan t) =>
        t.TotalDays >= 60 ? $"{(int)(t.TotalDays / 30)} months" :
        t.TotalDays >= 14 ? $"{(int)(t.TotalDays / 7)} weeks" :
        t.TotalDays >= 2 ? $"{(int)t.TotalDays} days" :
        t.TotalHours >= 2 ? $"{(int)t.TotalHours} hours" : $"{Math.Max(1, (int)t.TotalMinutes)} minutes";

    /// <summary>Reads the latest down event per node from Orion.Events, falling back to
    /// the last uptime poll where no event is found. Nodes with no readable time map to
    /// null.</summary>
    public static async Task<IReadOnlyDictionary<int, DateTime?>> DownSinceAsync(
        ISwis swis, IReadOnlyCollection<int> downIds, AppLog? log = null,
        CancellationToken ct = default)
    {
        // Distinct keeps ToDictionary from throwing on a repeated id. Every asked id starts as
        // unknown.
        var result = downIds.Distinct().ToDictionary(id => id, _ => (DateTime?)null);
        // Any chunk that fails voids the whole lookup - a partial answer (down-for-a-week
        // for only the nodes the failing chunks covered) is exactly the case the
        // precaution below exists for.
        bool eventsRead = true;
        // At most 400 ids per query keeps each IN clause bounded. For example, 900 ids make three
        // chunks.
        foreach (var chunk in result.Keys.ToList().Chunk(400))
        {
            var p = string.Join(",", chunk);
            async Task<bool> Ask(string swql)
            {
                try
                {
                    foreach (var r in await swis.QueryAsync(swql, null, ct))
                    {
                        var id = Json.Int(r["NodeID"]);
                        // The first answer wins. The null check stops the poll fallback from
                        // overwriting an event time. Ids not asked about, or not positive, are
                        // ignored.
                        if (id > 0 && result.ContainsKey(id) && result[id] is null) result[id] = Time(r["T"]);
                    }
                    return true;
                }
                catch (SwisRequestException e)
                {
                    (log ?? AppLog.Instance).Debug(Source, $"Couldn't read down times ({e.Message}).");
                    // Only SWIS request failures are caught. Any other exception ends the whole
                    // lookup.
                    return false;
                }
            }
            // Only the events query feeds eventsRead. A failed fallback query is logged, but it
            // doesn't void the lookup.
            eventsRead &= await Ask("SELECT NetObjectID AS NodeID, MAX(EventTime) AS T FROM Orion.Events " +
                $"WHERE EventType = 1 AND NetObjectType = 'N' AND NetObjectID IN ({p}) GROUP BY NetObjectID");
            // What's still unknown just fell outside the event window - ask where polling
            // last saw it. Fewer fallback nodes means a smaller clause per request.
            var missing = chunk.Where(id => result[id] is null).ToList();
            if (missing.Count > 0) await Ask("SELECT NodeID, LastSystemUpTimePollUtc AS T FROM Orion.Nodes " +
                $"WHERE NodeID IN ({string.Join(",", missing)})");
        }
        // A failed lookup must not turn every unanswered down node into a "down for longer
        // than SolarWinds keeps events" warning - those are left out as unknown.
        if (!eventsRead) foreach (var id in result.Where(r => r.Value is null).Select(r => r.Key).ToList())
            result.Remove(id);
        return result;
    }

    /// <summary>
    /// A time without a zone is read as UTC. A non-string or unparseable value gives null, the same
    /// as no row.
    /// </summary>
    static DateTime? Time(JsonNode? node)
        => (node is JsonValue v && v.TryGetValue<string>(out var s)
            && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
            ? t : null;

    /// <summary>One map's preview - the single-map form of CheckAllAsync.</summary>
    public static async Task<Freshness> CheckAsync(
        ISwis swis, MapProject project, NetworkInventory inventory, MapTag tag,
        AppLog? log = null, CancellationToken ct = default)
        => (await CheckAllAsync(swis,
            [(project.ProjectId, MapData.Devices(project.Data), tag)], inventory, log, ct))[project.ProjectId];

    /// <summary>The value of each custom property the tags ask about, read once for all of
    /// them - the bundle doesn't carry these, and a map can tag on several at once.
    /// Public so the tag test tool shows the values a node really has.</summary>
    public static async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<int, string>>> PropertyValuesAsync(
        ISwis swis, IEnumerable<MapTag> tags, AppLog? log = null,
        CancellationToken ct = default)
    {
        // Unreadable propnames leave the node out of the preview instead of failing it.
        var result = new Dictionary<string, IReadOnlyDictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        // Case-insensitive Distinct matches the dictionary's comparer, so a name written in two
        // casings is read once.
        foreach (var name in tags.SelectMany(t => t.Properties).Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A name that fails has no entry, so Matches finds no value for any node on it.
            try { result[name] = await InventoryLoader.CustomPropertyValuesAsync(swis, name, ct); }
            catch (Exception e) when (e is SwisRequestException or ArgumentException)
            {
                (log ?? AppLog.Instance).Warning(Source, $"Couldn't read custom property {name} ({e.Message}).");
            }
        }
        return result;
    }

    /// <summary>Per-map preview across several maps - one status fetch and one down-time
    /// query for all of them instead of one per map.</summary>
    public static async Task<IReadOnlyDictionary<string, Freshness>> CheckAllAsync(
        ISwis swis, IReadOnlyList<(string ProjectId, IReadOnlyList<MapDevice> Devices, MapTag Tag)> maps,
        NetworkInventory inventory, AppLog? log = null, CancellationToken ct = default)
    {
        // Keeps the first NodeId per Opid, the same choice Check makes.
        var byOpid = inventory.Nodes.GroupBy(n => n.Opid).ToDictionary(g => g.Key, g => g.First().NodeId);
        // Custom property values are read once for all tags, not once per map.
        var tags = maps.Select(m => m.Tag).ToList();
        var values = await PropertyValuesAsync(swis, tags, log, ct);
        // Network facts are only loaded when some tag filters on them.
        var facts = maps.Any(m => !m.Tag.Filter.IsEmpty)
            ? await NetworkFactsLoader.LoadAsync(swis, inventory, null, NeedsConfigs(tags), log, ct) : null;
        // An unresolved Opid yields 0 here and is dropped by the id > 0 filter.
        var statuses = await Health.NodeHealthReader.StatusesChunkedAsync(swis,
            maps.SelectMany(m => m.Devices.Select(d => byOpid.GetValueOrDefault(d.Opid))
                   .Concat(m.Tag.IsEmpty ? [] : inventory.Nodes
                       .Where(n => m.Tag.Matches(n, values, facts)).Select(n => n.NodeId)))
                .Where(id => id > 0).Distinct().ToList(), ct);
        // Statuses cover placed devices and every node a tag produces, so down times are
        // known for both the stale list and the new-node list.
        var down = statuses.Where(s => s.Value.Code == Down).Select(s => s.Key).ToList();
        // With nothing down, the down-time queries are skipped entirely.
        var since = down.Count == 0
            ? new Dictionary<int, DateTime?>()
            : await DownSinceAsync(swis, down, log, ct);
        // One instant for all maps, so every map is judged against the same time.
        var now = DateTime.UtcNow;
        // Keys compare case-insensitively, so two ProjectIds differing only by case make
        // ToDictionary throw.
        return maps.ToDictionary(m => m.ProjectId, m =>
            Check(m.Devices, inventory, m.Tag, statuses, since, now, values, facts),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True when any tag asks about something only the node's connections
    /// and its poller's configuration carry - those sweeps are skipped otherwise.</summary>
    static bool NeedsConfigs(IEnumerable<MapTag> tags) => tags
        .SelectMany(t => t.Filter.Criteria)
        .Any(c => c.Facet is not ("Vendor" or "Model" or "OS version" or "Location" or "Polling engine"));
}

/// <summary>What the map list shows for one map.</summary>
public sealed record MapSummary(string DisplayName, string ProjectId, string Owner)
{
}
