/*
 * Runs a set of deterministic geometry checks over newly drawn CAD entities and returns the
 * violations sorted, with a per-severity summary. Check calls each enabled rule in turn and
 * appends its lazily produced violations to one list. The dangling-endpoint and overlap rules
 * share one NetTopologySuite geometry list, built once from the subject merged with the context.
 * Collisions are delegated to CollisionChecker. ToDto flattens the result into strings for
 * serialization.
 */
using System.Globalization;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Valid;

namespace CadCore;

/// <summary>
/// Rule-based (NOT LLM) deterministic draw-quality checks ("geometric unit test"):
/// degenerate geometry, duplicates, self-intersection, (delegated) collisions,
/// dangling endpoints, overlaps, unclosed polygons, off-grid. NTS-based; same
/// input → same violations, sorted for determinism.
///
/// Quick Start / Örnek:
/// <code>
/// DrawLintResult result = DrawLint.Check(newEntities, model.Entities);
/// foreach (var v in result.Violations)
/// {
///     Console.WriteLine($"{v.Severity}/{v.Rule}: {v.Message}");
/// }
/// </code>
/// </summary>
public static class DrawLint
{
    /// <summary>
    /// Entry point. `subject` = AI's new entities (findings restricted to these).
    /// `context` = existing drawing for cross-entity rules (collision, dangling,
    /// overlap); pass null if unavailable — the collision check then skips.
    /// </summary>
    /// <example>
    /// <code>DrawLintResult r = DrawLint.Check(newEntities, model.Entities);</code>
    /// </example>
    public static DrawLintResult Check(
        IReadOnlyList<CadEntity> subject,
        IReadOnlyList<CadEntity>? context = null,
        DrawLintOptions? options = null)
    {
        // A null options argument means every default applies, including Only being null, so all
        // rules run.
        var opt = options ?? new DrawLintOptions();
        var vs = new List<LintViolation>();
        if (Enabled(opt, LintRule.DegenerateGeometry)) vs.AddRange(Degenerate(subject, opt));
        if (Enabled(opt, LintRule.DuplicateEntity)) vs.AddRange(Duplicates(subject));
        if (Enabled(opt, LintRule.SelfIntersection)) vs.AddRange(SelfIntersections(subject));
        // Collision checking needs three things: the CheckCollisions flag, the rule being enabled
        // and a non-empty context. If any is missing it is skipped with no violation or notice.
        if (opt.CheckCollisions && Enabled(opt, LintRule.Collision) && context != null && context.Count > 0)
            vs.AddRange(Collisions(subject, context));
        // The merged geometry list is built only when the subject is non-empty and at least one of
        // its two consumers is enabled. This keeps empty calls from converting the whole context.
        if (subject.Count > 0 && (Enabled(opt, LintRule.DanglingEndpoint) || Enabled(opt, LintRule.OverlappingEntity)))
        {
            // Subject entities come first in the merge, so when a handle appears in both lists the
            // subject's version is the one measured against.
            var geoms = BuildGeoms(MergeByHandle(subject, context));
            if (Enabled(opt, LintRule.DanglingEndpoint)) vs.AddRange(DanglingEndpoints(subject, geoms, opt));
            if (Enabled(opt, LintRule.OverlappingEntity)) vs.AddRange(Overlaps(subject, geoms, opt));
        }
        if (Enabled(opt, LintRule.UnclosedPolygon)) vs.AddRange(Unclosed(subject, opt));
        // A grid step must be configured; OffSnap also returns nothing when that step is zero or
        // negative.
        if (opt.GridStep != null && Enabled(opt, LintRule.OffSnap)) vs.AddRange(OffSnap(subject, opt));

        // Sort: severity desc, rule, first handle — deterministic for the wire.
        vs.Sort((a, b) =>
        {
            // Severity order follows the enum's CompareTo, so the order of LintSeverity members
            // decides which severity comes first.
            int c = a.Severity.CompareTo(b.Severity);
            if (c != 0) return c;
            c = a.Rule.CompareTo(b.Rule);
            if (c != 0) return c;
            // Ties go to an ordinal comparison of the first handle; a violation with no handles
            // compares as the empty string and sorts ahead of the others.
            return string.CompareOrdinal(a.Handles.FirstOrDefault() ?? "", b.Handles.FirstOrDefault() ?? "");
        });

        int errors = vs.Count(v => v.Severity == LintSeverity.Error);
        int warnings = vs.Count(v => v.Severity == LintSeverity.Warning);
        int infos = vs.Count(v => v.Severity == LintSeverity.Info);
        // Clean ignores Info findings: a result with only infos still counts as clean. The status
        // is always "ok".
        var summary = new LintSummary(errors, warnings, infos, errors == 0 && warnings == 0);
        return new DrawLintResult("ok", vs.ToArray(), summary);
    }

    /// <summary>
    /// Only acts as a whitelist; when it is null every rule counts as enabled.
    /// </summary>
    private static bool Enabled(DrawLintOptions opt, LintRule rule) =>
        opt.Only == null || opt.Only.Contains(rule);

    /// <summary>
    /// Rules are sent by enum name and severities are lower-cased, e.g. LintSeverity.Warning
    /// becomes "warning".
    /// </summary>
    public static DrawLintDto ToDto(DrawLintResult r) => new(
        r.Status,
        new LintSummaryDto(r.Summary.Errors, r.Summary.Warnings, r.Summary.Infos, r.Summary.Clean),
        r.Violations.Select(v => new LintViolationDto(
            v.Rule.ToString(), v.Severity.ToString().ToLowerInvariant(), v.Handles, v.At, v.Message, v.Measure)).ToArray());

    // ---- rules ----

    private static IEnumerable<LintViolation> Degenerate(IReadOnlyList<CadEntity> subject, DrawLintOptions opt)
    {
        foreach (var e in subject)
        {
            // Non-finite coordinates are checked first so the radius and distance tests below
            // never compare NaN. The continue keeps each entity to at most one degenerate finding.
            if (!AllFinite(e))
            {
                yield return new LintViolation(LintRule.DegenerateGeometry, LintSeverity.Error,
                    new[] { e.Handle }, null,
                    $"Geçersiz koordinat (NaN/sonsuz) içeren {TypeName(e.Type)} ({e.Handle}). Sil ve yeniden çiz.");
                continue;
            }
            // Arcs and circles whose radius is below Eps are flagged, and the rounded radius is
            // reported as the measure. An entity with no radius passes this test.
            if (e.Type is CadEntityType.Circle or CadEntityType.Arc && e.Radius is double rr && rr < opt.Eps)
            {
                yield return new LintViolation(LintRule.DegenerateGeometry, LintSeverity.Error,
                    new[] { e.Handle }, ToXY(e.Center),
                    $"Sıfır yarıçaplı {TypeName(e.Type)} ({e.Handle}). Geçerli bir yarıçap ver veya sil.", Geo.Round(rr));
                continue;
            }
            if (IsLinear(e.Type))
            {
                var pts = e.Points;
                // With points present, the test groups points that lie within Eps of each other;
                // e.g. (0,0), (0,1e-9), (0,0) with Eps 1e-6 form one group, which is fewer than 2,
                // so the line is flagged with its point extent as the measure.
                if (pts is { Length: >= 1 })
                {
                    if (DistinctCoords(pts, opt.Eps) < 2)
                        yield return new LintViolation(LintRule.DegenerateGeometry, LintSeverity.Error,
                            new[] { e.Handle }, ToXY(pts[0]),
                            $"Sıfır uzunlukta {TypeName(e.Type)} ({e.Handle}): tüm noktalar aynı yere düşüyor. Sil veya uçları ayır.",
                            Geo.Round(Extent(pts)));
                }
                else if (BboxDiagonal(e.Bbox) < opt.Eps)
                {
                    // A line entity with no point array falls back to its bounding box: a diagonal
                    // below Eps counts as zero length.
                    yield return new LintViolation(LintRule.DegenerateGeometry, LintSeverity.Error,
                        new[] { e.Handle }, ToXY(e.Center),
                        $"Sıfır uzunlukta {TypeName(e.Type)} ({e.Handle}). Sil veya uçları ayır.", Geo.Round(BboxDiagonal(e.Bbox)));
                }
            }
        }
    }

    private static IEnumerable<LintViolation> Duplicates(IReadOnlyList<CadEntity> subject)
    {
        // Entities are grouped by their canonical geometric key, compared ordinally. Entities with
        // equal keys count as exact duplicates.
        var groups = new Dictionary<string, List<CadEntity>>(StringComparer.Ordinal);
        foreach (var e in subject)
        {
            var key = CanonicalKey(e);
            // Types that CanonicalKey does not handle, such as hatches or splines, are never
            // reported as duplicates.
            if (key == null) continue;
            if (!groups.TryGetValue(key, out var g)) groups[key] = g = new List<CadEntity>();
            g.Add(e);
        }
        foreach (var g in groups.Values)
        {
            // One violation per group lists every handle in it, uses the group size as the measure
            // and is placed at the first member's representative point.
            if (g.Count < 2) continue;
            var handles = g.Select(x => x.Handle).ToArray();
            var e = g[0];
            yield return new LintViolation(LintRule.DuplicateEntity, LintSeverity.Error, handles, RepPoint(e),
                $"{g.Count} adet birebir mükerrer {TypeName(e.Type)} üst üste: " +
                $"{string.Join(", ", handles)}. Birini bırak, diğerlerini sil.", g.Count);
        }
    }

    private static IEnumerable<LintViolation> SelfIntersections(IReadOnlyList<CadEntity> subject)
    {
        foreach (var e in subject)
        {
            // Only entities that CadGeo turns into a Polygon are validated; all others are skipped
            // here.
            if (CadGeo.ToGeometry(e) is not Polygon poly) continue;
            var op = new IsValidOp(poly);
            if (!op.IsValid)
            {
                // Any invalidity IsValidOp finds is reported under this rule. It is placed at
                // NTS's error coordinate when one is given, else at the entity's first point or
                // center.
                double[] at = op.ValidationError?.Coordinate is { } c ? ToXY(c) : RepPoint(e);
                yield return new LintViolation(LintRule.SelfIntersection, LintSeverity.Error,
                    new[] { e.Handle }, at,
                    $"Kendini kesen kapalı kontur ({e.Handle}): köşe sırası konturu çaprazlıyor. " +
                    $"Köşelerin sırasını düzelt (alan/dolgu aksi halde geçersiz).");
            }
        }
    }

    private static IEnumerable<LintViolation> Collisions(IReadOnlyList<CadEntity> subject, IReadOnlyList<CadEntity> context)
    {
        // Each collision becomes one warning naming both the new handle and the existing handle it
        // hits.
        var r = CollisionChecker.Check(subject, context);
        foreach (var c in r.Collisions)
            yield return new LintViolation(LintRule.Collision, LintSeverity.Warning,
                new[] { c.Handle, c.AgainstHandle }, c.At,
                $"Çakışma: {c.Handle}, mevcut {c.AgainstHandle} ile kesişiyor. Kasıtlı değilse konumu düzelt.");
    }

    private static IEnumerable<LintViolation> DanglingEndpoints(
        IReadOnlyList<CadEntity> subject, List<(CadEntity E, Geometry G)> geoms, DrawLintOptions opt)
    {
        // Pair keys make a pair report once, even if both ends of a line, or both entities of the
        // pair, fall near each other.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in subject)
        {
            // Closed and non-linear entities have no free ends, so only open lines and polylines
            // are examined.
            if (!IsLinear(e.Type) || e.Closed) continue;
            var pts = e.Points;
            if (pts is not { Length: >= 2 }) continue;
            foreach (var end in new[] { pts[0], pts[^1] })
            {
                var p = CadGeo.Point(end.X, end.Y);
                double best = double.MaxValue;
                string? bestH = null;
                // The distance is to the nearest point anywhere on each other geometry, not just
                // to its endpoints. Only the single nearest neighbour is considered.
                foreach (var (o, g) in geoms)
                {
                    if (o.Handle == e.Handle) continue;
                    double d = g.Distance(p);
                    if (d < best) { best = d; bestH = o.Handle; }
                }
                // Only gaps in the range (Eps, SnapTol] are reported. Example with Eps 0.001 and
                // SnapTol 0.5: a gap of 0.2 warns, 0.0005 counts as joined, and 2.0 counts as
                // intentionally apart.
                if (bestH == null || best <= opt.Eps || best > opt.SnapTol) continue;
                // PairKey is order-independent, so (A,B) and (B,A) share one entry.
                var pk = PairKey(e.Handle, bestH);
                if (!seen.Add(pk)) continue;
                yield return new LintViolation(LintRule.DanglingEndpoint, LintSeverity.Warning,
                    new[] { e.Handle, bestH }, ToXY(end),
                    $"Kopuk uç: {e.Handle} ucu ile {bestH} arasında {Geo.Round(best)} birim boşluk " +
                    $"(SnapTol={opt.SnapTol}). Kasıtlı değilse uçları birleştir.", Geo.Round(best));
            }
        }
    }

    private static IEnumerable<LintViolation> Overlaps(
        IReadOnlyList<CadEntity> subject, List<(CadEntity E, Geometry G)> geoms, DrawLintOptions opt)
    {
        // The outer loop keeps only subject curves, while the inner loop scans every curve.
        // Subject-to-context and subject-to-subject overlaps are both found, and the seen set
        // reports each pair once.
        var subjectHandles = new HashSet<string>(subject.Select(s => s.Handle), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (ea, ga) in geoms)
        {
            // Only one-dimensional geometry (lines and polylines as curves) takes part; areas and
            // points are ignored.
            if (!subjectHandles.Contains(ea.Handle) || ga.Dimension != Dimension.Curve) continue;
            foreach (var (eb, gb) in geoms)
            {
                if (ea.Handle == eb.Handle || gb.Dimension != Dimension.Curve) continue;
                var pk = PairKey(ea.Handle, eb.Handle);
                if (!seen.Add(pk)) continue;
                var ka = CanonicalKey(ea);
                // Pairs with identical canonical keys are skipped so an exact copy is not also
                // reported as a partial overlap.
                if (ka != null && ka == CanonicalKey(eb)) continue; // exact dupe
                NetTopologySuite.Geometries.Geometry overlap;
                // NTS overlay can throw on numerically awkward input; such a pair is skipped
                // rather than failing the whole check.
                try { overlap = ga.Intersection(gb); }
                catch { continue; }
                // A plain crossing yields a point intersection of dimension 0 and is ignored. Only
                // shared length of dimension 1 counts.
                if (overlap.IsEmpty || overlap.Dimension != Dimension.Curve) continue;
                double len = overlap.Length;
                if (len <= opt.Eps) continue;
                yield return new LintViolation(LintRule.OverlappingEntity, LintSeverity.Warning,
                    new[] { ea.Handle, eb.Handle }, overlap.Coordinate is { } c ? ToXY(c) : null,
                    $"Kısmi örtüşme: {ea.Handle} ile {eb.Handle} {Geo.Round(len)} birim boyunca üst üste biniyor. " +
                    $"Fazlalığı kırp (trim).", Geo.Round(len));
            }
        }
    }

    private static IEnumerable<LintViolation> Unclosed(IReadOnlyList<CadEntity> subject, DrawLintOptions opt)
    {
        foreach (var e in subject)
        {
            // Only polylines not flagged closed are considered; lines and closed polylines pass.
            if (e.Type != CadEntityType.Polyline || e.Closed) continue;
            var pts = e.Points;
            if (pts is not { Length: >= 3 }) continue;
            double gap = pts[0].Distance(pts[^1]);
            // An end gap within SnapTol is taken as an almost-closed outline. Example with SnapTol
            // 0.5: ends at (0,0) and (0,0.1) warn with measure 0.1, and a zero gap warns too,
            // since there is no lower bound here.
            if (gap > opt.SnapTol) continue; // genuinely open line
            yield return new LintViolation(LintRule.UnclosedPolygon, LintSeverity.Warning,
                new[] { e.Handle }, ToXY(pts[0]),
                $"Kapanmayan kontur ({e.Handle}): ilk ve son köşe {Geo.Round(gap)} birim açık ama 'closed' değil. " +
                $"Konturu kapat (aksi halde hatch/alan sızabilir).", Geo.Round(gap));
        }
    }

    private static IEnumerable<LintViolation> OffSnap(IReadOnlyList<CadEntity> subject, DrawLintOptions opt)
    {
        if (opt.GridStep is not { } step || step <= 0) yield break;
        foreach (var e in subject)
        {
            // Each entity yields at most one violation, placed at its point farthest off the grid.
            Coordinate? worst = null;
            double worstOffset = 0;
            foreach (var p in GridCheckPoints(e))
            {
                double off = GridOffset(p, step);
                // A point must be strictly more than GridTol off the grid to count.
                if (off > opt.GridTol && off > worstOffset) { worstOffset = off; worst = p; }
            }
            if (worst != null)
                yield return new LintViolation(LintRule.OffSnap, LintSeverity.Warning,
                    new[] { e.Handle }, ToXY(worst),
                    $"Grid dışı: {e.Handle} bir noktası {step} birimlik grid'e {Geo.Round(worstOffset)} birim uzakta. " +
                    $"Noktaları grid'e oturt.", Geo.Round(worstOffset));
        }
    }

    // Points that must land on the grid: anchors/corners only — never broad geometry
    // (curve sample points, hatch boundaries, text bbox corners).
    private static IEnumerable<Coordinate> GridCheckPoints(CadEntity e)
    {
        // For circles and arcs only the center is checked, since their outline points need not lie
        // on the grid.
        if (e.Type is CadEntityType.Circle or CadEntityType.Arc) { yield return e.Center; yield break; }
        // Other types, and line types without points, contribute no check points and so never
        // warn.
        if (IsLinear(e.Type) && e.Points != null)
            foreach (var p in e.Points) yield return p;
    }

    private static double GridOffset(Coordinate p, double step)
    {
        // The result is the Euclidean distance to the nearest grid node, combining both axis
        // offsets.
        double offX = AxisOffset(p.X, step), offY = AxisOffset(p.Y, step);
        return Math.Sqrt(offX * offX + offY * offY);
    }

    private static double AxisOffset(double v, double step)
    {
        // For example, v = 7.3 and step = 2 give 7.3 % 2 = 1.3 and a result of min(1.3, 0.7) =
        // 0.7. For v = -7.3 the remainder is -1.3, and Abs gives the same 0.7.
        double m = Math.Abs(v % step);
        return Math.Min(m, step - m);
    }

    // ---- helpers ----

    private static List<(CadEntity E, Geometry G)> BuildGeoms(IEnumerable<CadEntity> entities)
    {
        var list = new List<(CadEntity, Geometry)>();
        foreach (var e in entities)
        {
            var g = CadGeo.ToGeometry(e);
            // Entities CadGeo cannot convert are left out, so the later rules never see them.
            if (g != null) list.Add((e, g));
        }
        return list;
    }

    private static List<CadEntity> MergeByHandle(IReadOnlyList<CadEntity> subject, IReadOnlyList<CadEntity>? context)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var outList = new List<CadEntity>();
        foreach (var s in subject)
            if (ids.Add(s.Handle)) outList.Add(s);
        if (context != null)
            foreach (var e in context)
                if (ids.Add(e.Handle)) outList.Add(e);
        return outList;
    }

    /// <summary>
    /// Example: ("B7","A2") and ("A2","B7") both give "A2|B7".
    /// </summary>
    private static string PairKey(string a, string b) =>
        string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;

    // Canonical geometric key for exact-duplicate detection.
    private static string? CanonicalKey(CadEntity e)
    {
        switch (e.Type)
        {
            case CadEntityType.Circle:
            case CadEntityType.Arc:
                if (e.Radius is not { } rr) return null;
                // The snapshot holds no arc angles, so an arc keys under its own "ARC" prefix with
                // its bbox size, which changes with the span: an arc never groups with a circle, nor
                // with an arc of other angles, unless both cover the full circle's bbox.
                return e.Type == CadEntityType.Arc
                    ? $"ARC|{Key(e.Center)}|{KeyNum(rr)}|{KeyNum(e.Bbox.Width)},{KeyNum(e.Bbox.Height)}"
                    : $"CIR|{Key(e.Center)}|{KeyNum(rr)}";
            case CadEntityType.Line:
            case CadEntityType.Polyline:
            {
                // Lines and polylines share the "PL" prefix, so a line and an open two-point
                // polyline with the same ends get the same key. Taking the smaller of the forward
                // and reversed sequences makes direction irrelevant; e.g. (0,0)->(1,0) and
                // (1,0)->(0,0) both key as "0,0;1,0".
                if (e.Points is not { Length: >= 2 } pts) return null;
                string fwd = string.Join(";", pts.Select(Key));
                string rev = string.Join(";", pts.Reverse().Select(Key));
                string seq = string.CompareOrdinal(fwd, rev) <= 0 ? fwd : rev;
                return $"PL|{(e.Closed ? 1 : 0)}|{seq}";
            }
            case CadEntityType.DBText:
            case CadEntityType.MText:
                // Text keys use only the insertion center and the content; other text properties
                // do not separate keys.
                return $"TXT|{Key(e.Center)}|{e.TextContent}";
            default:
                return null;
        }
    }

    private static bool IsLinear(CadEntityType t) => t is CadEntityType.Line or CadEntityType.Polyline;

    private static bool AllFinite(CadEntity e)
    {
        // The radius is checked only when one is set.
        if (e.Radius is double r && !double.IsFinite(r)) return false;
        if (e.Points != null)
            foreach (var p in e.Points)
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) return false;
        // The center is checked for every entity, including line types.
        return double.IsFinite(e.Center.X) && double.IsFinite(e.Center.Y);
    }

    private static int DistinctCoords(Coordinate[] pts, double eps)
    {
        var distinct = new List<Coordinate>();
        foreach (var p in pts)
            if (!distinct.Any(q => q.Distance(p) <= eps)) distinct.Add(p);
        return distinct.Count;
    }

    private static double Extent(Coordinate[] pts)
    {
        // The extent is the diagonal of the points' bounding box; it serves as the measure in the
        // zero-length message.
        double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
        double maxX = pts.Max(p => p.X), maxY = pts.Max(p => p.Y);
        double dx = maxX - minX, dy = maxY - minY;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double BboxDiagonal(NetTopologySuite.Geometries.Envelope env)
    {
        double w = env.Width, h = env.Height;
        return Math.Sqrt(w * w + h * h);
    }

    private static double[] RepPoint(CadEntity e)
    {
        var pts = e.Points;
        // The first vertex is preferred over the center as a location, so line types point at
        // their start.
        return pts is { Length: >= 1 } ? ToXY(pts[0]) : ToXY(e.Center);
    }

    private static double[] ToXY(Coordinate c) => new[] { Geo.Round(c.X), Geo.Round(c.Y) };

    private static string Key(Coordinate c) => KeyNum(c.X) + "," + KeyNum(c.Y);

    private static string KeyNum(double v)
    {
        double r = Geo.Round(v);
        // Negative zero equals zero, so it is replaced with +0. Otherwise -0.0 would print as "-0"
        // and split keys that should match.
        if (r == 0) r = 0.0;
        // Invariant culture keeps "." as the decimal separator on any locale, so keys stay stable.
        return r.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turkish display names used in messages; any type not listed falls back to "nesne".
    /// </summary>
    private static string TypeName(CadEntityType t) => t switch
    {
        CadEntityType.Line => "çizgi",
        CadEntityType.Polyline => "polyline",
        CadEntityType.Circle => "çember",
        CadEntityType.Arc => "yay",
        CadEntityType.Ellipse => "elips",
        CadEntityType.Spline => "spline",
        CadEntityType.DBText or CadEntityType.MText => "metin",
        CadEntityType.Hatch => "tarama",
        CadEntityType.BlockReference => "blok",
        CadEntityType.Dimension => "ölçü",
        CadEntityType.DBPoint => "nokta",
        _ => "nesne",
    };
}
