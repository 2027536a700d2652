namespace CadCore;

/// <summary>Result of a measurement.</summary>
public sealed record MeasureResult(string Status, double Distance, double Dx, double Dy, double AngleDeg);

/// <summary>
/// Measures the distance and angle between two 2D points.
/// </summary>
public static class MeasureCalc
{
    /// <summary>
    /// Computes the Cartesian distance, delta components, and angle from point 1 to point 2.
    /// </summary>
    public static MeasureResult Between(double x1, double y1, double x2, double y2)
    {
        // Deltas run from point 1 to point 2, so swapping the points flips their signs and turns
        // the angle by 180 degrees.
        var dx = x2 - x1;
        var dy = y2 - y1;
        var distance = Math.Sqrt((dx * dx) + (dy * dy));
        var angleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        // Atan2 returns -180 to 180, so this folds the angle into 0 to 360, e.g. -90 becomes 270.
        // Coincident points give 0.
        if (angleDeg < 0)
        {
            angleDeg += 360.0;
        }

        return new MeasureResult(
            "ok",
            Geo.Round(distance),
            Geo.Round(dx),
            Geo.Round(dy),
            Geo.Round(angleDeg));
    }
}
