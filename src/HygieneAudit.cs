/*
 * Runs read-only hygiene checks over parsed entities, the layer, block and linetype tables, and an
 * optional pattern index, and records each problem as a coded finding with evidence. Run drops
 * preview-layer content once, then gives every check the same local Add callback, which applies
 * the category filter, caps the evidence and keeps the full count. The checks share only the
 * findings list. The layer-inflation check reads that list, so it must run after the layer-name
 * check. Findings are sorted with warnings first, and ToDto maps the report to transfer objects.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// Çizim "hijyen" kontrolü — DWG'yi DEĞİŞTİRMEYEN, salt-okuma denetim. Çakışık kopyalar sessizce metrajı
/// şişiriyor, jenerik "Layer1/2/3" katmanlar, boş/Defpoints geometri, aynalı yerleştirmeler: bu sayfa onları
/// struct okunuşu üstüne KURALLI denetimle adlandırır.
///
/// TASARIM:
/// - KANIT ZORUNLU: her bulgu somut tutamaçlar/adlar taşır.
/// - KIRPMA DEĞİL KANIT: EvidenceTotal TAM listeyi sayar (EvidenceCap yalnız yanıttaki kanıt listesini sınırlar).
/// - UYDURMA YASAK: her bulgu TESPİT eder; nasıl giderileceğini bildirir (auto/manual); uygulamaz.
/// Üretilen dizi sırası: önem ↓ (warning>info), kod ↑ ordinal, evidence[] belge sırasında.
/// </summary>
public static partial class HygieneAudit
{
    public static HygieneReport Run(IReadOnlyList<CadEntity> entities, DrawingTables tables, IndexModel? index = null, HygieneOptions? opts = null)
    {
        // With no options there is no category filter, and the evidence cap comes from
        // IndexConfig.HygieneEvidenceCap.
        opts ??= new HygieneOptions(null, IndexConfig.HygieneEvidenceCap);
        // Preview-layer entities and layers are removed once here, so every check below sees only
        // drawing content. The public candidate helpers repeat this filter because they can be
        // called without Run.
        var live = entities.Where(e => !PreviewLayer.IsPreview(e.Layer)).ToList();
        var layers = tables.Layers.Where(l => !PreviewLayer.IsPreview(l.Name)).ToList();
        var findings = new List<HygieneFinding>();
        void Add(string code, string severity, string fixability, string message, List<string> evidence)
        {
            // A finding is kept only if its code starts with one of the requested prefixes,
            // compared case-insensitively. For example, category "l" keeps L1 to L8 and drops P1.
            // A null or empty array keeps everything. Filtered findings never reach the list, so
            // later checks that read it do not see them.
            if (opts.Categories is { Length: > 0 } cats && !cats.Any(c => code.StartsWith(c, StringComparison.OrdinalIgnoreCase))) return;
            // Evidence is cut to EvidenceCap entries, but evidence.Count is stored as the total,
            // so a finding can carry 20 handles while reporting 1500.
            findings.Add(new HygieneFinding(code, severity, message, evidence.Take(opts.EvidenceCap).ToArray(), evidence.Count, fixability));
        }

        // ---- L: katman denetimleri ----
        CheckLayerNames(layers, Add);
        CheckLayerContents(live, Add);
        CheckLayerUsage(layers, live, Add);
        // CheckLayerInflation reads the findings gathered so far, so it must stay after
        // CheckLayerNames. Moved earlier, it could never see L1, L2 or L8 and L7 would not fire.
        CheckLayerInflation(layers, findings, Add);
        // ---- P: özellik geçersiz kılımları ----
        CheckPropertyOverrides(live, Add);
        // ---- B: blok tanımları ----
        CheckBlocks(index, tables.Blocks, live, Add);
        // ---- B/G: yerleştirme+geometri (aynalama, dejenere, kendini kesen) ----
        CheckMirroredInserts(live, Add);
        CheckGeometry(live, index, Add);
        // ---- T: metinler ----
        CheckTexts(live, Add);
        // ---- U: birim/orijin ----
        CheckUnitsAndOrigin(live, tables.Units, Add);
        // ---- F: çizgi tipleri ----
        CheckLinetypes(live, layers, tables.Linetypes, Add);

        // Severity is compared ordinally and the result negated, so "warning" sorts before "info"
        // ('w' > 'i'). Each code is added at most once per run, so equal severities always fall
        // through to the code comparison and the order is fixed.
        findings.Sort((a, b) => { int s = string.CompareOrdinal(a.Severity, b.Severity); return s != 0 ? -s : string.CompareOrdinal(a.Code, b.Code); });
        // Clean means no finding survived the category filter, so a run limited to some categories
        // can report clean while other categories would have findings.
        int warnings = findings.Count(f => f.Severity == "warning"), infos = findings.Count(f => f.Severity == "info");
        return new HygieneReport(findings.ToArray(), new HygieneSummary(warnings, infos, findings.Count == 0));
    }

    /// <summary>
    /// The status is always "ok". Each finding is copied field by field, including the already
    /// capped evidence array and its full total.
    /// </summary>
    public static HygieneReportDto ToDto(HygieneReport r) => new("ok",
        new HygieneSummaryDto(r.Summary.Warnings, r.Summary.Infos, r.Summary.Clean),
        r.Findings.Select(f => new HygieneFindingDto(f.Code, f.Severity, f.Message, f.Evidence, f.EvidenceTotal, f.Fixability)).ToArray());

    // ============================================================ L: KATMAN
    private static readonly Regex GenericName = new("^(layer\\s*\\d*|katman\\s*\\d*|new\\s*layer.*|yeni\\s*katman.*|\\d+|[a-z])$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>Dış referans bind/insert artığı: ad içinde "$0$" gibi bir "$sayı$" parçası.</summary>
    private static readonly Regex XrefBindName = new("\\$\\d+\\$", RegexOptions.CultureInvariant);

    /// <summary>
    /// These three names are never reported by F1; they are matched case-insensitively.
    /// </summary>
    private static readonly string[] BuiltinLinetypes = { "ByLayer", "ByBlock", "Continuous" };

    private static void CheckLayerNames(IReadOnlyList<LayerInfo> layers, Action<string, string, string, string, List<string>> Add)
    {
        // Sistem katmanları ("0", "Defpoints") kural dışı — değiştirilemezler.
        var candidates = layers.Where(l => !IsSystemLayer(l.Name) && !l.Name.Contains('|')).ToList(); // xref'li "X|layer" kendi xref'i değiştirilemez
        // ÖNCE AYIR: xref-bind artığını jenerik/duplike sayma — aynı şeyi iki farklı nedenle iki kez raporlamamak için.
        var xrefBound = candidates.Where(l => XrefBindName.IsMatch(l.Name)).ToList();
        var nameCandidates = candidates.Where(l => !XrefBindName.IsMatch(l.Name)).ToList();
        if (xrefBound.Count > 0)
        {
            // Leftovers are grouped case-insensitively by the text before the first "$digits$"
            // match, largest group first, then by key. "PLAN$0$DUVAR" and "plan$0$KAPI" give the
            // single entry "PLAN (2 katman)", with the key taken from the first name seen.
            var artefacts = xrefBound
                .GroupBy(l => l.Name.Substring(0, XrefBindName.Match(l.Name).Index), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => $"{g.Key} ({g.Count()} katman)").ToList();
            Add("L8", "info", "manual",
                $"{xrefBound.Count} katman adı xref-BIND artığı deseninde ('kaynak$0$katman') — bir dış referans " +
                "çizime bağlanırken (bind/insert) taşınan katmanlar. Tek tek yeniden adlandırma ÖNERME: boş olanları L5/purge temizler, dolular bağlanmış altlık geometrisidir (tutmak/temizlemek kullanıcı kararı).",
                artefacts);
        }
        // The regex is tested on the trimmed name and matches names such as "Layer3", "katman 2",
        // "New Layer (1)", "12" or a single letter. Any remaining name containing '$' that did not
        // fit the xref pattern also counts as generic.
        var generic = nameCandidates.Where(l => GenericName.IsMatch(l.Name.Trim()) || l.Name.Contains('$')).Select(l => l.Name).ToList();
        if (generic.Count > 0)
            Add("L1", "warning", "auto", $"{generic.Count} katman adı jenerik/anlamsız görünüyor. İçeriklerine bakıp anlamlı " +
                $"adlar öner (hedef adlandırma standardı kullanıcıdan gelir); yeniden adlandırma onay kapısından geçer.", generic);

        var dups = new List<string>();
        // Keys are normalized names and values are the original names in document order. A group
        // of two or more means the names differ only in case, Turkish letters or separators.
        var byNorm = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var l in nameCandidates)
        {
            var n = NormalizeLayerName(l.Name);
            // A name made only of separators, such as "__", normalizes to empty and is left out of
            // grouping.
            if (n.Length == 0) continue;
            if (!byNorm.TryGetValue(n, out var lst)) byNorm[n] = lst = new List<string>();
            lst.Add(l.Name);
        }
        // Each group yields one relation, for example "Kalın Duvar ≈ KALIN_DUVAR".
        foreach (var group in byNorm.Values.Where(g => g.Count >= 2))
            dups.Add(string.Join(" ≈ ", group));
        // Sayı sonekli çiftler: "Kalın Duvar" ↔ "Kalın Duvar1" gibi (sondaki rakamlar atılınca aynı isim).
        foreach (var l in nameCandidates)
        {
            var n = NormalizeLayerName(l.Name);
            // Trailing digits are stripped, then the space a separator left before them. For
            // example, "kalin duvar1" and "kolon 2" become "kalin duvar" and "kolon", which links
            // each to that base name if it exists. A name made only of digits strips to empty and
            // is skipped.
            var stripped = n.TrimEnd("0123456789".ToCharArray()).TrimEnd();
            // stripped == n means the name had no trailing digits, so there is nothing to link.
            if (stripped.Length == 0 || stripped == n) continue;
            // The link points at baseNames[0], the first layer in document order with that base. A
            // name can appear both in a ≈ group and in a → relation, and every relation counts in
            // the message total.
            if (byNorm.TryGetValue(stripped, out var baseNames)) dups.Add($"{l.Name} → {baseNames[0]}");
        }
        if (dups.Count > 0)
            Add("L2", "warning", "auto", $"Muhtemel duplike/çakışan katmanlar ({dups.Count} ilişki). İçerik profillerine bak; " +
                $"aynı işi görüyorlarsa tek katmanda birleştirmeyi öner (taşı + boşalanı sil, onaylı).", dups);
    }

    private static void CheckLayerContents(IReadOnlyList<CadEntity> live, Action<string, string, string, string, List<string>> Add)
    {
        // Layer "0" is matched exactly, while "Defpoints" below is matched case-insensitively.
        // Block references on "0" are not reported, and on Defpoints only non-dimension entities
        // are reported.
        var onZero = live.Where(e => e.Layer == "0" && e.Type != CadEntityType.BlockReference).Select(e => e.Handle).ToList();
        if (onZero.Count > 0)
            Add("L3", "warning", "auto", $"'0' katmanında {onZero.Count} model nesnesi var — '0' blok tanımı geometrisi içindir. " +
                $"İçeriğe uygun bir katmana taşımayı öner.", onZero);
        var onDefpoints = live.Where(e => string.Equals(e.Layer, "Defpoints", StringComparison.OrdinalIgnoreCase) && e.Type != CadEntityType.Dimension).Select(e => e.Handle).ToList();
        if (onDefpoints.Count > 0)
            Add("L4", "warning", "auto", $"'Defpoints' katmanında {onDefpoints.Count} ölçü-dışı nesne var — bu katman PLOT EDİLMEZ, " +
                $"geometri baskıda kaybolur. Doğru katmana taşımayı öner.", onDefpoints);
    }

    private static void CheckLayerUsage(IReadOnlyList<LayerInfo> layers, IReadOnlyList<CadEntity> live, Action<string, string, string, string, List<string>> Add)
    {
        // The shared helper re-applies the preview filter to entities that are already filtered;
        // the result is the same.
        var empty = EmptyLayerCandidates(layers, live);
        if (empty.Count > 0)
            Add("L5", "info", "auto", $"{empty.Count} boş katman (modelde nesnesi yok, blok tanımlarında da kullanılmıyor) — purge adayı.", empty.ToList());

        var countByLayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counting is case-insensitive, so a table entry "Walls" matches entities on "WALLS".
        foreach (var e in live) countByLayer[e.Layer] = countByLayer.GetValueOrDefault(e.Layer) + 1;
        // A layer qualifies when off, frozen or locked is set and it holds at least one entity.
        // The indexer on the next line cannot miss because the count was just checked to be above
        // zero. Evidence reads like "DUVAR (kapalı+kilitli, 12 nesne)".
        var hiddenOccupied = layers.Where(l => (l.IsOff || l.IsFrozen || l.IsLocked) && countByLayer.GetValueOrDefault(l.Name) > 0)
            .Select(l => $"{l.Name} ({State(l)}, {countByLayer[l.Name]} nesne)").ToList();
        if (hiddenOccupied.Count > 0)
            Add("L6", "info", "manual", $"{hiddenOccupied.Count} kapalı/donuk/kilitli katmanda canlı geometri var. Kullanıcı bilinçli " +
                $"gizlemiş olabilir — yalnız bildir, görünürlüğe kullanıcı karar verir.", hiddenOccupied);
    }

    /// <summary>Boş katman adayları (L5): modelde nesnesi olmayan, blok tanımlarında kullanılmayan, sistem/xref olmayan katmanlar.</summary>
    public static IReadOnlyList<string> EmptyLayerCandidates(IReadOnlyList<LayerInfo> layers, IReadOnlyList<CadEntity> entities)
    {
        // Re-filtering here lets callers pass the raw entity list.
        var live = entities.Where(e => !PreviewLayer.IsPreview(e.Layer)).ToList();
        var countByLayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in live) countByLayer[e.Layer] = countByLayer.GetValueOrDefault(e.Layer) + 1;
        // A layer is a candidate only if it is not a preview, system or '|' xref layer, has no
        // live entity under a case-insensitive name match, and is not flagged as used in block
        // definitions.
        return layers.Where(l => !PreviewLayer.IsPreview(l.Name) && !IsSystemLayer(l.Name) && !l.Name.Contains('|')
                                 && countByLayer.GetValueOrDefault(l.Name) == 0 && !l.UsedInBlockDefs).Select(l => l.Name).ToList();
    }

    private static string State(LayerInfo l)
    {
        // The set flags are joined with '+' in the fixed order off, frozen, locked. With no flag
        // set the result is empty, which L6 never hits because it requires at least one flag.
        var s = new List<string>(3);
        if (l.IsOff) s.Add("kapalı");
        if (l.IsFrozen) s.Add("donuk");
        if (l.IsLocked) s.Add("kilitli");
        return string.Join("+", s);
    }

    private static void CheckLayerInflation(IReadOnlyList<LayerInfo> layers, List<HygieneFinding> soFar, Action<string, string, string, string, List<string>> Add)
    {
        // soFar holds only findings that passed the category filter. L7 therefore needs both a
        // preview-filtered layer count above HygieneLayerCountMax and an L1, L2 or L8 finding in
        // this same run.
        bool messyNames = soFar.Any(f => f.Code is "L1" or "L2" or "L8");
        if (layers.Count > IndexConfig.HygieneLayerCountMax && messyNames)
            Add("L7", "info", "manual", $"Katman sayısı yüksek ({layers.Count} > {IndexConfig.HygieneLayerCountMax}) ve adlandırma " +
                $"tutarsız (L1/L2). L1/L2 düzeltmeleri seti sadeleştirir; ayrıca bir adlandırma standardı öner.",
                new List<string> { $"{layers.Count} katman" });
    }

    // ============================================================ P: ÖZELLİK GEÇERSİZ KILIMLARI
    private static void CheckPropertyOverrides(IReadOnlyList<CadEntity> live, Action<string, string, string, string, List<string>> Add)
    {
        // Only an explicit color index other than ByLayer counts; a null index is no override.
        // Each of P1 to P3 fires only once its count reaches HygienePropertyOverrideMin, so a few
        // overrides stay silent.
        var colors = live.Where(e => e.ColorIndex is { } c && c != AciColor.ByLayer).Select(e => e.Handle).ToList();
        if (colors.Count >= IndexConfig.HygienePropertyOverrideMin)
            Add("P1", "warning", "auto", $"{colors.Count} nesnede ByLayer olmayan RENK atanmış — katman rengi işlemez, " +
                $"görsel standart bozulur. ByLayer'a çekmeyi öner.", colors);
        // A null or empty linetype counts as ByLayer. Any other name, ByBlock included, counts as
        // an override.
        var lt = live.Where(e => e.Linetype is { Length: > 0 } s && !s.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)).Select(e => e.Handle).ToList();
        if (lt.Count >= IndexConfig.HygienePropertyOverrideMin)
            Add("P2", "warning", "auto", $"{lt.Count} nesnede ByLayer olmayan ÇİZGİ TİPİ atanmış. ByLayer'a çekmeyi öner.", lt);
        // Every value other than -1 and -3 counts as an override, including other negative codes.
        var lw = live.Where(e => e.LineWeight is { } w && w != -1 && w != -3).Select(e => e.Handle).ToList(); // -1=ByLayer, -3=Varsayılan
        if (lw.Count >= IndexConfig.HygienePropertyOverrideMin)
            Add("P3", "info", "auto", $"{lw.Count} nesnede ByLayer olmayan ÇİZGİ KALINLIĞI atanmış. ByLayer'a çekmeyi öner.", lw);
    }

    // ============================================================ B: BLOK TANIMLARI
    private static void CheckBlocks(IndexModel? index, IReadOnlyList<BlockDefInfo> blocks, IReadOnlyList<CadEntity> live,
                                    Action<string, string, string, string, List<string>> Add)
    {
        // Without an index B1 is skipped. B2 to B4 need only the block table and the entities.
        // Cluster ids must be unique, or ToDictionary throws.
        if (index is not null)
        {
            // Blok olmayan, en az 4 kez tekrar eden ve örnek kümesinde en az 2 tutamaç taşıyan desenler (patlatılmış semboller).
            var clusterById = index.Clusters.ToDictionary(c => c.Id, StringComparer.Ordinal);
            var unlabeled = index.PatternGroups
                .Where(pg => !pg.Fingerprint.StartsWith("block:", StringComparison.Ordinal) && pg.ClusterIds.Length >= IndexConfig.HygieneExplodedPatternMin && HasHandle(pg)).ToList();
            if (unlabeled.Count > 0)
                Add("B1", "warning", "auto", $"{unlabeled.Count} tekrar eden PATLATILMIŞ sembol deseni (blok değil, dağınık geometri). " +
                    $"Blok tanımına çevirip örnekleri değiştirmeyi öner. Annotation sembolü olabilir — baskın katmana bakarak ayır (get_pattern_groups).",
                    unlabeled.Select(pg => $"{pg.Id}: {pg.ClusterIds.Length}× {pg.Label ?? "etiketsiz"} " +
                                           $"(~{Geo.Round(pg.SizeW)}×{Geo.Round(pg.SizeH)}, katman: {pg.DominantLayer ?? "?"})").ToList());
            // HasHandle is a local function declared after its use, which C# allows. It requires
            // the group's sample cluster to exist and hold two or more handles, so a group whose
            // sample cluster is missing is dropped.
            bool HasHandle(PatternGroup pg) => clusterById.TryGetValue(pg.SampleClusterId, out var c) && c.Handles.Length >= 2;
        }

        var anon = blocks.Where(b => b.IsAnonymous).Select(b => b.Name).ToList();
        if (anon.Count > 0)
            Add("B2", "info", "manual", $"{anon.Count} anonim blok tanımı (*U…/*D… — genelde patlatma/bind artığı ya da dinamik blok). " +
                $"Kullanımdaysa adlandırma önerilebilir; yalnız bildir.", anon);

        // The shared helper re-applies the preview filter, with the same result.
        var unused = UnusedBlockCandidates(blocks, live);
        if (unused.Count > 0)
            Add("B3", "info", "auto", $"{unused.Count} kullanılmayan blok tanımı (modelde ve diğer tanımlarda hiç insert yok) — purge adayı.", unused.ToList());

        // Blocks without a fingerprint are ignored. A fingerprint group counts only if it has two
        // or more names that differ beyond case, so "Door" and "DOOR" with the same geometry are
        // not reported. Evidence looks like "ARM_A = ARM_B".
        var byFp = blocks.Where(b => !string.IsNullOrEmpty(b.Fingerprint)).GroupBy(b => b.Fingerprint!, StringComparer.Ordinal)
            .Where(g => g.Select(b => b.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2)
            .Select(g => string.Join(" = ", g.Select(b => b.Name).Distinct(StringComparer.OrdinalIgnoreCase))).ToList();
        if (byFp.Count > 0)
            Add("B4", "info", "manual", $"{byFp.Count} duplike blok tanımı: farklı adlar aynı geometriyi taşıyor. " +
                $"DİKKAT: ad ANLAM taşıyor olabilir (aynı geometrili varyant semboller — ör. acil/normal armatür türevleri) — birleştirme önerme, yalnız bildir (v2).", byFp);
    }

    /// <summary>Kullanılmayan blok tanımı adayları (B3): anonim olmayan, başka tanımlarda iç içe insert'ü olmayan,
    /// yedek kaydı olmayan ve modelde hiç insert'ü bulunmayan tanımlar.</summary>
    public static IReadOnlyList<string> UnusedBlockCandidates(IReadOnlyList<BlockDefInfo> blocks, IReadOnlyList<CadEntity> entities)
    {
        var live = entities.Where(e => !PreviewLayer.IsPreview(e.Layer)).ToList();
        // Insert counts are keyed by the trimmed block name, case-insensitively, so an insert
        // naming " door " pins the "DOOR" definition.
        var insertCountByBlock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in live)
            if (e.Type == CadEntityType.BlockReference && e.BlockName is { Length: > 0 } bn)
            { var k = bn.Trim(); insertCountByBlock[k] = insertCountByBlock.GetValueOrDefault(k) + 1; }
        // A definition is pinned, and so never a candidate, when it is nested in another
        // definition, is a redefinition backup record, or has a model insert. Anonymous
        // definitions are excluded before pinning is checked.
        bool Pinned(BlockDefInfo b) =>
            b.NestedInsertCount != 0 || RedefinePlanner.IsBackupRecord(b.Name)
            || insertCountByBlock.GetValueOrDefault(b.Name.Trim()) != 0;
        return blocks.Where(b => !b.IsAnonymous && !Pinned(b)).Select(b => b.Name).ToList();
    }

    private static void CheckMirroredInserts(IReadOnlyList<CadEntity> live, Action<string, string, string, string, List<string>> Add)
    {
        // Only the X and Y scales are read; an insert with fewer than two scale values is skipped.
        // Scale (1, -1) is reported for the negative Y. Scale (2, 2.000001) differs by 1e-6, above
        // the tolerance 1e-9 × max(1, 2) = 2e-9, so it is reported as unequal. Scale (1, 1) is not
        // reported.
        var mirrored = live
            .Where(e => e.Type == CadEntityType.BlockReference && e.Scale is { Length: >= 2 } s
                        && (s[0] < 0 || s[1] < 0 || Math.Abs(Math.Abs(s[0]) - Math.Abs(s[1])) > 1e-9 * Math.Max(1, Math.Abs(s[0]))))
            .Select(e => e.Handle).ToList();
        if (mirrored.Count > 0)
            Add("B5", "info", "manual", $"{mirrored.Count} blok yerleştirmesi aynalı (negatif) ya da eşit olmayan ölçekli. " +
                $"Çoğu zaman kasıtlıdır (kapı aynalama) — yalnız bildir.", mirrored);
    }

    // ============================================================ G: GEOMETRİ
    private static void CheckGeometry(IReadOnlyList<CadEntity> live, IndexModel? index, Action<string, string, string, string, List<string>> Add)
    {
        // Dejenere + kendini kesen = DrawLint (tek geçiş, topoloji): çift kod yazılmadı.
        var lint = DrawLint.Check(live, null, new DrawLintOptions(IndexConfig.SnapTol, IndexConfig.LintEps, null, IndexConfig.GridSnapTol, false,
            new[] { LintRule.DuplicateEntity, LintRule.DegenerateGeometry, LintRule.SelfIntersection }));

        // Each DuplicateEntity violation becomes one evidence entry, with its handles joined by
        // '+'.
        var dupGroups = new List<string>();
        foreach (var v in lint.Violations.Where(v => v.Rule == LintRule.DuplicateEntity))
            dupGroups.Add(string.Join("+", v.Handles));

        // Sembol-seviyesi çakışma: AYNI BLOK / AYNI PATLATILMIŞ deseni, neredeyse aynı yerde.
        var items = new List<OverlapAudit.Item>();
        // Inserts are keyed "B:" plus the trimmed, upper-cased block name, so inserts of "door"
        // and "DOOR " are compared with each other. Each item carries its centre and the smaller
        // bbox side as size.
        foreach (var e in live)
            if (e.Type == CadEntityType.BlockReference && e.BlockName is { Length: > 0 } bn)
                items.Add(new OverlapAudit.Item(e.Handle, "B:" + bn.Trim().ToUpperInvariant(), e.Center.X, e.Center.Y, Math.Min(e.Bbox.Width, e.Bbox.Height)));
        if (index is not null)
        {
            var clusterById = index.Clusters.ToDictionary(c => c.Id, StringComparer.Ordinal);
            // Each instance of a non-block pattern group becomes one item keyed "P:" plus the
            // group id. It sits at its cluster's bbox centre and is represented by the cluster's
            // first handle; clusters without handles are skipped. The prefixes keep blocks and
            // patterns in separate keys.
            foreach (var pg in index.PatternGroups.Where(pg => !pg.Fingerprint.StartsWith("block:", StringComparison.Ordinal)))
                foreach (var cid in pg.ClusterIds)
                    if (clusterById.TryGetValue(cid, out var c) && c.Handles.Length != 0)
                    {
                        var bb = c.Bbox;
                        items.Add(new OverlapAudit.Item(c.Handles[0], "P:" + pg.Id, bb.Centre.X, bb.Centre.Y, Math.Min(bb.Width, bb.Height)));
                    }
        }
        // With fewer than two items nothing can overlap, so Find is not called. Substring(2)
        // strips the "B:" or "P:" prefix, giving entries like "DOOR: 1A+1B".
        if (items.Count > 1)
            foreach (var g in OverlapAudit.Find(items, IndexConfig.OverlapEpsilonFraction, IndexConfig.OverlapAbsoluteEps))
                dupGroups.Add(g.Key.Substring(2) + ": " + string.Join("+", g.Handles));

        if (dupGroups.Count > 0)
            Add("G1", "warning", "auto", $"{dupGroups.Count} üst üste çakışık kopya kümesi (birebir mükerrer ya da aynı sembol aynı yerde). " +
                $"Her kümeden birini bırakıp fazlalıkları silmeyi öner — metrajı sessizce şişirir.", dupGroups);

        // Only the first handle of each degenerate or self-intersecting violation is reported.
        var degenerate = lint.Violations.Where(v => v.Rule == LintRule.DegenerateGeometry).Select(v => v.Handles[0]).ToList();
        if (degenerate.Count > 0)
            Add("G2", "warning", "auto", $"{degenerate.Count} sıfır-uzunluk/dejenere nesne (tüm noktaları aynı yerde ya da sıfır yarıçap). " +
                $"Silmeyi öner.", degenerate);
        var selfX = lint.Violations.Where(v => v.Rule == LintRule.SelfIntersection).Select(v => v.Handles[0]).ToList();
        if (selfX.Count > 0)
            Add("G4", "info", "manual", $"{selfX.Count} kendini kesen kapalı kontur. Otomatik topoloji onarımı riskli — " +
                $"kullanıcıya bildir, düzeltme köşe sırası elden geçirilerek yapılır.", selfX);
    }

    // ============================================================ T: METİNLER
    private static void CheckTexts(IReadOnlyList<CadEntity> live, Action<string, string, string, string, List<string>> Add)
    {
        var texts = live.Where(e => e.Type is CadEntityType.DBText or CadEntityType.MText).ToList();
        // Null and whitespace-only content both count as empty.
        var empty = texts.Where(t => string.IsNullOrWhiteSpace(t.TextContent)).Select(t => t.Handle).ToList();
        if (empty.Count > 0)
            Add("T1", "warning", "auto", $"{empty.Count} boş metin nesnesi (içeriksiz TEXT/MTEXT). Silmeyi öner.", empty);

        // Null, zero and negative heights are ignored. The rest are rounded with Geo.Round before
        // de-duplication, so heights that round alike count once. Evidence lists the distinct
        // heights in ascending order, in invariant culture.
        var heights = texts.Where(t => t.TextHeight is > 0).Select(t => Geo.Round(t.TextHeight!.Value)).Distinct().OrderBy(h => h).ToList();
        if (heights.Count > IndexConfig.HygieneTextHeightVarietyMax)
            Add("T2", "info", "manual", $"Metin yüksekliği çeşitliliği yüksek ({heights.Count} farklı değer > {IndexConfig.HygieneTextHeightVarietyMax}) — yazı standardı dağınık görünüyor. Yalnız bildir.",
                heights.Select(h => h.ToString(CultureInfo.InvariantCulture)).ToList());
    }

    // ============================================================ U: BİRİM/ORİJİN
    private static void CheckUnitsAndOrigin(IReadOnlyList<CadEntity> live, string units, Action<string, string, string, string, List<string>> Add)
    {
        // With no entities the envelope stays empty and its size and centre have no meaning, so no
        // U finding is produced.
        if (live.Count == 0) return;
        var ext = new Envelope();
        foreach (var e in live) ext.ExpandToInclude(e.Bbox);
        // Extents from (1000, 2000) to (3000, 6000) give width 2000 and height 4000, so diag ≈
        // 4472.1. Their centre (2000, 4000) is also ≈ 4472.1 from the origin.
        double diag = Math.Sqrt(ext.Width * ext.Width + ext.Height * ext.Height);

        // Units count as undefined when blank, "unitless" or "none", in any case. U1 also needs
        // diag above HygieneUnitlessExtentMax. U2 below is checked whatever the units.
        if ((string.IsNullOrWhiteSpace(units) || units.Equals("unitless", StringComparison.OrdinalIgnoreCase) || units.Equals("none", StringComparison.OrdinalIgnoreCase))
            && diag > IndexConfig.HygieneUnitlessExtentMax)
            Add("U1", "info", "manual", $"Çizim birimi TANIMSIZ ve extents çok büyük (~{Geo.Round(diag)} birim köşegen) — " +
                $"birim kurulumu şüpheli (INSUNITS). Kullanıcıya sor; otomatik ölçekleme YAPMA.", new List<string> { $"diag≈{Geo.Round(diag)}" });

        // off is the distance from the origin to the centre of the overall extents, not to the
        // nearest entity.
        double cx = (ext.MinX + ext.MaxX) / 2, cy = (ext.MinY + ext.MaxY) / 2;
        double off = Math.Sqrt(cx * cx + cy * cy);
        if (off > IndexConfig.HygieneOriginDistanceMax)
            Add("U2", "info", "manual", $"Çizim içeriği origin'den çok uzak (merkez ~{Geo.Round(off)} birim) — hassasiyet " +
                $"kaybı riski. Taşıma riskli bir operasyondur; yalnız bildir.",
                new List<string> { $"merkez≈({Geo.Round(cx)}, {Geo.Round(cy)})" });
    }

    // ============================================================ F: ÇİZGİ TİPLERİ
    private static void CheckLinetypes(IReadOnlyList<CadEntity> live, IReadOnlyList<LayerInfo> layers, IReadOnlyList<string> linetypes,
                                       Action<string, string, string, string, List<string>> Add)
    {
        if (linetypes.Count == 0) return;   // linetype tablosu okunamadı — boşu raporlama
        var unused = UnusedLinetypeCandidates(live, layers, linetypes);
        if (unused.Count > 0)
            Add("F1", "info", "auto", $"{unused.Count} kullanılmayan çizgi tipi tanımı (hiçbir nesne/katman kullanmıyor) — purge adayı.", unused.ToList());
    }

    /// <summary>Yerleşik olmayan ve hiçbir nesne/katmanın kullanmadığı çizgi tipleri (F1).</summary>
    public static IReadOnlyList<string> UnusedLinetypeCandidates(IReadOnlyList<CadEntity> entities, IReadOnlyList<LayerInfo> layers, IReadOnlyList<string> linetypes)
    {
        // The used set joins linetype names from entities and from every layer passed in, compared
        // case-insensitively. Layers are not preview-filtered here, so a direct caller's layer
        // list is taken as given.
        var live = entities.Where(e => !PreviewLayer.IsPreview(e.Layer)).ToList();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in live) if (e.Linetype is { Length: > 0 } s) used.Add(s);
        foreach (var l in layers) if (l.Linetype is { Length: > 0 }) used.Add(l.Linetype);
        return linetypes.Where(lt => !BuiltinLinetypes.Contains(lt, StringComparer.OrdinalIgnoreCase) && !used.Contains(lt)).ToList();
    }

    // ============================================================ ORTAK
    private static bool IsSystemLayer(string name) => name == "0" || string.Equals(name, "Defpoints", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each run of whitespace, '_', '.' or '-' collapses to one separator, so "KOLON--_2" becomes
    /// "kolon 2".
    /// </summary>
    private static readonly Regex LayerNameSeparators = new("[\\s_.\\-]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// İki katman adının aynı katmanı kastettiği normal biçim: küçük harf, Türkçe harfler ASCII'ye katlanmış,
    /// ayraç dizileri (boşluk, '_', '-', '.') tek boşluk. "Kalın Duvar", "KALIN_DUVAR", "kalin-duvar" → "kalin duvar".
    /// </summary>
    private static string NormalizeLayerName(string name)
    {
        // The name is trimmed and lower-cased invariantly before folding, so upper-case Turkish
        // letters such as 'Ç' or 'Ş' reach the switch in lower case and fold too. Dotless 'ı' and
        // 'İ' both map to 'i'.
        var folded = name.Trim().ToLowerInvariant().Select(c => c switch
        {
            'ç' => 'c', 'ğ' => 'g', 'ı' or 'İ' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', _ => c,
        }).ToArray();
        // The final Trim removes spaces left by leading or trailing separators, so "_Kolon_" gives
        // "kolon".
        return LayerNameSeparators.Replace(new string(folded), " ").Trim();
    }
}
