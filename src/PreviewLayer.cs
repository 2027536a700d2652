namespace CadCore;

/// <summary>
/// Önizleme katmanı sözleşmesi: önizleme entity'leri, gerçek hedef katman adının önüne
/// sabit bir ön ek konarak ayrı katmanlarda tutulur.
/// </summary>
public static class PreviewLayer
{
    public const string Prefix = "_AI_PREVIEW_";

    /// <summary>
    /// Önizleme, entity'nin kendi hedef katmanı yerine ön ekli bir katmana alınır —
    /// böylece gerçek katman üzerine yazılmaz.
    /// </summary>
    public static string ToPreview(string targetLayer) => Prefix + targetLayer;

    /// <summary>
    /// Ordinal and case-sensitive, while OrphanLayers deduplicates case-insensitively.
    /// </summary>
    public static bool IsPreview(string layer) =>
        layer.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Strips exactly one prefix; a name that does not start with it is returned unchanged.
    /// </summary>
    public static string ToReal(string layer) =>
        IsPreview(layer) ? layer[Prefix.Length..] : layer;

    /// <summary>
    /// Verilen canlı entity katmanları içinden <see cref="Prefix"/> ön ekli olanları
    /// büyük/küçük harf duyarsız tekrarsız ve sıralı olarak listeler.
    /// </summary>
    public static string[] OrphanLayers(IEnumerable<string> liveEntityLayers) =>
        liveEntityLayers.Where(IsPreview)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
