// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers. Planes, transforms, boxes, arcs and cylinders.
namespace Rhino.Geometry;

public struct Plane
{
    /// <summary>Orthonormal frame: X is normalised, Y made perpendicular to it, Z = X × Y.</summary>
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        var x = xDirection.Unit;
        var y = (yDirection - x * (yDirection * x)).Unit;
        Origin = origin; XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
    }
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public double OriginX => Origin.X;
    public double OriginY => Origin.Y;
    public double OriginZ => Origin.Z;
    public bool IsValid => Origin.IsFinite && Unit(XAxis) && Unit(YAxis) && Unit(ZAxis)
        && Math.Abs(XAxis * YAxis) < 1e-9 && Math.Abs(YAxis * ZAxis) < 1e-9 && Math.Abs(ZAxis * XAxis) < 1e-9;
    static bool Unit(Vector3d v) => Math.Abs(v.Length - 1) < 1e-9;
    public Point3d PointAt(double u, double v) => PointAt(u, v, 0);
    public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
    public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
    {
        var d = ptSample - Origin;
        ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
        return IsValid && ptPlane.IsFinite;
    }
    /// <summary>Signed distance along the normal.</summary>
    public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;
}

public struct Transform
{
    // Row-major 4×4; the bottom row is (0, 0, 0, 1) for affine maps.
    public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
    public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
    public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
    /// <summary>
    /// The bottom row is held in internal fields here, whereas RhinoCommon exposes M30 to M33 as
    /// public properties like the other entries.
    /// </summary>
    internal double M30, M31, M32, M33;

    internal double[,] Matrix
    {
        get => new[,] { { M00, M01, M02, M03 }, { M10, M11, M12, M13 }, { M20, M21, M22, M23 }, { M30, M31, M32, M33 } };
        set
        {
            M00 = value[0, 0]; M01 = value[0, 1]; M02 = value[0, 2]; M03 = value[0, 3];
            M10 = value[1, 0]; M11 = value[1, 1]; M12 = value[1, 2]; M13 = value[1, 3];
            M20 = value[2, 0]; M21 = value[2, 1]; M22 = value[2, 2]; M23 = value[2, 3];
            M30 = value[3, 0]; M31 = value[3, 1]; M32 = value[3, 2]; M33 = value[3, 3];
        }
    }
    static Transform From(double[,] m) => new() { Matrix = m };
    public static Transform Identity => From(new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } });
    public static Transform Translation(Vector3d motion)
    {
        var t = Identity; t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z; return t;
    }
    /// <summary>Maps plane0's frame onto plane1's: a point with coordinates (u, v, w) in plane0 gets the same coordinates in plane1.</summary>
    public static Transform PlaneToPlane(Plane plane0, Plane plane1)
    {
        Vector3d[] a = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, b = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
        var m = new double[4, 4];
        m[3, 3] = 1;
        for (int i = 0; i < 3; i++)
        {
            double[] bi = { b[i].X, b[i].Y, b[i].Z }, ai = { a[i].X, a[i].Y, a[i].Z };
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) m[r, c] += bi[r] * ai[c];
        }
        var t = From(m);
        var moved = t.Apply(plane0.Origin, 1);
        t.M03 = plane1.Origin.X - moved.X; t.M13 = plane1.Origin.Y - moved.Y; t.M23 = plane1.Origin.Z - moved.Z;
        return t;
    }
    public Transform Transpose()
    {
        var m = Matrix; var r = new double[4, 4];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = m[j, i];
        return From(r);
    }
    /// <summary>Gauss-Jordan inversion with partial pivoting; false for a singular or non-finite matrix.</summary>
    public bool TryGetInverse(out Transform inverseTransform)
    {
        var m = Matrix; var inv = Identity.Matrix;
        inverseTransform = default;
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
            if (!(Math.Abs(m[p, c]) > 1e-300) || double.IsInfinity(m[p, c])) return false;
            for (int k = 0; k < 4; k++) { (m[c, k], m[p, k]) = (m[p, k], m[c, k]); (inv[c, k], inv[p, k]) = (inv[p, k], inv[c, k]); }
            double d = m[c, c];
            for (int k = 0; k < 4; k++) { m[c, k] /= d; inv[c, k] /= d; }
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                double f = m[r, c];
                for (int k = 0; k < 4; k++) { m[r, k] -= f * m[c, k]; inv[r, k] -= f * inv[c, k]; }
            }
        }
        inverseTransform = From(inv);
        return true;
    }
    public bool IsValid => Matrix.Cast<double>().All(v => !double.IsNaN(v) && !double.IsInfinity(v)) && TryGetInverse(out _);

    /// <summary>w = 1 maps a point, w = 0 a direction.</summary>
    internal Point3d Apply(Point3d p, double w = 1)
    {
        double x = M00 * p.X + M01 * p.Y + M02 * p.Z + M03 * w, y = M10 * p.X + M11 * p.Y + M12 * p.Z + M13 * w,
            z = M20 * p.X + M21 * p.Y + M22 * p.Z + M23 * w, h = M30 * p.X + M31 * p.Y + M32 * p.Z + M33 * w;
        return w == 0 || h == 1 ? new(x, y, z) : new(x / h, y / h, z / h);
    }
    /// <summary>This map after the other one.</summary>
    internal Transform Times(Transform other)
    {
        double[,] a = Matrix, b = other.Matrix, r = new double[4, 4];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i, j] += a[i, k] * b[k, j];
        return From(r);
    }
    internal Vector3d Apply(Vector3d v) => Apply(new Point3d(v.X, v.Y, v.Z), 0).AsVector;
    /// <summary>True when the linear part maps every direction with one common length factor (rotation/reflection with uniform scale, no perspective).</summary>
    internal bool IsSimilarity
    {
        get
        {
            Vector3d x = Apply(Vector3d.XAxis), y = Apply(Vector3d.YAxis), z = Apply(Vector3d.ZAxis);
            double s = x.Length, e = 1e-9 * s;
            return M30 == 0 && M31 == 0 && M32 == 0 && M33 == 1 && s > 0 && Math.Abs(y.Length - s) <= e && Math.Abs(z.Length - s) <= e
                && Math.Abs(x * y) <= e * s && Math.Abs(y * z) <= e * s && Math.Abs(z * x) <= e * s;
        }
    }
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    /// <summary>No points yet: the first Union takes the other box or point as it is.</summary>
    public static BoundingBox Empty => new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity,
        double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
    /// <summary>Not a box: stays invalid under Union with points.</summary>
    public static BoundingBox Unset => new(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
    public bool IsValid => Min.IsFinite && Max.IsFinite && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
    public Vector3d Diagonal => Max - Min;
    public void Union(Point3d point)
    {
        Min = new(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
        Max = new(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
    }
    /// <summary>An invalid other box leaves this one as it is.</summary>
    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        Union(other.Min); Union(other.Max);
    }
}

public struct Box
{
    public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
    /// <summary>
    /// Plane and the X, Y and Z intervals are internal fields here, while RhinoCommon's Box exposes
    /// them as public properties.
    /// </summary>
    internal Plane Plane;
    internal Interval X, Y, Z;
    internal Point3d Corner(int i) => Plane.PointAt((i & 1) == 0 ? X.T0 : X.T1, (i & 2) == 0 ? Y.T0 : Y.T1, (i & 4) == 0 ? Z.T0 : Z.T1);
}

public struct Arc
{
    /// <summary>The circular arc from startPoint through pointOnInterior to endPoint; all zero when the points are collinear.</summary>
    public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
    {
        Vector3d a = pointOnInterior - startPoint, b = endPoint - startPoint, n = Vector3d.CrossProduct(a, b);
        double nn = n * n;
        this = default;
        if (!(nn > 1e-24 * (a * a) * (b * b))) return;
        var center = startPoint + Vector3d.CrossProduct(b * (a * a) - a * (b * b), n) * (1 / (2 * nn));
        var x = startPoint - center;
        Radius = x.Length;
        Plane = new Plane(center, x, Vector3d.CrossProduct(n, x));
        Angle = AngleOf(endPoint);
    }
    internal Arc(Plane plane, double radius, double angle) { Plane = plane; Radius = radius; Angle = angle; }
    /// <summary>Origin at the centre, X towards the start, Z the axis the arc turns about counter-clockwise.</summary>
    internal Plane Plane;
    /// <summary>
    /// Radius and Angle have private setters here, whereas RhinoCommon's Arc lets callers set both.
    /// IsValid and PointAt below are internal, though they are public in RhinoCommon.
    /// </summary>
    public double Radius { get; private set; }
    public double Angle { get; private set; }
    internal bool IsValid => Radius > 0 && Angle > 0 && Plane.IsValid;
    internal Point3d PointAt(double angle) => Plane.PointAt(Radius * Math.Cos(angle), Radius * Math.Sin(angle));
    /// <summary>Angle of the point's projection, in (0, 2π].</summary>
    internal double AngleOf(Point3d p)
    {
        var d = p - Plane.Origin;
        double t = Math.Atan2(d * Plane.YAxis, d * Plane.XAxis);
        return t <= 0 ? t + 2 * Math.PI : t;
    }
}

public struct Cylinder
{
    /// <summary>
    /// The only constructor is internal, so callers can't build a cylinder themselves. RhinoCommon
    /// offers public constructors, such as one from a base circle.
    /// </summary>
    internal Cylinder(Point3d center, Vector3d axis, double radius) { Center = center; Axis = axis; Radius = radius; }
    public Point3d Center { get; }
    public Vector3d Axis { get; }
    public double Radius { get; }
}
