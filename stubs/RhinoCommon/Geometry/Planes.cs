// Stand-in for Rhino (RhinoCommon): planes and 4x4 transforms, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// In this stub, FitPlaneToPoints never returns Inconclusive, while RhinoCommon documents that
    /// result for fits such as collinear points. Here collinear points still give Success, and the
    /// normal is whichever perpendicular direction the eigen solver settles on.
    /// </summary>
    public enum PlaneFitResult
    {
        Failure = -1,
        Success = 0,
        Inconclusive = 1
    }

    public struct Plane : IEquatable<Plane>
    {
        private Vector3d _x, _y, _z;

        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            _z = normal;
            if (!_z.Unitize()) { _x = Vector3d.Unset; _y = Vector3d.Unset; _z = Vector3d.Unset; return; }
            // Mostly vertical normals keep world X as the x-axis; others get a horizontal x-axis.
            if (Math.Abs(_z.Z) > Math.Max(Math.Abs(_z.X), Math.Abs(_z.Y)))
                _x = Vector3d.XAxis - _z.X * _z;
            else
                _x = Vector3d.CrossProduct(Vector3d.ZAxis, _z);
            _x.Unitize();
            _y = Vector3d.CrossProduct(_z, _x);
            _y.Unitize();
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            _x = xDirection;
            _x.Unitize();
            _y = yDirection - (yDirection * _x) * _x;
            _y.Unitize();
            _z = Vector3d.CrossProduct(_x, _y);
            if (!_x.IsValid || !_y.IsValid || !_z.Unitize()) { _x = Vector3d.Unset; _y = Vector3d.Unset; _z = Vector3d.Unset; }
        }

        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }

        public Plane(Plane other)
        {
            this = other;
        }

        public Plane(double a, double b, double c, double d)
        {
            var n = new Vector3d(a, b, c);
            double len2 = n.SquareLength;
            Point3d o = len2 > 0 ? (Point3d)(n * (-d / len2)) : Point3d.Unset;
            this = new Plane(o, n);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get { return _x; } set { _x = value; } }
        public Vector3d YAxis { get { return _y; } set { _y = value; } }
        public Vector3d ZAxis { get { return _z; } set { _z = value; } }
        public Vector3d Normal => _z;

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        public static Plane Unset
        {
            get
            {
                var p = new Plane();
                p.Origin = Point3d.Unset; p._x = Vector3d.Unset; p._y = Vector3d.Unset; p._z = Vector3d.Unset;
                return p;
            }
        }

        public bool IsValid
        {
            get
            {
                if (!Origin.IsValid || !_x.IsValid || !_y.IsValid || !_z.IsValid) return false;
                const double tol = 1e-6;
                return Math.Abs(_x.Length - 1) < tol && Math.Abs(_y.Length - 1) < tol && Math.Abs(_z.Length - 1) < tol
                    && Math.Abs(_x * _y) < tol && Math.Abs(_y * _z) < tol && Math.Abs(_z * _x) < tol;
            }
        }

        public Point3d PointAt(double u, double v) => Origin + u * _x + v * _y;

        public Point3d PointAt(double u, double v, double w) => Origin + u * _x + v * _y + w * _z;

        public Point3d ClosestPoint(Point3d testPoint)
        {
            return testPoint - ((testPoint - Origin) * _z) * _z;
        }

        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            Vector3d d = testPoint - Origin;
            s = d * _x;
            t = d * _y;
            return IsValid;
        }

        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            Vector3d d = ptSample - Origin;
            ptPlane = new Point3d(d * _x, d * _y, d * _z);
            return IsValid;
        }

        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * _z;

        public void Flip()
        {
            Vector3d t = _x; _x = _y; _y = t;
            _z = -_z;
        }

        public bool Translate(Vector3d delta)
        {
            Origin += delta;
            return true;
        }

        public bool Rotate(double angle, Vector3d axis) => Rotate(angle, axis, Origin);

        public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation)
        {
            return Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));
        }

        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            Point3d o = xform * Origin;
            Point3d px = xform * (Origin + _x), py = xform * (Origin + _y);
            Plane p = new Plane(o, px - o, py - o);
            if (!p.IsValid) return false;
            this = p;
            return true;
        }

        public bool EpsilonEquals(Plane other, double epsilon)
        {
            return Origin.EpsilonEquals(other.Origin, epsilon) && _x.EpsilonEquals(other._x, epsilon)
                && _y.EpsilonEquals(other._y, epsilon) && _z.EpsilonEquals(other._z, epsilon);
        }

        // Least-squares plane: origin at the centroid, normal the smallest-variance direction.
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = Unset;
            var pts = points?.Where(p => p.IsValid).ToList();
            if (pts == null || pts.Count < 3) return PlaneFitResult.Failure;
            Point3d c = Point3d.Origin;
            foreach (var p in pts) c += p;
            c /= pts.Count;
            var m = new double[3, 3];
            foreach (var p in pts)
            {
                Vector3d d = p - c;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j];
            }
            Vector3d normal = GeometryMath.SmallestEigenvector(m);
            if (!normal.Unitize()) return PlaneFitResult.Failure;
            plane = new Plane(c, normal);
            double spread = 0;
            foreach (var p in pts) spread = Math.Max(spread, c.DistanceTo(p));
            return spread > 0 ? PlaneFitResult.Success : PlaneFitResult.Failure;
        }

        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a._x == b._x && a._y == b._y && a._z == b._z;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ _z.GetHashCode();
        public override string ToString() => "Origin=" + Origin + " XAxis=" + _x + " YAxis=" + _y + " ZAxis=" + _z;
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

        public Transform(double diagonalValue) : this()
        {
            M00 = M11 = M22 = diagonalValue;
            M33 = 1.0;
        }

        /// <summary>
        /// RhinoCommon throws IndexOutOfRangeException when a row or column is outside 0..3; this
        /// stub does not. It only computes row*4+column, so (0,5) reads or writes M11, and any
        /// negative index or one past 14 reaches M33.
        /// </summary>
        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; default: return M33;
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform();

        public static Transform Unset
        {
            get
            {
                var t = new Transform();
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) t[i, j] = RhinoMath.UnsetValue;
                return t;
            }
        }

        public bool IsValid
        {
            get
            {
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++)
                        if (!RhinoMath.IsValidDouble(this[i, j])) return false;
                return true;
            }
        }


        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Translation(double dx, double dy, double dz)
        {
            Transform t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            return Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), scaleFactor, scaleFactor, scaleFactor);
        }

        // Scales along the plane's axes about its origin.
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = Identity;
            s.M00 = xScaleFactor; s.M11 = yScaleFactor; s.M22 = zScaleFactor;
            return FromLocal(plane) * s * ToLocal(plane);
        }

        public static Transform Rotation(double angleRadians, Point3d rotationCenter)
        {
            return Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);
        }

        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Vector3d a = rotationAxis;
            if (!a.Unitize()) return Identity;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
            var r = Identity;
            r.M00 = c + a.X * a.X * k; r.M01 = a.X * a.Y * k - a.Z * s; r.M02 = a.X * a.Z * k + a.Y * s;
            r.M10 = a.Y * a.X * k + a.Z * s; r.M11 = c + a.Y * a.Y * k; r.M12 = a.Y * a.Z * k - a.X * s;
            r.M20 = a.Z * a.X * k - a.Y * s; r.M21 = a.Z * a.Y * k + a.X * s; r.M22 = c + a.Z * a.Z * k;
            Vector3d cv = (Vector3d)rotationCenter;
            return Translation(cv) * r * Translation(-cv);
        }

        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            Vector3d a = startDirection, b = endDirection;
            if (!a.Unitize() || !b.Unitize()) return Identity;
            Vector3d axis = Vector3d.CrossProduct(a, b);
            double sin = axis.Length, cos = a * b;
            if (sin < 1e-12)
            {
                if (cos > 0) return Identity;
                axis.PerpendicularTo(a);
                return Rotation(Math.PI, axis, rotationCenter);
            }
            return Rotation(Math.Atan2(sin, cos), axis, rotationCenter);
        }

        public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
        {
            Vector3d n = normalToMirrorPlane;
            if (!n.Unitize()) return Identity;
            var m = Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) m[i, j] = (i == j ? 1.0 : 0.0) - 2.0 * n[i] * n[j];
            double d = 2.0 * (n * (Vector3d)pointOnMirrorPlane);
            m.M03 = d * n.X; m.M13 = d * n.Y; m.M23 = d * n.Z;
            return m;
        }

        public static Transform Mirror(Plane mirrorPlane) => Mirror(mirrorPlane.Origin, mirrorPlane.ZAxis);

        // Maps geometry placed relative to plane0 to the same place relative to plane1.
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            return FromLocal(plane1) * ToLocal(plane0);
        }

        // Geometry described in plane0's coordinates becomes described in plane1's coordinates.
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            return ToLocal(plane1) * FromLocal(plane0);
        }

        public static Transform PlanarProjection(Plane plane)
        {
            Vector3d n = plane.ZAxis;
            var p = Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) p[i, j] = (i == j ? 1.0 : 0.0) - n[i] * n[j];
            double d = n * (Vector3d)plane.Origin;
            p.M03 = d * n.X; p.M13 = d * n.Y; p.M23 = d * n.Z;
            return p;
        }

        // Plane coordinates to world.
        private static Transform FromLocal(Plane plane)
        {
            var t = Identity;
            Vector3d x = plane.XAxis, y = plane.YAxis, z = plane.ZAxis;
            t.M00 = x.X; t.M10 = x.Y; t.M20 = x.Z;
            t.M01 = y.X; t.M11 = y.Y; t.M21 = y.Z;
            t.M02 = z.X; t.M12 = z.Y; t.M22 = z.Z;
            t.M03 = plane.Origin.X; t.M13 = plane.Origin.Y; t.M23 = plane.Origin.Z;
            return t;
        }

        // World to plane coordinates (axes may be any basis, so this inverts FromLocal).
        private static Transform ToLocal(Plane plane)
        {
            FromLocal(plane).TryGetInverse(out Transform inv);
            return inv;
        }

        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                a[i, 4 + i] = 1.0;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-14)
                {
                    inverseTransform = ZeroTransformation;
                    return false;
                }
                if (pivot != col)
                    for (int j = 0; j < 8; j++) { double t = a[col, j]; a[col, j] = a[pivot, j]; a[pivot, j] = t; }
                double d = a[col, col];
                for (int j = 0; j < 8; j++) a[col, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    if (f == 0) continue;
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[col, j];
                }
            }
            inverseTransform = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) inverseTransform[i, j] = a[i, 4 + j];
            return true;
        }

        public static Transform Multiply(Transform a, Transform b) => a * b;

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03;
            double y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w != 0 && w != 1.0) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        public static Vector3d operator *(Transform m, Vector3d v)
        {
            v.Transform(m);
            return v;
        }

        public static bool operator ==(Transform a, Transform b)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (a[i, j] != b[i, j]) return false;
            return true;
        }

        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform other) => this == other;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => M00.GetHashCode() ^ M11.GetHashCode() ^ M22.GetHashCode() ^ M03.GetHashCode();
    }

    // Small numeric helpers shared by the geometry stand-in.
    internal static class GeometryMath
    {
        // Eigenvector of the smallest eigenvalue of a symmetric 3x3 matrix (Jacobi rotations).
        public static Vector3d SmallestEigenvector(double[,] m)
        {
            var a = (double[,])m.Clone();
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-18) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0) t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq; v[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            int min = 0;
            for (int i = 1; i < 3; i++) if (a[i, i] < a[min, min]) min = i;
            return new Vector3d(v[0, min], v[1, min], v[2, min]);
        }
    }
}
