// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Drawing;
using System.Globalization;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public struct Point2d
{
    public double X { get; set; }
    public double Y { get; set; }
    public Point2d(double x, double y) { X = x; Y = y; }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
}

public struct Point3d : IEquatable<Point3d>
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
    public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
    public static Point3d Origin => new Point3d(0, 0, 0);
    public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public double DistanceTo(Point3d other) => (this - other).Length;
    public double DistanceToSquared(Point3d other) => (this - other).SquareLength;
    public void Transform(Transform xform) => this = xform * this;
    public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator -(Point3d a) => new Point3d(-a.X, -a.Y, -a.Z);
    public static Point3d operator *(Point3d a, double s) => new Point3d(a.X * s, a.Y * s, a.Z * s);
    public static Point3d operator *(double s, Point3d a) => a * s;
    public static Point3d operator /(Point3d a, double s) => new Point3d(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
    public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
    public bool Equals(Point3d other) => this == other;
    public override bool Equals(object obj) => obj is Point3d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Point3f : IEquatable<Point3f>
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public void Transform(Transform xform)
    {
        var p = xform * (Point3d)this;
        X = (float)p.X; Y = (float)p.Y; Z = (float)p.Z;
    }
    public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3f operator +(Point3f a, Vector3f b) => new Point3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3f a, Point3f b) => !(a == b);
    public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
    public bool Equals(Point3f other) => this == other;
    public override bool Equals(object obj) => obj is Point3f p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Vector3d : IEquatable<Vector3d>
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
    public Vector3d(Vector3f v) : this(v.X, v.Y, v.Z) { }
    public static Vector3d Zero => new Vector3d(0, 0, 0);
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public double Length => Math.Sqrt(SquareLength);
    public double SquareLength => X * X + Y * Y + Z * Z;
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    internal bool IsZero => X == 0 && Y == 0 && Z == 0;
    public bool Unitize()
    {
        double len = Length;
        if (!(len > 0) || !IsValid) return false;
        X /= len; Y /= len; Z /= len;
        return true;
    }
    public void Reverse() { X = -X; Y = -Y; Z = -Z; }
    public void Transform(Transform t)
    {
        double x = t.M00 * X + t.M01 * Y + t.M02 * Z;
        double y = t.M10 * X + t.M11 * Y + t.M12 * Z;
        double z = t.M20 * X + t.M21 * Y + t.M22 * Z;
        X = x; Y = y; Z = z;
    }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static double VectorAngle(Vector3d a, Vector3d b)
    {
        if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
        return Math.Acos(Math.Clamp(a * b, -1.0, 1.0));
    }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static double operator *(Vector3d a, Vector3d b) => Multiply(a, b);
    public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
    public bool Equals(Vector3d other) => this == other;
    public override bool Equals(object obj) => obj is Vector3d v && this == v;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Vector3f
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Transform : IEquatable<Transform>
{
    public double M00 { get; set; }
    public double M01 { get; set; }
    public double M02 { get; set; }
    public double M03 { get; set; }
    public double M10 { get; set; }
    public double M11 { get; set; }
    public double M12 { get; set; }
    public double M13 { get; set; }
    public double M20 { get; set; }
    public double M21 { get; set; }
    public double M22 { get; set; }
    public double M23 { get; set; }
    public double M30 { get; set; }
    public double M31 { get; set; }
    public double M32 { get; set; }
    public double M33 { get; set; }

    public Transform(double diagonal) : this()
    {
        M00 = M11 = M22 = M33 = diagonal;
    }

    public static Transform Identity => new Transform(1.0);
    internal static Transform ZeroTransformation => new Transform(0.0);

    public double this[int row, int column]
    {
        get => row switch
        {
            0 => column switch { 0 => M00, 1 => M01, 2 => M02, 3 => M03, _ => throw new IndexOutOfRangeException() },
            1 => column switch { 0 => M10, 1 => M11, 2 => M12, 3 => M13, _ => throw new IndexOutOfRangeException() },
            2 => column switch { 0 => M20, 1 => M21, 2 => M22, 3 => M23, _ => throw new IndexOutOfRangeException() },
            3 => column switch { 0 => M30, 1 => M31, 2 => M32, 3 => M33, _ => throw new IndexOutOfRangeException() },
            _ => throw new IndexOutOfRangeException()
        };
        set
        {
            switch (row * 4 + column)
            {
                case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                default: throw new IndexOutOfRangeException();
            }
        }
    }

    public bool IsIdentity => this == Identity;
    public bool IsValid
    {
        get
        {
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    if (!RhinoMath.IsValidDouble(this[r, c])) return false;
            return true;
        }
    }

    public double Determinant
    {
        get
        {
            double[,] m = ToArray();
            return Det(m, 4);
        }
    }

    double[,] ToArray()
    {
        var m = new double[4, 4];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                m[r, c] = this[r, c];
        return m;
    }

    static double Det(double[,] a, int n)
    {
        var m = (double[,])a.Clone();
        double det = 1;
        for (int c = 0; c < n; c++)
        {
            int pivot = c;
            for (int r = c + 1; r < n; r++)
                if (Math.Abs(m[r, c]) > Math.Abs(m[pivot, c])) pivot = r;
            if (m[pivot, c] == 0) return 0;
            if (pivot != c)
            {
                for (int k = 0; k < n; k++) (m[c, k], m[pivot, k]) = (m[pivot, k], m[c, k]);
                det = -det;
            }
            det *= m[c, c];
            for (int r = c + 1; r < n; r++)
            {
                double f = m[r, c] / m[c, c];
                for (int k = c; k < n; k++) m[r, k] -= f * m[c, k];
            }
        }
        return det;
    }

    public bool TryGetInverse(out Transform inverse)
    {
        var a = ToArray();
        var inv = new double[4, 4];
        for (int i = 0; i < 4; i++) inv[i, i] = 1;
        for (int c = 0; c < 4; c++)
        {
            int pivot = c;
            for (int r = c + 1; r < 4; r++)
                if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
            if (Math.Abs(a[pivot, c]) < 1e-300)
            {
                inverse = ZeroTransformation;
                return false;
            }
            for (int k = 0; k < 4; k++)
            {
                (a[c, k], a[pivot, k]) = (a[pivot, k], a[c, k]);
                (inv[c, k], inv[pivot, k]) = (inv[pivot, k], inv[c, k]);
            }
            double d = a[c, c];
            for (int k = 0; k < 4; k++) { a[c, k] /= d; inv[c, k] /= d; }
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                double f = a[r, c];
                if (f == 0) continue;
                for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; inv[r, k] -= f * inv[c, k]; }
            }
        }
        inverse = new Transform();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                inverse[r, c] = inv[r, c];
        return true;
    }

    public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

    public static Transform Translation(double dx, double dy, double dz)
    {
        var t = Identity;
        t.M03 = dx; t.M13 = dy; t.M23 = dz;
        return t;
    }

    public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
    {
        var axis = rotationAxis;
        if (!axis.Unitize()) return Identity;
        double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t1 = 1 - c;
        double x = axis.X, y = axis.Y, z = axis.Z;
        var r = Identity;
        r.M00 = t1 * x * x + c; r.M01 = t1 * x * y - s * z; r.M02 = t1 * x * z + s * y;
        r.M10 = t1 * x * y + s * z; r.M11 = t1 * y * y + c; r.M12 = t1 * y * z - s * x;
        r.M20 = t1 * x * z - s * y; r.M21 = t1 * y * z + s * x; r.M22 = t1 * z * z + c;
        return Translation(rotationCenter.X, rotationCenter.Y, rotationCenter.Z) * r
            * Translation(-rotationCenter.X, -rotationCenter.Y, -rotationCenter.Z);
    }

    // Maps plane0 (origin and axes) onto plane1.
    public static Transform PlaneToPlane(Plane plane0, Plane plane1)
    {
        if (!FromFrame(plane0).TryGetInverse(out var inv0)) return ZeroTransformation;
        return FromFrame(plane1) * inv0;
    }

    static Transform FromFrame(Plane p)
    {
        var t = Identity;
        t.M00 = p.XAxis.X; t.M10 = p.XAxis.Y; t.M20 = p.XAxis.Z;
        t.M01 = p.YAxis.X; t.M11 = p.YAxis.Y; t.M21 = p.YAxis.Z;
        t.M02 = p.ZAxis.X; t.M12 = p.ZAxis.Y; t.M22 = p.ZAxis.Z;
        t.M03 = p.Origin.X; t.M13 = p.Origin.Y; t.M23 = p.Origin.Z;
        return t;
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var r = new Transform();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double sum = 0;
                for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                r[i, j] = sum;
            }
        return r;
    }

    public static Point3d operator *(Transform t, Point3d p)
    {
        double x = t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03;
        double y = t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13;
        double z = t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23;
        double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
        if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
        return new Point3d(x, y, z);
    }

    public static Vector3d operator *(Transform t, Vector3d v)
    {
        v.Transform(t);
        return v;
    }

    public static bool operator ==(Transform a, Transform b)
    {
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                if (a[r, c] != b[r, c]) return false;
        return true;
    }

    public static bool operator !=(Transform a, Transform b) => !(a == b);
    public bool Equals(Transform other) => this == other;
    public override bool Equals(object obj) => obj is Transform t && this == t;
    public override int GetHashCode() => HashCode.Combine(HashCode.Combine(M00, M01, M02, M03, M10, M11, M12, M13),
        HashCode.Combine(M20, M21, M22, M23, M30, M31, M32, M33));
    public override string ToString()
    {
        var t = this;
        return string.Join(";", Enumerable.Range(0, 4).Select(r =>
            string.Join(",", Enumerable.Range(0, 4).Select(c => t[r, c].ToString(CultureInfo.InvariantCulture)))));
    }
}

public struct BoundingBox
{
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    public BoundingBox(IEnumerable<Point3d> points) : this()
    {
        this = Empty;
        if (points == null) return;
        foreach (var p in points) Union(p);
    }

    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => (Min + Max) * 0.5;
    public Vector3d Diagonal => Max - Min;

    public Point3d[] GetCorners()
    {
        if (!IsValid) return null;
        return new[]
        {
            new Point3d(Min.X, Min.Y, Min.Z), new Point3d(Max.X, Min.Y, Min.Z),
            new Point3d(Max.X, Max.Y, Min.Z), new Point3d(Min.X, Max.Y, Min.Z),
            new Point3d(Min.X, Min.Y, Max.Z), new Point3d(Max.X, Min.Y, Max.Z),
            new Point3d(Max.X, Max.Y, Max.Z), new Point3d(Min.X, Max.Y, Max.Z),
        };
    }

    public bool Contains(Point3d point) => Contains(point, false);

    public bool Contains(Point3d point, bool strict)
    {
        if (!IsValid || !point.IsValid) return false;
        if (strict)
            return point.X > Min.X && point.X < Max.X && point.Y > Min.Y && point.Y < Max.Y && point.Z > Min.Z && point.Z < Max.Z;
        return point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;
    }

    public void Union(Point3d point)
    {
        if (!point.IsValid) return;
        if (!IsValid) { Min = point; Max = point; return; }
        Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
        Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
    }

    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Union(other.Min);
        Union(other.Max);
    }

    public static BoundingBox Union(BoundingBox a, BoundingBox b)
    {
        a.Union(b);
        return a;
    }

    public bool Transform(Transform xform)
    {
        var corners = GetCorners();
        if (corners == null) return false;
        this = Empty;
        foreach (var c in corners) Union(xform * c);
        return IsValid;
    }

    public override string ToString() => $"{Min} - {Max}";
}

public struct Plane
{
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public Vector3d Normal => ZAxis;

    public Plane(Point3d origin, Vector3d normal) : this()
    {
        Origin = origin;
        var z = normal;
        z.Unitize();
        var helper = Math.Abs(z.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
        var x = helper - z * (helper * z);
        x.Unitize();
        XAxis = x;
        YAxis = Vector3d.CrossProduct(z, x);
        ZAxis = z;
    }

    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
    {
        Origin = origin;
        var x = xDirection;
        x.Unitize();
        var z = Vector3d.CrossProduct(x, yDirection);
        z.Unitize();
        XAxis = x;
        ZAxis = z;
        YAxis = Vector3d.CrossProduct(z, x);
    }

    public bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-9 && Math.Abs(YAxis.Length - 1) < 1e-9
        && Math.Abs(ZAxis.Length - 1) < 1e-9 && Math.Abs(XAxis * YAxis) < 1e-9;

    public double[] GetPlaneEquation() =>
        new[] { ZAxis.X, ZAxis.Y, ZAxis.Z, -(ZAxis.X * Origin.X + ZAxis.Y * Origin.Y + ZAxis.Z * Origin.Z) };

    public double DistanceTo(Point3d point) => (point - Origin) * ZAxis;

    public bool Transform(Transform xform)
    {
        var o = xform * Origin;
        var x = xform * (Origin + XAxis) - o;
        var y = xform * (Origin + YAxis) - o;
        if (!x.Unitize() || !y.Unitize()) return false;
        this = new Plane(o, x, y);
        return IsValid;
    }
}

public struct Line
{
    public Point3d From { get; set; }
    public Point3d To { get; set; }
    public Line(Point3d from, Point3d to) { From = from; To = to; }
    public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
    public Vector3d Direction => To - From;
    public double Length => From.DistanceTo(To);
    public void Flip() => (From, To) = (To, From);

    public double DistanceTo(Point3d point, bool limitToFiniteSegment)
    {
        var d = Direction;
        double len2 = d.SquareLength;
        double t = len2 > 0 ? ((point - From) * d) / len2 : 0;
        if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1);
        return point.DistanceTo(From + d * t);
    }
}

public struct Circle
{
    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    public Point3d Center => Plane.Origin;
}

public abstract class GeometryBase
{
    public abstract BoundingBox GetBoundingBox(bool accurate);
    public abstract bool Transform(Transform xform);
    public abstract GeometryBase Duplicate();
    public virtual bool IsValid => true;
    public virtual ObjectType ObjectType => ObjectType.None;
}

public sealed class ClippingPlaneSurface : GeometryBase
{
    readonly List<Guid> _viewportIds = new List<Guid>();
    public ClippingPlaneSurface(Plane plane, IEnumerable<Guid> viewportIds) { Plane = plane; _viewportIds.AddRange(viewportIds); }
    public Plane Plane { get; set; }
    public Guid[] ViewportIds() => _viewportIds.ToArray();
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Plane.Origin, Plane.Origin);
    public override bool Transform(Transform xform) { var p = Plane; p.Transform(xform); Plane = p; return true; }
    public override GeometryBase Duplicate() => new ClippingPlaneSurface(Plane, _viewportIds);
    public override ObjectType ObjectType => ObjectType.ClipPlane;
}

public sealed class Point : GeometryBase
{
    public Point(Point3d location) { Location = location; }
    public Point3d Location { get; set; }
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
    public override bool Transform(Transform xform) { Location = xform * Location; return true; }
    public override GeometryBase Duplicate() => new Point(Location);
    public override ObjectType ObjectType => ObjectType.Point;
}

public struct PointCloudItem
{
    readonly PointCloud _cloud;
    readonly int _index;
    internal PointCloudItem(PointCloud cloud, int index) { _cloud = cloud; _index = index; }
    public Point3d Location { get => _cloud.Points[_index]; set => _cloud.Points[_index] = value; }
    public double X => Location.X;
    public double Y => Location.Y;
    public double Z => Location.Z;
    public Color Color { get => _cloud.Colors.Count > _index ? _cloud.Colors[_index] : Color.Empty; set => _cloud.SetColor(_index, value); }
}

public sealed class PointCloud : GeometryBase
{
    internal readonly List<Point3d> Points = new List<Point3d>();
    internal readonly List<Color> Colors = new List<Color>();

    public PointCloud() { }
    public PointCloud(IEnumerable<Point3d> points) { Points.AddRange(points); }

    public int Count => Points.Count;
    public PointCloudItem this[int index]
    {
        get
        {
            if (index < 0 || index >= Points.Count) throw new IndexOutOfRangeException();
            return new PointCloudItem(this, index);
        }
    }

    public void Add(Point3d point) => Points.Add(point);

    public void Add(Point3d point, Color color)
    {
        SetColor(Points.Count, color);
        Points.Add(point);
    }

    public void AddRange(IEnumerable<Point3d> points) => Points.AddRange(points);

    internal void SetColor(int index, Color color)
    {
        while (Colors.Count <= index) Colors.Add(Color.Empty);
        Colors[index] = color;
    }

    public Point3d[] GetPoints() => Points.ToArray();

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);

    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Points.Count; i++) Points[i] = xform * Points[i];
        return true;
    }

    public override GeometryBase Duplicate()
    {
        var copy = new PointCloud(Points);
        copy.Colors.AddRange(Colors);
        return copy;
    }

    public override ObjectType ObjectType => ObjectType.PointSet;
}
