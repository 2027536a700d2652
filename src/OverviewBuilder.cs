/*
 * Builds an Overview from a CadIndex. One pass over its entities tallies layers, unsupported
 * entities and block references and collects text samples, then the index extents are rounded and
 * any missing pattern-group or scope input is replaced by an empty default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadCore;

public static class OverviewBuilder
{
    private const int TextSampleLimit = 20;

    public static Overview Build(
        CadIndex index,
        string units,
        bool unitsAssumed,
        PatternGroupSummary? patternGroups = null,
        ScopeInfo? scope = null)
    {
        var entities = index.Entities;

        var layerCounts = new Dictionary<string, int>();
        var unsupportedTypes = new Dictionary<string, int>();
        // Block names are counted case-insensitively, so "Door" and "DOOR" share one entry keyed
        // by the first spelling seen, while layer and unsupported keys stay case-sensitive.
        var blockCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var textSamples = new List<string>();

        foreach (var entity in entities)
        {
            layerCounts[entity.Layer] = layerCounts.GetValueOrDefault(entity.Layer) + 1;

            if (entity.Type == CadEntityType.Unsupported)
            {
                // Unsupported entities are grouped by their BlockName, and a null name goes into
                // the "unknown" bucket.
                var key = entity.BlockName ?? "unknown";
                unsupportedTypes[key] = unsupportedTypes.GetValueOrDefault(key) + 1;
            }

            // Null or empty block names are not counted, so they cannot make HasBlocks true.
            if (entity.Type == CadEntityType.BlockReference &&
                entity.BlockName is { Length: > 0 })
            {
                blockCounts[entity.BlockName] = blockCounts.GetValueOrDefault(entity.BlockName) + 1;
            }

            // Keeps the trimmed text of the first TextSampleLimit non-blank DBText or MText
            // entities, in enumeration order.
            if ((entity.Type == CadEntityType.DBText || entity.Type == CadEntityType.MText) &&
                !string.IsNullOrWhiteSpace(entity.TextContent) &&
                textSamples.Count < TextSampleLimit)
            {
                textSamples.Add(entity.TextContent!.Trim());
            }
        }

        var extents = index.Extents();
        // Extents become [minX, minY, maxX, maxY], each rounded to three decimals, or stay null
        // when the index reports none.
        double[]? roundedExtents = extents is null
            ? null
            : new[]
            {
                Geo.Round(extents.MinX),
                Geo.Round(extents.MinY),
                Geo.Round(extents.MaxX),
                Geo.Round(extents.MaxY)
            };

        return new Overview(
            Status: "ok",
            Units: units,
            UnitsAssumed: unitsAssumed,
            Extents: roundedExtents,
            EntityCount: entities.Count,
            LayerCounts: layerCounts,
            PatternGroups: patternGroups ?? new PatternGroupSummary(0, 0, 0),
            TextSamples: textSamples.ToArray(),
            HasBlocks: blockCounts.Count > 0,
            BlockNames: blockCounts.Keys.ToArray(),
            UnsupportedTypes: unsupportedTypes,
            BlockCounts: blockCounts,
            Scope: scope ?? new ScopeInfo("model", Array.Empty<string>(), Array.Empty<string>()));
    }
}
