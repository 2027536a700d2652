using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// Geometry helpers for multiline text (MTEXT) entities.
/// </summary>
public static class MTextGeometry
{
    /// <summary>
    /// Axis-aligned bounding box of MTEXT ink, computed from the insertion point,
    /// text width, text height and attachment point.
    /// </summary>
    public static Envelope TightBbox(double locX, double locY, double width, double height, int attachment)
    {
        // Attachment 1 to 9 maps to a 3x3 grid: column 0 is left, 1 centre, 2 right; row 0 is top,
        // 1 middle, 2 bottom. For example, 6 gives col 2, row 1.
        var col = (attachment - 1) % 3;
        var row = (attachment - 1) / 3;

        double minX = col switch
        {
            0 => locX,
            1 => locX - width / 2,
            _ => locX - width,
        };
        var maxX = minX + width;

        // Row 0 anchors at the top, so the box grows downward from locY.
        var maxY = row switch
        {
            0 => locY,
            1 => locY + height / 2,
            _ => locY + height,
        };
        var minY = maxY - height;
        return new Envelope(minX, maxX, minY, maxY);
    }
}
