/*
 * Reads map listings and project JSON from SWIS, saves a local backup file and writes edited JSON
 * back. LoadAsync fills a MapProject with both the raw column strings and parsed objects. Backup
 * saves the raw strings, so it records what the server sent even after callers have edited Data or
 * Graph in place. WriteAllAsync then serializes those parsed objects into one update against the
 * project's Uri.
 */
using System.Text.Json.Nodes;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Maps;

/// <summary>Reads and writes Orion Maps projects over SWIS, and keeps a backup before every write.</summary>
public sealed class MapRepository(ISwis swis, string? backupFolder = null)
{
    public ISwis Swis { get; } = swis;

    public string BackupFolder { get; } = backupFolder ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ixvitor", "Backups");

    public async Task<IReadOnlyList<MapSummary>> ListMapsAsync(CancellationToken ct = default)
    {
        var rows = await Swis.QueryAsync("SELECT DisplayName, ProjectID, Owner FROM Orion.Maps.Graphs", null, ct);
        // Rows without a ProjectID are dropped because LoadAsync looks projects up by it. A
        // missing name or owner becomes an empty string, and sorting ignores case.
        return rows.Where(r => !string.IsNullOrEmpty((string?)r["ProjectID"]))
            .Select(r => new MapSummary((string?)r["DisplayName"] ?? "", (string)r["ProjectID"]!, (string?)r["Owner"] ?? ""))
            .OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Parsed fresh on every call: writers edit <see cref="MapProject.Data"/> in place.</summary>
    public async Task<MapProject> LoadAsync(MapSummary map, CancellationToken ct = default)
    {
        // Only the first matching row is used. No row means the project no longer exists on the
        // server.
        var row = (await Swis.QueryAsync(
                "SELECT Uri, ProjectID, Data, GraphDefinition, EntityCount, CommitId FROM Orion.Maps.Projects WHERE ProjectID = @pid",
                new Dictionary<string, object?> { ["pid"] = map.ProjectId }, ct)).FirstOrDefault()
            ?? throw new MapNotFoundException($"The map \"{map.DisplayName}\" no longer exists on the server.");
        var raw = (string?)row["Data"];
        // A null Data column, or JSON that is an array or scalar rather than an object, fails the
        // load.
        if (raw is null || JsonNode.Parse(raw) is not JsonObject data)
            throw new InvalidDataException($"The map \"{map.DisplayName}\" has no readable data.");
        var rawGraph = (string?)row["GraphDefinition"];
        // If GraphDefinition is absent or not a JSON object, Graph stays null.
        return new MapProject
        {
            ProjectId = map.ProjectId,
            DisplayName = map.DisplayName,
            Uri = (string?)row["Uri"] ?? throw new InvalidDataException($"The map \"{map.DisplayName}\" has no Uri."),
            CommitId = row["CommitId"]?.DeepClone(),
            EntityCount = Json.Int(row["EntityCount"]),
            RawData = raw,
            RawGraph = rawGraph,
            Data = data,
            Graph = rawGraph is null ? null : JsonNode.Parse(rawGraph) as JsonObject,
        };
    }

    /// <summary>Saves the map as loaded, in the shape <see cref="MapBackups"/> reads back; returns the file's path.</summary>
    public string Backup(MapProject p)
    {
        Directory.CreateDirectory(BackupFolder);
        // Underscores are replaced too, so the only underscores in the file name are the one after
        // the timestamp and any counter suffix; "a_b" becomes "a-b".
        var safe = string.Concat(p.DisplayName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '_' ? '-' : c));
        var stem = Path.Combine(BackupFolder, $"{DateTime.Now:yyyyMMdd-HHmmss}_{safe}");
        var path = stem + ".json";
        // For example, a third backup of one map within one second becomes stem_3.json.
        for (var n = 2; File.Exists(path); n++) path = $"{stem}_{n}.json";   // two backups in one second
        var doc = new JsonObject
        {
            ["ProjectID"] = p.ProjectId,
            ["DisplayName"] = p.DisplayName,
            ["Data"] = p.RawData,
            ["GraphDefinition"] = p.RawGraph,
            ["EntityCount"] = p.EntityCount,
            ["CommitId"] = p.CommitId?.DeepClone(),
        };
        File.WriteAllText(path, doc.ToJsonString());
        return path;
    }

    public Task WriteAllAsync(MapProject p, int entityCount, CancellationToken ct)
    {
        // The entity count comes from the caller, not from the loaded EntityCount.
        var patch = new Dictionary<string, object?> { ["Data"] = p.Data.ToJsonString(), ["EntityCount"] = entityCount };
        // Without a loaded graph, GraphDefinition is left out of the patch rather than cleared.
        if (p.Graph is not null) patch["GraphDefinition"] = p.Graph.ToJsonString();
        return Swis.UpdateAsync(p.Uri, patch, ct);
    }
}
