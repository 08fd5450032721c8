namespace Ixvitor.Core.Layout;

/// <summary>
/// Per-glyph advance widths for the label font.
/// </summary>
public sealed class LabelFont
{
    /// <summary>
    /// The table covers printable ASCII from 0x20 to 0x7E, which is 95 glyphs, indexed by c -
    /// First.
    /// </summary>
    public const char First = ' ';
    public const char Last = '~';

    public string Name { get; }
    public double SizePx { get; }

    /// <summary>
    /// Width of ' ' through '~' in pixels.
    ///
    /// Null when no table is loaded: the fallback estimate has no per-glyph
    /// table.
    /// </summary>
    public IReadOnlyList<double>? Advances { get; }

    public double AverageAdvance { get; }

    private LabelFont(string name, double sizePx, IReadOnlyList<double>? advances, double average)
        => (Name, SizePx, Advances, AverageAdvance) = (name, sizePx, advances, average);

    /// <summary>Whether <see cref="Advances"/> holds measured widths rather than the estimate.</summary>
    public bool IsMeasured => Advances is not null;

    /// <summary>The fallback: no table, just an average width.</summary>
    public static LabelFont Estimate(double averageCharWidth) => new("estimate", 12.0, null, averageCharWidth);

    /// <summary>From per-glyph advances in em units.</summary>
    public static LabelFont FromEmAdvances(string name, double sizePx, IReadOnlyList<double> unitsPerEmAdvances)
    {
        if (unitsPerEmAdvances.Count != Last - First + 1)
            throw new ArgumentException($"Expected {Last - First + 1} advance widths (' ' to '~').",
                nameof(unitsPerEmAdvances));
        // Scales em fractions to pixels: 0.55 em at 12 px gives 6.6 px.
        var px = unitsPerEmAdvances.Select(a => a * sizePx).ToArray();
        // Average over labelable characters only (a-z digits - . _ A-Z) — what real map names use.
        const string Probe = "abcdefghijklmnopqrstuvwxyz0123456789-._ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        // Every probe character lies inside First..Last, so the index never leaves the table.
        var average = Probe.Average(c => px[c - First]);
        return new LabelFont(name, sizePx, px, average);
    }

    /// <summary>Pixel width of the text as the font renders it.</summary>
    public double Measure(string text)
    {
        // Without a table, ten characters at an average of 7 px measure 70 px.
        if (Advances is null) return text.Length * AverageAdvance;
        double w = 0;
        foreach (var c in text)
            w += c is >= First and <= Last ? Advances[c - First] : AverageAdvance;
        return w;
    }
}
