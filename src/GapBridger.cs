using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace CadCore;

/// <summary>
/// Synthetic bridges for open endpoints on emitter linework.
///
/// Two endpoints bridge only if, for one axis: same coordinate (within <see cref="Snap"/>), the gap
/// along the other axis is positive and within <c>maxGap</c>, NEITHER endpoint has a continuation
/// on that axis, and no linework crosses the candidate. Continuation = the endpoint already has a
/// segment leaving it in that direction — a bridge is a snap for *open* ends only; bridging through
/// an endpoint that already has a wire manufactures an overlap.
/// </summary>
public static class GapBridger
{
    /// <summary>Coincidence tolerance.</summary>
    private const double Snap = 1e-4;

    /// <summary>
    /// Returns new single-segment linework connecting open-endpoint pairs. Empty when
    /// <paramref name="maxGap"/> is non-positive or nothing qualifies. Insertion order is
    /// deterministic, so repeated runs are byte-stable.
    /// </summary>
    public static List<LineString> Bridge(
        IReadOnlyList<Geometry> linework, double maxGap, GeometryFactory factory)
    {
        var bridges = new List<LineString>();
        // A non-positive maxGap or empty linework yields an empty list rather than an error.
        if (maxGap <= 0 || linework.Count == 0) return bridges;

        var nodes = CollectNodes(linework);
        // With fewer than two distinct nodes there is no pair to bridge.
        if (nodes.Count < 2) return bridges;

        // Blockers: every linework geometry.
        var tree = new STRtree<Geometry>();
        // Every input geometry is indexed, including those whose own segments produced the nodes,
        // so a bridge can be blocked by its own line.
        foreach (var g in linework) tree.Insert(g.EnvelopeInternal, g);
        tree.Build();

        // X-bridges: pairs sharing a Y.
        foreach (var row in nodes.GroupBy(n => Key(n.Y)))
        {
            var sorted = row.OrderBy(n => n.X).ToList();
            // Only neighbors adjacent in sort order are tried, so a node bridges at most to the
            // nearest node on each side along the axis.
            for (var i = 0; i + 1 < sorted.Count; i++)
            {
                var a = sorted[i];
                var b = sorted[i + 1];
                var gap = b.X - a.X;
                // A gap of Snap or less is a coincident point, not a gap.
                if (gap <= Snap || gap > maxGap) continue;
                if (a.PlusX || b.MinusX) continue; // an endpoint already continues this way
                TryAdd(bridges, tree, factory, a.X, a.Y, b.X, b.Y);
            }
        }

        // Y-bridges: pairs sharing an X.
        foreach (var col in nodes.GroupBy(n => Key(n.X)))
        {
            var sorted = col.OrderBy(n => n.Y).ToList();
            for (var i = 0; i + 1 < sorted.Count; i++)
            {
                var a = sorted[i];
                var b = sorted[i + 1];
                var gap = b.Y - a.Y;
                if (gap <= Snap || gap > maxGap) continue;
                // For example, a segment from (0,0) to (0,5) sets PlusY at the lower end, which
                // blocks any upward bridge from that node.
                if (a.PlusY || b.MinusY) continue;
                TryAdd(bridges, tree, factory, a.X, a.Y, b.X, b.Y);
            }
        }

        return bridges;
    }

    private static List<Node> CollectNodes(IReadOnlyList<Geometry> linework)
    {
        var map = new Dictionary<(long, long), Node>();
        foreach (var g in linework)
        {
            var c = g.Coordinates;
            for (var k = 0; k + 1 < c.Length; k++)
            {
                // Zero-length segments have no direction; using them would create
                // phantom continuations, so drop them.
                var s = c[k]; var e = c[k + 1];
                var dx = e.X - s.X; var dy = e.Y - s.Y;
                // A segment shorter than Snap on both axes is skipped before either end is marked.
                if (Math.Abs(dx) <= Snap && Math.Abs(dy) <= Snap) continue;
                Occupy(map, s, dx, dy);
                Occupy(map, e, -dx, -dy);
            }
        }
        return map.Values.ToList();
    }

    /// <summary>Marks (node, direction-of-travel-toward-the-other-end).</summary>
    private static void Occupy(Dictionary<(long, long), Node> map, Coordinate at, double dx, double dy)
    {
        var k = (Key(at.X), Key(at.Y));
        if (!map.TryGetValue(k, out var n)) { n = new Node { X = at.X, Y = at.Y }; map[k] = n; }
        // A diagonal segment is assigned to its dominant axis; at exactly 45 degrees it counts as
        // an X direction.
        if (Math.Abs(dx) >= Math.Abs(dy))
        {
            if (dx > 0) n.PlusX = true; else n.MinusX = true;
        }
        else
        {
            if (dy > 0) n.PlusY = true; else n.MinusY = true;
        }
    }

    private static void TryAdd(List<LineString> bridges, STRtree<Geometry> tree,
                               GeometryFactory factory, double x1, double y1, double x2, double y2)
    {
        var bridge = factory.CreateLineString(new[] { new Coordinate(x1, y1), new Coordinate(x2, y2) });
        // The window is widened by Snap so that blockers touching the bridge ends or lying on its
        // line are still returned by the query.
        var window = bridge.EnvelopeInternal.Copy();
        window.ExpandBy(Snap);
        foreach (var blocker in tree.Query(window))
        {
            // Crossing another trace is exactly what turns a bridge into an overlap defect.
            if (bridge.Crosses(blocker)) return;
            // A blocker on the same lane covering the whole span (a continuation the node map
            // missed, e.g. tiny segmented wires) would duplicate it.
            if (blocker.Covers(bridge)) return;
        }
        bridges.Add(bridge);
    }

    /// <summary>
    /// Rounding to a Snap grid merges coordinates that differ by less than about half a Snap into
    /// one key.
    /// </summary>
    private static long Key(double v) => (long)Math.Round(v / Snap);

    private sealed class Node
    {
        public double X, Y;
        public bool PlusX, MinusX, PlusY, MinusY;
    }
}
