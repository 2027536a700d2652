namespace CadCore;

/// <summary>
/// Tolerances and scoping for a @draw-DSL lint run. <c>GridStep</c> and
/// <c>Only</c> default to null.
/// </summary>
public sealed record DrawLintOptions(
    double SnapTol = IndexConfig.SnapTol,
    double Eps = IndexConfig.LintEps,
    double? GridStep = null,
    double GridTol = IndexConfig.GridSnapTol,
    bool CheckCollisions = true,
    LintRule[]? Only = null);
