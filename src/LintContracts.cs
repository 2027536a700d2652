namespace CadCore;

/// <summary>Violation counts by severity plus a convenience clean flag.</summary>
public sealed record LintSummaryDto(
    int errors, int warnings, int infos, bool clean);

/// <summary>
/// A single @draw lint rule violation as rendered in a lint report.
/// <c>handles</c> names the primitives involved; <c>at</c> is the violation
/// coordinate and <c>measure</c> an optional measured value.
/// </summary>
public sealed record LintViolationDto(
    string rule, string severity,
    string[] handles, double[] at, string message, double? measure);

/// <summary>
/// The structured result of a @draw-DSL lint run: a <c>status</c> text,
/// the <c>summary</c> counts and the <c>violations</c>.
/// </summary>
public sealed record DrawLintDto(
    string status, LintSummaryDto summary, LintViolationDto[] violations);
