/*
 * Checks the geometry helpers against values worked out by hand: block placement, bulge envelopes,
 * matrix transforms, gap bridging, grid routing, snaps, transform planning, collision checks, the
 * spatial index and nearest search. Matrices are row-major 4×4 arrays with the x and y
 * translations at indexes 3 and 7, so a point is applied as m[0]·x + m[1]·y + m[3] and m[4]·x +
 * m[5]·y + m[7].
 */
using NetTopologySuite.Geometries;

namespace CadCore.Tests;

/// <summary>Placement, transforms, snaps, routes and spatial queries.</summary>
public class GeometryTests
{
    /// <summary>
    /// Compares after rounding both values to 9 decimal places, which absorbs floating error from
    /// sine and cosine of π/2.
    /// </summary>
    private static void Near(double expected, double actual) => Assert.Equal(expected, actual, 9);

    private static void Box(Envelope e, double minX, double maxX, double minY, double maxY)
    { Near(minX, e.MinX); Near(maxX, e.MaxX); Near(minY, e.MinY); Near(maxY, e.MaxY); }

    [Fact]
    public void BlockTransform_PlacesTheBaseAtTheInsertPoint()
    {
        // Applying the matrix to (1, 0) lands on (10, 10) even with scale 2 and a 90° turn, so (1,
        // 0) acts as the base point that moves onto the insert point.
        var m = BlockTransform.Matrix(1, 0, 10, 10, 2, 2, Math.PI / 2);
        Near(10, m[0] * 1 + m[1] * 0 + m[3]);
        Near(10, m[4] * 1 + m[5] * 0 + m[7]);
        // Trace: (1, 0) times the x scale 2 gives (2, 0), turned 90° it becomes (0, 2), and moved
        // by (10, 10) it becomes (10, 12). The y scale of 3 has no effect because y is 0.
        var p = BlockTransform.PlacePoint(1, 0, 10, 10, 2, 3, Math.PI / 2);
        Near(10, p[0]); Near(12, p[1]);
        // The 2 by 1 box turned 90° covers x from -1 to 0 and y from 0 to 2, and moving it by (10,
        // 0) gives x from 9 to 10.
        var box = BlockTransform.Place(new Envelope(0, 2, 0, 1), 0, 0, 10, 0, 1, 1, Math.PI / 2);
        Box(box, 9, 10, 0, 2);
        // An empty box collapses to the insert point itself rather than staying empty.
        Assert.Equal(new Envelope(5, 5, 6, 6), BlockTransform.Place(new Envelope(), 0, 0, 5, 6, 1, 1, 0));
        // Scale 2 makes the box 4 by 2. Turned 90° it covers x from -2 to 0 and y from 0 to 4, and
        // after the shift x runs from 8 to 10.
        var w = BlockInsertGeometry.WorldBbox(new Envelope(0, 2, 0, 1), 0, 0, 10, 0, Math.PI / 2, 2);
        Box(w, 8, 10, 0, 4);
    }

    [Fact]
    public void BulgeMath_ArcsWidenThePolylineBox()
    {
        var chord = K.Pts(0, 0, 2, 0);
        // A bulge of 1 is a half circle on the chord with radius 1. Sweeping counterclockwise from
        // (0, 0) to (2, 0) passes below the chord to y = -1. A bulge of -1 goes above, and with no
        // bulges the box stays flat.
        Box(BulgeMath.PolylineEnvelope(chord, new[] { 1.0 }, false), 0, 2, -1, 0);
        Box(BulgeMath.PolylineEnvelope(chord, new[] { -1.0 }, false), 0, 2, 0, 1);
        Box(BulgeMath.PolylineEnvelope(chord, null, false), 0, 2, 0, 0);
        // Closed: the segment from (0,2) back to (0,0) bulges out to x = -1.
        var sq = K.Pts(0, 0, 2, 0, 2, 2, 0, 2);
        // Bulge i belongs to the segment that starts at vertex i, so index 3 is the closing
        // segment.
        var env = BulgeMath.PolylineEnvelope(sq, new[] { 0, 0, 0, 1.0 }, true);
        Near(-1, env.MinX);
        Near(2, env.MaxY);
    }

    [Fact]
    public void EntityTransform_MovesGeometryAndScalesSizes()
    {
        // Rotate 90° about the origin, scale 2, then move by (10, 0).
        double[] m = { 0, -2, 0, 10, 2, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        var circle = K.Circle("C", 1, 0, 1);
        // The circle centre (1, 0) maps to (-2·0 + 10, 2·1) = (10, 2), and the radius doubles to
        // 2, giving the box from 8 to 12 and from 0 to 4.
        var c = EntityTransform.Apply(circle, m);
        Assert.Equal(2, c.Radius);
        Assert.Equal(new Envelope(8, 12, 0, 4), c.Bbox);
        var block = K.Block("B", "KAPI", 1, 0, scale: [1, 1]) with { TextHeight = 2.5 };
        // For a block, the insert point is mapped like any point, while rotation, scale and
        // TextHeight take on the matrix's 90° turn and factor 2.
        var b = EntityTransform.Apply(block, m);
        Assert.Equal(new[] { 10.0, 2.0 }, b.InsertPoint);
        Near(Math.PI / 2, b.Rotation!.Value);
        Assert.Equal(new[] { 2.0, 2.0 }, b.Scale);
        Assert.Equal(5, b.TextHeight);
        Assert.Equal(new[] { 1.0, 0.0 }, block.InsertPoint); // source untouched

        var arcPoly = K.Poly("P", false, "0", 0, 0, 2, 0) with { Bulges = new[] { 0.5 } };
        double[] mirrorX = { -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        // Mirroring reverses the direction in which the arc turns, so the bulge changes sign from
        // 0.5 to -0.5.
        var p = EntityTransform.Apply(arcPoly, mirrorX);
        Assert.Equal(new[] { -0.5 }, p.Bulges);
        Assert.Equal(new Envelope(-2, 0, 0, 0), p.Bbox);
        // A 12-element array is not a 4×4 matrix and is refused.
        Assert.Throws<ArgumentException>(() => EntityTransform.Apply(circle, new double[12]));
    }

    [Fact]
    public void GapBridger_BridgesOnlyOpenAlignedEnds()
    {
        var gf = new GeometryFactory();
        Geometry Seg(double x1, double y1, double x2, double y2) => gf.CreateLineString(K.Pts(x1, y1, x2, y2));
        // The two walls leave a 0.8 gap along y = 0 between x = 5 and x = 5.8.
        var walls = new[] { Seg(0, 0, 5, 0), Seg(5.8, 0, 10, 0) };
        // With a maximum gap of 1.0, exactly one bridge is made, and it joins the two facing ends.
        var b = Assert.Single(GapBridger.Bridge(walls, 1.0, gf));
        Assert.Equal(K.Pts(5, 0, 5.8, 0), b.Coordinates);
        // A limit of 0.5 is below the 0.8 gap, and 0 turns bridging off.
        Assert.Empty(GapBridger.Bridge(walls, 0.5, gf));
        Assert.Empty(GapBridger.Bridge(walls, 0, gf));
        // A wire crossing the gap blocks the bridge.
        Assert.Empty(GapBridger.Bridge(walls.Append(Seg(5.4, -1, 5.4, 1)).ToArray(), 1.0, gf));
        // An end that already continues towards the other one is not open.
        Assert.Empty(GapBridger.Bridge(new[] { Seg(0, 0, 5, 0), Seg(5, 0, 7, 1), Seg(6, 0, 10, 0) }, 1.5, gf));
        // The same 1-unit gap bridges once the segment branching from (5, 0) is removed.
        Assert.Single(GapBridger.Bridge(new[] { Seg(0, 0, 5, 0), Seg(6, 0, 10, 0) }, 1.5, gf));
    }

    [Fact]
    public void Router_GoesAroundObstaclesAndRefusesABlockedStart()
    {
        // The wall runs along x = 50 from y = -100 to 100 and lies straight across the direct
        // path. The ! asserts that a line yields an obstacle.
        var wall = CadGeo.ToObstacle(K.Line("W", 50, -100, 50, 100))!;
        // The route must leave the straight line, so it has more than the two end points, and it
        // must start and end exactly at the requested points.
        var r = Router.FindRoute(0, 0, 100, 0, new[] { wall }, clearance: 10, gridStep: 10);
        Assert.Equal("ok", r.Status);
        Assert.Equal(new[] { 0.0, 0.0 }, r.Points[0]);
        Assert.Equal(new[] { 100.0, 0.0 }, r.Points[^1]);
        Assert.True(r.Points.Length > 2);
        var gf = new GeometryFactory();
        // Each leg keeps at least the 10-unit clearance from the wall, with a 1e-9 tolerance for
        // floating error.
        for (int i = 0; i + 1 < r.Points.Length; i++)
        {
            var seg = gf.CreateLineString(K.Pts(r.Points[i][0], r.Points[i][1], r.Points[i + 1][0], r.Points[i + 1][1]));
            Assert.True(seg.Distance(wall) >= 10 - 1e-9);
        }

        // A start at x = 45 is 5 units from the wall, inside the 10 clearance, so the router
        // refuses it instead of moving the start.
        var blocked = Router.FindRoute(45, 0, 100, 0, new[] { wall }, clearance: 10, gridStep: 10);
        Assert.Equal(("error", "Start or end is within clearance of an obstacle."), (blocked.Status, blocked.Reason));
        var free = Router.FindRoute(0, 0, 30, 40, Array.Empty<Geometry>(), clearance: 10, gridStep: 10);
        Assert.Equal(new[] { 30.0, 40.0 }, free.Points[^1]);
        // The legs' summed |dx| + |dy| equals 30 + 40 = 70, so with no obstacles the path never
        // backtracks in x or y.
        Assert.Equal(70, free.Points.Zip(free.Points.Skip(1), (a, b) => Math.Abs(b[0] - a[0]) + Math.Abs(b[1] - a[1])).Sum());
    }

    [Fact]
    public void SnapPointCalc_EachSnapType()
    {
        var line = K.Line("L", 0, 0, 10, 0);
        var diag = K.Line("D", 5, -5, 5, 5);
        var circle = K.Circle("C", 0, 0, 1);
        var text = K.Text("T", "A", 3, 4);
        // Snap names are matched without regard to case. With the target (1, 1), the nearer end
        // (0, 0) is chosen, and without a target the asserted result is the other end (10, 0).
        Assert.Equal(new[] { 0.0, 0.0 }, SnapPointCalc.Calculate(line, "ENDPOINT", target: [1, 1]));
        Assert.Equal(new[] { 10.0, 0.0 }, SnapPointCalc.Calculate(line, "endpoint"));
        Assert.Equal(new[] { 5.0, 0.0 }, SnapPointCalc.Calculate(line, "midpoint"));
        Assert.Equal(new[] { 0.0, 0.0 }, SnapPointCalc.Calculate(circle, "center"));
        Assert.Equal(new[] { 3.0, 4.0 }, SnapPointCalc.Calculate(text, "insertion"));
        // The foot of (4, 7) on the segment is (4, 0). For (14, 7) the foot would fall past the
        // end at x = 10, so perpendicular gives null while nearest clamps to (10, 0).
        Assert.Equal(new[] { 4.0, 0.0 }, SnapPointCalc.Calculate(line, "perpendicular", target: [4, 7]));
        Assert.Null(SnapPointCalc.Calculate(line, "perpendicular", target: [14, 7]));
        Assert.Equal(new[] { 10.0, 0.0 }, SnapPointCalc.Calculate(line, "nearest", target: [14, 7]));
        Assert.Equal(new[] { 0.0, 1.0 }, SnapPointCalc.Calculate(circle, "nearest", target: [0, 5]));
        // From (2, 0), the tangent points on the unit circle have x = 1/2 and y = ±√3/2. The sign
        // is not fixed, hence the Abs.
        var tan = SnapPointCalc.Calculate(circle, "tangent", target: [2, 0])!;
        Near(0.5, tan[0]); Near(Math.Sqrt(3) / 2, Math.Abs(tan[1]));
        // (0.5, 0) lies inside the circle, where no tangent exists.
        Assert.Null(SnapPointCalc.Calculate(circle, "tangent", target: [0.5, 0]));
        Assert.Equal(new[] { 5.0, 0.0 }, SnapPointCalc.Calculate(line, "intersection", diag));
        // S stops at x = 4, short of the diagonal at x = 5, so it meets the diagonal only when
        // extended.
        Assert.Null(SnapPointCalc.Calculate(K.Line("S", 0, 0, 4, 0), "intersection", diag));
        Assert.Equal(new[] { 5.0, 0.0 }, SnapPointCalc.Calculate(K.Line("S", 0, 0, 4, 0), "intersection", diag, extend: true));
        Assert.Equal(new[] { 0.0, 10.0 }, SnapPointCalc.Calculate(line, "parallel", K.Line("R", 0, 0, 0, 3)));
        Assert.Null(SnapPointCalc.Calculate(line, "bogus"));

        // The range from 5.5 to 0.5 wraps past 2π, so 0.2 falls inside and 3.0 does not.
        Assert.True(SnapMath.IsAngleInArcRange(0.2, 5.5, 0.5));
        Assert.False(SnapMath.IsAngleInArcRange(3.0, 5.5, 0.5));
        Assert.True(SnapMath.IsPointOnLineSegment(new Coordinate(0, 0), new Coordinate(4, 0), new Coordinate(1, 0)));
        // (5, 0) is on the line through the ends but past (4, 0), so it is not on the segment.
        Assert.False(SnapMath.IsPointOnLineSegment(new Coordinate(0, 0), new Coordinate(4, 0), new Coordinate(5, 0)));
    }

    [Fact]
    public void TransformPlanner_ComposesStepsAndBuildsTheInverse()
    {
        // No centres are given, so the box centre (1, 1) is used for both the rotation and the
        // scale and is reported as AssumedCenter.
        var plan = TransformPlanner.Build(new TransformPlanner.Options(
            Move: new(10, 0), Rotate: new(Math.PI / 2), Scale: new(2)), new Envelope(0, 2, 0, 2));
        Assert.Null(plan.Error);
        Assert.Equal(new[] { 1.0, 1.0 }, plan.AssumedCenter);
        // (2,1): scale about (1,1) → (3,1); rotate 90° about (1,1) → (1,3); move → (11,3).
        var m = plan.Matrix;
        Near(11, m[0] * 2 + m[1] * 1 + m[3]);
        Near(3, m[4] * 2 + m[5] * 1 + m[7]);
        // The uniform scale also appears on the z diagonal.
        Near(2, m[10]);
        // The inverse sends the moved point (11, 3) back to (2, 1).
        var inv = plan.Inverse;
        Near(2, inv[0] * 11 + inv[1] * 3 + inv[3]);
        Near(1, inv[4] * 11 + inv[5] * 3 + inv[7]);

        // The mirror line through (0, 0) and (0, 1) is the y axis, so x flips sign. The copy flag
        // is passed through to the plan.
        var mirror = TransformPlanner.Build(new TransformPlanner.Options(Mirror: new([0, 0], [0, 1]), Copy: true));
        Assert.True(mirror.Copy);
        Near(-1, mirror.Matrix[0]);
    }

    [Fact]
    public void TransformPlanner_Refusals()
    {
        string? Err(TransformPlanner.Options o, Envelope? b = null) => TransformPlanner.Build(o, b).Error;
        // No steps at all, and a mirror whose two points coincide, are both reported as an empty
        // transform.
        Assert.StartsWith("transform boş", Err(new()));
        Assert.StartsWith("transform boş", Err(new(Mirror: new([1, 1], [1, 1]))));
        Assert.StartsWith("transform.scale.factor sıfıra çok yakın", Err(new(Scale: new(0, [0, 0]))));
        // A rotation with neither a centre nor a box has nothing to turn about, unlike the plan
        // above, which gets its centre from the box.
        Assert.StartsWith("transform.rotate.center verilmedi", Err(new(Rotate: new(1))));
        Assert.StartsWith("transform.move: dx/dy", Err(new(Move: new(double.NaN, 0))));
        Assert.StartsWith("transform.scale.center [x,y]", Err(new(Scale: new(2, [1]))));
        Assert.StartsWith("transform.mirror: p1 ve p2", Err(new(Mirror: new([0], [1, 1]))));
        var failed = TransformPlanner.Build(new());
        // A refused plan carries an empty matrix rather than null.
        Assert.Empty(failed.Matrix);
    }

    [Fact]
    public void CollisionChecker_ReportsEachHitAgainstObstacles()
    {
        // The target also appears among the obstacles but is never reported against itself. FAR is
        // away from it. DIM has no geometry beyond its box, which straddles the target line.
        var target = K.Line("T", -5, 0, 5, 0);
        var obstacles = new[]
        {
            K.Circle("C", 3, 0, 1), target, K.Line("FAR", 0, 10, 5, 10),
            new CadEntity("DIM", CadEntityType.Dimension, "0", new Envelope(-1, 1, -1, 1)),
        };
        var r = CollisionChecker.Check(new[] { target }, obstacles);
        Assert.Equal(new[] { "C", "DIM" }, r.Collisions.Select(c => c.AgainstHandle));
        Assert.All(r.Collisions, c => Assert.Equal("T", c.Handle));
        // The hit point lies on the target line at y = 0, within the circle's span from x = 2 to
        // 4.
        Assert.Equal(0, r.Collisions[0].At[1]);
        Assert.InRange(r.Collisions[0].At[0], 2, 4);
    }

    [Fact]
    public void CadIndex_QueriesTreeAndLaterAdditions()
    {
        var index = new CadIndex(new[] { K.Line("A", 0, 0, 1, 1), K.Line("B", 10, 10, 11, 11) });
        // C is added after the index is built and must still appear in Count, Query and Extents.
        index.AddNew(K.Circle("C", 20, 0, 1));
        Assert.Equal(3, index.Count);
        Assert.Equal(new[] { "A" }, index.Query(new Envelope(-1, 2, -1, 2)).Select(e => e.Handle));
        Assert.Equal(new[] { "C" }, index.Query(new Envelope(18, 22, -1, 1)).Select(e => e.Handle));
        // The union runs from x = 0 to 21, the circle's right edge being 20 + 1, and from y = -1
        // to 11.
        Assert.Equal(new Envelope(0, 21, -1, 11), index.Extents());
        // An index with nothing in it has no extents, so the result is null.
        Assert.Null(new CadIndex(Array.Empty<CadEntity>()).Extents());
    }

    [Fact]
    public void NearestFinder_OrdersByBoxDistanceAfterFiltering()
    {
        var index = new CadIndex(new[] { K.Line("A", 0, 0, 10, 10), K.Circle("C", 20, 0, 1), K.Line("B", 13, 14, 20, 20) });
        // From (13, 14), B's box starts at that point, so its distance is 0. A's nearest corner
        // (10, 10) is √(3² + 4²) = 5 away. C's box is about 14.3 away, so with k = 2 it drops out.
        var r = NearestFinder.Nearest(index, 13, 14, _ => true, k: 2);
        Assert.Equal(new[] { "B", "A" }, r.Hits.Select(h => h.Handle));
        Assert.Equal(5, r.Hits[1].Distance);
        Assert.Equal("Line", r.Hits[1].Type);
        // The type filter matches CIRCLE against the Circle type regardless of case, and Pos
        // reports the circle's centre.
        var circles = NearestFinder.Nearest(index, 0, 0, NearestFinder.ByType("CIRCLE"), k: 0);
        Assert.Equal(new[] { "C" }, circles.Hits.Select(h => h.Handle));
        Assert.Equal(new[] { 20.0, 0.0 }, circles.Hits[0].Pos);
    }
}
