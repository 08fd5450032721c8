using System.Text.RegularExpressions;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;

namespace Ixvitor.Core.Visio;

/// <summary>
/// Visio-first mode: the diagramme's geometry becomes the map. Shape positions (page inches)
/// are matched to inventory devices and snapped onto the schema's label-cell grid.
/// </summary>
public static partial class VisioImport
{
    /// <summary>Visio drawing units are inches — 96 pixels per inch.</summary>
    public const double PixelsPerInch = 96.0;

    /// <summary>Matches every shape to an inventory device, strongest signal first.</summary>
    public static IReadOnlyList<ShapeMatch> Match(VisioPage page, NetworkInventory inv)
    {
        // When several nodes share a key, the first node in inventory order wins.
        var byIp = inv.Nodes.Where(n => n.IpAddress is not null).GroupBy(n => n.IpAddress!)
            .ToDictionary(g => g.Key, g => g.First());
        var byName = inv.Nodes.GroupBy(n => n.Caption.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        var byShort = inv.Nodes.GroupBy(n => n.ShortName.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        var matches = new List<ShapeMatch>();
        var used = new HashSet<int>();
        foreach (var shape in page.Shapes)
        {
            ShapeMatch match;
            // Only an address that exists in the inventory counts. The first such address in the
            // text wins.
            var hit = Ipv4().Matches(shape.AllText).Select(x => x.Value).FirstOrDefault(byIp.ContainsKey);
            var words = Tokens(shape.AllText);
            if (hit is not null) match = new ShapeMatch(shape, byIp[hit], MatchMethod.IpAddress, 100);
            else if (words.Select(w => byName.GetValueOrDefault(w)).FirstOrDefault(n => n is not null) is { } exact)
                match = new ShapeMatch(shape, exact, MatchMethod.ExactName, 95);
            else if (words.Select(w => byShort.GetValueOrDefault(w.Split('.')[0])).FirstOrDefault(n => n is not null) is { } shortHit)
                match = new ShapeMatch(shape, shortHit, MatchMethod.ShortName, 90);
            else match = Closest(shape, words, inv);

            if (match.Node is { } node)
            {
                if (!used.Add(node.NodeId))
                {
                    // A diagram may draw the same device twice — keep the stronger claim.
                    var other = matches.FindIndex(x => x.Node?.NodeId == node.NodeId);
                    // Ties go to the shape seen first, so the later duplicate is the one cleared.
                    // A cleared entry is still kept in the list, so every shape keeps its match
                    // row.
                    if (other >= 0 && matches[other].Confidence < match.Confidence)
                        matches[other] = matches[other] with { Node = null, Method = MatchMethod.None, Confidence = 0 };
                    else
                        match = match with { Node = null, Method = MatchMethod.None, Confidence = 0 };
                }
            }
            matches.Add(match);
        }
        return matches;
    }

    private static ShapeMatch Closest(VisioShape shape, IReadOnlyList<string> words, NetworkInventory inv)
    {
        NetworkNode? best = null;
        var bestScore = 0.0;
        // Words shorter than 4 characters are skipped. Only the part before the first dot is
        // compared.
        foreach (var word in words.Where(w => w.Length >= 4))
        foreach (var node in inv.Nodes)
        {
            var score = Similarity(word.Split('.')[0], node.ShortName.ToLowerInvariant());
            if (score > bestScore) { bestScore = score; best = node; }
        }
        // For example, "core1" against "core01" is one edit over length 6, which gives 0.83 and
        // confidence 83.
        return bestScore >= 0.80
            ? new ShapeMatch(shape, best, MatchMethod.CloseName, (int)Math.Round(bestScore * 100))
            : new ShapeMatch(shape, null, MatchMethod.None, 0);
    }

    /// <summary>Levenshtein similarity in 0..1.</summary>
    public static double Similarity(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return 0;
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
        for (var j = 1; j <= b.Length; j++)
            d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        // The edit distance is divided by the longer length, so identical strings give 1 and fully
        // different ones give 0.
        return 1.0 - (double)d[a.Length, b.Length] / Math.Max(a.Length, b.Length);
    }

    private static IReadOnlyList<string> Tokens(string text) =>
        text.ToLowerInvariant().Split(new[] { ' ', ',', ';', '\n', '\r', '\t', '(', ')', '[', ']', '|', '/' },
                StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim(':', '"', '\'')).Where(t => t.Length > 0).Distinct().ToList();

    /// <summary>
    /// Builds node placements from matches: center the diagram, flip Y (page Y grows upward,
    /// image Y downward), scale up until the cross-check is clean.
    /// </summary>
    public static (IReadOnlyList<Placement> Layout, double Scale) ToPlacements(
        IReadOnlyList<ShapeMatch> matches, LayoutOptions options)
    {
        var used = matches.Where(m => m.Node is not null).ToList();
        // With no matched shapes there is nothing to place, and the scale stays 1.
        if (used.Count == 0) return (Array.Empty<Placement>(), 1.0);

        // The center is the midpoint of the matched shapes' bounding box. Unmatched shapes do not
        // shift it.
        var cx = (used.Min(m => m.Shape.X) + used.Max(m => m.Shape.X)) / 2;
        var cy = (used.Min(m => m.Shape.Y) + used.Max(m => m.Shape.Y)) / 2;
        IReadOnlyList<Placement> Build(double scale) => used.Select(m => new Placement(
            m.Node!.NodeId, m.Node.Opid, options.LabelFor(m.Node),
            LabelMetrics.Snap((m.Shape.X - cx) * PixelsPerInch * scale),
            LabelMetrics.Snap(-(m.Shape.Y - cy) * PixelsPerInch * scale))).ToList();

        bool Clear(IReadOnlyList<Placement> ps) =>
            OverlapChecker.Find(ps.Select(p => new PlacedItem(p.Opid, p.Label, p.X, p.Y)).ToList(), 12).Count == 0 &&
            ps.Select(p => (p.X, p.Y)).Distinct().Count() == ps.Count;

        // The scale grows by 15% per step. The last scale tried is about 7.08 (1.15^14), because
        // the next step, about 8.14, exceeds 8.0.
        for (var scale = 1.0; scale <= 8.0; scale *= 1.15)
        {
            var layout = Build(scale);
            if (Clear(layout)) return (layout, scale);
        }
        // No tried scale was clear, so the layout is built at exactly 8.0 and handed to
        // LayoutEngine.Resolve.
        return (LayoutEngine.Resolve(Build(8.0), 50), 8.0);
    }

    /// <summary>
    /// Each octet is limited to 0–255.
    /// </summary>
    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\b")]
    private static partial Regex Ipv4();
}

/// <summary>One Visio shape and its data fields, all in page inches.</summary>
public sealed record VisioShape(
    int Id, string Name, string Text, double X, double Y, double Width, double Height,
    IReadOnlyDictionary<string, string> Data)
{
    /// <summary>Shape text plus the text of its data fields.</summary>
    public string AllText => string.Join(" ", new[] { Text }.Concat(Data.Values));

    /// <summary>Shape text when present, else the first non-empty data field, else the shape name.</summary>
    public string DisplayText =>
        Text.Length > 0 ? Text : Data.Values.FirstOrDefault(v => v.Length > 0) ?? Name;
}

public sealed record VisioConnection(int FromShapeId, int ToShapeId);

/// <summary>A Visio diagram page: its shapes and the connections between them.</summary>
public sealed record VisioPage(string Name, IReadOnlyList<VisioShape> Shapes, IReadOnlyList<VisioConnection> Connections)
{
    /// <summary>Whether the shape positions can drive the layout.</summary>
    public bool HasPositions { get; init; } = true;
}
