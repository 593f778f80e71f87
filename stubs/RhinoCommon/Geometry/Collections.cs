// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers. The lists that Brep and Mesh hand out.
using System.Collections;

namespace Rhino.Geometry.Collections;

/// <summary>A read-only view of a Brep's components, in the Brep's order.</summary>
public abstract class BrepComponentList<T> : IEnumerable<T>
{
    readonly IReadOnlyList<T> _items;
    internal BrepComponentList(IEnumerable<T> items) => _items = items as IReadOnlyList<T> ?? items.ToList();
    public int Count => _items.Count;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BrepFaceList : BrepComponentList<BrepFace>
{
    internal BrepFaceList(IEnumerable<BrepFace> faces) : base(faces) { }
    public bool HasPerFaceColors => this.Any(face => !face.PerFaceColor.IsEmpty);
    /// <summary>
    /// Every face here is planar or one line/arc swept straight, so none has a kink to split at:
    /// the faces stay as they are and the call succeeds.
    /// </summary>
    public bool SplitKinkyFaces(double kinkTolerance, bool combineCompatible) => true;
}

public class BrepEdgeList : BrepComponentList<BrepEdge> { internal BrepEdgeList(IEnumerable<BrepEdge> items) : base(items) { } }
public class BrepLoopList : BrepComponentList<BrepLoop> { internal BrepLoopList(IEnumerable<BrepLoop> items) : base(items) { } }
public class BrepTrimList : BrepComponentList<BrepTrim> { internal BrepTrimList(IEnumerable<BrepTrim> items) : base(items) { } }
public class BrepVertexList : BrepComponentList<BrepVertex> { internal BrepVertexList(IEnumerable<BrepVertex> items) : base(items) { } }
public class BrepSurfaceList : BrepComponentList<Surface> { internal BrepSurfaceList(IEnumerable<Surface> items) : base(items) { } }
public class BrepCurveList : BrepComponentList<Curve> { internal BrepCurveList(IEnumerable<Curve> items) : base(items) { } }

public class NurbsSurfacePointList
{
    /// <summary>
    /// Only the two counts are kept: unlike RhinoCommon's list, no control point can be read or set
    /// through this stub.
    /// </summary>
    internal NurbsSurfacePointList(int countU, int countV) { CountU = countU; CountV = countV; }
    public int CountU { get; }
    public int CountV { get; }
}

/// <summary>The mesh's vertices, held in double precision.</summary>
public class MeshVertexList : IEnumerable<Point3f>
{
    readonly Mesh _mesh;
    internal MeshVertexList(Mesh mesh) => _mesh = mesh;
    public int Count => _mesh.V.Count;
    public bool UseDoublePrecisionVertices { get => _mesh.DoublePrecision; set => _mesh.DoublePrecision = value; }
    public int Add(Point3d vertex) { _mesh.V.Add(vertex); return _mesh.V.Count - 1; }
    public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
    public bool SetVertex(int index, double x, double y, double z)
    {
        if (index < 0 || index >= Count) return false;
        _mesh.V[index] = new Point3d(x, y, z);
        return true;
    }
    public Point3d Point3dAt(int index) => _mesh.V[index];
    /// <summary>Merges vertices at the same position (and, unless ignored, with the same normal) and re-indexes the faces.</summary>
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
    {
        // The ignoreAdditional argument is never read. Vertices are matched only on exact position
        // and, unless ignoreNormals is set, exact normal. RhinoCommon uses that flag to choose
        // whether other per-vertex data must also match.
        var m = _mesh;
        bool normals = m.N.Count == m.V.Count;
        var map = new int[m.V.Count];
        var kept = new Dictionary<(double, double, double, float, float, float), int>();
        var points = new List<Point3d>();
        var keptNormals = new List<Vector3f>();
        for (int i = 0; i < m.V.Count; i++)
        {
            var n = normals && !ignoreNormals ? m.N[i] : default;
            var key = (m.V[i].X, m.V[i].Y, m.V[i].Z, n.X, n.Y, n.Z);
            if (!kept.TryGetValue(key, out map[i]))
            {
                kept.Add(key, map[i] = points.Count);
                points.Add(m.V[i]);
                if (normals) keptNormals.Add(m.N[i]);
            }
        }
        m.V.Clear(); m.V.AddRange(points);
        m.N.Clear(); m.N.AddRange(keptNormals);
        for (int i = 0; i < m.F.Count; i++) m.F[i] = new MeshFace(map[m.F[i].A], map[m.F[i].B], map[m.F[i].C], map[m.F[i].D]);
        return true;
    }
    public IEnumerator<Point3f> GetEnumerator() =>
        _mesh.V.Select(p => new Point3f((float)p.X, (float)p.Y, (float)p.Z)).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MeshFaceList : IEnumerable<MeshFace>
{
    readonly Mesh _mesh;
    internal MeshFaceList(Mesh mesh) => _mesh = mesh;
    public int Count => _mesh.F.Count;
    public MeshFace this[int index] => _mesh.F[index];
    public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);
    public int AddFace(int a, int b, int c, int d) { _mesh.F.Add(new MeshFace(a, b, c, d)); return _mesh.F.Count - 1; }
    /// <summary>Each quad a-b-c-d becomes a-b-c and a-c-d.</summary>
    public bool ConvertQuadsToTriangles()
    {
        var faces = _mesh.F.SelectMany(f => f.IsQuad ? new[] { new MeshFace(f.A, f.B, f.C, f.C), new MeshFace(f.A, f.C, f.D, f.D) } : new[] { f }).ToList();
        _mesh.F.Clear();
        _mesh.F.AddRange(faces);
        return true;
    }
    public IEnumerator<MeshFace> GetEnumerator() => _mesh.F.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MeshVertexNormalList
{
    readonly Mesh _mesh;
    internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;
    public int Count => _mesh.N.Count;
    public Vector3f this[int index] => _mesh.N[index];
    public bool SetNormal(int index, Vector3f normal)
    {
        if (index < 0 || index >= _mesh.V.Count) return false;
        while (_mesh.N.Count < _mesh.V.Count) _mesh.N.Add(default);
        _mesh.N[index] = normal;
        return true;
    }
    /// <summary>Each vertex normal is the unit sum of its faces' area-weighted normals.</summary>
    public bool ComputeNormals()
    {
        var sums = new Vector3d[_mesh.V.Count];
        foreach (var face in _mesh.F)
        {
            var area = _mesh.AreaVector(face);
            foreach (int i in face.Corners) sums[i] += area;
        }
        _mesh.N.Clear();
        _mesh.N.AddRange(sums.Select(s => Mesh.Single(s.Unit)));
        return _mesh.V.Count > 0;
    }
}

public class MeshFaceNormalList
{
    readonly Mesh _mesh;
    internal MeshFaceNormalList(Mesh mesh) => _mesh = mesh;
    public bool ComputeFaceNormals()
    {
        _mesh.FN.Clear();
        _mesh.FN.AddRange(_mesh.F.Select(face => Mesh.Single(_mesh.AreaVector(face).Unit)));
        return true;
    }
}
