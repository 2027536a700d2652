namespace CadCore;

/// <summary>
/// The index model: clusters, pattern groups and the structural entities left outside any cluster.
/// </summary>
public sealed record IndexModel(
    List<Cluster> Clusters,
    List<PatternGroup> PatternGroups,
    List<CadEntity> Structural);
