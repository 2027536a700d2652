namespace CadCore;

/// <summary>
/// Önizleme işaretçisinin görünümü: renk indeksi, çizgi tipi ve isteğe bağlı gerçek renk.
/// </summary>
public sealed record PreviewAppearance(short ColorIndex, string Linetype, int Rgb = -1)
{
    /// <summary>
    /// -1 is the default meaning no true colour; any non-negative Rgb counts as set.
    /// </summary>
    public bool HasTrueColor => Rgb >= 0;
}

public static class PreviewMarkContract
{
    public const string RegAppName = "CIZGEN_PREVIEW";
    public const short PreviewColorIndex = 6;
    public const string PreviewLinetype = "DASHED";

    /// <summary>
    /// Index 256 with "ByLayer" leaves colour and linetype to the layer.
    /// </summary>
    public static PreviewAppearance Default { get; } = new(AciColor.ByLayer, "ByLayer");

    /// <summary>
    /// Önceden kaydedilmiş bir görünüm varsa o korunur; yoksa mevcut görünüm kaydedilir.
    /// </summary>
    public static PreviewAppearance AppearanceToSave(
        PreviewAppearance? alreadySaved, PreviewAppearance current)
        => alreadySaved ?? current;
}
