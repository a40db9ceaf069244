// Stand-in for Rhino (RhinoCommon): splitting single planar straight-edged faces by curves or cutter breps, the intersection of convex planar solids, and the one-rail sweep, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        public Brep[] Split(Brep cutter, double intersectionTolerance) => Split(new[] { cutter }, intersectionTolerance);

        // Each planar face is cut by the cutters' sections in its plane.
        public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance)
        {
            var list = cutters?.Where(c => c != null).ToList();
            if (list == null || list.Count == 0) return new Brep[0];
            return SplitFaces(intersectionTolerance, plane =>
            {
                var curves = new List<Curve>();
                foreach (Brep c in list)
                    if (Intersect.Intersection.BrepPlane(c, plane, intersectionTolerance, out Curve[] section, out _) && section != null)
                        curves.AddRange(section);
                return curves;
            });
        }

        // Planar faces with straight edges, cut by the straight runs of the curves lying in their planes; other faces
        // stay whole. Nothing cut gives an empty array, as the host gives.
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            var list = cutters?.Where(c => c != null).ToList();
            if (list == null || list.Count == 0) return new Brep[0];
            return SplitFaces(intersectionTolerance, plane => list);
        }

        // Splits face by face, then joins the pieces again everywhere except across the cuts.
        private Brep[] SplitFaces(double intersectionTolerance, Func<Plane, List<Curve>> cuttersFor)
        {
            double tol = Math.Max(intersectionTolerance, RhinoMath.SqrtEpsilon);
            var pieces = new List<Brep>();
            var cuts = new List<Curve>();
            bool any = false;
            foreach (BrepFace face in _faces)
            {
                Brep[] split = null;
                // Faces that are not planar are never cut here, though Rhino's Brep.Split also
                // splits curved faces; they are copied whole into the result.
                if (face.TryGetPlane(out Plane plane, tol))
                {
                    var paths = new List<Polyline>();
                    foreach (Curve c in cuttersFor(plane))
                        paths.AddRange(RunsInPlane(c, plane, tol));
                    split = SplitFace(face, plane, paths, tol);
                    if (split != null && split.Length > 1) cuts.AddRange(paths.Select(p => (Curve)new PolylineCurve(p)));
                }
                if (split != null && split.Length > 1) { pieces.AddRange(split); any = true; }
                else pieces.Add(face.DuplicateFace(false));
            }
            if (!any) return new Brep[0];
            if (_faces.Count == 1) return pieces.ToArray();
            var all = new Brep { _joinTolerance = Math.Max(tol, _joinTolerance) };
            foreach (Brep p in pieces)
                foreach (BrepFace f in p._faces) all.CopyFace(f);
            var group = Enumerable.Range(0, all._faces.Count).ToArray();
            int Find(int x) { while (group[x] != x) x = group[x] = group[group[x]]; return x; }
            foreach (BrepEdge e in all._edges)
            {
                if (e._faces.Count != 2) continue;
                Point3d m = e.PointAt(e.Domain.Mid);
                if (cuts.Any(c => { c.ClosestPoint(m, out double t); return c.PointAt(t).DistanceTo(m) <= tol; })) continue;
                group[Find(e._faces[0])] = Find(e._faces[1]);
            }
            return all._faces.GroupBy(f => Find(f.FaceIndex)).Select(g =>
            {
                var b = new Brep { _joinTolerance = all._joinTolerance };
                foreach (BrepFace f in g) b.CopyFace(f);
                return b;
            }).ToArray();
        }

        // The stretches of a straight-edged curve that lie in the plane.
        private static IEnumerable<Polyline> RunsInPlane(Curve c, Plane plane, double tol)
        {
            // A curve that is not a polyline, such as an arc or a NURBS curve, yields no runs and
            // so cuts nothing here, whereas Rhino splits with curved cutters too.
            if (!c.TryGetPolyline(out Polyline pl)) yield break;
            var run = new Polyline();
            for (int i = 0; i < pl.Count; i++)
            {
                bool on = Math.Abs(plane.DistanceTo(pl[i])) <= tol * 10;
                if (on) { run.Add(pl[i]); continue; }
                if (run.Count >= 2) yield return run;
                run = new Polyline();
            }
            if (run.Count >= 2) yield return run;
        }

        // One planar straight-edged face cut by paths in its plane; null when it cannot be cut.
        private static Brep[] SplitFace(BrepFace face, Plane plane, List<Polyline> paths, double tol)
        {
            var rings = new List<List<Point3d>>();
            foreach (BrepLoop loop in face._loops)
            {
                Curve c = loop.To3dCurve();
                if (c == null || !c.TryGetPolyline(out Polyline pl)) return null;
                var ring = Flatten(pl, plane);
                if (ring.Count < 3) return null;
                double a = RegionMath.Area(ring);
                if ((rings.Count == 0 && a < 0) || (rings.Count > 0 && a > 0)) ring.Reverse();
                rings.Add(ring);
            }
            if (rings.Count == 0) return null;
            var pieces = new List<List<List<Point3d>>> { rings };
            foreach (Polyline cp in paths)
            {
                var path = cp.Select(p => { plane.RemapToPlaneSpace(p, out Point3d q); return new Point3d(q.X, q.Y, 0); }).ToList();
                var next = new List<List<List<Point3d>>>();
                foreach (var piece in pieces)
                {
                    var cut = RegionMath.Cut(piece, path, cp.IsClosed, tol);
                    if (cut == null) next.Add(piece); else next.AddRange(cut);
                }
                pieces = next;
            }
            if (pieces.Count < 2) return null;
            var result = new List<Brep>();
            foreach (var piece in pieces)
            {
                var loops = piece.Select(r => (Curve)new PolylineCurve(r.Concat(new[] { r[0] }).Select(q => plane.PointAt(q.X, q.Y)))).ToList();
                var b = new Brep { _joinTolerance = face.Brep._joinTolerance };
                if (!AddPlanarRegion(b, loops, tol)) return null;
                result.Add(b);
            }
            return result.ToArray();
        }

        // Convex solids with planar straight-edged faces only: the first is clipped by every face plane of the
        // second. Other solids fail (null) as the host fails.
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var a = firstSet?.Where(x => x != null).ToList();
            var b = secondSet?.Where(x => x != null).ToList();
            if (a == null || b == null) return null;
            double tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
            var result = new List<Brep>();
            foreach (Brep x in a)
                foreach (Brep y in b)
                {
                    if (!ConvexFaces(x, tol, out var fx) || !ConvexFaces(y, tol, out var fy)) return null;
                    var faces = fx;
                    foreach (var (poly, normal) in fy)
                    {
                        faces = ClipByPlane(faces, new Plane(poly[0], normal), tol);
                        if (faces == null) break;
                    }
                    if (faces == null || faces.Count < 4) continue;
                    var r = new Brep { _joinTolerance = tol };
                    foreach (var (poly, normal) in faces)
                    {
                        if (!AddPlanarRegion(r, new List<Curve> { new PolylineCurve(poly.Concat(new[] { poly[0] })) }, tol)) return null;
                        BrepFace nf = r._faces[r._faces.Count - 1];
                        if (nf.NormalAt(nf.Domain(0).Mid, nf.Domain(1).Mid) * normal < 0) nf.OrientationIsReversed = true;
                    }
                    if (!r.IsSolid) return null;
                    result.Add(r);
                }
            return result.ToArray();
        }

        // Faces of a closed, outward, convex solid as (polygon, outward normal).
        private static bool ConvexFaces(Brep brep, double tol, out List<(List<Point3d>, Vector3d)> faces)
        {
            faces = new List<(List<Point3d>, Vector3d)>();
            if (!brep.IsSolid) return false;
            bool inward = brep.SolidOrientation == BrepSolidOrientation.Inward;
            foreach (BrepFace f in brep._faces)
            {
                if (f._loops.Count != 1 || !f.TryGetPlane(out Plane fp, tol)) return false;
                Curve c = f._loops[0].To3dCurve();
                if (c == null || !c.TryGetPolyline(out Polyline pl)) return false;
                var poly = pl.Take(pl.IsClosed ? pl.Count - 1 : pl.Count).ToList();
                Vector3d n = inward ? -fp.ZAxis : fp.ZAxis;
                faces.Add((poly, n));
            }
            var verts = brep._vertices.Select(v => v.Location).ToList();
            foreach (var (poly, n) in faces)
                if (verts.Any(v => (v - poly[0]) * n > tol)) return false;
            return true;
        }

        // Keeps the part behind the plane (against its normal) and closes the cut with a cap.
        private static List<(List<Point3d>, Vector3d)> ClipByPlane(List<(List<Point3d>, Vector3d)> faces, Plane plane, double tol)
        {
            var kept = new List<(List<Point3d>, Vector3d)>();
            var onPlane = new List<Point3d>();
            foreach (var (poly, n) in faces)
            {
                var d = poly.Select(p => plane.DistanceTo(p)).ToList();
                if (d.All(x => Math.Abs(x) <= tol))
                {
                    if (n * plane.ZAxis < 0) return null;
                    kept.Add((poly, n));
                    continue;
                }
                var outPoly = new List<Point3d>();
                for (int i = 0; i < poly.Count; i++)
                {
                    int j = (i + 1) % poly.Count;
                    bool inI = d[i] <= tol, inJ = d[j] <= tol;
                    if (inI) { outPoly.Add(poly[i]); if (Math.Abs(d[i]) <= tol) onPlane.Add(poly[i]); }
                    if ((d[i] < -tol && d[j] > tol) || (d[i] > tol && d[j] < -tol))
                    {
                        Point3d x = poly[i] + (poly[j] - poly[i]) * (d[i] / (d[i] - d[j]));
                        outPoly.Add(x);
                        onPlane.Add(x);
                    }
                }
                var clean = new List<Point3d>();
                foreach (Point3d p in outPoly)
                    if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(p) > tol) clean.Add(p);
                if (clean.Count > 2 && clean[0].DistanceTo(clean[clean.Count - 1]) <= tol) clean.RemoveAt(clean.Count - 1);
                if (clean.Count >= 3) kept.Add((clean, n));
            }
            if (kept.Count == 0) return null;
            bool hasFaceOnPlane = kept.Any(k => k.Item1.All(p => Math.Abs(plane.DistanceTo(p)) <= tol));
            if (!hasFaceOnPlane && onPlane.Count >= 3)
            {
                var cap = Hull(onPlane, plane, tol);
                if (cap.Count >= 3) kept.Add((cap, plane.ZAxis));
            }
            return kept;
        }

        // Convex hull in the plane, counter-clockwise about its normal.
        private static List<Point3d> Hull(List<Point3d> points, Plane plane, double tol)
        {
            var pts = points.Select(p => { plane.ClosestParameter(p, out double u, out double v); return (u, v, p); })
                .OrderBy(q => q.u).ThenBy(q => q.v).ToList();
            double Cross((double u, double v, Point3d p) o, (double u, double v, Point3d p) a, (double u, double v, Point3d p) b)
                => (a.u - o.u) * (b.v - o.v) - (a.v - o.v) * (b.u - o.u);
            var hull = new List<(double u, double v, Point3d p)>();
            foreach (var q in pts)
            {
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], q) <= tol * tol) hull.RemoveAt(hull.Count - 1);
                hull.Add(q);
            }
            int lower = hull.Count + 1;
            for (int i = pts.Count - 2; i >= 0; i--)
            {
                var q = pts[i];
                while (hull.Count >= lower && Cross(hull[hull.Count - 2], hull[hull.Count - 1], q) <= tol * tol) hull.RemoveAt(hull.Count - 1);
                hull.Add(q);
            }
            hull.RemoveAt(hull.Count - 1);
            return hull.Select(h => h.p).ToList();
        }

        private static List<Point3d> Flatten(Polyline pl, Plane plane)
        {
            var ring = new List<Point3d>();
            int n = pl.IsClosed ? pl.Count - 1 : pl.Count;
            for (int i = 0; i < n; i++)
            {
                plane.RemapToPlaneSpace(pl[i], out Point3d q);
                var p = new Point3d(q.X, q.Y, 0);
                if (ring.Count == 0 || ring[ring.Count - 1].DistanceTo(p) > 1e-12) ring.Add(p);
            }
            return ring;
        }
    }

    // Planar regions as rings of 2d points (outer counter-clockwise first, holes clockwise).
    internal static class RegionMath
    {
        public static double Area(IList<Point3d> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                Point3d p = ring[i], q = ring[(i + 1) % ring.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return 0.5 * a;
        }

        private static bool Inside(IList<Point3d> ring, Point3d p) => Curve.PolygonContains(ring, p.X, p.Y);

        private static bool InRegion(List<List<Point3d>> region, Point3d p)
        {
            return Inside(region[0], p) && !region.Skip(1).Any(h => Inside(h, p));
        }

        // Where the path crosses the ring: (path parameter, ring parameter) pairs.
        private static List<(double s, double r)> Crossings(IList<Point3d> ring, IList<Point3d> path, double tol)
        {
            var hits = new List<(double, double)>();
            for (int i = 0; i + 1 < path.Count; i++)
            {
                var a = new Line(path[i], path[i + 1]);
                for (int j = 0; j < ring.Count; j++)
                {
                    var b = new Line(ring[j], ring[(j + 1) % ring.Count]);
                    if (!Intersect.Intersection.LineLine(a, b, out double sa, out double sb, 0, false)) continue;
                    double ea = tol / Math.Max(a.Length, 1e-300), eb = tol / Math.Max(b.Length, 1e-300);
                    if (sa < -ea || sa > 1 + ea || sb < -eb || sb > 1 + eb) continue;
                    sa = Math.Max(0, Math.Min(1, sa)); sb = Math.Max(0, Math.Min(1, sb));
                    double s = i + sa, r = j + sb;
                    if (hits.Any(h => Math.Abs(h.Item1 - s) < 1e-9)) continue;
                    hits.Add((s, r));
                }
            }
            return hits.OrderBy(h => h.Item1).ToList();
        }

        private static Point3d At(IList<Point3d> poly, double t, bool closed)
        {
            int n = poly.Count;
            int i = (int)Math.Floor(t);
            if (closed) i = ((i % n) + n) % n; else i = Math.Max(0, Math.Min(n - 2, i));
            double f = t - Math.Floor(t);
            if (!closed && t >= n - 1) { i = n - 2; f = 1; }
            Point3d a = poly[i], b = poly[(i + 1) % n];
            return a + (b - a) * f;
        }

        // The path between two of its parameters, ends included.
        private static List<Point3d> SubPath(IList<Point3d> path, double s0, double s1)
        {
            var r = new List<Point3d> { At(path, s0, false) };
            for (int k = (int)Math.Floor(s0) + 1; k < s1; k++) r.Add(path[k]);
            r.Add(At(path, s1, false));
            return r;
        }

        // The ring walked forward from ring parameter r0 to r1, ends included.
        private static List<Point3d> Walk(IList<Point3d> ring, double r0, double r1)
        {
            int n = ring.Count;
            if (r1 <= r0) r1 += n;
            var r = new List<Point3d> { At(ring, r0, true) };
            for (int k = (int)Math.Floor(r0) + 1; k < r1; k++) r.Add(ring[k % n]);
            r.Add(At(ring, r1, true));
            return r;
        }

        private static List<Point3d> Clean(List<Point3d> ring)
        {
            var r = new List<Point3d>();
            foreach (Point3d p in ring)
                if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > 1e-12) r.Add(p);
            while (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= 1e-12) r.RemoveAt(r.Count - 1);
            return r;
        }

        // Cuts a region with a path; null when the path does not divide it.
        public static List<List<List<Point3d>>> Cut(List<List<Point3d>> region, List<Point3d> path, bool closedPath, double tol)
        {
            foreach (var hole in region.Skip(1))
                if (Crossings(hole, path, tol).Count > 0) return null;
            var outer = region[0];
            var hits = Crossings(outer, path, tol);
            if (hits.Count == 0)
            {
                if (!closedPath) return null;
                // A closed path wholly inside: the inside piece and the region with a new hole.
                var loop = Clean(path.ToList());
                if (loop.Count < 3 || !loop.All(p => InRegion(region, p))) return null;
                if (Area(loop) < 0) loop.Reverse();
                var holesIn = region.Skip(1).Where(h => Inside(loop, h[0])).ToList();
                var holesOut = region.Skip(1).Where(h => !Inside(loop, h[0])).ToList();
                var inner = new List<List<Point3d>> { loop };
                inner.AddRange(holesIn);
                var hole = loop.ToList();
                hole.Reverse();
                var rest = new List<List<Point3d>> { outer };
                rest.AddRange(holesOut);
                rest.Add(hole);
                return new List<List<List<Point3d>>> { inner, rest };
            }
            for (int k = 0; k + 1 < hits.Count; k++)
            {
                var (s0, r0) = hits[k];
                var (s1, r1) = hits[k + 1];
                var chord = SubPath(path, s0, s1);
                Point3d mid = At(path, 0.5 * (s0 + s1), false);
                if (chord.Count == 2) mid = 0.5 * (chord[0] + chord[1]);
                if (!InRegion(region, mid) || chord[0].DistanceTo(chord[chord.Count - 1]) <= tol) continue;
                // Two rings: along the outer ring from the exit back to the entry plus the chord, and the other side.
                var back = chord.ToList();
                back.Reverse();
                var a = Clean(Walk(outer, r1, r0).Concat(chord.Skip(1)).ToList());
                var b = Clean(Walk(outer, r0, r1).Concat(back.Skip(1)).ToList());
                if (a.Count < 3 || b.Count < 3 || Math.Abs(Area(a)) <= tol * tol || Math.Abs(Area(b)) <= tol * tol) continue;
                if (Area(a) < 0) a.Reverse();
                if (Area(b) < 0) b.Reverse();
                var pa = new List<List<Point3d>> { a };
                var pb = new List<List<Point3d>> { b };
                foreach (var h in region.Skip(1)) (Inside(a, h[0]) ? pa : pb).Add(h);
                // The rest of the path on either side of the chord may cut the pieces again.
                var result = new List<List<List<Point3d>>> { pa, pb };
                foreach (var restPath in RemainingPaths(path, s0, s1))
                {
                    var next = new List<List<List<Point3d>>>();
                    foreach (var piece in result) next.AddRange(Cut(piece, restPath, false, tol) ?? new List<List<List<Point3d>>> { piece });
                    result = next;
                }
                return result;
            }
            return null;
        }

        // The parts of the path before and after the used chord.
        private static IEnumerable<List<Point3d>> RemainingPaths(List<Point3d> path, double s0, double s1)
        {
            if (s0 > 1e-9) yield return SubPath(path, 0, s0);
            if (s1 < path.Count - 1 - 1e-9) yield return SubPath(path, s1, path.Count - 1);
        }

    }

    // Sweeps a section along a straight or polyline rail with mitred corners; other rails give nothing, as the
    // host gives nothing when a sweep fails.
    public class SweepOneRail
    {
        public double SweepTolerance { get; set; } = 0.001;
        public double AngleToleranceRadians { get; set; } = RhinoMath.DefaultAngleTolerance;
        /// <summary>
        /// ClosedSweep, GlobalShapeBlending and AngleToleranceRadians are stored but never read by
        /// PerformSweep in this stub, whereas Rhino's sweep changes its result by them.
        /// </summary>
        public bool ClosedSweep { get; set; }
        public bool GlobalShapeBlending { get; set; }

        public Brep[] PerformSweep(Curve rail, Curve crossSection)
        {
            Brep b = Brep.SweepPolyline(rail, crossSection, SweepTolerance);
            return b == null ? new Brep[0] : new[] { b };
        }

        public Brep[] PerformSweep(Curve rail, IEnumerable<Curve> crossSections)
        {
            var list = crossSections?.ToList();
            // More than one cross-section gives an empty array here, while Rhino's one-rail sweep
            // blends through several shapes.
            if (list == null || list.Count != 1) return new Brep[0];
            return PerformSweep(rail, list[0]);
        }
    }
}
