/*
 * Builds CadEntity and LayerInfo records for tests, deriving each entity's envelope from its
 * geometry so a test supplies only coordinates and names. Pts turns a flat x, y list into
 * coordinates, and Env folds those into the envelope that Line and Poly pass along.
 */
using NetTopologySuite.Geometries;

namespace CadCore.Tests;

/// <summary>Builds the entity snapshots and tables a caller hands in.</summary>
internal static class K
{
    /// <summary>
    /// Starts from NetTopologySuite's null envelope, so an empty point list yields a null envelope.
    /// </summary>
    public static Envelope Env(IEnumerable<Coordinate> pts)
    {
        var env = new Envelope();
        foreach (var p in pts) env.ExpandToInclude(p);
        return env;
    }

    /// <summary>
    /// Reads values in x, y pairs; an odd trailing value is dropped by the integer division.
    /// </summary>
    public static Coordinate[] Pts(params double[] xy) =>
        Enumerable.Range(0, xy.Length / 2).Select(i => new Coordinate(xy[2 * i], xy[2 * i + 1])).ToArray();

    public static CadEntity Line(string h, double x1, double y1, double x2, double y2, string layer = "0")
    {
        var pts = Pts(x1, y1, x2, y2);
        return new CadEntity(h, CadEntityType.Line, layer, Env(pts), Points: pts);
    }

    public static CadEntity Poly(string h, bool closed, string layer, params double[] xy)
    {
        var pts = Pts(xy);
        return new CadEntity(h, CadEntityType.Polyline, layer, Env(pts), Points: pts, Closed: closed);
    }

    public static CadEntity Circle(string h, double cx, double cy, double r, string layer = "0") =>
        new(h, CadEntityType.Circle, layer, new Envelope(cx - r, cx + r, cy - r, cy + r), Radius: r);

    /// <summary>
    /// The text box estimates width as 0.6 × height per character: "AB" at height 2.5 gives a width
    /// of 3.
    /// </summary>
    public static CadEntity Text(string h, string text, double x, double y, double height = 2.5, string layer = "TEXT") =>
        new(h, CadEntityType.DBText, layer, new Envelope(x, x + height * text.Length * 0.6, y, y + height),
            TextContent: text, TextHeight: height, InsertPoint: [x, y]);

    /// <summary>
    /// The envelope is a w-by-ht box centred on the insertion point; rotation and scale are stored
    /// but not applied to it.
    /// </summary>
    public static CadEntity Block(string h, string name, double x, double y, double w = 1, double ht = 1, string layer = "0",
        double rot = 0, double[]? scale = null) =>
        new(h, CadEntityType.BlockReference, layer, new Envelope(x - w / 2, x + w / 2, y - ht / 2, y + ht / 2),
            BlockName: name, InsertPoint: [x, y], Rotation: rot, Scale: scale ?? [1, 1]);

    /// <summary>
    /// Defaults describe a visible, thawed, unlocked layer with colour 7 and the Continuous
    /// linetype.
    /// </summary>
    public static LayerInfo Layer(string name, short color = 7, string linetype = "Continuous",
        bool off = false, bool frozen = false, bool locked = false, bool usedInBlocks = false) =>
        new(name, color, linetype, off, frozen, locked, usedInBlocks);
}
