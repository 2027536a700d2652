/*
 * Pins the behaviour of small helpers one input/output pair at a time: colour names, approval
 * tokens, attribute planning, blank-image detection, request parsing, naming rules and unit,
 * bounds and update arithmetic. Most checks are single calls with no shared state. The
 * ApprovalGate and IndexStaleness tests instead keep one instance across assertions, so their
 * order matters: a token's second validation and a rebuild check after MarkChanged depend on the
 * calls before them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NetTopologySuite.Geometries;

namespace CadCore.Tests;

/// <summary>Jobs that are a single pure call: names, tokens, parsers, small geometry.</summary>
public class SmallJobsTests
{
    [Fact]
    public void AciColor_NamesWhatTheUserSees()
    {
        Assert.Equal("red", AciColor.Name(1));
        // An index with no colour name falls back to "ACI" plus the number.
        Assert.Equal("ACI 42", AciColor.Name(42));
        // ByBlock is reported as itself even when a layer colour (3) is supplied.
        Assert.Equal("ByBlock", AciColor.Describe(AciColor.ByBlock, 3));
        // ByLayer resolves through the given layer colour, 3 here, to its name; with a null layer
        // colour (next line) it stays "ByLayer".
        Assert.Equal("green", AciColor.Describe(AciColor.ByLayer, 3));
        Assert.Equal("ByLayer", AciColor.Describe(AciColor.ByLayer, null));
        Assert.Equal("blue", AciColor.Describe(5, 1));
    }

    [Fact]
    public void ApprovalGate_MintedTokenValidatesOnce()
    {
        var gate = new ApprovalGate("session-key");
        // Minting with the gate's own key yields a token this gate accepts; the nonce prefix
        // "ign_" is what marks it as a lint override in the next assertions.
        var token = ApprovalGate.Mint("session-key", "ign_n1");
        Assert.True(gate.Validate(token).Ok);
        Assert.True(ApprovalGate.IsLintOverride(token));
        Assert.False(ApprovalGate.IsLintOverride(ApprovalGate.Mint("session-key", "n2")));
        // A successful validation consumes the nonce, so the same token fails the second time.
        Assert.Equal("Approval token already used.", gate.Validate(token).Reason);
    }

    [Fact]
    public void ApprovalGate_RefusesMissingMalformedAndForgedTokens()
    {
        var gate = new ApprovalGate("session-key");
        // A whitespace-only token counts as missing; a dot with nothing on one side counts as
        // malformed.
        Assert.Equal("Missing approval token.", gate.Validate(" ").Reason);
        Assert.Equal("Malformed approval token.", gate.Validate(".abc").Reason);
        Assert.Equal("Malformed approval token.", gate.Validate("abc.").Reason);
        // A token signed with a different key fails on its signature rather than its shape.
        Assert.Equal("Invalid approval token signature.", gate.Validate(ApprovalGate.Mint("other-key", "n1")).Reason);
        // A forged try does not burn the nonce: the real token for it still passes.
        Assert.True(gate.Validate(ApprovalGate.Mint("session-key", "n1")).Ok);
    }

    [Fact]
    public void AttributeSeeder_PlansEveryTagAndNamesWhatCannotBeSet()
    {
        // Three definitions: one with a default, one constant, one with no default.
        var defs = new[] { new AttDefSeed("NO", "1"), new AttDefSeed("SABIT", "x", Constant: true), new AttDefSeed("AD") };
        // The lowercase "no" key still reaches tag NO, so keys match tags regardless of case;
        // "YOK" names no tag at all.
        var (attribs, unresolved) = AttributeSeeder.Plan(defs, new Dictionary<string, string> { ["no"] = "7", ["SABIT"] = "y", ["YOK"] = "z" });
        // Planned attributes keep definition order, the constant tag is left out, and a tag
        // without a supplied value or default gets an empty string.
        Assert.Equal(new[] { new AttribToCreate("NO", "7"), new AttribToCreate("AD", "") }, attribs);
        Assert.Equal(2, unresolved.Count);
        Assert.Contains("SABİT", unresolved[0]);
        // The unknown-tag message lists the settable tags alphabetically, leaving out the constant
        // one.
        Assert.Equal("'YOK': bu blokta böyle bir attribute yok (mevcut olanlar: AD, NO).", unresolved[1]);
    }

    [Fact]
    public void BlankImageCheck_UniformUnlessContentSpreads()
    {
        // 20000 pixels, all pure white.
        var white = Enumerable.Repeat(0xFFFFFF, 20000).ToList();
        Assert.True(BlankImageCheck.IsUniform(white));
        white[0] = 0xFDFDFD; // anti-aliased, within tolerance
        Assert.True(BlankImageCheck.IsUniform(white));
        // Black on every 100th pixel is 1% off-colour, which counts as content.
        var content = white.Select((c, i) => i % 100 == 0 ? 0x000000 : c).ToList();
        Assert.False(BlankImageCheck.IsUniform(content));
        // A blank paper render as measured: about 99.85% on the paper colour, the rest dark text.
        var paper = white.Select((c, i) => i % 2000 < 3 ? 0x000000 : c).ToList();
        Assert.True(BlankImageCheck.IsUniform(paper));
        // An empty pixel list is treated as uniform.
        Assert.True(BlankImageCheck.IsUniform(Array.Empty<int>()));
    }

    [Fact]
    public void BlockEditorGuard_RejectsWritesOnlyWhileEditorIsOpen()
    {
        // Lowercase "draw" is still caught, so command names are matched regardless of case.
        var r = BlockEditorGuard.Rejection("draw", true);
        Assert.NotNull(r);
        // The rejection object serializes with a status of "error".
        Assert.Contains("\"status\":\"error\"", JsonSerializer.Serialize(r));
        Assert.Null(BlockEditorGuard.Rejection("Draw", false));
        Assert.Null(BlockEditorGuard.Rejection("GetOverview", true));
        Assert.False(BlockEditorGuard.IsGuarded(null));
    }

    [Fact]
    public void BridgeEnvelope_ParsesRequestLinesAndWrapsErrors()
    {
        // functionParams comes back as its raw JSON text, not as parsed values.
        Assert.True(BridgeEnvelope.TryParseRequest("{\"functionName\":\"Draw\",\"functionParams\":{\"a\":1}}", out var name, out var ps));
        Assert.Equal("Draw", name);
        Assert.Equal("{\"a\":1}", ps);
        // A null functionParams is normalized to an empty object "{}".
        Assert.True(BridgeEnvelope.TryParseRequest("{\"functionName\":\"Ping\",\"functionParams\":null}", out _, out ps));
        Assert.Equal("{}", ps);
        // Rejected: empty input, non-JSON, a non-object root, a missing name, an empty name and a
        // non-string name.
        foreach (var bad in new[] { "", "not json", "[1]", "{\"functionParams\":{}}", "{\"functionName\":\"\"}", "{\"functionName\":5}" })
            Assert.False(BridgeEnvelope.TryParseRequest(bad, out _, out _));

        // Error wraps the message twice: the outer object carries a numeric status of 1, and its
        // content is itself a JSON string holding an error field.
        using var doc = JsonDocument.Parse(BridgeEnvelope.Error("boom"));
        Assert.Equal(1, doc.RootElement.GetProperty("status").GetInt32());
        using var inner = JsonDocument.Parse(doc.RootElement.GetProperty("content").GetString()!);
        Assert.Equal("boom", inner.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void BridgeTimeouts_InteractiveToolsGetTheLongWindow()
    {
        // Only the exact-case name gets the 300000 ms window; other casings and null get 30000 ms.
        Assert.Equal(300_000, BridgeTimeouts.ForCommand("RequestUserApproval"));
        Assert.Equal(30_000, BridgeTimeouts.ForCommand("requestuserapproval"));
        Assert.Equal(30_000, BridgeTimeouts.ForCommand(null));
    }

    [Fact]
    public void CatalogBlockNaming_TagsOnlyOnARealClash()
    {
        Assert.Equal("cizgen:ab12", CatalogBlockNaming.Tag("ab12"));
        Assert.Null(CatalogBlockNaming.Tag(" "));
        // An existing block carrying a different tag counts as a clash, so the id is appended
        // after an underscore.
        Assert.Equal("Door_ab12", CatalogBlockNaming.ResolveName("Door", "ab12", true, "cizgen:zz"));
        // An existing block already tagged with this id is reused under its plain name.
        Assert.Equal("Door", CatalogBlockNaming.ResolveName("Door", "ab12", true, "cizgen:ab12"));
        Assert.Equal("Door", CatalogBlockNaming.ResolveName("Door", "ab12", false, null));
        // With an empty id no suffix is added even when the block exists.
        Assert.Equal("Door", CatalogBlockNaming.ResolveName("Door", "", true, null));
    }

    [Fact]
    public void ExceptionDialogFilter_MatchesOnlyThePaletteThemeCrash()
    {
        const string frame = "   at Autodesk.AutoCAD.Windows.AcMgPaletteSet.ThemeModified(Object cookie)";
        // Suppression needs both a NullReferenceException and a frame in the palette set's
        // ThemeModified; either one alone is not enough.
        Assert.True(ExceptionDialogFilter.IsPaletteThemeCrash("System.NullReferenceException", frame));
        Assert.False(ExceptionDialogFilter.IsPaletteThemeCrash("System.InvalidOperationException", frame));
        Assert.False(ExceptionDialogFilter.IsPaletteThemeCrash("System.NullReferenceException", "   at Foo.Bar()"));
        // A freshly constructed exception has no stack trace, so it does not match.
        Assert.False(ExceptionDialogFilter.ShouldSuppress(new NullReferenceException()));
    }

    [Fact]
    public void HandleUtil_ParsesHexHandles()
    {
        Assert.Equal(0x2A7F, HandleUtil.Parse("2A7F"));
        // Parsing is hexadecimal and accepts lowercase digits.
        Assert.True(HandleUtil.TryParse("ff", out var v) && v == 255);
        Assert.False(HandleUtil.TryParse("", out _));
        Assert.False(HandleUtil.TryParse("zz", out _));
        // A "0x" prefix is not accepted: Parse throws FormatException on it.
        Assert.Throws<FormatException>(() => HandleUtil.Parse("0x1"));
    }

    [Fact]
    public void IndexStaleness_RebuildsOnlyForItsOwnChangedDrawing()
    {
        var s = new IndexStaleness();
        Assert.True(s.NeedsRebuild("doc", hasIndex: false));
        s.MarkBuilt("doc");
        // Drawing names match regardless of case, so "DOC" hits the index built for "doc".
        Assert.False(s.NeedsRebuild("DOC", hasIndex: true));
        // The index belongs to one drawing; asking for any other drawing needs a rebuild.
        Assert.True(s.NeedsRebuild("other", hasIndex: true));
        // A change to a drawing that has no built index leaves the index clean.
        s.MarkChanged("other");
        Assert.False(s.IsDirty);
        s.MarkChanged("Doc");
        Assert.True(s.NeedsRebuild("doc", hasIndex: true));
        // During a write the rebuild is held back even though the index is dirty.
        Assert.False(s.NeedsRebuild("doc", hasIndex: true, insideWrite: true));
    }

    [Fact]
    public void MTextStripper_LeavesPlainText()
    {
        // Raw text holds a font group, a paragraph break, a height code, a stacked fraction, the
        // diameter and degree codes, a non-breaking space, escaped backslash and braces, and
        // underline on/off.
        var raw = "{\\fArial|b0|i0;Kat Planı}\\P\\H2.5x;Ölçek \\S1^2; %%c50 %%d\\~\\\\ \\{x\\} \\Lalt\\l";
        // Font and height codes vanish, \P becomes a newline, the stack 1^2 becomes 1/2, %%c and
        // %%d become Ø and °, \~ becomes a space, and escaped characters come out literally.
        Assert.Equal("Kat Planı\nÖlçek 1/2 Ø50 ° \\ {x} alt", MTextStripper.Strip(raw));
        Assert.Equal("", MTextStripper.Strip(null));
    }

    [Fact]
    public void MTextGeometry_TightBboxFollowsAttachment()
    {
        // Point (10, 20), width 20, height 5; attachment 1 hangs the box right and down from the
        // point: x 10..30, y 15..20.
        Assert.Equal(new Envelope(10, 30, 15, 20), MTextGeometry.TightBbox(10, 20, 20, 5, 1));
        // Attachment 5 centres the box on the point: x 0..20, y 17.5..22.5.
        Assert.Equal(new Envelope(0, 20, 17.5, 22.5), MTextGeometry.TightBbox(10, 20, 20, 5, 5));
        // Attachment 9 puts the box left and up from the point: x -10..10, y 20..25.
        Assert.Equal(new Envelope(-10, 10, 20, 25), MTextGeometry.TightBbox(10, 20, 20, 5, 9));
    }

    [Fact]
    public void MeasureCalc_DistanceAndAngleFromFirstToSecond()
    {
        // From (1, 1) to (1, -2): dx 0, dy -3, distance 3, and a straight-down direction is
        // reported as 270 rather than -90.
        var r = MeasureCalc.Between(1, 1, 1, -2);
        Assert.Equal(("ok", 3.0, 0.0, -3.0, 270.0), (r.Status, r.Distance, r.Dx, r.Dy, r.AngleDeg));
    }

    [Fact]
    public void PreviewLayer_PrefixRoundTripsAndAppearanceKeepsFirstSave()
    {
        var p = PreviewLayer.ToPreview("DUVAR");
        Assert.True(PreviewLayer.IsPreview(p));
        Assert.Equal("DUVAR", PreviewLayer.ToReal(p));
        Assert.Equal("DUVAR", PreviewLayer.ToReal("DUVAR"));
        // Only prefixed names are returned, sorted; the uppercase "_AI_PREVIEW_A" is expected to
        // be absent from the result.
        Assert.Equal(new[] { "_AI_PREVIEW_a", "_AI_PREVIEW_b" },
            PreviewLayer.OrphanLayers(new[] { "_AI_PREVIEW_b", "x", "_AI_PREVIEW_a", "_AI_PREVIEW_A" }));

        var current = new PreviewAppearance(PreviewMarkContract.PreviewColorIndex, PreviewMarkContract.PreviewLinetype, 0x00FF00);
        // An appearance that was already saved is kept as the same instance over the current one.
        Assert.Same(PreviewMarkContract.Default, PreviewMarkContract.AppearanceToSave(PreviewMarkContract.Default, current));
        // With nothing saved yet, the current appearance is the one to save.
        Assert.Same(current, PreviewMarkContract.AppearanceToSave(null, current));
    }

    [Fact]
    public void RenderBoundsCalc_WindowsAndMediaChoice()
    {
        // Reversed x corners come out ordered, and a zero height widens to the width about the
        // same centre: 0..0 becomes -5..5.
        Assert.Equal(new RenderBounds(0, -5, 10, 5), RenderBoundsCalc.NormalizePlottable(10, 0, 0, 0));
        // A box with no size at all becomes a 1-by-1 square centred on the point.
        Assert.Equal(new RenderBounds(2.5, 2.5, 3.5, 3.5), RenderBoundsCalc.NormalizePlottable(3, 3, 3, 3));
        // Each side grows by 10% of its extent: 100 wide gives 10 on each side, 10 high gives 1.
        Assert.Equal(new RenderBounds(-10, -1, 110, 11), RenderBoundsCalc.Expand(100, 10, 0, 0, 0.1));
        Assert.Equal((1600.0, 1200.0), RenderBoundsCalc.ParsePixelMedia("PNG (1600.00 x 1200.00 Pixels)"));
        Assert.Null(RenderBoundsCalc.ParsePixelMedia("A4"));
        var media = new[] { "A4", "(4000 x 3000 Pixels)", "(1600 x 1200 Pixels)", "(2000 x 500 Pixels)" };
        // A square target picks 1600x1200 over both the larger 4:3 sheet and the 4:1 sheet.
        Assert.Equal("(1600 x 1200 Pixels)", RenderBoundsCalc.PickBestFitMedia(media, 100, 100));
        // A 4:1 target picks the 4:1 sheet.
        Assert.Equal("(2000 x 500 Pixels)", RenderBoundsCalc.PickBestFitMedia(media, 400, 100));
        // A list holding only the 4000x3000 sheet yields no pick for a 1-by-1 target.
        Assert.Null(RenderBoundsCalc.PickBestFitMedia(new[] { "(4000 x 3000 Pixels)" }, 1, 1));
    }

    [Fact]
    public void FocusViewCalc_PadsAroundTheTarget()
    {
        // A 4-by-0.2 target centred at (2, 5) becomes a 10-by-1 window about the same centre.
        Assert.Equal(new RenderBounds(-3, 4.5, 7, 5.5), FocusViewCalc.ViewWindow(new RenderBounds(0, 4.9, 4, 5.1)));
        // A bare point gets a 2.5-unit square window centred on it.
        Assert.Equal(new RenderBounds(-0.25, -0.25, 2.25, 2.25), FocusViewCalc.ViewWindow(new RenderBounds(1, 1, 1, 1)));
        // Union takes the smaller minimum and larger maximum on each axis.
        Assert.Equal(new RenderBounds(-1, 0, 5, 8), FocusViewCalc.Union(new RenderBounds(0, 0, 5, 2), new RenderBounds(-1, 3, 2, 8)));
    }

    [Fact]
    public void UnitsMap_ResolvesInsunits()
    {
        // Code 0, unitless, falls back to "mm" with the flag set.
        Assert.Equal(("mm", true), UnitsMap.Resolve(0));
        Assert.Equal(("Millimeters", false), UnitsMap.Resolve(4));
        Assert.Equal(("Parsecs", false), UnitsMap.Resolve(20));
        // A code outside the table comes back as its number in text.
        Assert.Equal(("21", false), UnitsMap.Resolve(21));
    }

    [Fact]
    public void UpdateStaging_ValidatesAndStagesTheInstaller()
    {
        Assert.True(UpdateStaging.IsValidInstallerUrl("https://example.invalid/setup.exe"));
        // Only https addresses are accepted.
        Assert.False(UpdateStaging.IsValidInstallerUrl("http://example.invalid/setup.exe"));
        Assert.Equal("Ixlatia-Setup-1.11.4.exe", UpdateStaging.InstallerFileName("1.11.4"));
        // Slashes and backslashes become underscores, and the leading dots are removed.
        Assert.Equal("Ixlatia-Setup-__x.exe", UpdateStaging.InstallerFileName("../\\x"));
        // A version that leaves nothing usable falls back to "unknown".
        Assert.Equal("Ixlatia-Setup-unknown.exe", UpdateStaging.InstallerFileName(".."));
        // The root comparison ignores case, so a path under ProgramData selects the all-users
        // scope.
        Assert.Equal("/ALLUSERS", UpdateStaging.InstallScopeFlag(@"C:\ProgramData\App\a.dll", @"c:\programdata"));
        Assert.Equal("/CURRENTUSER", UpdateStaging.InstallScopeFlag(@"C:\Users\u\a.dll", @"C:\ProgramData"));
        // The path is wrapped in single quotes, with an embedded single quote doubled.
        Assert.Contains("'C:\\it''s\\s.exe'", UpdateStaging.BuildWatchdogArguments("C:\\it's\\s.exe", "/ALLUSERS"));
        var bytes = Encoding.ASCII.GetBytes("abc");
        var hex = Convert.ToHexString(SHA256.HashData(bytes));
        // The expected value is the uppercase hex SHA-256 of the bytes.
        Assert.True(UpdateStaging.ChecksumOkay(hex, bytes));
        Assert.True(UpdateStaging.ChecksumOkay("", bytes));
        Assert.False(UpdateStaging.ChecksumOkay(new string('0', 64), bytes));
    }
}
