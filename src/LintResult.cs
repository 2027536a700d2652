namespace CadCore;

/// <summary>
/// Violation counts by severity plus a convenience <see cref="Clean"/> flag.
/// </summary>
public sealed record LintSummary(int Errors, int Warnings, int Infos, bool Clean);

/// <summary>
/// One rule finding: the handles involved, the point it sits at (or null) and an optional
/// measured value.
/// </summary>
public sealed record LintViolation(
    LintRule Rule, LintSeverity Severity, string[] Handles, double[]? At, string Message, double? Measure = null);

/// <summary>
/// The outcome of a @draw-DSL lint run: a <see cref="Status"/> text, the
/// violations found and their <see cref="Summary"/>.
/// </summary>
public sealed record DrawLintResult(
    string Status, LintViolation[] Violations, LintSummary Summary);
