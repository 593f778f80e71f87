// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers. Curves: lines, arcs, polylines, poly-curves.
namespace Rhino.Geometry;

/// <summary>
/// Every curve is a chain of primitive pieces (line or arc segments), parameterised by arc length:
/// the domain is [0, length] and a chain's parameter runs on through its pieces.
/// </summary>
public abstract class Curve : GeometryBase
{
    internal virtual IReadOnlyList<Curve> Parts => new[] { this };
    internal virtual double Len => Parts.Sum(part => part.Len);
    internal virtual Point3d At(double s) => Locate(s, out double local).At(local);
    /// <summary>The same points run the other way.</summary>
    internal virtual Curve Reversed() => new PolyCurve(Parts.Reverse().Select(part => part.Reversed()));
    /// <summary>Arc-length parameter of the point nearest to p.</summary>
    internal virtual double Closest(Point3d p)
    {
        double best = double.PositiveInfinity, result = 0, offset = 0;
        foreach (var part in Parts)
        {
            double s = part.Closest(p), distance = part.At(s).DistanceTo(p);
            if (distance < best) { best = distance; result = offset + s; }
            offset += part.Len;
        }
        return result;
    }
    /// <summary>The piece between arc-length parameters s0 &lt; s1.</summary>
    internal virtual Curve Piece(double s0, double s1)
    {
        var pieces = new List<Curve>();
        double offset = 0;
        foreach (var part in Parts)
        {
            double a = Math.Max(s0 - offset, 0), b = Math.Min(s1 - offset, part.Len);
            if (b > a) pieces.Add(part.Piece(a, b));
            offset += part.Len;
        }
        return pieces.Count == 1 ? pieces[0] : new PolyCurve(pieces);
    }
    /// <summary>∫ c × dc along the curve: twice the vector area it sweeps about the world origin.</summary>
    internal virtual Vector3d Circulation => Parts.Aggregate(default(Vector3d), (sum, part) => sum + part.Circulation);
    /// <summary>Pieces' ends and eight interior points per piece.</summary>
    internal IEnumerable<Point3d> Samples() =>
        Parts.SelectMany(part => Enumerable.Range(0, 9).Select(i => part.At(part.Len * i / 8)));
    internal override void Grow(ref BoundingBox box, Transform xform) { foreach (var part in Parts) part.Grow(ref box, xform); }
    public override GeometryBase Duplicate() => new PolyCurve(Parts);
    public override bool Transform(Transform xform) => Parts.Aggregate(true, (ok, part) => part.Transform(xform) && ok);
    /// <summary>Per piece: whether it is an arc, and its start, middle and end, which fix a line or an arc.</summary>
    internal override IEnumerable<double> Shape() => new double[] { Parts.Count }.Concat(Parts.SelectMany(part =>
        new[] { part is ArcCurve ? 1.0 : 0 }.Concat(Numbers(part.At(0), part.At(part.Len / 2), part.At(part.Len)))));
    public override bool IsValid => Parts.Count > 0 && Parts.All(part => part.Len > 0 && part.IsValid)
        && Parts.Zip(Parts.Skip(1), (a, b) => a.PointAtEnd.DistanceTo(b.PointAtStart) <= Gap).All(joined => joined);
    double Gap => 1e-9 * Math.Max(1, Len);
    Curve Locate(double s, out double local)
    {
        var parts = Parts;
        foreach (var part in parts)
        {
            if (s <= part.Len || ReferenceEquals(part, parts[parts.Count - 1])) { local = Math.Min(Math.Max(s, 0), part.Len); return part; }
            s -= part.Len;
        }
        throw new InvalidOperationException("The curve has no segments.");
    }

    public Point3d PointAtStart => At(0);
    public Point3d PointAtEnd => At(Len);
    public bool IsClosed => Parts.Count > 0 && Len > 0 && PointAtStart.DistanceTo(PointAtEnd) <= Gap;
    public Curve DuplicateCurve() => (Curve)Duplicate();
    /// <summary>
    /// Only t0 &lt; t1 inside the domain gives a piece; anything else gives null. RhinoCommon
    /// instead trims a closed curve with t0 &gt; t1 across its seam.
    /// </summary>
    public Curve? Trim(double t0, double t1) => t0 >= 0 && t0 < t1 && t1 <= Len + Gap ? Piece(t0, Math.Min(t1, Len)) : null;
    public CurveOrientation ClosedCurveOrientation(Plane plane)
    {
        double turn = IsClosed ? Circulation * plane.ZAxis : 0;
        return turn > 0 ? CurveOrientation.CounterClockwise : turn < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
    }
    public Curve[] DuplicateSegments() => Parts.Select(part => part.DuplicateCurve()).ToArray();
    public Point3d PointAtNormalizedLength(double length) => At(length * Len);
    public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
    {
        t = Closest(testPoint);
        return maximumDistance <= 0 || At(t).DistanceTo(testPoint) <= maximumDistance;
    }
    public bool IsLinear(double tolerance)
    {
        Point3d a = PointAtStart;
        var direction = (PointAtEnd - a).Unit;
        return Len > 0 && direction.Length > 0
            && Samples().All(p => Vector3d.CrossProduct(p - a, direction).Length <= tolerance);
    }
    /// <summary>The arc through the start, middle and end, when every sample lies on it within tolerance.</summary>
    public bool TryGetArc(out Arc arc, double tolerance)
    {
        // A closed curve always fails here, because its start and end points coincide and the
        // three points fix no arc. So a full circle never yields an arc, where RhinoCommon returns
        // a whole-circle arc for one.
        arc = new Arc(PointAtStart, At(Len / 2), PointAtEnd);
        var fit = arc;
        return !IsClosed && fit.IsValid && Samples().All(p =>
            Math.Abs((p - fit.Plane.Origin).Length - fit.Radius) <= tolerance && Math.Abs(fit.Plane.DistanceTo(p)) <= tolerance);
    }
    /// <summary>Only for curves made of straight segments; a closed curve ends exactly on its start point.</summary>
    public bool TryGetPolyline(out Polyline polyline)
    {
        polyline = null!;
        if (Parts.Count == 0 || !Parts.All(part => part is LineCurve)) return false;
        var points = Parts.Select(part => part.PointAtStart).ToList();
        points.Add(IsClosed ? points[0] : PointAtEnd);
        polyline = new Polyline(points);
        return true;
    }
    public static bool GetDistancesBetweenCurves(Curve curveA, Curve curveB, double tolerance, out double maxDistance,
        out double maxDistanceParameterA, out double maxDistanceParameterB, out double minDistance,
        out double minDistanceParameterA, out double minDistanceParameterB)
    {
        // Sampled: each piece of A at its ends and seven points between, each to its nearest point on B.
        (maxDistance, maxDistanceParameterA, maxDistanceParameterB) = (0d, 0d, 0d);
        (minDistance, minDistanceParameterA, minDistanceParameterB) = (double.PositiveInfinity, 0d, 0d);
        // The tolerance argument is never read. RhinoCommon uses it to set how exact the distances
        // are, while here the accuracy rests only on the fixed samples per piece of A and on the
        // nearest-point search on B.
        double offset = 0;
        foreach (var part in curveA.Parts)
        {
            for (int i = 0; i <= 8; i++)
            {
                double a = offset + part.Len * i / 8, b = curveB.Closest(curveA.At(a)), distance = curveA.At(a).DistanceTo(curveB.At(b));
                if (distance >= maxDistance) (maxDistance, maxDistanceParameterA, maxDistanceParameterB) = (distance, a, b);
                if (distance < minDistance) (minDistance, minDistanceParameterA, minDistanceParameterB) = (distance, a, b);
            }
            offset += part.Len;
        }
        return curveA.IsValid && curveB.IsValid;
    }
}

public class LineCurve : Curve
{
    internal Point3d A, B;
    public LineCurve(Point3d from, Point3d to) { A = from; B = to; }
    internal override double Len => A.DistanceTo(B);
    internal override Point3d At(double s) => Len > 0 ? A + (B - A) * (s / Len) : A;
    internal override Curve Reversed() => new LineCurve(B, A);
    internal override double Closest(Point3d p) => Len > 0 ? Math.Min(Math.Max((p - A) * (B - A).Unit, 0), Len) : 0;
    internal override Curve Piece(double s0, double s1) => new LineCurve(At(s0), At(s1));
    internal override Vector3d Circulation => Vector3d.CrossProduct(A.AsVector, B.AsVector);
    internal override void Grow(ref BoundingBox box, Transform xform) { box.Union(xform.Apply(A)); box.Union(xform.Apply(B)); }
    public override GeometryBase Duplicate() => new LineCurve(A, B);
    public override bool Transform(Transform xform) { A = xform.Apply(A); B = xform.Apply(B); return true; }
    public override bool IsValid => Len > 0 && A.IsFinite && B.IsFinite;
}

/// <summary>A circular arc segment.</summary>
internal sealed class ArcCurve(Arc arc) : Curve
{
    internal Arc Arc = arc;
    internal override double Len => Arc.Radius * Arc.Angle;
    internal override Point3d At(double s) => Arc.PointAt(s / Arc.Radius);
    internal override Curve Reversed()
    {
        var plane = Arc.Plane;
        var end = At(Len) - plane.Origin;
        return new ArcCurve(new Arc(new Plane(plane.Origin, end, Vector3d.CrossProduct(-plane.ZAxis, end)), Arc.Radius, Arc.Angle));
    }
    internal override double Closest(Point3d p)
    {
        double angle = Arc.AngleOf(p);
        if (angle >= 2 * Math.PI - 1e-15) angle = 0;
        if (angle <= Arc.Angle) return angle * Arc.Radius;
        return p.DistanceTo(At(0)) <= p.DistanceTo(At(Len)) ? 0 : Len;
    }
    internal override Curve Piece(double s0, double s1)
    {
        var plane = Arc.Plane;
        var x = At(s0) - plane.Origin;
        return new ArcCurve(new Arc(new Plane(plane.Origin, x, Vector3d.CrossProduct(plane.ZAxis, x)), Arc.Radius, (s1 - s0) / Arc.Radius));
    }
    internal override Vector3d Circulation =>
        Vector3d.CrossProduct(Arc.Plane.Origin.AsVector, At(Len) - At(0)) + Arc.Plane.ZAxis * (Arc.Radius * Arc.Radius * Arc.Angle);
    /// <summary>Ends plus the points where a coordinate of the (affinely mapped) arc peaks.</summary>
    internal override void Grow(ref BoundingBox box, Transform xform)
    {
        box.Union(xform.Apply(At(0))); box.Union(xform.Apply(At(Len)));
        Point3d c = xform.Apply(Arc.Plane.Origin);
        Vector3d x = xform.Apply(Arc.Plane.XAxis) * Arc.Radius, y = xform.Apply(Arc.Plane.YAxis) * Arc.Radius;
        foreach (var (xk, yk) in new[] { (x.X, y.X), (x.Y, y.Y), (x.Z, y.Z) })
            for (int k = 0; k < 2; k++)
            {
                double t = Math.Atan2(yk, xk) + k * Math.PI;
                t = (t % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                if (t <= Arc.Angle) box.Union(c + x * Math.Cos(t) + y * Math.Sin(t));
            }
    }
    public override GeometryBase Duplicate() => new ArcCurve(Arc);
    /// <summary>Only maps that keep circles circular; others return false.</summary>
    public override bool Transform(Transform xform)
    {
        if (!xform.IsSimilarity) return false;
        var plane = new Plane(xform.Apply(Arc.Plane.Origin), xform.Apply(Arc.Plane.XAxis), xform.Apply(Arc.Plane.YAxis));
        Arc = new Arc(plane, Arc.Radius * xform.Apply(Arc.Plane.XAxis).Length, Arc.Angle);
        return true;
    }
    public override bool IsValid => Arc.IsValid;
}

public class PolylineCurve : Curve
{
    internal readonly List<Point3d> Points;
    public PolylineCurve(IEnumerable<Point3d> points) => Points = points.ToList();
    internal override IReadOnlyList<Curve> Parts => Points.Zip(Points.Skip(1), (a, b) => new LineCurve(a, b)).ToArray();
    public override GeometryBase Duplicate() => new PolylineCurve(Points);
    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Points.Count; i++) Points[i] = xform.Apply(Points[i]);
        return true;
    }
}

public class PolyCurve : Curve
{
    readonly List<Curve> _parts = new();
    public PolyCurve() { }
    internal PolyCurve(IEnumerable<Curve> parts) => _parts.AddRange(parts.SelectMany(part => part.Parts).Select(part => part.DuplicateCurve()));
    internal override IReadOnlyList<Curve> Parts => _parts;
    public bool Append(Line line) { _parts.Add(new LineCurve(line.From, line.To)); return line.From.DistanceTo(line.To) > 0; }
    public bool Append(Arc arc) { _parts.Add(new ArcCurve(arc)); return arc.IsValid; }
}

public class Polyline : List<Point3d>
{
    public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
    public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) == 0;
}
