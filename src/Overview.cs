/*
 * Immutable records that describe a drawing summary: counts of entities, layers, blocks and
 * unsupported types; optional extents; text samples; pattern-group label counts; and the space
 * scanned along with its layouts and xrefs.
 */
using System.Collections.Generic;

namespace CadCore;

public sealed record Overview(
    string Status,
    string Units,
    bool UnitsAssumed,
    double[]? Extents,
    int EntityCount,
    Dictionary<string, int> LayerCounts,
    PatternGroupSummary PatternGroups,
    string[] TextSamples,
    bool HasBlocks,
    string[] BlockNames,
    Dictionary<string, int> UnsupportedTypes,
    Dictionary<string, int> BlockCounts,
    ScopeInfo Scope);

public sealed record PatternGroupSummary(int Total, int Labeled, int Unlabeled);

public sealed record ScopeInfo(string Space, string[] Layouts, string[] Xrefs);
