namespace CadCore;

/// <summary>
/// Pure builder for per-entity property payloads—the snapshot the extension's
/// Properties panel renders when a selection changes. Extracted from
/// AutocadMcp.Handlers.SelectionHandlers.CadDrawingCache.DescribeEntity so the
/// shape is unit-testable without AutoCAD's out-of-process analysis host.
///
/// Every published key (handle, type, layer, color_index / color, linetype,
/// line_weight, geometry points, plus radius / height / text / name /
/// attributes / dynamic properties and bbox) is populated here. Wire keys are
/// snake_case.
/// </summary>
public static class EntityDetailBuilder
{
    /// <summary>
    /// Build a property payload for each cached entity matching a handle, in
    /// the requested order (handles not present in the index are skipped, so
    /// the reply lines up by index with what the caller echoes back).
    /// </summary>
    /// <param name="pendingHandles">
    /// Handles whose entity was just recreated from the pending journal rather
    /// than an AutoCAD observation. Their payload carries <c>pending: true</c>
    /// so the Properties panel can render the creating-now marker.
    /// </param>
    public static IReadOnlyList<Dictionary<string, object?>> Build(
        CadIndex index, IReadOnlyList<string> handles,
        IReadOnlyList<LayerInfo>? layers = null, ISet<string>? pendingHandles = null)
    {
        // TryAdd keeps the first entity seen for a duplicate handle, and lookups are
        // case-sensitive ordinal, so handles must match exactly.
        var byHandle = new Dictionary<string, CadEntity>(StringComparer.Ordinal);
        foreach (var e in index.Entities) byHandle.TryAdd(e.Handle, e);
        var layerColors = LayerColors(layers);
        var list = new List<Dictionary<string, object?>>();
        foreach (var requested in handles)
        {
            // Null or unknown requested handles are skipped. A handle requested twice yields two
            // entries, in request order.
            if (requested != null && byHandle.TryGetValue(requested, out var e))
            {
                // Pending is tested against the entity's own handle, which is the same string as
                // the request under ordinal matching.
                bool pending = pendingHandles != null && pendingHandles.Contains(e.Handle);
                list.Add(Detail(e, layerColors, pending));
            }
        }
        return list;
    }

    /// <summary>
    /// Describe an already-resolved entity set (the same shape Build emits per
    /// handle), so one wire shape serves both "what I selected" and "what a
    /// mutation made".
    /// </summary>
    public static IReadOnlyList<Dictionary<string, object?>> Describe(
        IReadOnlyList<CadEntity> entities, IReadOnlyList<LayerInfo>? layers = null)
    {
        var layerColors = LayerColors(layers);
        var list = new List<Dictionary<string, object?>>(entities.Count);
        foreach (var e in entities) list.Add(Detail(e, layerColors));
        return list;
    }

    private static Dictionary<string, short> LayerColors(IReadOnlyList<LayerInfo>? layers)
    {
        // Layer names match case-insensitively. If two layers share a name that way, the later
        // one's colour wins.
        var map = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in layers ?? System.Array.Empty<LayerInfo>()) map[l.Name] = l.ColorIndex;
        return map;
    }

    private static Dictionary<string, object?> Detail(
        CadEntity e, Dictionary<string, short>? layerColors = null, bool pending = false)
    {
        var d = new Dictionary<string, object?>
        {
            ["handle"] = e.Handle,
            ["type"] = e.Type.ToString(),
            ["layer"] = e.Layer
        };
        // Pending-create marker: only ever present on an entity from the pending journal.
        if (pending) d["pending"] = true;
        // Both colour keys are emitted only when the entity carries its own colour index.
        // Otherwise the payload has neither key.
        if (e.ColorIndex is { } ci)
        {
            d["color_index"] = ci;
            // Resolved color, using the layer's color index when the entity's layer is known.
            d["color"] = AciColor.Describe(ci, layerColors == null || e.Layer == null ||
                                               !layerColors.TryGetValue(e.Layer, out var v)
                ? null : (short?)v);
        }
        if (e.Linetype != null) d["linetype"] = e.Linetype;
        if (e.LineWeight is { } lw) d["line_weight"] = lw;
        switch (e.Type)
        {
            case CadEntityType.Line:
                // A line needs at least two points. Only the first and last are published, so any
                // intermediate points are ignored.
                if (e.Points is { } lp && lp.Length >= 2)
                {
                    d["start"] = XY(lp[0]);
                    d["end"] = XY(lp[lp.Length - 1]);
                }
                break;
            case CadEntityType.Polyline:
                // An empty point array omits "vertices", but "closed" is still always published
                // for a polyline.
                if (e.Points is { } pp && pp.Length >= 1)
                    d["vertices"] = pp.Select(XY).ToArray();
                d["closed"] = e.Closed;
                break;
            case CadEntityType.Circle:
            case CadEntityType.Arc:
                // The centre is always published for circles and arcs, even when the radius is
                // unknown.
                d["center"] = XY(e.Center);
                if (e.Radius is { } r) d["radius"] = Geo.Round(r);
                break;
            case CadEntityType.Ellipse:
                d["center"] = XY(e.Center);
                break;
            case CadEntityType.DBText:
            case CadEntityType.MText:
                // A null text becomes an empty string, so the "text" key is always present for
                // text entities.
                d["text"] = e.TextContent ?? "";
                d["position"] = Anchor(e);
                if (e.TextHeight is { } h) d["height"] = Geo.Round(h);
                break;
            case CadEntityType.BlockReference:
                d["name"] = e.BlockName;
                d["position"] = Anchor(e);
                // A null or empty attribute map leaves the key out entirely.
                if (e.Attributes is { Count: > 0 }) d["attributes"] = e.Attributes;
                AddDynamicProperties(d, e);
                break;
        }
        // Every entity type, including unlisted ones, gets a bbox.
        d["bbox"] = Bbox(e.Bbox);
        return d;
    }

    // A dynamic block ships its live property set in the properties payload,
    // shaped as `dynamic_properties::{name => value}` plus the choices /
    // read_only / descriptions sidecars. Each sidecar is set only when
    // non-empty, so a static reference reads identical to before.
    private static void AddDynamicProperties(Dictionary<string, object?> d, CadEntity e)
    {
        // A null payload means no dynamic-property keys are written at all.
        if (BuildDynamicPayload(e.DynamicProperties) is not { } payload) return;
        d["dynamic_properties"] = payload.Values;
        if (payload.Choices != null) d["dynamic_property_choices"] = payload.Choices;
        if (payload.ReadOnly != null) d["dynamic_readonly"] = payload.ReadOnly;
        if (payload.Descriptions != null) d["dynamic_property_descriptions"] = payload.Descriptions;
    }

    /// <summary>
    /// The wire shape of one reference's live <see cref="DynamicProp"/> set,
    /// reusable beyond the per-reference detail path. Values are wire
    /// primitives (doubles rounded like every other scalar); every map is
    /// named so the payload is one self-describing object. Null when no
    /// property has a name.
    /// </summary>
    public static DynamicPropPayload? BuildDynamicPayload(IReadOnlyList<DynamicProp>? props)
    {
        if (props == null || props.Count == 0) return null;
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        var choices = new Dictionary<string, object?>(StringComparer.Ordinal);
        var descriptions = new Dictionary<string, object?>(StringComparer.Ordinal);
        var readOnly = new List<string>();
        foreach (var p in props)
        {
            // Unnamed properties are dropped. For a repeated name the last value wins, but a
            // repeated read-only name is listed once per occurrence.
            if (string.IsNullOrEmpty(p.Name)) continue;
            values[p.Name] = NormValue(p.Value);
            if (p.Choices is { Count: > 0 } c)
                choices[p.Name] = c.Select(NormValue).ToArray();
            // The block author's one-line property caption, shipped as a sparse
            // per-property sidecar: a blank caption is simply absent from the map.
            if (!string.IsNullOrWhiteSpace(p.Description))
                descriptions[p.Name] = p.Description!.Trim();
            if (p.ReadOnly) readOnly.Add(p.Name);
        }
        // A set made only of unnamed properties returns null, as does an empty set.
        if (values.Count == 0) return null;
        return new DynamicPropPayload(
            values, choices.Count > 0 ? choices : null, readOnly.Count > 0 ? readOnly : null,
            descriptions.Count > 0 ? descriptions : null);
    }

    // Rounded like every other wire scalar; any other runtime type passes through.
    private static object? NormValue(object? v) => v switch
    {
        double d => Geo.Round(d),
        float f => Geo.Round(f),
        decimal m => Geo.Round((double)m),
        double[] arr => arr.Select(Geo.Round).ToArray(),
        _ => v
    };

    private static Dictionary<string, object?> Bbox(NetTopologySuite.Geometries.Envelope env) =>
        new()
        {
            ["min"] = new[] { Geo.Round(env.MinX), Geo.Round(env.MinY) },
            ["max"] = new[] { Geo.Round(env.MaxX), Geo.Round(env.MaxY) }
        };

    private static double[] XY(NetTopologySuite.Geometries.Coordinate c) =>
        new[] { Geo.Round(c.X), Geo.Round(c.Y) };

    private static double[] Anchor(CadEntity e) =>
        e.InsertPoint is { Length: >= 2 } p ? new[] { Geo.Round(p[0]), Geo.Round(p[1]) } : XY(e.Center);
}
