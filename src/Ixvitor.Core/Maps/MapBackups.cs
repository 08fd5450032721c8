using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Maps;

/// <summary>
/// Lists a map's JSON backups and restores one of them over the map.
/// </summary>
public static class MapBackups
{
    private const string Source = "Backups";

    /// <summary>One map's backups, newest first.</summary>
    public static IReadOnlyList<MapBackup> List(string folder, string projectId)
    {
        if (!Directory.Exists(folder)) return [];

        var found = new List<MapBackup>();
        foreach (var path in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject doc
                    || (string?)doc["ProjectID"] != projectId) continue;

                // A backup with no Data, or Data that isn't an object, lists as zero devices, the
                // same as an empty map.
                var devices = (string?)doc["Data"] is { } data
                              && JsonNode.Parse(data) is JsonObject map
                                  ? MapData.Devices(map).Count
                                  : 0;
                // CommitId is kept as raw JSON text, so a string value keeps its quotes. It is
                // null when absent.
                found.Add(new MapBackup(path, TakenAt(path), projectId,
                    (string?)doc["DisplayName"] ?? "", devices, doc["CommitId"]?.ToJsonString()));
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                       or InvalidOperationException)
            {
                // One unreadable backup file shouldn't hide the rest.
            }
        }
        // Backups stamped in the same second are ordered by when they were written.
        return found.OrderByDescending(b => b.Taken)
            .ThenByDescending(b => File.GetLastWriteTimeUtc(b.Path)).ToList();
    }

    /// <summary>
    /// Writes a backup back over the map. The backup has to be for that map — a stray or
    /// edited file naming another project's ID is refused.
    ///
    /// Before it writes, the map as it stands now is backed up again: restoring a month-old
    /// snapshot shouldn't be the thing that loses last week's edit. Returns where that safety
    /// copy went.
    ///
    /// The restore writes the graph too when the backup recorded one, so the entity count
    /// follows; on a map without one only the data is replaced, which beats refusing.
    /// </summary>
    public static async Task<string> RestoreAsync(ISwis swis, MapRepository repo, MapSummary map,
                                                  MapBackup backup, AppLog? log = null,
                                                  CancellationToken ct = default)
    {
        log ??= AppLog.Instance;

        var doc = JsonNode.Parse(await File.ReadAllTextAsync(backup.Path, ct)) as JsonObject
                  ?? throw new InvalidDataException("The backup file isn't valid.");
        if ((string?)doc["ProjectID"] != map.ProjectId)
            throw new InvalidDataException(
                $"That backup is for a different map ({(string?)doc["DisplayName"]}).");

        var data = (string?)doc["Data"]
                   ?? throw new InvalidDataException("The backup has no map data.");
        if (JsonNode.Parse(data) is not JsonObject)
            throw new InvalidDataException("The backup's map data isn't valid.");

        var before = await repo.LoadAsync(map, ct);
        // The safety copy is taken before any write, so if loading or backing up throws, the map
        // is left untouched.
        var safety = repo.Backup(before);

        var patch = new Dictionary<string, object?> { ["Data"] = data };
        var graph = (string?)doc["GraphDefinition"];
        // Without a recorded graph, the map's current graph and entity count are left as they are.
        if (graph != null)
        {
            patch["GraphDefinition"] = graph;
            patch["EntityCount"] = Json.Int(doc["EntityCount"], 0);
        }

        log.Info(Source, $"Restoring \"{map.DisplayName}\" from {backup.FileName}.");
        await swis.UpdateAsync(before.Uri, patch, ct);

        var restored = await repo.LoadAsync(map, ct);
        var expect = MapData.Devices((JsonObject)JsonNode.Parse(data)!).Count;
        var have = MapData.Devices(restored.Data).Count;
        // A mismatch only warns. The update stays in place and the safety copy is the way back.
        if (have != expect)
            log.Warning(Source, $"Restored, but the map reads back with {have} devices instead of {expect}.");
        else
            log.Success(Source, $"Restored \"{map.DisplayName}\" to {backup.Taken:g} ({have} devices).");

        await MapTags.StampAsync(swis, map.ProjectId,
            $"restored the backup from {backup.Taken:yyyy-MM-dd HH:mm}", log, ct);
        return safety;
    }

    /// Backup names start with their time to the second; where the name doesn't parse, the
    /// file's last write time is used instead.
    private static DateTime TakenAt(string path)
    {
        // A name with no underscore keeps its ".json" ending here, which never parses, so it falls
        // back to the write time.
        var stamp = Path.GetFileName(path).Split('_')[0];
        return DateTime.TryParseExact(stamp, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var named)
            ? named
            : File.GetLastWriteTime(path);
    }
}

/// <summary>Thrown when a map can't be created, carrying the reason.</summary>
public sealed class MapCreateException(string message) : Exception(message);
