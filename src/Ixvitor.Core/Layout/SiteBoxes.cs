using System.Linq;

namespace Ixvitor.Core.Layout;

public sealed record SiteBox(string Name, Box Bounds, int Count);

/// <summary>One padded rectangle per group name, around its nodes' icons and labels, with
/// room for a header above. Group names are matched ignoring case and surrounding blanks.</summary>
public static class SiteBoxes
{
    public const double Padding = 28;
    public const double Header = 24;

    public static System.Collections.Generic.IReadOnlyList<SiteBox> Compute(
        System.Collections.Generic.IEnumerable<(int NodeId, string Label, int X, int Y)> nodes,
        System.Collections.Generic.IReadOnlyDictionary<int, string> groupOf)
    {
        var boxes = new System.Collections.Generic.List<SiteBox>();
        // Blank or missing groups get no box. The name kept is the trimmed spelling of the first
        // node met in the group.
        foreach (var g in nodes.Where(n => groupOf.TryGetValue(n.NodeId, out var s)
                                           && !string.IsNullOrWhiteSpace(s))
                              .GroupBy(n => groupOf[n.NodeId].Trim(), System.StringComparer.OrdinalIgnoreCase))
        {
            // The tightest rectangle around the group's icons and labels.
            double left = double.MaxValue, top = double.MaxValue,
                   right = double.MinValue, bottom = double.MinValue;
            foreach (var n in g)
                foreach (var b in new[] { LabelMetrics.IconBox(n.X, n.Y), LabelMetrics.LabelBox(n.X, n.Y, n.Label) })
                {
                    left = System.Math.Min(left, b.Left);
                    top = System.Math.Min(top, b.Top);
                    right = System.Math.Max(right, b.Right);
                    bottom = System.Math.Max(bottom, b.Bottom);
                }
            // Header room goes on top only: contents of 100 × 80 give a box of 156 × 160.
            boxes.Add(new SiteBox(g.Key, new Box(left - Padding, top - Padding - Header,
                right - left + 2 * Padding, bottom - top + 2 * Padding + Header), g.Count()));
        }
        // Sorted by name, ignoring case, whatever order the nodes came in.
        return boxes.OrderBy(b => b.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
    }
}
