/*
 * Builds one deliberately messy drawing whose entities and table rows are each placed to raise the
 * hygiene code noted beside them, then checks codes, their order, evidence, caps, code and
 * category filters, the DTO and the purge-candidate lists. The pattern groups passed to Run are
 * built from the same entities so that block-pattern findings can be raised.
 */
namespace CadCore.Tests;

public class HygieneAuditTests
{
    private static (List<CadEntity> Entities, DrawingTables Tables) Messy()
    {
        var e = new List<CadEntity>
        {
            K.Line("Z0", 0, 0, 10, 0, "0"),                                       // L3
            K.Line("DP", 0, 5, 10, 5, "Defpoints"),                               // L4
            new CadEntity("DM", CadEntityType.Dimension, "Defpoints", new(0, 10, 6, 7)),
            K.Line("H1", 0, 20, 10, 20, "GIZLI"),                                 // L6
            K.Line("KD", 0, 30, 10, 30, "Kalın Duvar"),
            K.Line("D1", 0, 40, 10, 40, "DUVAR"), K.Line("D2", 10, 40, 0, 40, "DUVAR"), // G1
            K.Line("ZL", 50, 50, 50, 50, "DUVAR"),                                // G2
            K.Poly("BW", true, "DUVAR", 0, 60, 2, 62, 2, 60, 0, 62),              // G4
            K.Line("PV", 70, 70, 70, 70, "_AI_PREVIEW_DUVAR"),                     // ignored
            K.Text("T0", " ", 0, 80, layer: "YAZI"),                               // T1
            K.Block("B1", "KAPI", 0, 90), K.Block("B2", "kapi", 10, 90, scale: [-1, 1]), // B5
            K.Line("FAR", 2_000_000, 2_000_000, 2_000_010, 2_000_000, "DUVAR"),  // U1, U2
        };
        // Seven texts on YAZI with heights from 1 to 7.
        for (int i = 0; i < 7; i++) e.Add(K.Text($"TH{i}", "not", 20 * i, 100, 1 + i, "YAZI"));        // T2
        for (int i = 0; i < 5; i++)                                                                      // P1-P3
            e.Add(K.Circle($"C{i}", 20 * i, 120, 1, "DUVAR") with { ColorIndex = 1, Linetype = "DASHED", LineWeight = 50 });
        // Four copies of the same small crossing pair on SEMBOL, spaced 100 apart, form one
        // repeated pattern with no label.
        for (int i = 0; i < 4; i++)                                                                      // B1
        {
            e.Add(K.Line($"X{i}a", 100 * i, 500, 100 * i + 1, 501, "SEMBOL"));
            e.Add(K.Line($"X{i}b", 100 * i, 501, 100 * i + 1, 500, "SEMBOL"));
        }
        var layers = new List<LayerInfo>
        {
            K.Layer("0"), K.Layer("Defpoints"), K.Layer("GIZLI", off: true), K.Layer("Kalın Duvar"), K.Layer("KALIN_DUVAR"),
            K.Layer("Kalın Duvar1"), K.Layer("kalin-duvar"), K.Layer("DİREK"), K.Layer("direk_"), K.Layer("__"), K.Layer("DUVAR"), K.Layer("YAZI"), K.Layer("SEMBOL"), K.Layer("XREF$0$WALL"),
            K.Layer("_AI_PREVIEW_DUVAR"), K.Layer("BLOKLU", usedInBlocks: true), K.Layer("X|DIS"),
        };
        // Forty layers that no entity uses.
        for (int i = 1; i <= 40; i++) layers.Add(K.Layer($"Layer{i}"));                                 // L1, L5, L7
        var blocks = new[]
        {
            new BlockDefInfo("KAPI", false, 3, 0, "fp:k", 1, 1),
            new BlockDefInfo("ESKI", false, 3, 0, "fp:e", 1, 1),                    // B3
            new BlockDefInfo("_AI_BACKUP_KAPI", false, 3, 0, "fp:k0", 1, 1),        // backup: never purged
            new BlockDefInfo("*U12", true, 3, 0, "", 1, 1),                         // B2
            new BlockDefInfo("MASA", false, 3, 1, "fp:m", 1, 1),                    // nested
            new BlockDefInfo("PENCERE", false, 3, 1, "fp:p", 1, 1), new BlockDefInfo("PENCERE2", false, 3, 1, "fp:p", 1, 1), // B4
        };
        // CENTER is the only linetype that neither an entity nor a layer uses.
        return (e, new DrawingTables(layers, blocks, new[] { "Continuous", "ByLayer", "DASHED", "CENTER" }, "unitless"));
    }

    private static HygieneReport Audit(HygieneOptions? opts = null)
    {
        var (e, t) = Messy();
        return HygieneAudit.Run(e, t, PatternGroupBuilder.Build(e), opts);
    }

    private static HygieneFinding Finding(HygieneReport r, string code) => r.Findings.Single(f => f.Code == code);

    [Fact]
    public void Run_RaisesEveryFindingWithItsEvidence()
    {
        // A cap of 100 is large enough that evidence lists are not cut. The codes come in two
        // runs, each sorted, of 10 and then 14 findings, which matches HygieneSummary(10, 14,
        // false).
        var r = Audit(new HygieneOptions(EvidenceCap: 100));
        Assert.Equal(new[] { "B1", "G1", "G2", "L1", "L2", "L3", "L4", "P1", "P2", "T1",
                             "B2", "B3", "B4", "B5", "F1", "G4", "L5", "L6", "L7", "L8", "P3", "T2", "U1", "U2" },
            r.Findings.Select(f => f.Code));
        Assert.Equal(new HygieneSummary(10, 14, false), r.Summary);
        // Names that differ only in case, separators or dotted and dotless i are grouped with ≈,
        // while a trailing digit is shown as a variant pointing to its base name.
        Assert.Equal(new[] { "Kalın Duvar ≈ KALIN_DUVAR ≈ kalin-duvar", "DİREK ≈ direk_", "Kalın Duvar1 → Kalın Duvar" },
            Finding(r, "L2").Evidence);
        Assert.Equal(new[] { "XREF (1 katman)" }, Finding(r, "L8").Evidence);
        // The XREF-style layer is reported under L8 and not under L1.
        Assert.DoesNotContain("XREF$0$WALL", Finding(r, "L1").Evidence);
        Assert.Equal(new[] { "Z0" }, Finding(r, "L3").Evidence);
        Assert.Equal(new[] { "DP" }, Finding(r, "L4").Evidence);
        Assert.Equal(new[] { "GIZLI (kapalı, 1 nesne)" }, Finding(r, "L6").Evidence);
        // The 47 L5 names are the forty unused LayerN layers plus seven other layers without
        // entities. Layer 0, Defpoints, BLOKLU, X|DIS and the preview layer are not among them.
        Assert.Equal(Enumerable.Range(1, 40).Select(i => $"Layer{i}").Concat(["KALIN_DUVAR", "Kalın Duvar1", "kalin-duvar", "DİREK", "direk_", "__", "XREF$0$WALL"]).OrderBy(x => x),
            Finding(r, "L5").Evidence.OrderBy(x => x));
        Assert.Equal(new[] { "ESKI" }, Finding(r, "B3").Evidence);
        Assert.Equal(new[] { "*U12" }, Finding(r, "B2").Evidence);
        Assert.Equal(new[] { "PENCERE = PENCERE2" }, Finding(r, "B4").Evidence);
        Assert.Equal(new[] { "B2" }, Finding(r, "B5").Evidence);
        Assert.StartsWith("pg", Assert.Single(Finding(r, "B1").Evidence));
        Assert.Contains("4× etiketsiz", Finding(r, "B1").Evidence[0]);
        Assert.Equal(new[] { "D1+D2" }, Finding(r, "G1").Evidence);
        Assert.Equal(new[] { "ZL" }, Finding(r, "G2").Evidence);
        Assert.Equal(new[] { "BW" }, Finding(r, "G4").Evidence);
        Assert.Equal(new[] { "T0" }, Finding(r, "T1").Evidence);
        Assert.Equal(8, Finding(r, "T2").EvidenceTotal);
        Assert.Equal(new[] { "CENTER" }, Finding(r, "F1").Evidence);
        Assert.Equal(5, Finding(r, "P3").EvidenceTotal);
        // This value is the midpoint of an x extent from -1 to 2,000,010 and a y extent from 0 to
        // 2,000,000, so the far line pulls the centre of the drawing far from the rest.
        Assert.Equal(new[] { "merkez≈(1000004.5, 1000000)" }, Finding(r, "U2").Evidence);
    }

    [Fact]
    public void L2_PairsADigitSuffixAfterASeparator()
    {
        // Kolon_2 and Perde 3 each end in a digit after a separator, and the base name is matched
        // regardless of case, so Perde 3 points to PERDE.
        var t = new DrawingTables([K.Layer("Kolon"), K.Layer("Kolon_2"), K.Layer("Perde 3"), K.Layer("PERDE")], [], ["Continuous"], "mm");
        // Options naming only L2 restrict the run to that code, and Run accepts no entities and
        // null pattern groups.
        var r = HygieneAudit.Run([], t, null, new HygieneOptions(["L2"]));
        Assert.Equal(new[] { "Kolon_2 → Kolon", "Perde 3 → PERDE" }, Finding(r, "L2").Evidence);
    }

    [Fact]
    public void CategoriesEvidenceCapAndDto()
    {
        // The lowercase b selects every B code as a category, and G4 adds one single code. The cap
        // of 1 limits evidence but not the codes found.
        var r = Audit(new HygieneOptions(["b", "G4"], 1));
        Assert.Equal(new[] { "B1", "B2", "B3", "B4", "B5", "G4" }, r.Findings.Select(f => f.Code));
        var full = Audit(new HygieneOptions(["L5"], 3));
        var l5 = Assert.Single(full.Findings);
        // The cap trims the evidence to 3 entries while EvidenceTotal keeps the full 47.
        Assert.Equal((3, 47), (l5.Evidence.Length, l5.EvidenceTotal));
        var dto = HygieneAudit.ToDto(full);
        Assert.Equal(("ok", "L5", 47, "auto"), (dto.status, dto.findings[0].code, dto.findings[0].evidence_total, dto.findings[0].fixability));
        // One used layer and one entity produce no findings, and the summary is clean. Pattern
        // groups are omitted here.
        var clean = HygieneAudit.Run(new[] { K.Line("A", 0, 0, 1, 0, "DUVAR") }, new DrawingTables([K.Layer("DUVAR")], [], ["Continuous"], "mm"));
        Assert.True(clean.Summary.Clean);
        Assert.Empty(clean.Findings);
    }

    [Fact]
    public void PurgeCandidatesLeaveUsedSystemBackupAndPreviewOut()
    {
        var (e, t) = Messy();
        // The asserts below show that layer 0, layers used in blocks, X| layers, preview layers
        // and layers holding entities are kept out of the empty-layer candidates.
        var layers = HygieneAudit.EmptyLayerCandidates(t.Layers, e);
        Assert.DoesNotContain("0", layers);
        Assert.DoesNotContain("BLOKLU", layers);
        Assert.DoesNotContain("X|DIS", layers);
        Assert.DoesNotContain("_AI_PREVIEW_DUVAR", layers);
        Assert.DoesNotContain("DUVAR", layers);
        Assert.Contains("Layer7", layers);
        Assert.Equal(new[] { "ESKI" }, HygieneAudit.UnusedBlockCandidates(t.Blocks, e));
        // A reference that sits only on a preview layer does not count as use, so ESKI stays a
        // purge candidate.
        var onlyPreviewUse = new[] { K.Block("P", "ESKI", 0, 0, layer: "_AI_PREVIEW_X") };
        Assert.Contains("ESKI", HygieneAudit.UnusedBlockCandidates(t.Blocks, onlyPreviewUse));
        // The backup prefix is matched without regard to case, so a lowercase backup block is
        // never offered for purging.
        Assert.DoesNotContain("_ai_backup_kapi", HygieneAudit.UnusedBlockCandidates(
            [new BlockDefInfo("_ai_backup_kapi", false, 1, 0, "", 1, 1)], []));
        Assert.Equal(new[] { "CENTER" }, HygieneAudit.UnusedLinetypeCandidates(e, t.Layers, t.Linetypes));
        // A layer's linetype counts as use regardless of case, so CENTER, written as center on a
        // layer, is not a candidate.
        Assert.Empty(HygieneAudit.UnusedLinetypeCandidates(e, [K.Layer("L", linetype: "center")], t.Linetypes.Where(l => l != "DASHED").ToList()));
    }
}
