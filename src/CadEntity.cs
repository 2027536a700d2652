/*
 * Holds one drawing entity as an immutable record. Its type, layer and bounding box are required.
 * The fields for points, radius, text, block insertion and style are optional and filled per
 * entity kind. Geometry code reads them from here.
 */
using NetTopologySuite.Geometries;

namespace CadCore;

public sealed record CadEntity(
    string Handle,
    CadEntityType Type,
    string Layer,
    Envelope Bbox,
    string? TextContent = null,
    string? BlockName = null,
    double? TextHeight = null,
    Coordinate[]? Points = null,
    double? Radius = null,
    bool Closed = false,
    double[]? InsertPoint = null,
    double? Rotation = null,
    double[]? Scale = null,
    string? Linetype = null,
    double[]? Bulges = null,
    IReadOnlyDictionary<string, string>? Attributes = null,
    short? ColorIndex = null,
    short? LineWeight = null,
    IReadOnlyList<DynamicProp>? DynamicProperties = null)
{
    /// <summary>
    /// This is the midpoint of the bounding box, not a stored centre point. For example, a Bbox
    /// from (0,0) to (4,2) gives a Center of (2,1).
    /// </summary>
    public Coordinate Center => Bbox.Centre;
}
