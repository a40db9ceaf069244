// Stand-in for Rhino (RhinoCommon): the curve base class with sampled evaluation (length, closest point, division, trimming, joining, planarity, containment), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum CurveEvaluationSide
    {
        Default = 0,
        Below = -1,
        Above = 1
    }

    public enum PointContainment
    {
        Unset,
        Inside,
        Outside,
        Coincident
    }

    public enum CurveOrientation
    {
        Undefined = 0,
        Clockwise = -1,
        CounterClockwise = 1
    }

    public enum CurveOffsetCornerStyle
    {
        None = 0,
        Sharp = 1,
        Round = 2,
        Smooth = 3,
        Chamfer = 4
    }

    public enum CurveExtensionStyle
    {
        Line = 0,
        Arc = 1,
        Smooth = 2
    }

    public enum CurveEnd
    {
        None = 0,
        Start = 1,
        End = 2,
        Both = 3
    }

    public abstract partial class Curve : GeometryBase
    {
        private static readonly double[] GaussX = { -0.9061798459386640, -0.5384693101056831, 0.0, 0.5384693101056831, 0.9061798459386640 };
        private static readonly double[] GaussW = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };

        public override ObjectType ObjectType => ObjectType.Curve;

        public abstract Interval Domain { get; set; }

        public abstract Point3d PointAt(double t);


        // Parameters where the curve may kink or change piece (knots, vertices, segment joints), ends included.
        internal virtual double[] SpanBreaks()
        {
            return new[] { Domain.T0, Domain.T1 };
        }

        internal virtual int SamplesPerSpan => 16;

        // Sample parameters over the whole domain, ends included.
        internal List<double> SampleParameters(int perSpan)
        {
            var breaks = SpanBreaks();
            var ts = new List<double> { breaks[0] };
            for (int i = 1; i < breaks.Length; i++)
            {
                double a = breaks[i - 1], b = breaks[i];
                if (b <= a) continue;
                for (int k = 1; k <= perSpan; k++) ts.Add(a + (b - a) * k / perSpan);
            }
            return ts;
        }

        internal List<double> SampleParameters() => SampleParameters(SamplesPerSpan);

        // First derivative by central differences (one-sided at the domain ends).
        internal virtual Vector3d FirstDerivative(double t)
        {
            Interval d = Domain;
            double h = Math.Max(1e-9, Math.Abs(d.Length) * 1e-6);
            double a = Math.Max(d.Min, t - h), b = Math.Min(d.Max, t + h);
            if (b <= a) return Vector3d.Zero;
            return (PointAt(b) - PointAt(a)) / (b - a);
        }

        internal Vector3d SecondDerivative(double t)
        {
            Interval d = Domain;
            double h = Math.Max(1e-7, Math.Abs(d.Length) * 1e-4);
            double m = Math.Max(d.Min + h, Math.Min(d.Max - h, t));
            return ((PointAt(m + h) - PointAt(m)) - (PointAt(m) - PointAt(m - h))) / (h * h);
        }

        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);

        public virtual Vector3d TangentAt(double t)
        {
            Vector3d v = FirstDerivative(t);
            v.Unitize();
            return v;
        }

        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);

        public Vector3d[] DerivativeAt(double t, int derivativeCount)
        {
            // Only the point and the first two derivatives are filled in this stub, so any further
            // entries stay zero vectors, whereas RhinoCommon evaluates every derivative asked for.
            var r = new Vector3d[derivativeCount + 1];
            r[0] = (Vector3d)PointAt(t);
            if (derivativeCount >= 1) r[1] = FirstDerivative(t);
            if (derivativeCount >= 2) r[2] = SecondDerivative(t);
            return r;
        }

        // One-sided: Below takes the derivatives just before t, Above just after it, so the two differ at a kink.
        public Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
        {
            Interval d = Domain;
            double h = Math.Max(1e-9, Math.Abs(d.Length) * 1e-7);
            double ts = side == CurveEvaluationSide.Below ? Math.Max(d.Min, t - h) : side == CurveEvaluationSide.Above ? Math.Min(d.Max, t + h) : t;
            Vector3d[] r = DerivativeAt(ts, derivativeCount);
            r[0] = (Vector3d)PointAt(t);
            return r;
        }

        public Vector3d CurvatureAt(double t)
        {
            Vector3d d1 = FirstDerivative(t), d2 = SecondDerivative(t);
            double l2 = d1.SquareLength;
            if (l2 <= 0) return Vector3d.Unset;
            return (d2 - d1 * ((d1 * d2) / l2)) / l2;
        }

        public bool FrameAt(double t, out Plane plane)
        {
            Vector3d x = TangentAt(t);
            Vector3d k = CurvatureAt(t);
            Vector3d y;
            if (k.IsValid && k.Length > 1e-9) y = k;
            else { y = new Vector3d(); y.PerpendicularTo(x); }
            plane = new Plane(PointAt(t), x, y);
            return plane.IsValid;
        }

        public virtual bool IsClosed
        {
            get
            {
                Point3d a = PointAtStart, b = PointAtEnd;
                if (a.DistanceTo(b) > RhinoMath.ZeroTolerance * Math.Max(1.0, ((Vector3d)a).Length)) return false;
                // A closed curve must enclose something, not fold back onto itself.
                return GetLength() > 0 && !IsLinear(RhinoMath.ZeroTolerance);
            }
        }


        // Points that characterise the curve's shape (control points, vertices, samples).
        internal virtual IEnumerable<Point3d> ShapePoints() => SampleParameters().Select(PointAt);

        internal override IEnumerable<Point3d> BoundingPoints() => SampleParameters(SamplesPerSpan * 2).Select(PointAt);

        public virtual bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

        public virtual bool IsLinear(double tolerance)
        {
            var line = new Line(PointAtStart, PointAtEnd);
            if (line.Length <= tolerance) return false;
            foreach (double t in SampleParameters())
                if (line.DistanceTo(PointAt(t), true) > tolerance) return false;
            return true;
        }

        public virtual bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            return false;
        }

        public virtual bool IsArc() => IsArc(RhinoMath.ZeroTolerance);

        public virtual bool IsArc(double tolerance) => TryGetArc(out _, tolerance);

        public bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance);

        public virtual bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = new Arc();
            if (IsLinear(tolerance)) return false;
            var a = new Arc(PointAtStart, PointAt(Domain.Mid), PointAtEnd);
            if (IsClosed)
            {
                Interval d = Domain;
                var c = Arc.CircleThrough(PointAt(d.T0), PointAt(d.ParameterAt(1 / 3.0)), PointAt(d.ParameterAt(2 / 3.0)), out bool ok);
                if (!ok) return false;
                a = new Arc(c, 2 * Math.PI);
            }
            if (!a.IsValid) return false;
            foreach (double t in SampleParameters())
                if (a.ClosestPoint(PointAt(t)).DistanceTo(PointAt(t)) > tolerance) return false;
            arc = a;
            return true;
        }

        public bool IsCircle() => IsCircle(RhinoMath.ZeroTolerance);

        public bool IsCircle(double tolerance) => IsClosed && TryGetArc(out Arc a, tolerance) && a.IsCircle;

        public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance);

        public bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = new Circle();
            if (!IsCircle(tolerance) || !TryGetArc(out Arc a, tolerance)) return false;
            circle = new Circle(a.Plane, a.Radius);
            return true;
        }

        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);

        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

        // The fitted plane holds every sample within tolerance; a straight curve gets a plane containing it.
        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var pts = ShapePoints().Concat(SampleParameters().Select(PointAt)).ToList();
            if (pts.Count < 2) return false;
            if (IsLinear(Math.Max(tolerance, RhinoMath.ZeroTolerance)))
            {
                Vector3d dir = PointAtEnd - PointAtStart;
                Vector3d y = new Vector3d();
                y.PerpendicularTo(dir);
                plane = new Plane(PointAtStart, dir, y);
                return plane.IsValid;
            }
            if (Plane.FitPlaneToPoints(pts, out Plane fit) != PlaneFitResult.Success) return false;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            foreach (Point3d p in pts)
                if (Math.Abs(fit.DistanceTo(p)) > tol) return false;
            // The normal follows the curve's winding where it has one.
            Vector3d n = fit.ZAxis;
            double signed = SignedArea(fit);
            if (signed < 0 || (signed == 0 && n.Z < 0)) fit.Flip();
            fit.Origin = fit.ClosestPoint(PointAtStart);
            plane = fit;
            return true;
        }

        public bool IsInPlane(Plane testPlane, double tolerance)
        {
            foreach (double t in SampleParameters())
                if (Math.Abs(testPlane.DistanceTo(PointAt(t))) > tolerance) return false;
            return true;
        }

        // Closed polygon through samples, in plane coordinates.
        internal List<Point3d> PlanarSamples(Plane plane, int perSpan)
        {
            var pts = new List<Point3d>();
            foreach (double t in SampleParameters(perSpan))
            {
                plane.RemapToPlaneSpace(PointAt(t), out Point3d q);
                pts.Add(q);
            }
            return pts;
        }

        // Signed area enclosed in the plane (Green's theorem by Gauss quadrature), positive counter-clockwise.
        internal double SignedArea(Plane plane)
        {
            double area = 0;
            var breaks = SpanBreaks();
            for (int i = 1; i < breaks.Length; i++)
            {
                double a = breaks[i - 1], b = breaks[i];
                if (b <= a) continue;
                int sub = SamplesPerSpan;
                for (int s = 0; s < sub; s++)
                {
                    double s0 = a + (b - a) * s / sub, s1 = a + (b - a) * (s + 1) / sub;
                    double half = 0.5 * (s1 - s0), mid = 0.5 * (s1 + s0);
                    for (int g = 0; g < GaussX.Length; g++)
                    {
                        double t = mid + half * GaussX[g];
                        Vector3d p = PointAt(t) - plane.Origin, d = FirstDerivative(t);
                        double x = p * plane.XAxis, y = p * plane.YAxis, dx = d * plane.XAxis, dy = d * plane.YAxis;
                        area += GaussW[g] * half * 0.5 * (x * dy - y * dx);
                    }
                }
            }
            // Open curves are closed by their chord, which adds nothing when measured from the chord.
            return area + ChordArea(plane);
        }

        private double ChordArea(Plane plane)
        {
            Vector3d a = PointAtEnd - plane.Origin, b = PointAtStart - plane.Origin;
            double ax = a * plane.XAxis, ay = a * plane.YAxis, bx = b * plane.XAxis, by = b * plane.YAxis;
            return 0.5 * (ax * by - ay * bx);
        }

        // Area moment about the plane origin, for centroids: returns (Sx, Sy) with area.
        internal void PlanarMoments(Plane plane, out double area, out double mx, out double my)
        {
            area = 0; mx = 0; my = 0;
            var breaks = SpanBreaks();
            for (int i = 1; i < breaks.Length; i++)
            {
                double a = breaks[i - 1], b = breaks[i];
                if (b <= a) continue;
                int sub = SamplesPerSpan;
                for (int s = 0; s < sub; s++)
                {
                    double s0 = a + (b - a) * s / sub, s1 = a + (b - a) * (s + 1) / sub;
                    double half = 0.5 * (s1 - s0), mid = 0.5 * (s1 + s0);
                    for (int g = 0; g < GaussX.Length; g++)
                    {
                        double t = mid + half * GaussX[g];
                        Vector3d p = PointAt(t) - plane.Origin, d = FirstDerivative(t);
                        double x = p * plane.XAxis, y = p * plane.YAxis, dx = d * plane.XAxis, dy = d * plane.YAxis;
                        double w = GaussW[g] * half;
                        area += w * 0.5 * (x * dy - y * dx);
                        mx += w * 0.5 * x * x * dy;
                        my -= w * 0.5 * y * y * dx;
                    }
                }
            }
        }

        public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Vector3d.ZAxis);

        public CurveOrientation ClosedCurveOrientation(Vector3d upDirection)
        {
            return ClosedCurveOrientation(new Plane(Point3d.Origin, upDirection));
        }

        public CurveOrientation ClosedCurveOrientation(Plane plane)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double a = SignedArea(plane);
            if (Math.Abs(a) <= RhinoMath.ZeroTolerance) return CurveOrientation.Undefined;
            return a > 0 ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
        }

        public CurveOrientation ClosedCurveOrientation(Transform xform)
        {
            Curve c = DuplicateCurve();
            c.Transform(xform);
            return c.ClosedCurveOrientation(Vector3d.ZAxis);
        }

        public PointContainment Contains(Point3d testPoint) => Contains(testPoint, Plane.WorldXY, RhinoMath.SqrtEpsilon);

        public PointContainment Contains(Point3d testPoint, Plane plane) => Contains(testPoint, plane, RhinoMath.SqrtEpsilon);

        // Even-odd test against a fine polygon of the curve in the plane.
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            plane.RemapToPlaneSpace(testPoint, out Point3d q);
            var poly = PlanarSamples(plane, SamplesPerSpan * 4);
            if (ClosestPoint(testPoint, out double t))
            {
                plane.RemapToPlaneSpace(PointAt(t), out Point3d c);
                if (Math.Sqrt((c.X - q.X) * (c.X - q.X) + (c.Y - q.Y) * (c.Y - q.Y)) <= tolerance) return PointContainment.Coincident;
            }
            return PolygonContains(poly, q.X, q.Y) ? PointContainment.Inside : PointContainment.Outside;
        }

        internal static bool PolygonContains(IList<Point3d> poly, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                Point3d a = poly[i], b = poly[j];
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        // ---- length ----

        public double GetLength() => GetLength(Domain);

        /// <summary>
        /// The fractional tolerance is ignored here and the same fixed quadrature as GetLength() is
        /// used; RhinoCommon uses it to set how precisely the length is computed.
        /// </summary>
        public double GetLength(double fractionalTolerance) => GetLength(Domain);

        public virtual double GetLength(Interval subdomain)
        {
            double a = Math.Min(subdomain.T0, subdomain.T1), b = Math.Max(subdomain.T0, subdomain.T1);
            double len = 0;
            var breaks = SpanBreaks();
            for (int i = 1; i < breaks.Length; i++)
            {
                double s0 = Math.Max(a, breaks[i - 1]), s1 = Math.Min(b, breaks[i]);
                if (s1 <= s0) continue;
                len += SpanLength(s0, s1);
            }
            return len;
        }

        private double SpanLength(double a, double b)
        {
            int sub = SamplesPerSpan;
            double len = 0;
            for (int s = 0; s < sub; s++)
            {
                double s0 = a + (b - a) * s / sub, s1 = a + (b - a) * (s + 1) / sub;
                double half = 0.5 * (s1 - s0), mid = 0.5 * (s1 + s0);
                for (int g = 0; g < GaussX.Length; g++) len += GaussW[g] * half * FirstDerivative(mid + half * GaussX[g]).Length;
            }
            return len;
        }

        public bool LengthParameter(double segmentLength, out double t) => LengthParameter(segmentLength, out t, 1e-8);

        /// <summary>
        /// fractionalTolerance goes unused in this stub: the solve runs to the fixed thresholds in
        /// SolveInSpan, or to the closed forms in the line, arc and polyline overrides, whereas
        /// RhinoCommon stops at the requested fractional precision.
        /// </summary>
        public bool LengthParameter(double segmentLength, out double t, double fractionalTolerance)
        {
            Interval d = Domain;
            double total = GetLength();
            t = d.T0;
            if (total <= 0) return false;
            double tol = Math.Max(1e-10, total * 1e-9);
            if (segmentLength < -tol || segmentLength > total + tol) return false;
            if (segmentLength <= 0) { t = d.T0; return true; }
            if (segmentLength >= total) { t = d.T1; return true; }
            return SolveLength(segmentLength, out t);
        }

        public virtual bool NormalizedLengthParameter(double s, out double t)
        {
            double total = GetLength();
            t = Domain.T0;
            if (total <= 0) return false;
            return LengthParameter(s * total, out t);
        }

        /// <summary>
        /// The tolerance argument is dropped in this stub; RhinoCommon passes it on to the length
        /// solve.
        /// </summary>
        public bool NormalizedLengthParameter(double s, out double t, double fractionalTolerance) => NormalizedLengthParameter(s, out t);

        // Parameter at an arc length from the start: the span holding it, then bisection inside it.
        internal virtual bool SolveLength(double length, out double t)
        {
            var breaks = SpanBreaks();
            double acc = 0;
            t = Domain.T1;
            for (int i = 1; i < breaks.Length; i++)
            {
                double a = breaks[i - 1], b = breaks[i];
                if (b <= a) continue;
                double span = SpanLength(a, b);
                if (acc + span >= length)
                {
                    t = SolveInSpan(a, b, length - acc, span);
                    return true;
                }
                acc += span;
            }
            return true;
        }

        // Newton steps on the arc length inside one span, kept inside a shrinking bracket.
        private double SolveInSpan(double a, double b, double target, double spanLength)
        {
            double lo = a, hi = b;
            double t = a + (b - a) * (spanLength > 0 ? target / spanLength : 0.5);
            for (int k = 0; k < 50; k++)
            {
                double f = SpanLength(a, t) - target;
                if (Math.Abs(f) <= 1e-12 * Math.Max(1.0, spanLength)) break;
                if (f < 0) lo = t; else hi = t;
                double speed = FirstDerivative(t).Length;
                double next = speed > 0 ? t - f / speed : 0.5 * (lo + hi);
                if (next <= lo || next >= hi) next = 0.5 * (lo + hi);
                if (Math.Abs(next - t) <= 1e-15 * Math.Max(1.0, Math.Abs(t))) { t = next; break; }
                t = next;
            }
            return t;
        }

        public Point3d PointAtLength(double length)
        {
            return LengthParameter(length, out double t) ? PointAt(t) : Point3d.Unset;
        }

        public Point3d PointAtNormalizedLength(double length)
        {
            return NormalizedLengthParameter(length, out double t) ? PointAt(t) : Point3d.Unset;
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            double total = GetLength();
            if (total <= 0) return null;
            bool closed = IsClosed;
            var ts = new List<double>();
            int last = closed ? segmentCount - 1 : segmentCount;
            for (int i = 0; i <= last; i++)
            {
                if (!includeEnds && (i == 0 || (!closed && i == segmentCount))) continue;
                double t;
                if (i == 0) t = Domain.T0;
                else if (i == segmentCount) t = Domain.T1;
                else if (!LengthParameter(total * i / segmentCount, out t)) return null;
                ts.Add(t);
            }
            return ts.ToArray();
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            double[] ts = DivideByCount(segmentCount, includeEnds);
            points = ts?.Select(PointAt).ToArray();
            return ts;
        }

        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double total = GetLength();
            if (segmentLength <= 0 || total <= 0 || segmentLength > total) return null;
            var ts = new List<double>();
            if (includeEnds) ts.Add(Domain.T0);
            int n = (int)Math.Floor(total / segmentLength + 1e-9);
            for (int i = 1; i <= n; i++)
            {
                double s = segmentLength * i;
                if (s >= total - 1e-9 * total)
                {
                    if (includeEnds && !IsClosed) ts.Add(Domain.T1);
                    break;
                }
                if (LengthParameter(s, out double t)) ts.Add(t);
            }
            return ts.ToArray();
        }

        public double[] DivideByLength(double segmentLength, bool includeEnds, out Point3d[] points)
        {
            double[] ts = DivideByLength(segmentLength, includeEnds);
            points = ts?.Select(PointAt).ToArray();
            return ts;
        }

        // ---- closest point ----

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = ClosestParameter(testPoint);
            return IsValid;
        }

        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = ClosestParameter(testPoint);
            if (maximumDistance > 0 && PointAt(t).DistanceTo(testPoint) > maximumDistance) return false;
            return IsValid;
        }

        internal virtual double ClosestParameter(Point3d testPoint)
        {
            var ts = SampleParameters(SamplesPerSpan * 2);
            int best = 0;
            double bestD = double.MaxValue;
            for (int i = 0; i < ts.Count; i++)
            {
                double d = PointAt(ts[i]).DistanceToSquared(testPoint);
                if (d < bestD) { bestD = d; best = i; }
            }
            double lo = ts[Math.Max(0, best - 1)], hi = ts[Math.Min(ts.Count - 1, best + 1)];
            return MinimiseDistance(testPoint, lo, hi);
        }

        internal double MinimiseDistance(Point3d testPoint, double lo, double hi)
        {
            const double g = 0.6180339887498949;
            double a = lo, b = hi;
            double c = b - g * (b - a), d = a + g * (b - a);
            double fc = PointAt(c).DistanceToSquared(testPoint), fd = PointAt(d).DistanceToSquared(testPoint);
            for (int k = 0; k < 80 && b - a > 1e-14 * Math.Max(1.0, Math.Abs(b)); k++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = PointAt(c).DistanceToSquared(testPoint); }
                else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = PointAt(d).DistanceToSquared(testPoint); }
            }
            double t = 0.5 * (a + b);
            double fl = PointAt(lo).DistanceToSquared(testPoint), fh = PointAt(hi).DistanceToSquared(testPoint), ft = PointAt(t).DistanceToSquared(testPoint);
            if (fl < ft && fl <= fh) return lo;
            if (fh < ft) return hi;
            return t;
        }

        internal double MinimiseDistanceTo(Brep brep, double lo, double hi)
        {
            const double g = 0.6180339887498949;
            double a = lo, b = hi;
            for (int k = 0; k < 60; k++)
            {
                double c = b - g * (b - a), d = a + g * (b - a);
                Point3d pc = PointAt(c), pd = PointAt(d);
                if (brep.ClosestPoint(pc).DistanceTo(pc) < brep.ClosestPoint(pd).DistanceTo(pd)) b = d; else a = c;
            }
            return 0.5 * (a + b);
        }

        // ---- copies and edits ----

        public Curve DuplicateCurve() => (Curve)Duplicate();

        public abstract bool Reverse();

        /// <summary>
        /// This base gives null, so a curve type without its own override has no NURBS form in this
        /// stub; RhinoCommon converts any valid curve.
        /// </summary>
        public virtual NurbsCurve ToNurbsCurve() => null;

        public NurbsCurve ToNurbsCurve(Interval subdomain) => Trim(subdomain)?.ToNurbsCurve();

        // A piece of the curve between two increasing parameters (no seam crossing).
        internal abstract Curve SubCurve(double t0, double t1);

        public Curve Trim(double t0, double t1)
        {
            Interval d = Domain;
            double eps = 1e-12 * Math.Max(1.0, Math.Abs(d.Length));
            if (!RhinoMath.IsValidDouble(t0) || !RhinoMath.IsValidDouble(t1) || Math.Abs(t1 - t0) <= eps) return null;
            t0 = Math.Max(d.T0, Math.Min(d.T1, t0));
            t1 = Math.Max(d.T0, Math.Min(d.T1, t1));
            if (t0 < t1) return Math.Abs(t1 - t0) <= eps ? null : SubCurve(t0, t1);
            if (!IsClosed) return null;
            // Decreasing parameters on a closed curve run across the seam.
            var parts = new List<Curve>();
            if (d.T1 - t0 > eps) parts.Add(SubCurve(t0, d.T1));
            if (t1 - d.T0 > eps) parts.Add(SubCurve(d.T0, t1));
            if (parts.Count == 1) return parts[0];
            return JoinPieces(parts);
        }

        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);

        public Curve Trim(CurveEnd side, double length)
        {
            double total = GetLength();
            if (length < 0 || length * (side == CurveEnd.Both ? 2 : 1) >= total) return null;
            double t0 = Domain.T0, t1 = Domain.T1;
            if (side == CurveEnd.Start || side == CurveEnd.Both) LengthParameter(length, out t0);
            if (side == CurveEnd.End || side == CurveEnd.Both) LengthParameter(total - length, out t1);
            return Trim(t0, t1);
        }

        public Curve[] Split(double t) => Split(new[] { t });

        public Curve[] Split(IEnumerable<double> t)
        {
            Interval d = Domain;
            double eps = 1e-10 * Math.Max(1.0, Math.Abs(d.Length));
            var ts = t.Where(x => x > d.T0 + eps && x < d.T1 - eps).Distinct().OrderBy(x => x).ToList();
            if (ts.Count == 0) return new Curve[0];
            var result = new List<Curve>();
            if (IsClosed)
            {
                for (int i = 1; i < ts.Count; i++) result.Add(SubCurve(ts[i - 1], ts[i]));
                result.Add(Trim(ts[ts.Count - 1], ts[0]));
                return result.Where(c => c != null).ToArray();
            }
            var all = new List<double> { d.T0 };
            all.AddRange(ts);
            all.Add(d.T1);
            for (int i = 1; i < all.Count; i++) result.Add(SubCurve(all[i - 1], all[i]));
            return result.ToArray();
        }

        public virtual bool SetStartPoint(Point3d point) => false;

        public virtual bool SetEndPoint(Point3d point) => false;

        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            double gap = PointAtStart.DistanceTo(PointAtEnd);
            if (tolerance > 0 && gap > tolerance) return false;
            return SetEndPoint(PointAtStart);
        }

        public virtual bool ChangeClosedCurveSeam(double t) => false;

        public virtual Curve[] DuplicateSegments()
        {
            return new[] { DuplicateCurve() };
        }

        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            // The style argument is never read, so every extension here is a straight line along
            // the end tangent; RhinoCommon's Arc and Smooth styles continue the curve along an arc
            // or a smooth extension instead.
            if (IsClosed || length < 0) return null;
            var parts = new List<Curve>();
            if (side == CurveEnd.Start || side == CurveEnd.Both)
                parts.Add(new LineCurve(PointAtStart - TangentAtStart * length, PointAtStart));
            parts.Add(DuplicateCurve());
            if (side == CurveEnd.End || side == CurveEnd.Both)
                parts.Add(new LineCurve(PointAtEnd, PointAtEnd + TangentAtEnd * length));
            return parts.Count == 1 ? parts[0] : JoinPieces(parts);
        }

        // Offsets in the plane; straight pieces meet at sharp corners, arcs stay concentric, other curves are
        // offset point by point through an interpolated curve.
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            // cornerStyle is never read in this stub, so polyline corners always come out sharp
            // whatever style is passed, unlike RhinoCommon's Round, Chamfer and Smooth corners;
            // for other curves the tolerance only gates the planarity test and the arc radius, and
            // the interpolated result is not checked against it.
            if (!IsInPlane(plane, Math.Max(tolerance, RhinoMath.SqrtEpsilon) * 10)) return null;
            if (distance == 0) return new[] { DuplicateCurve() };
            if (TryGetPolyline(out Polyline pl))
            {
                // Short and collinear pieces carry no direction worth offsetting.
                pl.DeleteShortSegments(Math.Max(tolerance, RhinoMath.ZeroTolerance));
                pl.MergeColinearSegments(RhinoMath.SqrtEpsilon, true);
                return OffsetPolyline(pl, plane, distance);
            }
            if (this is ArcCurve ac)
            {
                Arc a = ac.Arc;
                double sign = (a.Plane.ZAxis * plane.ZAxis) >= 0 ? 1 : -1;
                double r = a.Radius + sign * distance;
                if (r <= tolerance) return null;
                a.Radius = r;
                return new Curve[] { new ArcCurve(a) };
            }
            var pts = new List<Point3d>();
            foreach (double t in SampleParameters(SamplesPerSpan))
            {
                Vector3d side = Vector3d.CrossProduct(TangentAt(t), plane.ZAxis);
                if (!side.Unitize()) return null;
                pts.Add(PointAt(t) + side * distance);
            }
            var c = CreateInterpolatedCurve(pts, 3);
            return c == null ? null : new[] { c };
        }

        private static Curve[] OffsetPolyline(Polyline pl, Plane plane, double distance)
        {
            bool closed = pl.IsClosed;
            int n = pl.Count - 1;
            if (n < 1) return null;
            var lines = new Line[n];
            for (int i = 0; i < n; i++)
            {
                Line seg = pl.SegmentAt(i);
                Vector3d side = Vector3d.CrossProduct(seg.Direction, plane.ZAxis);
                if (!side.Unitize()) return null;
                seg.Transform(Geometry.Transform.Translation(side * distance));
                lines[i] = seg;
            }
            var pts = new Point3d[n + 1];
            for (int i = 0; i <= n; i++)
            {
                bool hasPrev = i > 0 || closed, hasNext = i < n || closed;
                Line prev = lines[(i - 1 + n) % n], next = lines[i % n];
                if (!hasPrev) { pts[i] = next.From; continue; }
                if (!hasNext) { pts[i] = prev.To; continue; }
                if (Intersect.Intersection.LineLine(prev, next, out double a, out double b, 0.0, false)
                    && prev.Direction.IsParallelTo(next.Direction, 1e-9) == 0)
                    pts[i] = prev.PointAt(a);
                else
                    pts[i] = next.From;
            }
            if (closed) pts[n] = pts[0];
            // A closed outline offset past its own width folds over (a segment runs backwards): nothing is left, as
            // the host gives no curve.
            if (closed && Enumerable.Range(0, n).Any(i => (pts[i + 1] - pts[i]) * pl.SegmentAt(i).Direction < 0)) return null;
            return new Curve[] { new PolylineCurve(pts) };
        }

        // ---- static constructors ----

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 2.1 * RhinoMath.ZeroTolerance, false);

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        // Chains curves end to end (reversing pieces as needed) into as few curves as possible.
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            if (inputCurves == null) return new Curve[0];
            double tol = Math.Max(joinTolerance, RhinoMath.ZeroTolerance);
            var pool = inputCurves.Where(c => c != null && c.IsValid).Select(c => c.DuplicateCurve()).ToList();
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] };
                pool.RemoveAt(0);
                bool grew = true;
                while (grew && !ChainClosed(chain, tol))
                {
                    grew = false;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        Curve c = pool[i];
                        Point3d end = chain[chain.Count - 1].PointAtEnd, start = chain[0].PointAtStart;
                        if (c.PointAtStart.DistanceTo(end) <= tol) chain.Add(c);
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(end) <= tol) { c.Reverse(); chain.Add(c); }
                        else if (c.PointAtEnd.DistanceTo(start) <= tol) chain.Insert(0, c);
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(start) <= tol) { c.Reverse(); chain.Insert(0, c); }
                        else continue;
                        pool.RemoveAt(i);
                        grew = true;
                        break;
                    }
                }
                result.Add(chain.Count == 1 ? chain[0] : JoinPieces(chain));
            }
            return result.ToArray();
        }

        private static bool ChainClosed(List<Curve> chain, double tol)
        {
            return (chain.Count > 1 || chain[0].IsClosed) && chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol;
        }

        // Pieces already touching end to start become one curve: a polyline when all are straight-edged.
        internal static Curve JoinPieces(IList<Curve> pieces)
        {
            var polylines = new List<Polyline>();
            foreach (Curve c in pieces)
            {
                if (!c.TryGetPolyline(out Polyline p)) { polylines = null; break; }
                polylines.Add(p);
            }
            if (polylines != null)
            {
                var all = new Polyline();
                foreach (Polyline p in polylines)
                {
                    for (int i = 0; i < p.Count; i++)
                    {
                        if (i == 0 && all.Count > 0) { all[all.Count - 1] = 0.5 * (all[all.Count - 1] + p[0]); continue; }
                        all.Add(p[i]);
                    }
                }
                if (all[0].DistanceTo(all[all.Count - 1]) <= RhinoMath.SqrtEpsilon * 100 && all.Count > 3) all[all.Count - 1] = all[0];
                return new PolylineCurve(all);
            }
            var poly = new PolyCurve();
            foreach (Curve c in pieces) poly.AppendSegment(c);
            return poly;
        }

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null || !plane.IsValid) return null;
            Curve c = curve.DuplicateCurve();
            // ArcCurve.Transform refuses transforms that stretch the arc's axes unequally, so
            // projecting an arc curve that is tilted to the plane gives null here, whereas
            // RhinoCommon returns the projected curve.
            if (!c.Transform(Geometry.Transform.PlanarProjection(plane))) return null;
            return c.GetLength() > 0 ? c : null;
        }

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            return NurbsCurve.Interpolate(points, degree);
        }

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
        {
            // The knot style is ignored here and every call interpolates the same way; RhinoCommon
            // builds the curve with the chosen uniform, chord, square-root-chord or periodic
            // knots.
            return NurbsCurve.Interpolate(points, degree);
        }

        // Two straight curves only: an arc of the radius tangent to both, the lines cut back to it. Other curves
        // give nothing, as a failed host fillet does.
        public static Curve[] CreateFilletCurves(Curve curve0, Point3d point0, Curve curve1, Point3d point1, double radius, bool join, bool trim, bool arcExtension, double tolerance, double angleTolerance)
        {
            // arcExtension is never read in this stub, while RhinoCommon uses it to choose how an
            // arc input is extended to meet the fillet.
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            if (curve0 == null || curve1 == null || radius <= 0 || !curve0.IsLinear(tol) || !curve1.IsLinear(tol)) return new Curve[0];
            var l0 = new Line(curve0.PointAtStart, curve0.PointAtEnd);
            var l1 = new Line(curve1.PointAtStart, curve1.PointAtEnd);
            if (!Intersect.Intersection.LineLine(l0, l1, out double a, out double b, 0, false)) return new Curve[0];
            Point3d corner = l0.PointAt(a);
            if (corner.DistanceTo(l1.PointAt(b)) > tol) return new Curve[0];
            // Each line keeps the part on the side of its pick point.
            Point3d far0 = (point0 - corner) * (l0.From - corner) >= (point0 - corner) * (l0.To - corner) ? l0.From : l0.To;
            Point3d far1 = (point1 - corner) * (l1.From - corner) >= (point1 - corner) * (l1.To - corner) ? l1.From : l1.To;
            Vector3d u0 = far0 - corner, u1 = far1 - corner;
            if (!u0.Unitize() || !u1.Unitize()) return new Curve[0];
            double half = 0.5 * Vector3d.VectorAngle(u0, u1);
            if (half <= angleTolerance * 0.5 || Math.PI / 2 - half <= 1e-12) return new Curve[0];
            double d = radius / Math.Tan(half);
            if (d > corner.DistanceTo(far0) + tol || d > corner.DistanceTo(far1) + tol) return new Curve[0];
            Point3d t0 = corner + u0 * d, t1 = corner + u1 * d;
            var arc = new ArcCurve(new Arc(t0, -u0, t1));
            if (!trim) return new Curve[] { arc };
            var pieces = new List<Curve>();
            if (far0.DistanceTo(t0) > tol) pieces.Add(new LineCurve(far0, t0));
            pieces.Add(arc);
            if (t1.DistanceTo(far1) > tol) pieces.Add(new LineCurve(t1, far1));
            return join ? JoinCurves(pieces, tol) : pieces.ToArray();
        }

        internal virtual bool MorphControlPoints(SpaceMorph morph) => false;

        // The first break strictly after t0 (and before t1) where the curve kinks; locus tests also look at the seam
        // of a closed curve when the search reaches the end.
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue;
            Interval d = Domain;
            double eps = 1e-10 * Math.Max(1.0, Math.Abs(d.Length));
            bool positionOnly = continuityType == Continuity.C0_continuous || continuityType == Continuity.C0_locus_continuous;
            bool parametric = continuityType == Continuity.C1_continuous || continuityType == Continuity.C1_locus_continuous
                || continuityType == Continuity.C2_continuous || continuityType == Continuity.C2_locus_continuous;
            foreach (double b in SpanBreaks())
            {
                if (b <= t0 + eps || b >= t1 - eps || b <= d.T0 + eps || b >= d.T1 - eps) continue;
                if (positionOnly) continue;
                if (IsKinkAt(b, parametric)) { t = b; return true; }
            }
            bool locus = continuityType >= Continuity.C0_locus_continuous && continuityType <= Continuity.G2_locus_continuous;
            if (locus && IsClosed && t1 >= d.T1 - eps && t0 < d.T1 - eps)
            {
                Vector3d a = TangentAt(d.T1), b = TangentAt(d.T0);
                if (!positionOnly && a * b < Math.Cos(RhinoMath.DefaultAngleTolerance)) { t = d.T1; return true; }
            }
            return false;
        }

        private bool IsKinkAt(double b, bool parametric)
        {
            Interval d = Domain;
            double h = Math.Max(1e-9, Math.Abs(d.Length) * 1e-7);
            Vector3d left = FirstDerivative(b - h), right = FirstDerivative(b + h);
            if (parametric && (left - right).Length > 1e-6 * Math.Max(left.Length, right.Length)) return true;
            left.Unitize(); right.Unitize();
            return left * right < Math.Cos(RhinoMath.DefaultAngleTolerance);
        }

        // A cubic through samples of the curve, kept only when it stays within the tolerance.
        public Curve Fit(int degree, double fitTolerance, double angleTolerance)
        {
            // angleTolerance is never read here, and fitTolerance is only checked at the midpoints
            // between samples; RhinoCommon uses the angle tolerance for kink smoothing.
            var ts = SampleParameters(Math.Max(32, SamplesPerSpan));
            Curve fit = NurbsCurve.Interpolate(ts.Select(PointAt), degree);
            if (fit == null) return null;
            double tol = fitTolerance > 0 ? fitTolerance : RhinoMath.SqrtEpsilon;
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                Point3d p = PointAt(0.5 * (ts[i] + ts[i + 1]));
                fit.ClosestPoint(p, out double s);
                if (fit.PointAt(s).DistanceTo(p) > tol) return null;
            }
            return fit;
        }
    }

    public enum Continuity
    {
        None = 0,
        C0_continuous = 1,
        C1_continuous = 2,
        C2_continuous = 3,
        G1_continuous = 4,
        G2_continuous = 5,
        C0_locus_continuous = 6,
        C1_locus_continuous = 7,
        C2_locus_continuous = 8,
        G1_locus_continuous = 9,
        G2_locus_continuous = 10,
        Cinfinity_continuous = 11,
        Gsmooth_continuous = 12
    }

    public enum CurveKnotStyle
    {
        Uniform = 0,
        Chord = 1,
        ChordSquareRoot = 2,
        UniformPeriodic = 3,
        ChordPeriodic = 4,
        ChordSquareRootPeriodic = 5
    }

    public class LineCurve : Curve
    {
        private Line _line;
        private Interval _domain;

        public LineCurve(Line line) : this(line, 0.0, line.Length) { }

        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }

        public LineCurve(Line line, double t0, double t1)
        {
            _line = line;
            _domain = new Interval(t0, t1);
        }

        public Line Line
        {
            get { return _line; }
            set { _line = value; }
        }

        public override Interval Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        public override bool IsValid => _line.IsValid && _domain.IsIncreasing;
        public override bool IsClosed => false;

        public override Point3d PointAt(double t) => _line.PointAt(_domain.NormalizedParameterAt(t));

        internal override Vector3d FirstDerivative(double t) => _line.Direction / _domain.Length;

        internal override IEnumerable<Point3d> ShapePoints() => new[] { _line.From, _line.To };

        internal override IEnumerable<Point3d> BoundingPoints() => ShapePoints();

        public override double GetLength(Interval subdomain) => _line.Length * Math.Abs(subdomain.Length / _domain.Length);

        internal override bool SolveLength(double length, out double t)
        {
            t = _domain.ParameterAt(length / _line.Length);
            return true;
        }

        internal override double ClosestParameter(Point3d testPoint)
        {
            double s = Math.Max(0, Math.Min(1, _line.ClosestParameter(testPoint)));
            return _domain.ParameterAt(s);
        }

        public override bool IsLinear(double tolerance) => _line.Length > tolerance;

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(new[] { _line.From, _line.To });
            return true;
        }

        public override bool Transform(Transform xform)
        {
            _line.Transform(xform);
            return true;
        }

        public override bool Reverse()
        {
            _line.Flip();
            _domain = new Interval(-_domain.T1, -_domain.T0);
            return true;
        }

        public override bool SetStartPoint(Point3d point)
        {
            _line.From = point;
            return true;
        }

        public override bool SetEndPoint(Point3d point)
        {
            _line.To = point;
            return true;
        }

        internal override Curve SubCurve(double t0, double t1) => new LineCurve(new Line(PointAt(t0), PointAt(t1)), t0, t1);

        public override NurbsCurve ToNurbsCurve()
        {
            NurbsCurve nc = NurbsCurve.CreateFromLine(_line);
            nc.Domain = _domain;
            return nc;
        }

        internal override bool MorphControlPoints(SpaceMorph morph)
        {
            _line = new Line(morph.MorphPoint(_line.From), morph.MorphPoint(_line.To));
            return true;
        }

        public override GeometryBase Duplicate() => new LineCurve(_line, _domain.T0, _domain.T1);
    }

    public class PolylineCurve : Curve
    {
        private List<Point3d> _points;
        private List<double> _params;

        public PolylineCurve() : this(new Point3d[0]) { }

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            _points = points?.ToList() ?? new List<Point3d>();
            _params = Enumerable.Range(0, _points.Count).Select(i => (double)i).ToList();
        }

        public PolylineCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters)
        {
            _points = points.ToList();
            _params = parameters.ToList();
        }

        public int PointCount => _points.Count;
        public int SpanCount => Math.Max(0, _points.Count - 1);

        public Point3d Point(int index) => _points[index];

        public void SetPoint(int index, Point3d point) => _points[index] = point;

        public double Parameter(int index) => _params[index];

        public Polyline ToPolyline() => new Polyline(_points);

        public override bool IsValid => _points.Count >= 2 && GetLength() > 0;

        public override Interval Domain
        {
            get { return _params.Count == 0 ? new Interval(0, 0) : new Interval(_params[0], _params[_params.Count - 1]); }
            set
            {
                Interval old = Domain;
                for (int i = 0; i < _params.Count; i++) _params[i] = value.ParameterAt(old.NormalizedParameterAt(_params[i]));
            }
        }

        public override bool IsClosed => _points.Count >= 4 && _points[0].DistanceTo(_points[_points.Count - 1]) <= RhinoMath.ZeroTolerance && GetLength() > 0;

        private int SegmentIndex(double t)
        {
            int n = _params.Count;
            if (n < 2) return 0;
            int lo = 0, hi = n - 2;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_params[mid] <= t) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        public override Point3d PointAt(double t)
        {
            if (_points.Count == 0) return Point3d.Unset;
            if (_points.Count == 1) return _points[0];
            int i = SegmentIndex(t);
            double a = _params[i], b = _params[i + 1];
            double s = b > a ? (t - a) / (b - a) : 0.0;
            return _points[i] + (_points[i + 1] - _points[i]) * s;
        }

        internal override Vector3d FirstDerivative(double t)
        {
            if (_points.Count < 2) return Vector3d.Zero;
            int i = SegmentIndex(t);
            // At a vertex the derivative is taken from the following segment, except at the end.
            double span = _params[i + 1] - _params[i];
            return span > 0 ? (_points[i + 1] - _points[i]) / span : Vector3d.Zero;
        }

        internal override double[] SpanBreaks() => _params.ToArray();

        internal override int SamplesPerSpan => 1;

        internal override IEnumerable<Point3d> ShapePoints() => _points;

        internal override IEnumerable<Point3d> BoundingPoints() => _points;

        public override double GetLength(Interval subdomain)
        {
            double a = Math.Min(subdomain.T0, subdomain.T1), b = Math.Max(subdomain.T0, subdomain.T1);
            double len = 0;
            for (int i = 1; i < _points.Count; i++)
            {
                double s0 = Math.Max(a, _params[i - 1]), s1 = Math.Min(b, _params[i]);
                double span = _params[i] - _params[i - 1];
                if (s1 <= s0 || span <= 0) continue;
                len += _points[i - 1].DistanceTo(_points[i]) * (s1 - s0) / span;
            }
            return len;
        }

        internal override bool SolveLength(double length, out double t)
        {
            double acc = 0;
            for (int i = 1; i < _points.Count; i++)
            {
                double seg = _points[i - 1].DistanceTo(_points[i]);
                if (acc + seg >= length && seg > 0)
                {
                    t = _params[i - 1] + (_params[i] - _params[i - 1]) * (length - acc) / seg;
                    return true;
                }
                acc += seg;
            }
            t = _params[_params.Count - 1];
            return true;
        }

        internal override double ClosestParameter(Point3d testPoint)
        {
            double best = double.MaxValue, bestT = _params.Count > 0 ? _params[0] : 0;
            for (int i = 1; i < _points.Count; i++)
            {
                var seg = new Line(_points[i - 1], _points[i]);
                double s = Math.Max(0, Math.Min(1, seg.ClosestParameter(testPoint)));
                double d = seg.PointAt(s).DistanceToSquared(testPoint);
                if (d < best) { best = d; bestT = _params[i - 1] + s * (_params[i] - _params[i - 1]); }
            }
            return bestT;
        }

        public override bool IsLinear(double tolerance)
        {
            if (_points.Count < 2) return false;
            var line = new Line(_points[0], _points[_points.Count - 1]);
            if (line.Length <= tolerance) return false;
            return _points.All(p => line.DistanceTo(p, true) <= tolerance);
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(_points);
            return true;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            return true;
        }

        public override bool Reverse()
        {
            _points.Reverse();
            _params = _params.Select(p => -p).Reverse().ToList();
            return true;
        }

        public override bool SetStartPoint(Point3d point)
        {
            if (_points.Count == 0) return false;
            _points[0] = point;
            return true;
        }

        public override bool SetEndPoint(Point3d point)
        {
            if (_points.Count == 0) return false;
            _points[_points.Count - 1] = point;
            return true;
        }

        internal override Curve SubCurve(double t0, double t1)
        {
            var pts = new List<Point3d> { PointAt(t0) };
            var ps = new List<double> { t0 };
            double eps = 1e-12 * Math.Max(1.0, Math.Abs(t1 - t0));
            for (int i = 0; i < _params.Count; i++)
                if (_params[i] > t0 + eps && _params[i] < t1 - eps) { pts.Add(_points[i]); ps.Add(_params[i]); }
            pts.Add(PointAt(t1));
            ps.Add(t1);
            if (pts.Count == 2) return new LineCurve(new Line(pts[0], pts[1]), t0, t1);
            return new PolylineCurve(pts, ps);
        }

        public override bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            Interval d = Domain;
            if (t <= d.T0 || t >= d.T1) return true;
            var a = (PolylineCurve)SubCurveAsPolyline(t, d.T1);
            var b = (PolylineCurve)SubCurveAsPolyline(d.T0, t);
            var pts = a._points.Concat(b._points.Skip(1)).ToList();
            double shift = d.T1 - d.T0;
            var ps = a._params.Concat(b._params.Skip(1).Select(p => p + shift)).ToList();
            _points = pts;
            _params = ps;
            return true;
        }

        private Curve SubCurveAsPolyline(double t0, double t1)
        {
            Curve c = SubCurve(t0, t1);
            if (c is LineCurve lc) return new PolylineCurve(new[] { lc.Line.From, lc.Line.To }, new[] { t0, t1 });
            return c;
        }

        public override Curve[] DuplicateSegments()
        {
            var segs = new List<Curve>();
            for (int i = 1; i < _points.Count; i++)
                if (_points[i - 1].DistanceTo(_points[i]) > 0) segs.Add(new LineCurve(new Line(_points[i - 1], _points[i]), _params[i - 1], _params[i]));
            return segs.ToArray();
        }

        public override NurbsCurve ToNurbsCurve()
        {
            if (_points.Count < 2) return null;
            return new NurbsCurve(1, _points.Select(p => new Point4d(p.X, p.Y, p.Z, 1.0)).ToArray(), _params.ToArray());
        }

        internal override bool MorphControlPoints(SpaceMorph morph)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = morph.MorphPoint(_points[i]);
            return true;
        }

        public override GeometryBase Duplicate() => new PolylineCurve(_points, _params);
    }

    public class ArcCurve : Curve
    {
        private Arc _arc;
        private Interval _domain;

        public ArcCurve(Arc arc) : this(arc, arc.AngleDomain.T0, arc.AngleDomain.T1) { }

        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }

        public ArcCurve(Arc arc, double t0, double t1)
        {
            _arc = arc;
            _domain = new Interval(t0, t1);
        }

        public Arc Arc => _arc;
        public double Radius => _arc.Radius;
        public bool IsCompleteCircle => _arc.IsCircle;

        public override Interval Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        public override bool IsValid => _arc.IsValid && _domain.IsIncreasing;
        public override bool IsClosed => _arc.IsCircle;

        private double Angle(double t) => _arc.AngleDomain.ParameterAt(_domain.NormalizedParameterAt(t));

        public override Point3d PointAt(double t) => _arc.PointAt(Angle(t));

        internal override Vector3d FirstDerivative(double t)
        {
            double a = Angle(t), k = _arc.Angle / _domain.Length * _arc.Radius;
            return (-Math.Sin(a) * _arc.Plane.XAxis + Math.Cos(a) * _arc.Plane.YAxis) * k;
        }

        internal override double[] SpanBreaks()
        {
            int n = Math.Max(1, (int)Math.Ceiling(_arc.Angle / (Math.PI / 4)));
            return Enumerable.Range(0, n + 1).Select(i => _domain.ParameterAt(i / (double)n)).ToArray();
        }

        internal override int SamplesPerSpan => 4;

        public override double GetLength(Interval subdomain) => _arc.Length * Math.Abs(subdomain.Length / _domain.Length);

        internal override bool SolveLength(double length, out double t)
        {
            t = _domain.ParameterAt(length / _arc.Length);
            return true;
        }

        internal override double ClosestParameter(Point3d testPoint)
        {
            double a = _arc.ClosestParameter(testPoint);
            return _domain.ParameterAt(_arc.AngleDomain.NormalizedParameterAt(a));
        }

        public override bool IsLinear(double tolerance) => false;

        public override bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = _arc;
            return true;
        }

        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = _arc.Plane;
            return plane.IsValid;
        }

        // Only rigid motions and uniform scales keep an arc an arc.
        public override bool Transform(Transform xform)
        {
            Vector3d x = _arc.Plane.XAxis, y = _arc.Plane.YAxis, z = _arc.Plane.ZAxis;
            x.Transform(xform); y.Transform(xform); z.Transform(xform);
            double lx = x.Length, ly = y.Length, lz = z.Length;
            if (Math.Abs(lx - ly) > 1e-9 * lx || Math.Abs(lx - lz) > 1e-9 * lx || Math.Abs(x * y) > 1e-9 * lx * ly) return false;
            Arc a = _arc;
            if (!a.Transform(xform)) return false;
            _arc = a;
            return true;
        }

        public override bool Reverse()
        {
            _arc.Reverse();
            _domain = new Interval(-_domain.T1, -_domain.T0);
            return true;
        }

        internal override Curve SubCurve(double t0, double t1)
        {
            var a = new Arc(new Circle(_arc.Plane, _arc.Radius), new Interval(Angle(t0), Angle(t1)));
            return new ArcCurve(a, t0, t1);
        }

        public override bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            double a = Angle(t);
            Plane p = _arc.Plane;
            p.Rotate(a, p.ZAxis);
            _arc = new Arc(p, _arc.Radius, 2 * Math.PI);
            return true;
        }

        public override NurbsCurve ToNurbsCurve()
        {
            NurbsCurve nc = NurbsCurve.CreateFromArc(_arc);
            nc.Domain = _domain;
            return nc;
        }

        public override GeometryBase Duplicate() => new ArcCurve(_arc, _domain.T0, _domain.T1);
    }

    // A chain of curves joined end to start; its domain runs through the segments in order.
    public class PolyCurve : Curve
    {
        private readonly List<Curve> _segments = new List<Curve>();
        private readonly List<double> _breaks = new List<double> { 0.0 };

        public int SegmentCount => _segments.Count;

        public bool Append(Curve curve) => AppendSegment(curve);

        internal bool AppendSegment(Curve curve)
        {
            if (curve == null) return false;
            if (curve is PolyCurve pc)
            {
                foreach (Curve s in pc._segments) AppendSegment(s.DuplicateCurve());
                return true;
            }
            _segments.Add(curve);
            _breaks.Add(_breaks[_breaks.Count - 1] + Math.Max(1e-12, curve.Domain.Length));
            return true;
        }

        public override Interval Domain
        {
            get { return new Interval(_breaks[0], _breaks[_breaks.Count - 1]); }
            set
            {
                Interval old = Domain;
                for (int i = 0; i < _breaks.Count; i++) _breaks[i] = value.ParameterAt(old.NormalizedParameterAt(_breaks[i]));
            }
        }

        public override bool IsValid => _segments.Count > 0 && _segments.All(s => s.IsValid);

        private int SegmentIndex(double t)
        {
            for (int i = 0; i < _segments.Count - 1; i++)
                if (t < _breaks[i + 1]) return i;
            return _segments.Count - 1;
        }

        private double Local(int i, double t)
        {
            Interval d = _segments[i].Domain;
            return d.ParameterAt((t - _breaks[i]) / (_breaks[i + 1] - _breaks[i]));
        }

        private double Global(int i, double s)
        {
            return _breaks[i] + _segments[i].Domain.NormalizedParameterAt(s) * (_breaks[i + 1] - _breaks[i]);
        }

        public override Point3d PointAt(double t)
        {
            if (_segments.Count == 0) return Point3d.Unset;
            int i = SegmentIndex(t);
            return _segments[i].PointAt(Local(i, t));
        }

        internal override Vector3d FirstDerivative(double t)
        {
            int i = SegmentIndex(t);
            double scale = _segments[i].Domain.Length / (_breaks[i + 1] - _breaks[i]);
            return _segments[i].FirstDerivative(Local(i, t)) * scale;
        }

        internal override double[] SpanBreaks()
        {
            var r = new List<double>();
            for (int i = 0; i < _segments.Count; i++)
            {
                foreach (double s in _segments[i].SpanBreaks())
                {
                    double g = Global(i, s);
                    if (r.Count == 0 || g > r[r.Count - 1]) r.Add(g);
                }
            }
            return r.ToArray();
        }

        internal override int SamplesPerSpan => _segments.Count == 0 ? 1 : _segments.Max(s => s.SamplesPerSpan);

        internal override IEnumerable<Point3d> ShapePoints() => _segments.SelectMany(s => s.ShapePoints());

        internal override IEnumerable<Point3d> BoundingPoints() => _segments.SelectMany(s => s.BoundingPoints());

        internal override double ClosestParameter(Point3d testPoint)
        {
            double best = double.MaxValue, bestT = Domain.T0;
            for (int i = 0; i < _segments.Count; i++)
            {
                double s = _segments[i].ClosestParameter(testPoint);
                double d = _segments[i].PointAt(s).DistanceToSquared(testPoint);
                if (d < best) { best = d; bestT = Global(i, s); }
            }
            return bestT;
        }

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            var all = new Polyline();
            foreach (Curve s in _segments)
            {
                if (!s.TryGetPolyline(out Polyline p)) return false;
                all.AddRange(all.Count == 0 ? p : p.Skip(1));
            }
            polyline = all;
            return true;
        }

        public override bool Transform(Transform xform) => ApplyToSegments(s => s.Transform(xform));

        // A segment that can't take the change itself takes it as a NURBS curve.
        private bool ApplyToSegments(Func<Curve, bool> change)
        {
            for (int i = 0; i < _segments.Count; i++)
            {
                if (change(_segments[i])) continue;
                NurbsCurve nc = _segments[i].ToNurbsCurve();
                if (nc == null || !change(nc)) return false;
                _segments[i] = nc;
            }
            return true;
        }

        public override bool Reverse()
        {
            var segs = _segments.ToList();
            segs.Reverse();
            var lens = new List<double>();
            for (int i = _segments.Count - 1; i >= 0; i--) lens.Add(_breaks[i + 1] - _breaks[i]);
            double end = _breaks[_breaks.Count - 1];
            _segments.Clear();
            _breaks.Clear();
            _breaks.Add(-end);
            for (int i = 0; i < segs.Count; i++)
            {
                segs[i].Reverse();
                _segments.Add(segs[i]);
                _breaks.Add(_breaks[i] + lens[i]);
            }
            return true;
        }

        public override bool SetStartPoint(Point3d point) => _segments.Count > 0 && _segments[0].SetStartPoint(point);

        public override bool SetEndPoint(Point3d point) => _segments.Count > 0 && _segments[_segments.Count - 1].SetEndPoint(point);

        internal override Curve SubCurve(double t0, double t1)
        {
            var parts = new List<Curve>();
            for (int i = 0; i < _segments.Count; i++)
            {
                double a = Math.Max(t0, _breaks[i]), b = Math.Min(t1, _breaks[i + 1]);
                if (b - a <= 1e-12 * Math.Max(1.0, Math.Abs(b))) continue;
                if (a == _breaks[i] && b == _breaks[i + 1]) parts.Add(_segments[i].DuplicateCurve());
                else parts.Add(_segments[i].SubCurve(Local(i, a), Local(i, b)));
            }
            if (parts.Count == 0) return null;
            if (parts.Count == 1) return parts[0];
            var pc = new PolyCurve();
            foreach (Curve c in parts) pc.AppendSegment(c);
            pc.Domain = new Interval(t0, t1);
            return pc;
        }

        public override bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            Interval d = Domain;
            if (t <= d.T0 || t >= d.T1) return true;
            var a = SubCurve(t, d.T1);
            var b = SubCurve(d.T0, t);
            _segments.Clear();
            _breaks.Clear();
            _breaks.Add(0.0);
            AppendSegment(a);
            AppendSegment(b);
            Domain = new Interval(t, t + d.Length);
            return true;
        }

        public override Curve[] DuplicateSegments()
        {
            return _segments.SelectMany(s => s.DuplicateSegments()).ToArray();
        }

        public Curve[] Explode() => _segments.Select(s => s.DuplicateCurve()).ToArray();

        public override NurbsCurve ToNurbsCurve()
        {
            var pieces = _segments.Select(s => s.ToNurbsCurve()).ToList();
            if (pieces.Any(p => p == null)) return null;
            NurbsCurve joined = NurbsCurve.JoinNurbs(pieces);
            if (joined != null) joined.Domain = Domain;
            return joined;
        }

        internal override bool MorphControlPoints(SpaceMorph morph) => ApplyToSegments(s => s.MorphControlPoints(morph));

        public override GeometryBase Duplicate()
        {
            var pc = new PolyCurve();
            foreach (Curve s in _segments) pc.AppendSegment(s.DuplicateCurve());
            pc.Domain = Domain;
            return pc;
        }
    }
}
