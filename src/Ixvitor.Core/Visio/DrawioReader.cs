using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Ixvitor.Core.Visio;

/// <summary>
/// Reads a draw.io / diagrams.net file into the same <see cref="VisioPage"/> shapes the Visio reader
/// produces: one page per <c>&lt;diagram&gt;</c>, vertices as shapes (group children placed absolutely)
/// and edges between them as connections. Coordinates are converted from pixels to the inches the canvas uses.
/// </summary>
public static partial class DrawioReader
{
    private const double PixelsPerInch = 96;
    /// <summary>
    /// DTDs are refused, so a file that declares entities throws XmlException instead of having
    /// them expanded.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new() { DtdProcessing = DtdProcessing.Prohibit };

    public static IReadOnlyList<VisioPage> Read(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream, Path.GetFileNameWithoutExtension(path));
    }

    public static IReadOnlyList<VisioPage> Read(Stream stream, string name = "Page 1")
    {
        try
        {
            var root = Load(XmlReader.Create(stream, Settings));
            // A bare model with no <mxfile> around it becomes a single page named by name.
            if (root.Name.LocalName == "mxGraphModel") return new[] { ParsePage(name, root) };
            if (root.Name.LocalName != "mxfile")
                throw new VisioFormatException("This isn't a draw.io file (no <mxfile>).");
            // Each <diagram> holds its model either as a child element or as compressed text.
            return root.Elements("diagram").Select((d, i) =>
                ParsePage((string?)d.Attribute("name") ?? $"Page {i + 1}", d.Element("mxGraphModel") ?? Unpack(d.Value))).ToList();
        }
        catch (XmlException ex)
        {
            throw new VisioFormatException($"This isn't a draw.io file ({ex.Message}).");
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException)
        {
            // These are bad base64 or bad deflate data in a compressed page.
            throw new VisioFormatException($"A page of the draw.io file couldn't be unpacked ({ex.Message}).");
        }
    }

    private static XElement Load(XmlReader reader)
    {
        // The reader is disposed once the document is loaded.
        using (reader) return XDocument.Load(reader).Root!;
    }

    /// draw.io's compressed page: base64 of raw deflate of the URL-encoded model.
    private static XElement Unpack(string text)
    {
        // The data is raw deflate with no zlib header, which is why DeflateStream is used.
        using var inflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(text.Trim())), CompressionMode.Decompress);
        using var reader = new StreamReader(inflate, Encoding.UTF8);
        // The text is URL-decoded only after inflating. The same DTD rule applies to the unpacked
        // XML.
        return Load(XmlReader.Create(new StringReader(Uri.UnescapeDataString(reader.ReadToEnd())), Settings));
    }

    private sealed record Cell(string Id, string? Parent, bool Vertex, bool Edge, XElement El, XElement? Wrapper, double X, double Y);

    private static VisioPage ParsePage(string name, XElement model)
    {
        // A cell is a bare <mxCell>, or one wrapped in <object>/<UserObject> that carries its id, label and data.
        var cells = new Dictionary<string, Cell>();
        // A model with no <root> gives a page with no shapes.
        foreach (var el in model.Element("root")?.Elements() ?? [])
        {
            var wrapper = el.Name.LocalName is "object" or "UserObject" ? el : null;
            var cell = wrapper?.Element("mxCell") ?? el;
            // A wrapped cell takes its id from the wrapper. Cells without an id are skipped, and a
            // repeated id keeps the last cell.
            if (cell.Name.LocalName != "mxCell" || (string?)(wrapper ?? cell).Attribute("id") is not { } id) continue;
            var geo = cell.Element("mxGeometry");
            cells[id] = new Cell(id, (string?)cell.Attribute("parent"), (string?)cell.Attribute("vertex") == "1",
                (string?)cell.Attribute("edge") == "1", cell, wrapper, Num(geo, "x"), Num(geo, "y"));
        }

        // Groups and containers are skipped; their children come through as shapes of their own.
        var parents = cells.Values.Where(c => c.Vertex).Select(c => c.Parent).ToHashSet();
        // Shapes are numbered from 1 in the order they are visited. Connections refer to these
        // numbers.
        var ids = new Dictionary<string, int>();
        var shapes = new List<VisioShape>();
        // The page counts as positioned if any shape had an mxGeometry.
        bool positioned = false;
        // Any vertex that another vertex names as its parent counts as a group and is left out.
        foreach (var c in cells.Values.Where(c => c.Vertex && !parents.Contains(c.Id)))
        {
            // Labels on edges are vertices too, parented by the edge.
            if (c.Parent is { } p && cells.TryGetValue(p, out var pc) && pc.Edge) continue;

            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Wrapper attributes other than id, label and placeholders become shape data. Blank
            // values are dropped.
            foreach (var a in c.Wrapper?.Attributes() ?? [])
                if (a.Name.LocalName is not ("id" or "label" or "placeholders") && a.Value.Trim().Length > 0)
                    data[a.Name.LocalName] = a.Value.Trim();
            string label = (string?)c.Wrapper?.Attribute("label") ?? (string?)c.El.Attribute("value") ?? "";
            // Only html=1 labels have their tags stripped. Other labels just have whitespace
            // collapsed.
            label = ((string?)c.El.Attribute("style") ?? "").Contains("html=1") ? StripHtml(label) : Whitespace().Replace(label, " ").Trim();
            // A shape with neither a label nor data is dropped, and any edge to it is dropped too.
            if (label.Length == 0 && data.Count == 0) continue;

            // Children of a group sit relative to it: add up the positions of the vertices above.
            var geo = c.El.Element("mxGeometry");
            double x = c.X, y = c.Y;
            var up = c.Parent;
            // The walk stops at the first non-vertex ancestor (a layer), and the cells.Count limit
            // ends it even if parents form a loop.
            for (int i = 0; up != null && cells.TryGetValue(up, out var g) && g.Vertex && i < cells.Count; i++, up = g.Parent)
            { x += g.X; y += g.Y; }
            double w = Num(geo, "width"), h = Num(geo, "height");
            positioned |= geo is not null;
            // The centre is converted to inches: x=48, w=96 gives 96 px, which is 1.0 in, and y=0,
            // h=48 gives -0.25 in.
            ids[c.Id] = ids.Count + 1;
            // draw.io's y runs down the screen; the canvas' runs up.
            shapes.Add(new VisioShape(ids[c.Id], "Node", label, (x + w / 2) / PixelsPerInch, -(y + h / 2) / PixelsPerInch,
                w / PixelsPerInch, h / PixelsPerInch, data));
        }

        // An edge is kept only when both ends are shapes emitted above and the ends differ. Edges
        // to groups, dropped shapes or the edge itself disappear.
        var connections = cells.Values.Where(c => c.Edge)
            .Select(c => (From: (string?)c.El.Attribute("source"), To: (string?)c.El.Attribute("target")))
            .Where(e => e.From != null && e.To != null && ids.ContainsKey(e.From) && ids.ContainsKey(e.To) && e.From != e.To)
            .Select(e => new VisioConnection(ids[e.From!], ids[e.To!]))
            .ToList();

        return new VisioPage(name, shapes, connections) { HasPositions = positioned };
    }

    /// Line breaks and blocks become spaces so "name&lt;br&gt;10.0.0.1" stays two words.
    private static string StripHtml(string html) =>
        Whitespace().Replace(WebUtility.HtmlDecode(Tags().Replace(Breaks().Replace(html, " "), "")), " ").Trim();

    /// <summary>
    /// A missing or unreadable value counts as 0. The invariant culture keeps "1.5" from being read
    /// with a comma decimal.
    /// </summary>
    private static double Num(XElement? e, string attr) =>
        double.TryParse((string?)e?.Attribute(attr), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

    /// <summary>
    /// &lt;br&gt;, opening and closing div, p and li tags, and their attributes, become spaces.
    /// </summary>
    [GeneratedRegex(@"<(br|/?div|/?p|/?li)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Breaks();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
