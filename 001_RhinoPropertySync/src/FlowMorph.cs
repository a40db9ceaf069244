/*
 * Maps points into a space bent along a planar plan curve. FlowMorph projects each point onto an
 * origin-based frame and remaps the along coordinate. It clamps that value to the plan length and
 * turns it into a curve parameter through a FlowMorphLut, building one from the plan when none is
 * passed. FlowMorphLut samples the curve once into paired tables of parameters and cumulative
 * chord lengths. It answers lookups in both directions by binary search with linear interpolation.
 */
using Rhino.Geometry;

namespace RhinoPropertySync
{
    // Maps the path axis onto a planar plan curve: the along-coordinate is remapped through
    // FlowEngine.EvalMapping to an arc length on the plan, the normal coordinate becomes a horizontal
    // perpendicular offset from the plan, and Z is carried over unchanged.
    public sealed class FlowMorph : SpaceMorph
    {
        private readonly Point3d _origin;
        private readonly Vector3d _along, _normal;
        private readonly Curve _plan;
        private readonly double _planLength;
        private readonly double[] _src, _dst;
        private readonly FlowMorphLut _lut;

        public FlowMorph(Point3d origin, Vector3d along, Vector3d normal, Curve plan,
                         double[] src, double[] dst, FlowMorphLut lut = null)
        {
            _origin = origin; _along = along; _normal = normal;
            _plan = plan;
            // The length comes from the table, not the curve, so it is the 512-chord polyline
            // length, a little below the true length on curved plans.
            _lut = lut ?? FlowMorphLut.Build(plan);
            _planLength = _lut.Length;
            _src = src; _dst = dst;
        }

        public Curve Plan => _plan;
        public double PlanLength => _planLength;

        public double ParamAtArc(double arc) => _lut.ParamAtArc(arc);

        public override Point3d MorphPoint(Point3d point)
        {
            Vector3d d = point - _origin;
            // The dot products give distances only when along and normal are unit vectors; they
            // are used as given.
            double s = d * _along;
            double p = d * _normal;
            double sF = FlowEngine.EvalMapping(_src, _dst, s);
            // Points mapped past either end sit on that end rather than extrapolating: sF = -3
            // becomes 0 and lands at the plan start.
            sF = System.Math.Max(0.0, System.Math.Min(_planLength, sF));
            double t = ParamAtArc(sF);
            Point3d foot = _plan.PointAt(t);
            Vector3d tan = _plan.TangentAt(t);
            // Perpendicular offset stays XY-horizontal; Z is kept from the source point.
            Vector3d perp = new Vector3d(tan.Y, -tan.X, 0.0);
            // A tangent with no XY component gives no direction, so the offset is dropped and the
            // point sits on the plan foot.
            if (!perp.Unitize())
                return new Point3d(foot.X, foot.Y, point.Z);
            // (tan.Y, -tan.X) turns the tangent clockwise in XY, so tangent (1,0) gives perp
            // (0,-1) and positive p lands right of the travel direction.
            return new Point3d(foot.X + perp.X * p, foot.Y + perp.Y * p, point.Z);
        }
    }

    // Dense cached parameter<->arc-length table for a planar plan curve.
    public sealed class FlowMorphLut
    {
        public double Length { get; private set; }
        private FlowMorphLut(double[] parameters, double[] arcs, double length)
        {
            _params = parameters; _arcs = arcs; Length = length;
        }
        public static FlowMorphLut Build(Curve plan)
        {
            // Samples 512 equal parameter steps, so lookup accuracy depends on how evenly the
            // parameterization spreads along the curve.
            const int n = 512;
            double[] p = new double[n + 1];
            double[] a = new double[n + 1];
            Interval d = plan.Domain;
            Point3d prev = plan.PointAt(d.T0);
            p[0] = d.T0; a[0] = 0;
            for (int i = 1; i <= n; i++)
            {
                double t = d.ParameterAt(i / (double)n);
                Point3d pt = plan.PointAt(t);
                p[i] = t;
                a[i] = a[i - 1] + pt.DistanceTo(prev);
                prev = pt;
            }
            return new FlowMorphLut(p, a, a[n]);
        }
        private readonly double[] _params, _arcs;
        public double ParamAtArc(double arc)
        {
            // Arcs outside 0..Length clamp to the domain ends, so the search below always has a
            // bracketing pair.
            if (arc <= 0) return _params[0];
            if (arc >= Length) return _params[_params.Length - 1];
            int lo = 0, hi = _arcs.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                // Keeps _arcs[lo] <= arc < _arcs[hi] until lo and hi are adjacent.
                if (_arcs[mid] <= arc) lo = mid; else hi = mid;
            }
            double span = _arcs[hi] - _arcs[lo];
            // Repeated sample points give a zero span and f = 0 instead of a division by zero.
            // Arcs 2 and 4 around arc 3 give f = 0.5.
            double f = span > 1e-12 ? (arc - _arcs[lo]) / span : 0.0;
            return _params[lo] + f * (_params[hi] - _params[lo]);
        }
        /// <summary>
        /// Inverse of ParamAtArc over the same table, with the same clamping and interpolation.
        /// </summary>
        public double ArcAtParam(double t)
        {
            if (t <= _params[0]) return 0.0;
            if (t >= _params[_params.Length - 1]) return Length;
            int lo = 0, hi = _params.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (_params[mid] <= t) lo = mid; else hi = mid;
            }
            double span = _params[hi] - _params[lo];
            double f = span > 1e-12 ? (t - _params[lo]) / span : 0.0;
            return _arcs[lo] + f * (_arcs[hi] - _arcs[lo]);
        }
    }
}
