using System.Xml;

namespace Ixvitor.Core.Visio;

/// <summary>
/// Picks the reader for a drawing file. A known extension decides directly. Otherwise the file
/// is looked at: the zip signature means a Visio package, and the root element tells a draw.io
/// model (which draw.io also saves under <c>.xml</c>) from GraphML.
/// </summary>
public static class DrawingReader
{
    /// <summary>Open-dialog filter that covers everything the readers understand.</summary>
    public const string FileFilter =
        "All supported drawings|*.vsdx;*.vsdm;*.drawio;*.dio;*.xml;*.graphml" +
        "|Visio (*.vsdx)|*.vsdx;*.vsdm" +
        "|draw.io / diagrams.net (*.drawio, *.xml)|*.drawio;*.dio;*.xml" +
        "|yEd / GraphML (*.graphml)|*.graphml" +
        "|All files (*.*)|*.*";

    public static IReadOnlyList<VisioPage> Read(string path)
    {
        // Reached for ".xml", other extensions or none; the file's content decides.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".vsdx" or ".vsdm" or ".vsd")
            return VsdxReader.Read(path);
        if (ext is ".drawio" or ".dio")
            return DrawioReader.Read(path);
        if (ext is ".graphml")
            return GraphmlReader.Read(path);

        using var stream = File.OpenRead(path);
        if (LooksLikeZip(stream))
            return VsdxReader.Read(stream);

        string? root = PeekRoot(stream);
        // PeekRoot has moved the stream on, and the reader must parse from the start.
        stream.Position = 0;
        return root switch
        {
            "mxfile" or "mxGraphModel" => DrawioReader.Read(stream),
            "graphml" => GraphmlReader.Read(stream, Path.GetFileNameWithoutExtension(path)),
            _ => throw new VisioFormatException(
                "Ixvitor can read Visio (.vsdx), draw.io / diagrams.net (.drawio) and GraphML (.graphml) drawings. " +
                "From Lucidchart, export as Visio (.vsdx)."),
        };
    }

    /// <summary>A Visio file is an OPC package: a zip, which starts "PK".</summary>
    private static bool LooksLikeZip(Stream stream)
    {
        Span<byte> header = stackalloc byte[4];
        int read = stream.Read(header);
        // Rewind so the next check and the chosen reader start at byte 0. A file under four bytes
        // is never taken as a zip.
        stream.Position = 0;
        return read == 4 && header[0] == 'P' && header[1] == 'K';
    }

    private static string? PeekRoot(Stream stream)
    {
        // Leave the stream open; the caller still reads from it.
        try
        {
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                CloseInput = false,
            });
            // Skips the declaration, comments and whitespace, so LocalName is the root's name
            // without prefix.
            reader.MoveToContent();
            return reader.LocalName;
        }
        catch (XmlException)
        {
            // Malformed XML, or any DOCTYPE (prohibited above), lands here and ends in the
            // unsupported-format error.
            return null;
        }
    }
}
