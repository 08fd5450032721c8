namespace Ixvitor.Core.Layout;

/// <summary>Metric shared by both layout algorithms and the renderer.</summary>
public static class LabelMetrics
{
    /// <summary>Layout grid.</summary>
    public const int Grid = 32;

    /// <summary>Icon size in pixels.</summary>
    public const double IconSize = 48;

    /// <summary>Fallback average advance (px) when no measured font is loaded.</summary>
    public const double CharWidth = 7.2;

    /// <summary>Label box padding added to the measured text width.</summary>
    public const double LabelPadding = 12;

    /// <summary>Text cell height in pixels.</summary>
    public const double LabelHeight = 18;

    /// <summary>Distance from the anchor point down to the label top.</summary>
    public const double LabelOffset = 30;

    /// <summary>
    /// IconBox offsets by this, so it has to stay half of IconSize for the icon box to stay centred
    /// on its anchor.
    /// </summary>
    public const double MinGap = 24;

    /// <summary>Width of label text plus margin, floored at icon size.</summary>
    public static double LabelWidth(string text) => Math.Max(IconSize, Font.Measure(text) + LabelPadding);

    /// <summary>The footprint an operating point's icon + label take up; used to size rows and bands.</summary>
    public static double FootprintWidth(string text) => Math.Max(IconSize, LabelWidth(text));

    /// <summary>Icon bounding box centred on (x, y) — a 48-px square.</summary>
    public static Box IconBox(double x, double y) => new(x - MinGap, y - MinGap, IconSize, IconSize);

    /// <summary>
    /// Label bounding box — centred on x, with its top at y + 30.
    /// </summary>
    public static Box LabelBox(double x, double y, string text)
    {
        // Never below 48. A label measuring 20 px gives 20 + 12 = 32, raised to 48; one measuring
        // 100 px gives 112.
        var width = LabelWidth(text);
        return new Box(x - width / 2, y + LabelOffset, width, LabelHeight);
    }

    /// <summary>Round to nearest grid multiple.</summary>
    public static int Snap(double v) => (int)Math.Round(v / Grid) * Grid;

    /// <summary>Round to next grid multiple (for column gaps — must never pull labels together).</summary>
    public static int CeilToGrid(double v) => (int)Math.Ceiling(v / Grid) * Grid;

    /// <summary>Round to next 64-px column slot (two grid columns, same parity) — used for stagger grids.</summary>
    public static int CeilToSlot(double v) => (int)Math.Ceiling(v / (Grid * 2)) * (Grid * 2);

    /// <summary>
    /// The font labels are measured with.
    /// </summary>
    public static LabelFont Font { get; set; } = LabelFont.Estimate(CharWidth);
}

/// <summary>One operating point placed by a layout engine.</summary>
/// <remarks>
/// X and Y are the icon's centre — the same anchor the drawing uses, so the
/// icon occupies exactly the <see cref="Icon"/> box and the label the
/// <see cref="LabelBox"/>.
/// </remarks>
public sealed record PlacedItem(string Opid, string Label, double X, double Y)
{
    /// <summary>
    /// A 48-px square from (X − 24, Y − 24), recomputed on every read.
    /// </summary>
    public Box Icon => LabelMetrics.IconBox(X, Y);
    public Box LabelBox => LabelMetrics.LabelBox(X, Y, Label);
}

/// <summary>Two placed items whose boxes touch.</summary>
public sealed record Collision(PlacedItem A, PlacedItem B, string What)
{
    public override string ToString() => $"{A.Label} and {B.Label}: {What}";
}

/// <summary>
/// Pairwise overlap check over a completed layout: do any two items' icons
/// overlap, or any label cover another item's label or icon.
/// </summary>
public static class OverlapChecker
{
    /// <summary>
    /// Pairwise overlap check as a sweep over items sorted by left edge, stopping
    /// once an item starts past the current item's right edge plus the gap.
    /// </summary>
    public static IReadOnlyList<Collision> Find(IReadOnlyList<PlacedItem> items, double gap = 12)
    {
        using var _ = Logging.Perf.Measure(Logging.Perf.Overlaps);
        var collisions = new List<Collision>();
        // The sort key is the label's left edge. LabelWidth is never under IconSize, so this is
        // the same edge the break test below uses, and the early break depends on that.
        var sorted = items.OrderBy(i => i.X - LabelMetrics.LabelWidth(i.Label) / 2).ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            var a = sorted[i];
            var aRight = a.X + Math.Max(LabelMetrics.LabelWidth(a.Label), LabelMetrics.IconSize) / 2;
            for (var j = i + 1; j < sorted.Count; j++)
            {
                var b = sorted[j];
                // Early termination: B's left edge > A's right + gap → no further collisions possible
                if (b.X - Math.Max(LabelMetrics.LabelWidth(b.Label), LabelMetrics.IconSize) / 2 > aRight + gap)
                    break;
                // Only the first way a pair touches is recorded, so each pair gives at most one
                // collision.
                if (Touch(a, b, gap) is { } what)
                    collisions.Add(new Collision(a, b, what));
            }
        }
        return collisions;
    }

    /// <summary>The first way two items' drawn boxes touch, or null if they do not.</summary>
    public static string? Touch(PlacedItem a, PlacedItem b, double gap = 12)
    {
        if (a.LabelBox.Intersects(b.LabelBox, gap))
            return "labels overlap";
        if (a.Icon.Intersects(b.Icon, gap))
            return "icons overlap";
        // Checked both ways, since one item's label can reach the other's icon without the reverse
        // being true.
        if (a.LabelBox.Intersects(b.Icon, gap) || b.LabelBox.Intersects(a.Icon, gap))
            return "a label covers an icon";
        return null;
    }
}
