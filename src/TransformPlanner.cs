/*
 * Validates move, rotate, scale and mirror options and folds them into one NTS affine
 * transformation applied in a fixed order: scale, then rotate, then mirror, then move. Scale and
 * rotate pivot on an explicit center or, when none is given, on the midpoint of the selection
 * envelope. That midpoint is computed once, shared through ref parameters and reported back as
 * AssumedCenter. The composed transform is inverted to reject non-invertible results, and both
 * matrices are flattened into 16-element row-major arrays. Validation failures return a Plan with
 * empty arrays and a message in Error instead of throwing.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;

namespace CadCore;

/// <summary>
/// NTS <see cref="AffineTransformation"/>-bazlı dönüştürme planlayıcısı.
///
/// Verilen seçenekler tek bir 2D afin matris + öteleme olarak birleştirilir.
/// Ters matris doğrulanır (tersinemez dönüşüm reddedilir — undo geri getiremezdi).
/// </summary>
public static class TransformPlanner
{
    /// <summary>
    /// Dönüşüm planını hesaplar. Doğrulama yapar; hatada <see cref="Plan.Error"/> dolu döner.
    /// </summary>
    public static Plan Build(Options opt, Envelope? selectionBounds = null)
    {
        Envelope? bounds = selectionBounds;
        double[]? assumedCenter = null;

        MirrorOp? mr = opt.Mirror;
        // A mirror axis shorter than the configured minimum counts as absent, so a mirror with
        // coincident points and nothing else gives the empty-transform error. Malformed points are
        // not treated as degenerate, so the later mirror check can report them.
        bool mirrorActive = mr is not null && !IsDegenerateMirror(mr);
        if (opt.Move is null && opt.Rotate is null && opt.Scale is null && !mirrorActive)
            return Fail("transform boş: move / rotate / scale / mirror alanlarından en az biri gerekli.");

        if (opt.Move is { } mv && (!IsFinite(mv.Dx) || !IsFinite(mv.Dy)))
            return Fail("transform.move: dx/dy sayısal ve sonlu olmalı.");
        if (opt.Rotate is { } rr && !IsFinite(rr.AngleRad))
            return Fail("transform.rotate: angle sayısal ve sonlu olmalı (radyan).");
        if (opt.Scale is { } sc && !IsFinite(sc.Factor))
            return Fail("transform.scale: factor sayısal ve sonlu olmalı.");
        // Only the magnitude is tested, so a factor such as -2 passes and scales by two while
        // flipping through the center.
        if (opt.Scale is { } sc0 && Math.Abs(sc0.Factor) < IndexConfig.EditMinScaleFactor)
            return Fail($"transform.scale.factor sıfıra çok yakın ({sc0.Factor}); dönüşüm tersinemez " +
                        "olurdu (undo geri getiremezdi). Sıfırdan farklı bir ölçek ver.");

        // Starts as identity; each Compose call appends the next operation after the earlier ones,
        // so the order of these blocks is the order of application.
        AffineTransformation m = new AffineTransformation();
        if (opt.Scale is { } s)
        {
            double[] c = ResolveCenter(s.Center, "scale", ref bounds, ref assumedCenter, out string? e);
            if (e is not null) return Fail(e);
            m = Compose(m, AffineTransformation.ScaleInstance(s.Factor, s.Factor, c[0], c[1]));
        }
        if (opt.Rotate is { } rot)
        {
            double[] c = ResolveCenter(rot.Center, "rotate", ref bounds, ref assumedCenter, out string? e);
            if (e is not null) return Fail(e);
            m = Compose(m, AffineTransformation.RotationInstance(rot.AngleRad, c[0], c[1]));
        }
        if (opt.Mirror is { } mir && !IsDegenerateMirror(mir))
        {
            if (mir.P1 is not { Length: >= 2 } || mir.P2 is not { Length: >= 2 }
                || !IsFinite(mir.P1[0]) || !IsFinite(mir.P1[1]) || !IsFinite(mir.P2[0]) || !IsFinite(mir.P2[1]))
                return Fail("transform.mirror: p1 ve p2 [x,y] biçiminde sonlu iki sayı olmalı.");
            m = Compose(m, AffineTransformation.ReflectionInstance(mir.P1[0], mir.P1[1], mir.P2[0], mir.P2[1]));
        }
        if (opt.Move is { } mvv)
            m = Compose(m, AffineTransformation.TranslationInstance(mvv.Dx, mvv.Dy));

        AffineTransformation inv;
        // The inverse is both the undo matrix and the test that the combined transform is
        // invertible; any exception from GetInverse becomes a failed plan.
        try { inv = m.GetInverse(); }
        catch (Exception e) { return Fail("Dönüşüm tersinemez, uygulanmadı (undo geri getiremezdi): " + e.Message); }
        return new Plan(To4x4(m), To4x4(inv), assumedCenter, opt.Copy, null);
    }

    private static Plan Fail(string reason)
        => new(Array.Empty<double>(), Array.Empty<double>(), null, false, reason);

    private static bool IsFinite(double v)
        => !double.IsNaN(v) && !double.IsInfinity(v);

    private static bool IsDegenerateMirror(MirrorOp m)
    {
        if (m.P1 is not { Length: >= 2 } p1 || m.P2 is not { Length: >= 2 } p2) return false;
        if (!IsFinite(p1[0]) || !IsFinite(p1[1]) || !IsFinite(p2[0]) || !IsFinite(p2[1])) return false;
        // Euclidean axis length, e.g. p1 (0,0) and p2 (3,4) give 5.
        double len = Math.Sqrt(Math.Pow(p2[0] - p1[0], 2) + Math.Pow(p2[1] - p1[1], 2));
        return len < IndexConfig.EditMinMirrorAxisLength;
    }

    /// <summary>Önce ilk dönüşüm, sonra ikincisi uygulanır.</summary>
    private static AffineTransformation Compose(AffineTransformation first, AffineTransformation second)
        => new AffineTransformation(first).Compose(second);

    /// <summary>Doğrusal 2x2 üzerinden dağıtılan global scale = sqrt(|det|).</summary>
    private static double[] To4x4(AffineTransformation t)
    {
        double[] me = t.MatrixEntries; // [m00 m01 m02] [m10 m11 m12]
        // Uniform scale is taken as sqrt(|det|) of the 2x2 linear part: scale 2 followed by any
        // rotation gives det 4 and uScale 2; a mirror makes det negative, hence the absolute
        // value.
        double uScale = Math.Sqrt(Math.Abs(me[0] * me[4] - me[1] * me[3]));
        // The negated comparison also catches NaN, so a zero or NaN determinant falls back to 1.
        if (!(uScale > 0)) uScale = 1;
        // Row-major 4x4: the 2x2 linear part sits top-left, translation is in the last column, and
        // z is scaled by uScale.
        return new[] { me[0], me[1], 0, me[2], me[3], me[4], 0, me[5], 0, 0, uScale, 0, 0, 0, 0, 1 };
    }

    private static double[] ResolveCenter(double[]? given, string field, ref Envelope? bounds, ref double[]? assumedCenter,
                                          out string? error)
    {
        error = null;
        if (given is not null)
        {
            if (given.Length < 2 || !IsFinite(given[0]) || !IsFinite(given[1]))
            {
                error = $"transform.{field}.center [x,y] biçiminde sonlu iki sayı olmalı.";
                // The null result is only meaningful together with error, which callers must check
                // first.
                return null!;
            }
            // Returns a new two-element array, so extra entries in the given center are dropped.
            return [given[0], given[1]];
        }
        if (bounds is null || bounds.IsNull)
        {
            error = $"transform.{field}.center verilmedi ve seçimin bbox'ı hesaplanamadı (nesne yok ya da geometrisiz). Merkezi açıkça ver.";
            return null!;
        }
        // The ??= means the first operation needing a default fixes the center for the others,
        // e.g. X 0..10 and Y 0..4 give (5,2) for both scale and rotate.
        assumedCenter ??= [(bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2];
        return assumedCenter;
    }

    public sealed record MoveOp(double Dx, double Dy);

    public sealed record RotateOp(double AngleRad, double[]? Center = null);

    public sealed record ScaleOp(double Factor, double[]? Center = null);

    public sealed record MirrorOp(double[] P1, double[] P2);

    /// <summary>Dönüşüm seçenekleri (<c>op.transform</c>).</summary>
    public sealed record Options(
        MoveOp? Move = null,
        RotateOp? Rotate = null,
        ScaleOp? Scale = null,
        MirrorOp? Mirror = null,
        bool Copy = false);

    /// <summary>Planlanmış dönüşüm — 4x4 matris (doğrusal + öteleme) + tersi + varsayılan merkez.</summary>
    public sealed record Plan(double[] Matrix, double[] Inverse, double[]? AssumedCenter, bool Copy, string? Error);
}
