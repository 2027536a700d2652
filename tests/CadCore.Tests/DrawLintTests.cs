/*
 * Drives the drawing lint pass with small subject lists, an optional context list and options,
 * then checks which rules fire, the order of the violations, their handles, measure and location,
 * the summary counts and the DTO form. The subject entities are the ones checked. The context
 * entities are there only to be hit, touched or overlapped.
 */
namespace CadCore.Tests;

public class DrawLintTests
{
    /// <summary>
    /// Keeps each rule once, in report order, and drops handles and measures, so a rule that fires
    /// twice shows up once.
    /// </summary>
    private static LintRule[] Rules(IReadOnlyList<CadEntity> subject, IReadOnlyList<CadEntity>? context = null, DrawLintOptions? opt = null) =>
        DrawLint.Check(subject, context, opt).Violations.Select(v => v.Rule).Distinct().ToArray();

    [Fact]
    public void Check_ReportsFindingsSortedAndCountsThem()
    {
        // The expected order is the A/B duplicate first, then the degenerate Z, then two
        // collisions against the context line W. The first summary counts are 2 and 2, and the
        // pass is not clean.
        var subject = new[] { K.Line("A", 0, 0, 10, 0), K.Line("B", 10, 0, 0, 0), K.Line("Z", 3, 3, 3, 3) };
        var r = DrawLint.Check(subject, new[] { K.Line("W", 5, -5, 5, 5) });
        Assert.Equal("ok", r.Status);
        Assert.Equal(new[] { LintRule.DuplicateEntity, LintRule.DegenerateGeometry, LintRule.Collision, LintRule.Collision },
            r.Violations.Select(v => v.Rule));
        Assert.Equal(new[] { "A", "B" }, r.Violations[0].Handles);
        Assert.Equal(2, r.Violations[0].Measure);
        Assert.Equal(new LintSummary(2, 2, 0, false), r.Summary);
        var dto = DrawLint.ToDto(r);
        Assert.Equal(("error", "DuplicateEntity"), (dto.violations[0].severity, dto.violations[0].rule));
        // The DTO carries each location as a plain array, and the first collision is placed where
        // the subject lines cross W at (5, 0).
        Assert.Equal(new[] { 5.0, 0.0 }, dto.violations[2].at);
    }

    [Fact]
    public void EachRuleFiresOnItsOwnCase()
    {
        Assert.Equal(new[] { LintRule.DegenerateGeometry }, Rules(new[] { K.Circle("C", 0, 0, 0) }));
        Assert.Equal(new[] { LintRule.DegenerateGeometry }, Rules(new[] { K.Line("N", 0, 0, double.NaN, 1) }));
        Assert.Equal(new[] { LintRule.DuplicateEntity }, Rules(new[] { K.Circle("C1", 0, 0, 2), K.Circle("C2", 0, 0, 2) }));
        Assert.Equal(new[] { LintRule.SelfIntersection }, Rules(new[] { K.Poly("X", true, "0", 0, 0, 2, 2, 2, 0, 0, 2) }));
        Assert.Equal(new[] { LintRule.Collision }, Rules(new[] { K.Line("A", -5, 0, 5, 0) }, new[] { K.Circle("C", 0, 0, 1) }));
        // The end at x = 4.95 stops 0.05 short of W, and the violation names both the open entity
        // and the one it nearly reaches.
        var dangling = DrawLint.Check(new[] { K.Line("A", 0, 0, 4.95, 0) }, new[] { K.Line("W", 5, -5, 5, 5) });
        var d = Assert.Single(dangling.Violations);
        Assert.Equal((LintRule.DanglingEndpoint, 0.05), (d.Rule, d.Measure));
        Assert.Equal(new[] { "A", "W" }, d.Handles);
        // A 0.5 gap is not reported, so the dangling tolerance lies between 0.05 and 0.5.
        Assert.Empty(Rules(new[] { K.Line("A", 0, 0, 4.5, 0) }, new[] { K.Line("W", 5, -5, 5, 5) }));
        // Collisions are switched off so that only the overlap remains. The shared stretch runs
        // from x = 6 to x = 10, giving a measure of 4.
        var overlap = DrawLint.Check(new[] { K.Line("A", 0, 0, 10, 0) }, new[] { K.Line("B", 6, 0, 15, 0) }, new DrawLintOptions(CheckCollisions: false));
        Assert.Equal((LintRule.OverlappingEntity, 4.0), (overlap.Violations.Single().Rule, overlap.Violations.Single().Measure));
        // An open polyline whose last vertex ends 0.05 from its first counts as unclosed, and the
        // measure is that closing gap.
        var unclosed = DrawLint.Check(new[] { K.Poly("U", false, "0", 0, 0, 10, 0, 10, 10, 0, 0.05) });
        Assert.Equal((LintRule.UnclosedPolygon, 0.05), (unclosed.Violations.Single().Rule, unclosed.Violations.Single().Measure));
        // A gap of 5 is treated as deliberately open, so only near-closures are reported.
        Assert.Empty(Rules(new[] { K.Poly("O", false, "0", 0, 0, 10, 0, 10, 10, 0, 5) }));
        // With a grid step of 1, the end at (2.3, 1) is 0.3 off the grid, and that point is
        // reported as At.
        var grid = new DrawLintOptions(GridStep: 1);
        var off = DrawLint.Check(new[] { K.Line("G", 0, 0, 2.3, 1) }, null, grid);
        Assert.Equal((LintRule.OffSnap, 0.3), (off.Violations.Single().Rule, off.Violations.Single().Measure));
        Assert.Equal(new[] { 2.3, 1.0 }, off.Violations.Single().At);
        // Whole-number coordinates, negative ones included, sit on the grid.
        Assert.Empty(Rules(new[] { K.Line("G", 0, 0, 2, -3) }, null, grid));
    }

    [Fact]
    public void DuplicateEntity_KeepsArcsApartFromCirclesAndArcsOfOtherSpans()
    {
        // Arcs are built only from a box and a radius, with no points, so duplicate detection has
        // to tell them apart without vertices.
        static CadEntity Arc(string h, double x0, double y0, double x1, double y1) =>
            new(h, CadEntityType.Arc, "0", new NetTopologySuite.Geometries.Envelope(x0, x1, y0, y1), Radius: 10);
        // A 330° arc fills its circle's bbox; a quarter arc about (0,0) and a half arc about (5,0)
        // share a bbox centre.
        Assert.Empty(Rules(new[] { Arc("A", -10, -10, 10, 10), K.Circle("C", 0, 0, 10) }));
        Assert.Empty(Rules(new[] { Arc("A", 0, 0, 10, 10), Arc("B", -5, 0, 15, 10) }));
        // Two arcs with the same box and the same radius are duplicates.
        Assert.Equal(new[] { LintRule.DuplicateEntity }, Rules(new[] { Arc("A", 0, 0, 10, 10), Arc("B", 0, 0, 10, 10) }));
    }

    [Fact]
    public void CleanSubjectAndOnlyRestriction()
    {
        // A and B share the endpoint (10, 0), and W is 10 units away, so none of the rules fires.
        var clean = DrawLint.Check(new[] { K.Line("A", 0, 0, 10, 0), K.Line("B", 10, 0, 10, 10) }, new[] { K.Line("W", 20, 0, 20, 10) });
        Assert.Empty(clean.Violations);
        Assert.True(clean.Summary.Clean);
        // A and B form a duplicate pair, and C has zero radius.
        var dupes = new[] { K.Line("A", 0, 0, 1, 0), K.Line("B", 0, 0, 1, 0), K.Circle("C", 5, 5, 0) };
        Assert.Equal(new[] { LintRule.DegenerateGeometry }, Rules(dupes, null, new DrawLintOptions(Only: [LintRule.DegenerateGeometry])));
        // An empty Only list runs no rules at all, unlike the default options, which run every
        // rule.
        Assert.Empty(Rules(dupes, null, new DrawLintOptions(Only: [])));
    }
}
