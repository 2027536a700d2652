namespace CadCore;

/// <summary>
/// Pure naming/tagging policy for catalog block definitions.
///
/// The tag is a stable fingerprint tag carried in the block definition's
/// description. Detecting "the same fingerprint block is already cataloged"
/// by name alone is brittle; the tag makes the detection correct.
///
/// This type is deliberately side-effect-free: it only encodes the
/// naming/tagging decision.
/// </summary>
public static class CatalogBlockNaming
{
    /// <summary>
    /// Builds the stable catalog tag for a given fingerprint. Empty/blank
    /// fingerprints yield null (no tag -> never matches another fingerprint).
    /// </summary>
    public static string? Tag(string? fingerprint)
        => string.IsNullOrWhiteSpace(fingerprint) ? null : "cizgen:" + fingerprint;

    /// <summary>
    /// Changes the name to a collision-safe tagged name ONLY when all three hold:
    /// (a) a fingerprint is present, (b) a block with the ordinary name already
    /// exists, and (c) that existing block definition's description does not
    /// already carry the SAME stable tag.
    ///
    /// If the same fingerprint already exists under the ordinary name, the
    /// ordinary name wins.
    /// </summary>
    public static string ResolveName(string name, string? fingerprint, bool sameNameExists, string? existingTag)
    {
        // Example: name "Door", fingerprint "ab12", an existing "Door" tagged otherwise gives
        // "Door_ab12"; tagged "cizgen:ab12" keeps "Door".
        var tag = Tag(fingerprint);
        // A blank fingerprint has no tag and always keeps the ordinary name, even on a clash.
        return tag is not null && sameNameExists && existingTag != tag
            ? name + "_" + fingerprint
            : name;
    }
}
