using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// Blok tanım uzayındaki bbox'ın bir INSERT örneği için dünya sınırı: dört köşe taban noktasına göre
/// ölçeklenir, döndürülür ve ekleme noktasına taşınır.
/// </summary>
public static class BlockInsertGeometry
{
    /// <summary>
    /// Rotation is in radians and one uniform scale is applied to both axes. Example: box
    /// (0,0)-(2,1), base (0,0), position (10,0), rotation π/2 gives about (9,0)-(10,2).
    /// </summary>
    public static Envelope WorldBbox(Envelope def, double baseX, double baseY, double posX, double posY, double rotation = 0, double scale = 1)
    {
        var cos = Math.Cos(rotation);
        var sin = Math.Sin(rotation);
        var result = new Envelope();
        // Tam 4 köşe — stackalloc, döngü başına heap allocation yok
        Span<(double X, double Y)> corners = stackalloc (double, double)[] { (def.MinX, def.MinY), (def.MinX, def.MaxY), (def.MaxX, def.MinY), (def.MaxX, def.MaxY) };
        // All four corners are needed because a rotated box's extremes can come from any corner.
        foreach (var (cx, cy) in corners)
        {
            var dx = (cx - baseX) * scale;
            var dy = (cy - baseY) * scale;
            result.ExpandToInclude(posX + (dx * cos - dy * sin), posY + (dx * sin + dy * cos));
        }
        return result;
    }
}
