/*
 * Immutable records nest into one result: a status string, a summary of counts, and per-item
 * outcomes.
 */
namespace CadCore;

/// <summary>
/// The actual value is nullable, so an item may have none.
/// </summary>
public sealed record IntentItemDto(
    string id,
    bool satisfied,
    double? actual,
    double[] expected,
    string message
);

public sealed record IntentSummaryDto(
    int total,
    int unmet,
    bool satisfied
);

public sealed record IntentCheckDto(
    string status,
    IntentSummaryDto summary,
    IntentItemDto[] items
);
