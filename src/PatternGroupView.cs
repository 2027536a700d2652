namespace CadCore;

/// <summary>One pattern group as the agent needs it for labelling. <see cref="SampleBbox"/> is the
/// crop region for a representative render. <see cref="DominantLayer"/> tells whether the group
/// belongs to an auxiliary layer set (e.g. a WELD annotation group) so it defaults to "don't name".</summary>
public sealed record PatternGroupRow(string Id, string Fingerprint, int Count, double SizeW, double SizeH,
    string? Label, string? LabelSource, string SampleClusterId, double[] SampleBbox, string? DominantLayer = null);

/// <summary>
/// Concise, ranked view of pattern groups for the labelling loop — the
/// `cadscan pattern-groups --json` tool.
///
/// The full <c>index.json</c> on a large drawing is multi-megabyte and
/// vector-confetti clusters outnumber the real component groups by 100s-1000s. This view gives <c>count</c>,
/// labelled-vs-not totals, and the top-N groups by instance count — so "label the count≥50
/// groups, render only those crops" is cheap instead of infeasible.
/// </summary>
public static class PatternGroupView
{
    public const int DefaultMinCount = 1;
    public const int DefaultMaxGroups = 60;

    /// <summary>Rank groups by count descending (tie-break by id for determinism) and cap/threshold.</summary>
    public static object Build(IReadOnlyList<PatternGroupRow> rows, bool onlyUnlabeled = false,
                               int minCount = DefaultMinCount, int maxGroups = DefaultMaxGroups)
    {
        // Values below 1 are raised to 1, so at least one group is always shown when any pass the
        // threshold.
        if (minCount < 1) minCount = 1;
        if (maxGroups < 1) maxGroups = 1;
        // In unlabelled-only mode every row in scope has no label, so labelled is 0 and the totals
        // describe the unlabelled set only.
        var scoped = onlyUnlabeled ? rows.Where(r => r.Label is null).ToList() : rows.ToList();
        var totalGroups = scoped.Count;
        var labelled = scoped.Count(r => r.Label is not null);
        // Ties in count are broken by ordinal id so repeated runs list the same groups in the same
        // order.
        var ranked = scoped.Where(r => r.Count >= minCount)
                           .OrderByDescending(r => r.Count).ThenBy(r => r.Id, StringComparer.Ordinal)
                           .ToList();
        var shown = ranked.Take(maxGroups).ToList();
        // Omitted counts both rows under minCount and rows cut by the cap, measured against all
        // groups in scope.
        var omitted = totalGroups - shown.Count;
        string? note = omitted > 0
            ? $"{omitted} group(s) omitted (long tail / below min_count {minCount}). " +
              $"Showing the {shown.Count} highest-count of {totalGroups}. " +
              "Raise max_groups or lower min_count to see more; most omitted groups are single instances."
            : null;
        // The anonymous object's member names are the snake_case JSON keys, so renaming a member
        // changes the output format.
        return new
        {
            status = "ok",
            total_groups = totalGroups,
            labelled,
            unlabeled = totalGroups - labelled,
            shown = shown.Count,
            omitted,
            note,
            groups = shown.Select(r => new
            {
                id = r.Id, fingerprint = r.Fingerprint, count = r.Count,
                size = new[] { r.SizeW, r.SizeH },
                label = r.Label, label_source = r.LabelSource, dominant_layer = r.DominantLayer,
                sample_cluster_id = r.SampleClusterId, sample_bbox = r.SampleBbox,
            }).ToArray(),
        };
    }
}
