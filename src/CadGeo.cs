/*
 * Turns entities into NetTopologySuite geometries that share one factory. Circles and arcs with a
 * radius become buffered discs. Point lists become polygons or line strings. Anything left over
 * yields null, and ToObstacle then falls back to the entity's bounding-box rectangle.
 */
using NetTopologySuite.Geometries;

namespace CadCore;

public static class CadGeo
{
    private static readonly GeometryFactory Gf = new();

    public static Geometry? ToGeometry(CadEntity e)
    {
        if (e.Type == CadEntityType.Dimension) return null;

        // Both circles and arcs become a full disc of radius r around the bounding-box centre.
        // Entities of other types that carry a radius fall through to the point handling below.
        if (e.Radius is double r && (e.Type == CadEntityType.Circle || e.Type == CadEntityType.Arc))
            return Gf.CreatePoint(e.Center).Buffer(r);

        var pts = e.Points;
        if (pts is { Length: >= 2 })
        {
            // Only X and Y are copied, so any Z values are dropped.
            var cs = pts.Select(p => new Coordinate(p.X, p.Y)).ToArray();
            if (e.Closed && cs.Length >= 3)
            {
                // The first coordinate is appended to close the ring. Three points A, B, C become
                // the ring A, B, C, A. A closed entity with only two points stays a line string.
                var ring = cs.Append(cs[0]).ToArray();
                return Gf.CreatePolygon(ring);
            }
            return Gf.CreateLineString(cs);
        }
        return null;
    }

    /// <summary>
    /// Dimensions and entities without usable points still become obstacles here, as their bounding
    /// rectangle.
    /// </summary>
    public static Geometry? ToObstacle(CadEntity e)
        => ToGeometry(e) ?? BboxPolygon(e.Bbox);

    public static Polygon BboxPolygon(Envelope env) => Gf.CreatePolygon(new[]
    {
        new Coordinate(env.MinX, env.MinY), new Coordinate(env.MaxX, env.MinY),
        new Coordinate(env.MaxX, env.MaxY), new Coordinate(env.MinX, env.MaxY),
        new Coordinate(env.MinX, env.MinY),
    });

    public static Point Point(double x, double y) => Gf.CreatePoint(new Coordinate(x, y));
}
