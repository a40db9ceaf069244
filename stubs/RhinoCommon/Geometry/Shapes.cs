// Stand-in for Rhino (RhinoCommon): lines, polylines, circles, arcs, ellipses, rectangles and boxes, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Models curve and solid shapes as value types that compute points from a plane or from
    /// endpoints: Line interpolates from From to To, Circle and Arc map an angle through
    /// Plane.PointAt, and Rectangle3d and Box map interval coordinates in their plane. Polyline is
    /// a point list whose parameter t picks segment floor(t) and the fraction within it. The
    /// three-point Circle and Arc constructors both rely on Arc.CircleThrough. Circle and Arc
    /// transforms move the plane and then measure the radius again from a transformed rim point.
    /// Conversions hand off to NurbsCurve and Brep factories.
    /// </summary>
    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to)
        {
            From = from; To = to;
        }

        public Line(Point3d start, Vector3d span) : this(start, start + span) { }

        public Line(Point3d start, Vector3d direction, double length)
        {
            Vector3d d = direction;
            d.Unitize();
            From = start; To = start + d * length;
        }

        public Line(double x0, double y0, double z0, double x1, double y1, double z1)
            : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }

        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;

        public Vector3d UnitTangent
        {
            get
            {
                Vector3d d = Direction;
                d.Unitize();
                return d;
            }
        }

        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });

        public Point3d PointAt(double t) => From + (To - From) * t;

        public double ClosestParameter(Point3d testPoint)
        {
            Vector3d d = Direction;
            double l2 = d.SquareLength;
            return l2 <= 0 ? 0.0 : ((testPoint - From) * d) / l2;
        }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = Math.Max(0.0, Math.Min(1.0, t));
            return PointAt(t);
        }

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment)
        {
            return ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);
        }

        public double MinimumDistanceTo(Point3d testPoint) => DistanceTo(testPoint, true);

        public double MinimumDistanceTo(Line testLine)
        {
            if (Intersect.Intersection.LineLine(this, testLine, out double a, out double b, 0.0, true))
                return PointAt(a).DistanceTo(testLine.PointAt(b));
            return Math.Min(Math.Min(DistanceTo(testLine.From, true), DistanceTo(testLine.To, true)),
                Math.Min(testLine.DistanceTo(From, true), testLine.DistanceTo(To, true)));
        }

        public void Flip()
        {
            Point3d t = From; From = To; To = t;
        }

        public bool Transform(Transform xform)
        {
            From = xform * From;
            To = xform * To;
            return true;
        }

        public bool Extend(double startLength, double endLength)
        {
            if (!IsValid) return false;
            Vector3d d = UnitTangent;
            Point3d a = From - d * startLength, b = To + d * endLength;
            From = a; To = b;
            return true;
        }

        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.CreateFromLine(this) : null;

        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line other) => this == other;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ (To.GetHashCode() * 31);
        public override string ToString() => From + "," + To;
    }

    public class Polyline : Point3dList
    {
        public Polyline() { }
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        public bool IsValid => Count >= 2 && this.All(p => p.IsValid) && Length > 0;
        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);

        public double Length
        {
            get
            {
                double len = 0;
                for (int i = 1; i < Count; i++) len += this[i - 1].DistanceTo(this[i]);
                return len;
            }
        }

        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);

        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            if (Count == 1) return this[0];
            int i = (int)Math.Floor(t);
            if (i < 0) i = 0;
            if (i > Count - 2) i = Count - 2;
            return SegmentAt(i).PointAt(t - i);
        }

        public Vector3d TangentAt(double t)
        {
            if (Count < 2) return Vector3d.Unset;
            int i = Math.Max(0, Math.Min(Count - 2, (int)Math.Floor(t)));
            return SegmentAt(i).UnitTangent;
        }

        public double ClosestParameter(Point3d testPoint)
        {
            if (Count == 0) return 0;
            if (Count == 1) return 0;
            double best = double.MaxValue, bestT = 0;
            for (int i = 0; i < Count - 1; i++)
            {
                Line seg = SegmentAt(i);
                double t = Math.Max(0, Math.Min(1, seg.ClosestParameter(testPoint)));
                double d = seg.PointAt(t).DistanceToSquared(testPoint);
                if (d < best) { best = d; bestT = i + t; }
            }
            return bestT;
        }

        public Point3d ClosestPoint(Point3d testPoint) => PointAt(ClosestParameter(testPoint));

        public Polyline Duplicate() => new Polyline(this);

        public int DeleteShortSegments(double tolerance)
        {
            int removed = 0;
            for (int i = Count - 1; i > 0; i--)
            {
                if (Count <= 2) break;
                if (this[i].DistanceTo(this[i - 1]) <= tolerance)
                {
                    RemoveAt(i == Count - 1 ? i - 1 : i);
                    removed++;
                }
            }
            return removed;
        }

        // Drops interior points that lie on the line through their neighbours.
        public int MergeColinearSegments(double angleTolerance, bool includeSeam)
        {
            int removed = 0;
            for (int i = Count - 2; i >= 1; i--)
            {
                Vector3d a = this[i] - this[i - 1], b = this[i + 1] - this[i];
                if (a.IsTiny() || b.IsTiny() || a.IsParallelTo(b, angleTolerance) == 1)
                {
                    RemoveAt(i);
                    removed++;
                }
            }
            if (includeSeam && IsClosed && Count > 4)
            {
                Vector3d a = this[0] - this[Count - 2], b = this[1] - this[0];
                if (a.IsParallelTo(b, angleTolerance) == 1)
                {
                    RemoveAt(Count - 1);
                    RemoveAt(0);
                    Add(this[0]);
                    removed++;
                }
            }
            return removed;
        }

        public NurbsCurve ToNurbsCurve() => Count >= 2 ? NurbsCurve.CreateFromPolyline(this) : null;

        public PolylineCurve ToPolylineCurve() => Count >= 2 ? new PolylineCurve(this) : null;

    }

    public struct Circle
    {
        public Circle(Plane plane, double radius)
        {
            Plane = plane; Radius = radius;
        }

        public Circle(double radius) : this(Plane.WorldXY, radius) { }

        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }

        public Circle(Plane plane, Point3d center, double radius)
        {
            plane.Origin = center;
            Plane = plane; Radius = radius;
        }

        public Circle(Point3d point1, Point3d point2, Point3d point3)
        {
            this = Arc.CircleThrough(point1, point2, point3, out _);
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center
        {
            get { return Plane.Origin; }
            set { Plane p = Plane; p.Origin = value; Plane = p; }
        }
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;
        public double Circumference => 2 * Math.PI * Math.Abs(Radius);
        public bool IsValid => Plane.IsValid && Radius > 0 && RhinoMath.IsValidDouble(Radius);

        public BoundingBox BoundingBox
        {
            get
            {
                Vector3d n = Normal;
                var e = new Vector3d(Math.Sqrt(Math.Max(0, 1 - n.X * n.X)), Math.Sqrt(Math.Max(0, 1 - n.Y * n.Y)), Math.Sqrt(Math.Max(0, 1 - n.Z * n.Z))) * Math.Abs(Radius);
                return new BoundingBox(Center - e, Center + e);
            }
        }

        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));

        public Vector3d TangentAt(double t)
        {
            Vector3d v = -Math.Sin(t) * Plane.XAxis + Math.Cos(t) * Plane.YAxis;
            v.Unitize();
            return v;
        }

        public bool ClosestParameter(Point3d testPoint, out double t)
        {
            Plane.ClosestParameter(testPoint, out double s, out double u);
            t = (s == 0 && u == 0) ? 0.0 : Math.Atan2(u, s);
            if (t < 0) t += 2 * Math.PI;
            return IsValid;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestParameter(testPoint, out double t);
            return PointAt(t);
        }

        public bool Transform(Transform xform)
        {
            Plane p = Plane;
            Point3d rim = xform * PointAt(0);
            if (!p.Transform(xform)) return false;
            Plane = p;
            Radius = p.Origin.DistanceTo(rim);
            return true;
        }

        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.CreateFromArc(new Arc(this, 2 * Math.PI)) : null;
    }

    public struct Arc
    {
        public Arc(Plane plane, double radius, double angleRadians)
        {
            Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians);
        }

        public Arc(Plane plane, Point3d center, double radius, double angleRadians)
        {
            plane.Origin = center;
            Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians);
        }

        public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }

        public Arc(Circle circle, Interval angleIntervalRadians)
        {
            Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians;
        }

        // Arc through three points, from the start through the interior point to the end.
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            Circle c = CircleThrough(startPoint, pointOnInterior, endPoint, out bool ok);
            if (!ok)
            {
                Plane = Plane.Unset; Radius = 0; AngleDomain = new Interval(0, 0);
                return;
            }
            Plane pl = c.Plane;
            Vector3d x = startPoint - pl.Origin;
            x.Unitize();
            Vector3d y = Vector3d.CrossProduct(pl.ZAxis, x);
            pl = new Plane(pl.Origin, x, y);
            double angle = Vector3d.VectorAngle(x, endPoint - pl.Origin, pl);
            Plane = pl; Radius = c.Radius; AngleDomain = new Interval(0, angle);
        }

        // Arc from its start along the tangent to its end.
        public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
        {
            Vector3d chord = pointB - pointA;
            Vector3d t = tangentA;
            t.Unitize();
            Vector3d n = Vector3d.CrossProduct(t, chord);
            if (!n.Unitize() || chord.IsTiny())
            {
                Plane = Plane.Unset; Radius = 0; AngleDomain = new Interval(0, 0);
                return;
            }
            Vector3d toCenter = Vector3d.CrossProduct(n, t);
            double r = (chord * chord) / (2.0 * (chord * toCenter));
            Point3d center = pointA + toCenter * r;
            Vector3d x = pointA - center;
            x.Unitize();
            var pl = new Plane(center, x, Vector3d.CrossProduct(n, x));
            Plane = pl; Radius = Math.Abs(r); AngleDomain = new Interval(0, Vector3d.VectorAngle(x, pointB - center, pl));
        }

        internal static Circle CircleThrough(Point3d a, Point3d b, Point3d c, out bool ok)
        {
            Vector3d ab = b - a, ac = c - a;
            Vector3d n = Vector3d.CrossProduct(ab, ac);
            double n2 = n.SquareLength;
            ok = n2 > 1e-24;
            if (!ok) return new Circle(Plane.Unset, 0);
            Vector3d toCenter = (Vector3d.CrossProduct(n, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, n) * ab.SquareLength) / (2.0 * n2);
            Point3d center = a + toCenter;
            Vector3d x = a - center;
            var pl = new Plane(center, x, Vector3d.CrossProduct(n, x));
            return new Circle(pl, toCenter.Length);
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public Point3d Center => Plane.Origin;
        public double StartAngle => AngleDomain.T0;
        public double EndAngle => AngleDomain.T1;
        public double Angle => AngleDomain.Length;
        public double Diameter => 2 * Radius;
        public double Length => Math.Abs(Angle * Radius);
        public bool IsValid => Plane.IsValid && Radius > 0 && Angle > 0 && Angle <= 2 * Math.PI + RhinoMath.ZeroTolerance;
        public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
        public Point3d StartPoint => PointAt(StartAngle);
        public Point3d EndPoint => PointAt(EndAngle);
        public BoundingBox BoundingBox => GetBoundingBox();

        /// <summary>
        /// In this stub, the box is built from 65 sampled angles plus the end points, so it can
        /// fall slightly inside the exact box Rhino returns.
        /// </summary>
        public BoundingBox GetBoundingBox()
        {
            var box = new BoundingBox(new[] { StartPoint, EndPoint });
            for (int i = 0; i <= 64; i++) box.Union(PointAt(AngleDomain.ParameterAt(i / 64.0)));
            return box;
        }

        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));

        public Vector3d TangentAt(double t) => new Circle(Plane, Radius).TangentAt(t);

        public double ClosestParameter(Point3d testPoint)
        {
            new Circle(Plane, Radius).ClosestParameter(testPoint, out double t);
            double a0 = StartAngle, a1 = EndAngle;
            while (t < a0) t += 2 * Math.PI;
            while (t > a0 + 2 * Math.PI) t -= 2 * Math.PI;
            if (t <= a1) return t;
            return PointAt(a0).DistanceTo(testPoint) <= PointAt(a1).DistanceTo(testPoint) ? a0 : a1;
        }

        public Point3d ClosestPoint(Point3d testPoint) => PointAt(ClosestParameter(testPoint));

        public void Reverse()
        {
            Plane p = Plane;
            p.YAxis = -p.YAxis;
            p.ZAxis = -p.ZAxis;
            Plane = p;
            AngleDomain = new Interval(-AngleDomain.T1, -AngleDomain.T0);
        }

        public bool Transform(Transform xform)
        {
            Plane p = Plane;
            Point3d rim = xform * Plane.PointAt(Radius, 0);
            if (!p.Transform(xform)) return false;
            Plane = p;
            Radius = p.Origin.DistanceTo(rim);
            return true;
        }

        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.CreateFromArc(this) : null;
    }

    public struct Ellipse
    {
        public Ellipse(Plane plane, double radius1, double radius2)
        {
            Plane = plane; Radius1 = radius1; Radius2 = radius2;
        }

        public Plane Plane { get; set; }
        public double Radius1 { get; set; }
        public double Radius2 { get; set; }

        public NurbsCurve ToNurbsCurve()
        {
            if (!Plane.IsValid || Radius1 <= 0 || Radius2 <= 0) return null;
            NurbsCurve nc = new Circle(Plane, 1.0).ToNurbsCurve();
            nc.Transform(Transform.Scale(Plane, Radius1, Radius2, 1.0));
            return nc;
        }
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }

        public Rectangle3d(Plane plane, Interval width, Interval height)
        {
            Plane = plane; X = width; Y = height;
        }

        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            plane.ClosestParameter(cornerA, out double ax, out double ay);
            plane.ClosestParameter(cornerB, out double bx, out double by);
            Plane = plane; X = new Interval(ax, bx); Y = new Interval(ay, by);
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public double Area => Width * Height;
        public double Circumference => 2 * (Width + Height);
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;

        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return Plane.PointAt(X.T0, Y.T0);
                case 1: return Plane.PointAt(X.T1, Y.T0);
                case 2: return Plane.PointAt(X.T1, Y.T1);
                case 3: return Plane.PointAt(X.T0, Y.T1);
                default: return Point3d.Unset;
            }
        }

        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });

        public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();
    }

    public struct Box
    {
        public Box(BoundingBox bbox) : this(Plane.WorldXY, bbox) { }

        public Box(Plane basePlane, BoundingBox boundingbox)
        {
            Plane = basePlane;
            X = new Interval(boundingbox.Min.X, boundingbox.Max.X);
            Y = new Interval(boundingbox.Min.Y, boundingbox.Max.Y);
            Z = new Interval(boundingbox.Min.Z, boundingbox.Max.Z);
        }

        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            Plane = basePlane; X = xSize; Y = ySize; Z = zSize;
        }

        public Box(Plane basePlane, IEnumerable<Point3d> points)
        {
            Plane = basePlane;
            Interval x = Interval.Unset, y = Interval.Unset, z = Interval.Unset;
            foreach (Point3d p in points)
            {
                basePlane.RemapToPlaneSpace(p, out Point3d q);
                x.Grow(q.X); y.Grow(q.Y); z.Grow(q.Z);
            }
            X = x; Y = y; Z = z;
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        public double Area => 2 * (Math.Abs(X.Length * Y.Length) + Math.Abs(Y.Length * Z.Length) + Math.Abs(Z.Length * X.Length));
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid;
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());

        public Point3d PointAt(double x, double y, double z) => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));

        public Point3d[] GetCorners()
        {
            return new[]
            {
                Plane.PointAt(X.T0, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T1, Z.T0),
                Plane.PointAt(X.T0, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T1, Z.T1), Plane.PointAt(X.T0, Y.T1, Z.T1),
            };
        }

        public bool Transform(Transform xform)
        {
            Point3d[] c = GetCorners();
            Plane p = Plane;
            if (!p.Transform(xform)) return false;
            var pts = c.Select(q => xform * q).ToArray();
            this = new Box(p, pts);
            return true;
        }

        public Brep ToBrep() => Brep.CreateFromBox(this);
    }
}
