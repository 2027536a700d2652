namespace CadCore;


// HygieneFindingDto — one issue type with its evidence paths.
public sealed record HygieneFindingDto(
    string code,
    string severity,
    string message,
    string[] evidence,
    int evidence_total,
    string fixability);

// HygieneSummaryDto — count by severity + clean flag.
public sealed record HygieneSummaryDto(
    int warnings,
    int infos,
    bool clean);

// HygieneReportDto — top-level hygiene response.
public sealed record HygieneReportDto(
    string status,
    HygieneSummaryDto summary,
    HygieneFindingDto[] findings);

/// <summary>
/// Categories defaults to null and EvidenceCap to 20; no code here checks EvidenceCap, so zero or
/// negative values pass through unchanged.
/// </summary>
public sealed record HygieneOptions(
    string[]? Categories = null,
    int EvidenceCap = IndexConfig.HygieneEvidenceCap);
