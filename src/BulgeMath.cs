/*
 * Computes the bounding box of a polyline whose segments may be bulge arcs. PolylineEnvelope walks
 * the segments, and ExpandWithSegment adds each segment's endpoints plus any axis-extreme points
 * on its arc.
 */
using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// LWPolyline bulge yaylarının sınır kutusu: uç noktalara ek olarak yayın üzerinde kalan
/// eksen uçları (0/90/180/270°) da kutuya katılır.
/// </summary>
public static class BulgeMath
{
    private const double Eps = 1e-9;

    public static void ExpandWithSegment(Envelope env, Coordinate a, Coordinate b, double bulge)
    {
        env.ExpandToInclude(a);
        env.ExpandToInclude(b);
        if (Math.Abs(bulge) < Eps) return;

        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var d = Math.Sqrt(dx * dx + dy * dy);
        if (d < Eps) return;

        var absb = Math.Abs(bulge);
        // The bulge is the tangent of a quarter of the included angle. For a=(0,0), b=(2,0) and
        // bulge 1, this gives d=2, R=1 and L=1, with the normal (0,-1) and the centre (1,0).
        var R = d * (1 + bulge * bulge) / (4 * absb);
        var L = d * absb / 2;

        // sagitta yönündeki birim normal
        var nx = dy / d * Math.Sign(bulge);
        var ny = -dx / d * Math.Sign(bulge);

        var mx = (a.X + b.X) / 2;
        var my = (a.Y + b.Y) / 2;
        var cx = mx + nx * (L - R);
        var cy = my + ny * (L - R);

        // Yay ortasının (sagitta tepesinin) merkezden açısı; arc yarım yay açısıdır
        var theta1 = Math.Atan2(my + ny * L - cy, mx + nx * L - cx);
        var arc = 2 * Math.Atan(absb);
        for (var k = 0; k < 4; k++)
        {
            var theta = k * Math.PI / 2;
            // In that example theta1 is -π/2 and arc is π/2, so the angles 0, π and 3π/2 qualify,
            // and (1,-1) sets the lower edge.
            if (AngularDistance(theta, theta1) <= arc + Eps)
                env.ExpandToInclude(new Coordinate(cx + R * Math.Cos(theta), cy + R * Math.Sin(theta)));
        }
    }

    public static Envelope PolylineEnvelope(IReadOnlyList<Coordinate> pts, IReadOnlyList<double>? bulges, bool closed)
    {
        // An empty list yields a zero box at the origin, not a null envelope.
        if (pts.Count == 0) return new Envelope(0, 0, 0, 0);
        var env = new Envelope(pts[0]);
        // A closed polyline gets one extra segment whose end index wraps to 0. Missing bulges
        // count as straight segments.
        var segCount = closed ? pts.Count : pts.Count - 1;
        for (var i = 0; i < segCount; i++)
        {
            var j = (i + 1) % pts.Count;
            var bulge = bulges != null && i < bulges.Count ? bulges[i] : 0;
            ExpandWithSegment(env, pts[i], pts[j], bulge);
        }
        return env;
    }

    private static double AngularDistance(double a, double b)
    {
        var d = Math.Abs(a - b) % (2 * Math.PI);
        return d > Math.PI ? 2 * Math.PI - d : d;
    }
}
