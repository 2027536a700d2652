/*
 * Rounds a value to three decimals, with midpoint values rounded away from zero.
 */
using NetTopologySuite.Geometries;

namespace CadCore;

public static class Geo
{
    public static double Round(double v) => System.Math.Round(v, 3, System.MidpointRounding.AwayFromZero);
}
