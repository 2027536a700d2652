namespace CadCore;

/// <summary>
/// One ATTDEF to (optionally) seed: tag + the definition's TEXTSTRING
/// default + whether the definition is CONSTANT (stamped into every
/// reference at insert, not taskable per-instance).
/// </summary>
public sealed record AttDefSeed(string Tag, string? Default = null, bool Constant = false);

/// <summary>
/// One ATTRIB to create on a reference: final tag + final text.
/// </summary>
public sealed record AttribToCreate(string Tag, string Value);

/// <summary>
/// Pure seeding plan — the testable half of the bulk insert's attribute
/// edge (BiriktirilmisWriteTool.md). The "Tek Tek" habit of an LLM is a
/// prompt artifact, not a capability gap: given a definition's ATTDEFs and
/// the kind's per-instance values, this builds the COMPLETE ATTRIB list
/// deterministically, matching exactly the contract the single-insert
/// <c>attdefs=...</c> mode used inline (values.Get(tag) ?? default).
///
/// Constants are skipped (recreating one as an ATTRIB would duplicate the
/// tag and override the definition's value = scene drift). Requested tags
/// the block does not define come back in <c>unresolved</c> with an
/// actionable reason, so the caller's pre-flight names them instead of
/// failing inside COM.
/// </summary>
public static class AttributeSeeder
{
    /// <param name="definitionAttDefs">
    /// Every visible ATTDEF of a block definition, in stable index order:
    /// original tag + TEXTSTRING + constant flag.
    /// </param>
    /// <param name="requested">
    /// Per-instance values keyed by ORIGINAL tag (may be empty). Lookup is
    /// case-insensitive, consistent with the existing "match by tag" UX.
    /// </param>
    public static (IReadOnlyList<AttribToCreate> attribs, IReadOnlyList<string> unresolved)
        Plan(IReadOnlyList<AttDefSeed> definitionAttDefs,
             IReadOnlyDictionary<string, string>? requested)
    {
        var attribs = new List<AttribToCreate>();
        var unresolved = new List<string>();
        var seeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in definitionAttDefs)
        {
            // Empty tags are skipped without being seeded and produce no ATTRIB.
            if (string.IsNullOrEmpty(d.Tag)) continue;
            // Constant attdefs are baked into every reference at insert
            // (AttributeCollection). Porting one to an ATTRIB would put a
            // second tag in the instance's collection and override the
            // definition's current value — drift against an installed
            // standard the run did not ask to change.
            if (d.Constant) continue;
            // Only non-constant tags are recorded, so a request naming a constant lands in
            // unresolved below.
            seeded.Add(d.Tag);
            // A requested value wins over the definition default, and a null default becomes "",
            // so every seeded tag yields exactly one ATTRIB.
            var value = (requested != null && TryGetCI(requested, d.Tag, out var v))
                ? v
                : (d.Default ?? "");
            attribs.Add(new AttribToCreate(d.Tag, value));
        }

        if (requested != null)
            foreach (var tag in requested.Keys)
                if (!seeded.Contains(tag))
                {
                    // A requested tag that misses the seeded set is checked against the constants
                    // so the reason can say why it cannot be set, instead of reporting it absent.
                    var isConstant = System.Linq.Enumerable.Any(definitionAttDefs,
                        d => d.Constant && string.Equals(d.Tag, tag, StringComparison.OrdinalIgnoreCase));
                    unresolved.Add(isConstant
                        ? $"'{tag}': bu blokta SABİT (constant) bir attribute — değeri tanımda durur, örnek bazında değiştirilemez."
                        : $"'{tag}': bu blokta böyle bir attribute yok" + Available(seeded));
                }

        return (attribs, unresolved);
    }

    /// <summary>
    /// Listed tags are sorted case-insensitively so the message text does not depend on definition
    /// order.
    /// </summary>
    private static string Available(HashSet<string> seeded)
        => seeded.Count == 0 ? " (blokta hiç attribute yok)." :
           " (mevcut olanlar: " + string.Join(", ", seeded.OrderBy(t => t, StringComparer.OrdinalIgnoreCase)) + ").";

    private static bool TryGetCI(IReadOnlyDictionary<string, string> map, string key, out string value)
    {
        // An exact-key lookup is tried first; the linear case-insensitive scan runs only on a miss
        // and takes the first match in enumeration order.
        if (map.TryGetValue(key, out value!)) return true;
        foreach (var kv in map)
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            { value = kv.Value; return true; }
        value = "";
        return false;
    }
}
