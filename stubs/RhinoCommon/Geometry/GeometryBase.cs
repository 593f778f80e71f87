// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers. The common base of geometry, and surfaces.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public abstract class GeometryBase : Rhino.Runtime.CommonObject
{
    public UserDataList UserData { get; } = new();
    public BoundingBox GetBoundingBox(bool accurate) => GetBoundingBox(Rhino.Geometry.Transform.Identity);
    /// <summary>The box in the plane's coordinates.</summary>
    public BoundingBox GetBoundingBox(Plane plane) => GetBoundingBox(Rhino.Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY));
    /// <summary>The box of the transformed geometry; this geometry is left as it is.</summary>
    public BoundingBox GetBoundingBox(Transform xform)
    {
        var box = BoundingBox.Empty;
        Grow(ref box, xform);
        return box;
    }
    internal virtual void Grow(ref BoundingBox box, Transform xform) => throw Component();
    public virtual GeometryBase Duplicate() => throw Component();
    public virtual bool Transform(Transform xform) => throw Component();
    static NotSupportedException Component() => new("A Brep component changes only through its Brep.");
    /// <summary>Of one kind and described by the same numbers: true for a duplicate, false after any change.</summary>
    public static bool GeometryEquals(GeometryBase first, GeometryBase second) =>
        first.GetType() == second.GetType() && first.Shape().SequenceEqual(second.Shape());
    /// <summary>Eight bytes per number that describes the geometry.</summary>
    public uint MemoryEstimate() => (uint)Math.Max(8, Shape().Count() * 8);
    /// <summary>The numbers that fix the geometry, in a fixed order.</summary>
    internal virtual IEnumerable<double> Shape() => throw Component();
    internal static IEnumerable<double> Numbers(params Point3d[] points) => points.SelectMany(p => new[] { p.X, p.Y, p.Z });
}

/// <summary>Nothing attaches user data in this stand-in, so every list is empty.</summary>
public class UserDataList
{
    public int Count => 0;
}

/// <summary>
/// Every surface here is a curve C swept along a vector D: PointAt(u, v) = C(u) + v·D with u over C's
/// arc length and v in [0, 1]. A line swept sideways is a planar rectangle, an arc swept along its axis a
/// cylinder patch. The surface normal is C'(u) × D; a face may be reversed against it.
/// </summary>
public abstract class Surface : GeometryBase
{
    internal abstract Curve C { get; }
    internal abstract Vector3d D { get; }
    internal virtual bool Flipped => false;
    public virtual bool IsSolid => false;
    public Interval Domain(int direction) => direction == 0 ? new Interval(0, C.Len) : new Interval(0, 1);
    public Point3d PointAt(double u, double v) => C.At(u) + D * v;
    /// <summary>
    /// The untrimmed surface's nearest point, piece by piece of C: the best of the piece's inner solution (exact for a line
    /// piece, and for an arc swept along its axis) and the patch's four sides.
    /// </summary>
    public bool ClosestPoint(Point3d testPoint, out double u, out double v)
    {
        var c = C;
        var d = D;
        double dd = d * d, best = double.PositiveInfinity, offset = 0, bestU = 0, bestV = 0;
        double Across(Point3d onCurve) => dd > 0 ? Math.Min(Math.Max((testPoint - onCurve) * d / dd, 0), 1) : 0;
        void Consider(Curve part, double s, double t)
        {
            double distance = (part.At(s) + d * t).DistanceTo(testPoint);
            if (distance < best) (best, bestU, bestV) = (distance, offset + s, t);
        }
        foreach (var part in c.Parts)
        {
            if (part is LineCurve line)
            {
                // Least squares for A + s·T + t·D = p; kept when it falls inside the patch.
                var w = testPoint - line.A;
                var along = (line.B - line.A).Unit;
                double td = along * d, det = dd - td * td, s = (along * w * dd - td * (d * w)) / det, t = (d * w - td * (along * w)) / det;
                if (det > 0 && s >= 0 && s <= line.Len && t >= 0 && t <= 1) Consider(part, s, t);
            }
            else
            {
                double s = part.Closest(testPoint - d * (dd > 0 ? (testPoint - part.PointAtStart) * d / dd : 0));
                Consider(part, s, Across(part.At(s)));
            }
            Consider(part, part.Closest(testPoint), 0);
            Consider(part, part.Closest(testPoint - d), 1);
            Consider(part, 0, Across(part.PointAtStart));
            Consider(part, part.Len, Across(part.PointAtEnd));
            offset += part.Len;
        }
        (u, v) = (bestU, bestV);
        return IsValid && best < double.PositiveInfinity;
    }
    public NurbsSurface? ToNurbsSurface() => new(C.DuplicateCurve(), D);
    public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
    /// <summary>For a straight C: the plane through the surface's start corner, its normal the face normal.</summary>
    public bool TryGetPlane(out Plane plane, double tolerance)
    {
        var c = C;
        plane = new Plane(c.PointAtStart, (c.PointAtEnd - c.PointAtStart) * (Flipped ? -1 : 1), D);
        return c.IsLinear(tolerance) && plane.IsValid;
    }
    /// <summary>For an arc C swept along its own axis.</summary>
    public bool TryGetCylinder(out Cylinder cylinder, double tolerance)
    {
        cylinder = default;
        if (!C.TryGetArc(out var arc, tolerance) || Vector3d.CrossProduct(arc.Plane.ZAxis, D.Unit).Length > 1e-9) return false;
        cylinder = new Cylinder(arc.Plane.Origin, D.Unit, arc.Radius);
        return true;
    }
}

internal sealed class SweptSurface(Curve c, Vector3d d) : Surface
{
    Curve _c = c;
    Vector3d _d = d;
    internal override Curve C => _c;
    internal override Vector3d D => _d;
    internal override void Grow(ref BoundingBox box, Transform xform)
    {
        _c.Grow(ref box, xform);
        using var top = _c.DuplicateCurve();
        top.Transform(Rhino.Geometry.Transform.Translation(_d));
        top.Grow(ref box, xform);
    }
    public override GeometryBase Duplicate() => new SweptSurface(_c.DuplicateCurve(), _d);
    public override bool Transform(Transform xform) { _d = xform.Apply(_d); return _c.Transform(xform); }
    public override bool IsValid => _c.IsValid && _d.Length > 0;
    internal override IEnumerable<double> Shape() => _c.Shape().Concat(new[] { _d.X, _d.Y, _d.Z });
}

/// <summary>The same swept shape held by its control points: two rows along D, of one point per line piece and two per arc piece, and one more.</summary>
public class NurbsSurface : Surface
{
    readonly SweptSurface _shape;
    internal NurbsSurface(Curve c, Vector3d d) => _shape = new SweptSurface(c, d);
    internal override Curve C => _shape.C;
    internal override Vector3d D => _shape.D;
    public NurbsSurfacePointList Points => new(C.Parts.Sum(part => part is ArcCurve ? 2 : 1) + 1, 2);
    internal override void Grow(ref BoundingBox box, Transform xform) => _shape.Grow(ref box, xform);
    public override GeometryBase Duplicate() => new NurbsSurface(C.DuplicateCurve(), D);
    public override bool Transform(Transform xform) => _shape.Transform(xform);
    public override bool IsValid => _shape.IsValid;
    internal override IEnumerable<double> Shape() => _shape.Shape();
}
