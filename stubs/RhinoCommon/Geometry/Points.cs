// Stand-in for Rhino (RhinoCommon): points, vectors, intervals, rays and bounding boxes, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }
        public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
        public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        /// <summary>
        /// RhinoCommon throws IndexOutOfRangeException for an index outside 0..2; this stub does
        /// not. Any index other than 0 or 1, negative ones included, reads or writes Z.
        /// </summary>
        public double this[int index]
        {
            get { return index == 0 ? X : index == 1 ? Y : Z; }
            set { if (index == 0) X = value; else if (index == 1) Y = value; else Z = value; }
        }

        public double DistanceTo(Point3d other)
        {
            return Math.Sqrt(DistanceToSquared(other));
        }

        public double DistanceToSquared(Point3d other)
        {
            double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public void Transform(Transform xform)
        {
            this = xform * this;
        }

        public bool EpsilonEquals(Point3d other, double epsilon)
        {
            return Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;
        }

        public void Interpolate(Point3d pA, Point3d pB, double t)
        {
            this = pA + (pB - pA) * t;
        }

        public static Point3d Add(Point3d a, Vector3d b) => a + b;
        public static Vector3d Subtract(Point3d a, Point3d b) => a - b;

        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Vector3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d a) => new Point3d(-a.X, -a.Y, -a.Z);
        public static Point3d operator *(Point3d a, double t) => new Point3d(a.X * t, a.Y * t, a.Z * t);
        public static Point3d operator *(double t, Point3d a) => new Point3d(a.X * t, a.Y * t, a.Z * t);
        public static Point3d operator /(Point3d a, double t) => new Point3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);

        public int CompareTo(Point3d other)
        {
            int c = X.CompareTo(other.X);
            if (c != 0) return c;
            c = Y.CompareTo(other.Y);
            return c != 0 ? c : Z.CompareTo(other.Z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        }
    }

    public struct Point3f : IEquatable<Point3f>
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public Point3f(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }

        public double DistanceTo(Point3f other) => ((Point3d)this).DistanceTo(other);

        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);
        public bool Equals(Point3f other) => this == other;
        public override bool Equals(object obj) => obj is Point3f p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => ((Point3d)this).ToString();
    }

    public struct Point2d
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point2d(double x, double y)
        {
            X = x; Y = y;
        }

        public double DistanceTo(Point2d other)
        {
            double dx = X - other.X, dy = Y - other.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public Vector3d(Point3d point) : this(point.X, point.Y, point.Z) { }
        public Vector3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
        public Vector3d(Vector3f vector) : this(vector.X, vector.Y, vector.Z) { }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;

        /// <summary>
        /// As with Point3d, this stub never throws for a bad index, unlike RhinoCommon. Every index
        /// other than 0 or 1 reads or writes Z.
        /// </summary>
        public double this[int index]
        {
            get { return index == 0 ? X : index == 1 ? Y : Z; }
            set { if (index == 0) X = value; else if (index == 1) Y = value; else Z = value; }
        }

        public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);

        public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

        public bool Unitize()
        {
            double len = Length;
            if (!IsValid || len <= 0.0) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }

        public bool Reverse()
        {
            if (!IsValid) return false;
            X = -X; Y = -Y; Z = -Z;
            return true;
        }

        public void Transform(Transform xform)
        {
            double x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z;
            double y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z;
            double z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z;
            X = x; Y = y; Z = z;
        }

        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            if (!rotationAxis.Unitize()) return false;
            Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin));
            return true;
        }

        // Rotates a copy by 90 degrees: the result is perpendicular to the given vector.
        public bool PerpendicularTo(Vector3d other)
        {
            double ax = Math.Abs(other.X), ay = Math.Abs(other.Y), az = Math.Abs(other.Z);
            if (ax == 0 && ay == 0 && az == 0) return false;
            if (ax <= ay && ax <= az) this = new Vector3d(0, -other.Z, other.Y);
            else if (ay <= az) this = new Vector3d(-other.Z, 0, other.X);
            else this = new Vector3d(-other.Y, other.X, 0);
            return true;
        }

        // 1 parallel, -1 anti-parallel, 0 neither.
        public int IsParallelTo(Vector3d other) => IsParallelTo(other, RhinoMath.DefaultAngleTolerance);

        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double la = Length, lb = other.Length;
            if (la <= 0 || lb <= 0) return 0;
            // The cross product keeps small angles accurate.
            double sin = CrossProduct(this, other).Length / (la * lb);
            if (sin > Math.Sin(Math.Min(angleTolerance, Math.PI / 2))) return 0;
            return this * other >= 0 ? 1 : -1;
        }

        public bool IsPerpendicularTo(Vector3d other) => IsPerpendicularTo(other, RhinoMath.DefaultAngleTolerance);

        public bool IsPerpendicularTo(Vector3d other, double angleTolerance)
        {
            double la = Length, lb = other.Length;
            if (la <= 0 || lb <= 0) return false;
            return Math.Abs((this * other) / (la * lb)) <= Math.Sin(angleTolerance);
        }

        public bool EpsilonEquals(Vector3d other, double epsilon)
        {
            return Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d Multiply(Vector3d a, double t) => a * t;
        public static Vector3d Add(Vector3d a, Vector3d b) => a + b;
        public static Vector3d Subtract(Vector3d a, Vector3d b) => a - b;

        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            double d = a * b;
            if (d > 1.0) d = 1.0;
            if (d < -1.0) d = -1.0;
            return Math.Acos(d);
        }

        // Angle from a to b measured counter-clockwise about the plane's normal, in [0, 2pi).
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            double ax = a * plane.XAxis, ay = a * plane.YAxis, bx = b * plane.XAxis, by = b * plane.YAxis;
            if ((ax == 0 && ay == 0) || (bx == 0 && by == 0)) return RhinoMath.UnsetValue;
            double angle = Math.Atan2(by, bx) - Math.Atan2(ay, ax);
            if (angle < 0) angle += 2.0 * Math.PI;
            return angle;
        }

        public static double VectorAngle(Vector3d a, Vector3d b, Vector3d vNormal)
        {
            return VectorAngle(a, b, new Plane(Point3d.Origin, vNormal));
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        }
    }

    public struct Vector3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public Vector3f(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vector3f Zero => new Vector3f(0, 0, 0);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double len = Length;
            if (len <= 0) return false;
            X = (float)(X / len); Y = (float)(Y / len); Z = (float)(Z / len);
            return true;
        }

        public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        public override string ToString() => ((Vector3d)this).ToString();
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction)
        {
            Position = position; Direction = direction;
        }

        public Point3d Position { get; set; }
        public Vector3d Direction { get; set; }

        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Interval : IEquatable<Interval>
    {
        public double T0 { get; set; }
        public double T1 { get; set; }

        public Interval(double t0, double t1)
        {
            T0 = t0; T1 = t1;
        }

        public Interval(Interval other) : this(other.T0, other.T1) { }

        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        /// <summary>
        /// RhinoCommon throws IndexOutOfRangeException for any index but 0 or 1; this stub does
        /// not. Every index other than 0 reads or writes T1.
        /// </summary>
        public double this[int index]
        {
            get { return index == 0 ? T0 : T1; }
            set { if (index == 0) T0 = value; else T1 = value; }
        }

        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => IsValid && T0 < T1;

        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);

        public double NormalizedParameterAt(double intervalParameter)
        {
            double len = T1 - T0;
            return len == 0 ? 0.0 : (intervalParameter - T0) / len;
        }

        public bool IncludesParameter(double t) => t >= Min && t <= Max;

        public bool IncludesParameter(double t, bool strict) => strict ? t > Min && t < Max : IncludesParameter(t);

        public void Swap()
        {
            double t = T0; T0 = T1; T1 = t;
        }

        public void Reverse()
        {
            double t = T0; T0 = -T1; T1 = -t;
        }

        public void Grow(double value)
        {
            if (!IsValid) { T0 = value; T1 = value; return; }
            if (T0 <= T1) { if (value < T0) T0 = value; if (value > T1) T1 = value; }
            else { if (value < T1) T1 = value; if (value > T0) T0 = value; }
        }

        public bool EpsilonEquals(Interval other, double epsilon) => Math.Abs(T0 - other.T0) <= epsilon && Math.Abs(T1 - other.T1) <= epsilon;

        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public static Interval operator +(Interval a, double t) => new Interval(a.T0 + t, a.T1 + t);
        public static Interval operator -(Interval a, double t) => new Interval(a.T0 - t, a.T1 - t);
        public static Interval operator *(Interval a, double t) => new Interval(a.T0 * t, a.T1 * t);

        public bool Equals(Interval other) => this == other;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min; Max = max;
        }

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            Min = new Point3d(minX, minY, minZ); Max = new Point3d(maxX, maxY, maxZ);
        }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(1, 0, 0); Max = new Point3d(-1, 0, 0);
            if (points == null) return;
            foreach (Point3d p in points) Union(p);
        }

        public BoundingBox(IEnumerable<Point3d> points, Transform xform)
            : this(TransformAll(points, xform)) { }

        private static IEnumerable<Point3d> TransformAll(IEnumerable<Point3d> points, Transform xform)
        {
            foreach (Point3d p in points) yield return xform * p;
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => 0.5 * (Min + Max);
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0.0;
        public double Area
        {
            get
            {
                if (!IsValid) return 0.0;
                Vector3d d = Diagonal;
                return 2.0 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X);
            }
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
            BoundingBox r = a;
            r.Union(b);
            return r;
        }

        public static BoundingBox Union(BoundingBox box, Point3d point)
        {
            BoundingBox r = box;
            r.Union(point);
            return r;
        }

        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(
                new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }

        public bool Contains(Point3d point) => Contains(point, false);

        public bool Contains(Point3d point, bool strict)
        {
            if (!IsValid || !point.IsValid) return false;
            if (strict)
                return point.X > Min.X && point.X < Max.X && point.Y > Min.Y && point.Y < Max.Y && point.Z > Min.Z && point.Z < Max.Z;
            return point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;
        }

        public bool Contains(BoundingBox box) => Contains(box.Min) && Contains(box.Max);

        public void Inflate(double amount) => Inflate(amount, amount, amount);

        public void Inflate(double x, double y, double z)
        {
            if (!IsValid) return;
            Min = new Point3d(Min.X - x, Min.Y - y, Min.Z - z);
            Max = new Point3d(Max.X + x, Max.Y + y, Max.Z + z);
        }

        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            Point3d a = Min, b = Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z),
            };
        }

        public Point3d ClosestPoint(Point3d point)
        {
            return new Point3d(Math.Max(Min.X, Math.Min(Max.X, point.X)), Math.Max(Min.Y, Math.Min(Max.Y, point.Y)), Math.Max(Min.Z, Math.Min(Max.Z, point.Z)));
        }

        public Point3d PointAt(double tx, double ty, double tz)
        {
            return new Point3d(Min.X + tx * (Max.X - Min.X), Min.Y + ty * (Max.Y - Min.Y), Min.Z + tz * (Max.Z - Min.Z));
        }

        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners(), xform);
            return true;
        }

        public Brep ToBrep()
        {
            return IsValid ? new Box(this).ToBrep() : null;
        }

        public override string ToString() => Min + " - " + Max;
    }
}
