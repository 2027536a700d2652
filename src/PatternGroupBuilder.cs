namespace CadCore;

/// <summary>
/// Groups identical item instances into pattern groups. The vector DXF route clusters raw
/// primitives and fingerprints them; the DWG/block route groups real INSERT references
/// by block name, so a repeated block is ONE group with count=N.
/// </summary>
public static class PatternGroupBuilder
{
    /// <summary>
    /// Build the index model. <paramref name="blockDefs"/> optionally maps normalized block name to
    /// (fingerprint, w, h); vector groups matching a definition's fingerprint and size are tagged with its name.
    /// </summary>
    public static IndexModel Build(
        IReadOnlyList<CadEntity> entities,
        IReadOnlyDictionary<string, (string Fp, double W, double H)>? blockDefs = null)
    {
        // ToDictionary throws on a duplicate handle, so every entity handle must be unique or
        // Build fails before any grouping.
        var byHandle = entities.ToDictionary(e => e.Handle);
        var blockRefs = entities.Where(e => e.Type == CadEntityType.BlockReference && !string.IsNullOrWhiteSpace(e.BlockName)).ToList();
        // Block references with a blank name fall out of both lists: they are neither grouped by
        // name nor clustered as geometry.
        var rest = entities.Where(e => e.Type != CadEntityType.BlockReference).ToList();

        var clusters = new List<Cluster>();
        var groups = new List<PatternGroup>();
        int nc = 0, ng = 0;

        // 1) Block-name grouping
        var byBlock = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // The first reference seen for a name fixes the group's size; later instances of the same
        // block do not change it.
        var blockGeom = new Dictionary<string, (double W, double H)>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in blockRefs)
        {
            // Each block reference becomes its own one-handle cluster, so a block placed N times
            // gives one group whose members are N clusters.
            string cid = $"bc{++nc}";
            clusters.Add(new Cluster(cid, new[] { e.Handle }, e.Bbox));
            // Names are trimmed, upper-cased and have inner space runs collapsed, so " door  a"
            // and "DOOR A" land in the same group.
            string key = Normalize(e.BlockName!);
            if (!byBlock.TryGetValue(key, out var list)) byBlock[key] = list = new List<string>();
            list.Add(cid);
            if (!blockGeom.ContainsKey(key)) blockGeom[key] = (e.Bbox.Width, e.Bbox.Height);
        }
        foreach (var (key, members) in byBlock)
        {
            var g = blockGeom[key];
            groups.Add(new PatternGroup($"pg{++ng}", "block:" + Normalize(key), members.ToArray(),
                Geo.Round(g.W), Geo.Round(g.H), Normalize(key), "block", members[0]));
        }

        // 2) Fingerprint grouping for the remaining vector geometry
        var clusterResult = Clusterer.Cluster(rest);
        var fpGroups = new Dictionary<string, (List<string> Ids, double W, double H)>();
        foreach (var c in clusterResult.Clusters)
        {
            // Handles that are missing from the entity map are skipped rather than failing the
            // fingerprint.
            var members = c.Handles.Where(byHandle.ContainsKey).Select(h => byHandle[h]);
            var (fp, w, h) = Fingerprint.Compute(members);
            clusters.Add(c);
            // The size kept for a fingerprint is the first cluster's; later clusters with the same
            // fingerprint only add their id.
            if (fpGroups.TryGetValue(fp, out var g)) g.Ids.Add(c.Id);
            else fpGroups[fp] = (new List<string> { c.Id }, w, h);
        }
        foreach (var (fp, g) in fpGroups)
        {
            // Optional: tag as a match for a block definition with same fp (not same name)
            string? label = null; string? source = null;
            // Matching goes by fingerprint and size, not name, and the first definition in
            // dictionary order that passes wins.
            if (blockDefs != null && TryMatchBlockDef(blockDefs, fp, g.W, g.H, out var bname))
            {
                label = bname + " (patlatılmış)";
                source = "block-match";
            }
            groups.Add(new PatternGroup($"pg{++ng}", fp, g.Ids.ToArray(), g.W, g.H, label, source, g.Ids[0]));
        }

        // Fill dominant_layer once the final cluster set is known.
        var clusterById = clusters.ToDictionary(c => c.Id);
        for (int i = 0; i < groups.Count; i++)
        {
            // Group sizes are final at this point, so the dominant layer counts every entity
            // handle across all member clusters.
            var memberHandles = groups[i].ClusterIds.SelectMany(cid => clusterById.TryGetValue(cid, out var c) ? c.Handles : Array.Empty<string>());
            groups[i] = groups[i] with { DominantLayer = DominantLayer(memberHandles, byHandle) };
        }

        return new IndexModel(clusters, groups, clusterResult.Structural);
    }

    private static string? DominantLayer(IEnumerable<string> handles, IReadOnlyDictionary<string, CadEntity> byHandle)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var h in handles)
        {
            if (!byHandle.TryGetValue(h, out var e) || string.IsNullOrEmpty(e.Layer)) continue;
            counts.TryGetValue(e.Layer, out var n);
            counts[e.Layer] = n + 1;
        }
        // Ties in count go to the ordinally smallest layer name, which keeps the result
        // deterministic; no named layer gives null.
        return counts.Count == 0 ? null : counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key;
    }

    private static bool TryMatchBlockDef(IReadOnlyDictionary<string, (string Fp, double W, double H)> defs, string fp, double w, double h, out string name)
    {
        foreach (var kv in defs)
        {
            if (kv.Value.Fp == fp && SizeCompatible(kv.Value.W, kv.Value.H, w, h)) { name = kv.Key; return true; }
        }
        name = "";
        return false;
    }

    // size compatible within 2% (at least 1 unit), regardless of orientation
    private static bool SizeCompatible(double w1, double h1, double w2, double h2)
    {
        // Each pair is sorted short side first, so a 10x40 box matches a 40x10 one.
        var (a, b) = w1 <= h1 ? (w1, h1) : (h1, w1);
        var (c, d) = w2 <= h2 ? (w2, h2) : (h2, w2);
        return Close(a, c) && Close(b, d);
    }

    private static bool Close(double x, double y)
    {
        // The tolerance is 2% of the larger value with a floor of 1 unit: 100 vs 101.5 passes (tol
        // 2), and 10 vs 11 passes only through the 1-unit floor.
        double tol = Math.Max(1.0, 0.02 * Math.Max(Math.Abs(x), Math.Abs(y)));
        return Math.Abs(x - y) <= tol;
    }

    public static string Normalize(string name)
        => string.Join(" ", name.Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
