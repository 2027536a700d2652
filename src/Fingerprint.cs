using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// Structural fingerprint of a geometry cluster: the same shape placed anywhere, in any member
/// order, gets the same fingerprint; W and H are the size of the members' union box.
/// </summary>
public static class Fingerprint
{
    /// <summary>
    /// Each member becomes a token of its type, its closed flag and its geometry relative to the
    /// union box's minimum corner, quantized by <see cref="IndexConfig.FingerprintQuantum"/>; the
    /// sorted tokens are hashed. No members gives ("", 0, 0), which never matches a catalog entry.
    /// </summary>
    public static (string Fp, double W, double H) Compute(IEnumerable<CadEntity> members)
    {
        var list = members.ToList();
        if (list.Count == 0) return ("", 0, 0);
        var box = new Envelope();
        foreach (var e in list) box.ExpandToInclude(e.Bbox);

        string Q(double v, double origin) =>
            ((long)Math.Round((v - origin) / IndexConfig.FingerprintQuantum)).ToString(CultureInfo.InvariantCulture);
        string Pt(double x, double y) => Q(x, box.MinX) + "," + Q(y, box.MinY);

        var tokens = list.Select(e =>
        {
            string geom = e.Points is { Length: > 0 } pts
                ? string.Join(";", pts.Select(p => Pt(p.X, p.Y)))
                : e.Type is CadEntityType.Circle or CadEntityType.Arc && e.Radius is { } r
                    ? Pt(e.Center.X, e.Center.Y) + ";r" + Q(r, 0)
                    : Pt(e.Bbox.MinX, e.Bbox.MinY) + ";" + Pt(e.Bbox.MaxX, e.Bbox.MaxY);
            return $"{e.Type}|{(e.Closed ? 1 : 0)}|{geom}";
        }).OrderBy(t => t, StringComparer.Ordinal);

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", tokens)));
        return ("fp:" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant(), Geo.Round(box.Width), Geo.Round(box.Height));
    }
}
