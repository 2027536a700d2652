/*
 * Groups entities into clusters of touching or near-touching boxes. Text and unsupported entities
 * are dropped, and long lines and polylines are set aside as structural. The rest go into an
 * R-tree, and each box queries it with a margin. Linked pairs merge in a union-find, whose roots
 * become clusters with sorted handles and a combined box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace CadCore;

public sealed record Cluster(string Id, string[] Handles, Envelope Bbox);
public sealed record ClusterResult(List<Cluster> Clusters, List<CadEntity> Structural);

/// <summary>
/// Connectivity clustering based on expanded-envelope intersection proxy rule.
/// Structural entities are excluded from clusters.
/// </summary>
public static class Clusterer
{
    public static ClusterResult Cluster(IReadOnlyList<CadEntity> entities)
    {
        var structural = new List<CadEntity>();
        var clustered = new List<CadEntity>();
        foreach (var e in entities)
        {
            // Skipped entities appear in neither the clusters nor the structural list.
            if (e.Type is CadEntityType.DBText or CadEntityType.MText or CadEntityType.Unsupported) continue;
            if (IsStructural(e)) structural.Add(e); else clustered.Add(e);
        }

        int n = clustered.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Find halves paths as it walks to the root, which keeps later lookups short.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        // Linking is transitive: if A touches B and B touches C, all three share a cluster even
        // when A and C are far apart.
        void Union(int a, int b) { int ra = Find(a), rb = Find(b); if (ra != rb) parent[ra] = rb; }

        var tree = new STRtree<int>();
        for (int i = 0; i < n; i++) tree.Insert(clustered[i].Bbox, i);
        // Build is skipped when nothing was inserted; with n zero the loops do nothing and no
        // clusters result.
        if (n > 0) tree.Build();
        for (int i = 0; i < n; i++)
        {
            var env = new Envelope(clustered[i].Bbox);
            // The query envelope uses the same SnapTol margin as Connected, so the index returns
            // every candidate that test could accept.
            env.ExpandBy(IndexConfig.SnapTol);
            foreach (int j in tree.Query(env))
            {
                // Skipping j <= i drops the self-match and tests each pair only once.
                if (j <= i) continue;
                if (Connected(clustered[i], clustered[j])) Union(i, j);
            }
        }

        var comps = new Dictionary<int, List<CadEntity>>();
        for (int i = 0; i < n; i++)
        {
            int r = Find(i);
            if (!comps.TryGetValue(r, out var list)) comps[r] = list = new List<CadEntity>();
            list.Add(clustered[i]);
        }

        var clusters = new List<Cluster>();
        int idx = 0;
        foreach (var comp in comps.Values)
        {
            // The copy keeps ExpandToInclude from altering the first entity's own box.
            var bbox = new Envelope(comp[0].Bbox);
            foreach (var e in comp) bbox.ExpandToInclude(e.Bbox);
            var handles = comp.Select(e => e.Handle).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            // Ids run c1, c2 and so on in the order the components are enumerated.
            clusters.Add(new Cluster($"c{++idx}", handles, bbox));
        }
        return new ClusterResult(clusters, structural);
    }

    public static bool IsStructural(CadEntity e)
    {
        if (e.Type is not (CadEntityType.Polyline or CadEntityType.Line)) return false;
        double w = e.Bbox.Width, h = e.Bbox.Height;
        // Length is the box diagonal, so a 300 by 400 box measures 500.
        double len = Math.Sqrt(w * w + h * h);
        double maxD = Math.Max(w, h), minD = Math.Min(w, h);
        if (len > IndexConfig.LongMin) return true;
        // A near-zero side (an axis-aligned line) counts as elongated without dividing; a 1200 by
        // 100 box has ratio 12 and qualifies.
        if ((minD <= IndexConfig.SnapTol || maxD / minD > IndexConfig.LongAspectRatio) && maxD > 1000) return true;
        return false;
    }

    /// <summary>
    /// Boxes connect when the gap on each axis is at most SnapTol, and overlapping boxes also
    /// connect; the test is symmetric.
    /// </summary>
    private static bool Connected(CadEntity a, CadEntity b)
    {
        var env = new Envelope(a.Bbox);
        env.ExpandBy(IndexConfig.SnapTol);
        return env.Intersects(b.Bbox);
    }
}
