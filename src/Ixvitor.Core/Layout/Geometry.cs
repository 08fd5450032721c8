/*
 * Defines an axis-aligned box with point containment and gap-aware intersection, plus records for
 * a node's map position and tier and for a placement result.
 */
namespace Ixvitor.Core.Layout;

public readonly record struct Box(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;

    /// <summary>
    /// Edges count as inside.
    /// </summary>
    public bool Contains(double x, double y)
        => x >= Left && x <= Right && y >= Top && y <= Bottom;

    /// <summary>
    /// Comparisons are strict, so boxes that only share an edge don't intersect at gap 0. A gap
    /// also catches near misses: a box spanning 0–10 and one starting at 15 intersect with gap 6,
    /// since 15 &lt; 16.
    /// </summary>
    public bool Intersects(Box o, double gap = 0)
        => Left < o.Right + gap && o.Left < Right + gap
        && Top < o.Bottom + gap && o.Top < Bottom + gap;
}

public sealed record PlacedNode(int NodeId, string Opid, string Label, int X, int Y, Tiers.Tier Tier);

/// <summary>Spot for an added node plus the nodes pushed aside to open its
/// room.</summary>
public sealed record PlacementResult(int X, int Y,
    IReadOnlyList<(string Opid, int X, int Y)> Shifted);
