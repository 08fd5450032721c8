using Ixvitor.Core.Inventory;

namespace Ixvitor.Core.Layout;

public static partial class AutoPlacer
{
    /// <summary>Whether the node can stand at this one cell: the same test as
    /// <see cref="LinkClearance.NearestClear"/> with no reach, so the box touches
    /// nothing, sits on no link, and its own links cross no other box.</summary>
    static bool Fits(IReadOnlyList<PlacedNode> onMap, IReadOnlyCollection<(int A, int B)> links,
        NetworkNode node, string label, int x, int y)
        => LinkClearance.NearestClear(Placements(onMap), links,
            new Placement(node.NodeId, "new", label, x, y), x, y, 0, 0) is not null;
}
