using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Polygonize;

namespace CadCore;

/// <summary>
/// Spaces — the placeable rooms inside the building. The wall linework is snapped to a common
/// grid, bridges are added across gaps of up to <c>MaxBridgeGap</c>, and the noded network is
/// polygonized; every face becomes a space. Faces smaller than <c>MinFaceArea</c> or thinner
/// than <c>MinFaceWidth</c> are dropped and counted. A space is named after the tallest text
/// label inside it; among labels of equal height the one nearest the face's interior point wins.
/// </summary>
public sealed record SpaceResult(List<Space> Spaces, int BridgesAdded, int FacesTotal, int FacesDropped, int DroppedLabeled = 0, int MultiLabelFaces = 0, int LabelsOutside = 0, IReadOnlyList<string>? MergedLabels = null, IReadOnlyList<string>? MissingBoundaryLayers = null);

public static class RoomFinder
{
    private const int MaxReportedMerges = 8;

    public static List<Space> Find(
        IReadOnlyList<CadEntity> drawing,
        string? boundaryLayer = null)
    {
        // An empty layer name means no filter rather than a filter that matches nothing.
        var opt = new SpaceOptions(boundaryLayer is { Length: > 0 } ? [boundaryLayer] : null);
        return FindEx(drawing, opt).Spaces;
    }

    public static SpaceResult FindEx(IReadOnlyList<CadEntity> drawing, SpaceOptions opt)
    {
        var factory = new GeometryFactory();
        var layers = Set(opt.BoundaryLayers);

        var edges = new List<Geometry>();
        var env = new Envelope();
        foreach (var e in drawing)
        {
            if (e.Type is not (CadEntityType.Line or CadEntityType.Polyline)) continue;
            // The envelope grows before the layer filter, so labels near walls on non-boundary
            // layers still count as inside the drawing and can be reported as outside every face.
            env.ExpandToInclude(e.Bbox); // every wall, to classify labels below
            if (layers != null && !layers.Contains(e.Layer)) continue;
            var g = CadGeo.ToGeometry(e);
            if (g is Polygon poly) edges.Add(poly.ExteriorRing); else if (g is LineString ls) edges.Add(ls);
        }

        if (edges.Count == 0) return new SpaceResult(new(), 0, 0, 0);

        // Snap the linework to a common grid so endpoints that nearly meet coincide before
        // the network is noded and polygonized.
        edges = Weld(edges, opt.SnapTolerance, factory);
        if (edges.Count == 0) return new SpaceResult(new(), 0, 0, 0);
        var bridges = GapBridger.Bridge(edges, opt.MaxBridgeGap, factory);
        var noded = new List<Geometry>(edges); noded.AddRange(bridges);
        Geometry linework;
        // Union nodes all crossings between walls and bridges; the polygonizer needs fully noded
        // linework. A topology failure yields an empty result that still reports the bridge count.
        try { linework = factory.BuildGeometry(noded).Union(); }
        catch (Exception) { return new SpaceResult(new(), bridges.Count, 0, 0); }

        var polygonizer = new Polygonizer();
        polygonizer.Add(linework);

        var nameLayers = Set(opt.NameLayers);
        var labelHandles = new HashSet<string>();
        foreach (var e in drawing)
        {
            if (e.Type is not (CadEntityType.DBText or CadEntityType.MText)) continue;
            if (e.TextContent is not { Length: > 0 }) continue;
            if (nameLayers != null && !nameLayers.Contains(e.Layer)) continue;
            // Text without an insert point falls back to its centre, the same rule the face loop
            // uses.
            var p = e.InsertPoint is { Length: >= 2 } ip ? new Coordinate(ip[0], ip[1]) : new Coordinate(e.Center.X, e.Center.Y);
            if (env.Contains(p)) labelHandles.Add(e.Handle);
        }

        var labelsPlaced = new HashSet<string>();
        var spaces = new List<Space>();
        int n = 0, dropped = 0, droppedLabeled = 0, multiLabel = 0, face = 0;
        var merged = new List<string>();
        foreach (var g in polygonizer.GetPolygons())
        {
            if (g is not Polygon poly) continue;
            n++;
            bool tiny = opt.MinFaceArea > 0 && poly.Area < opt.MinFaceArea;
            // Area is tested first and the erosion only runs when the face passed it, so a face
            // counts once and the costlier buffer is skipped for tiny faces.
            bool thin = !tiny && opt.MinFaceWidth > 0 && IsSliver(poly, opt.MinFaceWidth);
            if (tiny || thin)
            {
                dropped++;
                // A face that IS a placeable room must not vanish by being small: record the
                // loss (and whether it carried a name) so the gap is diagnosable.
                if (labelHandles.Count > 0 && LabelsIn(poly, drawing, labelHandles).Count > 0) droppedLabeled++;
                continue;
            }
            // Ids number only kept faces, so they run space-1, space-2 without gaps whatever was
            // dropped.
            face++;
            var b = poly.EnvelopeInternal;
            Point ip = poly.InteriorPoint;
            string? name = null;
            // Starting nameH at -1 lets a label with missing height (0) still win; the handle
            // tie-break gives the same name for the same drawing regardless of entity order.
            double nameH = -1, nameDist = double.MaxValue;
            string nameHandle = "";
            var namesHere = new List<string>();
            var handles = new List<string>();
            foreach (var e in drawing)
            {
                // Text is located by its insert point, everything else by its centre.
                double lx = e.Center.X, ly = e.Center.Y;
                bool isLabel = e.Type is CadEntityType.DBText or CadEntityType.MText;
                if (isLabel && e.InsertPoint is { Length: >= 2 } at) { lx = at[0]; ly = at[1]; }
                // The envelope test is a cheap reject before the exact point-in-polygon test.
                if (lx < b.MinX || lx > b.MaxX || ly < b.MinY || ly > b.MaxY) continue;
                if (!poly.Contains(CadGeo.Point(lx, ly))) continue;
                handles.Add(e.Handle);
                // Every contained entity is recorded in handles, but only labels from labelHandles
                // can name the space.
                if (isLabel && e.TextContent is { Length: > 0 } label && labelHandles.Contains(e.Handle))
                {
                    namesHere.Add(label);
                    labelsPlaced.Add(e.Handle);
                    double h = e.TextHeight ?? 0.0; // a missing height counts as 0
                    // The tallest label names the space; among equal heights the one closest
                    // to the face's interior point wins, then the lowest handle.
                    double dist = (lx - ip.X) * (lx - ip.X) + (ly - ip.Y) * (ly - ip.Y);
                    bool beats = h > nameH || (h == nameH && (dist < nameDist || (dist == nameDist && string.CompareOrdinal(e.Handle, nameHandle) < 0)));
                    if (beats) { name = label; nameH = h; nameDist = dist; nameHandle = e.Handle; }
                }
            }
            if (namesHere.Count > 1)
            {
                multiLabel++;
                // Only the first MaxReportedMerges samples are kept so the hint text stays
                // bounded; multiLabel still counts all of them.
                if (merged.Count < MaxReportedMerges) merged.Add(string.Join(" + ", namesHere));
            }
            spaces.Add(new Space($"space-{face}", name, poly.ExteriorRing.Coordinates, poly.Area, [.. handles]));
        }
        // A label placed in no kept face, including one inside a dropped face, counts as outside.
        int labelsOutside = labelHandles.Where(h => !labelsPlaced.Contains(h)).Count();
        return new SpaceResult(spaces, bridges.Count, n, dropped, droppedLabeled, multiLabel, labelsOutside, merged, NearestForeignLayers([.. labelHandles.Where(h => !labelsPlaced.Contains(h))], drawing, layers));
    }

    // Non-boundary line layers nearest to the labels that fell in no face, ranked by how many
    // of those labels they are nearest to — reported only.
    private static IReadOnlyList<string> NearestForeignLayers(List<string> orphanHandles, IReadOnlyList<CadEntity> drawing, HashSet<string>? boundary)
    {
        // Without a boundary-layer filter every line layer already took part, so there is no
        // foreign layer to suggest.
        if (orphanHandles.Count == 0 || boundary == null) return Array.Empty<string>();
        var orphan = new HashSet<string>(orphanHandles);
        var votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in drawing)
        {
            if (!orphan.Contains(e.Handle)) continue;
            double lx = e.InsertPoint is { Length: >= 2 } ip ? ip[0] : e.Center.X;
            double ly = e.InsertPoint is { Length: >= 2 } jp ? jp[1] : e.Center.Y;
            string? nearest = null;
            double best = double.MaxValue;
            foreach (var f in drawing)
            {
                if (f.Type is not (CadEntityType.Line or CadEntityType.Polyline) || boundary.Contains(f.Layer)) continue;
                // Distance from the point to the entity's bounding box, zero when inside it; it is
                // compared squared like the naming distance.
                double dx = Math.Max(0, Math.Max(f.Bbox.MinX - lx, lx - f.Bbox.MaxX));
                double dy = Math.Max(0, Math.Max(f.Bbox.MinY - ly, ly - f.Bbox.MaxY));
                double d = dx * dx + dy * dy;
                if (d < best) { best = d; nearest = f.Layer; }
            }
            if (nearest != null) votes[nearest] = votes.GetValueOrDefault(nearest) + 1;
        }
        // Ordinal tie-break on the layer name keeps the order stable between runs.
        return votes.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key).ToList();
    }

    private static List<string> LabelsIn(Polygon poly, IReadOnlyList<CadEntity> drawing, HashSet<string> labelHandles)
    {
        var handles = new List<string>();
        var e = poly.EnvelopeInternal;
        foreach (var t in drawing)
        {
            if (!labelHandles.Contains(t.Handle)) continue;
            double lx = t.Center.X, ly = t.Center.Y;
            if (t.InsertPoint is { Length: >= 2 } ip) { lx = ip[0]; ly = ip[1]; }
            if (lx < e.MinX || lx > e.MaxX || ly < e.MinY || ly > e.MaxY) continue;
            if (!poly.Contains(CadGeo.Point(lx, ly))) continue;
            handles.Add(t.Handle);
        }
        return handles;
    }

    // Snap linework coordinates to a power-of-two grid derived from the tolerance (by default
    // proportional to the drawing's extent); no-op when no usable grid can be derived.
    private static List<Geometry> Weld(List<Geometry> linework, double? tolerance, GeometryFactory factory)
    {
        double tol = tolerance ?? AutoTolerance(linework);
        // Written as !(tol > 0) so a NaN tolerance also skips welding.
        if (!(tol > 0) || double.IsInfinity(tol)) return linework;
        // The grid step is the smallest power of two at or below tol, so snap = 1/step is a power
        // of two and x*snap and the division back stay exact in binary; tol = 0.001 gives snap =
        // 1024, a step of about 0.00098.
        double snap = Math.Pow(2.0, Math.Ceiling(Math.Log2(1.0 / tol)));
        // A very small tol can push the power of two to infinity; welding is skipped then instead
        // of producing NaN coordinates.
        if (!(snap > 0) || double.IsInfinity(snap)) return linework;

        var welded = new List<Geometry>(linework.Count);
        foreach (var g in linework)
        {
            var src = g.Coordinates;
            var pts = new List<Coordinate>(src.Length);
            foreach (var c in src)
            {
                // Rounding both ends of a wall to the same grid cell makes near-touching endpoints
                // identical, so the union nodes them and the polygonizer can close the face.
                var q = new Coordinate(Math.Round(c.X * snap) / snap, Math.Round(c.Y * snap) / snap);
                // Consecutive points that land on the same grid cell collapse into one; a line
                // that shrinks below two points is dropped, which is why the caller checks for an
                // empty list again.
                if (pts.Count == 0 || !pts[^1].Equals2D(q)) pts.Add(q);
            }
            if (pts.Count >= 2) welded.Add(factory.CreateLineString(pts.ToArray()));
        }
        return welded;
    }

    private static double AutoTolerance(List<Geometry> linework)
    {
        var env = new Envelope();
        foreach (var g in linework) env.ExpandToInclude(g.EnvelopeInternal);
        double scale = Math.Max(Math.Max(Math.Abs(env.MinX), Math.Abs(env.MaxX)), Math.Max(Math.Abs(env.MinY), Math.Abs(env.MaxY)));
        // One billionth of the largest absolute coordinate; with coordinates up to 50000 the
        // tolerance is 5e-5, giving snap = 32768.
        return scale > 0 ? scale * 1e-9 : 0.0;
    }

    private static bool IsSliver(Polygon poly, double minWidth)
    {
        try
        {
            // A face that collapses to nothing under a half-min_width erosion is thinner than
            // min_width somewhere — drop it.
            return poly.Buffer(-minWidth / 2).IsEmpty;
        }
        catch { return true; }
    }

    private static HashSet<string>? Set(IReadOnlyList<string>? values)
    {
        if (values == null) return null;
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in values) if (!string.IsNullOrWhiteSpace(v)) s.Add(v);
        // Null, empty or blank-only lists become null, which callers read as no filter at all.
        return s.Count > 0 ? s : null;
    }

    public static object ToDto(IReadOnlyList<Space> spaces) => new
    {
        state = "ok",
        spaceCount = spaces.Count,
        spaces = SpaceDtos(spaces),
    };

    public static object ToDto(SpaceResult result) => new
    {
        state = "ok",
        spaceCount = result.Spaces.Count,
        bridgesAdded = result.BridgesAdded,
        facesTotal = result.FacesTotal,
        facesDropped = result.FacesDropped,
        droppedLabeled = result.DroppedLabeled,
        multiLabelFaces = result.MultiLabelFaces,
        labelsOutside = result.LabelsOutside,
        mergedLabels = result.MergedLabels ?? Array.Empty<string>(),
        missingBoundaryLayers = result.MissingBoundaryLayers ?? Array.Empty<string>(),
        // Non-null whenever something needs the user's attention. The payload explains
        // itself, so every screen can show the statement without knowing
        // these evidence fields exist.
        attentionHint = Hint(result),
        spaces = SpaceDtos(result.Spaces),
    };

    // Every sentence says what it counts — mahal, yüz — so a number is never read as some
    // other count.
    private static string? Hint(SpaceResult r)
    {
        var parts = new List<string>();
        if (r.DroppedLabeled > 0) parts.Add($"{r.DroppedLabeled} adlı yüz min_face_width/min_face_area tarafından ELENDİ — bu değerleri KÜÇÜLT");
        if (r.MultiLabelFaces > 0)
        {
            var sample = r.MergedLabels is { Count: > 0 } ml ? " (" + string.Join("; ", ml) + ")" : "";
            parts.Add($"{r.MultiLabelFaces} yüz birden çok mahal adı taşıyor{sample} — aralarındaki geçiş KAPANMAMIŞ; " +
                      "max_bridge_gap'i ayarlayıp tekrar dene, kapanmıyorsa bunları TEK mahal olarak beyan et");
        }
        if (r.LabelsOutside > 0)
        {
            var layers = r.MissingBoundaryLayers is { Count: > 0 } ml ? "bu adların yanındaki sınır-dışı katmanlar: " + string.Join(", ", ml) + " — boundary_layers'a EKLE" : "bir sınır katmanı EKSİK olabilir ya da max_bridge_gap çok küçük";
            parts.Add($"{r.LabelsOutside} ad hiçbir yüzün içinde değil — {layers}");
        }
        return parts.Count == 0 ? null : string.Join("; ", parts) + ".";
    }

    private static object[] SpaceDtos(IReadOnlyList<Space> spaces) =>
        spaces.Select(s => new { id = s.Id, name = s.Name, area = s.Area, containedHandles = s.ContainedHandles, bbox = Bbox(s.Polygon) }).ToArray();

    private static double[] Bbox(Coordinate[] p) =>
        [p.Min(c => c.X), p.Min(c => c.Y), p.Max(c => c.X), p.Max(c => c.Y)];
}
