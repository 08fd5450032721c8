/*
 * Reads a .vsdx package, which is a zip of XML parts, into pages of text- or data-bearing shapes
 * plus the pairs of shapes joined by connectors. Read opens the archive, follows pages.xml through
 * its relationship part to each page part, and passes each page to ParsePage along with the
 * masters, which are loaded once up front. ParsePage derives connector pairs from the Connect
 * elements, then Collect walks the shape tree recursively, adding group offsets. Collect resolves
 * each shape against its master through Resolve, so Cell, HasCell and ShapeData fall back to
 * master values. Connectors, one-dimensional shapes and shapes with neither text nor data are left
 * out.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Ixvitor.Core.Visio;

public static partial class VsdxReader
{
    /// <summary>
    /// V qualifies Visio part elements, R the relationship id attribute on Rel elements, and Rel
    /// the entries of the .rels parts.
    /// </summary>
    private static readonly XNamespace V = "http://schemas.microsoft.com/office/visio/2012/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static IReadOnlyList<VisioPage> Read(string path)
    {
        // Only the extension is checked here; any other file goes on to the zip check in the
        // stream overload.
        if (path.EndsWith(".vsd", StringComparison.OrdinalIgnoreCase))
            throw new VisioFormatException("Old .vsd files aren't supported. Open it in Visio and save as .vsdx.");
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    public static IReadOnlyList<VisioPage> Read(Stream stream)
    {
        ZipArchive zip;
        try
        {
            // leaveOpen keeps the caller's stream usable after the archive is disposed; the path
            // overload disposes its own stream.
            zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException)
        {
            // Only a failure to open the archive is translated; XML errors in later parts
            // propagate unchanged.
            throw new VisioFormatException("This isn't a valid .vsdx file.");
        }

        using (zip)
        {
            var pagesDoc = Load(zip, "visio/pages/pages.xml")
                           ?? throw new VisioFormatException("The drawing has no pages.");
            // A missing rels part yields an empty map, so every page is skipped and an empty list
            // comes back. Duplicate Id values make ToDictionary throw.
            var rels = Load(zip, "visio/pages/_rels/pages.xml.rels")
                           ?.Root?.Elements(Rel + "Relationship")
                           .ToDictionary(e => (string)e.Attribute("Id")!,
                                         e => (string)e.Attribute("Target")!)
                       ?? new Dictionary<string, string>();
            var masters = LoadMasters(zip);
            var pages = new List<VisioPage>();

            foreach (var pageEl in pagesDoc.Root!.Elements(V + "Page"))
            {
                // The fallback number counts pages already added, so skipped pages take no number:
                // if the second page is skipped, the third unnamed page becomes "Page 2".
                var name = (string?)pageEl.Attribute("NameU")
                           ?? (string?)pageEl.Attribute("Name")
                           ?? $"Page {pages.Count + 1}";
                var relId = (string?)pageEl.Element(V + "Rel")?.Attribute(R + "id");
                if (relId is null || !rels.TryGetValue(relId, out var target)) continue;
                // The relationship target has a leading slash and any "../" removed, and is then
                // joined to the pages folder, so "page1.xml" becomes "visio/pages/page1.xml".
                var pageDoc = Load(zip, "visio/pages/" + target.TrimStart('/').Replace("../", ""));
                if (pageDoc?.Root is not null)
                    pages.Add(ParsePage(name, pageDoc.Root, masters));
            }
            return pages;
        }
    }

    private static XDocument? Load(ZipArchive zip, string entryName)
    {
        // An exact lookup is tried first, then a case-insensitive scan of all entries.
        var entry = zip.GetEntry(entryName)
                    ?? zip.Entries.FirstOrDefault(e => e.FullName.Equals(entryName, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    private static Dictionary<int, Master> LoadMasters(ZipArchive zip)
    {
        var result = new Dictionary<int, Master>();
        var doc = Load(zip, "visio/masters/masters.xml");
        if (doc?.Root is null) return result;

        var rels = Load(zip, "visio/masters/_rels/masters.xml.rels")
                       ?.Root?.Elements(Rel + "Relationship")
                       .ToDictionary(e => (string)e.Attribute("Id")!,
                                     e => (string)e.Attribute("Target")!)
                   ?? new Dictionary<string, string>();

        foreach (var master in doc.Root.Elements(V + "Master"))
        {
            // A master without ID is keyed -1, and several such masters overwrite each other, so
            // the last one wins.
            var id = (int?)master.Attribute("ID") ?? -1;
            var relId = (string?)master.Element(V + "Rel")?.Attribute(R + "id");
            XElement? top = null;
            var shapesById = new Dictionary<int, XElement>();

            if (relId is not null && rels.TryGetValue(relId, out var target))
            {
                var content = Load(zip, "visio/masters/" + target.TrimStart('/').Replace("../", ""));
                if (content?.Root is { } shapesHost)
                {
                    // Top is the first top-level shape, while the map indexes every descendant
                    // shape, nested ones included, so an instance's MasterShape can reach any of
                    // them.
                    top = shapesHost.Element(V + "Shapes")?.Elements(V + "Shape").FirstOrDefault();
                    foreach (var s in shapesHost.Descendants(V + "Shape"))
                        if ((int?)s.Attribute("ID") is { } sid) shapesById[sid] = s;
                }
            }
            // The master is stored even when its content part is missing, with a null Top and an
            // empty map, so its instances inherit only the name.
            result[id] = new Master((string?)master.Attribute("NameU")
                                    ?? (string?)master.Attribute("Name") ?? "", top, shapesById);
        }
        return result;
    }

    private static VisioPage ParsePage(string name, XElement root, IReadOnlyDictionary<int, Master> masters)
    {
        var connects = (root.Element(V + "Connects")?.Elements(V + "Connect") ?? [])
                       .ToList();
        // A shape is a connector if some connection targets it as FromSheet
        // (its 1-D endpoints ride glue points on other shapes).
        var connectorIds = connects.Select(c => (int?)c.Attribute("FromSheet") ?? -1).ToHashSet();

        // Connect elements are grouped by connector and the distinct non-negative ToSheet values
        // are collected. Only connectors with exactly two ends become pairs: FromSheet 5 glued to
        // shapes 2 and 7 gives (2, 7), while one glued twice to shape 2 is dropped.
        var pairs = connects.GroupBy(c => (int?)c.Attribute("FromSheet") ?? -1)
            .Select(g => g.Select(c => (int?)c.Attribute("ToSheet") ?? -1).Distinct().Where(id => id >= 0).ToList())
            .Where(ends => ends.Count == 2)
            .Select(ends => new VisioConnection(ends[0], ends[1]))
            .ToList();

        var shapes = new List<VisioShape>();
        // Top-level shapes start with no inherited master and a zero offset.
        foreach (var shape in root.Element(V + "Shapes")?.Elements(V + "Shape") ?? [])
            Collect(shape, null, 0, 0, shapes, connectorIds, masters);

        return new VisioPage(name, shapes, pairs);
    }

    /// Walks the shape tree, flattening group children into absolute coordinates.
    /// Group children are stored relative to the group's pin.
    private static void Collect(XElement element, Master? parentMaster, double offsetX, double offsetY,
                                List<VisioShape> output,
                                HashSet<int> connectorIds, IReadOnlyDictionary<int, Master> masters)
    {
        // The shape's own Master attribute wins; an unknown or absent one falls back to the
        // parent's master, so children of an instance can resolve through MasterShape.
        var master = (int?)element.Attribute("Master") is { } masterId && masters.TryGetValue(masterId, out var found) ? found : parentMaster;
        var shape = Resolve(element, master);

        var id = (int?)element.Attribute("ID") ?? -1;
        // Pin plus accumulated offset gives page coordinates; missing cells read as 0.
        var x = Cell(shape, "PinX") + offsetX;
        var y = Cell(shape, "PinY") + offsetY;

        var nested = (element.Element(V + "Shapes")?.Elements(V + "Shape") ?? []).ToList();
        // Only groups without their own Master are flattened and left out themselves; a master
        // instance with nested shapes stays one shape and borrows nested text below.
        if (nested.Count > 0 && element.Attribute("Master") is null)
        {
            // Fixed group: children are offset by (not rotated with) the pin.
            var childOffsetX = x - Cell(shape, "LocPinX");
            // Example: a group with PinX 4 and LocPinX 1 gives an offset of 3, so a child with
            // PinX 0.5 lands at 3.5.
            var childOffsetY = y - Cell(shape, "LocPinY");
            foreach (var child in nested)
                Collect(child, master, childOffsetX, childOffsetY, output, connectorIds, masters);
            return;
        }

        // Shapes named as FromSheet in a Connect are dropped, and so are shapes with BeginX or
        // EndX cells on the instance or its master.
        if (connectorIds.Contains(id) || HasCell(shape, "BeginX") || HasCell(shape, "EndX")) return;

        var text = TextOf(element);
        if (text.Length == 0) text = nested.Select(TextOf).FirstOrDefault(t => t.Length > 0) ?? "";
        var data = ShapeData(shape);
        // A shape with neither text nor any data row adds nothing.
        if (text.Length == 0 && data.Count == 0) return;

        // A master name that is empty or whitespace counts as missing, so the chain falls through
        // to "Shape {id}".
        var nameU = (string?)element.Attribute("NameU") ?? (string?)element.Attribute("Name")
                    ?? NullIfEmpty(shape.MasterName) ?? $"Shape {id}";
        output.Add(new VisioShape(id, nameU, text, x, y, Cell(shape, "Width"), Cell(shape, "Height"), data));
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static XElement? CellElement(XElement shape, string name)
        => shape.Elements(V + "Cell").FirstOrDefault(c => (string?)c.Attribute("N") == name);

    private static bool HasCell(Inherited shape, string name)
        => CellElement(shape.Shape, name) is not null || shape.FromMaster is { } m && CellElement(m, name) is not null;

    private static double Cell(Inherited shape, string name)
    {
        // A cell on the instance hides the master's cell even when its V fails to parse, and the
        // result is then 0.
        var cell = CellElement(shape.Shape, name) ?? (shape.FromMaster is { } m ? CellElement(m, name) : null);
        // Invariant culture keeps "1.5" parsing the same under any locale, and Float also accepts
        // exponents.
        return double.TryParse((string?)cell?.Attribute("V"),
                               System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture,
                               out var v) ? v : 0;
    }

    private static string TextOf(XElement shape)
    {
        var text = shape.Element(V + "Text");
        if (text is null) return "";
        var parts = new System.Text.StringBuilder();
        foreach (var node in text.Nodes())
        {
            if (node is XText t) parts.Append(t.Value);
            else if (node is XElement el && el.Name.LocalName is not ("cp" or "pp" or "tp" or "fld"))
                parts.Append(el.Value);
        }
        // Runs of whitespace collapse to one space, so "A\n  B " becomes "A B".
        return Whitespace().Replace(parts.ToString(), " ").Trim();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// Merges the master's Property section under the shape's own, so overrides
    /// on the instance win over template defaults.
    private static Dictionary<string, string> ShapeData(Inherited shape)
    {
        // Labels compare case-insensitively, so an instance "Cost" replaces a master "cost".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Merge(XElement? from)
        {
            var rows = from?.Elements(V + "Section").FirstOrDefault(s => (string?)s.Attribute("N") == "Property")
                           ?.Elements(V + "Row") ?? [];
            foreach (var row in rows)
            {
                var label = (string?)row.Attribute("N") ?? "";
                var value = (string?)row.Elements(V + "Cell").FirstOrDefault(c => (string?)c.Attribute("N") == "Value")?.Attribute("V");
                // Blank values are skipped, so a blank instance value keeps the master's value
                // instead of clearing it.
                if (label.Length > 0 && !string.IsNullOrWhiteSpace(value))
                    result[label] = value!.Trim();
            }
        }
        // The master goes first so the instance's rows overwrite it.
        Merge(shape.FromMaster);
        Merge(shape.Shape);
        return result;
    }

    /// A master's top-level shape and the shapes it contains, by ID. The
    /// children matter because an instance can point at a *specific* one.
    private sealed record Master(string Name, XElement? Top, IReadOnlyDictionary<int, XElement> ShapesById);

    /// The shape and its zero-or-one master counterpart.
    private readonly record struct Inherited(XElement Shape, XElement? FromMaster, string? MasterName);

    private static Inherited Resolve(XElement shape, Master? master)
    {
        if (master is null) return new Inherited(shape, null, null);
        XElement? source = null;
        // MasterShape picks a specific master shape. Without it, only a direct instance maps to
        // the master's top shape, and a nested child gets no counterpart but still carries the
        // master name.
        if ((int?)shape.Attribute("MasterShape") is { } id && master.ShapesById.TryGetValue(id, out var child))
            source = child;
        else if (shape.Attribute("Master") is not null)
            source = master.Top;
        return new Inherited(shape, source, master.Name);
    }
}
