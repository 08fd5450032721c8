using System;
using System.Linq;

namespace Ixvitor.Core.Layout;

public sealed record LinkHit(Placement Node, int LinkA, int LinkB);

/// <summary>Finds placed nodes that sit on the straight line of a link between two other
/// nodes. A node within <see cref="Clearance"/> units of that line counts as on it.</summary>
public static class LinkClearance
{
    public const double Clearance = 34;

    readonly record struct Segment(int A, int B, double X1, double Y1, double X2, double Y2);

    static System.Collections.Generic.List<Segment> Segments(
        System.Collections.Generic.IReadOnlyDictionary<int, Placement> at,
        System.Collections.Generic.IEnumerable<(int A, int B)> links) =>
        links.Select(l =>
        {
            // A link with either end unplaced gives no segment.
            return at.TryGetValue(l.A, out var a) && at.TryGetValue(l.B, out var b)
                ? new Segment(l.A, l.B, a.X, a.Y, b.X, b.Y) : (Segment?)null;
        }).OfType<Segment>().ToList();

    /// <summary>Every placed node that sits on a link it is not an end of.</summary>
    public static System.Collections.Generic.IReadOnlyList<LinkHit> Find(
        System.Collections.Generic.IReadOnlyList<Placement> placements,
        System.Collections.Generic.IEnumerable<(int A, int B)> links)
    {
        // When a node id is placed twice, the first placement is the one its links are drawn from.
        var at = placements.GroupBy(p => p.NodeId).ToDictionary(g => g.Key, g => g.First());
        var segs = Segments(at, links);
        var hits = new System.Collections.Generic.List<LinkHit>();
        // Each placement is reported at most once, for the first link it sits on.
        foreach (var p in placements)
            foreach (var s in segs)
                if (p.NodeId != s.A && p.NodeId != s.B && Near(p.X, p.Y, s))
                {
                    hits.Add(new LinkHit(p, s.A, s.B));
                    break;
                }
        return hits;
    }

    /// <summary>Moves nodes off links to the nearest clear cell, in at most
    /// <paramref name="maxPasses"/> passes. The node on the link is tried first, then the
    /// link's two ends, the one with fewer links first; an end is only moved when that
    /// leaves fewer nodes on links. <paramref name="movable"/> limits who may be moved.</summary>
    public static System.Collections.Generic.IReadOnlyList<Placement> Fix(
        System.Collections.Generic.IReadOnlyList<Placement> placements,
        System.Collections.Generic.IReadOnlyCollection<(int A, int B)> links,
        System.Func<Placement, bool>? movable = null,
        int maxPasses = 4, int reachX = 10, int reachY = 4, int stepY = 1, bool downOnly = false)
    {
        var ps = placements.ToList();
        for (int pass = 0; pass < maxPasses; pass++)
        {
            var offending = Find(ps, links).Where(h => movable?.Invoke(h.Node) ?? true).ToList();
            if (offending.Count == 0) break;
            bool moved = false;
            foreach (var hit in offending)
            {
                // Candidates are the offending node, then the link ends with fewer links first.
                // Ends that are not placed or not movable drop out.
                var sides = new[] { hit.LinkA, hit.LinkB }
                    .OrderBy(id => links.Count(l => l.A == id || l.B == id))
                    .Select(id => ps.FirstOrDefault(p => p.NodeId == id))
                    .OfType<Placement>()
                    .Prepend(hit.Node)
                    .Where(p => movable?.Invoke(p) ?? true);
                foreach (var who in sides)
                {
                    // Found by Opid: the first match in the list.
                    int i = ps.FindIndex(p => p.Opid == who.Opid);
                    if (i < 0) continue;
                    var spot = NearestClear(ps.Where((_, j) => j != i).ToList(), links, ps[i], ps[i].X, ps[i].Y, reachX, reachY, stepY, downOnly);
                    if (spot is null || (spot.Value.X == ps[i].X && spot.Value.Y == ps[i].Y)) continue;
                    var trial = ps.ToList();
                    trial[i] = ps[i] with { X = spot.Value.X, Y = spot.Value.Y };
                    if (who.NodeId == hit.Node.NodeId || Find(trial, links).Count < Find(ps, links).Count)
                        { ps = trial; moved = true; break; }
                }
            }
            // A pass that moves nothing would only repeat itself, so the loop stops.
            if (!moved) break;
        }
        return ps;
    }

    /// <summary>The nearest grid cell that is off every other link, touches no other node,
    /// and from which her own links run over no one. Cells are searched
    /// <paramref name="reachX"/> steps either side and <paramref name="reachY"/> steps up and
    /// down, a vertical step ranked 2.5 times a horizontal one.
    /// <paramref name="stepY"/> is the height of a vertical step in grid cells;
    /// <paramref name="downOnly"/> searches only at and below the starting row.</summary>
    public static (int X, int Y)? NearestClear(
        System.Collections.Generic.IReadOnlyList<Placement> others,
        System.Collections.Generic.IReadOnlyCollection<(int A, int B)> links,
        Placement me, int x, int y, int reachX = 10, int reachY = 4, int stepY = 1, bool downOnly = false)
    {
        const int g = LabelMetrics.Grid;
        var at = others.GroupBy(p => p.NodeId).ToDictionary(h => h.Key, j => j.First());
        // Her own links are left out here because they end at her; they are checked below from
        // each candidate cell.
        var segs = Segments(at, links.Where(l => l.A != me.NodeId && l.B != me.NodeId));
        // The nodes she shares a link with: a cell is only clear if none of those links
        // would run over another node.
        var neighbours = links.Where(l => l.A == me.NodeId || l.B == me.NodeId)
            .Select(l => l.A == me.NodeId ? l.B : l.A)
            .Select(id => at.GetValueOrDefault(id))
            .OfType<Placement>()
            .ToList();
        var otherItems = others.Select(o => new PlacedItem(o.Opid, o.Label, o.X, o.Y)).ToList();
        // Same ranking as Resolve, except a vertical step costs 2.5 × stepY. downOnly keeps dy
        // within 0..reachY.
        foreach (var (cx, cy) in Enumerable.Range(-reachX, 2 * reachX + 1)
            .SelectMany(dx => Enumerable.Range(downOnly ? 0 : -reachY, downOnly ? reachY + 1 : 2 * reachY + 1),
                (dx, dy) => (dx, dy))
            .OrderBy(a => Math.Abs(a.dx) + 2.5 * Math.Abs(a.dy) * stepY).ThenBy(a => Math.Abs(a.dy)).ThenBy(a => a.dx)
            .Select(a => (X: x + a.dx * g, Y: y + a.dy * stepY * g)))
        {
            if (segs.Any(s => Near(cx, cy, s))) continue;
            var meHere = new PlacedItem(me.Opid, me.Label, cx, cy);
            // 12 matches the gap LayoutEngine runs its overlap checks with.
            if (otherItems.Any(o => OverlapChecker.Touch(meHere, o, 12) is not null)) continue;
            // Her own links from this cell must not run over anyone else.
            if (neighbours.Any(n => others.Any(o => o.NodeId != n.NodeId
                    && Near(o.X, o.Y, new Segment(me.NodeId, n.NodeId, cx, cy, n.X, n.Y)))))
                continue;
            return (cx, cy);
        }
        return null;
    }

    /// <summary>Is this point on any link other than <paramref name="selfId"/>'s?</summary>
    public static bool OnAnyLink(
        System.Collections.Generic.IReadOnlyList<Placement> placements,
        System.Collections.Generic.IEnumerable<(int A, int B)> links,
        int x, int y, int selfId)
    {
        var at = placements.GroupBy(p => p.NodeId).ToDictionary(g => g.Key, g => g.First());
        return Segments(at, links).Any(s => s.A != selfId && s.B != selfId && Near(x, y, s));
    }

    static bool Near(double x, double y, Segment s)
    {
        // Quick reject: outside the link's bounding box widened by Clearance on every side.
        if (x < Math.Min(s.X1, s.X2) - Clearance || x > Math.Max(s.X1, s.X2) + Clearance
            || y < Math.Min(s.Y1, s.Y2) - Clearance || y > Math.Max(s.Y1, s.Y2) + Clearance) return false;
        double dx = s.X2 - s.X1, dy = s.Y2 - s.Y1;
        double len2 = dx * dx + dy * dy;
        // With both ends at one spot there is no line to be on.
        if (len2 == 0) return false;
        // t is the position along the link, 0 at the first end and 1 at the second.
        double t = ((x - s.X1) * dx + (y - s.Y1) * dy) / len2;
        // The endpoints are the two linked nodes themselves, not something in the way between.
        if (t <= 0.02 || t >= 0.98) return false;
        // For link (0,0)–(320,0) and point (160,30): t = 0.5 and distance 30 < 34, so the point is
        // on it. The 0.02 cut leaves 6.4 px free at each end here.
        double px = s.X1 + t * dx - x, py = s.Y1 + t * dy - y;
        return px * px + py * py < Clearance * Clearance;
    }
}
