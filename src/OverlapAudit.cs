using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// Per-handle overlap / duplicate detection ("parts on top of each other").
///
/// Key = geometry fingerprint + layer, so only true duplicates (same outline, same
/// layer, near-coincident) merge.
///
/// An STR spatial index prunes candidates before the Union-Find, so large drawings
/// avoid a brute-force every-pair comparison.
/// </summary>
public static class OverlapAudit
{
    /// <summary>One drawn part.</summary>
    /// <param name="Key">Fingerprint+layer key: only parts with the SAME key are candidates to overlap.</param>
    /// <param name="Cx">Bounding-box centre X.</param>
    /// <param name="Cy">Bounding-box centre Y.</param>
    /// <param name="MinDim">Smaller bbox side — scales the proximity epsilon so it tracks the part's real size.</param>
    /// <param name="Handle">AutoCAD handle.</param>
    public readonly record struct Item(string Handle, string Key, double Cx, double Cy, double MinDim);

    /// <summary>A reported overlapping group.</summary>
    /// <param name="Key">Key shared by the group's members.</param>
    /// <param name="Handles">AutoCAD handles, sorted ordinally.</param>
    public sealed record Cluster(string Key, string[] Handles);

    /// <summary>Reported overlapping-handle clusters of size ≥ 2.</summary>
    /// <param name="items">Every drawn part's fingerprint+layer key, centre, and size.</param>
    /// <param name="epsilonFraction">Proximity epsilon as a fraction of a part's own size.</param>
    /// <param name="absoluteEps">Absolute epsilon floor in drawing units.</param>
    /// <returns>Clusters with ≥2 members, ordered by their first member's input index.</returns>
    public static IReadOnlyList<Cluster> Find(IReadOnlyList<Item> items, double epsilonFraction, double absoluteEps)
    {
        var n = items.Count;
        if (n < 2) return Array.Empty<Cluster>();

        // Per-item epsilon so it doesn't collapse on tiny parts and tracks each part's own size (see Item.MinDim).
        var eps = new double[n];
        // STR-tree queried by epsilon-expanded bbox.
        var tree = new NetTopologySuite.Index.Strtree.STRtree<int>();
        for (var i = 0; i < n; i++)
        {
            // For example, with epsilonFraction 0.01 and absoluteEps 0.5, a part with MinDim 200
            // gets 2, and a part with MinDim 10 gets 0.1, raised to 0.5. A zero-size bbox always
            // gets the floor.
            eps[i] = Math.Max(epsilonFraction * items[i].MinDim, absoluteEps);
            tree.Insert(new Envelope(new Coordinate(items[i].Cx, items[i].Cy)), i);
        }
        // Build once every item is inserted; the packed tree accepts no inserts after this.
        tree.Build();

        // Union-Find over the candidate pairs; each i is united with the matching hits j > i of its own tree query.
        var parent = new int[n];
        for (var i = 0; i < n; i++) parent[i] = i;

        for (var i = 0; i < n; i++)
        {
            var env = new Envelope(new Coordinate(items[i].Cx, items[i].Cy));
            // The expanded box is a square around the centre, a superset of the circle tested
            // below; the tree only prunes and the exact distance check decides.
            env.ExpandBy(eps[i]);
            var hits = tree.Query(env);
            foreach (var j in hits)
            {
                // A query always returns the item itself, and each pair turns up in both queries;
                // keeping only j > i tests every pair exactly once.
                if (j <= i) continue;
                if (!string.Equals(items[i].Key, items[j].Key, StringComparison.Ordinal)) continue;
                // Centres must lie within the smaller of the two epsilons (inclusive).
                var dcx = items[i].Cx - items[j].Cx;
                var dcy = items[i].Cy - items[j].Cy;
                // Taking the smaller epsilon makes the test symmetric, so the result does not
                // depend on which item's query found the pair. The box query used eps[i], which is
                // never below this minimum, so no qualifying pair is missed.
                if (Math.Sqrt(dcx * dcx + dcy * dcy) <= Math.Min(eps[i], eps[j])) Union(parent, i, j);
            }
        }

        // Group by root, then order the clusters by their first member's input index.
        var byRoot = new Dictionary<int, List<int>>();
        for (var i = 0; i < n; i++)
        {
            var r = Root(parent, i);
            if (!byRoot.TryGetValue(r, out var members)) { members = new List<int>(); byRoot[r] = members; }
            members.Add(i);
        }

        var result = new List<Cluster>();
        // Members are added in ascending index, so m[0] is each group's smallest index and the
        // output order does not depend on dictionary order.
        foreach (var members in byRoot.Values.OrderBy(m => m[0]))
        {
            if (members.Count < 2) continue;
            // Ordinal sort keeps the handle order independent of input order and culture.
            var handles = members.Select(idx => items[idx].Handle).OrderBy(h => h, StringComparer.Ordinal).ToArray();
            // Union only joins equal keys, so every member shares the first member's key.
            result.Add(new Cluster(items[members[0]].Key, handles));
        }
        return result;
    }

    /// <summary>
    /// Cross interference — the same detection as <see cref="Find"/> (fingerprint
    /// key, epsilon pairing, Union-Find), but over pattern-group instances instead
    /// of raw parts, and only reported when a cluster mixes block instances with
    /// free pattern instances ("a pattern part overlapped a block").
    /// Pattern-only / block-only overlaps are not reported here. Read-only over
    /// <see cref="IndexModel"/>.
    /// </summary>
    /// <param name="model">The index model (every pattern group's instances).</param>
    /// <param name="blockDefs">Block name → geometry fingerprint + centre.</param>
    /// <param name="epsilonFraction">Proximity epsilon as a fraction of a part's own size (see <see cref="Find"/>).</param>
    /// <param name="absoluteEps">Absolute epsilon floor in drawing units (see <see cref="Find"/>).</param>
    /// <returns>
    /// One cluster per interference, <c>Key</c> = the first block instance's block name,
    /// <c>Handles</c> = every handle of every instance in the cluster.
    /// </returns>
    /// <remarks>
    /// A pattern-group instance's fingerprint is the block fingerprint when its
    /// group is a block group (<c>LabelSource == "block"</c>, label = block name)
    /// whose block is in the table, else the group's stored fingerprint.
    /// </remarks>
    public static IReadOnlyList<Cluster> FindCrossOverlaps(
        IndexModel model,
        IReadOnlyDictionary<string, (string Fp, double Cx, double Cy)> blockDefs,
        double epsilonFraction,
        double absoluteEps)
    {
        // ToDictionary throws if two clusters share an Id.
        var clusterById = model.Clusters.ToDictionary(c => c.Id);
        var inst = new List<Instance>();
        foreach (var g in model.PatternGroups)
        {
            var isBlock = g.LabelSource == "block";
            string fp;
            // Falls back to the stored fingerprint when the group has no label or its block is
            // missing from the table, so such a block instance only matches parts with that stored
            // fingerprint.
            if (isBlock && g.Label is { } bn && blockDefs.TryGetValue(bn, out var bd)) fp = bd.Fp;
            else fp = g.Fingerprint;
            var label = g.Label ?? g.Id;
            foreach (var cid in g.ClusterIds)
            {
                // Ids that name no cluster in the model are skipped.
                if (!clusterById.TryGetValue(cid, out var c)) continue;
                var centre = c.Bbox.Centre;
                inst.Add(new Instance(fp, centre.X, centre.Y, Math.Min(c.Bbox.Width, c.Bbox.Height), isBlock, label, c.Handles));
            }
        }

        var n = inst.Count;
        if (n < 2) return Array.Empty<Cluster>();

        var eps = new double[n];
        var tree = new NetTopologySuite.Index.Strtree.STRtree<int>();
        for (var i = 0; i < n; i++)
        {
            eps[i] = Math.Max(epsilonFraction * inst[i].MinDim, absoluteEps);
            tree.Insert(new Envelope(new Coordinate(inst[i].Cx, inst[i].Cy)), i);
        }
        tree.Build();

        var parent = new int[n];
        for (var i = 0; i < n; i++) parent[i] = i;

        for (var i = 0; i < n; i++)
        {
            var env = new Envelope(new Coordinate(inst[i].Cx, inst[i].Cy));
            env.ExpandBy(eps[i]);
            var hits = tree.Query(env);
            foreach (var j in hits)
            {
                if (j <= i) continue;
                // Here the key is the fingerprint alone, with no layer, unlike Find.
                if (!string.Equals(inst[i].Fp, inst[j].Fp, StringComparison.Ordinal)) continue;
                var dcx = inst[i].Cx - inst[j].Cx;
                var dcy = inst[i].Cy - inst[j].Cy;
                if (Math.Sqrt(dcx * dcx + dcy * dcy) <= Math.Min(eps[i], eps[j])) Union(parent, i, j);
            }
        }

        var byRoot = new Dictionary<int, List<int>>();
        for (var i = 0; i < n; i++)
        {
            var r = Root(parent, i);
            if (!byRoot.TryGetValue(r, out var members)) { members = new List<int>(); byRoot[r] = members; }
            members.Add(i);
        }

        var result = new List<Cluster>();
        foreach (var members in byRoot.Values.OrderBy(m => m[0]))
        {
            if (members.Count < 2) continue;
            // ≥1 block instance AND ≥1 pattern instance — anything else is not reported here.
            if (!members.Any(m => inst[m].IsBlock)) continue;
            if (!members.Any(m => !inst[m].IsBlock)) continue;
            // Handles of every instance in the group are flattened into one sorted list.
            var handles = members.SelectMany(m => inst[m].Handles).OrderBy(h => h, StringComparer.Ordinal).ToArray();
            // Key = the block name of the first block instance in input order.
            var blockName = inst[members.First(m => inst[m].IsBlock)].Label;
            result.Add(new Cluster(blockName, handles));
        }
        return result;
    }

    private static int Root(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Path halving: each visited node is pointed at its grandparent, shortening later
            // lookups.
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    private static void Union(int[] parent, int a, int b)
    {
        var ra = Root(parent, a);
        var rb = Root(parent, b);
        // No rank or size is kept; a's root is hung under b's root.
        if (ra != rb) parent[ra] = rb;
    }

    /// <summary>One side of a cross-overlap comparison: a block instance or a free pattern instance.</summary>
    /// <param name="Fp">The geometry fingerprint: the block's fingerprint when <paramref name="IsBlock"/> and the block is known, else the group's stored fingerprint.</param>
    /// <param name="Cx">Instance bbox-centre X.</param>
    /// <param name="Cy">Instance bbox-centre Y.</param>
    /// <param name="MinDim">Smaller bbox side — scales the proximity epsilon (see <see cref="Item.MinDim"/>).</param>
    /// <param name="IsBlock">True when the instance's group is a block group.</param>
    /// <param name="Label">The group's label, or its id when it has none.</param>
    /// <param name="Handles">The instance's member handles.</param>
    private readonly record struct Instance(
        string Fp, double Cx, double Cy, double MinDim, bool IsBlock, string Label, string[] Handles);
}
