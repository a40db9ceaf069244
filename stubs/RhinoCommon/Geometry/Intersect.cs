// Stand-in for Rhino (RhinoCommon): intersections of lines, curves, breps, meshes and planes (sampled and refined), written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>, IDisposable
    {
        private readonly List<IntersectionEvent> _events;

        internal CurveIntersections(List<IntersectionEvent> events)
        {
            _events = events;
        }

        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];
        /// <summary>
        /// Dispose does nothing in this stub, unlike RhinoCommon, which frees the native
        /// intersection list.
        /// </summary>
        public void Dispose() { }
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        // Closest approach of the two lines; false when they are parallel or farther apart than a positive tolerance.
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            a = b = 0;
            Vector3d u = lineA.Direction, v = lineB.Direction, w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w;
            double den = uu * vv - uv * uv;
            if (uu <= 0 || vv <= 0 || den <= 1e-14 * uu * vv) return false;
            a = (uv * vw - vv * uw) / den;
            b = (uu * vw - uv * uw) / den;
            if (finiteSegments)
            {
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, lineB.ClosestParameter(lineA.PointAt(a))));
                a = Math.Max(0, Math.Min(1, lineA.ClosestParameter(lineB.PointAt(b))));
            }
            if (tolerance > 0 && lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) > tolerance) return false;
            return true;
        }

        public static bool LineLine(Line lineA, Line lineB, out double a, out double b)
        {
            return LineLine(lineA, lineB, out a, out b, 0.0, false);
        }

        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            // The overlapTolerance argument is ignored here. Intersections are found by sampling
            // each curve as a polyline and refining candidate hits, so a tangent touch between
            // samples can be missed, unlike RhinoCommon's solver.
            if (curveA == null || curveB == null) return null;
            return new CurveIntersections(CurveCurveEvents(curveA, curveB, tolerance, false));
        }

        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            if (curve == null) return null;
            return new CurveIntersections(CurveCurveEvents(curve, curve, tolerance, true));
        }

        private static List<double> Samples(Curve c) => c.SampleParameters(c.SamplesPerSpan == 1 ? 1 : 16);

        private static List<IntersectionEvent> CurveCurveEvents(Curve ca, Curve cb, double tolerance, bool self)
        {
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var ta = Samples(ca);
            var tb = self ? ta : Samples(cb);
            var pa = ta.Select(ca.PointAt).ToList();
            var pb = self ? pa : tb.Select(cb.PointAt).ToList();
            var events = new List<IntersectionEvent>();
            bool closedSelf = self && ca.IsClosed;
            for (int i = 0; i + 1 < pa.Count; i++)
            {
                var boxA = new BoundingBox(new[] { pa[i], pa[i + 1] });
                boxA.Inflate(tol + boxA.Diagonal.Length * 0.25);
                for (int j = self ? i + 2 : 0; j + 1 < pb.Count; j++)
                {
                    if (closedSelf && i == 0 && j + 2 == pb.Count) continue;
                    if (!boxA.Contains(pb[j]) && !boxA.Contains(pb[j + 1]) && !BoxesOverlap(boxA, pb[j], pb[j + 1])) continue;
                    var la = new Line(pa[i], pa[i + 1]);
                    var lb = new Line(pb[j], pb[j + 1]);
                    if (la.Length <= 0 || lb.Length <= 0) continue;
                    if (la.Direction.IsParallelTo(lb.Direction, 1e-6) != 0)
                    {
                        OverlapEvent(ca, cb, ta, tb, i, j, la, lb, tol, events);
                        continue;
                    }
                    if (!LineLine(la, lb, out double sa, out double sb, 0, true)) continue;
                    if (la.PointAt(sa).DistanceTo(lb.PointAt(sb)) > tol + 0.1 * Math.Max(la.Length, lb.Length)) continue;
                    double a = ta[i] + (ta[i + 1] - ta[i]) * sa, b = tb[j] + (tb[j + 1] - tb[j]) * sb;
                    Refine(ca, cb, ref a, ref b);
                    Point3d qa = ca.PointAt(a), qb = cb.PointAt(b);
                    if (qa.DistanceTo(qb) > tol) continue;
                    if (self && Math.Abs(a - b) <= 1e-9 * Math.Max(1, ca.Domain.Length)) continue;
                    if (events.Any(e => e.IsPoint && e.PointA.DistanceTo(qa) <= tol && (!self || e.PointB.DistanceTo(qb) <= tol))) continue;
                    if (events.Any(e => !e.IsPoint && e.OverlapA.IncludesParameter(a))) continue;
                    events.Add(new IntersectionEvent { IsPoint = true, PointA = qa, PointA2 = qa, PointB = qb, PointB2 = qb, ParameterA = a, ParameterB = b });
                }
            }
            return events.OrderBy(e => e.ParameterA).ToList();
        }

        private static bool BoxesOverlap(BoundingBox a, Point3d p, Point3d q)
        {
            var b = new BoundingBox(new[] { p, q });
            return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X && a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y && a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
        }

        private static void OverlapEvent(Curve ca, Curve cb, List<double> ta, List<double> tb, int i, int j, Line la, Line lb, double tol, List<IntersectionEvent> events)
        {
            if (la.DistanceTo(lb.From, false) > tol) return;
            double s0 = Math.Max(0, Math.Min(1, la.ClosestParameter(lb.From))), s1 = Math.Max(0, Math.Min(1, la.ClosestParameter(lb.To)));
            double lo = Math.Min(s0, s1), hi = Math.Max(s0, s1);
            if ((hi - lo) * la.Length <= tol) return;
            Point3d p0 = la.PointAt(lo), p1 = la.PointAt(hi);
            if (lb.DistanceTo(p0, true) > tol || lb.DistanceTo(p1, true) > tol) return;
            double a0 = ta[i] + (ta[i + 1] - ta[i]) * lo, a1 = ta[i] + (ta[i + 1] - ta[i]) * hi;
            double b0 = tb[j] + (tb[j + 1] - tb[j]) * Math.Max(0, Math.Min(1, lb.ClosestParameter(p0)));
            double b1 = tb[j] + (tb[j + 1] - tb[j]) * Math.Max(0, Math.Min(1, lb.ClosestParameter(p1)));
            // Neighbouring overlap pieces along A merge.
            foreach (IntersectionEvent e in events)
            {
                if (e.IsPoint || Math.Abs(e.OverlapA.T1 - a0) > 1e-12 * Math.Max(1, Math.Abs(a0))) continue;
                e.OverlapA = new Interval(e.OverlapA.T0, a1);
                e.OverlapB = new Interval(e.OverlapB.T0, b1);
                e.PointA2 = p1; e.PointB2 = p1;
                return;
            }
            events.RemoveAll(e => e.IsPoint && e.ParameterA >= a0 && e.ParameterA <= a1);
            events.Add(new IntersectionEvent { IsPoint = false, PointA = p0, PointA2 = p1, PointB = p0, PointB2 = p1, ParameterA = a0, ParameterB = b0, OverlapA = new Interval(a0, a1), OverlapB = new Interval(b0, b1) });
        }

        // Gauss-Newton on the distance between the two curve points, kept in the domains.
        private static void Refine(Curve ca, Curve cb, ref double a, ref double b)
        {
            Interval da = ca.Domain, db = cb.Domain;
            for (int k = 0; k < 20; k++)
            {
                Vector3d r = ca.PointAt(a) - cb.PointAt(b);
                if (r.Length < 1e-14) break;
                Vector3d u = ca.FirstDerivative(a), v = cb.FirstDerivative(b);
                double uu = u * u, uv = u * v, vv = v * v, ru = r * u, rv = r * v;
                double den = uu * vv - uv * uv;
                if (Math.Abs(den) < 1e-20) break;
                double stepA = (-ru * vv + rv * uv) / den, stepB = (rv * uu - ru * uv) / den;
                double na = Math.Max(da.Min, Math.Min(da.Max, a + stepA)), nb = Math.Max(db.Min, Math.Min(db.Max, b + stepB));
                if (ca.PointAt(na).DistanceTo(cb.PointAt(nb)) > r.Length) break;
                a = na; b = nb;
            }
        }

        // Overlaps are the stretches of the curve lying on the brep; points are isolated touches or crossings.
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            if (curve == null || brep == null) return false;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var ts = curve.SampleParameters(curve.SamplesPerSpan == 1 ? 32 : 16);
            var d = ts.Select(t => brep.ClosestPoint(curve.PointAt(t)).DistanceTo(curve.PointAt(t))).ToList();
            var overlaps = new List<Curve>();
            var points = new List<Point3d>();
            int i = 0;
            while (i < ts.Count)
            {
                if (d[i] > tol) { i++; continue; }
                int j = i;
                while (j + 1 < ts.Count && d[j + 1] <= tol) j++;
                if (j > i)
                {
                    // The ends are found at the distance the curve keeps along the overlap, not at the tolerance.
                    double along = 0;
                    for (int k = i; k <= j; k++) along = Math.Max(along, d[k]);
                    double edgeTol = Math.Min(tol, Math.Max(1e-9, 2 * along));
                    double t0 = i > 0 ? Boundary(curve, brep, ts[i - 1], ts[i], edgeTol) : ts[i];
                    double t1 = j + 1 < ts.Count ? Boundary(curve, brep, ts[j + 1], ts[j], edgeTol) : ts[j];
                    Curve piece = curve.Trim(t0, t1);
                    if (piece != null && piece.GetLength() > tol) overlaps.Add(piece);
                }
                else points.Add(curve.PointAt(ts[i]));
                i = j + 1;
            }
            for (int k = 1; k + 1 < ts.Count; k++)
            {
                if (d[k] <= tol || d[k] > d[k - 1] || d[k] > d[k + 1]) continue;
                double t = curve.MinimiseDistanceTo(brep, ts[k - 1], ts[k + 1]);
                Point3d p = curve.PointAt(t);
                if (brep.ClosestPoint(p).DistanceTo(p) <= tol && !points.Any(q => q.DistanceTo(p) <= tol)) points.Add(p);
            }
            overlapCurves = overlaps.ToArray();
            intersectionPoints = points.ToArray();
            return true;
        }

        // Bisection between an off-brep and an on-brep parameter.
        private static double Boundary(Curve curve, Brep brep, double off, double on, double tol)
        {
            for (int k = 0; k < 50; k++)
            {
                double m = 0.5 * (off + on);
                Point3d p = curve.PointAt(m);
                if (brep.ClosestPoint(p).DistanceTo(p) <= tol) on = m; else off = m;
            }
            return on;
        }

        // Planar faces are cut exactly by clipping the line where the planes meet; curved faces through their mesh.
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            // Isolated touch points are never reported in this stub, so intersectionPoints always
            // stays empty, while RhinoCommon can return them. Curved faces also yield mesh
            // polylines rather than curves lying on the surface.
            intersectionCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            if (brep == null || !plane.IsValid) return false;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var segs = new List<Curve>();
            foreach (BrepFace face in brep._faces)
            {
                if (face.IsTrimmedPlanar && face.UnderlyingSurface().TryGetPlane(out Plane fp))
                {
                    Vector3d dir = Vector3d.CrossProduct(fp.ZAxis, plane.ZAxis);
                    if (dir.Length < 1e-12) continue;
                    if (!PlanePlane(fp, plane, out Line axis)) continue;
                    segs.AddRange(ClipLineToFace(axis, face, fp, tol));
                }
                else
                {
                    Mesh m = Mesh.CreateFromSurface(face);
                    Polyline[] cuts = m == null ? null : MeshPlane(m, plane);
                    if (cuts != null) segs.AddRange(cuts.Where(p => p.Count > 1).Select(p => (Curve)new PolylineCurve(p)));
                }
            }
            if (segs.Count == 0) return true;
            intersectionCurves = Curve.JoinCurves(segs, tol * 2);
            return true;
        }

        private static bool PlanePlane(Plane a, Plane b, out Line line)
        {
            Vector3d dir = Vector3d.CrossProduct(a.ZAxis, b.ZAxis);
            line = Line.Unset;
            if (!dir.Unitize()) return false;
            // A point on both planes: solve in the span of the two normals.
            Vector3d n1 = a.ZAxis, n2 = b.ZAxis;
            double d1 = n1 * (Vector3d)a.Origin, d2 = n2 * (Vector3d)b.Origin, n12 = n1 * n2;
            double den = 1 - n12 * n12;
            double c1 = (d1 - d2 * n12) / den, c2 = (d2 - d1 * n12) / den;
            Point3d p = (Point3d)(c1 * n1 + c2 * n2);
            line = new Line(p, p + dir);
            return true;
        }

        private static IEnumerable<Curve> ClipLineToFace(Line axis, BrepFace face, Plane fp, double tol)
        {
            var ts = new List<double>();
            foreach (BrepLoop loop in face._loops)
            {
                Curve c = loop.To3dCurve();
                if (c == null) continue;
                var pts = c.SampleParameters(c.SamplesPerSpan == 1 ? 1 : 32).Select(c.PointAt).ToList();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var seg = new Line(pts[i], pts[i + 1]);
                    if (!LineLine(axis, seg, out double a, out double b, 0, false)) continue;
                    if (b < -1e-12 || b > 1 + 1e-12) continue;
                    if (axis.PointAt(a).DistanceTo(seg.PointAt(b)) > tol) continue;
                    ts.Add(a);
                }
            }
            ts = ts.Distinct().OrderBy(x => x).ToList();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if ((ts[i + 1] - ts[i]) * axis.Length <= tol) continue;
                Point3d mid = axis.PointAt(0.5 * (ts[i] + ts[i + 1]));
                face.UnderlyingSurface().ClosestPoint(mid, out double u, out double v);
                if (face.InsideTrims(u, v)) yield return new LineCurve(axis.PointAt(ts[i]), axis.PointAt(ts[i + 1]));
            }
        }

        // Triangle-by-triangle slices chained into polylines.
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            if (mesh == null) return null;
            var segs = new List<Curve>();
            foreach (var (a, b, c) in mesh.Triangles())
            {
                double da = plane.DistanceTo(a), db = plane.DistanceTo(b), dc = plane.DistanceTo(c);
                var hits = new List<Point3d>();
                void Edge(Point3d p, double dp, Point3d q, double dq)
                {
                    if ((dp > 0 && dq < 0) || (dp < 0 && dq > 0)) hits.Add(p + (q - p) * (dp / (dp - dq)));
                    else if (dp == 0) hits.Add(p);
                }
                Edge(a, da, b, db); Edge(b, db, c, dc); Edge(c, dc, a, da);
                hits = hits.Distinct().ToList();
                if (hits.Count == 2 && hits[0].DistanceTo(hits[1]) > 0) segs.Add(new LineCurve(hits[0], hits[1]));
            }
            if (segs.Count == 0) return null;
            var result = new List<Polyline>();
            foreach (Curve c in Curve.JoinCurves(segs, 1e-9))
                if (c.TryGetPolyline(out Polyline pl)) result.Add(pl);
            return result.ToArray();
        }

        // Parameter of the first hit along the ray; negative when it misses.
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double best = double.MaxValue;
            foreach (var (a, b, c) in mesh.Triangles())
            {
                double t = RayTriangle(ray, a, b, c);
                if (t >= 0 && t < best) best = t;
            }
            return best == double.MaxValue ? -1.0 : best;
        }

        internal static int MeshRayHits(Mesh mesh, Ray3d ray)
        {
            int n = 0;
            foreach (var (a, b, c) in mesh.Triangles())
                if (RayTriangle(ray, a, b, c) > 0) n++;
            return n;
        }

        private static double RayTriangle(Ray3d ray, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a, d = ray.Direction;
            Vector3d p = Vector3d.CrossProduct(d, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-18) return -1;
            double inv = 1.0 / det;
            Vector3d s = ray.Position - a;
            double u = (s * p) * inv;
            if (u < 0 || u > 1) return -1;
            Vector3d q = Vector3d.CrossProduct(s, e1);
            double v = (d * q) * inv;
            if (v < 0 || u + v > 1) return -1;
            double t = (e2 * q) * inv;
            return t >= 0 ? t : -1;
        }
    }
}
