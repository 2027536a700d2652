/*
 * Immutable records for intent checks: a criterion pairs a filter with an operator and expected
 * values, and results report each item plus totals.
 */
namespace CadCore;

public sealed record IntentCriterion(
    string Id, IntentKind Kind, IntentFilter Filter, CompareOp Op, double[] Expected, string Note);

/// <summary>
/// Every filter field defaults to null, so a filter can set any subset of them.
/// </summary>
public sealed record IntentFilter(
    string? Layer = null, string? Type = null, string? BlockName = null, string? TextContains = null,
    double[]? Region = null, double? Tol = null, string? AgainstLayer = null, double[]? Targets = null,
    string? LabelPattern = null, string? Linetype = null);

public sealed record IntentItemResult(
    string Id, bool Satisfied, double? Actual, double[]? Expected, string Message);

public sealed record IntentCheckSummary(int Total, int Unmet, bool Satisfied);

public sealed record IntentCheckResult(string Status, IntentItemResult[] Items, IntentCheckSummary Summary);
