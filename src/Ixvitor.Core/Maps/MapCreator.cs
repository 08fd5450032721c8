using System.Globalization;
using System.Text.Json.Nodes;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Maps;

/// <summary>Creates a new map in SolarWinds, through its API or its web console.</summary>
public static class MapCreator
{
    /// <summary>
    /// Which of SolarWinds' map entities this server lets us create, decided from
    /// <c>Metadata.Entity.CanCreate</c>, with each entity's columns.
    /// </summary>
    public sealed record Support(bool CanCreateGraphs, bool CanCreateProjects,
        IReadOnlySet<string> GraphColumns, IReadOnlySet<string> ProjectColumns)
    {
        /// <summary>Creating a map is possible: the server allows creating project entries.</summary>
        public bool Possible => CanCreateProjects;

        public override string ToString() =>
            $"graphs: create {(CanCreateGraphs ? "allowed" : "not allowed")} [{string.Join(", ", GraphColumns)}]" +
            $"; projects: create {(CanCreateProjects ? "allowed" : "not allowed")} [{string.Join(", ", ProjectColumns)}]";
    }

    private const string Source = "Maps";
    private const string Graphs = "Orion.Maps.Graphs";
    private const string Projects = "Orion.Maps.Projects";

    /// <summary>Pauses before each look for a just-created map, in milliseconds.</summary>
    public static int[] ListWaitsMs { get; set; } = [0, 1000, 2000, 3000];

    /// <summary>Columns never copied from the template row onto a new row.</summary>
    private static readonly HashSet<string> OwnFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "ProjectID", "GraphID", "DisplayName", "Data", "GraphDefinition", "EntityCount",
        "CommitId", "Owner", "AccountID", "GraphOPID"
    };

    /// <summary>
    /// If the metadata can't be read, everything is assumed allowed with no known columns. Empty
    /// column sets make Only pass every field, so the create itself is tried and its own error
    /// reported.
    /// </summary>
    public static async Task<Support> CheckAsync(ISwis swis, CancellationToken ct = default)
    {
        try { return await ReadSupportAsync(swis, ct); }
        catch (SwisRequestException) { return new Support(true, true, new HashSet<string>(), new HashSet<string>()); }
    }

    private static async Task<Support> ReadSupportAsync(ISwis swis, CancellationToken ct)
    {
        var rows = await swis.QueryAsync(
            "SELECT FullName, CanCreate FROM Metadata.Entity WHERE FullName = 'Orion.Maps.Graphs' OR FullName = 'Orion.Maps.Projects'",
            ct: ct);
        // Allowed only when a row for that entity carries a JSON true; a missing row, null or
        // non-boolean value counts as not allowed.
        bool CanCreate(string name) => rows.Any(r =>
                (string?)r["FullName"] == name && r["CanCreate"] is JsonValue v && v.TryGetValue<bool>(out var b) && b);

        // Every property name of the entity, case-insensitive; Only uses these to drop fields this
        // server doesn't have.
        async Task<IReadOnlySet<string>> CreatableColumnsAsync(string entity)
        {
            var columns = await swis.QueryAsync(
                "SELECT Name FROM Metadata.Property WHERE EntityName = @e",
                new Dictionary<string, object?> { ["e"] = entity }, ct);
            return columns.Select(r => (string?)r["Name"]).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        var canCreateGraphs = CanCreate(Graphs);
        var canCreateProjects = CanCreate(Projects);
        var graphColumns = await CreatableColumnsAsync(Graphs);
        var projectColumns = await CreatableColumnsAsync(Projects);
        return new Support(canCreateGraphs, canCreateProjects, graphColumns, projectColumns);
    }

    /// <summary>Creates a new map through SolarWinds' web console and returns it once it is listed.</summary>
    public static async Task<MapSummary> CreateViaWebAsync(IWebMaps web, MapRepository repo, string name,
        AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        // Trimmed before both checks, so " Core " and "core" count as the same name.
        name = name.Trim();
        if (name.Length == 0) throw new MapCreateException("Give the new map a name.");
        // The web console is asked only when the API list doesn't already show the name.
        var taken = (await repo.ListMapsAsync(ct)).Any(m => string.Equals(m.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        if (!taken)
            taken = await web.NameTakenAsync(name, ct);
        if (taken)
            throw new MapCreateException($"A map named \"{name}\" already exists. Pick another name, or write into that one.");

        // The id is chosen here; ListedAsync finds the new map by it.
        var projectId = $"MAPS-{Guid.NewGuid()}";
        log.Info(Source, $"Creating map \"{name}\" through the web console.");
        await web.CreateProjectAsync(projectId, name, ct);
        return await ListedAsync(repo, projectId, ct)
               ?? throw new MapCreateException($"The web console created \"{name}\", but it isn't listed yet. Refresh the map list in a moment.");
    }

    /// <summary>
    /// Creates an empty map: a <c>Orion.Maps.Graphs</c> entry and an <c>Orion.Maps.Projects</c>
    /// entry whose data and graph definition are the template's with their content removed.
    /// </summary>
    /// <remarks>The graph entry is created first and its id goes into the graph definition's
    /// <c>ContainerOpid</c>. If the new map isn't listed, the graph entry is linked (or created)
    /// once more; on failure every entry created so far is removed again.</remarks>
    public static async Task<MapSummary> CreateAsync(ISwis swis, MapRepository repo, string name,
        MapProject template, AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        name = name.Trim();
        if (name.Length == 0) throw new MapCreateException("Give the new map a name.");
        if ((await repo.ListMapsAsync(ct)).Any(m => string.Equals(m.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
            throw new MapCreateException($"A map named \"{name}\" already exists. Pick another name, or write into that one.");

        var support = await CheckAsync(swis, ct);
        log.Info(Source, $"Creating map \"{name}\". API: {support}.");
        // Possible only needs project creation, but this API path also needs graph creation, so
        // either one missing sends the user to the web console.
        if (!support.Possible)
            throw new MapCreateException(InWebConsole("This SolarWinds server doesn't allow creating maps through its API."));
        if (!support.CanCreateGraphs)
        {
            log.Info(Source, $"Not creating \"{name}\": this server doesn't allow creating map list entries through the API. API: {support}");
            throw new MapCreateException(InWebConsole("This SolarWinds version only creates new maps from its web console."));
        }

        var projectId = $"MAPS-{Guid.NewGuid()}";
        // Everything created so far, in order, so a failure removes exactly what this attempt added.
        var created = new List<string>();
        string? graphUri;
        try
        {
            int? graphId = null;
            graphUri = null;
            if (support.CanCreateGraphs)
            {
                graphUri = await swis.CreateAsync(Graphs, await MapGraphCreateFieldsAsync(swis, template, name, projectId, support, log, ct), ct);
                // Recorded at once, so a failure creating the project still removes this graph
                // entry.
                created.Add(graphUri);
                // Null when the uri doesn't end in a number; EmptyGraph then keeps the template's
                // ContainerOpid.
                graphId = IdFrom(graphUri);
                log.Info(Source, $"Graph entry created: {graphUri}");
            }

            var data = EmptyData(template, name);
            var graph = EmptyGraph(template, projectId, graphId);

            // Seed the project from the template row, then set this map's own fields where the
            // server takes them; the owner's account is always set.
            var props = await FromTemplateAsync(swis, Projects, template.ProjectId, log, ct);
            // This map's own fields overwrite the template's copies. Only drops any the server
            // lacks, unless its columns are unknown, in which case all go through.
            foreach (var (key, value) in Only(support.ProjectColumns, new()
                     {
                         ["ProjectID"] = projectId,
                         ["DisplayName"] = name,
                         ["Data"] = data.ToJsonString(),
                         ["GraphDefinition"] = graph?.ToJsonString(),
                         ["EntityCount"] = 0,
                         ["Owner"] = swis.User
                     }))
                props[key] = value;
            // Set after and outside Only, so the account is written even where the column list
            // doesn't name it.
            props["AccountID"] = swis.User;

            log.Info(Source, $"Creating the project entry with: {string.Join(", ", props.Keys)}.");
            var uri = await swis.CreateAsync(Projects, props, ct);
            created.Add(uri);
            log.Info(Source, $"Project entry created: {uri}");

            // The relink sets only ProjectID and DisplayName on the graph entry.
            var map = await ListedAsync(repo, projectId, ct);
            if (map is null)
            {
                log.Warning(Source, "The new map isn't listed yet; trying to link its graph entry.");
                try
                {
                    var relink = Only(support.GraphColumns, new()
                    {
                        ["ProjectID"] = projectId,
                        ["DisplayName"] = name
                    });
                    if (graphUri is not null)
                        await swis.UpdateAsync(graphUri, relink, ct);
                    else
                    {
                        graphUri = await swis.CreateAsync(Graphs, await MapGraphCreateFieldsAsync(swis, template, name, projectId, support, log, ct), ct);
                        // Inserted first so that cleanup, going newest first, still removes the
                        // project before its graph entry.
                        created.Insert(0, graphUri);
                        log.Info(Source, $"Graph entry created on the second try: {graphUri}");
                    }
                }
                catch (SwisRequestException e)
                {
                    log.Warning(Source, $"Repairing the graph entry failed: {e.Message}");
                }
                map = await ListedAsync(repo, projectId, ct);
            }

            if (map is null)
            {
                // Logged before throwing; the throw lands in the catch below, which removes the
                // new entries.
                await DescribeAsync(swis, template.ProjectId, projectId, graphUri, log, ct);
                throw new MapCreateException("SolarWinds accepted the new map but doesn't list it. Details are in the Activity Log.");
            }

            // A failure here of one of the caught kinds still removes the new entries, so no map
            // that can't be loaded is kept.
            await repo.LoadAsync(map, ct);
            log.Success(Source, $"Created empty map \"{name}\" ({projectId}).");
            return map;
        }
        catch (Exception e) when (e is SwisRequestException or MapCreateException or MapNotFoundException
                                    or InvalidDataException)
        {
            // Don't leave half a map behind: best-effort removal, newest entry first.
            foreach (var uri in created.AsEnumerable().Reverse())
            {
                // Each removal is tried on its own; one that fails is only warned about, and the
                // rest continue.
                try { await swis.DeleteAsync(uri, ct); }
                catch (SwisRequestException)
                {
                    log.Warning(Source, $"Couldn't remove the partly created map entry {uri}; remove it in SolarWinds if it shows up.");
                }
            }
            log.Error(Source, $"Creating \"{name}\" failed: {e.Message} (API: {support})");
            // Every caught failure reaches the caller as one MapCreateException carrying the
            // underlying message.
            throw new MapCreateException(
                $"Ixvitor couldn't create the map on this SolarWinds version ({e.Message}). " +
                "Nothing was left behind. Create an empty map in SolarWinds (Maps > New map), save it once, then pick it here. " +
                "To help fix this, use Copy diagnostics on the Activity Log page and send it in.");
        }
    }

    /// <summary>
    /// The fields of a new graph entry: the template's row, with this map's name, project and owner
    /// set where the server takes them.
    /// </summary>
    private static async Task<Dictionary<string, object?>> MapGraphCreateFieldsAsync(ISwis swis, MapProject template,
        string name, string projectId, Support support, AppLog log, CancellationToken ct)
    {
        // The template's row comes first, so this map's own fields below replace its copies.
        var props = await FromTemplateAsync(swis, Graphs, template.ProjectId, log, ct);
        foreach (var (key, value) in Only(support.GraphColumns, new()
                 {
                     ["DisplayName"] = name,
                     ["ProjectID"] = projectId,
                     ["Owner"] = swis.User,
                     ["AccountID"] = swis.User
                 }))
            props[key] = value;
        log.Info(Source, $"Creating the graph entry with: {string.Join(", ", props.Keys)}.");
        return props;
    }

    private static string InWebConsole(string why) =>
        why + " Create an empty map there (Maps > New map), save it once, then refresh the map list here and pick it. Ixvitor fills it in from there.";

    /// <summary>
    /// Finds a just-created project once SolarWinds lists it, looking again after each of
    /// <see cref="ListWaitsMs"/>.
    /// </summary>
    private static async Task<MapSummary?> ListedAsync(MapRepository repo, string projectId, CancellationToken ct)
    {
        // The default waits are 0, 1000, 2000 and 3000 ms: the first look is immediate, the last
        // about 6 s after it. Cancelling during a wait throws instead of returning null.
        foreach (var waitMs in ListWaitsMs)
        {
            if (waitMs > 0) await Task.Delay(waitMs, ct);
            // Matched by ProjectId exactly, not by name, so an older map with the same name is
            // never picked up.
            var map = (await repo.ListMapsAsync(ct)).FirstOrDefault(m => m.ProjectId == projectId);
            if (map is not null) return map;
        }
        return null;
    }

    /// <summary>
    /// On a mismatch, re-reads both entities to the log (an entity that throws is noted and skipped,
    /// so one unreadable entity never costs the other's evidence): how SolarWinds reads the template's
    /// and the new map's rows, and how it reads the graph entry alone.
    /// </summary>
    private static async Task DescribeAsync(ISwis swis, string templateProjectId, string newProjectId, string? graphUri,
        AppLog log, CancellationToken ct)
    {
        // Each entity has its own try, so one failing read still leaves the other in the log.
        foreach (var entity in new[] { Graphs, Projects })
        {
            try
            {
                var columns = await swis.QueryAsync(
                    "SELECT Name, IsNavigable FROM Metadata.Property WHERE EntityName = @e",
                    new Dictionary<string, object?> { ["e"] = entity }, ct);
        // A missing or non-boolean IsNavigable counts as not navigable, so that column is kept.
        var cols = columns.Where(r => r["IsNavigable"] is not JsonValue v || !(v.TryGetValue<bool>(out var n) && n))
                    .Select(r => (string?)r["Name"]).OfType<string>()
                    .Where(c => c is not ("Data" or "GraphDefinition" or "Description" or "Image" or "DetailsUrl"))
                    .ToList();
                // No columns would make an empty SELECT, so the entity is skipped.
                if (cols.Count == 0) continue;
                // Column names come from the server's metadata and are placed in the text; the
                // project ids go as parameters.
                var rows = await swis.QueryAsync(
                    $"SELECT {string.Join(", ", cols)} FROM {entity} WHERE ProjectID = @a OR ProjectID = @b",
                    new Dictionary<string, object?> { ["a"] = templateProjectId, ["b"] = newProjectId }, ct);
                log.Info(Source, $"{entity}: {rows.Count} row(s) for the template and the new map.");
                foreach (var r in rows)
                    log.Info(Source, $"  {entity} {((string?)r["ProjectID"] == newProjectId ? "NEW" : "TEMPLATE")}: " +
                                     string.Join("; ", cols.Select(c => $"{c}={r[c]?.ToJsonString() ?? "null"}")));
            }
            catch (SwisRequestException e)
            {
                log.Info(Source, $"Couldn't read {entity} for comparison ({e.Message}).");
            }
        }

        if (graphUri is not null)
        {
            try
            {
                var graphRows = await swis.QueryAsync(
                    "SELECT Uri, ProjectID, DisplayName FROM Orion.Maps.Graphs WHERE Uri = @u",
                    new Dictionary<string, object?> { ["u"] = graphUri }, ct);
                log.Info(Source, graphRows.Count == 0 ? $"The created graph entry {graphUri} can't be found by its Uri."
                    : $"The created graph entry: {graphRows[0].ToJsonString()}");
            }
            catch (SwisRequestException e)
            {
                log.Info(Source, $"Couldn't read the created graph entry ({e.Message}).");
            }
        }
    }

    /// <summary>The new map's <c>Data</c>: a copy of the template's with new ids, the new name and no children.</summary>
    public static JsonObject EmptyData(MapProject template, string name)
    {
        // A deep copy, so the template's own Data is never changed.
        var data = (JsonObject)template.Data.DeepClone();
        data["id"] = Guid.NewGuid().ToString();
        // Both ids are new, so the new map shares none with the template.
        data["rootId"] = $"_{Guid.NewGuid()}";
        data["displayName"] = name;
        data["children"] = new JsonArray();
        return data;
    }

    /// <summary>
    /// A template's <c>GraphDefinition</c> with its content removed, <c>ProjectId</c> set to the
    /// new project's and <c>ContainerOpid</c> pointed at <paramref name="graphId"/> (the new
    /// <c>Orion.Maps.Graphs</c> entry's id).
    /// </summary>
    /// <remarks>Edge rules are kept, but lose their <c>Opids</c> and <c>HideEdgeIds</c>; every
    /// other list and object is emptied.</remarks>
    public static JsonObject? EmptyGraph(MapProject template, string projectId, int? graphId)
    {
        // Null when the template has no GraphDefinition object; the project is then created with a
        // null GraphDefinition.
        if (template.Graph?.DeepClone() is not JsonObject graph) return null;
        graph["ProjectId"] = projectId;
        if (graphId is int gid)
        {
            var opid = (string?)graph["ContainerOpid"];
            if (opid is not null)
                graph["ContainerOpid"] = $"{opid[..(opid.IndexOf('_') + 1)]}{Graphs}_{gid}";
        }
        // Keys are copied to a list first, because the loop replaces values while walking them.
        foreach (var key in graph.Select(kv => kv.Key).ToList())
        {
            if (graph[key] is JsonArray array)
            {
                // Edge rules stay, each losing only its Opids and HideEdgeIds; entries that aren't
                // objects are left as they are.
                if (key == "EdgeRules")
                {
                    foreach (var rule in array.OfType<JsonObject>())
                    {
                        rule["Opids"] = new JsonArray();
                        rule["HideEdgeIds"] = new JsonArray();
                    }
                }
                else graph[key] = new JsonArray();
            }
            else if (graph[key] is JsonObject) graph[key] = new JsonObject();
        }
        return graph;
    }

    /// <summary>
    /// Copies the template map's row of <paramref name="entity"/>: every non-inherited, non-navigable
    /// column except this map's own fields. Timestamp columns (<c>Type</c> contains <c>DateTime</c>)
    /// get the current time instead.
    /// </summary>
    private static async Task<Dictionary<string, object?>> FromTemplateAsync(ISwis swis, string entity,
        string templateProjectId, AppLog log, CancellationToken ct)
    {
        // Case-insensitive, so the caller's own fields replace the copies whatever casing the
        // server uses.
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var columns = await swis.QueryAsync(
                "SELECT Name, Type, IsInherited, IsNavigable FROM Metadata.Property WHERE EntityName = @e",
                new Dictionary<string, object?> { ["e"] = entity }, ct);
            var writable = columns
                .Where(r => r["IsInherited"] is not JsonValue v || !(v.TryGetValue<bool>(out var i) && i))
                .Where(r => r["IsNavigable"] is not JsonValue v || !(v.TryGetValue<bool>(out var n) && n))
                .Select(r => (Name: (string?)r["Name"] ?? "", Type: (string?)r["Type"] ?? ""))
                .Where(c => c.Name.Length > 0 && !OwnFields.Contains(c.Name)).ToList();
            // Nothing is copyable, so the caller goes on with its own fields alone.
            if (writable.Count == 0) return result;

            // The template map's row.
            var rows = await swis.QueryAsync(
                $"SELECT {string.Join(", ", writable.Select(c => c.Name))} FROM {entity} WHERE ProjectID = @pid",
                new Dictionary<string, object?> { ["pid"] = templateProjectId }, ct);
            if (rows.FirstOrDefault() is not { } template) return result;

            foreach (var (c, type) in writable)
                if (template[c] is JsonValue v)
                    result[c] = type.Contains("DateTime", StringComparison.OrdinalIgnoreCase) ? SqlNow() : Plain(v);
            if (result.Count > 0)
                log.Debug(Source, $"New {entity} entry: copied {string.Join(", ", result.Keys)} from the template map.");
        }
        catch (SwisRequestException e)
        {
            log.Debug(Source, $"Couldn't read the template's {entity} fields ({e.Message}); creating without them.");
        }
        return result;
    }

    /// <summary>SolarWinds' own timestamp shape (<c>yyyy-MM-ddTHH:mm:ss</c>, UTC, no offset).</summary>
    private static string SqlNow() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>A copied column as SWQL takes it: native number or flag, text otherwise.</summary>
    private static object? Plain(JsonValue v) =>
        v.TryGetValue<bool>(out var b) ? b : v.TryGetValue<long>(out var n) ? n : v.TryGetValue<double>(out var d) ? d : (object)v.ToString();

    /// <summary>
    /// An empty column set means the columns are unknown, so every field is kept.
    /// </summary>
    private static Dictionary<string, object?> Only(IReadOnlySet<string> columns, Dictionary<string, object?> props) =>
        props.Where(kv => columns.Count == 0 || columns.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>The id inside a SolarWinds uri (<c>Uri=SWNetPerfMon-MapGraph=37</c>).</summary>
    private static int? IdFrom(string uri) =>
        int.TryParse(uri[(uri.LastIndexOf('=') + 1)..], out var id) ? id : null;
}
