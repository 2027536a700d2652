namespace CadCore;

/// <summary>
/// One find_nearest hit. Handle is the entity's handle; Type is the
/// CadEntityType name; Layer is the entity's layer name. Distance is the
/// bbox distance (0 when the point lies inside a box). Pos is the entity
/// centre.
/// </summary>
public sealed record NearestHit(
    string Handle, string Type, string? Layer, double Distance, double[] Pos);

/// <summary>
/// Status is always "ok" from Nearest, including when Hits is empty.
/// </summary>
public sealed record FindNearestResult(string Status, NearestHit[] Hits);

/// <summary>
/// The nearest-k query behind agent find_nearest, extracted from
/// AutocadMcp.Handlers.SelectionHandlers.CadDrawingCache.FindNearest so the
/// ordering, the k clamp (floor 1), and the filter predicate are a pure,
/// unit-testable function over a CadIndex.
/// </summary>
public static class NearestFinder
{
    /// <summary>
    /// Nearest-k entities to (px, py) by bbox distance, ascending (ties keep
    /// index order, as OrderBy is stable). <paramref name="predicate"/>
    /// pre-filters the candidate set — Where BEFORE Take.
    /// </summary>
    public static FindNearestResult Nearest(
        CadIndex index, double px, double py, Func<CadEntity, bool> predicate, int k = 3)
    {
        var p = new NetTopologySuite.Geometries.Coordinate(px, py);
        // Distances are rounded before sorting, so values equal after rounding keep index order.
        // Pos is the entity Center, not the bbox centre.
        var hits = index.Entities.Where(predicate)
            .Select(e => new NearestHit(
                e.Handle,
                e.Type.ToString(),
                e.Layer,
                Geo.Round(DistanceToBbox(e.Bbox, p)),
                new[] { Geo.Round(e.Center.X), Geo.Round(e.Center.Y) }))
            .OrderBy(h => h.Distance)
            .Take(Math.Max(1, k))
            .ToArray();
        return new FindNearestResult("ok", hits);
    }

    /// <summary>
    /// The filter overload's predicate: a case-insensitive exact match on the
    /// type name ("LINE" matches CadEntityType.Line). Unknown names match
    /// nothing — no validation step.
    /// </summary>
    public static Func<CadEntity, bool> ByType(string typeName) =>
        e => string.Equals(e.Type.ToString(), typeName, StringComparison.OrdinalIgnoreCase);

    private static double DistanceToBbox(
        NetTopologySuite.Geometries.Envelope box, NetTopologySuite.Geometries.Coordinate p)
    {
        // Example: box (0,0)-(10,10) and point (13,14) give dx=3, dy=4, distance 5. A point on or
        // inside the box gives 0.
        double dx = Math.Max(Math.Max(box.MinX - p.X, p.X - box.MaxX), 0);
        double dy = Math.Max(Math.Max(box.MinY - p.Y, p.Y - box.MaxY), 0);
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
