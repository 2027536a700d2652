using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CadCore;

/// <summary>An axis-aligned world window, MinX/MinY to MaxX/MaxY.</summary>
public sealed record RenderBounds(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
}

/// <summary>
/// Span / render-region math for rendering and plotting. Pure functions, no drawing machinery.
/// </summary>
public static class RenderBoundsCalc
{
    /// <summary>Default render long-side, in pixels.</summary>
    public const int LongSidePx = 1568;

    /// <summary>PNG plotters cap media at 2048px on the long side.</summary>
    public const int MaxMediaLongSidePx = 2048;

    /// <summary>
    /// Orders corners only; a zero-size result is left as is.
    /// </summary>
    public static RenderBounds Normalize(double x1, double y1, double x2, double y2)
        => new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));

    /// <summary>
    /// Normalizes a world window for PLOT. A zero-size axis gets <paramref name="pointFloor"/>
    /// drawing units so it stays plottable (a line along the window axis, or a point window).
    /// </summary>
    public static RenderBounds NormalizePlottable(double x1, double y1, double x2, double y2, double pointFloor = 1.0)
    {
        RenderBounds b = Normalize(x1, y1, x2, y2);
        bool zeroW = b.Width <= 1e-9, zeroH = b.Height <= 1e-9;
        if (!zeroW && !zeroH) return b;
        // A zero axis borrows the other axis's length, giving a square window; only when both are
        // zero does pointFloor apply. E.g. (0,0)-(10,0) becomes a 10x10 window centred at (5,0).
        double w = zeroW ? (zeroH ? pointFloor : b.Height) : b.Width;
        double h = zeroH ? (zeroW ? pointFloor : b.Width) : b.Height;
        double cx = (b.MinX + b.MaxX) / 2.0, cy = (b.MinY + b.MaxY) / 2.0;
        return new RenderBounds(cx - w / 2.0, cy - h / 2.0, cx + w / 2.0, cy + h / 2.0);
    }

    public static RenderBounds Expand(double x1, double y1, double x2, double y2, double bufferFraction)
    {
        RenderBounds b = Normalize(x1, y1, x2, y2);
        // The buffer is a fraction of each side, added on both ends; 0.1 on a 100-wide window
        // gives 120 wide. A negative fraction shrinks it.
        double bx = b.Width * bufferFraction, by = b.Height * bufferFraction;
        return new RenderBounds(b.MinX - bx, b.MinY - by, b.MaxX + bx, b.MaxY + by);
    }

    private static readonly Regex PixelMediaRe = new(
        @"\(\s*([0-9]+(?:\.[0-9]+)?)\s*x\s*([0-9]+(?:\.[0-9]+)?)\s*Pixels\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Parses a "(W x H Pixels)" canonical media name, or null if it isn't one.</summary>
    public static (double W, double H)? ParsePixelMedia(string? mediaName)
    {
        if (string.IsNullOrWhiteSpace(mediaName)) return null;
        Match m = PixelMediaRe.Match(mediaName);
        if (!m.Success) return null;
        double w = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        double h = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // Zero-size media are rejected so they can never yield a score of zero or divide a region
        // into nothing.
        return w > 0 && h > 0 ? (w, h) : null;
    }

    /// <summary>
    /// Picks the fixed media (canonical name) that best serves a render onto a region:
    /// the largest scale at which the region fits the media. Filters to media whose long
    /// side is &lt;= <paramref name="maxLongSidePx"/>. Without a region, the largest media wins.
    ///
    /// Returns null when no pixel media fits the ceiling.
    /// </summary>
    public static string? PickBestFitMedia(IEnumerable<string> mediaNames,
        double regionW, double regionH, int maxLongSidePx = MaxMediaLongSidePx)
    {
        string? best = null;
        // Starts below any real score so the first media that passes the filters is always taken.
        double bestScore = -1;
        bool hasRegion = regionW > 0 && regionH > 0;
        foreach (string name in mediaNames)
        {
            (double W, double H)? wh = ParsePixelMedia(name);
            if (wh is null) continue;
            if (Math.Max(wh.Value.W, wh.Value.H) > maxLongSidePx) continue;
            // Score is the scale at which the whole region fits the media, limited by the tighter
            // axis. E.g. 2048x1536 media on a 100x50 region scores min(20.48, 30.72) = 20.48.
            double score = hasRegion
                ? Math.Min(wh.Value.W / regionW, wh.Value.H / regionH)
                : wh.Value.W * wh.Value.H; // no region: bigger media = finer resolution
            // Strict comparison keeps the first media on ties, so input order decides between
            // equal scores.
            if (score > bestScore) { bestScore = score; best = name; }
        }
        return best;
    }
}
