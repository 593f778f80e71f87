// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers. Extrusions: planar profiles swept along a straight path.
namespace Rhino.Geometry;

/// <summary>
/// Profiles lie in the local XY plane of the profile frame: origin on the path, Z along the path,
/// Y the up direction and X = Y × Z. As a Surface it is the outer profile swept along the path.
/// </summary>
public class Extrusion : Surface
{
    Point3d _start, _end;
    Vector3d _up;
    readonly List<Curve> _profiles = new();
    bool _cap;

    public Extrusion() { }
    public static Extrusion? Create(Curve planarCurve, Plane plane, double height, bool cap)
    {
        var extrusion = new Extrusion();
        var local = planarCurve.DuplicateCurve();
        if (!extrusion.SetPathAndUp(plane.Origin, plane.Origin + plane.ZAxis * height, plane.YAxis)
            || !local.Transform(Rhino.Geometry.Transform.PlaneToPlane(extrusion.GetProfilePlane(0), Plane.WorldXY))
            || !extrusion.SetOuterProfile(local, cap))
            return null;
        return extrusion;
    }
    public bool SetPathAndUp(Point3d a, Point3d b, Vector3d up)
    {
        if (a.DistanceTo(b) == 0 || Vector3d.CrossProduct(b - a, up).Length == 0) return false;
        (_start, _end, _up) = (a, b, up);
        return true;
    }
    /// <summary>The profile is given in local XY; a capped one must be closed.</summary>
    public bool SetOuterProfile(Curve outerProfile, bool cap)
    {
        if (!outerProfile.IsValid || cap && !outerProfile.IsClosed || !Flat(outerProfile)) return false;
        _profiles.Clear();
        _profiles.Add(outerProfile.DuplicateCurve());
        _cap = cap;
        return true;
    }
    public bool AddInnerProfile(Curve innerProfile)
    {
        if (_profiles.Count == 0 || !_profiles[0].IsClosed || !innerProfile.IsClosed || !Flat(innerProfile)) return false;
        _profiles.Add(innerProfile.DuplicateCurve());
        return true;
    }
    static bool Flat(Curve curve)
    {
        var box = curve.GetBoundingBox(true);
        return Math.Max(Math.Abs(box.Min.Z), Math.Abs(box.Max.Z)) <= 1e-9 * Math.Max(1, box.Diagonal.Length);
    }

    public Point3d PathStart => _start;
    public Point3d PathEnd => _end;
    public int ProfileCount => _profiles.Count;
    public bool IsMiteredAtStart => false;
    public bool IsMiteredAtEnd => false;
    public override bool IsSolid => _cap && _profiles.Count > 0 && _profiles[0].IsClosed;
    public override bool IsValid => _start.DistanceTo(_end) > 0 && _profiles.Count > 0 && _profiles.All(profile => profile.IsValid);
    /// <summary>The profile frame at normalised path parameter s.</summary>
    public Plane GetProfilePlane(double s)
    {
        var z = (_end - _start).Unit;
        var y = (_up - z * (_up * z)).Unit;
        return new Plane(_start + (_end - _start) * s, Vector3d.CrossProduct(y, z), y);
    }
    public Curve Profile3d(int profileIndex, double s)
    {
        var curve = _profiles[profileIndex].DuplicateCurve();
        curve.Transform(Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, GetProfilePlane(s)));
        return curve;
    }
    internal override Curve C => Profile3d(0, 0);
    internal override Vector3d D => _end - _start;

    public Brep ToBrep(bool splitKinkyFaces)
    {
        var profiles = Enumerable.Range(0, _profiles.Count).Select(i => Profile3d(i, 0)).ToList();
        var z = GetProfilePlane(0).ZAxis;
        var face = IsSolid ? FaceSpec.Planar(profiles, z)
            : new FaceSpec(new SweptSurface(profiles[0], D), false, new() { (BrepLoopType.Outer, profiles[0].Parts.ToList()) });
        return Brep.Build(FaceSpec.Prism(face, z, D, IsSolid), 0);
    }
    internal override void Grow(ref BoundingBox box, Transform xform) => ToBrep(false).Grow(ref box, xform);
    internal override IEnumerable<double> Shape() => Numbers(_start, _end, Point3d.Origin + _up).Append(_cap ? 1 : 0)
        .Concat(_profiles.SelectMany(profile => profile.Shape()));
    public override GeometryBase Duplicate()
    {
        var copy = new Extrusion { _start = _start, _end = _end, _up = _up, _cap = _cap };
        copy._profiles.AddRange(_profiles.Select(profile => profile.DuplicateCurve()));
        return copy;
    }
    /// <summary>Only maps that keep shapes (rotation, reflection, uniform scale, translation); others return false.</summary>
    public override bool Transform(Transform xform)
    {
        if (!xform.IsSimilarity) return false;
        var before = GetProfilePlane(0);
        (_start, _end, _up) = (xform.Apply(_start), xform.Apply(_end), xform.Apply(_up));
        // Carries each local profile through world space into the new frame (mirrors it when the map reflects).
        var local = Rhino.Geometry.Transform.PlaneToPlane(GetProfilePlane(0), Plane.WorldXY).Times(xform.Times(Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, before)));
        return _profiles.Aggregate(true, (ok, profile) => profile.Transform(local) && ok);
    }
}
