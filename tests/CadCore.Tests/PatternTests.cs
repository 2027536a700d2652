/*
 * Tests the chain that turns raw entities into pattern groups. Clusterer joins touching entities
 * into clusters and sets long linework aside as structural. Fingerprint gives a position-free
 * shape key with a rounded size, and PatternGroupBuilder groups clusters by fingerprint and blocks
 * by normalized name, optionally labelling an exploded group from block definitions.
 * PatternGroupView ranks and caps groups for output, OverlapAudit looks for coincident copies, and
 * FixtureFinder matches blocks by name and exploded symbols by fingerprint against a catalog.
 */
using System.Text.Json;
using NetTopologySuite.Geometries;

namespace CadCore.Tests;

/// <summary>Clustering, fingerprints, pattern groups and what is built on them: overlaps and fixtures.</summary>
public class PatternTests
{
    /// <summary>An exploded 2×2 symbol: a cross in a circle, placed at (x, y).</summary>
    private static CadEntity[] Symbol(string id, double x, double y, string layer = "SEMBOL") => new[]
    {
        K.Line(id + "a", x - 1, y - 1, x + 1, y + 1, layer), K.Line(id + "b", x - 1, y + 1, x + 1, y - 1, layer), K.Circle(id + "c", x, y, 1, layer),
    };

    [Fact]
    public void Build_GroupsExplodedCopiesAndBlocksByName()
    {
        // Blocks ' door  a' and 'DOOR A' normalize to one name, and the three symbols are
        // identical copies placed at different points.
        var drawing = Symbol("s1", 0, 0).Concat(Symbol("s2", 100, 50)).Concat(Symbol("s3", -300, 7.25))
            .Append(K.Line("L1", 500, 500, 503, 500, "DIGER"))
            .Append(K.Block("B1", " door  a", 0, 300)).Append(K.Block("B2", "DOOR A", 50, 300, 2, 3)).Append(K.Text("T", "not", 9, 9))
            .ToList();
        var model = PatternGroupBuilder.Build(drawing);
        var block = model.PatternGroups.Single(g => g.LabelSource == "block");
        Assert.Equal(("block:DOOR A", "DOOR A", 2), (block.Fingerprint, block.Label, block.ClusterIds.Length));
        var symbol = model.PatternGroups.Single(g => g.ClusterIds.Length == 3 && g.LabelSource != "block");
        Assert.StartsWith("fp:", symbol.Fingerprint);
        Assert.Equal((2.0, 2.0, "SEMBOL", (string?)null), (symbol.SizeW, symbol.SizeH, symbol.DominantLayer, symbol.Label));
        Assert.Equal(3, model.PatternGroups.Count);
        // Two block clusters plus four from the lines and circles; the text is not clustered, as
        // the Clusterer test also shows.
        Assert.Equal(2 + 4, model.Clusters.Count);

        // A definition whose fingerprint matches and whose width of 2.02 is close to the group's 2
        // labels the group as an exploded copy. Widening it to 5 removes the label.
        var defs = new Dictionary<string, (string Fp, double W, double H)> { ["SEMBOL"] = (symbol.Fingerprint, 2.02, 2) };
        var matched = PatternGroupBuilder.Build(drawing, defs).PatternGroups.Single(g => g.Fingerprint == symbol.Fingerprint);
        Assert.Equal(("SEMBOL (patlatılmış)", "block-match"), (matched.Label, matched.LabelSource));
        defs["SEMBOL"] = (symbol.Fingerprint, 5, 2);
        Assert.Null(PatternGroupBuilder.Build(drawing, defs).PatternGroups.Single(g => g.Fingerprint == symbol.Fingerprint).Label);
        // Normalize trims, collapses inner runs of spaces and upper-cases.
        Assert.Equal("DOOR A", PatternGroupBuilder.Normalize("  door   a "));
    }

    [Fact]
    public void Fingerprint_SameShapeAnywhereOtherShapeOrTypeDiffers()
    {
        var a = Fingerprint.Compute(Symbol("a", 0, 0));
        // Moving the symbol and reversing the entity order keep the same fingerprint and size.
        Assert.Equal(a, Fingerprint.Compute(Symbol("b", 1234.5, -77).Reverse()));
        // Dropping the circle, turning the lines into polylines or enlarging the circle each
        // change the key.
        Assert.NotEqual(a.Fp, Fingerprint.Compute(Symbol("c", 0, 0).Take(2)).Fp);
        var asPolylines = Symbol("d", 0, 0).Select(e => e.Type == CadEntityType.Line ? e with { Type = CadEntityType.Polyline } : e);
        Assert.NotEqual(a.Fp, Fingerprint.Compute(asPolylines).Fp);
        var bigger = Symbol("e", 0, 0).Select(e => e.Type == CadEntityType.Circle ? K.Circle(e.Handle, 0, 0, 1.5) : e);
        Assert.NotEqual(a.Fp, Fingerprint.Compute(bigger).Fp);
        // Empty input gives an empty key and a zero size.
        Assert.Equal(("", 0.0, 0.0), Fingerprint.Compute(Array.Empty<CadEntity>()));
        var (_, w, h) = Fingerprint.Compute(new[] { K.Line("x", 0, 0, 3, 1.00049) });
        // A height of 1.00049 comes back as 1.0, so sizes are rounded.
        Assert.Equal((3.0, 1.0), (w, h));
    }

    [Fact]
    public void Clusterer_JoinsTouchingPartsAndSetsLongWallsApart()
    {
        var r = Clusterer.Cluster(new[]
        {
            K.Line("A", 0, 0, 10, 0), K.Line("B", 10.05, 0, 10.05, 10), K.Line("C", 50, 50, 60, 50),
            K.Line("WALL", 0, -100, 6000, -100), K.Line("AXIS", 0, -150, 2000, -150), K.Poly("STRIP", false, "0", 0, -300, 1200, -300, 1200, -200), K.Text("T", "x", 0, 0),
        });
        // A and B are 0.05 apart and join, while C stands alone; the text appears in neither
        // clusters nor structural.
        Assert.Equal(new[] { new[] { "A", "B" }, new[] { "C" } }, r.Clusters.Select(c => c.Handles).OrderBy(h => h.Length).Reverse());
        // The long wall, the axis and the polyline strip come back as structural, in input order,
        // instead of as clusters.
        Assert.Equal(new[] { "WALL", "AXIS", "STRIP" }, r.Structural.Select(e => e.Handle));
        // A cluster's bbox is the envelope of its members: A spans x 0..10 and B reaches x 10.05
        // and y 10.
        Assert.Equal(new Envelope(0, 10.05, 0, 10), r.Clusters.Single(c => c.Handles.Length == 2).Bbox);
    }

    [Fact]
    public void PatternGroupView_RanksAndCaps()
    {
        // Builds rows with a fixed fingerprint, size and bbox, with only the count and optional
        // label varying.
        PatternGroupRow Row(string id, int count, string? label = null) => new(id, "fp", count, 1, 1, label, null, "c1", [0, 0, 1, 1]);
        var rows = new[] { Row("pg1", 5), Row("pg2", 9, "LAMBA"), Row("pg3", 5), Row("pg4", 1) };
        // With minCount 2 the count-1 row pg4 is left out. The rest rank by count: pg2 (9) comes
        // first, then pg1 ahead of pg3 at 5 each, and maxGroups 2 cuts pg3. The totals still cover
        // all four rows: one labelled and two omitted.
        var json = JsonSerializer.Serialize(PatternGroupView.Build(rows, minCount: 2, maxGroups: 2));
        Assert.Contains("\"total_groups\":4,\"labelled\":1,\"unlabeled\":3,\"shown\":2,\"omitted\":2", json);
        Assert.Matches("\"id\":\"pg2\".*\"id\":\"pg1\"", json);
        Assert.DoesNotContain("pg3", json);
        // Keeping only unlabeled rows leaves three, all shown including the count-1 row, so the
        // default minimum lets it through.
        var unl = JsonSerializer.Serialize(PatternGroupView.Build(rows, onlyUnlabeled: true));
        Assert.Contains("\"total_groups\":3,\"labelled\":0,\"unlabeled\":3,\"shown\":3,\"omitted\":0,\"note\":null", unl);
    }

    [Fact]
    public void OverlapAudit_FindsCoincidentPartsOfTheSameKey()
    {
        var items = new[]
        {
            new OverlapAudit.Item("A", "k", 0, 0, 10), new OverlapAudit.Item("B", "k", 0.5, 0, 10), new OverlapAudit.Item("C", "other", 0, 0, 10),
            new OverlapAudit.Item("D", "k", 30, 0, 10), new OverlapAudit.Item("E", "k", 31.4, 0, 10),
        };
        // A–B are 0.5 apart and D–E are 1.4 apart; both pairs pass with 0.15 and 1.0 and both fail
        // with 0.01 and 0.1. C shares A's position but not its key, so it is never paired.
        var found = OverlapAudit.Find(items, 0.15, 1.0);
        Assert.Equal(new[] { ("k", "A,B"), ("k", "D,E") }, found.Select(c => (c.Key, string.Join(",", c.Handles))));
        Assert.Empty(OverlapAudit.Find(items, 0.01, 0.1));
    }

    [Fact]
    public void OverlapAudit_CrossOverlapsNeedABlockAndAPattern()
    {
        // Block B1 sits 0.2 from exploded copy s1, while B2 and s2 have nothing at their
        // positions.
        var drawing = Symbol("s1", 0, 0).Concat(Symbol("s2", 100, 0)).Append(K.Block("B1", "sembol", 0.2, 0, 2, 2)).Append(K.Block("B2", "sembol", 500, 0, 2, 2)).ToList();
        var model = PatternGroupBuilder.Build(drawing);
        var fp = model.PatternGroups.Single(g => g.LabelSource != "block").Fingerprint;
        // The definition is keyed in upper case while the blocks are named 'sembol', so block
        // names are matched regardless of case.
        var defs = new Dictionary<string, (string Fp, double Cx, double Cy)> { ["SEMBOL"] = (fp, 0, 0) };
        var hit = Assert.Single(OverlapAudit.FindCrossOverlaps(model, defs, 0.15, 1.0));
        // The hit lists the block handle ahead of the exploded entity handles.
        Assert.Equal(("SEMBOL", "B1,s1a,s1b,s1c"), (hit.Key, string.Join(",", hit.Handles)));
        Assert.Empty(OverlapAudit.FindCrossOverlaps(model, new Dictionary<string, (string, double, double)>(), 0.15, 1.0));
    }

    [Fact]
    public void FixtureFinder_BlockRawUnknownAndRegion()
    {
        // B1 is rotated a quarter turn, and U1 is a lone line that fits no catalog entry.
        var drawing = new List<CadEntity> { K.Block("B1", "Lavabo", 100, 100, 4, 2, rot: Math.PI / 2), K.Block("B2", "KLOZET", 200, 100) };
        drawing.AddRange(Symbol("s1", 0, 0));
        drawing.Add(K.Line("U1", 300, 300, 310, 305));
        var fp = Fingerprint.Compute(Symbol("x", 0, 0)).Fp;
        // LAVABO has one usable connection and one with a single coordinate. klozet is named in
        // lower case with an empty fingerprint, and SÜZGEÇ is matched through the exploded
        // symbol's fingerprint.
        var catalog = new[]
        {
            new CatalogEntry("LAVABO", null, new[] { new CatalogConnection([10, 0], 90, 50, "atik"), new CatalogConnection([1], null, null, null) }),
            new CatalogEntry("klozet", "", Array.Empty<CatalogConnection>()),
            new CatalogEntry("SÜZGEÇ", fp, Array.Empty<CatalogConnection>()),
        };
        var hits = FixtureFinder.Find(drawing, null, catalog);
        // Hits are numbered fx1 to fx4 in output order.
        Assert.Equal(new[] { "fx1", "fx2", "fx3", "fx4" }, hits.Select(h => h.Id));
        var lav = hits.Single(h => h.Type == "LAVABO");
        Assert.Equal((FixtureSource.Block, "catalog:LAVABO", 90.0, 0.95), (lav.Source, lav.Match, lav.Orientation!.Value, lav.Confidence));
        var conn = Assert.Single(lav.Connections);
        // Rotating the offset (10,0) by 90° gives (0,10), and adding the insertion point (100,100)
        // gives (100,110). The single-coordinate connection is dropped.
        Assert.Equal(new[] { 100.0, 110.0 }, conn.Point);
        Assert.Equal((90.0, 50.0, "atik"), (conn.Dir!.Value, conn.Diameter!.Value, conn.Kind));
        var klozet = hits.Single(h => h.Type == "KLOZET");
        // The name match against the lower-case catalog entry 'klozet' still reports 'KLOZET'.
        Assert.Equal(("catalog:KLOZET", 0.5), (klozet.Match, klozet.Confidence));
        var raw = hits.Single(h => h.Source == FixtureSource.Raw);
        Assert.Equal(("SÜZGEÇ", "fingerprint:SÜZGEÇ", 0.6), (raw.Type, raw.Match, raw.Confidence));
        // The raw hit's bbox is the extent of the exploded symbol around the origin.
        Assert.Equal(new[] { -1.0, -1, 1, 1 }, raw.Bbox);
        var unknown = hits.Single(h => h.Source == FixtureSource.Unknown);
        Assert.Equal(("unknown", 0.0), (unknown.Type, unknown.Confidence));

        // The region keeps only the hits inside [-5,-5,150,150]: LAVABO at (100,100) and the
        // symbol at the origin.
        var inRegion = FixtureFinder.Find(drawing, [-5, -5, 150, 150], catalog);
        Assert.Equal(new[] { "LAVABO", "SÜZGEÇ" }, inRegion.Select(h => h.Type).OrderBy(t => t, StringComparer.Ordinal));

        // With maxRows 1 the total stays at 4 and three rows are counted as omitted; the source
        // enum is serialized in lower case.
        var json = JsonSerializer.Serialize(FixtureFinder.ToDto(hits, maxRows: 1));
        Assert.Contains("\"total\":4", json);
        Assert.Contains("\"rows_omitted\":3", json);
        Assert.Contains("\"source\":\"block\"", json);
    }
}
