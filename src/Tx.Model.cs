namespace CadCore;

/// <summary>
/// Optional pre-change snapshot of one entity's REVERTIBLE properties (property sets: set_layer,
/// set_color_index, set_linetype ...). Vertex edits record VertexRevert instead, clone_entity records
/// CreatedHandles/ClonedHandles, and update_block_attributes records AttributeRevert.
/// </summary>
public sealed record EntityRevertState(string Layer, short? ColorIndex, string Linetype, short? LineWeight);

/// <summary>
/// dry_run/apply planning: ONE structured description of an operation's intended effect (layer or block
/// names, entity handles, or a vertex key), recorded at every mutation point by an operation that observes
/// dry_run. The preview never touches the database; it renders this ledger one affected entity per row.
/// ColorIndex/Linetype (add_layer only) carry the layer's creation spec.
/// </summary>
public sealed record PlannedAction(
    string Kind,                 // add_layer|rename_layer|delete_layer|add_block|remove_block|redefine_block|delete|vertex_key ...
    string From,                 // layer name, block name, entity handle or vertex key
    string To = null,            // rename_layer's new name, or the new value written
    short? ColorIndex = null,    // add_layer only: resolved ACI 1..255
    string Linetype = null);     // add_layer only: resolved

/// <summary>
/// Per-operation audit entry. Mutation operations record into one of these as they go.
/// CreatedHandles/ClonedHandles are disjoint: created = brand-new entities; cloned = clone_entity only.
/// AffectedBbox is an [XMin, YMin, XMax, YMax] rectangle of the area the operation changed; null means
/// "not computed"/"unknown extent".
/// RevertState maps existing-entity handle -> pre-change revertible property snapshot (property-set ops only).
/// VertexRevert maps polyline handle -> pre-change vertex copy (vertex edits only).
/// DynamicPropRevert maps a dynamic block reference's handle -> its old property value(s) (property Name -> old value).
/// AttributeRevert maps an INSERT whose attributes were rewritten -> per-tag old values.
/// PlannedActions is dry_run/apply-only (see PlannedAction) and stays empty on a normal apply.
/// BlockDefRevert maps block name -> old block definition data (restore_revision only).
/// </summary>
public sealed class JournalEntry
{
    public string Id { get; }
    public string Kind { get; }                 // operation kind, e.g. "insert" | "move" | "rotate" | "scale" | "add_vertex" | "remove_vertex" | "set_vertex" | "restore_revision"
    public List<string> CreatedHandles { get; } = new();
    public Dictionary<string, EntityRevertState> RevertState { get; } = new();
    public double[] AffectedBbox { get; set; }  // [XMin, YMin, XMax, YMax] (see class doc); null = unknown
    public bool Committed { get; internal set; } = false;  // set by CommitAll — once true, this operation can no longer be undone here
    public double[] InverseTransform { get; set; }
    public List<string> ClonedHandles { get; } = new();     // clone_entity only — disjoint from CreatedHandles
    public HashSet<string> CreatedLayers { get; } = new(StringComparer.OrdinalIgnoreCase); // layers auto-created by the operation
    public Dictionary<string, double[]> VertexRevert { get; } = new();                      // polyline handle -> pre-change vertex copy
    public Dictionary<string, Dictionary<string, object>> DynamicPropRevert { get; } = new(); // set_dynamic_prop only: block reference handle -> (property Name -> old value)
    public Dictionary<string, Dictionary<string, string>> AttributeRevert { get; } = new();    // update_block_attributes only: INSERT handle -> (attribute Tag -> old value)
    public List<PlannedAction> PlannedActions { get; } = new();              // dry_run/apply only — see PlannedAction's doc
    public Dictionary<string, string> BlockDefRevert { get; } = new(StringComparer.OrdinalIgnoreCase); // restore_revision only — block name -> old definition data
    public bool Verified { get; internal set; } = false;     // set by Journal.MarkVerified after a successful dry_run replay

    public JournalEntry(string id, string kind)
    {
        Id = id;
        Kind = kind;
    }
}

/// <summary>
/// In-session record of mutation operations, used by undo. Not a persistence layer. One entry per
/// operation so the audit fields can never be omitted by a call site.
/// </summary>
public sealed class Journal
{
    private readonly List<JournalEntry> _entries = new();
    private int _counter;

    /// <summary>
    /// The message returned as Undo's Reason when there is nothing uncommitted left to undo.
    /// </summary>
    public const string NothingToUndo = "Geri alınacak ONAYLANMAMIŞ işlem yok. Zaten onaylanmış (commit edilmiş) bir değişikliği bu araç geri alamaz: kullanıcıdan AutoCAD'in kendi UNDO komutunu kullanmasını iste, ya da eski durumu YENİ bir işlem olarak uygula (ör. blok tanımını eski ölçüsüyle yeniden redefine et).";

    public IReadOnlyList<JournalEntry> Entries => _entries;
    public IEnumerable<JournalEntry> Uncommitted => _entries.Where(e => !e.Committed);
    public bool HasUncommitted => _entries.Any(e => !e.Committed);

    /// <summary>
    /// Uncommitted entries that have not been marked verified yet.
    /// </summary>
    public IEnumerable<JournalEntry> Unverified => Uncommitted.Where(e => !e.Verified);

    /// <summary>
    /// Union of the affected bounding boxes of the uncommitted entries. When opId is supplied, only that
    /// operation's bbox participates. Returns null when no entry has a bbox.
    /// </summary>
    public double[] PendingBbox(string opId = null)
    {
        double[] union = null;
        foreach (var e in Uncommitted)
        {
            // An empty opId counts as no filter, so every uncommitted entry participates; only a
            // non-empty id narrows to one operation.
            if (opId is { Length: > 0 } && e.Id != opId) continue;
            var bbox = e.AffectedBbox;
            // Entries with a null bbox or one not of exactly four values are skipped, so one
            // unknown extent never poisons the union.
            if (bbox is not { Length: 4 }) continue;

            // The first usable bbox is copied rather than aliased, so widening the union below
            // never mutates that entry's AffectedBbox. Example: [0,0,2,2] then [1,-1,5,1] gives
            // [0,-1,5,2].
            union ??= [bbox[0], bbox[1], bbox[2], bbox[3]];
            if (bbox[0] < union[0]) union[0] = bbox[0];
            if (bbox[1] < union[1]) union[1] = bbox[1];
            if (bbox[2] > union[2]) union[2] = bbox[2];
            if (bbox[3] > union[3]) union[3] = bbox[3];
        }
        return union;
    }

    public JournalEntry Begin(string kind)
    {
        // Ids come from a counter that never decreases, so an id is not reused within the session
        // even after entries are removed; the first operation is "op1".
        var entry = new JournalEntry($"op{++_counter}", kind);
        _entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Remove an entry that recorded nothing (no-op applies/closes); committed entries are kept.
    /// </summary>
    public void DiscardIfEmpty(JournalEntry entry)
    {
        if (entry.Committed) return;
        // Every revert or created collection must be listed here; an entry holding only data in an
        // unlisted field (AffectedBbox, InverseTransform) is treated as empty and
        // removed.
        if (entry.CreatedHandles.Count > 0 || entry.ClonedHandles.Count > 0 || entry.RevertState.Count > 0 ||
            entry.VertexRevert.Count > 0 || entry.DynamicPropRevert.Count > 0 ||
            entry.AttributeRevert.Count > 0 || entry.PlannedActions.Count > 0 || entry.CreatedLayers.Count > 0 || entry.BlockDefRevert.Count > 0) return;
        _entries.Remove(entry);
    }

    /// <summary>
    /// Mark everything recorded so far as committed (survives Journal.DiscardUncommitted).
    /// </summary>
    public void CommitAll()
    {
        // Committing is all-or-nothing over the whole list, so Undo can only reach operations
        // recorded after the last CommitAll.
        foreach (var e in _entries) e.Committed = true;
    }

    /// <summary>
    /// Mark every uncommitted entry whose id matches opId (null = all of them) as verified after a
    /// successful dry_run replay. Never commits anything.
    /// </summary>
    public void MarkVerified(string opId = null)
    {
        // Unlike PendingBbox, an empty opId here matches no entry, because only null means all
        // entries.
        foreach (var e in _entries)
            if (!e.Committed && (opId is null || e.Id == opId)) e.Verified = true;
    }

    /// <summary>
    /// Find a journal entry by id (null if unknown).
    /// </summary>
    public JournalEntry Find(string opId)
        => _entries.FirstOrDefault(e => e.Id == opId);

    /// <summary>
    /// Remove the given (or the most recent) uncommitted operation from the journal and return the
    /// handles it affected so the caller can roll them back.
    /// Returns a descriptive reason when nothing can be undone.
    /// </summary>
    public UndoResult Undo(string opId = null)
    {
        // Without an opId only the newest uncommitted entry is chosen; with one, Find may return a
        // committed entry, which the check below rejects with its own message.
        JournalEntry entry = opId is null
            ? _entries.LastOrDefault(e => !e.Committed)
            : Find(opId);
        if (entry is null)
        {
            // The no-argument path returns the fixed NothingToUndo text, while a named id that is
            // unknown gets a different message naming that id.
            return new UndoResult(false, opId is null ? NothingToUndo
                : $"Operation {opId} not found.", Array.Empty<string>());
        }
        if (entry.Committed)
        {
            return new UndoResult(false,
                $"Operation {entry.Id} is committed (the user approved it) and cannot be undone here. To change committed geometry, delete/redraw it (a NEW preview + user approval), or the user can run AutoCAD UNDO.",
                Array.Empty<string>());
        }

        // The entry is removed before the caller rolls anything back, so if that rollback fails
        // the journal no longer holds its revert data.
        _entries.Remove(entry);
        // Only handles are returned; the caller must look up the revert snapshots before calling
        // Undo, since the entry is gone afterwards.
        return new UndoResult(true, null, AffectedHandles(entry));
    }

    /// <summary>The distinct entity handles touched by a journal entry: created, cloned, vertex-reverted
    /// and property-reverted handles.</summary>
    private static IReadOnlyList<string> AffectedHandles(JournalEntry e)
        => e.CreatedHandles.Concat(e.ClonedHandles).Concat(e.VertexRevert.Keys).Concat(e.RevertState.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Drop every uncommitted operation. Returns handles of entities they created so the caller can
    /// erase them.
    /// </summary>
    public IReadOnlyList<string> DiscardUncommitted()
    {
        // Handles are collected before RemoveAll runs, because Uncommitted is evaluated lazily and
        // would be empty afterwards. Only created handles are returned; cloned and
        // property-changed entities are not included.
        var handles = Uncommitted.SelectMany(e => e.CreatedHandles).ToList();
        _entries.RemoveAll(e => !e.Committed);
        return handles;
    }

    public sealed record UndoResult(bool Ok, string Reason, IReadOnlyList<string> RolledBackHandles);
    // Ok==false paths pass Array.Empty for RolledBackHandles, not null.
}

/// <summary>
/// Geometry-agnostic, serializable drawing primitives for non-CAD authoring. Do NOT serialize CAD
/// geometry directly as shapes.
/// </summary>
public abstract record GlyphPrim;

/// <summary>
/// Each point is expected to hold two values, x then y; the record itself does not check the array
/// length.
/// </summary>
public sealed record GlyphSegment(double[] A, double[] B) : GlyphPrim; // 2D points {x,y}

/// <summary>
/// Center follows the same two-value {x,y} convention as GlyphSegment; Radius is a single value
/// with no separate x and y radii.
/// </summary>
public sealed record GlyphCircle(double[] Center, double Radius)
    : GlyphPrim; // a radius-Radius circle, NOT a true ellipse
