namespace CadCore;

/// <summary>
/// View-window arithmetic for local-focus screenshots: an axis-aligned world window centered on
/// a part of interest. Pure, so the math is testable without a database handle.
///
/// The window is built generically: <b>padding × span, centered, with a minimum span</b>.
///
/// Exact model:
///   W = max(Width × PaddingFactor, MinSpan)
///   H = max(Height × PaddingFactor, MinSpan)
///   cx = (Left + Right) / 2, cy = (Bottom + Top) / 2              // center of the ref span
///   MinX = cx − W/2,  MaxX = cx + W/2
///   MinY = cy − H/2,  MaxY = cy + H/2
///
/// MinSpan is the degenerate-span guard (single-coordinate points have zero span).
/// </summary>
public static class FocusViewCalc
{
    /// <summary>Outer padding multiplier around the target/reference geometry.</summary>
    public const double PaddingFactor = 2.5;

    /// <summary>
    /// Padding used to inflate a cluster's own bbox before taking the outer-union ref span.
    /// </summary>
    public const double RegionPaddingFactor = 1.15;

    /// <summary>Minimum full span before padding (degenerate-span guard).</summary>
    public const double MinSpan = 1.0;

    /// <summary>Outer bbox of two bounds (plain min/max; use when both inputs are already plottable).</summary>
    public static RenderBounds Union(RenderBounds a, RenderBounds b) => new(
        Math.Min(a.MinX, b.MinX), Math.Min(a.MinY, b.MinY),
        Math.Max(a.MaxX, b.MaxX), Math.Max(a.MaxY, b.MaxY));

    /// <summary>
    /// Reference bounds → padded view window (see class remarks). A zero-span target is first
    /// normalized with <see cref="RenderBoundsCalc.NormalizePlottable"/> and <see cref="MinSpan"/>,
    /// the same rule as the drawing-level bounds.
    /// </summary>
    public static RenderBounds ViewWindow(RenderBounds target, double paddingFactor = PaddingFactor, double minSpan = MinSpan)
    {
        // Normalizing first gives a zero-width or zero-height target a nonzero span before padding
        // is applied.
        var t = RenderBoundsCalc.NormalizePlottable(target.MinX, target.MinY, target.MaxX, target.MaxY, minSpan);
        // For example, a 4 by 0.2 target gives W = max(10, 1) = 10 and H = max(0.5, 1) = 1, so the
        // minimum span takes over only on the thin axis.
        var w = Math.Max(t.Width * paddingFactor, minSpan);
        var h = Math.Max(t.Height * paddingFactor, minSpan);
        // The center is taken from the normalized bounds, so the window stays centered on the
        // target and only its size changes.
        var cx = (t.MinX + t.MaxX) / 2.0;
        var cy = (t.MinY + t.MaxY) / 2.0;
        return new RenderBounds(cx - w / 2.0, cy - h / 2.0, cx + w / 2.0, cy + h / 2.0);
    }
}
