using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// Blok tanım geometrisini referans konumuna yerleştiren transform matematiği.
/// </summary>
public static class BlockTransform
{
    /// <summary>
    /// INSERT dönüşümünün 4x4 matrisi (satır düzeninde): taban noktası ölçeklenip döndürülerek
    /// ekleme noktasına (insX, insY) taşınır.
    /// </summary>
    public static double[] Matrix(double baseX, double baseY, double insX, double insY, double sx, double sy, double rotRad)
    {
        var cos = Math.Cos(rotRad);
        var sin = Math.Sin(rotRad);
        var m0 = sx * cos;
        var m2 = -sy * sin;
        var m3 = sx * sin;
        var m5 = sy * cos;
        // The translation is chosen so the base point maps exactly to the insert point.
        var tx = insX - (m0 * baseX + m2 * baseY);
        var ty = insY - (m3 * baseX + m5 * baseY);
        // Row-major: the first row is m0, m2, 0, tx, so x' = m0·x + m2·y + tx.
        return new[] { m0, m2, 0, tx, m3, m5, 0, ty, 0, 0, 1, 0, 0, 0, 0, 1 };
    }

    /// <summary>Taban noktasına göre verilmiş tek bir ofseti ölçekleyip döndürerek ekleme noktasına yerleştirir.</summary>
    public static double[] PlacePoint(double offX, double offY, double insX, double insY, double sx, double sy, double rotRad)
    {
        var cos = Math.Cos(rotRad);
        var sin = Math.Sin(rotRad);
        // Scale is applied before rotation, matching Matrix.
        var dx = offX * sx;
        var dy = offY * sy;
        return new[] { insX + dx * cos - dy * sin, insY + dx * sin + dy * cos };
    }

    /// <summary>
    /// Tanım bbox'ını referans konumuna yerleştirilmiş BBOX olarak döndürür: 4 köşe transform edilip
    /// yeni kutu kurulur. Boş bbox ekleme noktasına indirgenir.
    /// </summary>
    public static Envelope Place(Envelope local, double baseX, double baseY, double insX, double insY, double sx, double sy, double rotRad)
    {
        // An empty box collapses to the insert point instead of staying null, so callers always
        // get a usable envelope.
        if (local.IsNull) return new Envelope(insX, insX, insY, insY);

        var cos = Math.Cos(rotRad);
        var sin = Math.Sin(rotRad);
        var result = new Envelope();
        var corners = new[] { (x: local.MinX, y: local.MinY), (x: local.MaxX, y: local.MinY), (x: local.MaxX, y: local.MaxY), (x: local.MinX, y: local.MaxY) };
        foreach (var c in corners)
        {
            var dx = (c.x - baseX) * sx;
            var dy = (c.y - baseY) * sy;
            result.ExpandToInclude(insX + dx * cos - dy * sin, insY + dx * sin + dy * cos);
        }
        return result;
    }
}
