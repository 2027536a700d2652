using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>How the hit was recognized — drives how far its connections can be trusted.</summary>
public enum FixtureSource
{
    /// <summary>A block reference matched by catalog name; carries explicit connection metadata.</summary>
    Block,
    /// <summary>Raw CAD geometry matched by structural fingerprint; connections are a derived guess.</summary>
    Raw,
    /// <summary>Structure found but not identifiable (no catalog match at all).</summary>
    Unknown,
}

/// <summary>A connection point in an object's local frame: grid position, outward direction, diameter.</summary>
public sealed record FixtureConn(
    double[] Point,
    double? Dir,
    double? Diameter,
    string? Kind);

/// <summary>A catalog fixture type: its block name, the raw-geometry fingerprint it is known by, and its connections.</summary>
public sealed record CatalogEntry(
    string Name,
    string? Fingerprint,
    IReadOnlyList<CatalogConnection> Connections);

/// <summary>A catalog connection point; Offset is in the block's local frame.</summary>
public sealed record CatalogConnection(
    double[] Offset,
    double? Dir,
    double? Diameter,
    string? Kind);

/// <summary>
/// One fixture — the "find_fixture" item. Identity, catalog type, recognized source, and the
/// connection points the solver routes to. World coordinates throughout.
/// </summary>
public sealed record FixtureHit(
    string Id,
    string Type,
    FixtureSource Source,
    string? Match,
    double[] Bbox,
    double? Orientation,
    FixtureConn[] Connections,
    double Confidence,
    string? Note);

/// <summary>Consolidated fixture list with per-type counts.</summary>
public static class FixtureFinder
{
    public const int DefaultMaxRows = 60;

    /// <summary>
    /// Find fixtures in a drawing: cluster → identify (block name through the catalog, else the
    /// raw fingerprint through the catalog) → resolve connection points. Mutates nothing. A null
    /// region or one with fewer than four values means the whole drawing.
    /// </summary>
    public static IReadOnlyList<FixtureHit> Find(
        IReadOnlyList<CadEntity> drawing,
        double[]? region,
        IReadOnlyList<CatalogEntry> catalog)
    {
        // An array of four or more values is read as minX, minY, maxX, maxY, so Envelope gets (x1,
        // x2, y1, y2) as (region[0], region[2], region[1], region[3]); values past the fourth are
        // ignored.
        var search = region is { Length: >= 4 }
            ? FilterRegion(drawing, new Envelope(region[0], region[2], region[1], region[3]))
            : drawing.ToList();
        var model = PatternGroupBuilder.Build(search);
        // ToDictionary throws on a repeated handle, so entity handles must be unique within the
        // search set.
        var byHandle = search.ToDictionary(e => e.Handle);
        var clusters = model.Clusters.ToDictionary(c => c.Id);
        var catByName = new Dictionary<string, CatalogEntry>(StringComparer.Ordinal);
        var catByFp = new Dictionary<string, CatalogEntry>(StringComparer.Ordinal);
        foreach (var c in catalog)
        {
            // Names are normalized the same way as the pattern-group labels, so lookups match.
            // When two entries share a name or a fingerprint, the later catalog entry wins.
            catByName[PatternGroupBuilder.Normalize(c.Name)] = c;
            // Entries with a blank fingerprint are left out of the fingerprint index, so an empty
            // group fingerprint never matches one.
            if (!string.IsNullOrWhiteSpace(c.Fingerprint)) catByFp[c.Fingerprint!] = c;
        }

        var hits = new List<FixtureHit>();
        var seq = 0;
        foreach (var g in model.PatternGroups)
        {
            // Only a "block" label source goes through the name lookup; every other source is
            // treated as raw geometry and looked up by fingerprint.
            var isBlock = g.LabelSource == "block";
            foreach (var cid in g.ClusterIds)
            {
                // Cluster ids without a cluster in the model are skipped and consume no sequence
                // number, so ids stay gap-free.
                if (!clusters.TryGetValue(cid, out var cl)) continue;
                // Ids are numbered in group order, then cluster order, starting at fx1.
                hits.Add(isBlock
                    ? BlockHit($"fx{++seq}", g.Label ?? "unknown", catByName.GetValueOrDefault(g.Label ?? ""), cl, byHandle)
                    : RawHit($"fx{++seq}", catByFp.GetValueOrDefault(g.Fingerprint), cl));
            }
        }
        return hits;
    }

    private static List<CadEntity> FilterRegion(IReadOnlyList<CadEntity> drawing, Envelope region)
    {
        var list = new List<CadEntity>();
        foreach (var e in drawing)
        {
            // Envelope intersection keeps an entity that only partly overlaps the region, so hits
            // can extend past it.
            if (e.Bbox.Intersects(region)) list.Add(e);
        }
        return list;
    }

    /// <summary>Block reference with a catalog name: connections come from the catalog metadata.</summary>
    private static FixtureHit BlockHit(
        string id,
        string name,
        CatalogEntry? cat,
        Cluster cl,
        IReadOnlyDictionary<string, CadEntity> byHandle)
    {
        var bx = Box(cl.Bbox);
        // Rotation, scale and insert point are all read from the cluster's first handle; the other
        // entities in the cluster don't affect placement.
        var e0 = cl.Handles.Length > 0 && byHandle.TryGetValue(cl.Handles[0], out var e) ? e : null;
        // Rotation is taken as radians and reported in degrees, for example π/2 gives 90.
        double? orient = e0?.Rotation is { } ang ? Geo.Round(ang * 180.0 / Math.PI) : null;
        if (cat is { Connections.Count: > 0 } && e0?.InsertPoint is { Length: >= 2 } ip)
        {
            // A scale array with fewer than two values falls back to unit scale on both axes.
            var sx = e0.Scale is { Length: >= 2 } s ? s[0] : 1.0;
            var sy = e0.Scale is { Length: >= 2 } s2 ? s2[1] : 1.0;
            var rot = e0.Rotation ?? 0.0;
            // Catalog connections with an offset of fewer than two values are dropped. The hit
            // still gets 0.95 confidence even if every connection is dropped.
            var conns = cat.Connections
                .Where(c => c.Offset.Length >= 2)
                .Select(c =>
                {
                    var p = BlockTransform.PlacePoint(c.Offset[0], c.Offset[1], ip[0], ip[1], sx, sy, rot);
                    return new FixtureConn(new[] { Geo.Round(p[0]), Geo.Round(p[1]) }, c.Dir, c.Diameter, c.Kind);
                })
                .ToArray();
            // With connections resolved, the hit gets the highest confidence in this file; the
            // note is null.
            return new FixtureHit(id, name, FixtureSource.Block, "catalog:" + name, bx, orient, conns, 0.95, null);
        }
        // A catalog entry without connections still keeps the catalog match, but confidence drops
        // to 0.5. An unmatched name gets a null match and the same 0.5.
        return new FixtureHit(
            id, name, FixtureSource.Block, cat != null ? "catalog:" + name : null, bx, orient,
            Array.Empty<FixtureConn>(), 0.5,
            "Blok tanındı ama bağlantı metası yok — çıkış noktası bilinmiyor. Kataloğa connection ekleyin.");
    }

    /// <summary>Raw geometry with at most a fingerprint match: connections are unknown at this level.</summary>
    private static FixtureHit RawHit(string id, CatalogEntry? fpMatch, Cluster cl)
    {
        var bx = Box(cl.Bbox);
        // A fingerprint match names the type but gives no orientation or connections, so
        // confidence is 0.6.
        if (fpMatch != null)
            return new FixtureHit(
                id, fpMatch.Name, FixtureSource.Raw, "fingerprint:" + fpMatch.Name, bx, null,
                Array.Empty<FixtureConn>(), 0.6,
                "Tip fingerprint ile tanındı; çıkış noktası katalog bağlantı metasından gelir.");
        // With no catalog match at all, confidence is 0.0.
        return new FixtureHit(
            id, "unknown", FixtureSource.Unknown, null, bx, null,
            Array.Empty<FixtureConn>(), 0.0,
            "Tanınamadı — katalogda eşleşme yok (nötr geometri kümesi).");
    }

    private static double[] Box(Envelope b) => new[] { b.MinX, b.MinY, b.MaxX, b.MaxY };

    /// <summary>
    /// The "wall fixture summary" shape: counts per type (sorted count↓ then type), rows capped at
    /// <paramref name="maxRows"/>, warning naming the omitted count.
    /// </summary>
    public static object ToDto(IReadOnlyList<FixtureHit> hits, int maxRows = DefaultMaxRows)
    {
        // A value below one is raised to one, so a non-empty input always yields at least one row.
        if (maxRows < 1) maxRows = 1;
        // Ties in count are broken by ordinal type order, which keeps the output stable across
        // runs.
        var byType = hits.GroupBy(h => h.Type, StringComparer.Ordinal)
            .Select(g => new { type = g.Key, count = g.Count() })
            .OrderByDescending(x => x.count)
            .ThenBy(x => x.type, StringComparer.Ordinal)
            .ToArray();
        var notes = hits.Where(h => h.Note != null)
            .GroupBy(h => h.Note!, StringComparer.Ordinal)
            .Select(g => new { note = g.Key, count = g.Count() })
            .OrderByDescending(x => x.count)
            .ToArray();
        // Rows keep the input order; only the first maxRows are listed, while by_type and notes
        // count every hit.
        var rows = hits.Take(maxRows).Select(h => new
        {
            id = h.Id,
            type = h.Type,
            source = h.Source.ToString().ToLowerInvariant(),
            match = h.Match,
            bbox = h.Bbox,
            orientation = h.Orientation,
            connections = h.Connections.Select(c => new
            {
                point = c.Point,
                dir = c.Dir,
                diameter = c.Diameter,
                kind = c.Kind,
            }).ToArray(),
            confidence = h.Confidence,
        }).ToArray();
        var omitted = hits.Count - rows.Length;
        return new
        {
            status = "ok",
            total = hits.Count,
            by_type = byType,
            notes,
            fixtures = rows,
            rows_omitted = omitted,
            warning = omitted > 0
                ? $"{omitted} of {hits.Count} fixtures omitted from the row list (see by_type for full counts). "
                  + "Scope `region` tighter, or trust by_type for aggregate counts."
                : null,
        };
    }
}
