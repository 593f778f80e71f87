// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers. Polygon meshes and mass properties.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

/// <summary>A triangle repeats C as D.</summary>
public struct MeshFace
{
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public bool IsTriangle => C == D;
    public bool IsQuad => C != D;
    internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
}

public class Mesh : GeometryBase
{
    internal readonly List<Point3d> V = new();
    internal readonly List<MeshFace> F = new();
    internal readonly List<Vector3f> N = new(), FN = new();
    internal bool DoublePrecision;

    public Mesh() { }
    public MeshVertexList Vertices => new(this);
    public MeshFaceList Faces => new(this);
    public MeshVertexNormalList Normals => new(this);
    public MeshFaceNormalList FaceNormals => new(this);

    internal static Vector3f Single(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
    /// <summary>Half the sum of corner cross products: the face's area times its unit normal.</summary>
    internal Vector3d AreaVector(MeshFace face)
    {
        var corners = face.Corners;
        return corners.Select((c, i) => Vector3d.CrossProduct(V[c].AsVector, V[corners[(i + 1) % corners.Length]].AsVector))
            .Aggregate(default(Vector3d), (sum, v) => sum + v) * 0.5;
    }
    /// <summary>Triangles (quads split a-b-c, a-c-d).</summary>
    internal IEnumerable<(Point3d A, Point3d B, Point3d C)> Triangles() => F.SelectMany(f => f.IsQuad
        ? new[] { (V[f.A], V[f.B], V[f.C]), (V[f.A], V[f.C], V[f.D]) } : new[] { (V[f.A], V[f.B], V[f.C]) });
    /// <summary>Uses of each edge between positions, keyed by the pair of position indices (lower first), counting forward and backward runs.</summary>
    Dictionary<(int, int), (int Forward, int Backward)> EdgeUses()
    {
        var position = new Dictionary<Point3d, int>();
        var uses = new Dictionary<(int, int), (int Forward, int Backward)>();
        foreach (var face in F)
        {
            var corners = face.Corners.Select(i => position.TryGetValue(V[i], out int p) ? p : position[V[i]] = position.Count).ToArray();
            for (int i = 0; i < corners.Length; i++)
            {
                int a = corners[i], b = corners[(i + 1) % corners.Length];
                var key = (Math.Min(a, b), Math.Max(a, b));
                uses.TryGetValue(key, out var use);
                uses[key] = a < b ? (use.Forward + 1, use.Backward) : (use.Forward, use.Backward + 1);
            }
        }
        return uses;
    }
    /// <summary>Every edge (between vertex positions) borders exactly two faces.</summary>
    public bool IsClosed => F.Count > 0 && EdgeUses().Values.All(use => use.Forward + use.Backward == 2);
    public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
    {
        var uses = EdgeUses().Values.ToList();
        isOriented = uses.All(use => use.Forward <= 1 && use.Backward <= 1);
        hasBoundary = uses.Any(use => use.Forward + use.Backward == 1);
        return uses.All(use => use.Forward + use.Backward <= 2);
    }
    public Mesh DuplicateMesh()
    {
        var copy = new Mesh { DoublePrecision = DoublePrecision };
        copy.V.AddRange(V); copy.F.AddRange(F); copy.N.AddRange(N); copy.FN.AddRange(FN);
        return copy;
    }
    public override GeometryBase Duplicate() => DuplicateMesh();
    public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
    {
        if (vertexNormals) for (int i = 0; i < N.Count; i++) N[i] = new Vector3f(-N[i].X, -N[i].Y, -N[i].Z);
        if (faceNormals) for (int i = 0; i < FN.Count; i++) FN[i] = new Vector3f(-FN[i].X, -FN[i].Y, -FN[i].Z);
        if (faceOrientation) for (int i = 0; i < F.Count; i++)
            F[i] = F[i].IsQuad ? new MeshFace(F[i].A, F[i].D, F[i].C, F[i].B) : new MeshFace(F[i].A, F[i].C, F[i].B, F[i].B);
    }
    /// <summary>Moves the vertices; normals follow through the inverse transpose.</summary>
    public override bool Transform(Transform xform)
    {
        if (!xform.TryGetInverse(out var inverse)) return false;
        var normal = inverse.Transpose();
        for (int i = 0; i < V.Count; i++) V[i] = xform.Apply(V[i]);
        for (int i = 0; i < N.Count; i++) N[i] = Single(normal.Apply(new Vector3d(N[i].X, N[i].Y, N[i].Z)).Unit);
        for (int i = 0; i < FN.Count; i++) FN[i] = Single(normal.Apply(new Vector3d(FN[i].X, FN[i].Y, FN[i].Z)).Unit);
        return true;
    }
    public override bool IsValid => F.Count > 0 && V.All(p => p.IsFinite)
        && F.All(f => f.Corners.All(i => i >= 0 && i < V.Count) && f.Corners.Distinct().Count() == f.Corners.Length);
    internal override void Grow(ref BoundingBox box, Transform xform) { foreach (var p in V) box.Union(xform.Apply(p)); }
    internal override IEnumerable<double> Shape() => new double[] { V.Count, F.Count, N.Count }.Concat(Numbers(V.ToArray()))
        .Concat(F.SelectMany(f => new double[] { f.A, f.B, f.C, f.D })).Concat(N.SelectMany(n => new double[] { n.X, n.Y, n.Z }));
    /// <summary>
    /// The polygon's inside cut into triangles that face the way its points turn (its Newell normal), one
    /// vertex a corner; null when it is not closed or encloses no area.
    /// </summary>
    public static Mesh? CreateFromClosedPolyline(Polyline polyline)
    {
        if (!polyline.IsClosed) return null;
        var points = polyline.Take(polyline.Count - 1).ToList();
        var normal = new Vector3d(0, 0, 0);
        for (int i = 1; i + 1 < points.Count; i++) normal += Vector3d.CrossProduct(points[i] - points[0], points[i + 1] - points[0]);
        if (!normal.Unitize()) return null;
        var x = points.Select(p => p - points[0]).First(v => v.Length > 0);
        var plane = new Plane(points[0], x, Vector3d.CrossProduct(normal, x));
        var mesh = new Mesh();
        foreach (var p in points) mesh.Vertices.Add(p);
        var flat = points.Select(p => { plane.RemapToPlaneSpace(p, out var q); return (q.X, q.Y); }).ToList();
        foreach (var (a, b, d) in Triangulate(flat, new List<List<int>> { Enumerable.Range(0, points.Count).ToList() })) mesh.Faces.AddFace(a, b, d);
        return mesh;
    }

    /// <summary>
    /// One mesh per face, its vertices on the face's boundary: the loops are laid flat (a planar face in its
    /// plane, a swept face in its (u, v) parameters) and cut into triangles that face the way the face does.
    /// Arcs are split into 16 pieces; faces that share an edge share its points.
    /// </summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => brep.FaceItems.Select(face =>
    {
        var mesh = new Mesh();
        var loops = face.LoopItems.OrderBy(loop => loop.LoopType != BrepLoopType.Outer)
            .Select(loop => loop.TrimItems.SelectMany(trim => Run(brep, trim)).Select(mesh.Vertices.Add).ToList()).ToList();
        Curve c = face.C;
        Point3d start = c.PointAtStart;
        var plane = new Plane(start, c.PointAtEnd - start, face.D);
        var bend = Vector3d.CrossProduct(c.At(c.Len / 2) - start, c.PointAtEnd - start);
        var flat = mesh.V.Select(p =>
        {
            if (c is LineCurve) { plane.RemapToPlaneSpace(p, out var q); return (X: q.X, Y: q.Y); }
            double v = (p - start) * bend / (face.D * bend);
            return (X: c.Closest(p - face.D * v), Y: v * face.D.Length);
        }).ToList();
        // Counter-clockwise outer loop: mirrored when the flattening reversed it.
        if (loops[0].Select((a, i) => flat[a].X * flat[loops[0][(i + 1) % loops[0].Count]].Y - flat[loops[0][(i + 1) % loops[0].Count]].X * flat[a].Y).Sum() < 0)
            flat = flat.Select(p => (-p.X, p.Y)).ToList();
        foreach (var (a, b, d) in Triangulate(flat, loops)) mesh.Faces.AddFace(a, b, d);
        return mesh;
    }).ToArray();

    /// <summary>The trim's points in its direction: its start vertex, then the edge's inner points.</summary>
    static IEnumerable<Point3d> Run(Brep brep, BrepTrim trim)
    {
        var points = trim.Edge.Parts.SelectMany(part => Enumerable.Range(0, part is LineCurve ? 1 : 16)
            .Select(i => part.At(part.Len * i / (part is LineCurve ? 1 : 16)))).Skip(1).ToList();
        if (trim.Backward) points.Reverse();
        return points.Prepend(brep.VertexItems[trim.Backward ? trim.Edge.B : trim.Edge.A].Location);
    }

    /// <summary>Ear clipping of the outer loop (counter-clockwise) with each hole joined to it by a bridge to the nearest visible vertex.</summary>
    static IEnumerable<(int, int, int)> Triangulate(List<(double X, double Y)> p, List<List<int>> loops)
    {
        double Cross(int a, int b, int c) => (p[b].X - p[a].X) * (p[c].Y - p[a].Y) - (p[b].Y - p[a].Y) * (p[c].X - p[a].X);
        bool Same(int a, int b) => p[a] == p[b];
        bool Crosses(int a, int b, int c, int d) => !Same(a, c) && !Same(a, d) && !Same(b, c) && !Same(b, d)
            && Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0;
        var ring = loops[0].ToList();
        foreach (var hole in loops.Skip(1).OrderByDescending(h => h.Max(i => p[i].X)))
        {
            int m = hole.OrderByDescending(i => p[i].X).First();
            var edges = loops.Skip(1).Append(ring).SelectMany(l => l.Select((a, i) => (a, b: l[(i + 1) % l.Count]))).ToList();
            int r = ring.Where(i => !edges.Any(e => Crosses(m, i, e.a, e.b)))
                .OrderBy(i => Math.Pow(p[i].X - p[m].X, 2) + Math.Pow(p[i].Y - p[m].Y, 2)).First();
            int at = hole.IndexOf(m);
            ring.InsertRange(ring.IndexOf(r) + 1, hole.Skip(at).Concat(hole.Take(at + 1)).Append(r));
        }
        while (ring.Count > 2)
        {
            int n = ring.Count;
            (int A, int B, int C) At(int i) => (ring[(i + n - 1) % n], ring[i], ring[(i + 1) % n]);
            double Longest((int A, int B, int C) t) => new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) }.Max(e => Math.Pow(p[e.Item1].X - p[e.Item2].X, 2) + Math.Pow(p[e.Item1].Y - p[e.Item2].Y, 2));
            // Of the ears (convex corners with no other vertex in them) the one with the shortest sides goes first,
            // so a swept face is cut across, piece by piece.
            int ear = Enumerable.Range(0, n).Where(i => At(i) is var t && Cross(t.A, t.B, t.C) > 0 && !ring.Any(k => !Same(k, t.A) && !Same(k, t.B)
                && !Same(k, t.C) && Cross(t.A, t.B, k) >= 0 && Cross(t.B, t.C, k) >= 0 && Cross(t.C, t.A, k) >= 0))
                .OrderBy(i => Longest(At(i))).DefaultIfEmpty(-1).First();
            // No ear left: only straight runs remain, and a vertex on one adds no triangle.
            if (ear < 0) ear = Enumerable.Range(0, n).OrderBy(i => Math.Abs(Cross(At(i).A, At(i).B, At(i).C))).First();
            else yield return At(ear);
            ring.RemoveAt(ear);
        }
    }
}

/// <summary>How finely to mesh: every face here is meshed on its boundary points, so there is nothing to set.</summary>
public sealed class MeshingParameters
{
    public static MeshingParameters Default => new();
}

public sealed class VolumeMassProperties : IDisposable
{
    VolumeMassProperties(double volume) => Volume = volume;
    /// <summary>Signed: positive for outward-facing closed geometry.</summary>
    public double Volume { get; }
    /// <summary>Breps, extrusions and meshes (by the divergence theorem over their faces); null for anything else.</summary>
    public static VolumeMassProperties? Compute(GeometryBase geometry) => Compute(new[] { geometry });
    public static VolumeMassProperties? Compute(IEnumerable<GeometryBase> geometry)
    {
        double total = 0;
        foreach (var item in geometry)
        {
            double? volume = item switch
            {
                Brep brep => brep.GetVolume(),
                Extrusion extrusion => extrusion.ToBrep(false).GetVolume(),
                Mesh mesh => mesh.Triangles().Sum(t => t.A.AsVector * Vector3d.CrossProduct(t.B.AsVector, t.C.AsVector)) / 6,
                _ => null
            };
            if (volume is null) return null;
            total += volume.Value;
        }
        return new VolumeMassProperties(total);
    }
    public void Dispose() { }
}

public sealed class AreaMassProperties : IDisposable
{
    AreaMassProperties(double area) => Area = area;
    public double Area { get; }
    public static AreaMassProperties? Compute(Mesh mesh) =>
        new(mesh.Triangles().Sum(t => Vector3d.CrossProduct(t.B - t.A, t.C - t.A).Length / 2));
    public void Dispose() { }
}
