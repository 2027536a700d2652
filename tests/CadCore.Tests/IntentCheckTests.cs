/*
 * Each test evaluates criteria against the one fixed Plan. One builds and runs a single criterion,
 * and MetUnmet checks that one filter passes and a second fails, optionally pinning the failing
 * Actual. The title-block grid at x 190 to 250 serves the field and cell checks, and the pipes
 * serve the connection and angle checks.
 */
namespace CadCore.Tests;

/// <summary>All sixteen intent kinds on one small plan: two rooms, lamps, a door, labels, pipes and a title-block grid.</summary>
public class IntentCheckTests
{
    /// <summary>
    /// Walls W1 and W2 split a 100 by 50 outline into two 50 by 50 rooms with one lamp each. P0 is
    /// the main pipe on y = -20, and P1 and P2 branch from it. In the title block, G1 and G2 divide
    /// G0 into four cells, and the lower-right cell holds no text.
    /// </summary>
    private static readonly CadEntity[] Plan =
    {
        K.Poly("W1", true, "DUVAR", 0, 0, 100, 0, 100, 50, 0, 50),
        K.Line("W2", 50, 0, 50, 50, "DUVAR"),
        K.Block("L1", "LAMBA", 25, 25, 2, 2, "LAMBA"),
        K.Block("L2", "LAMBA", 75, 25, 2, 2, "LAMBA"),
        K.Block("D1", "KAPI", 10, 0, 8, 1, "KAPI"),
        K.Text("T1", "SALON", 20, 30, layer: "ETIKET"),
        K.Text("T2", "MUTFAK", 70, 30, layer: "ETIKET"),
        K.Line("P0", 0, -20, 100, -20, "BORU") with { Linetype = "HIDDEN" },
        K.Poly("P1", false, "BORU", 30, -20, 30, -10),
        K.Poly("P2", false, "BORU", 60, -20, 65, -10),
        K.Line("E1", 0, 60, 100, 60, "ELEKTRIK"),
        K.Line("E2", 0, 70, 100, 70, "ELEKTRIK"),
        K.Poly("G0", true, "ANTET", 190, 0, 250, 0, 250, 30, 190, 30),
        K.Line("G1", 190, 15, 250, 15, "ANTET"),
        K.Line("G2", 220, 0, 220, 30, "ANTET"),
        K.Text("F1", "PROJE", 195, 20, layer: "ANTET"),
        K.Text("F2", "KONUT", 195, 5, layer: "ANTET"),
        K.Text("F3", "TARİH", 225, 20, layer: "ANTET"),
    };

    private static IntentItemResult One(IntentKind kind, IntentFilter f, CompareOp op = CompareOp.Eq, double[]? exp = null, DrawLintResult? lint = null) =>
        IntentCheck.Evaluate(Plan, new[] { new IntentCriterion("c", kind, f, op, exp!, "") }, lint).Items[0];

    private static void MetUnmet(IntentKind kind, IntentFilter met, IntentFilter unmet, CompareOp op = CompareOp.Eq, double[]? exp = null,
        double? actualUnmet = null)
    {
        var a = One(kind, met, op, exp);
        Assert.True(a.Satisfied, a.Message);
        var b = One(kind, unmet, op, exp);
        Assert.False(b.Satisfied, b.Message);
        // Only compared when given, since some failures are pinned by Satisfied alone.
        if (actualUnmet != null) Assert.Equal(actualUnmet, b.Actual);
    }

    [Fact]
    public void Evaluate_KeepsCriteriaOrderAndSummarises()
    {
        var criteria = new[]
        {
            new IntentCriterion("a", IntentKind.Count, new IntentFilter(BlockName: "lamba"), CompareOp.Eq, [2], "Lambalar"),
            new IntentCriterion("b", IntentKind.Count, new IntentFilter(Type: "BlockReference", Layer: "KAPI"), CompareOp.Eq, [3], ""),
        };
        var r = IntentCheck.Evaluate(Plan, criteria);
        Assert.Equal(new IntentCheckSummary(2, 1, false), r.Summary);
        Assert.Equal("Lambalar: 2 bulundu, beklenen 2. ✓", r.Items[0].Message);
        // Only D1 is a reference on KAPI, so 1 is found and 2 are missing. Without a description,
        // the message is built from the filter.
        Assert.Equal("BlockReference KAPI katmanında: 1 bulundu, beklenen 3 — 2 eksik, ekle. ✗", r.Items[1].Message);
        var dto = (IntentCheckDto)IntentCheck.ToDto(r);
        Assert.Equal(("b", 1.0), (dto.items[1].id, dto.items[1].actual));
        // With no criteria there is nothing to fail, so the result is satisfied.
        Assert.True(IntentCheck.Evaluate(Plan, Array.Empty<IntentCriterion>()).Summary.Satisfied);
    }

    [Fact]
    public void CountExistsOnLayerWithinRegion()
    {
        // Region containment needs the whole entity inside. P0 spans x from 0 to 100, so only P1
        // fits the region ending at x = 40, giving 1. The wider region holds all three pipes, a
        // count within the range 3 to 4.
        MetUnmet(IntentKind.Count, new(Layer: "BORU", Region: [0, -30, 100, 0]), new(Layer: "BORU", Region: [0, -30, 40, 0]),
            CompareOp.Range, [3, 4], actualUnmet: 1);
        // An unknown type name matches nothing, so a count of 0 fails against 0.5 or more.
        Assert.False(One(IntentKind.Count, new(Type: "Lamp"), CompareOp.Ge, [0.5]).Satisfied);
        MetUnmet(IntentKind.Exists, new(TextContains: "salon"), new(TextContains: "BANYO"));
        MetUnmet(IntentKind.OnLayer, new(Layer: "lamba", BlockName: "LAMBA"), new(Layer: "LAMBA", BlockName: "KAPI"), actualUnmet: 0);
        // Corners given in reverse order still describe the same box. The region from 0 to 50
        // holds only L1.
        MetUnmet(IntentKind.WithinRegion, new(BlockName: "LAMBA", Region: [100, 50, 0, 0]), new(BlockName: "LAMBA", Region: [0, 0, 50, 50]),
            actualUnmet: 1);
    }

    [Fact]
    public void NearLabelNearCoversPoints()
    {
        // The lamps at y = 25 are 35 from E1 at y = 60, beyond the 30 tolerance.
        MetUnmet(IntentKind.Near, new(BlockName: "KAPI", AgainstLayer: "DUVAR"), new(BlockName: "LAMBA", AgainstLayer: "ELEKTRIK", Tol: 30));
        Assert.Equal("'LAMBA' blok: hedef katman 'YOK' boş — hizalama denetlenemez. ✗",
            One(IntentKind.Near, new(BlockName: "LAMBA", AgainstLayer: "YOK")).Message);
        // Each lamp has a label about 7.07 away, since (25, 25) to (20, 30) is √50, which is
        // within 8. Requiring SALON leaves only L1.
        MetUnmet(IntentKind.LabelNear, new(BlockName: "LAMBA", AgainstLayer: "ETIKET", Tol: 8),
            new(BlockName: "LAMBA", AgainstLayer: "ETIKET", Tol: 8, LabelPattern: "SALON"), actualUnmet: 1);
        // (76, 25) is 1 away from L2 and is covered under the default tolerance, while (200, 200)
        // is far from both lamps.
        MetUnmet(IntentKind.CoversPoints, new(BlockName: "LAMBA", Targets: [25, 25, 76, 25]),
            new(BlockName: "LAMBA", Targets: [25, 25, 200, 200], Tol: 0.5), actualUnmet: 1);
    }

    [Fact]
    public void ConnectedNotConnectedAngle()
    {
        // P1 and P2 start on P0, so the pipes connect. The two electric lines are 10 apart, beyond
        // tolerance 5, leaving 2 unconnected.
        MetUnmet(IntentKind.Connected, new(Layer: "BORU"), new(Layer: "ELEKTRIK", Tol: 5), actualUnmet: 2);
        MetUnmet(IntentKind.NotConnected, new(Layer: "ELEKTRIK", AgainstLayer: "BORU"), new(Layer: "BORU", Type: "Polyline", AgainstLayer: "BORU"),
            actualUnmet: 2);
        // P1 meets the main pipe at 90°, P2 at about 63.4°.
        var strict = One(IntentKind.Angle, new(Layer: "BORU", Type: "Polyline", AgainstLayer: "BORU"), CompareOp.Eq, [90]);
        // Only P1 meets P0 at exactly 90°. P2 runs along (5, 10), which is atan(10/5), about
        // 63.4°.
        Assert.Equal((false, 1.0), (strict.Satisfied, strict.Actual));
        Assert.True(One(IntentKind.Angle, new(Layer: "BORU", Type: "Polyline", AgainstLayer: "BORU"), CompareOp.Range, [60, 90]).Satisfied);
        var none = One(IntentKind.Angle, new(Layer: "ELEKTRIK", AgainstLayer: "BORU"), CompareOp.Eq, [90]);
        // No electric line meets the pipe, so nothing is measured and the criterion holds with an
        // Actual of 0.
        Assert.Equal((true, (double?)0), (none.Satisfied, none.Actual));
    }

    [Fact]
    public void LintCleanStandardCompliancePerSpaceComputeAssert()
    {
        Assert.True(One(IntentKind.LintClean, new(), lint: DrawLint.Check(new[] { K.Line("A", 0, 0, 1, 0) })).Satisfied);
        var dirty = One(IntentKind.LintClean, new(), lint: DrawLint.Check(new[] { K.Line("A", 0, 0, 1, 0), K.Line("B", 0, 0, 1, 0) }));
        // The duplicate pair gives one violation, which is reported as Actual 1.
        Assert.Equal((false, 1.0), (dirty.Satisfied, dirty.Actual));
        // With no lint result passed in, LintClean cannot hold.
        Assert.False(One(IntentKind.LintClean, new()).Satisfied);
        MetUnmet(IntentKind.StandardCompliance, new(Type: "Line", Layer: "BORU", Linetype: "hidden"), new(Layer: "BORU", Linetype: "HIDDEN"),
            actualUnmet: 1);
        // Each room holds exactly one lamp. The door sits on the wall line and is counted in no
        // room, giving 0.
        MetUnmet(IntentKind.PerSpaceCount, new(BlockName: "LAMBA", AgainstLayer: "DUVAR"), new(BlockName: "KAPI", AgainstLayer: "DUVAR"),
            CompareOp.Eq, [1], actualUnmet: 0);
        var compute = One(IntentKind.ComputeAssert, new(), CompareOp.Eq, [1]);
        Assert.False(compute.Satisfied);
        // ComputeAssert is not evaluated and always fails with this message.
        Assert.Contains("compute_assert v1'de motor tarafında desteklenmiyor", compute.Message);
    }

    [Fact]
    public void FieldFilledAndCellFilledReadTheTitleBlock()
    {
        // KONUT sits 15 below PROJE, within 16, while nothing sits near TARİH.
        MetUnmet(IntentKind.FieldFilled, new(TextContains: "PROJE", Tol: 16), new(TextContains: "TARİH", Tol: 16), actualUnmet: 0);
        // The cell below PROJE holds KONUT, and that value is echoed in the message. The cell
        // below TARİH is empty.
        var cell = One(IntentKind.CellFilled, new(TextContains: "PROJE", AgainstLayer: "ANTET"));
        Assert.True(cell.Satisfied, cell.Message);
        Assert.EndsWith("— değer: KONUT. ✓", cell.Message);
        Assert.False(One(IntentKind.CellFilled, new(TextContains: "TARİH", AgainstLayer: "ANTET")).Satisfied);
        Assert.Contains("tablo hücresi bulunamadı", One(IntentKind.CellFilled, new(TextContains: "PROJE", AgainstLayer: "YOK")).Message);
    }

    [Theory]
    [InlineData(IntentKind.OnLayer, "on_layer kriteri 'layer' ister")]
    [InlineData(IntentKind.Near, "near kriteri 'against_layer' ister")]
    [InlineData(IntentKind.WithinRegion, "within_region kriteri 'region' [x1,y1,x2,y2] ister")]
    [InlineData(IntentKind.NotConnected, "not_connected kriteri 'against_layer' ister")]
    [InlineData(IntentKind.Angle, "angle kriteri 'against_layer' (ana hat) ister")]
    [InlineData(IntentKind.StandardCompliance, "standard_compliance kriteri 'linetype' (beklenen) ister")]
    [InlineData(IntentKind.PerSpaceCount, "per_space_count kriteri 'against_layer' (oda sınır katmanı) ister")]
    [InlineData(IntentKind.FieldFilled, "field_filled kriteri 'text_contains' (alan etiketi) ister")]
    [InlineData(IntentKind.CellFilled, "cell_filled kriteri 'text_contains' (alan etiketi) ister")]
    [InlineData(IntentKind.CoversPoints, "covers_points 'target_points' [x1,y1,...] ister")]
    public void MissingFilterFieldIsNamed(IntentKind kind, string message)
    {
        // An empty filter lacks the field that each kind requires, so the check is not run, Actual
        // stays null and the message names the missing field.
        var r = One(kind, new IntentFilter(), CompareOp.Eq, [1]);
        Assert.False(r.Satisfied);
        Assert.Null(r.Actual);
        Assert.Equal($"nesne: {message}. ✗", r.Message);
    }

    [Fact]
    public void ParseKindAndOpFallBackToCountAndEq()
    {
        // The input is trimmed and matched regardless of case against the snake_case names.
        // Unknown or null names fall back to Count.
        Assert.Equal(IntentKind.CellFilled, IntentCheck.ParseKind(" Cell_Filled "));
        Assert.Equal(IntentKind.PerSpaceCount, IntentCheck.ParseKind("per_space_count"));
        Assert.Equal(IntentKind.Count, IntentCheck.ParseKind("sayım"));
        Assert.Equal(IntentKind.Count, IntentCheck.ParseKind(null));
        Assert.Equal(CompareOp.Ge, IntentCheck.ParseOp(">="));
        Assert.Equal(CompareOp.Range, IntentCheck.ParseOp("RANGE"));
        // An operator it does not know falls back to Eq rather than failing.
        Assert.Equal(CompareOp.Eq, IntentCheck.ParseOp("between"));
    }

    [Fact]
    public void CheckPass_RunsARulesetThroughTheCriteria()
    {
        var ruleset = new Ruleset("rs", "Plan", new[]
        {
            new Rule("r1", "Her mahalde bir lamba", new IntentCriterion("c1", IntentKind.PerSpaceCount, new(BlockName: "LAMBA", AgainstLayer: "DUVAR"), CompareOp.Eq, [1], "")),
            new Rule("r2", "Banyo var", new IntentCriterion("c2", IntentKind.Exists, new(TextContains: "BANYO"), CompareOp.Eq, [1], "")),
        });
        // Both lamps pass r1, one per room, and r2 fails for lack of a BANYO label, so 1 of 2
        // fails.
        var report = CheckPass.Run(Plan, ruleset);
        Assert.Equal(("rs", 2, 1), (report.RulesetId, report.Total, report.Failed));
        Assert.Equal(new[] { ("r1", true), ("r2", false) }, report.Results.Select(r => (r.RuleId, r.Satisfied)));
        var json = System.Text.Json.JsonSerializer.Serialize(CheckPass.ToDto(report));
        // The DTO summary adds passed, derived as 2 - 1 = 1.
        Assert.Contains("\"summary\":{\"total\":2,\"failed\":1,\"passed\":1}", json);
    }
}
