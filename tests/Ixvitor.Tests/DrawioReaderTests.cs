/*
 * Checks the diagram reader on one small model, stored both as plain XML and as a compressed page,
 * and on broken input. Positions come out as shape centres at 96 px to one unit, with y negated.
 * For example, core-sw1 at x 96, y 192 and 48 px wide gives (96+24)/96 = 1.25, -(192+24)/96 =
 * -2.25 and width 48/96 = 0.5.
 */
using System.IO.Compression;
using System.Text;
using Ixvitor.Core.Visio;
using Xunit;

namespace Ixvitor.Tests;

public class DrawioReaderTests
{
    // A labelled device with data, and a group at (192,96) px holding a second device; one edge joins them.
    private const string Model = """
        <mxGraphModel><root><mxCell id="0"/><mxCell id="1" parent="0"/>
        <object id="a" label="&lt;b&gt;core-sw1&lt;/b&gt;&lt;br&gt;10.0.0.1" site="HQ"><mxCell vertex="1" parent="1" style="html=1;"><mxGeometry x="96" y="192" width="48" height="48" as="geometry"/></mxCell></object>
        <mxCell id="g" vertex="1" parent="1" style="group"><mxGeometry x="192" y="96" width="96" height="96" as="geometry"/></mxCell>
        <mxCell id="b" value="access-1" vertex="1" parent="g"><mxGeometry x="24" y="24" width="48" height="48" as="geometry"/></mxCell>
        <mxCell id="e" edge="1" source="a" target="b" parent="1"><mxGeometry relative="1" as="geometry"/></mxCell>
        </root></mxGraphModel>
        """;

    /// <summary>
    /// Wraps text as a UTF-8 stream for the stream overload of Read.
    /// </summary>
    private static MemoryStream Text(string xml) => new(Encoding.UTF8.GetBytes(xml));

    // What draw.io writes for a compressed page: base64 of raw deflate of the URL-encoded model.
    private static string Packed()
    {
        // leaveOpen keeps ms usable after the deflate stream is disposed, and disposal must come
        // before ToArray so the last compressed block is flushed.
        var ms = new MemoryStream();
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(Encoding.UTF8.GetBytes(Uri.EscapeDataString(Model)));
        return Convert.ToBase64String(ms.ToArray());
    }

    [Fact]
    public void InlineAndCompressedPagesReadAlike()
    {
        // DrawingReader.Read takes a path, so a real file is written and then deleted in finally
        // even if the read throws.
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.drawio");
        File.WriteAllText(path, $"<mxfile><diagram name=\"Net\">{Model}</diagram></mxfile>");
        VisioPage inline;
        try { inline = Assert.Single(DrawingReader.Read(path)); }
        finally { File.Delete(path); }
        var packed = Assert.Single(DrawioReader.Read(Text($"<mxfile><diagram name=\"Net\">{Packed()}</diagram></mxfile>")));

        Assert.Equal("Net", inline.Name);
        var core = inline.Shapes[0];
        // Bold and line-break tags are dropped from the label, and the break becomes a space.
        Assert.Equal(("core-sw1 10.0.0.1", 1.25, -2.25, 0.5), (core.Text, core.X, core.Y, core.Width));
        Assert.Equal("HQ", core.Data["site"]);
        // Shapes are numbered 1 and 2 in document order, so the edge from a to b becomes 1 to 2.
        Assert.Equal(new VisioConnection(1, 2), Assert.Single(inline.Connections));
        // The compressed page must give the same ids, text and positions as the inline one.
        Assert.Equal(inline.Shapes.Select(s => (s.Id, s.Text, s.X, s.Y)), packed.Shapes.Select(s => (s.Id, s.Text, s.X, s.Y)));
        Assert.Equal(inline.Connections, packed.Connections);
    }

    [Fact]
    public void GroupChildSitsAtTheGroupsOffset()
    {
        var page = Assert.Single(DrawioReader.Read(Text(Model)));
        // The group itself is no shape; its child's centre is (192+24+24, 96+24+24) px, y flipped.
        var child = Assert.Single(page.Shapes, s => s.Text == "access-1");
        // Two shapes, not three: the group cell is left out.
        Assert.Equal(2, page.Shapes.Count);
        // The centre (240, 144) px divided by 96 gives 2.5 and 1.5, with y negated.
        Assert.Equal((2.5, -1.5), (child.X, child.Y));
    }

    [Theory]
    [InlineData("<mxfile><diagram name=\"x\">")]
    [InlineData("<!DOCTYPE mxfile [<!ENTITY e \"x\">]><mxfile/>")]
    [InlineData("<mxfile><diagram>not*base64</diagram></mxfile>")]
    public void BrokenFileGivesVisioFormatException(string xml)
    {
        // An unclosed element, a DTD and bad base64 must each surface as VisioFormatException
        // naming the format.
        var ex = Assert.Throws<VisioFormatException>(() => DrawioReader.Read(Text(xml)));
        Assert.Contains("draw.io", ex.Message);
    }
}
