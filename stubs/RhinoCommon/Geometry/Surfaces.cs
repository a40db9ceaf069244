// Stand-in for Rhino (RhinoCommon): the surface base class with sampled evaluation, plane surfaces and straight extrusions, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Surface;
        public override bool HasBrepForm => true;

        public abstract Interval Domain(int direction);

        /// <summary>
        /// Any surface that does not override this cannot change its domain in this stub and always
        /// gets false, whereas Rhino's Surface.SetDomain reparameterizes the surface and returns
        /// true when it succeeds.
        /// </summary>
        public virtual bool SetDomain(int direction, Interval domain) => false;

        public abstract Point3d PointAt(double u, double v);

        /// <summary>
        /// Every surface that does not override this reports degree 1 here, whereas Rhino returns
        /// the surface's actual degree in the given direction.
        /// </summary>
        public virtual int Degree(int direction) => 1;

        internal virtual double[] SpanBreaks(int direction)
        {
            Interval d = Domain(direction);
            return new[] { d.T0, d.T1 };
        }

        internal virtual int SamplesPerSpan => 8;

        internal List<double> SampleParameters(int direction, int perSpan)
        {
            var b = SpanBreaks(direction);
            var ts = new List<double> { b[0] };
            for (int i = 1; i < b.Length; i++)
                for (int k = 1; k <= perSpan; k++) ts.Add(b[i - 1] + (b[i] - b[i - 1]) * k / perSpan);
            return ts;
        }

        internal virtual IEnumerable<Point3d> ShapePoints()
        {
            foreach (double u in SampleParameters(0, SamplesPerSpan))
                foreach (double v in SampleParameters(1, SamplesPerSpan)) yield return PointAt(u, v);
        }

        internal override IEnumerable<Point3d> BoundingPoints() => ShapePoints();

        // Partial derivatives by central differences inside the domain.
        internal void Derivatives(double u, double v, out Vector3d du, out Vector3d dv)
        {
            Interval a = Domain(0), b = Domain(1);
            double hu = Math.Max(1e-9, Math.Abs(a.Length) * 1e-6), hv = Math.Max(1e-9, Math.Abs(b.Length) * 1e-6);
            double u0 = Math.Max(a.Min, u - hu), u1 = Math.Min(a.Max, u + hu);
            double v0 = Math.Max(b.Min, v - hv), v1 = Math.Min(b.Max, v + hv);
            du = (PointAt(u1, v) - PointAt(u0, v)) / (u1 - u0);
            dv = (PointAt(u, v1) - PointAt(u, v0)) / (v1 - v0);
        }

        public virtual Vector3d NormalAt(double u, double v)
        {
            Derivatives(u, v, out Vector3d du, out Vector3d dv);
            Vector3d n = Vector3d.CrossProduct(du, dv);
            if (!n.Unitize())
            {
                // Degenerate point (pole): step a little inside the domain.
                Interval a = Domain(0), b = Domain(1);
                double uu = u + (a.Mid - u) * 1e-3, vv = v + (b.Mid - v) * 1e-3;
                Derivatives(uu, vv, out du, out dv);
                n = Vector3d.CrossProduct(du, dv);
                n.Unitize();
            }
            return n;
        }

        public bool FrameAt(double u, double v, out Plane frame)
        {
            Derivatives(u, v, out Vector3d du, out Vector3d dv);
            Vector3d n = NormalAt(u, v);
            Vector3d y = Vector3d.CrossProduct(n, du);
            frame = new Plane(PointAt(u, v), du, y);
            return frame.IsValid;
        }

        public bool Evaluate(double u, double v, int numberDerivatives, out Point3d point, out Vector3d[] derivatives)
        {
            point = PointAt(u, v);
            Derivatives(u, v, out Vector3d du, out Vector3d dv);
            // Only first derivatives are produced, and the result is always true. Asking for two
            // or more still gives just the two vectors here, while Rhino also appends the second
            // derivatives (Suu, Suv, Svv) to the array.
            derivatives = numberDerivatives >= 1 ? new[] { du, dv } : new Vector3d[0];
            return true;
        }

        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var us = SampleParameters(0, SamplesPerSpan * 2);
            var vs = SampleParameters(1, SamplesPerSpan * 2);
            int bi = 0, bj = 0;
            double best = double.MaxValue;
            for (int i = 0; i < us.Count; i++)
                for (int j = 0; j < vs.Count; j++)
                {
                    double d = PointAt(us[i], vs[j]).DistanceToSquared(testPoint);
                    if (d < best) { best = d; bi = i; bj = j; }
                }
            u = us[bi]; v = vs[bj];
            Interval a = Domain(0), b = Domain(1);
            double su = (us[Math.Min(us.Count - 1, bi + 1)] - us[Math.Max(0, bi - 1)]) / 2, sv = (vs[Math.Min(vs.Count - 1, bj + 1)] - vs[Math.Max(0, bj - 1)]) / 2;
            // Gauss-Newton steps on the distance, kept inside the domain.
            for (int k = 0; k < 30; k++)
            {
                Derivatives(u, v, out Vector3d du, out Vector3d dv);
                Vector3d r = PointAt(u, v) - testPoint;
                double a11 = du * du, a12 = du * dv, a22 = dv * dv, b1 = -(r * du), b2 = -(r * dv);
                double det = a11 * a22 - a12 * a12;
                if (Math.Abs(det) < 1e-24) break;
                double stepU = (b1 * a22 - b2 * a12) / det, stepV = (a11 * b2 - a12 * b1) / det;
                stepU = Math.Max(-su, Math.Min(su, stepU));
                stepV = Math.Max(-sv, Math.Min(sv, stepV));
                double nu = Math.Max(a.Min, Math.Min(a.Max, u + stepU)), nv = Math.Max(b.Min, Math.Min(b.Max, v + stepV));
                if (PointAt(nu, nv).DistanceToSquared(testPoint) > r.SquareLength) break;
                u = nu; v = nv;
                if (Math.Abs(stepU) < 1e-14 * Math.Max(1, Math.Abs(a.Length)) && Math.Abs(stepV) < 1e-14 * Math.Max(1, Math.Abs(b.Length))) break;
            }
            return true;
        }

        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);

        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

        // The plane through the surface's middle with its normal there, when every sample lies on it.
        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            Interval a = Domain(0), b = Domain(1);
            Vector3d n = NormalAt(a.Mid, b.Mid);
            Derivatives(a.Mid, b.Mid, out Vector3d du, out _);
            var p = new Plane(PointAt(a.Mid, b.Mid), du, Vector3d.CrossProduct(n, du));
            if (!p.IsValid) return false;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            foreach (Point3d q in ShapePoints())
                if (Math.Abs(p.DistanceTo(q)) > tol) return false;
            plane = p;
            return true;
        }

        public bool IsClosed(int direction)
        {
            Interval d = Domain(direction), o = Domain(1 - direction);
            foreach (double s in SampleParameters(1 - direction, 2))
            {
                Point3d a = direction == 0 ? PointAt(d.T0, s) : PointAt(s, d.T0);
                Point3d b = direction == 0 ? PointAt(d.T1, s) : PointAt(s, d.T1);
                if (a.DistanceTo(b) > RhinoMath.SqrtEpsilon) return false;
            }
            return true;
        }

        // direction 0: a curve along u at constant v; 1: along v at constant u.
        public virtual Curve IsoCurve(int direction, double constantParameter)
        {
            var pts = SampleParameters(direction, SamplesPerSpan * 2)
                .Select(t => direction == 0 ? PointAt(t, constantParameter) : PointAt(constantParameter, t)).ToList();
            return Curve.CreateInterpolatedCurve(pts, 3);
        }

        /// <summary>
        /// The base stub has no NURBS form and returns null for any surface that does not override
        /// this, whereas Rhino converts an ordinary surface to its NURBS form.
        /// </summary>
        public virtual NurbsSurface ToNurbsSurface() => null;

        // Longest iso-curve length in each direction (at the ends and the middle).
        public bool GetSurfaceSize(out double width, out double height)
        {
            width = height = 0;
            Interval a = Domain(0), b = Domain(1);
            foreach (double v in new[] { b.T0, b.Mid, b.T1 }) width = Math.Max(width, IsoCurve(0, v)?.GetLength() ?? 0);
            foreach (double u in new[] { a.T0, a.Mid, a.T1 }) height = Math.Max(height, IsoCurve(1, u)?.GetLength() ?? 0);
            return width > 0 && height > 0;
        }

        public virtual Brep ToBrep() => Brep.CreateFromSurface(this);

        internal virtual bool MorphControlPoints(SpaceMorph morph) => false;

        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || direction.IsTiny()) return null;
            return new Extrusion(profile.DuplicateCurve(), direction, false);
        }
    }

    public class PlaneSurface : Surface
    {
        private Plane _plane;
        private Interval _x, _y;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            _plane = plane; _x = xExtents; _y = yExtents;
        }

        internal Plane Plane => _plane;

        public override bool IsValid => _plane.IsValid && _x.IsIncreasing && _y.IsIncreasing;

        public override Interval Domain(int direction) => direction == 0 ? _x : _y;

        public override bool SetDomain(int direction, Interval domain)
        {
            // The plane is re-anchored so the same points keep their place under the new parameters.
            if (!domain.IsIncreasing) return false;
            Interval old = Domain(direction);
            double scale = old.Length / domain.Length;
            Vector3d axis = direction == 0 ? _plane.XAxis : _plane.YAxis;
            Point3d start = _plane.Origin + axis * old.T0;
            // Only a shift of the domain is accepted. A new interval of a different length returns
            // false, and the old domain is kept. Rhino's plane surface instead accepts any
            // increasing interval and keeps its extents; for example, changing a domain of 0..10
            // to 0..1 fails here but succeeds in Rhino.
            if (Math.Abs(scale - 1.0) > 1e-12) return false;
            _plane.Origin = start - axis * domain.T0;
            if (direction == 0) _x = domain; else _y = domain;
            return true;
        }

        public override Point3d PointAt(double u, double v) => _plane.PointAt(u, v);

        public override Vector3d NormalAt(double u, double v) => _plane.ZAxis;

        internal override int SamplesPerSpan => 1;

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            _plane.ClosestParameter(testPoint, out u, out v);
            u = Math.Max(_x.Min, Math.Min(_x.Max, u));
            v = Math.Max(_y.Min, Math.Min(_y.Max, v));
            return true;
        }

        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = _plane;
            return _plane.IsValid;
        }

        public override Curve IsoCurve(int direction, double constantParameter)
        {
            return direction == 0
                ? new LineCurve(new Line(PointAt(_x.T0, constantParameter), PointAt(_x.T1, constantParameter)), _x.T0, _x.T1)
                : new LineCurve(new Line(PointAt(constantParameter, _y.T0), PointAt(constantParameter, _y.T1)), _y.T0, _y.T1);
        }

        public override bool Transform(Transform xform)
        {
            Point3d a = xform * PointAt(_x.T0, _y.T0), b = xform * PointAt(_x.T1, _y.T0), c = xform * PointAt(_x.T0, _y.T1);
            double lx = a.DistanceTo(b), ly = a.DistanceTo(c);
            var p = new Plane(a, b - a, c - a);
            if (!p.IsValid || lx <= 0 || ly <= 0) return false;
            if (Math.Abs((b - a) * (c - a)) > 1e-9 * lx * ly) return false;
            // Parameters scale with the surface so the same corners keep their parameters' proportions.
            double sx = lx / _x.Length, sy = ly / _y.Length;
            Vector3d x = (b - a) / lx, y = (c - a) / ly;
            _x = new Interval(_x.T0 * sx, _x.T1 * sx);
            _y = new Interval(_y.T0 * sy, _y.T1 * sy);
            _plane = new Plane(a - x * _x.T0 - y * _y.T0, x, y);
            return true;
        }

        public override NurbsSurface ToNurbsSurface()
        {
            NurbsSurface ns = NurbsSurface.CreateFromCorners(PointAt(_x.T0, _y.T0), PointAt(_x.T1, _y.T0), PointAt(_x.T1, _y.T1), PointAt(_x.T0, _y.T1));
            ns.SetDomain(0, _x);
            ns.SetDomain(1, _y);
            return ns;
        }

        public override GeometryBase Duplicate() => new PlaneSurface(_plane, _x, _y);
    }

    // A clipping plane: a plane surface that remembers the viewports it clips.
    public class ClippingPlaneSurface : PlaneSurface
    {
        private readonly List<Guid> _viewportIds = new List<Guid>();

        public ClippingPlaneSurface(Plane plane) : base(plane, new Interval(-1, 1), new Interval(-1, 1)) { }

        public override ObjectType ObjectType => ObjectType.ClipPlane;

        public Guid[] ViewportIds() => _viewportIds.ToArray();

        // A copy stays a clipping plane on the same viewports.
        public override GeometryBase Duplicate()
        {
            var copy = new ClippingPlaneSurface(Plane);
            copy._viewportIds.AddRange(_viewportIds);
            return copy;
        }
    }

    // A profile curve swept straight along a vector: u follows the profile, v the path.
    public class Extrusion : Surface
    {
        private Curve _profile;
        private Vector3d _path;
        private bool _capped;

        internal Extrusion(Curve profile, Vector3d path, bool capped)
        {
            _profile = profile; _path = path; _capped = capped;
        }

        public override ObjectType ObjectType => ObjectType.Extrusion;

        // The planar profile is pushed along its plane normal by the height; closed profiles may be capped.
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || height == 0 || !planarCurve.TryGetPlane(out Plane plane)) return null;
            if (cap && !planarCurve.IsClosed) return null;
            return new Extrusion(planarCurve.DuplicateCurve(), plane.ZAxis * height, cap);
        }

        public bool IsSolid => _capped && _profile.IsClosed;
        internal Curve Profile => _profile;
        internal Vector3d Path => _path;

        public override bool IsValid => _profile.IsValid && !_path.IsTiny();

        public override Interval Domain(int direction) => direction == 0 ? _profile.Domain : new Interval(0, _path.Length);

        public override int Degree(int direction) => direction == 0 ? (_profile.ToNurbsCurve()?.Degree ?? 1) : 1;

        public override Point3d PointAt(double u, double v) => _profile.PointAt(u) + _path * (v / _path.Length);

        internal override double[] SpanBreaks(int direction) => direction == 0 ? _profile.SpanBreaks() : base.SpanBreaks(1);

        internal override int SamplesPerSpan => Math.Max(1, _profile.SamplesPerSpan);

        public override Curve IsoCurve(int direction, double constantParameter)
        {
            if (direction == 1)
            {
                Point3d a = _profile.PointAt(constantParameter);
                return new LineCurve(new Line(a, a + _path), 0, _path.Length);
            }
            Curve c = _profile.DuplicateCurve();
            c.Translate(_path * (constantParameter / _path.Length));
            return c;
        }

        public override bool Transform(Transform xform)
        {
            Point3d a = _profile.PointAtStart, b = xform * (a + _path);
            if (!_profile.Transform(xform)) return false;
            _path = b - _profile.PointAtStart;
            return true;
        }

        public override NurbsSurface ToNurbsSurface()
        {
            Curve top = _profile.DuplicateCurve();
            top.Translate(_path);
            return NurbsSurface.CreateRuled(_profile, top);
        }

        // Side faces (one per straight segment, one per curved piece) plus planar caps when capped.
        public override Brep ToBrep() => ToBrep(true);

        /// <summary>
        /// The argument is ignored: the Brep is built the same way whatever is passed. Rhino splits
        /// side faces at kinks in the profile only when this argument is true.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces) => Brep.ExtrudeCurve(_profile, _path, _capped);

        internal override bool MorphControlPoints(SpaceMorph morph) => false;

        public override GeometryBase Duplicate() => new Extrusion(_profile.DuplicateCurve(), _path, _capped);
    }
}
