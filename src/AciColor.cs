namespace CadCore;

/// <summary>
/// AutoCAD ACI (AutoCAD Color Index) names for the 256-color palette.
/// Mirrors the TS helper in headless-executor.ts so the manifest reports
/// the same canonical names from either backend.
///
/// Index 0 = ByBlock, 256 = ByLayer (not in the 0..254 table).
/// Drawing indices 1..9 map to the classic names; 10+ fall back to "ACI {N}"
/// because the 8-bit hue lookup table isn't something we need to ship yet.
/// </summary>
public static class AciColor
{
    public const short ByBlock = 0;
    public const short ByLayer = 256;

    // 1-9 have canonical names; 10+ use a generic fallback.
    private static readonly string[] StandardNames =
    {
        "",          // 0 - not used
        "red",       // 1
        "yellow",    // 2
        "green",     // 3
        "cyan",      // 4
        "blue",      // 5
        "magenta",   // 6
        "white",     // 7 (stays white regardless of background)
        "dark grey", // 8
        "light grey" // 9
    };

    public static string Name(short index)
    {
        if (index == ByLayer) return "ByLayer";
        if (index == ByBlock) return "ByBlock";
        // StandardNames.Length is 10, so only 1..9 get a name; index 0 is caught above, and
        // negatives or 10+ fall through to the generic form, e.g. 42 gives "ACI 42".
        if (index >= 1 && index < StandardNames.Length) return StandardNames[index];
        return $"ACI {index}";
    }

    /// <summary>
    /// Describe the colour the user actually sees. When the entity is ByLayer
    /// we return the owning layer's colour instead of the literal "ByLayer"
    /// string, since an AI-composed layout needs concrete values to reproduce.
    /// </summary>
    public static string Describe(short assigned, short? layerColorIndex)
    {
        // An explicit colour, ByBlock included, is reported as is; only ByLayer defers to the
        // layer.
        if (assigned != ByLayer) return Name(assigned);
        // A missing layer colour, or one that is itself ByLayer or ByBlock, gives no concrete
        // value, so the literal "ByLayer" is returned.
        if (layerColorIndex is short li && li != ByLayer && li != ByBlock)
            return Name(li);
        return "ByLayer";
    }
}
