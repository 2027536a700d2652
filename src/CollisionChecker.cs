using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace CadCore;

/// <summary>Checks target entities against obstacle entities for geometric collisions.</summary>
public static class CollisionChecker {

    /// <summary>A target colliding with several obstacles yields one Collision per hit, in
    /// obstacle order. point = rounded coords of an intersection point.</summary>
    public static CheckCollisionsResult Check(IEnumerable<CadEntity> targets, IEnumerable<CadEntity> obstacles) {
        // Obstacles are materialised once so each target reuses the converted geometry instead of
        // re-enumerating the input.
        var obs = obstacles.Select(o => (Handle: o.Handle, Geom: CadGeo.ToObstacle(o))).ToList();
        var cols = new List<Collision>();
        foreach (var t in targets) {
            var tg = CadGeo.ToGeometry(t);
            // Targets with no convertible geometry are skipped and produce no collisions.
            if (tg is null) {
                continue;
            }
            foreach (var (handle, geom) in obs) {
                // An obstacle with the same handle as the target is the target itself and is never
                // reported as a hit.
                if (handle == t.Handle || !tg.Intersects(geom)) {
                    continue;
                }
                Coordinate ip;
                try {
                    // InteriorPoint can throw on some intersection results, so the catch retries
                    // with the intersection's own coordinate and then the obstacle centroid.
                    ip = tg.Intersection(geom).InteriorPoint.Coordinate;
                } catch {
                    ip = tg.Intersection(geom).Coordinate ?? geom.Centroid.Coordinate;
                }
                cols.Add(new Collision(t.Handle, handle, new[] { Geo.Round(ip.X), Geo.Round(ip.Y) }));
            }
        }
        return new CheckCollisionsResult("ok", cols.ToArray());
    }
}
