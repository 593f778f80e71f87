// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers. The boolean difference of a box and prisms (wall openings).
namespace Rhino.Geometry;

/// <summary>
/// A box less prisms that run along one of its axes and leave it through at least one face: each box face
/// becomes its rectangle less the prisms' sections, and each prism adds its sides inside the box and, where it
/// stops inside, its end. Arcs may not cross a box face; any other input gives null.
/// </summary>
internal static class BoxCut
{
    sealed record Cutter(Curve Outline, double Lo, double Hi, bool Through);

    internal static Brep[]? Difference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
    {
        var boxes = firstSet.ToList();
        var cutters = secondSet.ToList();
        if (boxes.Count != 1 || !TryFrame(boxes[0], tolerance, out var frame, out var size)) return null;
        // The axis along which every cutter is such a prism, those through the box on both sides first.
        var choice = Enumerable.Range(0, 3).Select(k => (Axis: k, Prisms: cutters.Select(c => Prism(c, frame, size, k, tolerance)).ToList()))
            .Where(c => c.Prisms.All(p => p is not null)).OrderByDescending(c => c.Prisms.Count(p => p!.Through)).ToList();
        if (choice.Count == 0) return null;
        int k = choice[0].Axis;
        var prisms = choice[0].Prisms.Select(p => p!).ToList();
        Vector3d along = Axis(frame, k);
        var faces = new List<FaceSpec>();
        for (int j = 0; j < 3; j++)
            foreach (double c in new[] { 0, size[j] })
            {
                var shapes = new List<Curve>();
                foreach (var prism in prisms)
                {
                    if (j == k)
                    {
                        if (prism.Lo < c - tolerance && prism.Hi > c + tolerance) shapes.Add(Moved(prism.Outline, along * (c - prism.Lo)));
                        continue;
                    }
                    // A face along the prisms meets each in the stretch between its outline's two crossings.
                    var cross = Crossings(prism.Outline, frame, j, c, tolerance);
                    if (cross is null || cross.Count is not (0 or 2)) return null;
                    var span = along * (prism.Hi - prism.Lo);
                    if (cross.Count == 2) shapes.Add(new PolylineCurve(new[] { cross[0], cross[1], cross[1] + span, cross[0] + span, cross[0] }));
                }
                var plane = new Plane(frame.Origin + Axis(frame, j) * c, Axis(frame, (j + 1) % 3), Axis(frame, (j + 2) % 3));
                if (!Cut(plane, size[(j + 1) % 3], size[(j + 2) % 3], shapes, Axis(frame, j) * (c == 0 ? -1 : 1), tolerance, faces)) return null;
            }
        foreach (var prism in prisms)
        {
            var plane = new Plane(frame.Origin + along * prism.Lo, Axis(frame, (k + 1) % 3), Axis(frame, (k + 2) % 3));
            double a = size[(k + 1) % 3], b = size[(k + 2) % 3], lo = Math.Max(prism.Lo, 0), hi = Math.Min(prism.Hi, size[k]);
            var chains = Clip(prism.Outline, plane, a, b, tolerance);
            if (chains is null) return null;
            // The sides face into the prism: against the outline's turn about the axis.
            bool turning = prism.Outline.Circulation * along > 0;
            foreach (var piece in chains.Count == 0 ? prism.Outline.Parts : chains.SelectMany(chain => chain))
            {
                var side = FaceSpec.Side(Moved(piece, along * (lo - prism.Lo)), along * (hi - lo));
                faces.Add(turning ? side.Flipped() : side);
            }
            // An end inside the box is the outline's part within it, facing along the prism.
            foreach (var (end, facing) in new[] { (lo, 1), (hi, -1) })
            {
                if (end <= tolerance || end >= size[k] - tolerance) continue;
                var oriented = Orient(chains, prism.Outline, plane, a, b, tolerance);
                if (oriented is null || oriented.Count > 1) return null;
                var loop = oriented.Count == 0 ? prism.Outline.Parts.ToList()
                    : Walk(plane, a, b, S(plane, a, b, oriented[0][0].PointAtStart, tolerance), S(plane, a, b, oriented[0].Last().PointAtEnd, tolerance))
                        .Concat(oriented[0].AsEnumerable().Reverse().Select(piece => piece.Reversed())).ToList();
                faces.Add(FaceSpec.Planar(new[] { Moved(new PolyCurve(loop), along * (end - prism.Lo)) }, along * facing));
            }
        }
        var brep = Brep.Build(faces, tolerance);
        return brep.IsValid && brep.IsSolid ? new[] { brep } : null;
    }

    /// <summary>The rectangle [0, a] × [0, b] of the plane less the shapes, as planar faces with the normal.</summary>
    static bool Cut(Plane plane, double a, double b, List<Curve> shapes, Vector3d normal, double tolerance, List<FaceSpec> faces)
    {
        var holes = new List<Curve>();
        var chains = new List<List<Curve>>();
        foreach (var shape in shapes)
        {
            var oriented = Orient(Clip(shape, plane, a, b, tolerance), shape, plane, a, b, tolerance);
            if (oriented is null) return false;
            if (oriented.Count == 0) holes.Add(shape); else chains.AddRange(oriented);
        }
        // Each outer loop runs along a chain from where it enters to where it leaves, then along the rectangle to the next entry.
        var loops = chains.Count == 0 ? new List<List<Curve>> { Walk(plane, a, b, 0, 2 * (a + b)).ToList() } : new();
        var used = new bool[chains.Count];
        for (int i = 0; i < chains.Count; i++)
        {
            if (used[i]) continue;
            var loop = new List<Curve>();
            int c = i;
            do
            {
                used[c] = true;
                loop.AddRange(chains[c]);
                double exit = S(plane, a, b, chains[c].Last().PointAtEnd, tolerance);
                c = Enumerable.Range(0, chains.Count).OrderBy(n => Mod(S(plane, a, b, chains[n][0].PointAtStart, tolerance) - exit, 2 * (a + b))).First();
                loop.AddRange(Walk(plane, a, b, exit, S(plane, a, b, chains[c][0].PointAtStart, tolerance)));
            } while (!used[c]);
            if (c != i) return false;
            loops.Add(loop);
        }
        var inner = holes.ToLookup(hole => loops.FindIndex(loop => Brep.Contains(Local(plane, loop.SelectMany(piece => piece.Samples())), Local(plane, new[] { hole.PointAtStart })[0])));
        if (inner.Contains(-1)) return false;
        faces.AddRange(loops.Select((loop, i) => FaceSpec.Planar(new Curve[] { new PolyCurve(loop) }.Concat(inner[i]).ToList(), normal)));
        return true;
    }

    /// <summary>
    /// The shape's pieces within the rectangle as chains from boundary to boundary, in the shape's direction;
    /// none when it lies inside; null when it touches the boundary, an arc crosses it, or it lies outside.
    /// </summary>
    static List<List<Curve>>? Clip(Curve shape, Plane plane, double a, double b, double tolerance)
    {
        var parts = shape.Parts;
        bool Outside(Point3d p) => Local(plane, new[] { p })[0] is var q && (q.X < -tolerance || q.Y < -tolerance || q.X > a + tolerance || q.Y > b + tolerance);
        bool Inside(Point3d p) => Local(plane, new[] { p })[0] is var q && q.X > tolerance && q.Y > tolerance && q.X < a - tolerance && q.Y < b - tolerance;
        int first = Enumerable.Range(0, parts.Count).Where(i => Outside(parts[i].PointAtStart)).DefaultIfEmpty(-1).First();
        if (first < 0) return parts.All(part => part.Samples().All(Inside)) ? new() : null;
        var chains = new List<List<Curve>>();
        List<Curve>? chain = null;
        for (int n = 0; n < parts.Count; n++)
        {
            var part = parts[(first + n) % parts.Count];
            if (part is not LineCurve line)
            {
                if (part.Samples().All(Outside)) continue;
                if (chain is null || !part.Samples().All(Inside)) return null;
                chain.Add(part.DuplicateCurve());
                continue;
            }
            var ends = Local(plane, new[] { line.A, line.B });
            Point3d p = ends[0], q = ends[1];
            double t0 = 0, t1 = 1;
            foreach (var (pk, qk) in new[] { (p.X - q.X, p.X), (q.X - p.X, a - p.X), (p.Y - q.Y, p.Y), (q.Y - p.Y, b - p.Y) })
                if (pk < 0) t0 = Math.Max(t0, qk / pk);
                else if (pk > 0) t1 = Math.Min(t1, qk / pk);
                else if (qk < 0) t1 = -1;
            if (t1 - t0 <= 1e-12) continue;
            if (t0 > 0 == chain is not null) return null;
            (chain ??= new()).Add(new LineCurve(line.At(line.Len * t0), line.At(line.Len * t1)));
            if (t1 < 1) { chains.Add(chain); chain = null; }
        }
        return chain is null && chains.Count > 0 ? chains : null;
    }

    /// <summary>Each chain turned to run from where the rectangle's counter-clockwise boundary enters the shape to where it leaves.</summary>
    static List<List<Curve>>? Orient(List<List<Curve>>? chains, Curve shape, Plane plane, double a, double b, double tolerance)
    {
        if (chains is null) return null;
        var polygon = Local(plane, shape.Samples());
        var stops = chains.SelectMany(chain => new[] { chain[0].PointAtStart, chain.Last().PointAtEnd }).Select(p => S(plane, a, b, p, tolerance)).ToList();
        // An entry is followed, along the boundary, by the shape's inside up to its next crossing.
        bool Entry(Point3d p)
        {
            double s = S(plane, a, b, p, tolerance), next = stops.Select(t => Mod(t - s, 2 * (a + b))).Where(d => d > 0).Min();
            return Brep.Contains(polygon, Boundary(a, b, s + next / 2));
        }
        var result = new List<List<Curve>>();
        foreach (var chain in chains)
        {
            bool start = Entry(chain[0].PointAtStart), end = Entry(chain.Last().PointAtEnd);
            if (start == end) return null;
            result.Add(start ? chain : chain.AsEnumerable().Reverse().Select(piece => piece.Reversed()).ToList());
        }
        return result;
    }

    /// <summary>The rectangle's boundary counter-clockwise from parameter s1 to s2 (a full turn when they are equal).</summary>
    static IEnumerable<Curve> Walk(Plane plane, double a, double b, double s1, double s2)
    {
        double length = 2 * (a + b), span = Mod(s2 - s1, length) is var d && d > 0 ? d : length;
        var stops = new[] { 0, a, a + b, 2 * a + b }.Select(c => Mod(c - s1, length)).Where(t => t > 0 && t < span).OrderBy(t => t).ToList();
        stops.Insert(0, 0);
        stops.Add(span);
        for (int i = 0; i + 1 < stops.Count; i++)
        {
            Point3d p = Boundary(a, b, s1 + stops[i]), q = Boundary(a, b, s1 + stops[i + 1]);
            if (stops[i + 1] > stops[i]) yield return new LineCurve(plane.PointAt(p.X, p.Y), plane.PointAt(q.X, q.Y));
        }
    }

    /// <summary>Counter-clockwise boundary parameter of a point on the rectangle's boundary, from (0, 0).</summary>
    static double S(Plane plane, double a, double b, Point3d point, double tolerance)
    {
        var q = Local(plane, new[] { point })[0];
        return Math.Abs(q.Y) <= tolerance ? q.X : Math.Abs(q.X - a) <= tolerance ? a + q.Y : Math.Abs(q.Y - b) <= tolerance ? 2 * a + b - q.X : 2 * (a + b) - q.Y;
    }
    static Point3d Boundary(double a, double b, double s)
    {
        s = Mod(s, 2 * (a + b));
        return s <= a ? new(s, 0, 0) : s <= a + b ? new(a, s - a, 0) : s <= 2 * a + b ? new(2 * a + b - s, b, 0) : new(0, 2 * (a + b) - s, 0);
    }
    static double Mod(double value, double length) => (value % length + length) % length;

    /// <summary>The points where the outline crosses the frame's coordinate plane; null when one only touches it or an arc crosses it.</summary>
    static List<Point3d>? Crossings(Curve outline, Plane frame, int j, double c, double tolerance)
    {
        var points = new List<Point3d>();
        foreach (var part in outline.Parts)
        {
            var offsets = Local(frame, part.Samples()).Select(p => Coordinate(p, j) - c).ToList();
            if (offsets.All(d => d > tolerance) || offsets.All(d => d < -tolerance)) continue;
            double start = offsets[0], end = offsets[offsets.Count - 1];
            if (part is not LineCurve || Math.Abs(start) <= tolerance || Math.Abs(end) <= tolerance) return null;
            points.Add(part.At(part.Len * start / (start - end)));
        }
        return points;
    }

    /// <summary>A box: six faces square to three axes, and eight corners. The frame sits at its least corner.</summary>
    static bool TryFrame(Brep box, double tolerance, out Plane frame, out double[] size)
    {
        (frame, size) = (default, new double[3]);
        if (box.Faces.Count != 6 || box.Vertices.Count != 8 || !box.IsSolid) return false;
        var normals = box.Faces.Select(face => face.TryGetPlane(out var plane, tolerance) ? plane.ZAxis : default).ToList();
        var x = normals[0];
        var axes = new Plane(box.Vertices[0].Location, x, normals.FirstOrDefault(n => Math.Abs(n * x) < 1e-9));
        var bounds = box.GetBoundingBox(axes);
        frame = new Plane(axes.PointAt(bounds.Min.X, bounds.Min.Y, bounds.Min.Z), axes.XAxis, axes.YAxis);
        var (f, s) = (frame, size = new[] { bounds.Diagonal.X, bounds.Diagonal.Y, bounds.Diagonal.Z });
        return axes.IsValid
            && normals.All(n => Enumerable.Range(0, 3).Any(k => Math.Abs(n * Axis(f, k)) > 1 - 1e-9))
            && Local(f, box.Vertices.Select(v => v.Location)).All(p => Enumerable.Range(0, 3).All(k =>
                Math.Abs(Coordinate(p, k)) <= tolerance || Math.Abs(Coordinate(p, k) - s[k]) <= tolerance));
    }

    /// <summary>The cutter as a prism along axis k, leaving the box: its outline at its low end and its extent along k.</summary>
    static Cutter? Prism(Brep cutter, Plane frame, double[] size, int k, double tolerance)
    {
        var along = Axis(frame, k);
        var ends = cutter.Faces.Where(face => face.TryGetPlane(out var plane, tolerance) && Math.Abs(plane.ZAxis * along) > 1 - 1e-9).ToList();
        if (ends.Count != 2 || ends[0].Loops.Count != 1 || ends[0].Loops[0].To3dCurve() is not { } outline) return null;
        var bounds = cutter.GetBoundingBox(frame);
        double lo = Coordinate(bounds.Min, k), hi = Coordinate(bounds.Max, k);
        outline.Transform(Transform.Translation(along * (lo - Coordinate(Local(frame, new[] { outline.PointAtStart })[0], k))));
        // A prism's volume is its section's area times its length.
        return (lo < -tolerance || hi > size[k] + tolerance) && Math.Abs(Math.Abs(cutter.GetVolume()) - outline.Circulation.Length / 2 * (hi - lo)) <= tolerance * cutter.GetArea()
            ? new Cutter(outline, lo, hi, lo < -tolerance && hi > size[k] + tolerance) : null;
    }

    static Vector3d Axis(Plane frame, int k) => k == 0 ? frame.XAxis : k == 1 ? frame.YAxis : frame.ZAxis;
    static double Coordinate(Point3d p, int k) => k == 0 ? p.X : k == 1 ? p.Y : p.Z;
    static List<Point3d> Local(Plane plane, IEnumerable<Point3d> points) =>
        points.Select(p => { plane.RemapToPlaneSpace(p, out var q); return q; }).ToList();
    static Curve Moved(Curve curve, Vector3d motion)
    {
        var copy = curve.DuplicateCurve();
        copy.Transform(Transform.Translation(motion));
        return copy;
    }
}
