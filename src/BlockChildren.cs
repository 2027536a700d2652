using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>
/// What a block definition contains (records only), lifted out of
/// CsvHandlers.cs so the insertion-required fact and the ATTDEF list — the
/// two things that decide whether a name can be placed at all — are
/// exercisable without the COM host. Behavior unchanged.
/// </summary>
public sealed record BlockChild(
    string Type,           // LINE / CIRCLE / TEXT/MTEXT/ATTDEF / LWPOLYLINE / ARC / INSERT / ...
    Envelope Bbox,         // simplified axis-aligned bbox in block-local coords
    string? NestedBlockName = null,
    BlockAttDef? AttributeDefinition = null);

/// <summary>
/// An AttributeDefinition (ATTDEF) child inside a block: the block's
/// per-instance form fields. When a block is placed via Inserts, each ATTDEF
/// spawns an ATTRIB on the BlockReference carrying Prompt (the field label)
/// and Default (the TEXTSTRING). Constant attdefs are invisible in the
/// drawing — the UI surfaces them as hidden/locked fields, mirroring CONSTANT.
/// </summary>
public sealed record BlockAttDef(
    string Tag,          // attribute tag, e.g. "OBSTACLES", "BLOKADI"
    string? Prompt = null,   // human label shown in the UI form
    string? Default = null,  // TEXTSTRING — the definition's default value
    bool Constant = false,   // CONSTANT flag — fixed in the drawing
    bool Invisible = false); // INVISIBLE flag — hidden in the drawing
