/*
 * Immutable record of a group's cluster ids, fingerprint, size, label and label source, sample
 * cluster and optional dominant layer.
 */
namespace CadCore;

public sealed record PatternGroup(
    string Id,
    string Fingerprint,
    string[] ClusterIds,
    double SizeW,
    double SizeH,
    string Label,
    string LabelSource,
    string SampleClusterId)
{
    public string? DominantLayer { get; init; }
}
