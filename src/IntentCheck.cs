/*
 * Checks CAD drawing entities against a list of intent criteria and returns a pass/fail result for
 * each criterion, plus a summary. `Evaluate` hands each criterion to `EvaluateOne`, keeping
 * criteria order, then counts the unmet items. `ParseKind` and `ParseOp` turn loose input strings
 * into enums, and most unknown text falls back to a default. The remaining helpers are shared by
 * the checkers: `Select` applies the filter, `Compare`/`ExpStr`/`CountHint` evaluate and phrase
 * the expected value, and `Item` builds the message.
 */
using System.Globalization;
using System.Text;
using NetTopologySuite.Geometries;

namespace CadCore;

public static partial class IntentCheck
{
    /// <summary>
    /// Tolerance added to range bounds so that values lying exactly on a boundary still pass
    /// despite floating-point error.
    /// </summary>
    private const double Eps = 1e-6;
    /// <summary>
    /// In `AngleCrit`, a branch meeting a main line at less than this many degrees is treated as a
    /// continuation, not a junction.
    /// </summary>
    private const double ContinuationDeg = 5.0;
    /// <summary>
    /// Upper limit on grid line entities in `CellFilledCrit`; above it the check fails instead of
    /// searching for cells.
    /// </summary>
    private const int MaxCellLinework = 4000;

    /// <summary>
    /// The status is always "ok". The summary is satisfied only when no item failed, so an empty
    /// criteria list gives total 0 and satisfied true.
    /// </summary>
    public static IntentCheckResult Evaluate(
        IReadOnlyList<CadEntity> drawing, IReadOnlyList<IntentCriterion> criteria, DrawLintResult? lint = null)
    {
        var items = new IntentItemResult[criteria.Count];
        for (int i = 0; i < criteria.Count; i++)
            items[i] = EvaluateOne(drawing, criteria[i], lint);
        int unmet = items.Count(it => !it.Satisfied);
        return new IntentCheckResult("ok", items,
            new IntentCheckSummary(items.Length, unmet, unmet == 0));
    }

    /// <summary>
    /// Input is trimmed and lowercased, so " Near " maps to `Near`. Null or unrecognised strings
    /// silently become `Count`.
    /// </summary>
    public static IntentKind ParseKind(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "count" => IntentKind.Count,
        "exists" => IntentKind.Exists,
        "on_layer" => IntentKind.OnLayer,
        "near" => IntentKind.Near,
        "within_region" => IntentKind.WithinRegion,
        "lint_clean" => IntentKind.LintClean,
        "compute_assert" => IntentKind.ComputeAssert,
        "connected" => IntentKind.Connected,
        "covers_points" => IntentKind.CoversPoints,
        "label_near" => IntentKind.LabelNear,
        "not_connected" => IntentKind.NotConnected,
        "angle" => IntentKind.Angle,
        "standard_compliance" => IntentKind.StandardCompliance,
        "per_space_count" => IntentKind.PerSpaceCount,
        "field_filled" => IntentKind.FieldFilled,
        "cell_filled" => IntentKind.CellFilled,
        _ => IntentKind.Count,
    };

    /// <summary>
    /// Only ge/&gt;=, le/&lt;= and range are recognised. Everything else, including null and "eq",
    /// becomes `Eq`.
    /// </summary>
    public static CompareOp ParseOp(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "ge" or ">=" => CompareOp.Ge,
        "le" or "<=" => CompareOp.Le,
        "range" => CompareOp.Range,
        _ => CompareOp.Eq,
    };

    public static object ToDto(IntentCheckResult r) => new IntentCheckDto(r.Status,
        new IntentSummaryDto(r.Summary.Total, r.Summary.Unmet, r.Summary.Satisfied),
        r.Items.Select(i => new IntentItemDto(i.Id, i.Satisfied, i.Actual, i.Expected, i.Message)).ToArray());

    /// <summary>
    /// Every non-empty filter field must match (logical AND), and empty fields match everything.
    /// The result is lazy and is re-evaluated each time it is enumerated.
    /// </summary>
    private static IEnumerable<CadEntity> Select(IReadOnlyList<CadEntity> drawing, IntentFilter f)
        => drawing.Where(e => MatchLayer(e, f.Layer) && MatchType(e, f.Type) && MatchBlock(e, f.BlockName)
            && MatchText(e, f.TextContains) && CenterInRegion(e, f.Region));

    private static bool MatchLayer(CadEntity e, string? layer)
        => string.IsNullOrEmpty(layer) || string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The type name is parsed case-insensitively. A name that does not parse matches no entity, so
    /// the selection is empty.
    /// </summary>
    private static bool MatchType(CadEntity e, string? type)
        => string.IsNullOrEmpty(type) || (Enum.TryParse<CadEntityType>(type, true, out var t) && e.Type == t);

    private static bool MatchBlock(CadEntity e, string? block)
        => string.IsNullOrEmpty(block) || string.Equals(e.BlockName, block, StringComparison.OrdinalIgnoreCase);

    private static bool MatchText(CadEntity e, string? text)
        => string.IsNullOrEmpty(text) || ContainsNorm(e.TextContent, text);

    /// <summary>
    /// An empty needle matches any haystack, even null. Otherwise both sides are
    /// whitespace-normalised and compared case-insensitively, so "KAT  PLANI" contains "kat plani".
    /// </summary>
    internal static bool ContainsNorm(string? haystack, string? needle)
    {
        if (string.IsNullOrEmpty(needle)) return true;
        if (haystack is null) return false;
        return NormWs(haystack).Contains(NormWs(needle), StringComparison.OrdinalIgnoreCase);
    }

    // MText kaçışlarını (\n, \r, \t) boşluğa çevirir, ardışık boşlukları teke indirir, baştaki boşluğu atar.
    private static string NormWs(string s)
    {
        // This replaces the two-character escape sequences (backslash followed by n, r or t). Real
        // control characters are handled by `char.IsWhiteSpace` below.
        if (s.IndexOf('\\') >= 0)
            s = s.Replace("\\n", " ").Replace("\\r", " ").Replace("\\t", " ");
        var sb = new StringBuilder(s.Length);
        bool pendingSpace = false;
        foreach (char ch in s)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (sb.Length > 0) pendingSpace = true;
            }
            else
            {
                // Trailing whitespace also disappears, because a pending space is only written
                // before a following non-space character.
                if (pendingSpace) sb.Append(' ');
                sb.Append(ch);
                pendingSpace = false;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A region needs at least four numbers, otherwise there is no constraint. Only the entity
    /// centre is tested, not its whole bounding box.
    /// </summary>
    private static bool CenterInRegion(CadEntity e, double[]? region)
    {
        if (region is null || region.Length < 4) return true;
        var (x1, y1, x2, y2) = Norm(region);
        var p = e.Center;
        return p.X >= x1 - Eps && p.X <= x2 + Eps && p.Y >= y1 - Eps && p.Y <= y2 + Eps;
    }

    /// <summary>
    /// `Eq` allows ±0.5, which suits integer counts: 2.4 equals 2, and 2.5 does not. The other
    /// operators widen by `Eps`. A missing or too-short expected array always fails.
    /// </summary>
    private static bool Compare(double actual, CompareOp op, double[]? exp) => op switch
    {
        CompareOp.Eq => exp is { Length: >= 1 } && Math.Abs(actual - exp[0]) < 0.5,
        CompareOp.Ge => exp is { Length: >= 1 } && actual >= exp[0] - Eps,
        CompareOp.Le => exp is { Length: >= 1 } && actual <= exp[0] + Eps,
        CompareOp.Range => exp is { Length: >= 2 } && actual >= exp[0] - Eps && actual <= exp[1] + Eps,
        _ => false,
    };

    private static string ExpStr(CompareOp op, double[]? exp) => op switch
    {
        CompareOp.Eq => exp is { Length: >= 1 } ? N(exp[0]) : "?",
        CompareOp.Ge => exp is { Length: >= 1 } ? "≥ " + N(exp[0]) : "?",
        CompareOp.Le => exp is { Length: >= 1 } ? "≤ " + N(exp[0]) : "?",
        CompareOp.Range => exp is { Length: >= 2 } ? N(exp[0]) + ".." + N(exp[1]) : "?",
        _ => "?",
    };

    /// <summary>
    /// Only produces a hint for `Eq`. Example: expected 5, found 3 gives "2 eksik, ekle"; found 7
    /// gives "2 fazla, kaldır".
    /// </summary>
    private static string CountHint(int n, CompareOp op, double[]? exp)
    {
        if (op != CompareOp.Eq || exp is null || exp.Length < 1) return "";
        int diff = (int)Math.Round(exp[0]) - n;
        if (diff > 0) return $" — {diff} eksik, ekle";
        if (diff < 0) return $" — {-diff} fazla, kaldır";
        return "";
    }

    /// <summary>
    /// The criterion's note takes priority as the subject text; without one, the filter is
    /// described. The message ends with ✓ or ✗.
    /// </summary>
    private static IntentItemResult Item(IntentCriterion c, bool ok, double? actual, double[]? expected, string detail)
    {
        string what = string.IsNullOrWhiteSpace(c.Note) ? Describe(c.Filter) : c.Note;
        return new IntentItemResult(c.Id, ok, actual, expected, $"{what}: {detail}. {(ok ? "✓" : "✗")}");
    }

    /// <summary>
    /// Example: block "D1" on layer "L" gives "'D1' blok L katmanında". An empty filter gives
    /// "nesne".
    /// </summary>
    private static string Describe(IntentFilter f)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(f.BlockName)) parts.Add($"'{f.BlockName}' blok");
        if (!string.IsNullOrEmpty(f.Type)) parts.Add(f.Type);
        if (!string.IsNullOrEmpty(f.TextContains)) parts.Add($"'{f.TextContains}' metni");
        if (!string.IsNullOrEmpty(f.Layer)) parts.Add($"{f.Layer} katmanında");
        if (f.Region is { Length: >= 4 }) parts.Add("bölgede");
        return parts.Count > 0 ? string.Join(" ", parts) : "nesne";
    }

    /// <summary>
    /// Returns (minX, minY, maxX, maxY) whatever corner order is given; entries after the fourth
    /// are ignored.
    /// </summary>
    private static (double, double, double, double) Norm(double[] r)
        => (Math.Min(r[0], r[2]), Math.Min(r[1], r[3]), Math.Max(r[0], r[2]), Math.Max(r[1], r[3]));

    /// <summary>
    /// Whole numbers print without decimals and others with up to three, e.g. 3.0 → "3" and 2.12345
    /// → "2.123", independent of culture.
    /// </summary>
    private static string N(double v) => v != Math.Floor(v)
        ? v.ToString("0.###", CultureInfo.InvariantCulture)
        : ((long)v).ToString(CultureInfo.InvariantCulture);
}
