using System.Net;

using System.Text.Json.Nodes;

using Ixvitor.Core.Inventory;

using Ixvitor.Core.Logging;

using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Maps;

/// <summary>Which devices a map covers and which of them are put aside - read from the map's own Description, written back the same way.</summary>
public static class MapTags
{
    private const string Source = "Map tags";
    private const string Projects = "Orion.Maps.Projects";

    /// <summary>The first thing on a description's own line that means a tag.</summary>
    public const string Marker = "[Ixvitor]";

    /// <summary>The line Ixvitor keeps in that description - when the map was last changed and what was found, so a map that's out of date is explained rather than looking fine.</summary>
    public const string StampMarker = "[Ixvitor updated]";

    /// <summary>The description with that line written fresh - replacing the old one, leaving everything else in the description alone. The new line goes at the end.</summary>
    public static string Stamp(string description, string text)
    {
        // Every stamp line goes, not just the first, so a description never carries two stamps
        // after this.
        List<string> lines = Lines(description).Where(l => !l.TrimStart().StartsWith(StampMarker, StringComparison.OrdinalIgnoreCase)).ToList();
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);                                    // no empty tail to build up over repeated writes
        }

        // Newlines become spaces so the note stays on one line. A second line would not start with
        // the marker, so the next stamp would neither find it nor replace it.
        lines.Add($"{StampMarker} {text.Replace("\r", " ").Replace("\n", " ")}");
        return string.Join("\n", lines);
    }

    /// <summary>The stamp off a description, without the marker - <see langword="null"/> when there's no such line.</summary>
    public static string? ParseStamp(string description) =>
        Lines(description).FirstOrDefault(l => l.TrimStart().StartsWith(StampMarker, StringComparison.OrdinalIgnoreCase))?.Trim()[StampMarker.Length..].Trim();

    /// <summary>Every map's description by what it's called - one query, so a report can hang the map's own note and tag off each device it lists without asking once per device.</summary>
    public static async Task<IReadOnlyDictionary<string, string>> ReadAllDescriptionsAsync(ISwis swis, AppLog? log = null, CancellationToken ct = default)
    {
        try
        {
            var rows = await swis.QueryAsync($"SELECT ProjectID, Description FROM {Projects}", null, ct);
            // Rows with no ProjectID are skipped. Keys compare ignoring case, so a lookup by
            // ProjectID matches whatever case the caller has.
            return rows.Where(r => (string?)r["ProjectID"] is not null).ToDictionary(r => (string)r["ProjectID"]!, r => (string)r["Description"]!, StringComparer.OrdinalIgnoreCase);
        }
        catch (SwisRequestException ex)
        {
            (log ?? AppLog.Instance).Warning(Source, $"Couldn't read map descriptions ({ex.Message}).");
            // A failed read gives an empty dictionary, the same as no maps at all. Only the
            // warning tells the two apart.
            return new Dictionary<string, string>();
        }
    }

    /// <summary>Writes a dated note into the map's description, saying what Ixvitor just found out about it. Given its own line, so it's there whether or not the map already had a tag. Best-effort like the tag: a run shouldn't fall over because this note couldn't be written.</summary>
    public static async Task StampAsync(ISwis swis, string projectId, string what, AppLog? log = null, CancellationToken ct = default)
    {
        try
        {
            (string uri, string description) = await ReadRowAsync(swis, projectId, ct) ?? (null!, null!);
            if (uri is null)
            {
                return;
            }

            // The note holds local time with its UTC offset, plus the SWIS user who made the
            // change.
            string updated = Stamp(description, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm zzz} by {swis.User}: {what}");
            await swis.UpdateAsync(uri, new Dictionary<string, object?> { ["Description"] = updated }, ct);
        }
        catch (SwisRequestException ex)
        {
            (log ?? AppLog.Instance).Warning(Source, $"Couldn't record the change in the map's description ({ex.Message}).");
        }
    }

    /// <summary>The tag in a description - <see cref="MapTag.Empty"/> when there's no [Ixvitor] line. Lenient: unknown keys and bad bits are ignored, so a description that's been edited by hand still reads sensibly.</summary>
    public static MapTag Parse(string description)
    {
        // Only the first tag line is read. "[Ixvitor updated]" does not start with "[Ixvitor]", so
        // the stamp line is never taken for a tag.
        string? line = Lines(description).FirstOrDefault(l => l.TrimStart().StartsWith(Marker, StringComparison.OrdinalIgnoreCase));
        if (line is null)
        {
            return MapTag.Empty;
        }

        List<IPNetwork> subnets = new();
        List<int> ignored = new();
        List<PropertyMatch> props = new();
        List<Ixvitor.Core.Inventory.FacetMatch> facets = new();

        // values can carry their own punctuation, so property values and match pairs are read percent-encoded
        string body = line.Trim()[Marker.Length..];
        foreach (string part in body.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = part.IndexOf('=');
            if (eq < 0)
            {
                continue;                                                       // a stray word - not something to guess a meaning for
            }

            // Keys ignore case, and a key that appears twice adds to what came before. Keys this
            // switch doesn't know fall through untouched.
            string key = part[..eq].Trim().ToLowerInvariant();
            string[] values = part[(eq + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            switch (key)
            {
                case "subnets":
                    // A value that isn't valid CIDR is dropped on its own, and the rest of the
                    // list still counts.
                    subnets.AddRange(values.Select(v => IPNetwork.TryParse(v, out IPNetwork n) ? (IPNetwork?)n : null).OfType<IPNetwork>());
                    break;
                case "ignore":
                    // Non-numbers, zero and negatives are all dropped, so only positive IDs are
                    // kept.
                    ignored.AddRange(values.Select(v => int.TryParse(v, out int id) ? id : 0).Where(id => id > 0));
                    break;
                case "props":
                    foreach (string p in values)
                    {
                        int colon = p.IndexOf(':');
                        // A value with no colon, or one that starts with a colon (so has no name),
                        // is skipped.
                        if (colon <= 0)
                        {
                            continue;
                        }

                        string name = p[..colon].Trim();
                        if (name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                        {
                            // Only the value is unescaped, so it can hold a percent-encoded comma
                            // or semicolon. The name is limited to letters, digits and underscore.
                            props.Add(new PropertyMatch(name, Uri.UnescapeDataString(p[(colon + 1)..]).Trim()));
                        }
                    }
                    break;
                case "match":
                    foreach (string pair in values)
                    {
                        int colon = pair.IndexOf(':');
                        if (colon <= 0)
                        {
                            continue;
                        }

                        string facet = Uri.UnescapeDataString(pair[..colon]).Trim();
                        string value = Uri.UnescapeDataString(pair[(colon + 1)..]).Trim();
                        // Only facets Facets.CanTag accepts are kept. Format applies the same
                        // filter, so reading and writing agree.
                        if (facet.Length > 0 && value.Length > 0 && Facets.CanTag(facet))
                        {
                            facets.Add(new Ixvitor.Core.Inventory.FacetMatch(facet, value));
                        }
                    }
                    break;
            }
        }

        // Subnets are deduplicated by their text, which folds repeats gathered from repeated keys.
        return new MapTag(subnets.DistinctBy(s => s.ToString()).ToList(), ignored.Distinct().ToList(), props.Distinct().ToList()) { Filter = new DeviceFilter(facets) };
    }

    /// <summary>The description with Ixvitor's line set to this tag - or without it at all when the tag is empty. Any other lines are left exactly as they are, so a map's own notes survive a tag change.</summary>
    public static string Format(string description, MapTag tag)
    {
        // Every tag line is removed, so several hand-written ones end up as the single line added
        // below. The stamp line stays.
        List<string> lines = Lines(description).Where(l => !l.TrimStart().StartsWith(Marker, StringComparison.OrdinalIgnoreCase)).ToList();
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);                                    // no trailing blank lines building up over repeated saves
        }

        // An empty tag adds nothing, so the description ends up with no tag line at all.
        if (!tag.IsEmpty)
        {
            List<string> body = new();
            if (tag.Subnets.Count > 0)
            {
                body.Add("subnets=" + string.Join(",", tag.Subnets));
            }

            if (tag.Properties.Count > 0)
            {
                body.Add("props=" + string.Join(",", tag.Properties.Select(p => p.Name + ":" + Uri.EscapeDataString(p.Value))));
            }

            List<string> facetPairs = tag.Filter.Criteria.Where(c => Facets.CanTag(c.Facet)).Select(c => Uri.EscapeDataString(c.Facet) + ":" + Uri.EscapeDataString(c.Value)).ToList();
            if (facetPairs.Count > 0)
            {
                body.Add("match=" + string.Join(",", facetPairs));
            }

            if (tag.Ignored.Count > 0)
            {
                // The ignored IDs are sorted, and the keys always come in this fixed order. The
                // same tag therefore always formats to the same text, which is what SaveAsync's
                // no-change check relies on.
                body.Add("ignore=" + string.Join(",", tag.Ignored.Order()));
            }

            lines.Add(Marker + " " + string.Join("; ", body));
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Null reads as empty text. Only CRLF is folded, so a lone CR stays inside a line.
    /// </summary>
    private static IEnumerable<string> Lines(string text) => (text ?? "").Replace("\r\n", "\n").Split('\n');

    /// <summary>Every map's tag by ProjectID - one query, for the reports that need to know about a whole estate's maps rather than only the one open.</summary>
    public static async Task<IReadOnlyDictionary<string, MapTag>> ReadAllAsync(ISwis swis, AppLog? log = null, CancellationToken ct = default)
    {
        try
        {
            var rows = await swis.QueryAsync($"SELECT ProjectID, Description FROM {Projects}", null, ct);
            return rows.Where(r => (string?)r["ProjectID"] is not null).ToDictionary(r => (string)r["ProjectID"]!, r => Parse((string)r["Description"]!), StringComparer.OrdinalIgnoreCase);
        }
        catch (SwisRequestException ex)
        {
            (log ?? AppLog.Instance).Warning(Source, $"Couldn't read map tags ({ex.Message}).");
            return new Dictionary<string, MapTag>();
        }
    }

    /// <summary>Reads one map's tag - <see cref="MapTag.Empty"/> when it has none, rather than some sentinel the caller has to remember to check for.</summary>
    public static async Task<MapTag> ReadAsync(ISwis swis, string projectId, CancellationToken ct = default)
    {
        (_, string description) = await ReadRowAsync(swis, projectId, ct) ?? (null!, null!);
        // For a missing map the description is null, and Lines turns that into Empty.
        return Parse(description);
    }

    /// <summary>Writes the map's tag back, leaving every other line of its description alone. Throws the ordinary SWIS errors: this is best-effort at the call site, not swallowed here.</summary>
    public static async Task SaveAsync(ISwis swis, string projectId, MapTag tag, AppLog? log = null, CancellationToken ct = default)
    {
        (string uri, string description)? row = await ReadRowAsync(swis, projectId, ct);
        if (row is null)
        {
            // Unlike ReadAsync, a missing map is an error here.
            throw new MapNotFoundException($"Map project {projectId} was not found.");
        }

        string updated = Format(row.Value.description, tag);
        // A null description counts as "", so clearing a tag that was never there writes nothing.
        if (updated == (row.Value.description ?? ""))
        {
            return;                                                             // nothing to change - keeps a re-save of an unchanged tag from touching the map's LastModified
        }

        await swis.UpdateAsync(row.Value.uri, new Dictionary<string, object?> { ["Description"] = updated }, ct);
        (log ?? AppLog.Instance).Info(Source, tag.IsEmpty ? $"Tag removed from {projectId}." : $"Tagged {projectId} with {tag.Text}.");
    }

    private static async Task<(string Uri, string Description)?> ReadRowAsync(ISwis swis, string projectId, CancellationToken ct)
    {
        JsonObject? row = (await swis.QueryAsync($"SELECT Uri, Description FROM {Projects} WHERE ProjectID = @pid", new Dictionary<string, object?> { ["pid"] = projectId }, ct)).FirstOrDefault();
        // A row that has no Uri is treated as if the map were missing.
        return row is not null && (string?)row["Uri"] is string uri ? (uri, (string)row["Description"]!) : null;
    }

    /// <summary>Reads a "name = value, name = value" box into typed properties, checking each name against what the server actually has - typo protection, as with subnets. Returns false with <paramref name="error"/> set on the first bad line.</summary>
    public static bool TryParseProperties(string text, IReadOnlyCollection<string> known, out List<PropertyMatch> matches, out string error)
    {
        matches = new List<PropertyMatch>();
        error = "";
        foreach (string line0 in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string line = line0.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // The first of the two signs splits the line, so "a:b=c" gives the name "a" and the
            // value "b=c".
            int eq = line.IndexOfAny(new[] { '=', ':' });                       // either sign reads
            // A line with an empty name or an empty value fails the whole box.
            if (eq <= 0 || line[(eq + 1)..].Trim().Length == 0)
            {
                error = "\"" + line + "\" should look like: Site = Branch 9";
                return false;
            }

            string name = line[..eq].Trim();
            string? exact = known.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exact is null)
            {
                error = "\"" + name + "\" isn't a node custom property on this server." + (known.Count > 0 ? " These are: " + string.Join(", ", known) + "." : "");
                return false;
            }

            // The server's spelling of the name is stored, not what was typed.
            matches.Add(new PropertyMatch(exact, line[(eq + 1)..].Trim()));
        }

        // Repeats are dropped as PropertyMatch's equality sees them.
        matches = matches.Distinct().ToList();
        return true;
    }

    /// <summary>Groups the IPv4 addresses by the /24 each sits in, with how many fall in each - busiest first, ties in name order.</summary>
    public static IReadOnlyList<(IPNetwork Network, int DeviceCount)> Suggest(IEnumerable<IPAddress> addresses) =>
        addresses.Where(ip => ip is not null && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(ip => ip.GetAddressBytes() is var b ? new IPNetwork(new IPAddress([b[0], b[1], b[2], 0]), 24) : default)
            .GroupBy(n => n.ToString())
            .Select(g => (Network: g.First(), Count: g.Count()))
            .OrderByDescending(t => t.Count)
            .ThenBy(t => t.Network.ToString(), StringComparer.Ordinal)
            .ToList();
}
