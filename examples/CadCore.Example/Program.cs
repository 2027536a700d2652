// CadCore example: does a caller's part on a small plan built in code and prints what comes back.
using System.Text.Json;
using CadCore;
using NetTopologySuite.Geometries;

// The first command-line argument, when present, is the PDF path; otherwise the report is written
// to a fixed file name in the working directory.
var outPath = args.Length > 0 ? args[0] : "cadcore-report.pdf";

// Builds a wall-like entity: exactly two points with closed false becomes a Line, and anything
// else, including a closed two-point shape, becomes a Polyline.
static CadEntity Wall(string h, string layer, bool closed, params (double X, double Y)[] p)
{
    var pts = p.Select(q => new Coordinate(q.X, q.Y)).ToArray();
    // The box starts empty and grows point by point, so it ends up exactly the extent of the given
    // points.
    var env = new Envelope();
    foreach (var c in pts) env.ExpandToInclude(c);
    return new CadEntity(h, pts.Length == 2 && !closed ? CadEntityType.Line : CadEntityType.Polyline, layer, env, Points: pts, Closed: closed);
}
// The label box is 800 wide and 250 tall, the same as TextHeight, and its bottom edge is centred
// on the insert point.
static CadEntity Label(string h, string text, double x, double y) =>
    new(h, CadEntityType.DBText, "ETIKET", new Envelope(x - 400, x + 400, y, y + 250), TextContent: text, TextHeight: 250, InsertPoint: [x, y]);
// Each door is a reference to the KAPI block with a 900 by 100 box centred on its insert point,
// the same size as the KAPI definition in the tables below.
static CadEntity Door(string h, double x, double y) =>
    new(h, CadEntityType.BlockReference, "KAPI", new Envelope(x - 450, x + 450, y - 50, y + 50), BlockName: "KAPI", InsertPoint: [x, y], Rotation: 0, Scale: [1, 1]);

// A 10000 by 5000 outline is split at x = 5000 by two wall pieces, leaving a 900-unit gap from y =
// 2000 to 2900 where door 3A sits. 4A and 4B have exactly the same points.
var drawing = new List<CadEntity>
{
    Wall("1A", "DUVAR", true, (0, 0), (10000, 0), (10000, 5000), (0, 5000)),
    Wall("1B", "DUVAR", false, (5000, 0), (5000, 2000)),
    Wall("1C", "DUVAR", false, (5000, 2900), (5000, 5000)),
    Label("2A", "SALON", 2500, 2500),
    Label("2B", "MUTFAK", 7500, 2500),
    Door("3A", 5000, 2450),
    Door("3B", 2000, 0),
    Wall("4A", "MOBILYA", false, (7000, 4000), (9000, 4000)),
    Wall("4B", "MOBILYA", false, (7000, 4000), (9000, 4000)),
};

// The spatial index is built once from the full list and is used only by the overview step.
var index = new CadIndex(drawing);
var overview = OverviewBuilder.Build(index, "mm", false);
// Extents can be null, for example for an empty index, so it falls back to an empty list before
// joining.
Console.WriteLine($"Genel bakış: {overview.EntityCount} nesne, kapsam [{string.Join(", ", overview.Extents ?? [])}], " +
                  $"katmanlar {string.Join(", ", overview.LayerCounts.Select(kv => $"{kv.Key}={kv.Value}"))}, bloklar {string.Join(", ", overview.BlockNames)}");

// Only DUVAR entities bound rooms. The 900-unit gap in the partition is under MaxBridgeGap 1000,
// so the two aligned wall ends can be bridged to close both rooms.
var rooms = RoomFinder.FindEx(drawing, new SpaceOptions(BoundaryLayers: ["DUVAR"], MaxBridgeGap: 1000));
Console.WriteLine($"Mahaller: {rooms.Spaces.Count} (köprü {rooms.BridgesAdded})");
// Areas are in square drawing units, here millimetres, so dividing by 1e6 gives m². For example, a
// 5000 by 5000 room gives 25e6 / 1e6 = 25 m².
foreach (var s in rooms.Spaces) Console.WriteLine($"  {s.Id}: {s.Name} — {s.Area / 1e6:0.##} m²");

// No context list is passed, so the lint checks only these entities against each other.
var lint = DrawLint.Check(drawing);
Console.WriteLine($"Draw lint: {lint.Summary.Errors} hata, {lint.Summary.Warnings} uyarı, temiz={lint.Summary.Clean}");
foreach (var v in lint.Violations) Console.WriteLine($"  {v.Severity}/{v.Rule}: {v.Message}");

// r1 counts KAPI references and expects exactly 2, which 3A and 3B satisfy. r2 needs at least one
// text containing BANYO, and none of the labels has it, so the report shows one failure.
var ruleset = new Ruleset("plan-1", "Plan kuralları", [
    new Rule("r1", "İki kapı var", new IntentCriterion("c1", IntentKind.Count, new IntentFilter(BlockName: "KAPI"), CompareOp.Eq, [2], "")),
    new Rule("r2", "Banyo etiketi var", new IntentCriterion("c2", IntentKind.Exists, new IntentFilter(TextContains: "BANYO"), CompareOp.Ge, [1], "")),
]);
// The lint result is handed in so that criteria depending on lint output can use it.
var report = CheckPass.Run(drawing, ruleset, lint);
Console.WriteLine(JsonSerializer.Serialize(CheckPass.ToDto(report), new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

static LayerInfo Layer(string name, short color) => new(name, color, "Continuous", false, false, false, false);
// Layer1 and layer 0 hold no entities, and DASHED is listed but unused, which gives the hygiene
// audit something to report.
var tables = new DrawingTables(
    [Layer("0", 7), Layer("DUVAR", 1), Layer("ETIKET", 2), Layer("KAPI", 3), Layer("MOBILYA", 4), Layer("Layer1", 7)],
    [new BlockDefInfo("KAPI", false, 3, 0, "", 900, 100)], ["Continuous", "DASHED"], "mm");
// Pattern groups are built from the same entity list that is audited, so their handles match.
var hygiene = HygieneAudit.Run(drawing, tables, PatternGroupBuilder.Build(drawing));
Console.WriteLine("Hijyen bulguları: " + string.Join(", ", hygiene.Findings.Select(f => $"{f.Code} ({string.Join("; ", f.Evidence)})")));

var pdf = PdfReport.Render(new PdfReport.ReportModel
{
    Title = ruleset.Name, DateStr = DateTime.Now.ToString("yyyy-MM-dd"), Total = report.Total,
    Pass = report.Total - report.Failed, Fail = report.Failed,
    Rows = report.Results.Select(r => new PdfReport.ReportRow
    {
        Label = r.Desc, Status = r.Satisfied ? "pass" : "fail", Value = r.Actual?.ToString() ?? "", Message = r.Message,
    }).ToList(),
});
// WriteAllBytes replaces any existing file at the path.
File.WriteAllBytes(outPath, pdf);
Console.WriteLine($"PDF: {outPath} ({pdf.Length} bayt)");
