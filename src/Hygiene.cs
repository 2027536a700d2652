/*
 * Immutable positional records: layer and block-definition data gathered into DrawingTables as
 * input, and findings with a count summary as the hygiene report; all compare by value and carry
 * no logic.
 */
namespace CadCore;

public sealed record LayerInfo(
    string Name,
    short ColorIndex,
    string Linetype,
    bool IsOff,
    bool IsFrozen,
    bool IsLocked,
    bool UsedInBlockDefs);

public sealed record BlockDefInfo(
    string Name,
    bool IsAnonymous,
    int EntityCount,
    int NestedInsertCount,
    string Fingerprint,
    double SizeW,
    double SizeH);

/// <summary>
/// Layer / block-definition / linetype tables. Units is optional and defaults to null.
/// </summary>
public sealed record DrawingTables(
    IReadOnlyList<LayerInfo> Layers,
    IReadOnlyList<BlockDefInfo> Blocks,
    IReadOnlyList<string> Linetypes,
    string? Units = null);

/// <summary>
/// Evidence is an array, so record equality compares its reference, not its elements.
/// </summary>
public sealed record HygieneFinding(
    string Code,
    string Severity,
    string Message,
    string[] Evidence,
    int EvidenceTotal,
    string Fixability);

public sealed record HygieneSummary(int Warnings, int Infos, bool Clean);

/// <summary>
/// Findings is also an array and compares by reference under record equality.
/// </summary>
public sealed record HygieneReport(HygieneFinding[] Findings, HygieneSummary Summary);
