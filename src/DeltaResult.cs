using System;
using System.Collections.Generic;

namespace CadCore;

/// <summary>
/// The result of a <c>cad_delta</c> read — lists of changed handles since a checkpoint, after
/// the collapse. A handle both added and erased inside the delta window appears in neither
/// <see cref="Added"/> nor <see cref="Erased"/>. Emission order within each list is the
/// journal's append order.
/// </summary>
public sealed record DeltaResult(
    IReadOnlyList<string> Commands,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Modified,
    IReadOnlyList<string> Erased,
    bool Truncated,
    long Checkpoint) {

    /// <summary>Checkpoint outside the retained ring — an empty <see cref="DeltaResult"/>
    /// tagged as truncated, carrying the current checkpoint.</summary>
    public static DeltaResult TruncatedAt(long checkpoint) =>
        new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
            Truncated: true, Checkpoint: checkpoint);
}
