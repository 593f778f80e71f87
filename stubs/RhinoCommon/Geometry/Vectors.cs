// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers. Points, vectors, intervals, lines and small enums.
namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Point3d Origin => new(0, 0, 0);
    public double DistanceTo(Point3d other) => (this - other).Length;
    public void Transform(Transform xform) => this = xform.Apply(this);
    internal bool IsFinite => !double.IsNaN(X + Y + Z) && !double.IsInfinity(X + Y + Z);
    internal Vector3d AsVector => new(X, Y, Z);
    public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public override string ToString() => $"{X},{Y},{Z}";
}

public struct Point3f
{
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

public struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double Multiply(Vector3d a, Vector3d b) => a * b;
    /// <summary>Scales to unit length; false (and unchanged) for a zero or non-finite vector.</summary>
    public bool Unitize()
    {
        double length = Length;
        if (!(length > 0) || double.IsInfinity(length)) return false;
        this = this * (1 / length);
        return true;
    }
    /// <summary>Applies the linear part of the transform (vectors do not translate).</summary>
    public void Transform(Transform transformation) => this = transformation.Apply(new Point3d(X, Y, Z), 0).AsVector;
    public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Vector3d other && Equals(other);
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
    public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
    internal Vector3d Unit { get { var v = this; return v.Unitize() ? v : default; } }
    public override string ToString() => $"{X},{Y},{Z}";
}

public struct Vector3f
{
    public float X, Y, Z;
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public struct Interval
{
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    /// <summary>
    /// T0 and T1 are internal fields in this stub, so code outside it cannot read the bounds.
    /// RhinoCommon exposes them as public properties.
    /// </summary>
    internal double T0, T1;
    public double Mid => (T0 + T1) / 2;
    public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
}

public struct Line
{
    public Line(Point3d from, Point3d to) { From = from; To = to; }
    /// <summary>
    /// From and To are internal fields in this stub, so code outside it cannot read the end points.
    /// RhinoCommon's Line exposes them as public properties.
    /// </summary>
    internal Point3d From, To;
}

/// <summary>
/// This stub has only two members, numbered 0 and 1. RhinoCommon's ComponentIndexType also has
/// vertex, edge and other kinds, so a stored or cast BrepFace number does not match it.
/// </summary>
public enum ComponentIndexType { InvalidType, BrepFace }

public struct ComponentIndex
{
    public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
    public ComponentIndexType ComponentIndexType { get; }
    public int Index { get; }
    public static ComponentIndex Unset => new(ComponentIndexType.InvalidType, -1);
}

public enum BrepLoopType { Unknown, Outer, Inner }
public enum BrepSolidOrientation { None, Outward, Inward }
public enum PointFaceRelation { Exterior, Interior, Boundary }
/// <summary>
/// Clockwise is 1 and CounterClockwise is 2 here. In RhinoCommon they are -1 and +1, so casts or
/// stored numbers of this enum give different values.
/// </summary>
public enum CurveOrientation { Undefined, Clockwise, CounterClockwise }
