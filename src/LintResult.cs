namespace CadCore;

/// <summary>
/// Violation counts by severity plus a convenience <see cref="Clean"/> flag.
/// </summary>
public sealed record LintSummary(int Errors, int Warnings, int Infos, bool Clean);

/// <summary>
/// The outcome of a @draw-DSL lint run: a <see cref="Status"/> text, the
/// violations found and their <see cref="Summary"/>.
/// </summary>
public sealed record DrawLintResult(
    string Status, LintViolation[] Violations, LintSummary Summary);
