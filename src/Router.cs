/*
 * Finds an obstacle-avoiding path between two points using A* over a uniform grid of nodes.
 * Obstacles are unioned and buffered by the clearance into one prepared geometry, and any node
 * that intersects it is impassable. The grid covers the start, the end and every obstacle envelope
 * plus padding, and its spacing is widened if either axis would exceed maxCells. Parent links from
 * the search are walked back from the end, Simplify drops interior cells that continue in the same
 * direction, and the remaining grid nodes become the returned points.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Prepared;
using NetTopologySuite.Operation.Union;

namespace CadCore;

public sealed record RouteResult(string Status, double[][] Points, string? Reason = null);

public static class Router
{
    public static RouteResult FindRoute(
        double sx, double sy, double ex, double ey,
        IEnumerable<Geometry> obstacles,
        double clearance = 50.0,
        double? gridStep = null,
        int maxCells = 250)
    {
        // Default spacing is half the clearance, so clearance 50 gives a step of 25; the floor of
        // 1e-6 keeps a zero clearance from producing a zero step.
        double step = gridStep ?? Math.Max(clearance / 2.0, 1e-6);
        var obs = obstacles.ToList();

        IPreparedGeometry? blocked = null;
        if (obs.Count > 0)
        {
            var merged = GeometryCollection.Empty.Factory.BuildGeometry(obs);
            // Unioning before buffering yields a single zone, and preparing it speeds up the many
            // Intersects tests made for each node during the search.
            Geometry obstacleZone = UnaryUnionOp.Union(merged).Buffer(clearance);
            blocked = new PreparedGeometryFactory( ).Create(obstacleZone);
        }

        // Grid extents
        double minX = Math.Min(sx, ex), minY = Math.Min(sy, ey);
        double maxX = Math.Max(sx, ex), maxY = Math.Max(sy, ey);
        foreach (var g in obs)
        {
            var e = g.EnvelopeInternal;
            minX = Math.Min(minX, e.MinX); minY = Math.Min(minY, e.MinY);
            maxX = Math.Max(maxX, e.MaxX); maxY = Math.Max(maxY, e.MaxY);
        }
        // Padding of two clearances plus one step leaves free nodes around the buffered zone, so
        // the path can pass around obstacles at the edge; with clearance 50 and step 25, each side
        // grows by 125.
        double pad = clearance * 2.0 + step;
        minX -= pad; minY -= pad; maxX += pad; maxY += pad;

        int nx = (int)Math.Ceiling((maxX - minX) / step) + 1;
        int ny = (int)Math.Ceiling((maxY - minY) / step) + 1;
        if (nx > maxCells || ny > maxCells)
        {
            // Rescales so the longer side spans maxCells steps: a 1000-unit width with maxCells
            // 250 gives step 4 and nx = 251, so each axis ends with at most maxCells + 1 nodes.
            step = Math.Max((maxX - minX) / maxCells, (maxY - minY) / maxCells);
            nx = (int)Math.Ceiling((maxX - minX) / step) + 1;
            ny = (int)Math.Ceiling((maxY - minY) / step) + 1;
        }

        (int Ix, int Iy) ToIdx(double x, double y)
            => ((int)Math.Round((x - minX) / step), (int)Math.Round((y - minY) / step));

        (double X, double Y) ToCoord(int ix, int iy) => (minX + ix * step, minY + iy * step);

        // A node is blocked when its point touches the buffered zone, meaning it lies within the
        // clearance of some obstacle; with no obstacles, nothing is blocked.
        bool Blocked(int ix, int iy)
        {
            if (blocked == null) return false;
            var (x, y) = ToCoord(ix, iy);
            return blocked.Intersects(CadGeo.Point(x, y));
        }

        bool Inside(int ix, int iy) => ix >= 0 && iy >= 0 && ix < nx && iy < ny;
        // Row-major cell key; the reconstruction decodes it back with % nx and / nx.
        int Cell(int ix, int iy) => iy * nx + ix;

        // Start and end snap to the nearest node, so the returned path begins and ends on grid
        // nodes that may differ from the given points by up to half a step on each axis.
        var (sIx, sIy) = ToIdx(sx, sy);
        var (eIx, eIy) = ToIdx(ex, ey);
        if (!Inside(sIx, sIy) || !Inside(eIx, eIy))
            return new RouteResult("error", Array.Empty<double[]>( ), "Start/end out of grid.");
        if (Blocked(sIx, sIy) || Blocked(eIx, eIy))
            return new RouteResult("error", Array.Empty<double[]>( ), "Start or end is within clearance of an obstacle.");

        // Manhattan distance in cells matches the unit cost of the four axis moves, so it never
        // overestimates the remaining cost.
        int Heuristic(int cx, int cy) => Math.Abs(cx - eIx) + Math.Abs(cy - eIy);

        var parent = new Dictionary<int, int>( );
        var gScore = new Dictionary<int, double> { [Cell(sIx, sIy)] = 0 };
        var open = new PriorityQueue<(int Ix, int Iy), double>( );
        open.Enqueue((sIx, sIy), 0);

        int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
        bool found = false;
        while (open.Count > 0)
        {
            var (cx, cy) = open.Dequeue( );
            // The search stops the first time the end node is dequeued; queue entries superseded
            // by a better score are expanded again using the current gScore.
            if (cx == eIx && cy == eIy) { found = true; break; }
            double curG = gScore[Cell(cx, cy)];
            for (int i = 0; i < 4; i++)
            {
                int nxt = cx + dx[i], nyt = cy + dy[i];
                if (!Inside(nxt, nyt) || Blocked(nxt, nyt)) continue;
                double tentative = curG + 1.0;
                int key = Cell(nxt, nyt);
                // A neighbour is queued only on its first visit or when this route to it is
                // shorter, and its parent is replaced to match.
                if (!gScore.TryGetValue(key, out double existing) || tentative < existing)
                {
                    gScore[key] = tentative;
                    parent[key] = Cell(cx, cy);
                    open.Enqueue((nxt, nyt), tentative + Heuristic(nxt, nyt));
                }
            }
        }

        if (!found)
            return new RouteResult("error", Array.Empty<double[]>( ), "No clear route found.");

        // Reconstruct
        var path = new List<(int Ix, int Iy)>( );
        int at = Cell(eIx, eIy);
        while (true)
        {
            // The parent chain ends at the start, whose key has no parent entry, which is why the
            // loop breaks before the lookup.
            int ix = at % nx, iy = at / nx;
            path.Add((ix, iy));
            if (at == Cell(sIx, sIy)) break;
            at = parent[at];
        }
        path.Reverse( );

        // Simplify collinear cells
        var simplified = Simplify(path);
        var coords = simplified.Select(c => new double[] { Geo.Round(ToCoord(c.Ix, c.Iy).X), Geo.Round(ToCoord(c.Ix, c.Iy).Y) }).ToArray( );
        return new RouteResult("ok", coords);
    }

    /// <summary>
    /// Keeps the first and last cells and every interior cell where the step direction changes, so
    /// (0,0),(1,0),(2,0),(2,1) becomes (0,0),(2,0),(2,1). Paths of two or fewer cells are returned
    /// as given.
    /// </summary>
    static List<(int Ix, int Iy)> Simplify(List<(int Ix, int Iy)> cells)
    {
        if (cells.Count <= 2) return cells;
        var res = new List<(int, int)> { cells[0] };
        for (int i = 1; i < cells.Count - 1; i++)
        {
            var (x1, y1) = cells[i - 1]; var (x2, y2) = cells[i]; var (x3, y3) = cells[i + 1];
            int d1x = x2 - x1, d1y = y2 - y1, d2x = x3 - x2, d2y = y3 - y2;
            if (d1x != d2x || d1y != d2y) res.Add(cells[i]);
        }
        res.Add(cells[^1]);
        return res;
    }
}
