using System.Linq;
using System.Text.Json.Nodes;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Health;

/// <summary>One piece of Orion hardware-health data — a sensor that isn't OK — together with its status.</summary>
public sealed record HardwareProblem(string Name, StatusInfo Status);

/// <summary>What SolarWinds' hardware-health monitor reckons about one node.</summary>
/// <param name="Monitored"><c>false</c> when hardware health isn't being monitored for the node (or the queries couldn't be made).</param>
/// <param name="Overall">The node's overall hardware-health status (<see cref="Monitored"/> only).</param>
/// <param name="Problems">The sensors that aren't OK right now, worst first (empty when the node is healthy).</param>
/// <param name="Note">An explanation of <see cref="OverallText"/> when not monitored or unreadable.</param>
public sealed record HardwareHealth(bool Monitored, StatusInfo? Overall, IReadOnlyList<HardwareProblem> Problems, string? Note)
{
    /// <summary>The overall state as one plain line — "Normal", "Unknown", or the status text otherwise.</summary>
    public string OverallText => Monitored ? (Overall is null ? "Unknown" : Overall.Code != 1 ? Overall.Text : "Normal") : Note ?? "Not monitored";
}

/// <summary>
/// Reads the SolarWinds-computed bits of node health — the overall node status (Orion.Nodes.Status), the nodes with active
/// alerts and Orion's hardware health (Orion.HardwareHealth.*). This is just the data, one batch query for however many nodes a map needs.
/// </summary>
public static class NodeHealthReader
{
    // the hardware-health data Orion collects:
    // one HardwareInfo row per monitored device + any of its HardwareItem rows that aren't OK.
    private const string InfoEntity = "Orion.HardwareHealth.HardwareInfo";
    private const string ItemEntity = "Orion.HardwareHealth.HardwareItem";

    /// <summary>The Orion node status for a set of node ids, in ONE batched query.</summary>
    public static async Task<IReadOnlyDictionary<int, StatusInfo>> StatusesAsync(
        ISwis swis, IEnumerable<int> nodeIds, CancellationToken ct = default)
    {
        // Non-positive and repeated ids are dropped; with none left, no query runs and the result
        // is empty.
        var ids = nodeIds.Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<int, StatusInfo>();

        // The ids are ints, so joining them straight into the IN list needs no quoting.
        var rows = await swis.QueryAsync(
            "SELECT NodeID, Status, StatusDescription FROM Orion.Nodes WHERE NodeID IN (" + string.Join(",", ids) + ")", ct: ct);
        return rows.ToDictionary(
            r => Json.Int(r["NodeID"]),
            r => StatusInfo.From(Json.Int(r["Status"]), (string?)r["StatusDescription"]));
    }

    /// <summary>Overall node status for any number of ids — the query queued in chunks, merged.</summary>
    public static async Task<IReadOnlyDictionary<int, StatusInfo>> StatusesChunkedAsync(
        ISwis swis, IEnumerable<int> nodeIds, CancellationToken ct = default)
    {
        var all = new Dictionary<int, StatusInfo>();
        // Chunks of at most 400 bound each IN list; 1000 ids make three queries of 400, 400 and
        // 200.
        foreach (var chunk in nodeIds.Where(i => i > 0).Distinct().Chunk(400))
            foreach (var (id, s) in await StatusesAsync(swis, chunk, ct)) all[id] = s;
        return all;
    }

    /// <summary>Node ids with at least one <i>active</i> alert attached (via AlertObjects' RelatedNodeId).</summary>
    public static async Task<IReadOnlySet<int>> AlertedNodesAsync(ISwis swis, CancellationToken ct = default)
    {
        // Any SWIS request failure reads as "no alerted nodes" rather than an error.
        try
        {
            var rows = await swis.QueryAsync(
                "SELECT DISTINCT ao.RelatedNodeId AS NodeID FROM Orion.AlertActive aa INNER JOIN Orion.AlertObjects ao ON aa.AlertObjectID = ao.AlertObjectID WHERE ao.RelatedNodeId IS NOT NULL", ct: ct);
            return rows.Select(r => Json.Int(r["NodeID"])).Where(i => i > 0).ToHashSet();
        }
        catch (SwisRequestException) { return new HashSet<int>(); }
    }

    // ---------------- Orion hardware health ----------------

    /// <summary>
    /// Orion's hardware-health reckoning for a node (Orion.HardwareHealth.HardwareInfo for the node + its non-OK HardwareItem rows).
    /// When the server lacks the entity's columns this returns a "not available" note instead of throwing; a failed query
    /// is reported in the note too. Worst sensors first.
    /// </summary>
    public static async Task<HardwareHealth> HardwareAsync(ISwis swis, int nodeId, CancellationToken ct = default)
    {
        // Failures in the metadata lookups are caught here too and become the note.
        try
        {
            // Metadata.Property is checked first so the query names only columns this server
            // actually has.
            var columns = await ColumnsAsync(swis, InfoEntity, ct);
            if (!columns.Contains("NodeID") || !columns.Contains("Status"))
                return new HardwareHealth(false, null, Array.Empty<HardwareProblem>(), "Hardware health isn't available on this server");

            // The id column name varies between "ID" and "HardwareInfoID". Without either, the
            // overall status is still reported but no sensors are listed.
            var idCol = columns.Contains("ID") ? "ID" : columns.Contains("HardwareInfoID") ? "HardwareInfoID" : null;
            var selects = new List<string> { "Status" };
            if (columns.Contains("StatusDescription")) selects.Add("StatusDescription");
            if (idCol is not null) selects.Add(idCol);

            var rows = await swis.QueryAsync(
                $"SELECT {string.Join(", ", selects)} FROM {InfoEntity} WHERE NodeID = @id",
                new Dictionary<string, object?> { ["id"] = nodeId }, ct);
            // Only the first HardwareInfo row for the node is used.
            var info = rows.FirstOrDefault();
            if (info is null)
                return new HardwareHealth(false, null, Array.Empty<HardwareProblem>(), "Not monitored for this device");

            var overall = StatusInfo.From(Json.Int(info["Status"]), (string?)info["StatusDescription"]);
            var problems = idCol is null ? Array.Empty<HardwareProblem>() : await ProblemsAsync(swis, Json.Int(info[idCol]), ct);
            return new HardwareHealth(true, overall, problems, null);
        }
        catch (SwisRequestException ex) { return new HardwareHealth(false, null, Array.Empty<HardwareProblem>(), $"Couldn't read hardware health ({ex.Message})"); }
    }

    /// <summary>
    /// Lists the non-OK sensors under one HardwareInfo row, at most 20, worst first. It returns
    /// empty when the item entity lacks the needed columns.
    /// </summary>
    private static async Task<IReadOnlyList<HardwareProblem>> ProblemsAsync(ISwis swis, int infoId, CancellationToken ct)
    {
        var columns = await ColumnsAsync(swis, ItemEntity, ct);
        if (!columns.Contains("HardwareInfoID") || !columns.Contains("Status")) return Array.Empty<HardwareProblem>();

        // Prefers DisplayName over Name. With neither, no sensor can be labelled, so none are
        // returned.
        var nameCol = columns.Contains("DisplayName") ? "DisplayName" : columns.Contains("Name") ? "Name" : null;
        if (nameCol is null) return Array.Empty<HardwareProblem>();
        var descExtra = columns.Contains("StatusDescription") ? ", StatusDescription" : "";

        // Status 1 is the OK code, the same one OverallText shows as "Normal", so healthy sensors
        // are excluded here.
        var rows = await swis.QueryAsync(
            $"SELECT {nameCol} AS ItemName, Status{descExtra} FROM {ItemEntity} WHERE HardwareInfoID = @hid AND Status <> 1",
            new Dictionary<string, object?> { ["hid"] = infoId }, ct);

        // A sensor with no name is shown as "Sensor". Ordering by Kind descending puts the worst
        // first, and only the top 20 are kept.
        return rows.Select(r => new HardwareProblem((string?)r["ItemName"] ?? "Sensor", StatusInfo.From(Json.Int(r["Status"]), (string?)r["StatusDescription"])))
                   .OrderByDescending(p => p.Status.Kind)
                   .Take(20).ToList();
    }

    /// <summary>
    /// Column names are matched case-insensitively, so the checks tolerate casing differences in
    /// the metadata.
    /// </summary>
    private static async Task<HashSet<string>> ColumnsAsync(ISwis swis, string entity, CancellationToken ct)
    {
        var rows = await swis.QueryAsync("SELECT Name FROM Metadata.Property WHERE EntityName = @e",
            new Dictionary<string, object?> { ["e"] = entity }, ct);
        return rows.Select(r => (string?)r["Name"])
                   .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
