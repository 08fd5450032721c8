using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Logging;

namespace Ixvitor.Core.Maps;

/// <summary>Pushes a laid-out set of devices into a map and reads it back to check.</summary>
public static class MapWriter
{
    private const string Source = "Writer";

    /// <summary>Works out the change without touching anything.</summary>
    /// <param name="removeOthers">
    ///  Remove devices that are on the map but not in the layout.
    /// </param>
    /// <param name="labelFor">
    ///  Opid to the device's name, used for devices that are on the map but not in the layout.
    /// </param>
    public static MapChangePlan Plan(
        MapSummary map, MapProject project,
        IReadOnlyList<Placement> placements, bool removeOthers,
        Func<string, string>? labelFor = null,
        LinkMetrics metrics = LinkMetrics.KeepCurrent,
        IReadOnlySet<string>? remove = null)
    {
        var metricsBefore = (string)project.Data["metricsPillVisibility"]!;
        // A null stored value means the current setting is kept. MetricsChange is set only when a
        // different value would be stored.
        var metricsAfter = LinkMetricsValues.ToStored(metrics);

        // A repeated Opid on the map is compared by its first copy only.
        var existing = MapData.Devices(project.Data).GroupBy(d => d.Opid).ToDictionary(g => g.Key, g => g.First());
        // Duplicate Opids in placements make ToDictionary throw.
        var wanted = placements.ToDictionary(p => p.Opid);
        var moves = new List<PlannedMove>();
        var adds = new List<PlannedAdd>();
        int unchanged = 0;
        foreach (var placement in placements)
        {
            if (existing.TryGetValue(placement.Opid, out var found))
            {
                // Unchanged devices are counted but never written.
                if (found.X == placement.X && found.Y == placement.Y) unchanged++;
                else moves.Add(new PlannedMove(placement.Opid, placement.Label,
                    found.X, found.Y, placement.X, placement.Y));
            }
            else
            {
                adds.Add(new PlannedAdd(placement.Opid, placement.Label, placement.X, placement.Y));
            }
        }

        string Name(MapDevice d)
        {
            // A null label falls back to the display name, then to the Opid.
            var label = labelFor?.Invoke(d.Opid);
            return label ?? (string.IsNullOrWhiteSpace(d.DisplayName) ? d.Opid : d.DisplayName);
        }
        var notInLayout = existing.Values
            .Where(d => !wanted.ContainsKey(d.Opid))
            .Select(d => new PlannedRemoval(d.Opid, Name(d), d.X, d.Y))
            .ToList();

        // An explicit list wins over the checkbox: only the devices it names come off,
        // and the others stay on the map, where new devices must not overlap them.
        var removals = new List<PlannedRemoval>();
        // For example, the map holds A, B and C, the layout has A, and remove is {B}. B comes off,
        // and C stays as an obstacle.
        if (remove is not null)
        {
            removals = notInLayout.Where(o => !remove.Contains(o.Opid)).ToList();
            notInLayout = notInLayout.Where(o => remove.Contains(o.Opid)).ToList();
            // The caller's flag is replaced: removal happens only if a named device is actually on
            // the map.
            removeOthers = notInLayout.Count > 0;
        }

        var occupied = placements.Select(p => new PlacedItem(p.Opid, p.Label, p.X, p.Y)).ToList();
        occupied.AddRange(removals.Select(o => new PlacedItem(o.Opid, o.Label, o.X, o.Y)));
        if (!removeOthers)
        {
            //  Devices that stay where they are must not be overlapped by the new ones.
            occupied.AddRange(notInLayout.Select(o => new PlacedItem(o.Opid, o.Label, o.X, o.Y)));
        }
        var collisions = OverlapChecker.Find(occupied, 12);

        return new MapChangePlan
        {
            Map = map,
            Moves = moves,
            Adds = adds,
            NotInLayout = notInLayout,
            Unchanged = unchanged,
            Collisions = collisions,
            RemoveOthers = removeOthers,
            MetricsBefore = metricsBefore,
            MetricsChange = metricsAfter is not null && metricsAfter != metricsBefore
                ? metricsAfter : null,
        };
    }

    /// <summary>
    ///  Applies a plan to a project's <c>data</c> JSON and its diagram, in memory.
    /// </summary>
    /// <remarks>
    ///  Moves and adds devices in the model; an added device also gets a node rule in the
    ///  GraphDefinition. Removal takes the device out of both the model and the node rules.
    ///  Maps without a GraphDefinition are refused when devices are to be added or removed.
    /// </remarks>
    public static void Apply(MapProject project, MapChangePlan plan)
    {
        var data = project.Data;
        // Both refusals come before any edit, so a refused map is left untouched in memory. A
        // vanished move target can still throw after earlier moves were applied.
        var children = data["children"] as JsonArray
            ?? throw new InvalidDataException("Map Data has no children array.");
        var graph = project.Graph?["NodeRules"] as JsonArray;

        // Moves and the metrics change need no GraphDefinition.
        if ((plan.Adds.Count > 0 || plan.RemoveOthers) && graph is null)
        {
            throw new InvalidDataException(
                "This map has no GraphDefinition yet. Open it in the SolarWinds map editor and save it once, then try again.");
        }

        if (plan.MetricsChange is not null) data["metricsPillVisibility"] = plan.MetricsChange;

        foreach (var move in plan.Moves)
        {
            var device = MapData.FindChild(data, move.Opid)
                ?? throw new InvalidDataException($"{move.Opid} vanished from the map.");
            MapData.SetPosition(device, move.ToX, move.ToY);
        }

        // New elements copy the shape of the first device already on the map.
        var template = MapData.DeviceChildren(data).FirstOrDefault();
        foreach (var add in plan.Adds)
        {
            children.Add(NewDeviceElement(data, template, add.Opid, add.X, add.Y));
            graph!.Add(new JsonObject { ["Type"] = 0, ["Opid"] = add.Opid, ["Filter"] = null });
        }

        if (plan.RemoveOthers)
        {
            var remove = plan.NotInLayout.Select(r => r.Opid).ToHashSet();
            // ToList first, since removing from the array while enumerating it would throw.
            foreach (var child in children.OfType<JsonObject>().Where(c => remove.Contains((string?)c["id"] ?? "")).ToList())
                children.Remove(child);
            foreach (var rule in graph!.OfType<JsonObject>().Where(r => remove.Contains((string?)r["Opid"] ?? "")).ToList())
                graph.Remove(rule);
        }
    }

    /// <summary>Backs up, writes, verifies.</summary>
    /// <returns>The backup's path, or an empty string when nothing needed writing, and the plan.</returns>
    public static async Task<(string Backup, MapChangePlan Plan)> WriteAsync(
        MapRepository repo, MapSummary map, IReadOnlyList<Placement> placements, bool removeOthers,
        bool allowCollisions = false, Func<string, string>? labelFor = null,
        AppLog? log = null, CancellationToken ct = default,
        LinkMetrics metrics = LinkMetrics.KeepCurrent,
        IReadOnlySet<string>? remove = null)
    {
        log ??= AppLog.Instance;
        // A fresh load, so the plan compares against what the server holds now.
        var project = await repo.LoadAsync(map, ct);
        var plan = Plan(map, project, placements, removeOthers, labelFor, metrics, remove);
        if (plan.Collisions.Count > 0 && !allowCollisions)
            throw new MapWriteRefusedException(
                $"{plan.Collisions.Count} device name(s) would overlap, e.g. {plan.Collisions[0]}. Spread them out or re-run the layout.");
        // Nothing to write means no backup, no write and no stamp. The backup path comes back
        // empty.
        if (!plan.HasChanges)
        {
            log.Info(Source, $"\"{map.DisplayName}\" already matches the layout; nothing to write.");
            return ("", plan);
        }

        // The backup is taken before anything is sent. If it throws, the map isn't written.
        var backup = repo.Backup(project);
        Apply(project, plan);
        // After Apply, the count follows the number of node rules. A map without a graph keeps its
        // loaded count.
        var entityCount = (project.Graph?["NodeRules"] as JsonArray)?.Count ?? project.EntityCount;
        log.Info(Source, $"Writing \"{map.DisplayName}\": {plan.Summary}.");
        await repo.WriteAllAsync(project, entityCount, ct);

        //  Read it back and compare.
        var readBack = await repo.LoadAsync(map, ct);
        var written = MapData.Devices(readBack.Data).GroupBy(d => d.Opid).ToDictionary(g => g.Key, g => g.First());
        // Only placements are verified. Removals aren't checked on read-back.
        var moved = placements
            .Where(p => !written.TryGetValue(p.Opid, out var d) || d.X != p.X || d.Y != p.Y)
            .ToList();
        // A mismatch is only logged. The map is still stamped and the plan returned.
        if (moved.Count > 0)
        {
            log.Warning(Source, $"{moved.Count} device(s) didn't read back where expected, e.g. {moved[0].Label}.");
        }
        else
        {
            log.Success(Source, $"Wrote and verified \"{map.DisplayName}\" ({written.Count} devices).");
        }
        //  Stamps the map with the plan's summary - see MapTags.
        await MapTags.StampAsync(repo.Swis, map.ProjectId, plan.Summary, log, ct);
        return (backup, plan);
    }

    /// <remarks>
    ///  Copies the template device when there is one, or builds a default node otherwise,
    ///  then gives it the new id, an empty name, no children and the new position.
    /// </remarks>
    private static JsonObject NewDeviceElement(JsonObject data, JsonObject? template, string opid, int x, int y)
    {
        // Cloned because the template is still a live child of the map, and a JsonNode can have
        // only one parent.
        var element = template?.DeepClone() as JsonObject ?? new JsonObject
        {
            ["version"] = (string?)data["version"] ?? "4.2.0",
            ["superId"] = "",
            ["ownerId"] = "",
            ["iconId"] = "",
            ["modelPath"] = "data[0]",
            ["modelAutoRefresh"] = false,
            ["modelAutoRefreshInterval"] = 0,
            ["elementStencil"] = new JsonObject
            {
                ["transform"] = new JsonObject
                {
                    ["position"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["z"] = 0 },
                    ["scale"] = new JsonObject { ["x"] = 1, ["y"] = 1 },
                    ["rotation"] = 0,
                },
            },
            ["children"] = new JsonArray(),
            ["theme"] = new JsonObject { ["type"] = "ThemeType.default", ["paletteType"] = "PaletteType.light" },
            ["type"] = MapData.DeviceType,
        };

        element["id"] = opid;
        element["rootId"] = (string?)data["rootId"] ?? "";
        element["displayName"] = "";
        element["modelUri"] = "/api2/maps/v1/entities/" + opid + "/";
        // Reset so the template's nested children aren't copied into the new element.
        element["children"] = new JsonArray();
        MapData.SetPosition(element, x, y);
        return element;
    }
}
