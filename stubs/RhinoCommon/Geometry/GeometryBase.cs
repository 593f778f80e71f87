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
    public static bool GeometryEquals(GeometryBase first, GeometryBase second) =>
        throw new NotImplementedException("[reverse] GeometryBase.GeometryEquals");
    public uint MemoryEstimate() => throw new NotImplementedException("[reverse] GeometryBase.MemoryEstimate");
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
    public bool ClosestPoint(Point3d testPoint, out double u, out double v) =>
        throw new NotImplementedException("[reverse] Surface.ClosestPoint");
    public NurbsSurface? ToNurbsSurface() => throw new NotImplementedException("[reverse] Surface.ToNurbsSurface");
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
}

public class NurbsSurface : Surface
{
    NurbsSurface() { }
    internal override Curve C => throw new NotImplementedException("[reverse] NurbsSurface");
    internal override Vector3d D => throw new NotImplementedException("[reverse] NurbsSurface");
    public NurbsSurfacePointList Points => throw new NotImplementedException("[reverse] NurbsSurface.Points");
}
