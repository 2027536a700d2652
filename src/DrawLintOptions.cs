namespace CadCore;

/// <summary>
/// Tolerances and scoping for a @draw-DSL lint run. <c>GridStep</c> and
/// <c>Only</c> default to null.
/// </summary>
public sealed record DrawLintOptions(
    double SnapTol = 0.1,
    double Eps = 1e-6,
    double? GridStep = null,
    double GridTol = 1e-6,
    bool CheckCollisions = true,
    LintRule[]? Only = null);
