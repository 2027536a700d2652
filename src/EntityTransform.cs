namespace CadCore;

/// <summary>
/// Applies a 4x4 affine matrix (row-major) to a cached entity descriptor,
/// producing a NEW descriptor — the source is never mutated, so the cache and
/// every concurrent reader keep the original.
///
/// The result carries the moved geometry and a PROVISIONAL bounding box.
///
/// Bounding box handling:
/// - a Circle with a radius: center transformed, radius scaled;
/// - entities with points: the box of the transformed points;
/// - anything else with a box: the box of the transformed old box corners.
/// </summary>
public static class EntityTransform
{
    /// <summary>
    /// Build a transformed descriptor. `m` is row-major 4x4 (16 doubles);
    /// only the 2D affine part is used.
    /// </summary>
    public static CadEntity Apply(CadEntity e, double[] m)
    {
        // Anything other than exactly 16 values is rejected before any copy is made.
        if (m == null || m.Length != 16)
            throw new ArgumentException("Transform matrix must be a row-major 4x4 (16 values).", nameof(m));
        // Only rows 0 and 1, columns 0, 1 and 3 are read, so Z terms and the bottom row have no
        // effect.
        double m00 = m[0], m01 = m[1], tx = m[3];
        double m10 = m[4], m11 = m[5], ty = m[7];

        // Uniform-scale factor = sqrt(|det|); 1 for any rigid transform.
        double det = m00 * m11 - m01 * m10;
        // For scale (2, 8), det = 16 and k = 4, the geometric mean. So radius, height and scale
        // are only exact under uniform scaling.
        double k = Math.Sqrt(Math.Abs(det));
        // A negative determinant is a reflection: bulge signs flip.
        bool mirror = det < 0;

        NetTopologySuite.Geometries.Coordinate Aff(NetTopologySuite.Geometries.Coordinate c) =>
            new(m00 * c.X + m01 * c.Y + tx, m10 * c.X + m11 * c.Y + ty);

        var points = e.Points?.Select(Aff).ToArray();

        // The bbox is built from the already-transformed points. The with-copy replaces arrays
        // rather than editing them, leaving the source intact.
        var t = e with { Bbox = TransformedBbox(e, points, k, Aff), Points = points };
        t = t with { Radius = e.Radius is { } r ? r * k : null };
        t = t with { InsertPoint = e.InsertPoint is { Length: >= 2 } ip
            ? new[] { m00 * ip[0] + m01 * ip[1] + tx, m10 * ip[0] + m11 * ip[1] + ty }
            : e.InsertPoint };
        // Example: rot = 0 under a 90° rotation (m00=0, m01=-1, m10=1, m11=0) gives atan2(1, 0) =
        // π/2.
        t = t with { Rotation = e.Rotation is { } rot ? RotatedDirection(rot, m00, m01, m10, m11) : null };
        // Block scale vector: multiplicative like radius.
        t = t with { Scale = e.Scale is { } s ? s.Select(v => v * k).ToArray() : null };
        t = t with { TextHeight = e.TextHeight is { } h ? h * k : null };
        // Without a mirror, the result shares the source's bulge array reference.
        t = t with { Bulges = mirror && e.Bulges is { } b ? b.Select(v => -v).ToArray() : e.Bulges };
        return t;
    }

    private static NetTopologySuite.Geometries.Envelope TransformedBbox(
        CadEntity e, NetTopologySuite.Geometries.Coordinate[]? points, double scale,
        Func<NetTopologySuite.Geometries.Coordinate, NetTopologySuite.Geometries.Coordinate> t)
    {
        // Exact circle extent under center+scale: center transformed, radius scaled.
        if (e.Type == CadEntityType.Circle && e.Radius is { } r)
        {
            // Uses the old bbox centre, not the entity's Center, as the circle centre.
            var c = t(e.Bbox.Centre);
            double rr = r * scale;
            return new NetTopologySuite.Geometries.Envelope(c.X - rr, c.X + rr, c.Y - rr, c.Y + rr);
        }

        var env = new NetTopologySuite.Geometries.Envelope();
        // Transformed points take precedence over the old box whenever any exist.
        if (points != null && points.Length > 0)
        {
            foreach (var p in points) env.ExpandToInclude(p);
            return env;
        }
        // An empty old box stays empty rather than being transformed.
        if (e.Bbox.IsNull) return env;

        // Transform the four corners of the old box.
        var corners = new[]
        {
            new NetTopologySuite.Geometries.Coordinate(e.Bbox.MinX, e.Bbox.MinY),
            new NetTopologySuite.Geometries.Coordinate(e.Bbox.MaxX, e.Bbox.MinY),
            new NetTopologySuite.Geometries.Coordinate(e.Bbox.MaxX, e.Bbox.MaxY),
            new NetTopologySuite.Geometries.Coordinate(e.Bbox.MinX, e.Bbox.MaxY)
        };
        // Under rotation, the box of the rotated corners can be larger than the true extent.
        foreach (var p in corners) env.ExpandToInclude(t(p));
        return env;
    }

    /// <summary>Uniform-scale+rotation effect on a direction angle, as the
    /// atan2 of the (same) direction in the transformed frame.</summary>
    private static double RotatedDirection(double rot, double m00, double m01, double m10, double m11)
    {
        double dx = Math.Cos(rot), dy = Math.Sin(rot);
        return Math.Atan2(m10 * dx + m11 * dy, m00 * dx + m01 * dy);
    }
}
