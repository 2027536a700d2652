/*
 * Implements one checker per criterion kind; `EvaluateOne` dispatches on `Kind`. Each checker
 * selects subject entities with the filter, measures them with NetTopologySuite geometry built
 * through `CadGeo`, and reports through `Item` with an actual value and an expected total. Spatial
 * checks read `Tol`, which defaults to 0 for near, label_near, field_filled and covers_points, and
 * to 1.0 for connected, not_connected and angle. Most checks pass when nothing matches, but
 * connected, exists and the text-field checks fail instead. Room and table checks rely on
 * `RoomFinder.Find` to derive closed spaces from linework.
 */
using NetTopologySuite.Geometries;
using Vec2 = (double, double);

namespace CadCore;

public static partial class IntentCheck
{
    /// <summary>
    /// `ComputeAssert` and any unlisted kind go to `Unsupported`, which always fails.
    /// </summary>
    private static IntentItemResult EvaluateOne(
        IReadOnlyList<CadEntity> drawing, IntentCriterion c, DrawLintResult? lint) => c.Kind switch
    {
        IntentKind.Count => CountCrit(drawing, c),
        IntentKind.Exists => ExistsCrit(drawing, c),
        IntentKind.OnLayer => OnLayerCrit(drawing, c),
        IntentKind.Near => NearCrit(drawing, c),
        IntentKind.WithinRegion => WithinRegionCrit(drawing, c),
        IntentKind.LintClean => LintCleanCrit(c, lint),
        IntentKind.Connected => ConnectedCrit(drawing, c),
        IntentKind.CoversPoints => CoversPointsCrit(drawing, c),
        IntentKind.LabelNear => LabelNearCrit(drawing, c),
        IntentKind.NotConnected => NotConnectedCrit(drawing, c),
        IntentKind.Angle => AngleCrit(drawing, c),
        IntentKind.StandardCompliance => StandardComplianceCrit(drawing, c),
        IntentKind.PerSpaceCount => PerSpaceCountCrit(drawing, c),
        IntentKind.FieldFilled => FieldFilledCrit(drawing, c),
        IntentKind.CellFilled => CellFilledCrit(drawing, c),
        _ => Unsupported(c),
    };

    private static IntentItemResult CountCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        int n = Select(drawing, c.Filter).Count();
        bool ok = Compare(n, c.Op, c.Expected);
        string hint = ok ? "" : CountHint(n, c.Op, c.Expected);
        return Item(c, ok, n, c.Expected, $"{n} bulundu, beklenen {ExpStr(c.Op, c.Expected)}{hint}");
    }

    /// <summary>
    /// Ignores `Op` and `Expected`; at least one match is required, and 1 is reported as the
    /// expected value.
    /// </summary>
    private static IntentItemResult ExistsCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        int n = Select(drawing, c.Filter).Count();
        bool ok = n >= 1;
        return Item(c, ok, n, new[] { 1.0 }, ok ? $"{n} eşleşme var" : "hiç eşleşme yok — ekle");
    }

    /// <summary>
    /// The layer is deliberately left out of the selection so that misplaced entities are counted
    /// too. Example: 4 matching entities with 3 on the layer gives 3/4 and fails. No matches
    /// passes.
    /// </summary>
    private static IntentItemResult OnLayerCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        if (string.IsNullOrEmpty(f.Layer))
            return Item(c, false, null, null, "on_layer kriteri 'layer' ister");
        var selected = drawing.Where(e => MatchType(e, f.Type) && MatchBlock(e, f.BlockName)
            && MatchText(e, f.TextContains) && CenterInRegion(e, f.Region)).ToList();
        int total = selected.Count;
        int onLayer = selected.Count(e => MatchLayer(e, f.Layer));
        bool ok = total == 0 || onLayer == total;
        return Item(c, ok, onLayer, new[] { (double)total },
            total == 0
                ? "eşleşen nesne yok (yerleştirme denetlenecek bir şey yok)"
                : $"{onLayer}/{total} nesne {f.Layer} katmanında");
    }

    /// <summary>
    /// Distance is measured from each subject's centre to the nearest target geometry. With the
    /// default tol of 0, the centre must lie on a target within `Eps`.
    /// </summary>
    private static IntentItemResult NearCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        if (string.IsNullOrEmpty(f.AgainstLayer))
            return Item(c, false, null, null, "near kriteri 'against_layer' ister");
        double tol = f.Tol ?? 0;
        var subjects = Select(drawing, f).ToList();
        // Hedeflerden nesnenin kendisi Handle ile hariç tutulur; boş hedef katmanı açıkça bildirilir.
        var aHandles = new HashSet<string>(subjects.Select(a => a.Handle), StringComparer.Ordinal);
        var targets = drawing.Where(e => MatchLayer(e, f.AgainstLayer) && !aHandles.Contains(e.Handle))
                             .Select(CadGeo.ToObstacle).ToList();
        // An empty target set fails even when there are no subjects; when targets exist, zero
        // subjects passes.
        if (targets.Count == 0)
            return Item(c, false, 0, new[] { (double)subjects.Count },
                $"hedef katman '{f.AgainstLayer}' boş — hizalama denetlenemez");
        int aligned = subjects.Count(a => MinDist(a, targets) <= tol + Eps);
        bool ok = subjects.Count == 0 || aligned == subjects.Count;
        return Item(c, ok, aligned, new[] { (double)subjects.Count },
            subjects.Count == 0
                ? "hizalanacak nesne yok"
                : $"{aligned}/{subjects.Count} nesne '{f.AgainstLayer}'e ≤ {N(tol)} birim");
    }

    // Etiket yerleşimi: etiket = against_layer katmanındaki metin (+ label_pattern), konumu ekleme noktası.
    // Her eşleşen nesnenin merkezi bir etikete ≤ tol olmalı.
    private static IntentItemResult LabelNearCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        double tol = f.Tol ?? 0;
        List<CadEntity> subjects = Select(drawing, f).ToList();
        int total = subjects.Count;
        // With no subjects, the check passes before labels are even searched.
        if (total == 0)
            return Item(c, true, 0, new[] { 0.0 }, "etiketlenecek nesne yok (denetlenecek bir şey yok)");
        // Labels are DBText/MText only. An empty `AgainstLayer` accepts labels on any layer, and
        // each label's position is its insertion point, falling back to its centre.
        var labels = drawing
            .Where(e => e.Type is CadEntityType.DBText or CadEntityType.MText)
            .Where(e => MatchLayer(e, f.AgainstLayer))
            .Where(e => string.IsNullOrEmpty(f.LabelPattern) || ContainsNorm(e.TextContent, f.LabelPattern))
            .Select(e => AnchorGeom(e)).ToList();
        if (labels.Count == 0)
            return Item(c, false, 0, new[] { (double)total },
                $"eşleşen etiket yok — {total} nesnenin hepsi etiketsiz");
        int labeled = subjects.Count(a => MinDist(a, labels) <= tol + Eps);
        bool ok = labeled == total;
        return Item(c, ok, labeled, new[] { (double)total },
            ok ? $"{labeled}/{total} nesne etiketli"
               : $"{labeled}/{total} etiketli — {total - labeled} nesnede etiket eksik");
    }

    /// <summary>
    /// Unlike the region filter used by `Select`, this requires the whole bounding box inside the
    /// region. Example: region [0,0,10,10] with bbox X 8..12 counts as outside.
    /// </summary>
    private static IntentItemResult WithinRegionCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var r = c.Filter.Region;
        if (r is null || r.Length < 4)
            return Item(c, false, null, null, "within_region kriteri 'region' [x1,y1,x2,y2] ister");
        var (x1, y1, x2, y2) = Norm(r);
        var selected = drawing.Where(e => MatchLayer(e, c.Filter.Layer)
            && MatchType(e, c.Filter.Type) && MatchBlock(e, c.Filter.BlockName)
            && MatchText(e, c.Filter.TextContains)).ToList();
        int total = selected.Count;
        int inside = selected.Count(e =>
            e.Bbox.MinX >= x1 - Eps && e.Bbox.MaxX <= x2 + Eps
            && e.Bbox.MinY >= y1 - Eps && e.Bbox.MaxY <= y2 + Eps);
        bool ok = total == 0 || inside == total;
        return Item(c, ok, inside, new[] { (double)total },
            total == 0 ? "bölgeye girecek nesne yok" : $"{inside}/{total} nesne bölgenin içinde");
    }

    // Bağlantı: eşleşen nesneler tol içindeki temaslarla TEK bağlı ağ oluşturuyor mu?
    private static IntentItemResult ConnectedCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        // Tol defaults to 1.0 here. An empty selection fails, because an absent network cannot be
        // connected.
        double tol = c.Filter.Tol ?? 1.0;
        var objs = Select(drawing, c.Filter).Select(CadGeo.ToObstacle).ToList();
        if (objs.Count == 0)
            return Item(c, false, 0, new[] { 1.0 }, "bağlanacak nesne yok");
        // Union-find with path halving over all O(n²) pairs. Example: A within tol of B, and C far
        // from both, gives 2 components and fails.
        var parent = Enumerable.Range(0, objs.Count).ToArray();
        int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        void Union(int a, int b) { int ra = Find(a), rb = Find(b); if (ra != rb) parent[ra] = rb; }
        for (int i = 0; i < objs.Count; i++)
            for (int j = i + 1; j < objs.Count; j++)
                if (objs[i].Distance(objs[j]) <= tol + Eps) Union(i, j);
        int components = objs.Select((_, i) => Find(i)).Distinct().Count();
        bool ok = components == 1;
        return Item(c, ok, components, new[] { 1.0 },
            ok ? $"{objs.Count} nesne tek bağlı ağ"
               : $"{components} ayrı parça (kopuk) — tek ağa bağla");
    }

    // Ayrık tutma: iki nesneden birinin serbest ucu (yoksa tüm geometrisi) diğerine tol içinde değebiliyor mu?
    private static bool Touches(CadEntity a, CadEntity b, double tol)
    {
        var ag = CadGeo.ToObstacle(a);
        var bg = CadGeo.ToObstacle(b);
        // The test is symmetric. Two open lines crossing at their midpoints, with neither endpoint
        // near the other line, do not touch under this rule.
        return TouchProbes(a).Any(pa => pa.Distance(bg) <= tol + Eps)
            || TouchProbes(b).Any(pb => pb.Distance(ag) <= tol + Eps);
    }

    // Açık polilinin SERBEST UÇ noktaları; serbest ucu olmayan nesne için tüm geometrisi.
    private static List<Geometry> TouchProbes(CadEntity e)
    {
        var ends = FreeEnds(e);
        return ends.Count > 0 ? ends.Select(c => (Geometry)CadGeo.Point(c.X, c.Y)).ToList()
                              : new List<Geometry> { CadGeo.ToObstacle(e) };
    }

    /// <summary>
    /// Closed entities and entities with fewer than two points have no free ends. Otherwise the
    /// first and last vertices are returned.
    /// </summary>
    private static IReadOnlyList<Coordinate> FreeEnds(CadEntity e)
    {
        var p = e.Points;
        if (p is null || p.Length < 2 || e.Closed) return Array.Empty<Coordinate>();
        return new[] { p[0], p[p.Length - 1] };
    }

    /// <summary>
    /// Passes when there are no subjects or no other entities on the target layer. Otherwise it
    /// counts subjects touching at least one entity on that layer.
    /// </summary>
    private static IntentItemResult NotConnectedCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        if (string.IsNullOrEmpty(f.AgainstLayer))
            return Item(c, false, null, null, "not_connected kriteri 'against_layer' ister");
        double tol = f.Tol ?? 1.0;
        var subjects = Select(drawing, f).ToList();
        var aHandles = new HashSet<string>(subjects.Select(a => a.Handle), StringComparer.Ordinal);
        var bSet = drawing.Where(e => MatchLayer(e, f.AgainstLayer) && !aHandles.Contains(e.Handle)).ToList();
        int n = subjects.Count;
        if (n == 0 || bSet.Count == 0)
            return Item(c, true, 0, new[] { 0.0 }, "ayrık tutulacak nesne yok (denetlenecek bağlantı yok)");
        int touching = subjects.Count(a => bSet.Any(b => Touches(a, b, tol)));
        bool ok = touching == 0;
        return Item(c, ok, touching, new[] { 0.0 },
            ok ? $"{n} nesnenin hiçbiri '{f.AgainstLayer}'e bağlı değil (ayrık)"
               : $"{touching}/{n} nesne '{f.AgainstLayer}'e bağlı — ayır (bağlı olmamalı)");
    }

    // Ana hatta açı: branch'in serbest ucu against_layer nesnesine tol içinde değiyorsa birleşimdir;
    // branch'in uç segmenti ile ana hattın en yakın segmenti arasındaki dar açı (0..90) expected ile karşılaştırılır.
    private static IntentItemResult AngleCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        if (string.IsNullOrEmpty(f.AgainstLayer))
            return Item(c, false, null, null, "angle kriteri 'against_layer' (ana hat) ister");
        if (c.Expected is null || c.Expected.Length < 1)
            return Item(c, false, null, null, "angle kriteri 'expected' (derece) ister");
        // Main-line candidates may include other subjects on the same layer; only the same handle
        // is excluded.
        double tol = f.Tol ?? 1.0;
        var subjects = Select(drawing, f).ToList();         // branch adayları
        var lines = drawing.Where(e => MatchLayer(e, f.AgainstLayer)).ToList(); // main çizgi adayları
        int junctions = 0, bindirOk = 0;
        foreach (var a in subjects)
        {
            foreach (var ep in FreeEnds(a))
            {
                var junction = CadGeo.Point(ep.X, ep.Y);
                var partners = lines.Where(e => !(e.Handle == a.Handle)
                                       && CadGeo.ToObstacle(e).Distance(junction) <= tol + Eps).ToList();
                if (partners.Count == 0) continue;
                var branchDir = BranchDirAt(a, ep);                 // branch'in birleşimden uzağa işaret eden yönü
                if (branchDir is null) continue;
                foreach (var b in partners)
                {
                    var mainDir = SegmentDirAt(b, ep);              // birleşim noktasına en yakın main segment yönü
                    if (mainDir is null) continue;
                    double ang = AcuteAngleDeg(branchDir.Value, mainDir.Value);
                    if (ang < ContinuationDeg) continue;            // paralel/teğet ek — join değil
                    // Each (free end, partner) pair counts separately, so one end touching two
                    // main lines makes two junctions.
                    junctions++;
                    // With `Eq`, the ±0.5 tolerance applies: expected 90 accepts 89.6 and rejects
                    // 89.5.
                    if (Compare(ang, c.Op, c.Expected)) bindirOk++;
                }
            }
        }
        // No junctions passes.
        if (junctions == 0)
            return Item(c, true, 0, new[] { 0.0 }, "birleşim (junction) yok — denetlenecek açı yok");
        bool ok = bindirOk == junctions;
        return Item(c, ok, bindirOk, new[] { (double)junctions },
            ok ? $"{junctions} birleşimin hepsi {ExpStr(c.Op, c.Expected)}° açıda"
               : $"{bindirOk}/{junctions} birleşim {ExpStr(c.Op, c.Expected)}° — {junctions - bindirOk} hatalı açıda");
    }

    /// <summary>
    /// Returns null when the end matches neither endpoint within `Eps`, or when the adjacent
    /// segment has zero length.
    /// </summary>
    private static Vec2? BranchDirAt(CadEntity e, Coordinate end)
    {
        var p = e.Points;
        if (p is null || p.Length < 2) return null;
        if (Near(p[0], end)) return UnitOrNull(p[1].X - p[0].X, p[1].Y - p[0].Y);
        if (Near(p[p.Length - 1], end))
            return UnitOrNull(p[p.Length - 2].X - p[p.Length - 1].X, p[p.Length - 2].Y - p[p.Length - 1].Y);
        return null;
    }

    /// <summary>
    /// Only consecutive vertex pairs are scanned, so a closed entity's closing segment is never
    /// chosen; the first segment wins ties.
    /// </summary>
    private static Vec2? SegmentDirAt(CadEntity e, Coordinate point)
    {
        var p = e.Points;
        if (p is null || p.Length < 2) return null;
        int best = 0; double bestD = double.MaxValue;
        for (int i = 0; i + 1 < p.Length; i++)
        {
            double d = PointSegDist(point, p[i], p[i + 1]);
            if (d < bestD) { bestD = d; best = i; }
        }
        return UnitOrNull(p[best + 1].X - p[best].X, p[best + 1].Y - p[best].Y);
    }

    /// <summary>
    /// Taking the absolute value of the dot product folds the result into 0..90 whatever the vector
    /// directions. Example: (1,0) and (-0.7071,0.7071) give 45°. Inputs are expected to be unit
    /// vectors.
    /// </summary>
    private static double AcuteAngleDeg(Vec2 u, Vec2 v)
        => Math.Acos(Math.Min(1, Math.Max(0, Math.Abs(u.Item1 * v.Item1 + u.Item2 * v.Item2)))) * 180 / Math.PI;

    /// <summary>
    /// Vectors shorter than 1e-9 return null, so degenerate segments are skipped by the callers.
    /// </summary>
    private static Vec2? UnitOrNull(double dx, double dy)
    {
        double len = Math.Sqrt(dx * dx + dy * dy);
        return len < 1e-9 ? null : (dx / len, dy / len);
    }

    private static bool Near(Coordinate a, Coordinate b) => Math.Abs(a.X - b.X) < Eps && Math.Abs(a.Y - b.Y) < Eps;

    /// <summary>
    /// Projects the point onto the segment and clamps to the endpoints. Example: a(0,0), b(10,0),
    /// pt(5,3) gives c1=50, c2=100, t=0.5, foot (5,0), distance 3.
    /// </summary>
    private static double PointSegDist(Coordinate pt, Coordinate a, Coordinate b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, wx = pt.X - a.X, wy = pt.Y - a.Y;
        double c1 = vx * wx + vy * wy;
        if (c1 <= 0) return Dist(pt, a);
        double c2 = vx * vx + vy * vy;
        if (c2 <= c1) return Dist(pt, b);
        double t = c1 / c2;
        return Dist(pt, new Coordinate(a.X + t * vx, a.Y + t * vy));
    }

    private static double Dist(Coordinate a, Coordinate b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // Standart uyumluluğu: filtrelenmiş nesneler istenen çizgi tipini kullanmalı.
    // Linetype karşılaştırması OrdinalIgnoreCase; çizgi tipi olmayan nesne uyumsuz sayılır.
    private static IntentItemResult StandardComplianceCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        if (string.IsNullOrEmpty(f.Linetype))
            return Item(c, false, null, null, "standard_compliance kriteri 'linetype' (beklenen) ister");
        var selected = Select(drawing, f).ToList();
        int total = selected.Count;
        // No matching entities passes.
        if (total == 0)
            return Item(c, true, 0, new[] { 0.0 }, "eşleşen nesne yok (denetlenecek bir şey yok)");
        int compliant = selected.Count(e => e.Linetype is not null
            && string.Equals(e.Linetype, f.Linetype, StringComparison.OrdinalIgnoreCase));
        bool ok = compliant == total;
        return Item(c, ok, compliant, new[] { (double)total },
            ok ? $"{total} nesnenin hepsi '{f.Linetype}' çizgi tipinde"
               : $"{compliant}/{total} nesne '{f.Linetype}' çizgi tipinde — {total - compliant} uyumsuz");
    }

    // Mahal başına sayısal kontrol: katman sınırlarından kapalı alanlar türetilir (RoomFinder),
    // her mahalin içindeki filter eşleşen nesneleri sayılır, expected ile karşılaştırılır.
    private static IntentItemResult PerSpaceCountCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        if (string.IsNullOrEmpty(f.AgainstLayer))
            return Item(c, false, null, null, "per_space_count kriteri 'against_layer' (oda sınır katmanı) ister");
        if (c.Expected is null || c.Expected.Length < 1)
            return Item(c, false, null, null, "per_space_count kriteri 'expected' ister");
        var spaces = RoomFinder.Find(drawing, f.AgainstLayer);
        // When no spaces are found the check passes.
        if (spaces.Count == 0)
            return Item(c, true, 0, new[] { 0.0 }, "mahal bulunamadı (denetlenecek bir şey yok)");
        // For duplicate handles the first entity is kept. Contained handles that do not appear in
        // the drawing are skipped.
        var byHandle = new Dictionary<string, CadEntity>(StringComparer.Ordinal);
        foreach (var e in drawing) byHandle.TryAdd(e.Handle, e);
        int pass = 0;
        foreach (var s in spaces)
        {
            // Per-space counting applies layer, type, block and text but not the filter region.
            int n = s.ContainedHandles.Where(byHandle.ContainsKey).Select(h => byHandle[h])
                .Count(e => MatchLayer(e, f.Layer) && MatchType(e, f.Type)
                    && MatchBlock(e, f.BlockName) && MatchText(e, f.TextContains));
            if (Compare(n, c.Op, c.Expected)) pass++;
        }
        int total = spaces.Count;
        bool ok = pass == total;
        return Item(c, ok, pass, new[] { (double)total },
            ok ? $"{total} mahalin hepsi kuralı sağlıyor (her mahalde {ExpStr(c.Op, c.Expected)})"
               : $"{pass}/{total} mahal sağlıyor — {total - pass} mahalde sayı {ExpStr(c.Op, c.Expected)} değil");
    }

    // Alan dolu: her alan etiketinin (text_contains) tol içinde ALTINDA (daha küçük Y, aynı sütun) bir değer metni var mı.
    private static IntentItemResult FieldFilledCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        if (string.IsNullOrEmpty(f.TextContains))
            return Item(c, false, null, null, "field_filled kriteri 'text_contains' (alan etiketi) ister");
        double tol = f.Tol ?? 0;
        // A positive tol is required; it bounds both the vertical gap and the column offset.
        if (tol <= 0)
            return Item(c, false, null, null, "field_filled kriteri 'tol' (değer hücresi mesafesi) ister");
        var labels = Select(drawing, f).Where(e => e.Type is CadEntityType.DBText or CadEntityType.MText).ToList();
        if (labels.Count == 0)
            return Item(c, false, 0, new[] { 1.0 }, $"'{f.TextContains}' alan etiketi bulunamadı");
        // Candidate values are all non-blank texts in the drawing, on any layer.
        var texts = drawing.Where(e => e.Type is CadEntityType.DBText or CadEntityType.MText)
                           .Where(e => !string.IsNullOrWhiteSpace(e.TextContent)).ToList();
        int filled = labels.Count(lbl => HasValueBelow(lbl, texts, f.TextContains, tol));
        bool ok = filled == labels.Count;
        return Item(c, ok, filled, new[] { (double)labels.Count },
            ok ? $"{filled}/{labels.Count} alan dolu (etiketin altında değer var)"
               : $"{filled}/{labels.Count} alan dolu — {labels.Count - filled} alan boş (değer eksik)");
    }

    /// <summary>
    /// Example: label at (100,50), tol 5. A value at (102,46) qualifies; (102,50) fails as the same
    /// row; (108,46) fails as the wrong column. Texts matching the label pattern are never values.
    /// </summary>
    private static bool HasValueBelow(CadEntity label, List<CadEntity> texts, string? labelPattern, double tol)
    {
        var (lx, ly) = AnchorXY(label);
        foreach (var t in texts)
        {
            if (t.Handle == label.Handle) continue;
            if (ContainsNorm(t.TextContent, labelPattern)) continue; // başka etiket değeri değildir
            var (tx, ty) = AnchorXY(t);
            if (ty >= ly - Eps) continue;          // değer etiketin AŞAĞISINDA (Y daha küçük)
            if (ly - ty > tol + Eps) continue;     // yakın altında
            if (Math.Abs(tx - lx) > tol + Eps) continue; // aynı sütun
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the insertion point when it has at least two entries, otherwise the centre.
    /// </summary>
    private static (double, double) AnchorXY(CadEntity e)
        => e.InsertPoint is { Length: >= 2 } ip ? (ip[0], ip[1]) : (e.Center.X, e.Center.Y);

    // Tablo hücresi dolu: alan etiketi (text_contains) bir tablo hücresinde mi ve etiketin altındaki en dar
    // hücrede (yoksa etiketin kendi hücresinde) bir değer metni var mı.
    private static IntentItemResult CellFilledCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var f = c.Filter;
        if (string.IsNullOrEmpty(f.TextContains))
            return Item(c, false, null, null, "cell_filled kriteri 'text_contains' (alan etiketi) ister");
        var labels = Select(drawing, f).Where(e => e.Type is CadEntityType.DBText or CadEntityType.MText).ToList();
        if (labels.Count == 0)
            return Item(c, false, 0, new[] { 1.0 }, $"'{f.TextContains}' alan etiketi bulunamadı");
        // Izgara çizgileri: köşegeni 2× etiket yüksekliğinden kısa olan kırıntılar atlanır.
        double th = labels.Select(l => l.TextHeight ?? 0).Where(h => h > 0).DefaultIfEmpty(0).Min();
        var linework = new List<CadEntity>();
        foreach (var e in drawing)
            if (e.Type is CadEntityType.Line or CadEntityType.Polyline
                && (string.IsNullOrEmpty(f.AgainstLayer)
                    || string.Equals(e.Layer, f.AgainstLayer, StringComparison.OrdinalIgnoreCase)))
            {
                // Example: th 2.5 skips lines whose bounding-box diagonal is under 5.
                if (th > 0 && Math.Sqrt((e.Bbox.Width * e.Bbox.Width) + (e.Bbox.Height * e.Bbox.Height)) < th * 2)
                    continue;
                linework.Add(e);
            }
        if (linework.Count > MaxCellLinework)
            return Item(c, false, null, null,
                $"ızgara çok büyük ({linework.Count} çizgi) — cell_filled için 'against_layer' ile tablo/antet ızgara katmanını vererek kapsamı daraltın");
        // `AgainstLayer` may be empty here.
        var cells = RoomFinder.Find(linework, f.AgainstLayer);
        if (cells.Count == 0)
            return Item(c, false, 0, new[] { 1.0 }, "tablo hücresi bulunamadı (ızgara çizgileri yok)");
        var (cellTexts, textCell) = AssignTextsToCells(drawing, cells);
        var bounds = cells.Select(s => Bounds(s.Polygon)).ToList();
        // Labels that fall in no cell are dropped from the total rather than counted as empty.
        var labelTexts = labels.Where(l => textCell.ContainsKey(l.Handle)).ToList();
        if (labelTexts.Count == 0)
            return Item(c, false, 0, new[] { 1.0 },
                $"'{f.TextContains}' etiketi bir tablo hücresinde bulunamadı (gerekirse against_layer ile ızgara katmanını verin)");
        var values = new List<string>();
        foreach (var lbl in labelTexts)
        {
            var bb = lbl.Bbox;
            double lx = (bb.MinX + bb.MaxX) / 2, ly = (bb.MinY + bb.MaxY) / 2;
            double lh = Math.Max(bb.MaxY - bb.MinY, lbl.TextHeight ?? 0);
            int best = -1; double bestWidth = double.MaxValue;
            for (int i = 0; i < cells.Count; i++)
            {
                var (minX, minY, maxX, maxY) = bounds[i];
                double cy = (minY + maxY) / 2;
                // Keeps only cells centred below the label within 2.5× the larger of label height
                // and cell height. Example: label centre y=100, lh 3, cell centre y=95 with height
                // 4: gap 5 ≤ 10, kept.
                if (cy >= ly - Eps || ly - cy > 2.5 * Math.Max(lh, maxY - minY)) continue;
                if (lx < minX - Eps || lx > maxX + Eps) continue;
                double w = maxX - minX;
                // Among cells whose X span contains the label centre, the narrowest wins.
                if (w < bestWidth) { bestWidth = w; best = i; }
            }
            string? val = best >= 0 ? FirstValueInCell(cellTexts[best], lbl, f.TextContains) : null;
            // Falls back to the label's own cell when no cell below yields a value.
            if (val is null && textCell.TryGetValue(lbl.Handle, out int ci))
                val = FirstValueInCell(cellTexts[ci], lbl, f.TextContains);
            if (val is not null) values.Add(val);
        }
        int total = labelTexts.Count;
        int filled = values.Count;
        bool ok = filled == total;
        string ex = values.Count > 0 ? " — değer: " + string.Join(", ", values.Select(CleanVal)) : "";
        return Item(c, ok, filled, new[] { (double)total },
            ok ? $"{filled}/{total} alan dolu (hücrede değer var){ex}"
               : $"{filled}/{total} alan dolu — {total - filled} hücre boş (değer eksik){ex}");
    }

    /// <summary>
    /// Newlines become spaces, the result is trimmed, and anything beyond 40 characters is cut and
    /// given "…".
    /// </summary>
    private static string CleanVal(string s)
    {
        string one = s.Replace("\r", " ").Replace("\n", " ").Trim();
        return one.Length <= 40 ? one : one.Substring(0, 40) + "…";
    }

    // Her TEXT/MTEXT'i en iyi örtüştüğü hücreye ata.
    private static (List<List<CadEntity>> Texts, Dictionary<string, int> TextCell) AssignTextsToCells(
        IReadOnlyList<CadEntity> drawing, List<Space> cells)
    {
        // Each text goes to at most one cell; the inner lists are indexed in step with `cells`.
        var gf = new GeometryFactory();
        var polys = new List<Geometry>(cells.Count);
        foreach (var s in cells) polys.Add(gf.CreatePolygon(s.Polygon));
        var texts = new List<List<CadEntity>>(cells.Count);
        for (int i = 0; i < cells.Count; i++) texts.Add(new List<CadEntity>());
        var textCell = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in drawing)
        {
            if (e.Type is not (CadEntityType.DBText or CadEntityType.MText)) continue;
            int ci = BestCell(e, polys, gf);
            if (ci >= 0) { texts[ci].Add(e); textCell[e.Handle] = ci; }
        }
        return (texts, textCell);
    }

    // Noktasal metin: içeren hücre; aksi halde bbox'ı ile en büyük kesişim alanına sahip hücre.
    private static int BestCell(CadEntity text, List<Geometry> polys, GeometryFactory factory)
    {
        var bb = text.Bbox;
        // A zero-size text is tested as the point at its bbox minimum corner.
        if (bb.Width <= Eps && bb.Height <= Eps)
        {
            var pt = CadGeo.Point(bb.MinX, bb.MinY);
            for (int i = 0; i < polys.Count; i++)
                if (polys[i].Contains(pt)) return i;
            return -1;
        }
        var box = factory.CreatePolygon(new[]
        {
            new Coordinate(bb.MinX, bb.MinY), new Coordinate(bb.MaxX, bb.MinY),
            new Coordinate(bb.MaxX, bb.MaxY), new Coordinate(bb.MinX, bb.MaxY),
            new Coordinate(bb.MinX, bb.MinY),
        });
        double bestArea = 0; int best = -1;
        for (int i = 0; i < polys.Count; i++)
        {
            double area;
            // A failing intersection counts as zero overlap. Because a cell needs area > 0 to win,
            // a box that only touches cell edges gets -1.
            try { area = polys[i].Intersection(box).Area; }
            catch { area = 0; }
            if (area > bestArea) { bestArea = area; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Returns the raw content of the first text in drawing order that is not the label and does
    /// not contain the label pattern.
    /// </summary>
    private static string? FirstValueInCell(List<CadEntity>? texts, CadEntity label, string? labelPattern)
    {
        if (texts is null) return null;
        foreach (var t in texts)
            if (t.Handle != label.Handle && !string.IsNullOrWhiteSpace(t.TextContent)
                && !ContainsNorm(t.TextContent, labelPattern))
                return t.TextContent;
        return null;
    }

    /// <summary>
    /// Axis-aligned bounds of the ring's vertices.
    /// </summary>
    private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(Coordinate[] poly)
    {
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in poly)
        {
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }
        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Targets are flat x,y pairs and a trailing odd value is ignored: [0,0,10,5,3] gives 2 points.
    /// With no matching geometry, nothing is covered.
    /// </summary>
    private static IntentItemResult CoversPointsCrit(IReadOnlyList<CadEntity> drawing, IntentCriterion c)
    {
        var pts = c.Filter.Targets;
        if (pts is null || pts.Length < 2)
            return Item(c, false, null, null, "covers_points 'target_points' [x1,y1,...] ister");
        double tol = c.Filter.Tol ?? 0;
        var geoms = Select(drawing, c.Filter).Select(CadGeo.ToObstacle).ToList();
        int total = pts.Length / 2, covered = 0;
        for (int i = 0; i + 1 < pts.Length; i += 2)
        {
            var p = CadGeo.Point(pts[i], pts[i + 1]);
            if (geoms.Any(g => g.Distance(p) <= tol + Eps)) covered++;
        }
        bool ok = covered == total;
        return Item(c, ok, covered, new[] { (double)total },
            ok ? $"{covered}/{total} hedef noktası taplandı"
               : $"{covered}/{total} taplandı — {total - covered} nokta bağlanmadı");
    }

    /// <summary>
    /// Pass/fail comes from the lint summary's `Clean` flag; the actual value is errors plus
    /// warnings.
    /// </summary>
    private static IntentItemResult LintCleanCrit(IntentCriterion c, DrawLintResult? lint)
    {
        if (lint is null)
            return Item(c, false, null, null, "Draw Lint sonucu sağlanmadı, temizlik doğrulanamadı");
        int issues = lint.Summary.Errors + lint.Summary.Warnings;
        bool ok = lint.Summary.Clean;
        return Item(c, ok, issues, new[] { 0.0 },
            ok ? "geometri temiz (hata/uyarı yok)"
               : $"{lint.Summary.Errors} hata, {lint.Summary.Warnings} uyarı var — düzelt");
    }

    /// <summary>
    /// Always fails and echoes the criterion's expected values.
    /// </summary>
    private static IntentItemResult Unsupported(IntentCriterion c)
        => Item(c, false, null, c.Expected,
            "compute_assert v1'de motor tarafında desteklenmiyor; sonucu compute ile çöz, count/exists ile ifade et");

    /// <summary>
    /// Distance from the entity centre to the closest target; `double.MaxValue` if the list is
    /// empty.
    /// </summary>
    private static double MinDist(CadEntity a, List<Geometry> targets)
    {
        var p = CadGeo.Point(a.Center.X, a.Center.Y);
        double best = double.MaxValue;
        foreach (var t in targets) best = Math.Min(best, t.Distance(p));
        return best;
    }

    /// <summary>
    /// Point at the entity's anchor: the insertion point if present, otherwise the centre.
    /// </summary>
    private static Geometry AnchorGeom(CadEntity e)
    {
        var (x, y) = AnchorXY(e);
        return CadGeo.Point(x, y);
    }
}
