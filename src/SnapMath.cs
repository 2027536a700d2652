using NetTopologySuite.Geometries;

namespace CadCore;

public static class SnapMath
{
    // Check if an angle lies within an arc's angular range, handling crossing of 0 degrees
    public static bool IsAngleInArcRange(double angle, double startAngle, double endAngle)
    {
        // A start angle above the end angle marks a range that wraps past zero, e.g. 5.5 to 0.5
        // radians; the angles must share one normalised range for this test to hold.
        if (startAngle > endAngle)
        {
            // Range crosses 0 degrees / 2PI
            return angle >= startAngle || angle <= endAngle;
        }
        return angle >= startAngle && angle <= endAngle;
    }

    // Check if two vectors are parallel using cross product
    public static bool AreVectorsParallel(double v1x, double v1y, double v2x, double v2y, double tolerance = 1e-6)
    {
        // The tolerance is on the raw cross product, which grows with vector length, so unit
        // vectors are needed for it to mean an angle.
        double crossProduct = v1x * v2y - v1y * v2x;
        return Math.Abs(crossProduct) < tolerance;
    }

    // Check if a point lies exactly on a straight line segment (collinear and within range)
    public static bool IsPointOnLineSegment(Coordinate a, Coordinate b, Coordinate point, double tolerance = 1e-6)
    {
        double dist1 = a.Distance(b);
        double dist2 = a.Distance(point);
        double dist3 = b.Distance(point);
        // A point on the segment makes the two partial distances add up to the whole; off the
        // segment, the triangle inequality makes the sum larger.
        return Math.Abs((dist2 + dist3) - dist1) < tolerance;
    }

    // Tangent point from external point to circle
    public static Coordinate? CircleTangent(Coordinate center, double radius, Coordinate target)
    {
        double dx = target.X - center.X;
        double dy = target.Y - center.Y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        // A target on or inside the circle has no tangent line through it.
        if (d <= radius) return null;
        double nx = dx / d, ny = dy / d;
        // The tangent point, centre and target form a right angle at the tangent point, so the
        // angle at the centre is acos(r/d); with r = 1 and d = 2 it is 60 degrees either side of
        // the line to the target.
        double a = Math.Acos(radius / d);
        // the tangent point nearest to target 
        Coordinate c1 = Rotate(center, nx, ny, +a, radius);
        Coordinate c2 = Rotate(center, nx, ny, -a, radius);
        // Of the two tangent points, the one nearer the target is returned; on a tie it is the +a
        // one.
        return Dist2(c1, target) <= Dist2(c2, target) ? c1 : c2;
    }

    private static Coordinate Rotate(Coordinate center, double nx, double ny, double angle, double radius)
    {
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double rx = nx * cos - ny * sin;
        double ry = nx * sin + ny * cos;
        return new Coordinate(center.X + rx * radius, center.Y + ry * radius);
    }

    private static double Dist2(Coordinate a, Coordinate b)
    {
        double ddx = a.X - b.X, ddy = a.Y - b.Y;
        return ddx * ddx + ddy * ddy;
    }

    // Perpendicular foot from a point on a segment. Null when no perpendicular
    // falls within the segment (i.e. the foot lies outside it).
    public static Coordinate? PerpendicularFoot(Coordinate a, Coordinate b, Coordinate target)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double lenSq = dx * dx + dy * dy;
        if (lenSq < 1e-12) return null;
        // t is the projection along a to b, where 0 is at a and 1 is at b.
        double t = ((target.X - a.X) * dx + (target.Y - a.Y) * dy) / lenSq;
        if (t < 0.0 || t > 1.0) return null;
        return new Coordinate(a.X + t * dx, a.Y + t * dy);
    }

    // Intersection of two segments/infinite lines.
    public static Coordinate? SegmentIntersection(Coordinate p1, Coordinate p2, Coordinate q1, Coordinate q2, bool extend = false)
    {
        double dx1 = p2.X - p1.X, dy1 = p2.Y - p1.Y;
        double dx2 = q2.X - q1.X, dy2 = q2.Y - q1.Y;
        // The denominator is the cross product of the two directions; near zero the lines are
        // parallel or collinear, so no single crossing exists.
        double denom = dx1 * dy2 - dy1 * dx2;
        if (Math.Abs(denom) < 1e-12) return null; // parallel

        double ddx = q1.X - p1.X, ddy = q1.Y - p1.Y;
        double t = (ddx * dy2 - ddy * dx2) / denom;
        double u = (ddx * dy1 - ddy * dx1) / denom;
        if (!extend)
        {
            // The small margin keeps crossings that fall exactly on an endpoint from being lost to
            // rounding.
            if (t < -1e-9 || t > 1.0 + 1e-9 || u < -1e-9 || u > 1.0 + 1e-9) return null;
        }
        return new Coordinate(p1.X + t * dx1, p1.Y + t * dy1);
    }
}
