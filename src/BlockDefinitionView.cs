/*
 * Builds the reply for a block definition as a string-keyed dictionary. Build counts children by
 * type, unions their boxes into a bbox and asks PlanFor how many entity detail dictionaries to
 * list. It then adds attribute definitions, nested block counts, warnings and a note that depends
 * on the frame. Keys whose data would be empty are left out rather than sent empty. Children drive
 * the counts, bbox, attributes and nesting, while the separate details list only supplies the
 * listed entries, matched to children by position.
 */
using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// get_block_definition'ın BLOK TANIMI (BlockTableRecord) modunun okunur görünümü.
///
/// Tanımdaki entity'ler handle taşımaz; index ile anılırlar ve yazma araçlarına verilemezler.
/// Koordinatlar ya tanım uzayında ya da bir örneğin dünya konumunda verilir.
/// </summary>
public static class BlockDefinitionView
{
    /// <summary>Bu sayıya kadar tüm entity'ler listelenir; üstünde tam liste için detail:true gerekir.</summary>
    public const int FullListThreshold = 50;

    /// <summary>detail:true ile bile en fazla bu kadar entity listelenir.</summary>
    public const int DetailCap = 200;

    /// <summary>Konum frame'i: koordinatların dünya konumunda mı, tanım uzayında mı verildiği.</summary>
    public const string FrameWorld = "world";

    public const string FrameDefinition = "definition";

    /// <summary>Kaç entity listeleneceği, kaçının omitted sayılacağı ve ipucu.</summary>
    public sealed record Plan(int Take, int Omitted, string? Hint);

    public static Plan PlanFor(int entityCount, bool detailRequested)
    {
        // At or under the threshold every entity is listed with no hint, whatever detailRequested
        // says; for example, 30 entities give Plan(30, 0, null).
        if (entityCount <= FullListThreshold) return new Plan(entityCount, 0, null);
        // Above the threshold without detail, nothing is listed and every entity counts as
        // omitted: 120 entities give Plan(0, 120, hint).
        if (!detailRequested)
            return new Plan(0, entityCount, $"Tanımda {entityCount} entity var ({FullListThreshold} üstü); tam liste için detail:true ver.");
        // With detail the cap applies: 250 entities give take 200 and omitted 50, while 120
        // entities give take 120, omitted 0 and no hint.
        var take = Math.Min(entityCount, DetailCap);
        var omitted = entityCount - take;
        return new Plan(take, omitted, omitted > 0 ? $"İlk {take} entity listelendi, {omitted} tanesi kırpıldı (cap {DetailCap})." : null);
    }

    public static System.Collections.Generic.Dictionary<string, object?> Build(
        string name,
        string source,
        string frame,
        double[]? basePoint,
        System.Collections.Generic.IReadOnlyList<BlockChild> children,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.Dictionary<string, object?>> details,
        bool detailRequested = false,
        System.Collections.Generic.IReadOnlyList<string>? warnings = null
    )
    {
        var result = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["status"] = "ok",
            ["name"] = name,
            ["source"] = source,
            ["frame"] = frame,
            ["entity_count"] = children.Count,
        };
        // A base point with fewer than two values is dropped without an error.
        if (basePoint != null && basePoint.Length >= 2) result["base_point"] = new[] { Geo.Round(basePoint[0]), Geo.Round(basePoint[1]) };

        result["type_counts"] = TypeCounts(children);
        var u = Union(children);
        // If no child contributed a box, the envelope stays null and the bbox key is left out.
        if (!u.IsNull) result["bbox"] = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["min"] = new[] { Geo.Round(u.MinX), Geo.Round(u.MinY) },
            ["max"] = new[] { Geo.Round(u.MaxX), Geo.Round(u.MaxY) },
            ["size"] = new[] { Geo.Round(u.Width), Geo.Round(u.Height) },
        };

        var plan = PlanFor(children.Count, detailRequested);
        if (plan.Take > 0)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>(plan.Take);
            // The loop stops at whichever of plan.Take and details.Count is smaller, so a short
            // details list yields fewer entries while omitted is still computed from
            // children.Count.
            for (var i = 0; i < plan.Take && i < details.Count; i++)
            {
                // The caller's dictionary itself receives the index key, because it goes into the
                // list by reference and is not copied.
                var d = details[i];
                // Tanım entity'si handle taşımaz; index ile anılır.
                d["index"] = i;
                list.Add(d);
            }
            result["entities"] = list;
        }
        if (plan.Omitted > 0) result["omitted"] = plan.Omitted;
        if (plan.Hint != null) result["hint"] = plan.Hint;

        // Attribute tanımları; tanımı olmayan child'lar atlanır.
        var attDefs = children.Select(c => c.AttributeDefinition).Where(a => a != null).Select(a => new System.Collections.Generic.Dictionary<string, object?>
        {
            ["tag"] = a!.Tag, ["prompt"] = a.Prompt, ["default"] = a.Default, ["constant"] = a.Constant, ["invisible"] = a.Invisible,
        }).ToList();
        if (attDefs.Count > 0) result["attribute_definitions"] = attDefs;

        // İç içe blok adlarının sayımı (büyük/küçük harf duyarsız).
        var nested = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in children)
        {
            var n = c.NestedBlockName;
            if (!string.IsNullOrEmpty(n))
                nested[n] = nested.TryGetValue(n, out var k) ? k + 1 : 1;
        }
        if (nested.Count > 0) result["nested_blocks"] = nested;

        if (warnings != null && warnings.Count > 0) result["warnings"] = warnings;

        // Any frame value other than FrameWorld gets the definition-space note.
        result["note"] = frame == FrameWorld
            ? "Bu entity'ler blok TANIMINA aittir, koordinatlar bu örneğin DÜNYA konumuna taşınmıştır. Handle taşımazlar (index ile anılırlar) ve yazma araçlarına verilemezler; tanımı değiştirmek yerine ya bloğu yeni bir adla define_block ile türet ya da referansı insert_blocks/modify_entities ile konumlandır."
            : "Bu entity'ler blok TANIMINA aittir, koordinatlar tanım uzayındadır (base_point'e göre). Handle taşımazlar (index ile anılırlar) ve yazma araçlarına verilemezler. Bir ÖRNEĞİN dünya koordinatları için aynı aracı o referansın handle'ı ile çağır.";

        return result;
    }

    public static System.Collections.Generic.Dictionary<string, int> TypeCounts(System.Collections.Generic.IReadOnlyList<BlockChild> children)
    {
        var byType = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var c in children)
        {
            // Null or empty types are pooled under "Unknown". Matching is ordinal, so "Line" and
            // "LINE" stay separate, unlike the case-insensitive nested block counts.
            var t = string.IsNullOrEmpty(c.Type) ? "Unknown" : c.Type;
            byType[t] = byType.TryGetValue(t, out var n) ? n + 1 : 1;
        }
        // Sayıya göre azalan, eşitlikte ada göre sıralı
        return byType.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
    }

    public static NetTopologySuite.Geometries.Envelope Union(System.Collections.Generic.IReadOnlyList<BlockChild> children)
    {
        // A default Envelope starts null, so an empty children list returns a null envelope.
        var u = new NetTopologySuite.Geometries.Envelope();
        foreach (var c in children)
        {
            var box = c.Bbox;
            // Children with no box, or with a null envelope, add nothing to the union.
            if (box != null && !box.IsNull) u.ExpandToInclude(c.Bbox);
        }
        return u;
    }
}
