namespace CadCore;

/// <summary>
/// Decides whether a rendered image is "blank" enough to warrant one sturdier
/// re-snap. A top-down plan where the layout drew nothing — no viewport, a
/// frozen viewport, an empty modelspace — grabs as a uniform sheet. Measured:
/// 1600x1131 paper render = 1,809,600 samples, 1,806,954 on one colour (the
/// white paper); the two stragglers were anti-aliased text. Content renders
/// spread across hundreds of colours, so max/total beats 0.998 in practice.
/// </summary>
public static class BlankImageCheck
{
    public const double DefaultDominance = 0.998;
    public const int DefaultTolerance = 4;

    /// <summary>
    /// True when one colour (within <paramref name="tolerance"/> per channel)
    /// covers at least <paramref name="dominance"/> of the samples.
    /// </summary>
    public static bool IsUniform(IReadOnlyList<int> rgbSamples,
        double dominance = DefaultDominance, int tolerance = DefaultTolerance)
    {
        // Null or no samples counts as blank, so a missing render still triggers the re-snap.
        if (rgbSamples == null || rgbSamples.Count == 0) return true;

        // Majority bucket by exact colour first — cheap and usually decisive.
        var counts = new Dictionary<int, int>();
        foreach (var s in rgbSamples)
        {
            counts.TryGetValue(s, out var c);
            counts[s] = c + 1;
        }
        // Starting bestCount at -1 guarantees the first entry is taken; on a tie, the first in
        // dictionary order wins.
        int best = 0, bestCount = -1;
        foreach (var kv in counts)
            if (kv.Value > bestCount) { bestCount = kv.Value; best = kv.Key; }

        // Count everything near that colour (anti-aliased edges scatter).
        int br = (best >> 16) & 255, bg = (best >> 8) & 255, bb = best & 255;
        int near = 0;
        foreach (var s in rgbSamples)
        {
            int r = (s >> 16) & 255, g = (s >> 8) & 255, b = s & 255;
            // Each channel is checked on its own with ±tolerance; the default of 4 absorbs slight
            // anti-alias shifts around the dominant colour.
            if (Math.Abs(r - br) <= tolerance && Math.Abs(g - bg) <= tolerance && Math.Abs(b - bb) <= tolerance)
                near++;
        }
        // Using the published measurement, 0.998 × 1,809,600 = 1,805,980.8 samples must be near
        // the dominant colour for the image to count as blank; the measured 1,806,954 clear it.
        return near >= dominance * rgbSamples.Count;
    }
}
