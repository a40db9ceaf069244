// Stand-in for Rhino (RhinoCommon): NURBS curves and surfaces evaluated by de Boor's basis recursion, with knot insertion, splitting and interpolation, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    // Homogeneous point: the Euclidean location is (X, Y, Z) / W.
    public struct Point4d
    {
        public Point4d(double x, double y, double z, double w)
        {
            X = x; Y = y; Z = z; W = w;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double W { get; set; }

        internal Point3d Euclidean => W != 0 ? new Point3d(X / W, Y / W, Z / W) : new Point3d(X, Y, Z);

        internal static Point4d FromPoint(Point3d p, double w) => new Point4d(p.X * w, p.Y * w, p.Z * w, w);

        internal static Point4d Lerp(Point4d a, Point4d b, double t)
        {
            return new Point4d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, a.W + (b.W - a.W) * t);
        }

        internal Point4d Scaled(double s) => new Point4d(X * s, Y * s, Z * s, W * s);

        internal Point4d Transformed(Transform m)
        {
            return new Point4d(
                m.M00 * X + m.M01 * Y + m.M02 * Z + m.M03 * W,
                m.M10 * X + m.M11 * Y + m.M12 * Z + m.M13 * W,
                m.M20 * X + m.M21 * Y + m.M22 * Z + m.M23 * W,
                m.M30 * X + m.M31 * Y + m.M32 * Z + m.M33 * W);
        }
    }

    public struct ControlPoint
    {
        public ControlPoint(Point3d pt)
        {
            Location = pt; Weight = 1.0;
        }

        public ControlPoint(Point3d pt, double weight)
        {
            Location = pt; Weight = weight;
        }

        public ControlPoint(double x, double y, double z) : this(new Point3d(x, y, z)) { }

        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }

    // Basis functions and knot operations on full (clamped) knot vectors of length count + degree + 1.
    internal static class NurbsMath
    {
        public static int FindSpan(int count, int degree, double t, double[] knots)
        {
            if (t >= knots[count]) return count - 1;
            if (t <= knots[degree]) return degree;
            int lo = degree, hi = count;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (t < knots[mid]) hi = mid; else lo = mid;
            }
            return lo;
        }

        public static double[] BasisFunctions(int span, double t, int degree, double[] knots)
        {
            var n = new double[degree + 1];
            var left = new double[degree + 1];
            var right = new double[degree + 1];
            n[0] = 1.0;
            for (int j = 1; j <= degree; j++)
            {
                left[j] = t - knots[span + 1 - j];
                right[j] = knots[span + j] - t;
                double saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    double denom = right[r + 1] + left[j - r];
                    double temp = denom == 0 ? 0 : n[r] / denom;
                    n[r] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                n[j] = saved;
            }
            return n;
        }

        public static Point4d Evaluate(int degree, double[] knots, IList<Point4d> cps, double t)
        {
            int span = FindSpan(cps.Count, degree, t, knots);
            double[] n = BasisFunctions(span, t, degree, knots);
            double x = 0, y = 0, z = 0, w = 0;
            for (int j = 0; j <= degree; j++)
            {
                Point4d p = cps[span - degree + j];
                x += n[j] * p.X; y += n[j] * p.Y; z += n[j] * p.Z; w += n[j] * p.W;
            }
            return new Point4d(x, y, z, w);
        }

        public static int Multiplicity(double[] knots, double t)
        {
            return knots.Count(k => k == t);
        }

        // Inserts t once; returns the new knots and control points.
        public static void InsertKnot(int degree, ref double[] knots, ref Point4d[] cps, double t)
        {
            int n = cps.Length;
            int k = FindSpan(n, degree, t, knots);
            int s = Multiplicity(knots, t);
            var q = new Point4d[n + 1];
            for (int i = 0; i <= k - degree; i++) q[i] = cps[i];
            for (int i = k - s; i < n; i++) q[i + 1] = cps[i];
            for (int i = Math.Max(1, k - degree + 1); i <= k - s; i++)
            {
                double denom = knots[i + degree] - knots[i];
                double a = denom == 0 ? 0 : (t - knots[i]) / denom;
                q[i] = Point4d.Lerp(cps[i - 1], cps[i], a);
            }
            var u = new double[knots.Length + 1];
            for (int i = 0; i <= k; i++) u[i] = knots[i];
            u[k + 1] = t;
            for (int i = k + 1; i < knots.Length; i++) u[i + 1] = knots[i];
            knots = u;
            cps = q;
        }

        // Splits at an interior parameter into left and right pieces.
        public static void Split(int degree, double[] knots, Point4d[] cps, double t,
            out double[] leftKnots, out Point4d[] leftCps, out double[] rightKnots, out Point4d[] rightCps)
        {
            double[] u = knots;
            Point4d[] p = cps;
            int times = degree - Multiplicity(u, t);
            for (int i = 0; i < times; i++) InsertKnot(degree, ref u, ref p, t);
            int first = Array.IndexOf(u, t);
            leftCps = p.Take(first).ToArray();
            leftKnots = u.Take(first + degree).Concat(new[] { t }).ToArray();
            rightCps = p.Skip(first - 1).ToArray();
            rightKnots = new[] { t }.Concat(u.Skip(first)).ToArray();
        }

        // Clamped knots with uniform spacing over [0, 1] scaled to the given domain.
        public static double[] UniformKnots(int count, int degree, double t0, double t1)
        {
            var u = new double[count + degree + 1];
            int spans = count - degree;
            for (int i = 0; i < u.Length; i++)
            {
                int k = Math.Max(0, Math.Min(spans, i - degree));
                u[i] = t0 + (t1 - t0) * k / spans;
            }
            return u;
        }
    }

    public class NurbsCurve : Curve
    {
        internal int _degree;
        internal Point4d[] _cps;
        internal double[] _knots;

        // rhinoKnots holds count + degree - 1 values (no repeated end knots beyond the degree).
        internal NurbsCurve(int degree, Point4d[] cps, double[] rhinoKnots)
        {
            _degree = degree;
            _cps = cps;
            _knots = new double[rhinoKnots.Length + 2];
            _knots[0] = rhinoKnots[0];
            Array.Copy(rhinoKnots, 0, _knots, 1, rhinoKnots.Length);
            _knots[_knots.Length - 1] = rhinoKnots[rhinoKnots.Length - 1];
        }

        internal NurbsCurve(int degree, double[] fullKnots, Point4d[] cps)
        {
            _degree = degree;
            _cps = cps;
            _knots = fullKnots;
        }

        public NurbsCurve(int degree, int pointCount) : this(3, false, degree + 1, pointCount) { }

        /// <summary>
        /// The dimension and rational arguments are ignored here, so every control point starts at
        /// weight 1 and no 2-D or rational flag is stored. Rhino keeps both settings.
        /// </summary>
        public NurbsCurve(int dimension, bool rational, int order, int pointCount)
        {
            _degree = order - 1;
            _cps = Enumerable.Repeat(new Point4d(0, 0, 0, 1), pointCount).ToArray();
            _knots = NurbsMath.UniformKnots(pointCount, _degree, 0, 1);
        }

        public int Degree => _degree;
        /// <summary>
        /// This is worked out from the current weights, so a curve created as rational still
        /// reports false while all its weights are 1. Rhino returns the curve's stored rational
        /// flag instead.
        /// </summary>
        public bool IsRational => _cps.Any(p => Math.Abs(p.W - 1.0) > 1e-12);
        public int SpanCount => _knots.Distinct().Count() - 1;
        public NurbsCurvePointList Points => new NurbsCurvePointList(this);
        public NurbsCurveKnotList Knots => new NurbsCurveKnotList(this);

        public override Interval Domain
        {
            get { return new Interval(_knots[_degree], _knots[_cps.Length]); }
            set
            {
                Interval old = Domain;
                if (!value.IsIncreasing || !old.IsIncreasing) return;
                for (int i = 0; i < _knots.Length; i++) _knots[i] = value.ParameterAt(old.NormalizedParameterAt(_knots[i]));
            }
        }

        /// <summary>
        /// This stub checks only the point count, the degree and an increasing domain. Rhino's
        /// IsValid also checks the knot vector itself.
        /// </summary>
        public override bool IsValid => _cps.Length > _degree && _degree >= 1 && Domain.IsIncreasing;

        public override Point3d PointAt(double t) => NurbsMath.Evaluate(_degree, _knots, _cps, t).Euclidean;

        internal override double[] SpanBreaks()
        {
            Interval d = Domain;
            return _knots.Where(k => k >= d.T0 && k <= d.T1).Distinct().ToArray();
        }

        internal override int SamplesPerSpan => _degree == 1 ? 1 : 8;

        internal override IEnumerable<Point3d> ShapePoints() => _cps.Select(p => p.Euclidean);

        internal override IEnumerable<Point3d> BoundingPoints() => _degree == 1 ? ShapePoints() : base.BoundingPoints();

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            // Only degree-1 curves count as polylines in this stub. Rhino also returns true for a
            // higher-degree curve whose spans are straight. JoinNurbs and ElevateStraight rely on
            // this method, so such curves make both return null here.
            if (_degree != 1) return false;
            polyline = new Polyline(_cps.Select(p => p.Euclidean));
            return true;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _cps.Length; i++) _cps[i] = _cps[i].Transformed(xform);
            return true;
        }

        public override bool Reverse()
        {
            Array.Reverse(_cps);
            _knots = _knots.Select(k => -k).Reverse().ToArray();
            return true;
        }

        public override bool SetStartPoint(Point3d point)
        {
            _cps[0] = Point4d.FromPoint(point, _cps[0].W);
            return true;
        }

        public override bool SetEndPoint(Point3d point)
        {
            int n = _cps.Length - 1;
            _cps[n] = Point4d.FromPoint(point, _cps[n].W);
            return true;
        }

        internal override Curve SubCurve(double t0, double t1)
        {
            double[] u = _knots;
            Point4d[] p = _cps;
            Interval d = Domain;
            double eps = 1e-14 * Math.Max(1.0, Math.Abs(d.Length));
            if (t1 < d.T1 - eps)
            {
                NurbsMath.Split(_degree, u, p, t1, out u, out p, out _, out _);
            }
            if (t0 > d.T0 + eps)
            {
                NurbsMath.Split(_degree, u, p, t0, out _, out _, out u, out p);
            }
            return new NurbsCurve(_degree, (double[])u.Clone(), (Point4d[])p.Clone());
        }

        public override bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            Interval d = Domain;
            if (t <= d.T0 || t >= d.T1) return true;
            var a = (NurbsCurve)SubCurve(t, d.T1);
            var b = (NurbsCurve)SubCurve(d.T0, t);
            NurbsCurve j = JoinNurbs(new List<NurbsCurve> { a, b });
            if (j == null) return false;
            j.Domain = new Interval(t, t + d.Length);
            _cps = j._cps;
            _knots = j._knots;
            return true;
        }

        public override Curve[] DuplicateSegments()
        {
            if (_degree == 1)
            {
                var pts = _cps.Select(p => p.Euclidean).ToList();
                var segs = new List<Curve>();
                for (int i = 1; i < pts.Count; i++)
                    if (pts[i - 1].DistanceTo(pts[i]) > 0) segs.Add(new LineCurve(pts[i - 1], pts[i]));
                return segs.ToArray();
            }
            return base.DuplicateSegments();
        }

        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();

        public double[] GrevilleParameters()
        {
            var g = new double[_cps.Length];
            for (int i = 0; i < g.Length; i++)
            {
                double s = 0;
                for (int k = 1; k <= _degree; k++) s += _knots[i + k];
                g[i] = s / _degree;
            }
            return g;
        }

        internal override bool MorphControlPoints(SpaceMorph morph)
        {
            for (int i = 0; i < _cps.Length; i++) _cps[i] = Point4d.FromPoint(morph.MorphPoint(_cps[i].Euclidean), _cps[i].W);
            return true;
        }

        public override GeometryBase Duplicate() => new NurbsCurve(_degree, (double[])_knots.Clone(), (Point4d[])_cps.Clone());

        /// <summary>
        /// The periodic argument is ignored, so the result is always an open clamped curve. Rhino
        /// builds a periodic curve when the argument is true.
        /// </summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var pts = points?.ToList();
            if (pts == null || pts.Count < 2) return null;
            int p = Math.Max(1, Math.Min(degree, pts.Count - 1));
            var cps = pts.Select(q => new Point4d(q.X, q.Y, q.Z, 1)).ToArray();
            return new NurbsCurve(p, NurbsMath.UniformKnots(cps.Length, p, 0, cps.Length - p), cps);
        }

        public static NurbsCurve CreateFromLine(Line line)
        {
            var cps = new[] { Point4d.FromPoint(line.From, 1), Point4d.FromPoint(line.To, 1) };
            return new NurbsCurve(1, new double[] { 0, 0, line.Length, line.Length }, cps);
        }

        public static NurbsCurve CreateFromPolyline(Polyline polyline)
        {
            var cps = polyline.Select(q => Point4d.FromPoint(q, 1)).ToArray();
            var rk = Enumerable.Range(0, cps.Length).Select(i => (double)i).ToArray();
            return new NurbsCurve(1, cps, rk);
        }

        // Rational quadratic pieces of at most a quarter turn each.
        public static NurbsCurve CreateFromArc(Arc arc)
        {
            int m = Math.Max(1, (int)Math.Ceiling(arc.Angle / (Math.PI / 2) - 1e-9));
            double step = arc.Angle / m, w = Math.Cos(step / 2);
            var cps = new List<Point4d>();
            var rk = new List<double>();
            for (int i = 0; i < m; i++)
            {
                double a0 = arc.StartAngle + i * step, am = a0 + step / 2;
                if (i == 0) { cps.Add(Point4d.FromPoint(arc.PointAt(a0), 1)); rk.Add(a0); rk.Add(a0); }
                Point3d mid = arc.Plane.PointAt(arc.Radius / w * Math.Cos(am), arc.Radius / w * Math.Sin(am));
                cps.Add(Point4d.FromPoint(mid, w));
                cps.Add(Point4d.FromPoint(arc.PointAt(a0 + step), 1));
                rk.Add(a0 + step); rk.Add(a0 + step);
            }
            return new NurbsCurve(2, cps.ToArray(), rk.ToArray());
        }

        // Global interpolation through the points, chord-length parameters, averaged knots.
        internal static Curve Interpolate(IEnumerable<Point3d> points, int degree)
        {
            var pts = points?.Where(p => p.IsValid).ToList();
            if (pts == null || pts.Count < 2) return null;
            var clean = new List<Point3d> { pts[0] };
            foreach (Point3d p in pts.Skip(1))
                if (p.DistanceTo(clean[clean.Count - 1]) > RhinoMath.ZeroTolerance) clean.Add(p);
            pts = clean;
            int n = pts.Count;
            if (n < 2) return null;
            int deg = Math.Max(1, Math.Min(degree, n - 1));
            var u = new double[n];
            for (int i = 1; i < n; i++) u[i] = u[i - 1] + pts[i].DistanceTo(pts[i - 1]);
            return InterpolateAt(pts, u, deg, out double[] knots, out Point4d[] cps) ? new NurbsCurve(deg, knots, cps) : null;
        }

        // Control points through the points at the given parameters, with knots averaged from them.
        internal static bool InterpolateAt(IList<Point3d> pts, double[] u, int deg, out double[] knots, out Point4d[] cps)
        {
            int n = pts.Count;
            double total = u[n - 1];
            knots = new double[n + deg + 1];
            cps = null;
            for (int i = 0; i <= deg; i++) { knots[i] = u[0]; knots[n + i] = total; }
            for (int j = 1; j < n - deg; j++)
            {
                double s = 0;
                for (int i = j; i < j + deg; i++) s += u[i];
                knots[j + deg] = s / deg;
            }
            var a = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                int span = NurbsMath.FindSpan(n, deg, u[i], knots);
                double[] b = NurbsMath.BasisFunctions(span, u[i], deg, knots);
                for (int j = 0; j <= deg; j++) a[i, span - deg + j] = b[j];
            }
            var rhs = new double[n, 3];
            for (int i = 0; i < n; i++) { rhs[i, 0] = pts[i].X; rhs[i, 1] = pts[i].Y; rhs[i, 2] = pts[i].Z; }
            if (!Solve(a, rhs, n)) return false;
            cps = new Point4d[n];
            for (int i = 0; i < n; i++) cps[i] = new Point4d(rhs[i, 0], rhs[i, 1], rhs[i, 2], 1);
            return true;
        }

        // Gaussian elimination with partial pivoting, three right-hand sides, in place.
        private static bool Solve(double[,] a, double[,] b, int n)
        {
            for (int c = 0; c < n; c++)
            {
                int piv = c;
                for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-14) return false;
                if (piv != c)
                {
                    for (int j = 0; j < n; j++) { double t = a[c, j]; a[c, j] = a[piv, j]; a[piv, j] = t; }
                    for (int j = 0; j < 3; j++) { double t = b[c, j]; b[c, j] = b[piv, j]; b[piv, j] = t; }
                }
                for (int r = 0; r < n; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    double f = a[r, c] / a[c, c];
                    for (int j = c; j < n; j++) a[r, j] -= f * a[c, j];
                    for (int j = 0; j < 3; j++) b[r, j] -= f * b[c, j];
                }
            }
            for (int r = 0; r < n; r++)
                for (int j = 0; j < 3; j++) b[r, j] /= a[r, r];
            return true;
        }

        // Pieces meeting end to start joined into one curve; straight degree-1 pieces are raised to the common degree.
        internal static NurbsCurve JoinNurbs(IList<NurbsCurve> pieces)
        {
            if (pieces.Count == 0) return null;
            int p = pieces.Max(c => c._degree);
            var list = new List<NurbsCurve>();
            foreach (NurbsCurve c in pieces)
            {
                if (c._degree == p) { list.Add(c); continue; }
                if (!c.TryGetPolyline(out Polyline pl)) return null;
                for (int i = 0; i + 1 < pl.Count; i++)
                {
                    var cps = new Point4d[p + 1];
                    for (int k = 0; k <= p; k++) cps[k] = Point4d.FromPoint(pl[i] + (pl[i + 1] - pl[i]) * ((double)k / p), 1);
                    double len = Math.Max(1e-12, pl[i].DistanceTo(pl[i + 1]));
                    var u = Enumerable.Repeat(0.0, p + 1).Concat(Enumerable.Repeat(len, p + 1)).ToArray();
                    list.Add(new NurbsCurve(p, u, cps));
                }
            }
            var knots = list[0]._knots.ToList();
            var points = list[0]._cps.ToList();
            for (int i = 1; i < list.Count; i++)
            {
                NurbsCurve c = list[i];
                double shift = knots[knots.Count - 1] - c._knots[0];
                double scale = c._cps[0].W != 0 ? points[points.Count - 1].W / c._cps[0].W : 1.0;
                knots.RemoveAt(knots.Count - 1);
                knots.AddRange(c._knots.Skip(p + 1).Select(k => k + shift));
                points.AddRange(c._cps.Skip(1).Select(q => q.Scaled(scale)));
            }
            return new NurbsCurve(p, knots.ToArray(), points.ToArray());
        }
    }

    public class NurbsSurface : Surface
    {
        internal int _degreeU, _degreeV;
        internal Point4d[,] _cps;
        internal double[] _knotsU, _knotsV;

        internal NurbsSurface(int degreeU, int degreeV, double[] knotsU, double[] knotsV, Point4d[,] cps)
        {
            _degreeU = degreeU; _degreeV = degreeV; _knotsU = knotsU; _knotsV = knotsV; _cps = cps;
        }

        /// <summary>
        /// As with the curve constructor, dimension and isRational are ignored and every weight
        /// starts at 1. Rhino stores the rational setting.
        /// </summary>
        public static NurbsSurface Create(int dimension, bool isRational, int order0, int order1, int controlPointCount0, int controlPointCount1)
        {
            var cps = new Point4d[controlPointCount0, controlPointCount1];
            for (int i = 0; i < controlPointCount0; i++)
                for (int j = 0; j < controlPointCount1; j++) cps[i, j] = new Point4d(0, 0, 0, 1);
            return new NurbsSurface(order0 - 1, order1 - 1,
                NurbsMath.UniformKnots(controlPointCount0, order0 - 1, 0, 1), NurbsMath.UniformKnots(controlPointCount1, order1 - 1, 0, 1), cps);
        }

        public static NurbsSurface CreateFromCorners(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4)
        {
            var cps = new Point4d[2, 2];
            cps[0, 0] = Point4d.FromPoint(corner1, 1);
            cps[1, 0] = Point4d.FromPoint(corner2, 1);
            cps[1, 1] = Point4d.FromPoint(corner3, 1);
            cps[0, 1] = Point4d.FromPoint(corner4, 1);
            double lu = Math.Max(corner1.DistanceTo(corner2), 1e-12), lv = Math.Max(corner1.DistanceTo(corner4), 1e-12);
            return new NurbsSurface(1, 1, new double[] { 0, 0, lu, lu }, new double[] { 0, 0, lv, lv }, cps);
        }

        public static NurbsSurface CreateFromCorners(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            return CreateFromCorners(corner1, corner2, corner3, corner4);
        }

        // Ruled surface between two curves brought to one degree and one knot vector.
        internal static NurbsSurface CreateRuled(Curve curveA, Curve curveB)
        {
            NurbsCurve a = curveA.ToNurbsCurve(), b = curveB.ToNurbsCurve();
            if (a == null || b == null) return null;
            a.Domain = new Interval(0, 1);
            b.Domain = new Interval(0, 1);
            int p = Math.Max(a._degree, b._degree);
            if (a._degree < p) a = ElevateStraight(a, p);
            if (b._degree < p) b = ElevateStraight(b, p);
            if (a == null || b == null) return null;
            a.Domain = new Interval(0, 1);
            b.Domain = new Interval(0, 1);
            var interior = a._knots.Concat(b._knots).Where(k => k > 0 && k < 1).Distinct().ToList();
            foreach (double k in interior)
            {
                int m = Math.Max(NurbsMath.Multiplicity(a._knots, k), NurbsMath.Multiplicity(b._knots, k));
                while (NurbsMath.Multiplicity(a._knots, k) < m) NurbsMath.InsertKnot(p, ref a._knots, ref a._cps, k);
                while (NurbsMath.Multiplicity(b._knots, k) < m) NurbsMath.InsertKnot(p, ref b._knots, ref b._cps, k);
            }
            if (a._cps.Length != b._cps.Length) return null;
            var cps = new Point4d[a._cps.Length, 2];
            for (int i = 0; i < a._cps.Length; i++) { cps[i, 0] = a._cps[i]; cps[i, 1] = b._cps[i]; }
            return new NurbsSurface(a._degree, 1, a._knots, new double[] { 0, 0, 1, 1 }, cps);
        }

        private static NurbsCurve ElevateStraight(NurbsCurve c, int p)
        {
            if (!c.TryGetPolyline(out Polyline pl)) return null;
            var pieces = new List<NurbsCurve>();
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                var cps = new Point4d[p + 1];
                for (int k = 0; k <= p; k++) cps[k] = Point4d.FromPoint(pl[i] + (pl[i + 1] - pl[i]) * ((double)k / p), 1);
                double len = Math.Max(1e-12, pl[i].DistanceTo(pl[i + 1]));
                pieces.Add(new NurbsCurve(p, Enumerable.Repeat(0.0, p + 1).Concat(Enumerable.Repeat(len, p + 1)).ToArray(), cps));
            }
            return NurbsCurve.JoinNurbs(pieces);
        }

        public NurbsSurfacePointList Points => new NurbsSurfacePointList(this);
        public NurbsSurfaceKnotList KnotsU => new NurbsSurfaceKnotList(this, 0);
        public NurbsSurfaceKnotList KnotsV => new NurbsSurfaceKnotList(this, 1);
        /// <summary>
        /// This is worked out from the weights, so a surface created as rational reports false
        /// until some weight differs from 1. Rhino returns the stored flag.
        /// </summary>
        public bool IsRational => _cps.Cast<Point4d>().Any(p => Math.Abs(p.W - 1.0) > 1e-12);

        public override int Degree(int direction) => direction == 0 ? _degreeU : _degreeV;

        public override Interval Domain(int direction)
        {
            return direction == 0
                ? new Interval(_knotsU[_degreeU], _knotsU[_cps.GetLength(0)])
                : new Interval(_knotsV[_degreeV], _knotsV[_cps.GetLength(1)]);
        }

        public override bool SetDomain(int direction, Interval domain)
        {
            if (!domain.IsIncreasing) return false;
            Interval old = Domain(direction);
            double[] k = direction == 0 ? _knotsU : _knotsV;
            for (int i = 0; i < k.Length; i++) k[i] = domain.ParameterAt(old.NormalizedParameterAt(k[i]));
            return true;
        }

        /// <summary>
        /// This stub checks only the control point counts against the degrees. Rhino's IsValid also
        /// checks the knot vectors.
        /// </summary>
        public override bool IsValid => _cps.GetLength(0) > _degreeU && _cps.GetLength(1) > _degreeV;

        public override Point3d PointAt(double u, double v)
        {
            int nu = _cps.GetLength(0), nv = _cps.GetLength(1);
            int su = NurbsMath.FindSpan(nu, _degreeU, u, _knotsU), sv = NurbsMath.FindSpan(nv, _degreeV, v, _knotsV);
            double[] bu = NurbsMath.BasisFunctions(su, u, _degreeU, _knotsU), bv = NurbsMath.BasisFunctions(sv, v, _degreeV, _knotsV);
            double x = 0, y = 0, z = 0, w = 0;
            for (int i = 0; i <= _degreeU; i++)
                for (int j = 0; j <= _degreeV; j++)
                {
                    Point4d p = _cps[su - _degreeU + i, sv - _degreeV + j];
                    double b = bu[i] * bv[j];
                    x += b * p.X; y += b * p.Y; z += b * p.Z; w += b * p.W;
                }
            return new Point4d(x, y, z, w).Euclidean;
        }

        internal override double[] SpanBreaks(int direction)
        {
            Interval d = Domain(direction);
            return (direction == 0 ? _knotsU : _knotsV).Where(k => k >= d.T0 && k <= d.T1).Distinct().ToArray();
        }

        internal override IEnumerable<Point3d> ShapePoints() => _cps.Cast<Point4d>().Select(p => p.Euclidean);

        internal override IEnumerable<Point3d> BoundingPoints() => _degreeU == 1 && _degreeV == 1 ? ShapePoints() : base.BoundingPoints();

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _cps.GetLength(0); i++)
                for (int j = 0; j < _cps.GetLength(1); j++) _cps[i, j] = _cps[i, j].Transformed(xform);
            return true;
        }

        internal void InsertKnot(int direction, double value)
        {
            int nu = _cps.GetLength(0), nv = _cps.GetLength(1);
            if (direction == 0)
            {
                double[] newKnots = null;
                Point4d[,] grid = new Point4d[nu + 1, nv];
                for (int j = 0; j < nv; j++)
                {
                    double[] k = (double[])_knotsU.Clone();
                    var col = Enumerable.Range(0, nu).Select(i => _cps[i, j]).ToArray();
                    NurbsMath.InsertKnot(_degreeU, ref k, ref col, value);
                    for (int i = 0; i <= nu; i++) grid[i, j] = col[i];
                    newKnots = k;
                }
                _knotsU = newKnots; _cps = grid;
            }
            else
            {
                double[] newKnots = null;
                Point4d[,] grid = new Point4d[nu, nv + 1];
                for (int i = 0; i < nu; i++)
                {
                    double[] k = (double[])_knotsV.Clone();
                    var row = Enumerable.Range(0, nv).Select(j => _cps[i, j]).ToArray();
                    NurbsMath.InsertKnot(_degreeV, ref k, ref row, value);
                    for (int j = 0; j <= nv; j++) grid[i, j] = row[j];
                    newKnots = k;
                }
                _knotsV = newKnots; _cps = grid;
            }
        }

        // Boundary and interior iso-curves taken from the control net at a fixed parameter.
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            // direction 0: the curve runs in u at constant v.
            int nu = _cps.GetLength(0), nv = _cps.GetLength(1);
            if (direction == 0)
            {
                int sv = NurbsMath.FindSpan(nv, _degreeV, constantParameter, _knotsV);
                double[] bv = NurbsMath.BasisFunctions(sv, constantParameter, _degreeV, _knotsV);
                var cps = new Point4d[nu];
                for (int i = 0; i < nu; i++)
                {
                    double x = 0, y = 0, z = 0, w = 0;
                    for (int j = 0; j <= _degreeV; j++) { Point4d p = _cps[i, sv - _degreeV + j]; x += bv[j] * p.X; y += bv[j] * p.Y; z += bv[j] * p.Z; w += bv[j] * p.W; }
                    cps[i] = new Point4d(x, y, z, w);
                }
                return new NurbsCurve(_degreeU, (double[])_knotsU.Clone(), cps);
            }
            else
            {
                int su = NurbsMath.FindSpan(nu, _degreeU, constantParameter, _knotsU);
                double[] bu = NurbsMath.BasisFunctions(su, constantParameter, _degreeU, _knotsU);
                var cps = new Point4d[nv];
                for (int j = 0; j < nv; j++)
                {
                    double x = 0, y = 0, z = 0, w = 0;
                    for (int i = 0; i <= _degreeU; i++) { Point4d p = _cps[su - _degreeU + i, j]; x += bu[i] * p.X; y += bu[i] * p.Y; z += bu[i] * p.Z; w += bu[i] * p.W; }
                    cps[j] = new Point4d(x, y, z, w);
                }
                return new NurbsCurve(_degreeV, (double[])_knotsV.Clone(), cps);
            }
        }

        public override NurbsSurface ToNurbsSurface() => (NurbsSurface)Duplicate();

        internal override bool MorphControlPoints(SpaceMorph morph)
        {
            for (int i = 0; i < _cps.GetLength(0); i++)
                for (int j = 0; j < _cps.GetLength(1); j++) _cps[i, j] = Point4d.FromPoint(morph.MorphPoint(_cps[i, j].Euclidean), _cps[i, j].W);
            return true;
        }

        public override GeometryBase Duplicate()
        {
            return new NurbsSurface(_degreeU, _degreeV, (double[])_knotsU.Clone(), (double[])_knotsV.Clone(), (Point4d[,])_cps.Clone());
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        private readonly NurbsCurve _curve;

        internal NurbsCurvePointList(NurbsCurve curve)
        {
            _curve = curve;
        }

        public int Count => _curve._cps.Length;

        public ControlPoint this[int index]
        {
            get
            {
                Point4d p = _curve._cps[index];
                return new ControlPoint(p.Euclidean, p.W);
            }
            set { _curve._cps[index] = Point4d.FromPoint(value.Location, value.Weight); }
        }

        /// <summary>
        /// This overload keeps the weight already stored at the index. Rhino documents the new 4-D
        /// point as (x, y, z, 1.0), which means the weight is reset to 1. The x, y, z overload
        /// below calls this one, so it keeps the old weight too.
        /// </summary>
        public bool SetPoint(int index, Point3d point)
        {
            _curve._cps[index] = Point4d.FromPoint(point, _curve._cps[index].W);
            return true;
        }

        public bool SetPoint(int index, Point3d point, double weight)
        {
            _curve._cps[index] = Point4d.FromPoint(point, weight);
            return true;
        }

        public bool SetPoint(int index, double x, double y, double z) => SetPoint(index, new Point3d(x, y, z));

        public bool GetPoint(int index, out Point3d point)
        {
            point = _curve._cps[index].Euclidean;
            return true;
        }

        public IEnumerator<ControlPoint> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The knots as Rhino lists them: count + degree - 1 values.
    public class NurbsCurveKnotList : IEnumerable<double>
    {
        private readonly NurbsCurve _curve;

        internal NurbsCurveKnotList(NurbsCurve curve)
        {
            _curve = curve;
        }

        public int Count => _curve._knots.Length - 2;

        // The repeated end knots beyond the degree follow the first and last listed knots.
        public double this[int index]
        {
            get { return _curve._knots[index + 1]; }
            set
            {
                _curve._knots[index + 1] = value;
                if (index == 0) _curve._knots[0] = value;
                if (index == Count - 1) _curve._knots[_curve._knots.Length - 1] = value;
            }
        }

        public bool InsertKnot(double value) => InsertKnot(value, 1);

        public bool InsertKnot(double value, int multiplicity)
        {
            if (!_curve.Domain.IncludesParameter(value, true)) return false;
            for (int i = 0; i < multiplicity && NurbsMath.Multiplicity(_curve._knots, value) < _curve._degree; i++)
                NurbsMath.InsertKnot(_curve._degree, ref _curve._knots, ref _curve._cps, value);
            return true;
        }

        public IEnumerator<double> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Unlike Rhino's list of surface control points, this one does not implement
    /// IEnumerable&lt;ControlPoint&gt;, so it can't be looped over with foreach.
    /// </summary>
    public class NurbsSurfacePointList
    {
        private readonly NurbsSurface _surface;

        internal NurbsSurfacePointList(NurbsSurface surface)
        {
            _surface = surface;
        }

        public int CountU => _surface._cps.GetLength(0);
        public int CountV => _surface._cps.GetLength(1);
        public int Count => CountU * CountV;

        public ControlPoint GetControlPoint(int u, int v)
        {
            Point4d p = _surface._cps[u, v];
            return new ControlPoint(p.Euclidean, p.W);
        }

        public bool SetControlPoint(int u, int v, ControlPoint cp)
        {
            _surface._cps[u, v] = Point4d.FromPoint(cp.Location, cp.Weight);
            return true;
        }

        public bool SetControlPoint(int u, int v, Point3d cp) => SetControlPoint(u, v, new ControlPoint(cp, _surface._cps[u, v].W));

        /// <summary>
        /// This keeps the existing weight through SetControlPoint. Rhino documents SetPoint as
        /// storing (x, y, z, 1.0), which resets the weight to 1.
        /// </summary>
        public bool SetPoint(int u, int v, Point3d point) => SetControlPoint(u, v, point);

        public bool GetPoint(int u, int v, out Point3d point)
        {
            point = _surface._cps[u, v].Euclidean;
            return true;
        }
    }

    public class NurbsSurfaceKnotList : IEnumerable<double>
    {
        private readonly NurbsSurface _surface;
        private readonly int _direction;

        internal NurbsSurfaceKnotList(NurbsSurface surface, int direction)
        {
            _surface = surface;
            _direction = direction;
        }

        private double[] Full => _direction == 0 ? _surface._knotsU : _surface._knotsV;
        private int Degree => _direction == 0 ? _surface._degreeU : _surface._degreeV;

        public int Count => Full.Length - 2;

        public double this[int index]
        {
            get { return Full[index + 1]; }
            set
            {
                double[] full = Full;
                full[index + 1] = value;
                if (index == 0) full[0] = value;
                if (index == Count - 1) full[full.Length - 1] = value;
            }
        }

        public bool InsertKnot(double value) => InsertKnot(value, 1);

        public bool InsertKnot(double value, int multiplicity)
        {
            if (!_surface.Domain(_direction).IncludesParameter(value, true)) return false;
            for (int i = 0; i < multiplicity && NurbsMath.Multiplicity(Full, value) < Degree; i++) _surface.InsertKnot(_direction, value);
            return true;
        }

        public IEnumerator<double> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
