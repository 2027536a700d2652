using System.Collections.Generic;
using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>One closed polygon per interior face (a room / void space) plus its name,
/// read off raw drawing geometry.</summary>
public sealed record Space(string Id, string Name, Coordinate[] Polygon, double Area, string[] ContainedHandles);

/// <summary>Tunables for space extraction. Every field is optional.</summary>
public sealed record SpaceOptions(
    IReadOnlyList<string>? BoundaryLayers = null,
    double MaxBridgeGap = 0.0,
    double MinFaceWidth = 0.0,
    double MinFaceArea = 0.0,
    IReadOnlyList<string>? NameLayers = null,
    double? SnapTolerance = null);
