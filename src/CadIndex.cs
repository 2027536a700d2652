/*
 * Answers bounding-box queries over entities. The entities passed to the constructor go into an
 * STR tree that is built once. Entities added later through AddNew go to a separate list, which
 * every query scans linearly. Entities, Count and Extents see both groups.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;

namespace CadCore;

public sealed class CadIndex
{
    private readonly STRtree<CadEntity> _tree = new();
    private readonly List<CadEntity> _primary;
    private readonly List<CadEntity> _secondary = new();

    public CadIndex(IEnumerable<CadEntity> entities)
    {
        _primary = entities.ToList();
        foreach (var e in _primary) _tree.Insert(e.Bbox, e);
        // No inserts follow the build, so later additions must go to _secondary instead.
        if (_primary.Count > 0) _tree.Build();
    }

    /// <summary>
    /// When secondary entities exist, each access builds a new combined list.
    /// </summary>
    public IReadOnlyList<CadEntity> Entities =>
        _secondary.Count == 0 ? _primary : _primary.Concat(_secondary).ToList();

    public int Count => _primary.Count + _secondary.Count;

    public void AddNew(CadEntity entity) => _secondary.Add(entity);

    public IReadOnlyList<CadEntity> Query(Envelope bbox)
    {
        var r = _primary.Count > 0 ? _tree.Query(bbox) : new List<CadEntity>();
        if (_secondary.Count > 0)
            foreach (var e in _secondary)
                if (e.Bbox.Intersects(bbox)) r.Add(e);
        // When the tree result is already a List, it is returned without copying.
        return r as List<CadEntity> ?? r.ToList();
    }

    public Envelope Extents()
    {
        Envelope? env = null;
        foreach (var e in Entities)
        {
            if (e.Bbox.IsNull) continue;
            if (env is null) env = new Envelope(e.Bbox);
            else env.ExpandToInclude(e.Bbox);
        }
        // If no entity has a non-null bounding box, this returns null even though the return type
        // is non-nullable.
        return env!;
    }
}
