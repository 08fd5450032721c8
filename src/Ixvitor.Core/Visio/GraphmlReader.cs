/*
 * Loads a GraphML document and turns it into one page: key declarations become readable data
 * names, each leaf node becomes a shape and each edge between known nodes becomes a connection.
 * Node ids in the file are strings, and the local MapId gives each a sequential integer on first
 * sight. Edges are resolved through that same map, so all nodes must be processed before the
 * edges. Positions come either from a Geometry element or from plain x/y data values, and are
 * divided by 96 with y negated. HasPositions is true only if at least one node supplied both
 * coordinates.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Ixvitor.Core.Visio;

/// <summary>
/// Reads a GraphML file into the same <see cref="VisioPage"/> shapes the Visio reader produces.
/// This is the format yEd saves, so a yEd map becomes a canvas exactly as a Visio export does:
/// device shapes keep their geometry, names and property data, and the edges come across as
/// connections. Coordinates are converted from pixels to the inches the canvas uses.
/// </summary>
public static class GraphmlReader
{
    /// <summary>
    /// Geometry and NodeLabel lookups match only elements in this namespace.
    /// </summary>
    private static readonly XNamespace Y = "http://www.yworks.com/xml/graphml";
    /// <summary>
    /// Divisor for every coordinate and size; 96 px becomes 1 inch.
    /// </summary>
    private const double PixelsPerInch = 96;

    public static IReadOnlyList<VisioPage> Read(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream, Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// The name becomes the page name.
    /// </summary>
    public static IReadOnlyList<VisioPage> Read(Stream stream, string name = "Graph")
    {
        XDocument doc;
        try { doc = XDocument.Load(stream); }
        catch (System.Xml.XmlException ex)
        {
            throw new VisioFormatException($"This isn't a GraphML file ({ex.Message}).");
        }

        if (doc.Root?.Name.LocalName != "graphml")
            throw new VisioFormatException("This isn't a GraphML file (no <graphml>).");

        var ns = doc.Root.Name.Namespace;
        // Keys declared for edges or the graph are dropped. Each kept key id maps to attr.name,
        // else yfiles.type, else the id itself; a duplicate key id makes ToDictionary throw.
        var keys = doc.Root.Elements(ns + "key")
            .Where(k => (string?)k.Attribute("for") is null or "node" or "all")
            .ToDictionary(k => (string)k.Attribute("id")!,
                          k => (string?)k.Attribute("attr.name")
                               ?? (string?)k.Attribute("yfiles.type")
                               ?? (string?)k.Attribute("id")!);

        // Only the first top-level graph element is read.
        var graph = doc.Root.Element(ns + "graph")
            ?? throw new VisioFormatException("The GraphML file has no graph.");

        var ids = new Dictionary<string, int>();
        // Numbers start at 1 and follow document order: ids "a", "b", "a" give 1, 2, 1.
        int MapId(string nodeId)
        {
            if (!ids.TryGetValue(nodeId, out int id)) ids[nodeId] = id = ids.Count + 1;
            return id;
        }

        var shapes = new List<VisioShape>();
        bool positioned = false;
        // Descendants also reaches nodes inside nested graphs.
        foreach (var el in graph.Descendants(ns + "node"))
        {
            // A group node holding a nested graph is skipped; its children come through as nodes of their own.
            if (el.Element(ns + "graph") is not null) continue;
            // A node without an id gets no number, so edges naming it are dropped later.
            if (el.Attribute("id") is not { } idAttr) continue;
            string nodeId = (string)idAttr;

            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string? label = null;
            double? cx = null, cy = null;
            // Without geometry a node is 30 px square, which is 0.3125 in.
            double w = 30, h = 30;

            foreach (var d in el.Elements(ns + "data"))
            {
                // A key id with no declaration is used as its own name.
                string key = keys.GetValueOrDefault((string?)d.Attribute("key") ?? "",
                                                    (string?)d.Attribute("key") ?? "");
                var geo = d.Descendants(Y + "Geometry").FirstOrDefault();
                if (geo is not null)
                {
                    w = Num(geo, "width") ?? w; h = Num(geo, "height") ?? h;
                    var x = Num(geo, "x"); var y = Num(geo, "y");
                    // Geometry x and y are the top-left corner, so the centre adds half the size:
                    // x=100, width=30 gives cx=115 px, about 1.2 in.
                    if (x is { } xv && y is { } yv) { cx = xv + w / 2; cy = yv + h / 2; }
                    // The first non-empty label wins; a label found earlier is kept.
                    label ??= d.Descendants(Y + "NodeLabel").Select(l => l.Value.Trim())
                              .FirstOrDefault(t => t.Length > 0);
                    continue;
                }
                string value = d.Value.Trim();
                if (value.Length == 0) continue;
                // Keys match case-insensitively. Plain x/y values are taken as the centre, and an
                // unparsable x or y falls through to default and is kept as data.
                switch (key.ToLowerInvariant())
                {
                    case "label" or "name" or "hostname" or "title":
                        label ??= value; break;
                    case "x" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dx):
                        cx = dx; break;
                    case "y" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dy):
                        cy = dy; break;
                    default:
                        // A repeated key overwrites the earlier value.
                        data[key] = value; break;
                }
            }

            label ??= nodeId;
            // A missing coordinate becomes 0, placing the shape at the origin on that axis.
            positioned |= cx != null && cy != null;
            // yEd's y runs down the screen; the canvas' runs up.
            shapes.Add(new VisioShape(MapId(nodeId), "Node", label,
                (cx ?? 0) / PixelsPerInch, -(cy ?? 0) / PixelsPerInch,
                w / PixelsPerInch, h / PixelsPerInch, data));
        }

        var shapeIds = shapes.Select(s => s.Id).ToHashSet();
        // Both ends must have received numbers, and self-loops are removed.
        var connections = graph.Descendants(ns + "edge")
            .Select(e => (Source: (string?)e.Attribute("source"),
                          Target: (string?)e.Attribute("target")))
            .Where(e => e.Source != null && e.Target != null
                     && ids.ContainsKey(e.Source!) && ids.ContainsKey(e.Target!))
            .Select(e => new VisioConnection(ids[e.Source!], ids[e.Target!]))
            .Where(c => c.FromShapeId != c.ToShapeId && shapeIds.Contains(c.FromShapeId)
                     && shapeIds.Contains(c.ToShapeId))
            .ToList();

        return new[] { new VisioPage(name, shapes, connections) { HasPositions = positioned } };
    }

    /// <summary>
    /// A missing or unparsable attribute yields null, so callers keep their previous value.
    /// </summary>
    private static double? Num(XElement e, string attr) =>
        double.TryParse((string?)e.Attribute(attr), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double v) ? v : null;
}
