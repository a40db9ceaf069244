// Stand-in for Rhino (RhinoCommon): region booleans (union, intersection, difference) of closed straight-edged planar curves, by splitting edges where they cross and keeping the pieces on the result's boundary, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            var list = curves?.Where(c => c != null).ToList();
            if (list == null || list.Count == 0) return new Curve[0];
            return RegionBoolean.Run(list, 0, RegionBoolean.Op.Union, tolerance);
        }

        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null) return new Curve[0];
            return RegionBoolean.Run(new List<Curve> { curveA, curveB }, 1, RegionBoolean.Op.Intersection, tolerance);
        }

        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null) return new Curve[0];
            return RegionBoolean.Run(new List<Curve> { curveA, curveB }, 1, RegionBoolean.Op.Difference, tolerance);
        }
    }

    internal static class RegionBoolean
    {
        public enum Op { Union, Intersection, Difference }

        private enum Where { Inside, Outside, SameEdge, OppositeEdge }

        // Curves with index below firstOfB form set A (for union every curve is its own region). Curved or
        // non-coplanar input gives nothing, as a failed host boolean does.
        public static Curve[] Run(List<Curve> curves, int firstOfB, Op op, double tolerance)
        {
            double tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
            if (!curves[0].IsClosed || !curves[0].TryGetPlane(out Plane plane, tol)) return new Curve[0];
            var rings = new List<List<Point3d>>();
            foreach (Curve c in curves)
            {
                if (!c.IsClosed || !c.IsInPlane(plane, tol * 10) || !c.TryGetPolyline(out Polyline pl)) return new Curve[0];
                var ring = new List<Point3d>();
                for (int i = 0; i + 1 < pl.Count; i++)
                {
                    plane.ClosestParameter(pl[i], out double u, out double v);
                    var p = new Point3d(u, v, 0);
                    if (ring.Count == 0 || ring[ring.Count - 1].DistanceTo(p) > tol) ring.Add(p);
                }
                if (ring.Count > 2 && ring[0].DistanceTo(ring[ring.Count - 1]) <= tol) ring.RemoveAt(ring.Count - 1);
                if (ring.Count < 3) return new Curve[0];
                if (RegionMath.Area(ring) < 0) ring.Reverse();
                rings.Add(ring);
            }
            var kept = new List<(Point3d a, Point3d b)>();
            for (int r = 0; r < rings.Count; r++)
            {
                bool inA = op == Op.Union || r < firstOfB;
                foreach (var (a, b) in SplitEdges(rings, r, tol))
                {
                    Point3d m = 0.5 * (a + b);
                    bool keep = true, reverse = false;
                    for (int q = 0; q < rings.Count && keep; q++)
                    {
                        if (q == r) continue;
                        bool otherInA = op == Op.Union || q < firstOfB;
                        if (op != Op.Union && otherInA == inA) continue;
                        Where w = Classify(rings[q], m, b - a, tol);
                        switch (op)
                        {
                            case Op.Union:
                                keep = w == Where.Outside || (w == Where.SameEdge && q > r);
                                break;
                            case Op.Intersection:
                                keep = w == Where.Inside || (w == Where.SameEdge && inA);
                                break;
                            default:
                                if (inA) keep = w == Where.Outside || w == Where.OppositeEdge;
                                else { keep = w == Where.Inside; reverse = true; }
                                break;
                        }
                    }
                    if (!keep) continue;
                    kept.Add(reverse ? (b, a) : (a, b));
                }
            }
            var loops = Chain(kept, tol);
            if (loops == null) return new Curve[0];
            return loops.Select(l => (Curve)new PolylineCurve(l.Concat(new[] { l[0] }).Select(p => plane.PointAt(p.X, p.Y)))).ToArray();
        }

        // The ring's edges split wherever another ring's edge crosses or touches them.
        private static IEnumerable<(Point3d, Point3d)> SplitEdges(List<List<Point3d>> rings, int r, double tol)
        {
            var ring = rings[r];
            for (int i = 0; i < ring.Count; i++)
            {
                Point3d a = ring[i], b = ring[(i + 1) % ring.Count];
                var seg = new Line(a, b);
                double len = seg.Length;
                var ts = new List<double> { 0, 1 };
                for (int q = 0; q < rings.Count; q++)
                {
                    if (q == r) continue;
                    var other = rings[q];
                    for (int j = 0; j < other.Count; j++)
                    {
                        Point3d c = other[j], d = other[(j + 1) % other.Count];
                        foreach (Point3d p in new[] { c, d })
                            if (seg.DistanceTo(p, true) <= tol) ts.Add(seg.ClosestParameter(p));
                        if (Intersect.Intersection.LineLine(seg, new Line(c, d), out double s, out double t, tol, true)) ts.Add(s);
                    }
                }
                var sorted = ts.Select(t => Math.Max(0, Math.Min(1, t))).OrderBy(t => t).ToList();
                double prev = 0;
                foreach (double t in sorted.Skip(1))
                {
                    if ((t - prev) * len <= tol) continue;
                    yield return (seg.PointAt(prev), seg.PointAt(t));
                    prev = t;
                }
            }
        }

        private static Where Classify(List<Point3d> ring, Point3d m, Vector3d dir, double tol)
        {
            for (int j = 0; j < ring.Count; j++)
            {
                var e = new Line(ring[j], ring[(j + 1) % ring.Count]);
                if (e.DistanceTo(m, true) <= tol)
                    return e.Direction * dir >= 0 ? Where.SameEdge : Where.OppositeEdge;
            }
            return Curve.PolygonContains(ring, m.X, m.Y) ? Where.Inside : Where.Outside;
        }

        // Joins kept edges head to tail into closed loops; null when some edge cannot be closed up.
        private static List<List<Point3d>> Chain(List<(Point3d a, Point3d b)> edges, double tol)
        {
            var used = new bool[edges.Count];
            var loops = new List<List<Point3d>>();
            for (int s = 0; s < edges.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var loop = new List<Point3d> { edges[s].a };
                Point3d start = edges[s].a, end = edges[s].b;
                int guard = 0;
                while (end.DistanceTo(start) > tol && guard++ < edges.Count)
                {
                    int next = -1;
                    for (int k = 0; k < edges.Count; k++)
                        if (!used[k] && edges[k].a.DistanceTo(end) <= tol) { next = k; break; }
                    if (next < 0) return null;
                    used[next] = true;
                    loop.Add(edges[next].a);
                    end = edges[next].b;
                }
                if (end.DistanceTo(start) > tol) return null;
                // Points in the middle of straight runs are dropped.
                var clean = new List<Point3d>();
                for (int i = 0; i < loop.Count; i++)
                {
                    Point3d p = loop[(i - 1 + loop.Count) % loop.Count], c = loop[i], n = loop[(i + 1) % loop.Count];
                    if (new Line(p, n).DistanceTo(c, true) > tol * 0.1) clean.Add(c);
                }
                if (clean.Count >= 3) loops.Add(clean);
            }
            return loops;
        }
    }
}
