/*
 * Computes CAD object-snap points: Calculate lowercases the snap type and hands the entity, plus
 * the cursor target or a reference entity where needed, to one helper per snap kind. Each helper
 * returns an { x, y } array, or null when the entity's type does not support that snap or its data
 * is missing or too short. Line and polyline helpers treat consecutive points as segments, adding
 * the last-to-first segment when the entity is closed, and rely on SnapMath for feet, tangents,
 * intersections and the parallel test. Where several candidates exist, the one nearest the target
 * wins.
 */
using NetTopologySuite.Geometries;

namespace CadCore;

public static class SnapPointCalc
{
    // Snap point for a picked entity. snapType is case-insensitive. target is the
    // cursor location, used by perpendicular/tangent/nearest. reference is only
    // used by parallel and intersection.
    public static double[]? Calculate(CadEntity entity, string snapType, CadEntity? reference = null, double[]? target = null, bool extend = false)
    {
        // A null snapType becomes the empty string and, like any unknown name, yields null; snaps
        // that need a target or a reference also give null without one.
        return (snapType ?? "").ToLowerInvariant() switch
        {
            "endpoint" => Endpoint(entity, target),
            "midpoint" => Midpoint(entity),
            "center" => Center(entity),
            "node" => Node(entity),
            "insertion" => Insertion(entity),
            "nearest" => target is { Length: >= 2 } ? Nearest(entity, target[0], target[1]) : null,
            "perpendicular" => target is { Length: >= 2 } ? Perpendicular(entity, target[0], target[1]) : null,
            "tangent" => target is { Length: >= 2 } ? Tangent(entity, target[0], target[1]) : null,
            "parallel" => reference is { } r ? Parallel(entity, r) : null,
            "intersection" => reference is { } r ? Intersection(entity, r, target, extend) : null,
            _ => null,
        };
    }

    /// <summary>
    /// For lines and polylines, returns the perpendicular foot from the target on whichever segment
    /// gives the closest foot. Segments whose foot falls outside them are skipped, so the result
    /// can be null even for valid geometry.
    /// </summary>
    static double[]? Perpendicular(CadEntity e, double tx, double ty)
    {
        var target = new Coordinate(tx, ty);
        switch (e.Type)
        {
            case CadEntityType.Line:
            case CadEntityType.Polyline:
                {
                    var pts = e.Points;
                    if (pts == null || pts.Length < 2) return null;
                    int n = pts.Length;
                    // A closed shape with n points has n segments, the extra one running from the
                    // last point back to the first through the modulo index.
                    int segmentCount = e.Closed ? n : n - 1;
                    double best = double.PositiveInfinity;
                    double[]? bestPt = null;
                    for (int i = 0; i < segmentCount; i++)
                    {
                        var foot = SnapMath.PerpendicularFoot(pts[i], pts[(i + 1) % n], target);
                        if (foot == null) continue;
                        double ddx = foot.X - tx, ddy = foot.Y - ty;
                        double dist = ddx * ddx + ddy * ddy;
                        if (dist < best)
                        {
                            best = dist;
                            bestPt = new double[] { foot.X, foot.Y };
                        }
                    }
                    return bestPt;
                }
            case CadEntityType.Circle:
                {
                    if (e.Radius == null) return null;
                    double radius = e.Radius.Value;
                    var center = e.Center;
                    // For circles, the target is projected radially onto the circumference; a
                    // target at the center has no direction, so the result is null.
                    double vx = tx - center.X, vy = ty - center.Y;
                    double vlen = Math.Sqrt(vx * vx + vy * vy);
                    if (vlen < 1e-12) return null;
                    return new double[] { center.X + vx / vlen * radius, center.Y + vy / vlen * radius };
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Only lines and polylines qualify. Every segment of main is tested against every segment of
    /// reference; with extend, the infinite lines are intersected instead, which is allowed only
    /// when both entities are single two-point segments.
    /// </summary>
    static double[]? Intersection(CadEntity main, CadEntity reference, double[]? target, bool extend)
    {
        var mainPts = StraightPoints(main);
        var refPts = StraightPoints(reference);
        if (mainPts == null || refPts == null) return null;
        if (extend && (mainPts.Length > 2 || refPts.Length > 2)) return null;

        var hits = new List<Coordinate>( );
        int mn = mainPts.Length;
        int mainSegments = main.Closed ? mn : mn - 1;
        int rn = refPts.Length;
        int refSegments = reference.Closed ? rn : rn - 1;
        for (int i = 0; i < mainSegments; i++)
        {
            for (int k = 0; k < refSegments; k++)
            {
                var ip = SnapMath.SegmentIntersection(mainPts[i], mainPts[(i + 1) % mn], refPts[k], refPts[(k + 1) % rn], extend);
                if (ip != null) hits.Add(ip);
            }
        }
        if (hits.Count == 0) return null;

        // Without a usable target, the first hit in loop order is returned; with one, the hit
        // nearest to it is returned.
        Coordinate best = hits[0];
        if (target is { Length: >= 2 })
        {
            double bestD = double.PositiveInfinity;
            foreach (var h in hits)
            {
                double ex = h.X - target[0], ey = h.Y - target[1];
                double d = ex * ex + ey * ey;
                if (d < bestD) { bestD = d; best = h; }
            }
        }
        return new double[] { best.X, best.Y };
    }

    static Coordinate[]? StraightPoints(CadEntity e) => e.Type is CadEntityType.Line or CadEntityType.Polyline && e.Points is { Length: >= 2 } pts ? pts : null;

    /// <summary>
    /// Unlike Perpendicular, the nearest snap never misses on a line or polyline, because each
    /// projection is clamped onto its segment.
    /// </summary>
    static double[]? Nearest(CadEntity e, double tx, double ty)
    {
        switch (e.Type)
        {
            case CadEntityType.Line:
            case CadEntityType.Polyline:
                {
                    var pts = e.Points;
                    if (pts == null || pts.Length < 2) return null;
                    return NearestOnPolyline(pts, tx, ty, e.Closed);
                }
            case CadEntityType.Circle:
                {
                    if (e.Radius == null) return null;
                    double radius = e.Radius.Value;
                    var center = e.Center;
                    double vx = tx - center.X, vy = ty - center.Y;
                    double vlen = Math.Sqrt(vx * vx + vy * vy);
                    // A target exactly at the center picks the point at angle zero, center plus
                    // (radius, 0), instead of failing.
                    if (vlen < 1e-12) return new double[] { center.X + radius, center.Y };
                    return new double[] { center.X + vx / vlen * radius, center.Y + vy / vlen * radius };
                }
            case CadEntityType.DBPoint:
                {
                    var center = e.Center;
                    return new double[] { center.X, center.Y };
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Projects the target onto each segment as a parameter t, clamps t to [0, 1] and keeps the
    /// closest point. For example, segment (0,0)-(10,0) with target (15,3) gives t = 1.5, clamped
    /// to 1, so (10,0). A zero-length segment uses its first point.
    /// </summary>
    static double[] NearestOnPolyline(Coordinate[] pts, double tx, double ty, bool closed)
    {
        double bestX = pts[0].X, bestY = pts[0].Y;
        double bestD = double.PositiveInfinity;
        int n = pts.Length;
        int segmentCount = closed ? n : n - 1;
        for (int i = 0; i < segmentCount; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % n];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            double t = lenSq < 1e-12 ? 0 : ((tx - a.X) * dx + (ty - a.Y) * dy) / lenSq;
            t = Math.Clamp(t, 0, 1);
            double px = a.X + t * dx, py = a.Y + t * dy;
            double dist = (px - tx) * (px - tx) + (py - ty) * (py - ty);
            if (dist < bestD) { bestD = dist; bestX = px; bestY = py; }
        }
        return new double[] { bestX, bestY };
    }

    static double[]? Tangent(CadEntity e, double tx, double ty)
    {
        // Only circles have a tangent snap; SnapMath.CircleTangent returns null when the target
        // lies on or inside the circle, and otherwise the tangent point nearer the target.
        if (e.Type != CadEntityType.Circle || e.Radius == null) return null;
        double r = e.Radius.Value;
        var center = e.Center;
        var t = SnapMath.CircleTangent(new Coordinate(center.X, center.Y), r, new Coordinate(tx, ty));
        return t == null ? null : new double[] { t.X, t.Y };
    }

    /// <summary>
    /// Chooses between the first and last points. Without a target the last point is returned, and
    /// on a tie the last point wins; a one-point entity returns that point either way.
    /// </summary>
    static double[]? Endpoint(CadEntity e, double[]? target)
    {
        if (e.Type is CadEntityType.Line or CadEntityType.Polyline)
        {
            var pts = e.Points;
            if (pts == null || pts.Length < 1) return null;
            var start = new double[] { pts[0].X, pts[0].Y };
            var end = new double[] { pts[^1].X, pts[^1].Y };
            if (target == null || target.Length < 2) return end;
            // closest endpoint to the target
            double dStart = Dist2(start, target), dEnd = Dist2(end, target);
            return dStart < dEnd ? start : end;
        }
        return null;
    }

    /// <summary>
    /// Squared distance is enough for deciding which point is closer.
    /// </summary>
    static double Dist2(double[] a, double[] b)
    {
        double ddx = a[0] - b[0], ddy = a[1] - b[1];
        return ddx * ddx + ddy * ddy;
    }

    static double[]? Midpoint(CadEntity e)
    {
        // Only Line entities have a midpoint here, taken between the first and last points
        // regardless of any points between them.
        if (e.Type == CadEntityType.Line)
        {
            var pts = e.Points;
            if (pts == null || pts.Length < 2) return null;
            return new double[] { (pts[0].X + pts[^1].X) / 2.0, (pts[0].Y + pts[^1].Y) / 2.0 };
        }
        return null;
    }

    static double[]? Center(CadEntity e)
    {
        // Circles and arcs both report their Center as the snap point.
        if (e.Type is CadEntityType.Circle or CadEntityType.Arc)
        {
            var p = e.Center;
            return new double[] { p.X, p.Y };
        }
        return null;
    }

    static double[]? Node(CadEntity e)
    {
        // Only DBPoint entities have a node snap, located at their Center.
        if (e.Type == CadEntityType.DBPoint)
        {
            var p = e.Center;
            return new double[] { p.X, p.Y };
        }
        return null;
    }

    // Insertion point of a block or text, stored as the entity's insert point.
    static double[]? Insertion(CadEntity e)
    {
        // Requires an InsertPoint of at least two values; only the first two are returned.
        if ((e.Type is CadEntityType.DBText or CadEntityType.MText or CadEntityType.BlockReference) && e.InsertPoint is { Length: >= 2 } ip)
            return new double[] { ip[0], ip[1] };
        return null;
    }

    /// <summary>
    /// Both entities must be lines with distinct endpoints; only their first and last points define
    /// the directions, which are normalised to unit vectors.
    /// </summary>
    static double[]? Parallel(CadEntity main, CadEntity reference)
    {
        if (main.Type != CadEntityType.Line || reference.Type != CadEntityType.Line) return null;
        var a = main.Points;
        var b = reference.Points;
        if (a == null || a.Length < 2 || b == null || b.Length < 2) return null;
        var (mainStart, mainEnd) = (a[0], a[^1]);
        var (refStart, refEnd) = (b[0], b[^1]);
        double vx1 = mainEnd.X - mainStart.X, vy1 = mainEnd.Y - mainStart.Y;
        double vx2 = refEnd.X - refStart.X, vy2 = refEnd.Y - refStart.Y;
        double len1 = Math.Sqrt(vx1 * vx1 + vy1 * vy1);
        double len2 = Math.Sqrt(vx2 * vx2 + vy2 * vy2);
        if (len1 < 1e-12 || len2 < 1e-12) return null;
        double ux1 = vx1 / len1, uy1 = vy1 / len1;
        double ux2 = vx2 / len2, uy2 = vy2 / len2;
        // With unit vectors the cross product is the sine of the angle between them, so lines
        // within about 1e-6 radians of parallel, in either direction, return the main line's end
        // unchanged.
        if (SnapMath.AreVectorsParallel(ux1, uy1, ux2, uy2))
            return new double[] { mainEnd.X, mainEnd.Y };
        // The result is the main line's start moved by the main line's length along the reference
        // direction: a main line of length 10 and a reference along +X give the start plus (10, 0).
        return new double[] { mainStart.X + ux2 * len1, mainStart.Y + uy2 * len1 };
    }
}
