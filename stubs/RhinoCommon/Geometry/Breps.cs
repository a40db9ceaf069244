// Stand-in for Rhino (RhinoCommon): boundary representations as faces (surfaces, planar trims) sharing edges and vertices, with the planar and straight-edged constructors, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Breps are kept as lists of surfaces, faces, edges and vertices owned by one brep. A face's
    /// loops hold trims, and each trim points at an edge that faces share. EdgeFor and VertexAt
    /// reuse an edge or vertex whenever a new curve's ends and midpoint fall within the brep's join
    /// tolerance of an existing one, so this tolerance decides which faces count as joined.
    /// Transforming, joining naked edges and morphing each build a fresh brep by copying faces one
    /// at a time, then move its parts into the original through ReplaceWith, so edge sharing is
    /// worked out again on every copy. The planar, ruled, Coons, extruded, offset and swept
    /// constructors all build on AddFace and AddUntrimmedFace.
    /// </summary>
    public enum BrepSolidOrientation
    {
        None = 0,
        Outward = 1,
        Inward = -1,
        Unknown = 2
    }

    public enum EdgeAdjacency
    {
        None = 0,
        Naked = 1,
        Interior = 2,
        NonManifold = 3
    }

    /// <summary>
    /// Only three loop types exist here. Rhino also has Slit, CurveOnSurface and PointOnSurface, so
    /// caller code that branches on those values never sees them here.
    /// </summary>
    public enum BrepLoopType
    {
        Unknown = 0,
        Outer = 1,
        Inner = 2
    }

    public enum PointFaceRelation
    {
        Exterior = 0,
        Interior = 1,
        Boundary = 2
    }

    public partial class Brep : GeometryBase
    {
        internal readonly List<Surface> _surfaces = new List<Surface>();
        internal readonly List<BrepFace> _faces = new List<BrepFace>();
        internal readonly List<BrepEdge> _edges = new List<BrepEdge>();
        internal readonly List<BrepVertex> _vertices = new List<BrepVertex>();
        internal double _joinTolerance = 1e-6;

        public Brep() { }

        public override ObjectType ObjectType => ObjectType.Brep;
        public override bool HasBrepForm => true;

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        public BrepVertexList Vertices => new BrepVertexList(this);
        public BrepSurfaceList Surfaces => new BrepSurfaceList(this);
        public BrepLoopList Loops => new BrepLoopList(_faces.SelectMany(f => f._loops).ToList());
        public BrepTrimList Trims => new BrepTrimList(_faces.SelectMany(f => f._loops).SelectMany(l => l._trims).ToList());

        /// <summary>
        /// Only the faces' surfaces are checked. Rhino's IsValid also checks trims, loops, edges
        /// and vertices against each other, so a brep with inconsistent topology can pass here and
        /// fail in Rhino.
        /// </summary>
        public override bool IsValid => _faces.Count > 0 && _faces.All(f => f.UnderlyingSurface() != null && f.UnderlyingSurface().IsValid);

        public bool IsSolid => _faces.Count > 0 && _edges.Count > 0 && _edges.All(e => e.Valence == EdgeAdjacency.Interior);


        /// <summary>
        /// Any single face counts here, trimmed or not, so a planar face with a hole gives true.
        /// Rhino answers true only when the brep is a single untrimmed surface.
        /// </summary>
        public bool IsSurface => _faces.Count == 1;

        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid) return BrepSolidOrientation.None;
                double v = BrepMass.SignedVolume(this);
                if (v > 0) return BrepSolidOrientation.Outward;
                if (v < 0) return BrepSolidOrientation.Inward;
                return BrepSolidOrientation.Unknown;
            }
        }

        public void Flip()
        {
            foreach (BrepFace f in _faces) f.OrientationIsReversed = !f.OrientationIsReversed;
        }

        // ---- building ----

        public int AddSurface(Surface surface)
        {
            if (surface == null) return -1;
            _surfaces.Add(surface);
            return _surfaces.Count - 1;
        }

        internal BrepVertex VertexAt(Point3d p)
        {
            foreach (BrepVertex v in _vertices)
                if (v.Location.DistanceTo(p) <= _joinTolerance) return v;
            var nv = new BrepVertex(this, _vertices.Count, p);
            _vertices.Add(nv);
            return nv;
        }

        // An existing edge with the same ends and middle (either way round), or a new one.
        internal BrepEdge EdgeFor(Curve curve, out bool reversed)
        {
            Point3d a = curve.PointAtStart, b = curve.PointAtEnd, m = curve.PointAt(curve.Domain.Mid);
            double tol = _joinTolerance;
            foreach (BrepEdge e in _edges)
            {
                Point3d ea = e.PointAtStart, eb = e.PointAtEnd;
                bool same = ea.DistanceTo(a) <= tol && eb.DistanceTo(b) <= tol;
                bool flipped = ea.DistanceTo(b) <= tol && eb.DistanceTo(a) <= tol;
                if (!same && !flipped) continue;
                e.EdgeCurve.ClosestPoint(m, out double t);
                if (e.EdgeCurve.PointAt(t).DistanceTo(m) > tol * 10) continue;
                if (same && flipped)
                {
                    // A closed edge: compare directions near the start.
                    Vector3d da = curve.TangentAtStart, de = e.EdgeCurve.TangentAtStart;
                    reversed = da * de < 0;
                }
                else reversed = flipped;
                return e;
            }
            reversed = false;
            var ne = new BrepEdge(this, _edges.Count, curve, VertexAt(a), VertexAt(b));
            _edges.Add(ne);
            return ne;
        }

        // A face on a surface bounded by loops of curves (the first is the outer loop).
        internal BrepFace AddFace(Surface surface, IList<Curve> loops, bool trimmed, bool reversed)
        {
            int si = AddSurface(surface);
            var face = new BrepFace(this, _faces.Count, si) { OrientationIsReversed = reversed, IsTrimmedPlanar = trimmed };
            _faces.Add(face);
            for (int i = 0; i < loops.Count; i++)
            {
                var loop = new BrepLoop(face, i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner);
                foreach (Curve seg in SplitIntoEdges(loops[i]))
                {
                    BrepEdge e = EdgeFor(seg, out bool rev);
                    e._faces.Add(face.FaceIndex);
                    loop._trims.Add(new BrepTrim(loop, e, rev));
                }
                face._loops.Add(loop);
            }
            return face;
        }

        private static IEnumerable<Curve> SplitIntoEdges(Curve loop)
        {
            Curve[] segs = loop.DuplicateSegments();
            if (segs == null || segs.Length == 0) segs = new[] { loop.DuplicateCurve() };
            return segs.Where(s => s != null && s.GetLength() > 0);
        }

        // An untrimmed face: its edges are the surface's boundary iso-curves that have length.
        internal BrepFace AddUntrimmedFace(Surface surface, bool reversed)
        {
            Interval u = surface.Domain(0), v = surface.Domain(1);
            var sides = new List<Curve>
            {
                surface.IsoCurve(0, v.T0),
                surface.IsoCurve(1, u.T1),
                Reversed(surface.IsoCurve(0, v.T1)),
                Reversed(surface.IsoCurve(1, u.T0)),
            };
            var loop = sides.Where(c => c != null && c.GetLength() > _joinTolerance).ToList();
            int si = AddSurface(surface);
            var face = new BrepFace(this, _faces.Count, si) { OrientationIsReversed = reversed };
            _faces.Add(face);
            var bl = new BrepLoop(face, BrepLoopType.Outer);
            foreach (Curve seg in loop)
            {
                BrepEdge e = EdgeFor(seg, out bool rev);
                e._faces.Add(face.FaceIndex);
                bl._trims.Add(new BrepTrim(bl, e, rev));
            }
            face._loops.Add(bl);
            return face;
        }

        private static Curve Reversed(Curve c)
        {
            c?.Reverse();
            return c;
        }

        // Copies a face of another brep into this one, keeping its trims.
        internal BrepFace CopyFace(BrepFace f, Transform? xform = null)
        {
            Surface s = (Surface)f.UnderlyingSurface().Duplicate();
            var loops = f._loops.Select(l => l.To3dCurve()).Where(c => c != null).ToList();
            if (xform.HasValue)
            {
                if (!s.Transform(xform.Value))
                {
                    s = s.ToNurbsSurface();
                    if (s == null || !s.Transform(xform.Value)) return null;
                }
                for (int i = 0; i < loops.Count; i++)
                {
                    if (loops[i].Transform(xform.Value)) continue;
                    // Arcs under a non-uniform transform become NURBS.
                    NurbsCurve nc = loops[i].ToNurbsCurve();
                    if (nc == null || !nc.Transform(xform.Value)) return null;
                    loops[i] = nc;
                }
            }
            if (f.IsTrimmedPlanar) return AddFace(s, loops, true, f.OrientationIsReversed);
            return AddUntrimmedFace(s, f.OrientationIsReversed);
        }

        // ---- queries ----

        internal override IEnumerable<Point3d> BoundingPoints()
        {
            foreach (BrepEdge e in _edges)
                foreach (Point3d p in e.EdgeCurve.GetBoundingBox(true).GetCorners() ?? new Point3d[0]) yield return p;
            foreach (BrepFace f in _faces)
            {
                if (f.IsTrimmedPlanar) continue;
                foreach (Point3d p in f.UnderlyingSurface().ShapePoints()) yield return p;
            }
        }

        public override bool Transform(Transform xform)
        {
            var faces = _faces.ToList();
            var copy = new Brep { _joinTolerance = _joinTolerance };
            foreach (BrepFace f in faces)
                if (copy.CopyFace(f, xform) == null) return false;
            ReplaceWith(copy);
            return true;
        }

        internal void ReplaceWith(Brep other)
        {
            _surfaces.Clear(); _faces.Clear(); _edges.Clear(); _vertices.Clear();
            _surfaces.AddRange(other._surfaces);
            foreach (BrepFace f in other._faces) { f._brep = this; _faces.Add(f); }
            foreach (BrepEdge e in other._edges) { e._brep = this; _edges.Add(e); }
            foreach (BrepVertex v in other._vertices) { v._brep = this; _vertices.Add(v); }
        }

        public override GeometryBase Duplicate()
        {
            var copy = new Brep { _joinTolerance = _joinTolerance };
            foreach (BrepFace f in _faces) copy.CopyFace(f);
            return copy;
        }

        public Brep DuplicateBrep() => (Brep)Duplicate();

        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);

        public Curve[] DuplicateEdgeCurves(bool nakedOnly)
        {
            return _edges.Where(e => !nakedOnly || e.Valence == EdgeAdjacency.Naked).Select(e => e.EdgeCurve.DuplicateCurve()).ToArray();
        }

        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner)
        {
            var r = new List<Curve>();
            foreach (BrepEdge e in _edges)
            {
                if (e.Valence != EdgeAdjacency.Naked) continue;
                BrepTrim t = _faces.SelectMany(f => f._loops).SelectMany(l => l._trims).FirstOrDefault(x => x.Edge == e);
                bool outer = t == null || t.Loop.LoopType == BrepLoopType.Outer;
                if ((outer && nakedOuter) || (!outer && nakedInner)) r.Add(e.EdgeCurve.DuplicateCurve());
            }
            return r.ToArray();
        }

        public void Append(Brep other)
        {
            if (other == null) return;
            foreach (BrepFace f in other._faces.ToList()) CopyFace(f);
        }

        // Edges that meet within the tolerance are merged; returns how many naked edges were joined.
        public int JoinNakedEdges(double tolerance)
        {
            int before = _edges.Count(e => e.Valence == EdgeAdjacency.Naked);
            var copy = new Brep { _joinTolerance = Math.Max(tolerance, _joinTolerance) };
            foreach (BrepFace f in _faces) copy.CopyFace(f);
            int after = copy._edges.Count(e => e.Valence == EdgeAdjacency.Naked);
            if (after >= before) return 0;
            ReplaceWith(copy);
            _joinTolerance = copy._joinTolerance;
            return (before - after) / 2;
        }

        // Merging faces is modelling the stand-in does not do.
        public bool MergeCoplanarFaces(double tolerance) => false;

        /// <summary>
        /// This overload also leaves the brep unchanged and always reports false. Rhino merges
        /// coplanar neighbours and returns true when it did so.
        /// </summary>
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance) => false;

        public Point3d[] DuplicateVertices() => _vertices.Select(v => v.Location).ToArray();

        public double GetArea() => BrepMass.Area(this, out _);

        public double GetVolume() => Math.Abs(BrepMass.SignedVolume(this));

        public Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestPoint(testPoint, out Point3d p, out _, out _, out _, 0.0, out _);
            return p;
        }

        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = 0; normal = Vector3d.Unset;
            double best = double.MaxValue;
            foreach (BrepFace f in _faces)
            {
                Point3d p = f.ClosestPointOnFace(testPoint, out double u, out double v, out int edgeIndex);
                double d = p.DistanceTo(testPoint);
                if (d >= best) continue;
                best = d;
                closestPoint = p; s = u; t = v;
                normal = f.NormalAt(u, v);
                ci = edgeIndex >= 0 ? new ComponentIndex(ComponentIndexType.BrepEdge, edgeIndex) : new ComponentIndex(ComponentIndexType.BrepFace, f.FaceIndex);
            }
            if (!closestPoint.IsValid) return false;
            return maximumDistance <= 0 || best <= maximumDistance;
        }

        // Ray parity against the brep's meshed faces, with a few ray directions to avoid grazing hits.
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid) return false;
            var mesh = new Mesh();
            foreach (Mesh m in Mesh.CreateFromBrep(this, MeshingParameters.Default) ?? new Mesh[0]) mesh.Append(m);
            if (mesh.Faces.Count == 0) return false;
            if (ClosestPoint(point).DistanceTo(point) <= tolerance) return !strictlyIn;
            var dirs = new[] { new Vector3d(0.5773, 0.5774, 0.5775), new Vector3d(-0.31, 0.73, 0.61), new Vector3d(0.11, -0.37, 0.92) };
            int votes = 0;
            foreach (Vector3d d in dirs)
                if (Intersect.Intersection.MeshRayHits(mesh, new Ray3d(point, d)) % 2 == 1) votes++;
            return votes >= 2;
        }

        public Brep CapPlanarHoles(double tolerance)
        {
            Curve[] naked = DuplicateEdgeCurves(true);
            if (naked.Length == 0) return null;
            Curve[] loops = Curve.JoinCurves(naked, Math.Max(tolerance, _joinTolerance));
            var caps = new List<Brep>();
            foreach (Curve loop in loops)
            {
                if (!loop.IsClosed) return null;
                Brep[] cap = CreatePlanarBreps(loop, tolerance);
                if (cap == null || cap.Length != 1) return null;
                caps.Add(cap[0]);
            }
            var result = (Brep)Duplicate();
            result._joinTolerance = Math.Max(tolerance, _joinTolerance);
            foreach (Brep c in caps)
                foreach (BrepFace f in c._faces) result.CopyFace(f);
            // Caps follow the orientation of the faces they close.
            result.OrientConsistently();
            return result;
        }

        // Flips faces so neighbours run their shared edges in opposite directions, starting from each component's
        // first face; closed results then face outward.
        internal void OrientConsistently()
        {
            var visited = new bool[_faces.Count];
            var trimsByEdge = _faces.SelectMany(f => f._loops).SelectMany(l => l._trims).GroupBy(t => t.Edge.EdgeIndex).ToDictionary(g => g.Key, g => g.ToList());
            bool Forward(BrepTrim t) => t.IsReversed() != t.Face.OrientationIsReversed;
            for (int start = 0; start < _faces.Count; start++)
            {
                if (visited[start]) continue;
                visited[start] = true;
                var queue = new Queue<BrepFace>();
                queue.Enqueue(_faces[start]);
                while (queue.Count > 0)
                {
                    BrepFace f = queue.Dequeue();
                    foreach (BrepTrim t in f._loops.SelectMany(l => l._trims))
                    {
                        if (!trimsByEdge.TryGetValue(t.Edge.EdgeIndex, out var shared) || shared.Count != 2) continue;
                        BrepTrim other = shared[0] == t ? shared[1] : shared[0];
                        BrepFace g = other.Face;
                        if (g == f || visited[g.FaceIndex]) continue;
                        if (Forward(other) == Forward(t)) g.OrientationIsReversed = !g.OrientationIsReversed;
                        visited[g.FaceIndex] = true;
                        queue.Enqueue(g);
                    }
                }
            }
            if (IsSolid && SolidOrientation == BrepSolidOrientation.Inward) Flip();
        }

        public Brep[] GetConnectedComponents()
        {
            var groups = new List<List<BrepFace>>();
            var seen = new HashSet<int>();
            foreach (BrepFace start in _faces)
            {
                if (!seen.Add(start.FaceIndex)) continue;
                var group = new List<BrepFace>();
                var stack = new Stack<BrepFace>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    BrepFace f = stack.Pop();
                    group.Add(f);
                    foreach (int ei in f.AdjacentEdges())
                        foreach (int fi in _edges[ei]._faces)
                            if (seen.Add(fi)) stack.Push(_faces[fi]);
                }
                groups.Add(group);
            }
            return groups.Select(g =>
            {
                var b = new Brep { _joinTolerance = _joinTolerance };
                foreach (BrepFace f in g.OrderBy(x => x.FaceIndex)) b.CopyFace(f);
                return b;
            }).ToArray();
        }

        internal bool MorphControlPoints(SpaceMorph morph)
        {
            var copy = new Brep { _joinTolerance = _joinTolerance };
            foreach (BrepFace f in _faces)
            {
                NurbsSurface ns = f.UnderlyingSurface().ToNurbsSurface();
                if (ns == null) return false;
                ns.MorphControlPoints(morph);
                if (f.IsTrimmedPlanar)
                {
                    var loops = f._loops.Select(l => l.To3dCurve()).ToList();
                    foreach (Curve c in loops)
                        if (!c.MorphControlPoints(morph)) return false;
                    copy.AddFace(ns, loops, true, f.OrientationIsReversed);
                }
                else copy.AddUntrimmedFace(ns, f.OrientationIsReversed);
            }
            ReplaceWith(copy);
            return true;
        }

        // ---- constructors ----

        public static Brep CreateFromSurface(Surface surface)
        {
            if (surface == null || !surface.IsValid) return null;
            if (surface is BrepFace bf) return bf.DuplicateFace(false);
            var b = new Brep();
            b.AddUntrimmedFace((Surface)surface.Duplicate(), false);
            return b;
        }

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance)
        {
            var outline = new PolylineCurve(new[] { corner1, corner2, corner3, corner1 });
            Brep[] r = CreatePlanarBreps(outline, tolerance);
            return r != null && r.Length == 1 ? r[0] : null;
        }

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            if (corner1.DistanceTo(corner2) <= tolerance || corner2.DistanceTo(corner3) <= tolerance
                || corner3.DistanceTo(corner4) <= tolerance || corner4.DistanceTo(corner1) <= tolerance)
                return null;
            var b = new Brep { _joinTolerance = Math.Max(tolerance, 1e-9) };
            b.AddUntrimmedFace(NurbsSurface.CreateFromCorners(corner1, corner2, corner3, corner4), false);
            return b;
        }

        public static Brep CreateFromBox(BoundingBox box) => box.IsValid ? CreateFromBox(box.GetCorners()) : null;

        public static Brep CreateFromBox(Box box) => box.IsValid ? CreateFromBox(box.GetCorners()) : null;

        // Corners 0-3 are the bottom counter-clockwise, 4-7 the top above them.
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners?.ToArray();
            if (c == null || c.Length != 8) return null;
            var quads = new[] { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            double size = c[0].DistanceTo(c[6]);
            if (size <= 0) return null;
            var b = new Brep { _joinTolerance = size * 1e-9 };
            foreach (int[] q in quads)
            {
                var outline = new PolylineCurve(new[] { c[q[0]], c[q[1]], c[q[2]], c[q[3]], c[q[0]] });
                if (!AddPlanarRegion(b, new List<Curve> { outline }, size * 1e-9)) return null;
            }
            if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
            return b;
        }

        // One trimmed planar face: the first curve is the outer boundary, the rest holes.
        internal static bool AddPlanarRegion(Brep b, List<Curve> loops, double tolerance)
        {
            if (!loops[0].TryGetPlane(out Plane plane, Math.Max(tolerance, RhinoMath.SqrtEpsilon))) return false;
            var oriented = new List<Curve>();
            for (int i = 0; i < loops.Count; i++)
            {
                Curve c = loops[i].DuplicateCurve();
                CurveOrientation o = c.ClosedCurveOrientation(plane);
                if ((i == 0 && o == CurveOrientation.Clockwise) || (i > 0 && o == CurveOrientation.CounterClockwise)) c.Reverse();
                oriented.Add(c);
            }
            var box = BoundingBox.Empty;
            foreach (Curve c in oriented)
                foreach (double t in c.SampleParameters())
                {
                    plane.RemapToPlaneSpace(c.PointAt(t), out Point3d q);
                    box.Union(new Point3d(q.X, q.Y, 0));
                }
            if (!box.IsValid || box.Diagonal.X <= 0 || box.Diagonal.Y <= 0) return false;
            var srf = new PlaneSurface(plane, new Interval(box.Min.X, box.Max.X), new Interval(box.Min.Y, box.Max.Y));
            b.AddFace(srf, oriented, true, false);
            return true;
        }

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        // Closed planar curves become planar faces; curves inside another in the same plane become its holes.
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = inputLoops?.Where(c => c != null && c.IsClosed).ToList();
            if (loops == null || loops.Count == 0) return null;
            double tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
            var planes = new List<Plane>();
            foreach (Curve c in loops)
            {
                if (!c.TryGetPlane(out Plane p, tol)) return null;
                planes.Add(p);
            }
            int n = loops.Count;
            var areas = loops.Select((c, i) => Math.Abs(c.SignedArea(planes[i]))).ToArray();
            var parent = Enumerable.Repeat(-1, n).ToArray();
            var depth = new int[n];
            for (int i = 0; i < n; i++)
            {
                double bestArea = double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (i == j || areas[j] <= areas[i]) continue;
                    if (!loops[i].IsInPlane(planes[j], tol)) continue;
                    Point3d probe = loops[i].PointAtStart;
                    if (loops[j].Contains(probe, planes[j], tol) != PointContainment.Inside) continue;
                    depth[i]++;
                    if (areas[j] < bestArea) { bestArea = areas[j]; parent[i] = j; }
                }
            }
            var result = new List<Brep>();
            for (int i = 0; i < n; i++)
            {
                if (depth[i] % 2 == 1) continue;
                var group = new List<Curve> { loops[i] };
                for (int j = 0; j < n; j++)
                    if (parent[j] == i && depth[j] % 2 == 1) group.Add(loops[j]);
                var b = new Brep { _joinTolerance = tol };
                if (!AddPlanarRegion(b, group, tol)) return null;
                result.Add(b);
            }
            return result.Count > 0 ? result.ToArray() : null;
        }

        // Two to four edge curves: a ruled surface for two, a Coons patch for three or four; a single closed planar
        // curve gives its planar face.
        public static Brep CreateEdgeSurface(IEnumerable<Curve> curves)
        {
            var list = curves?.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            if (list == null) return null;
            if (list.Count == 1 && list[0].IsClosed)
            {
                Brep[] planar = CreatePlanarBreps(list[0], RhinoMath.SqrtEpsilon);
                return planar != null && planar.Length == 1 ? planar[0] : null;
            }
            if (list.Count < 2 || list.Count > 4) return null;
            if (list.Count == 2)
            {
                Curve a = list[0], c = list[1];
                if (a.PointAtStart.DistanceTo(c.PointAtStart) + a.PointAtEnd.DistanceTo(c.PointAtEnd)
                    > a.PointAtStart.DistanceTo(c.PointAtEnd) + a.PointAtEnd.DistanceTo(c.PointAtStart)) c.Reverse();
                NurbsSurface ruled = NurbsSurface.CreateRuled(a, c);
                return ruled == null ? null : CreateFromSurface(ruled);
            }
            // Chain the sides end to start.
            double tol = 1e-6 * Math.Max(1.0, list.Max(x => x.GetBoundingBox(false).Diagonal.Length));
            var chain = new List<Curve> { list[0] };
            var pool = list.Skip(1).ToList();
            while (pool.Count > 0)
            {
                Point3d end = chain[chain.Count - 1].PointAtEnd;
                int k = pool.FindIndex(x => x.PointAtStart.DistanceTo(end) <= tol * 1000 || x.PointAtEnd.DistanceTo(end) <= tol * 1000);
                if (k < 0) return null;
                Curve next = pool[k];
                pool.RemoveAt(k);
                if (next.PointAtStart.DistanceTo(end) > next.PointAtEnd.DistanceTo(end)) next.Reverse();
                chain.Add(next);
            }
            if (chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) > tol * 1000) return null;
            var srf = new CoonsSurface(chain);
            var b = new Brep { _joinTolerance = tol };
            int si = b.AddSurface(srf);
            var face = new BrepFace(b, 0, si);
            b._faces.Add(face);
            var loop = new BrepLoop(face, BrepLoopType.Outer);
            foreach (Curve side in chain)
            {
                BrepEdge e = b.EdgeFor(side, out bool rev);
                e._faces.Add(0);
                loop._trims.Add(new BrepTrim(loop, e, rev));
            }
            face._loops.Add(loop);
            return b;
        }

        // A closed or open profile pushed straight along a vector, with planar caps for closed planar profiles.
        internal static Brep ExtrudeCurve(Curve profile, Vector3d path, bool cap)
        {
            if (profile == null || path.IsTiny()) return null;
            Curve p = Simplified(profile);
            if (p.IsClosed && p.ClosedCurveOrientation(path) == CurveOrientation.Clockwise) p.Reverse();
            double size = Math.Max(p.GetBoundingBox(false).Diagonal.Length, path.Length);
            var b = new Brep { _joinTolerance = size * 1e-9 };
            foreach (Curve seg in p.DuplicateSegments())
            {
                if (seg.TryGetPolyline(out Polyline pl) && pl.Count == 2)
                    b.AddUntrimmedFace(NurbsSurface.CreateFromCorners(pl[0], pl[1], pl[1] + path, pl[0] + path), false);
                else
                    b.AddUntrimmedFace(new Extrusion(seg, path, false), false);
            }
            if (cap)
            {
                if (!p.IsClosed) return null;
                Curve bottom = p.DuplicateCurve(), top = p.DuplicateCurve();
                top.Translate(path);
                if (!AddPlanarRegion(b, new List<Curve> { bottom }, size * 1e-9)) return null;
                if (!AddPlanarRegion(b, new List<Curve> { top }, size * 1e-9)) return null;
                BrepFace bf = b._faces[b._faces.Count - 2], tf = b._faces[b._faces.Count - 1];
                if (bf.NormalAt(bf.Domain(0).Mid, bf.Domain(1).Mid) * path > 0) bf.OrientationIsReversed = !bf.OrientationIsReversed;
                if (tf.NormalAt(tf.Domain(0).Mid, tf.Domain(1).Mid) * path < 0) tf.OrientationIsReversed = !tf.OrientationIsReversed;
                if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
            }
            return b;
        }

        // A planar face thickened straight along its normal: the face, its moved copy and walls along every edge.
        private static Brep Slab(BrepFace face, double from, double to, double tolerance)
        {
            if (!face.TryGetPlane(out Plane plane, Math.Max(tolerance, RhinoMath.SqrtEpsilon))) return null;
            Vector3d n = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
            var loops = face._loops.Select(l => l.To3dCurve()).ToList();
            if (loops.Any(c => c == null)) return null;
            foreach (Curve c in loops) c.Translate(n * from);
            return ExtrudeLoops(loops, n * (to - from));
        }

        // A planar region (outer loop, then holes) pushed along a vector into a closed solid facing outward.
        // Straight runs through collinear points become single edges, so each makes one side face.
        private static Curve Simplified(Curve c)
        {
            if (c.TryGetPolyline(out Polyline run) && run.MergeColinearSegments(RhinoMath.SqrtEpsilon, true) > 0) return new PolylineCurve(run);
            return c.DuplicateCurve();
        }

        internal static Brep ExtrudeLoops(IList<Curve> loops, Vector3d path)
        {
            loops = loops.Select(Simplified).ToList();
            Brep outer = ExtrudeCurve(loops[0], path, true);
            if (outer == null || loops.Count == 1) return outer;
            var b = new Brep { _joinTolerance = outer._joinTolerance };
            foreach (BrepFace f in outer._faces.Take(outer._faces.Count - 2)) b.CopyFace(f);
            foreach (Curve hole in loops.Skip(1))
            {
                Brep w = ExtrudeCurve(hole, path, false);
                if (w == null) return null;
                // Hole walls face into the hole.
                foreach (BrepFace f in w._faces)
                {
                    BrepFace nf = b.CopyFace(f);
                    if (nf != null) nf.OrientationIsReversed = !nf.OrientationIsReversed;
                }
            }
            var capBottom = loops.Select(c => c.DuplicateCurve()).ToList();
            var capTop = loops.Select(c => { Curve d = c.DuplicateCurve(); d.Translate(path); return d; }).ToList();
            if (!AddPlanarRegion(b, capBottom, b._joinTolerance) || !AddPlanarRegion(b, capTop, b._joinTolerance)) return null;
            int last = b._faces.Count;
            BrepFace bf = b._faces[last - 2], tf = b._faces[last - 1];
            if (bf.NormalAt(bf.Domain(0).Mid, bf.Domain(1).Mid) * path > 0) bf.OrientationIsReversed = !bf.OrientationIsReversed;
            if (tf.NormalAt(tf.Domain(0).Mid, tf.Domain(1).Mid) * path < 0) tf.OrientationIsReversed = !tf.OrientationIsReversed;
            if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
            return b;
        }

        // Planar faces only: the face is moved along its normal, or thickened into a slab.
        public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
        {
            // A curved face gives null here, while Rhino's offset also accepts curved faces.
            if (face == null || !face.IsPlanar(Math.Max(offsetTolerance, RhinoMath.SqrtEpsilon))) return null;
            if (createSolid)
            {
                double from = bothSides ? -offsetDistance : 0.0, to = offsetDistance;
                if (from == to) return null;
                return Slab(face, Math.Min(from, to), Math.Max(from, to), offsetTolerance);
            }
            Brep moved = face.DuplicateFace(false);
            Vector3d n = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
            moved.Translate(n * offsetDistance);
            return moved;
        }

        // Planar straight-edged faces move along their normals, corners where the moved planes meet; a single planar
        // face with curved edges is moved whole. Curved faces fail as the host fails.
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            // The extend argument is never read, and the blend and wall outputs stay empty in
            // every case. Rhino uses extend while building the offset.
            outBlends = new Brep[0];
            outWalls = new Brep[0];
            if (brep == null || brep._faces.Count == 0 || distance == 0) return new Brep[0];
            Brep r = PolyhedralOffset(brep, distance, solid, tolerance);
            if (r == null && brep._faces.Count == 1) r = CreateFromOffsetFace(brep._faces[0], distance, tolerance, false, solid);
            if (r == null) return new Brep[0];
            if (r.IsSolid && r.SolidOrientation == BrepSolidOrientation.Inward) r.Flip();
            return new[] { r };
        }

        private static Brep PolyhedralOffset(Brep brep, double d, bool solid, double tolerance)
        {
            double tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
            var normals = new Dictionary<int, Vector3d>();
            var facesAt = new Dictionary<int, List<Vector3d>>();
            foreach (BrepFace f in brep._faces)
            {
                if (!f.TryGetPlane(out Plane fp, tol)) return null;
                foreach (BrepTrim t in f._loops.SelectMany(l => l._trims))
                {
                    if (!t.Edge.IsLinear(tol)) return null;
                    foreach (BrepVertex v in new[] { t.Edge.StartVertex, t.Edge.EndVertex })
                    {
                        if (!facesAt.TryGetValue(v.VertexIndex, out var list)) facesAt[v.VertexIndex] = list = new List<Vector3d>();
                        if (!list.Any(n => n.IsParallelTo(fp.ZAxis, 1e-6) == 1)) list.Add(fp.ZAxis);
                    }
                }
            }
            // Each corner moves by the smallest step that puts it on every moved plane around it.
            var moved = new Dictionary<int, Point3d>();
            foreach (var kv in facesAt)
            {
                if (!CornerStep(kv.Value, d, out Vector3d step)) return null;
                moved[kv.Key] = brep._vertices[kv.Key].Location + step;
            }
            Point3d Move(Point3d p)
            {
                BrepVertex v = brep._vertices.OrderBy(x => x.Location.DistanceToSquared(p)).First();
                return moved[v.VertexIndex];
            }
            var result = new Brep { _joinTolerance = Math.Max(brep._joinTolerance, tol) };
            foreach (BrepFace f in brep._faces)
            {
                f.TryGetPlane(out Plane fp, tol);
                var loops = new List<Curve>();
                foreach (BrepLoop l in f._loops)
                {
                    Curve c = l.To3dCurve();
                    if (c == null || !c.TryGetPolyline(out Polyline pl)) return null;
                    loops.Add(new PolylineCurve(pl.Select(Move)));
                }
                if (!AddPlanarRegion(result, loops, tol)) return null;
                BrepFace nf = result._faces[result._faces.Count - 1];
                if (nf.NormalAt(nf.Domain(0).Mid, nf.Domain(1).Mid) * fp.ZAxis < 0) nf.OrientationIsReversed = true;
            }
            if (solid)
            {
                foreach (BrepFace f in brep._faces)
                {
                    BrepFace back = result.CopyFace(f);
                    if (back != null) back.OrientationIsReversed = !back.OrientationIsReversed;
                }
                foreach (BrepEdge e in brep._edges.Where(x => x.Valence == EdgeAdjacency.Naked))
                {
                    Point3d a = e.StartVertex.Location, b = e.EndVertex.Location;
                    Brep wall = CreateFromCornerPoints(a, b, moved[e.EndVertex.VertexIndex], moved[e.StartVertex.VertexIndex], tol);
                    if (wall == null) return null;
                    result.CopyFace(wall._faces[0]);
                }
                result.OrientConsistently();
            }
            return result;
        }

        // Least-norm step with n . step = d for each (distinct) normal.
        private static bool CornerStep(List<Vector3d> normals, double d, out Vector3d step)
        {
            step = Vector3d.Zero;
            int k = normals.Count;
            if (k == 0) return false;
            if (k == 1) { step = normals[0] * d; return true; }
            if (k == 2)
            {
                double c = normals[0] * normals[1], den = 1 - c * c;
                if (den < 1e-12) { step = normals[0] * d; return true; }
                double a = d * (1 - c) / den;
                step = (normals[0] + normals[1]) * a;
                return true;
            }
            // Three or more: least squares on the normal equations.
            var m = new double[3, 3];
            var rhs = new double[3];
            foreach (Vector3d n in normals)
                for (int i = 0; i < 3; i++)
                {
                    rhs[i] += n[i] * d;
                    for (int j = 0; j < 3; j++) m[i, j] += n[i] * n[j];
                }
            var t = Geometry.Transform.Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) t[i, j] = m[i, j];
            if (!t.TryGetInverse(out Transform inv)) return false;
            step = new Vector3d(
                inv.M00 * rhs[0] + inv.M01 * rhs[1] + inv.M02 * rhs[2],
                inv.M10 * rhs[0] + inv.M11 * rhs[1] + inv.M12 * rhs[2],
                inv.M20 * rhs[0] + inv.M21 * rhs[1] + inv.M22 * rhs[2]);
            return true;
        }

        // Sweeps along a straight rail or a polyline rail with mitred corners; other rails fail as the host does.
        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance)
        {
            // The closed argument is ignored: SweepPolyline closes the sweep only when the rail is
            // closed and keeps more than three distinct points. Rhino uses the flag to request a
            // closed sweep along a closed rail.
            Brep b = SweepPolyline(rail, shape, tolerance);
            return b == null ? new Brep[0] : new[] { b };
        }

        public static Brep[] CreateFromSweepSegmented(Curve rail, Curve shape, bool closed, double tolerance)
        {
            return CreateFromSweep(rail, shape, closed, tolerance);
        }

        internal static Brep SweepPolyline(Curve rail, Curve shape, double tolerance)
        {
            if (rail == null || shape == null || !rail.TryGetPolyline(out Polyline pl)) return null;
            var pts = pl.ToList();
            for (int i = pts.Count - 1; i > 0; i--) if (pts[i].DistanceTo(pts[i - 1]) <= tolerance) pts.RemoveAt(i);
            if (pts.Count < 2) return null;
            bool closed = rail.IsClosed && pts.Count > 3;
            int segCount = pts.Count - 1;
            // Each corner's section is the previous one carried along the segment onto the mitre plane there.
            var sections = new List<Curve>();
            Curve current = shape.DuplicateCurve();
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3d dirIn = i > 0 ? pts[i] - pts[i - 1] : (closed ? pts[0] - pts[pts.Count - 2] : pts[1] - pts[0]);
                Vector3d dirOut = i < pts.Count - 1 ? pts[i + 1] - pts[i] : (closed ? pts[1] - pts[0] : dirIn);
                dirIn.Unitize(); dirOut.Unitize();
                Vector3d miter = dirIn + dirOut;
                if (!miter.Unitize()) return null;
                var miterPlane = new Plane(pts[i], miter);
                if (i == 0 && !closed)
                {
                    sections.Add(current);
                    continue;
                }
                Vector3d along = i == 0 ? dirOut : dirIn;
                Curve next = current.DuplicateCurve();
                if (!next.Transform(ObliqueProjection(along, miterPlane))) return null;
                if (i == pts.Count - 1 && closed && next.PointAtStart.DistanceTo(sections[0].PointAtStart) <= Math.Max(tolerance, 1e-9) * 10)
                    next = sections[0].DuplicateCurve();
                sections.Add(next);
                current = next;
            }
            var b = new Brep { _joinTolerance = Math.Max(tolerance, 1e-9) };
            for (int i = 0; i < segCount; i++)
            {
                Curve[] a = sections[i].DuplicateSegments(), c = sections[i + 1].DuplicateSegments();
                if (a.Length != c.Length) return null;
                for (int k = 0; k < a.Length; k++)
                {
                    Brep side = CreateEdgeSurface(new[] { a[k], c[k] });
                    if (side == null) return null;
                    foreach (BrepFace f in side._faces) b.CopyFace(f);
                }
            }
            b.OrientConsistently();
            return b;
        }

        // Moves points along a direction until they reach the plane.
        private static Transform ObliqueProjection(Vector3d along, Plane target)
        {
            Vector3d n = target.ZAxis;
            double den = along * n;
            if (Math.Abs(den) < 1e-12) return Geometry.Transform.Unset;
            var m = Geometry.Transform.Identity;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++) m[r, c] = (r == c ? 1.0 : 0.0) - along[r] * n[c] / den;
            double d = (n * (Vector3d)target.Origin) / den;
            m.M03 = along.X * d; m.M13 = along.Y * d; m.M23 = along.Z * d;
            return m;
        }

        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var list = brepsToJoin?.Where(x => x != null).ToList();
            if (list == null || list.Count == 0) return null;
            var all = new Brep { _joinTolerance = Math.Max(tolerance, 1e-12) };
            foreach (Brep b in list)
                foreach (BrepFace f in b._faces) all.CopyFace(f);
            Brep[] parts = all.GetConnectedComponents();
            foreach (Brep p in parts) p.OrientConsistently();
            return parts;
        }

        public static Brep MergeBreps(IEnumerable<Brep> brepsToMerge, double tolerance)
        {
            var list = brepsToMerge?.Where(x => x != null).ToList();
            if (list == null || list.Count == 0) return null;
            var all = new Brep { _joinTolerance = Math.Max(tolerance, 1e-12) };
            foreach (Brep b in list)
                foreach (BrepFace f in b._faces) all.CopyFace(f);
            return all;
        }
    }

    public class BrepFace : Surface
    {
        internal Brep _brep;
        internal readonly List<BrepLoop> _loops = new List<BrepLoop>();

        internal BrepFace(Brep brep, int index, int surfaceIndex)
        {
            _brep = brep; FaceIndex = index; SurfaceIndex = surfaceIndex;
        }

        public Brep Brep => _brep;
        public int FaceIndex { get; internal set; }
        public int SurfaceIndex { get; private set; }
        public bool OrientationIsReversed { get; set; }
        internal bool IsTrimmedPlanar { get; set; }

        public BrepLoopList Loops => new BrepLoopList(_loops);
        public BrepLoop OuterLoop => _loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);

        public Surface UnderlyingSurface() => _brep._surfaces[SurfaceIndex];

        public bool ChangeSurface(int surfaceIndex)
        {
            if (surfaceIndex < 0 || surfaceIndex >= _brep._surfaces.Count) return false;
            SurfaceIndex = surfaceIndex;
            return true;
        }

        public override bool IsValid => UnderlyingSurface().IsValid;
        public override Interval Domain(int direction) => UnderlyingSurface().Domain(direction);
        public override int Degree(int direction) => UnderlyingSurface().Degree(direction);
        public override Point3d PointAt(double u, double v) => UnderlyingSurface().PointAt(u, v);
        internal override double[] SpanBreaks(int direction) => UnderlyingSurface().SpanBreaks(direction);
        internal override int SamplesPerSpan => UnderlyingSurface().SamplesPerSpan;

        public override Vector3d NormalAt(double u, double v)
        {
            Vector3d n = UnderlyingSurface().NormalAt(u, v);
            return OrientationIsReversed ? -n : n;
        }

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => UnderlyingSurface().ClosestPoint(testPoint, out u, out v);

        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            if (!UnderlyingSurface().TryGetPlane(out plane, tolerance)) return false;
            if (OrientationIsReversed) plane.Flip();
            return true;
        }

        public override Curve IsoCurve(int direction, double constantParameter) => UnderlyingSurface().IsoCurve(direction, constantParameter);

        public override NurbsSurface ToNurbsSurface() => UnderlyingSurface().ToNurbsSurface();

        public override Brep ToBrep() => DuplicateFace(false);

        internal override IEnumerable<Point3d> BoundingPoints()
        {
            if (!IsTrimmedPlanar) return UnderlyingSurface().ShapePoints();
            return _loops.SelectMany(l => l._trims).SelectMany(t => t.Edge.EdgeCurve.GetBoundingBox(true).GetCorners());
        }

        internal override IEnumerable<Point3d> ShapePoints() => BoundingPoints();

        public int[] AdjacentEdges() => _loops.SelectMany(l => l._trims).Select(t => t.Edge.EdgeIndex).Distinct().ToArray();

        public int[] AdjacentFaces()
        {
            return AdjacentEdges().SelectMany(e => _brep._edges[e]._faces).Where(f => f != FaceIndex).Distinct().ToArray();
        }

        /// <summary>
        /// duplicateMeshes is never read, since faces here carry no meshes. Rhino copies the face's
        /// meshes when the argument is true.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            var b = new Brep { _joinTolerance = _brep._joinTolerance };
            b.CopyFace(this);
            return b;
        }

        public Surface DuplicateSurface() => (Surface)UnderlyingSurface().Duplicate();

        // Untrimmed faces, and trimmed ones whose outer loop is exactly the surface's rectangle.
        public bool IsSurface
        {
            get
            {
                if (!IsTrimmedPlanar) return true;
                if (_loops.Count != 1 || _loops[0]._trims.Count != 4) return false;
                Interval a = Domain(0), b = Domain(1);
                var corners = new[] { PointAt(a.T0, b.T0), PointAt(a.T1, b.T0), PointAt(a.T1, b.T1), PointAt(a.T0, b.T1) };
                double tol = Math.Max(_brep._joinTolerance, RhinoMath.SqrtEpsilon);
                return _loops[0]._trims.All(t => t.Edge.IsLinear(tol) && corners.Any(c => c.DistanceTo(t.Edge.PointAtStart) <= tol));
            }
        }

        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            Interval a = Domain(0), b = Domain(1);
            if (!a.IncludesParameter(u) || !b.IncludesParameter(v)) return PointFaceRelation.Exterior;
            double tol = Math.Max(_brep._joinTolerance, RhinoMath.SqrtEpsilon);
            Point3d p = PointAt(u, v);
            foreach (BrepTrim t in _loops.SelectMany(l => l._trims))
            {
                t.Edge.EdgeCurve.ClosestPoint(p, out double s);
                if (t.Edge.EdgeCurve.PointAt(s).DistanceTo(p) <= tol) return PointFaceRelation.Boundary;
            }
            return InsideTrims(u, v) ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }

        // Straight paths only: the face's loops pushed along the path, capped into a solid when asked.
        public Brep CreateExtrusion(Curve pathCurve, bool cap)
        {
            if (pathCurve == null || !pathCurve.IsLinear(RhinoMath.SqrtEpsilon)) return null;
            Vector3d path = pathCurve.PointAtEnd - pathCurve.PointAtStart;
            var loops = _loops.Select(l => l.To3dCurve()).ToList();
            if (loops.Count == 0 || loops.Any(c => c == null)) return null;
            if (cap) return IsPlanar(RhinoMath.SqrtEpsilon) ? Brep.ExtrudeLoops(loops, path) : null;
            var walls = new Brep { _joinTolerance = _brep._joinTolerance };
            foreach (Curve c in loops)
            {
                Brep w = Brep.ExtrudeCurve(c, path, false);
                if (w == null) return null;
                walls.Append(w);
            }
            return walls;
        }

        // True when the point (in surface parameters) is inside the trims.
        internal bool InsideTrims(double u, double v)
        {
            if (!IsTrimmedPlanar || !UnderlyingSurface().TryGetPlane(out Plane plane)) return true;
            Point3d p = UnderlyingSurface().PointAt(u, v);
            for (int i = 0; i < _loops.Count; i++)
            {
                Curve c = _loops[i].To3dCurve();
                if (c == null) continue;
                bool inside = c.Contains(p, plane, RhinoMath.SqrtEpsilon) != PointContainment.Outside;
                if (i == 0 && !inside) return false;
                if (i > 0 && c.Contains(p, plane, RhinoMath.SqrtEpsilon) == PointContainment.Inside) return false;
            }
            return true;
        }

        // Closest point on the trimmed face; edgeIndex is set when it lies on an edge.
        internal Point3d ClosestPointOnFace(Point3d testPoint, out double u, out double v, out int edgeIndex)
        {
            edgeIndex = -1;
            ClosestPoint(testPoint, out u, out v);
            Point3d onSurface = PointAt(u, v);
            if (InsideTrims(u, v))
            {
                bool onBoundary = !IsTrimmedPlanar && (u == Domain(0).Min || u == Domain(0).Max || v == Domain(1).Min || v == Domain(1).Max);
                if (!onBoundary) return onSurface;
            }
            double best = double.MaxValue;
            Point3d bestP = onSurface;
            foreach (BrepTrim t in _loops.SelectMany(l => l._trims))
            {
                t.Edge.EdgeCurve.ClosestPoint(testPoint, out double s);
                Point3d p = t.Edge.EdgeCurve.PointAt(s);
                double d = p.DistanceTo(testPoint);
                if (d < best) { best = d; bestP = p; edgeIndex = t.Edge.EdgeIndex; }
            }
            ClosestPoint(bestP, out u, out v);
            if (onSurface.DistanceTo(testPoint) < best - RhinoMath.SqrtEpsilon && !IsTrimmedPlanar) { edgeIndex = -1; return onSurface; }
            return bestP;
        }

        public override bool Transform(Transform xform) => false;

        public override GeometryBase Duplicate() => DuplicateFace(false);
    }

    public class BrepEdge : Curve
    {
        internal Brep _brep;
        internal Curve _curve;
        internal readonly List<int> _faces = new List<int>();

        internal BrepEdge(Brep brep, int index, Curve curve, BrepVertex start, BrepVertex end)
        {
            _brep = brep; EdgeIndex = index; _curve = curve; StartVertex = start; EndVertex = end;
        }

        public Brep Brep => _brep;
        public int EdgeIndex { get; }
        public Curve EdgeCurve => _curve;
        public BrepVertex StartVertex { get; }
        public BrepVertex EndVertex { get; }

        public EdgeAdjacency Valence
        {
            get
            {
                switch (_faces.Count)
                {
                    case 0: return EdgeAdjacency.None;
                    case 1: return EdgeAdjacency.Naked;
                    case 2: return EdgeAdjacency.Interior;
                    default: return EdgeAdjacency.NonManifold;
                }
            }
        }

        public int[] AdjacentFaces() => _faces.Distinct().ToArray();

        // Two faces meet here without a crease sharper than the angle.
        public bool IsSmoothManifoldEdge(double angleToleranceRadians)
        {
            if (_faces.Count != 2) return false;
            Point3d m = PointAt(Domain.Mid);
            BrepFace fa = _brep._faces[_faces[0]], fb = _brep._faces[_faces[1]];
            fa.ClosestPoint(m, out double ua, out double va);
            fb.ClosestPoint(m, out double ub, out double vb);
            return Vector3d.VectorAngle(fa.NormalAt(ua, va), fb.NormalAt(ub, vb)) <= angleToleranceRadians;
        }

        public override Interval Domain
        {
            get { return _curve.Domain; }
            set { }
        }

        public override bool IsValid => _curve.IsValid;
        public override bool IsClosed => _curve.IsClosed;
        public override Point3d PointAt(double t) => _curve.PointAt(t);
        internal override Vector3d FirstDerivative(double t) => _curve.FirstDerivative(t);
        internal override double[] SpanBreaks() => _curve.SpanBreaks();
        internal override int SamplesPerSpan => _curve.SamplesPerSpan;
        internal override IEnumerable<Point3d> ShapePoints() => _curve.ShapePoints();
        internal override double ClosestParameter(Point3d testPoint) => _curve.ClosestParameter(testPoint);
        public override double GetLength(Interval subdomain) => _curve.GetLength(subdomain);
        public override bool TryGetPolyline(out Polyline polyline) => _curve.TryGetPolyline(out polyline);
        public override bool IsLinear(double tolerance) => _curve.IsLinear(tolerance);
        public override bool Transform(Transform xform) => false;
        public override bool Reverse() => false;
        internal override Curve SubCurve(double t0, double t1) => _curve.SubCurve(t0, t1);
        public override Curve[] DuplicateSegments() => _curve.DuplicateSegments();
        public override NurbsCurve ToNurbsCurve() => _curve.ToNurbsCurve();
        public override GeometryBase Duplicate() => _curve.Duplicate();
    }

    public class BrepVertex : Point
    {
        internal Brep _brep;

        internal BrepVertex(Brep brep, int index, Point3d location) : base(location)
        {
            _brep = brep; VertexIndex = index;
        }

        public int VertexIndex { get; }

    }

    public class BrepLoop
    {
        internal readonly List<BrepTrim> _trims = new List<BrepTrim>();

        internal BrepLoop(BrepFace face, BrepLoopType type)
        {
            Face = face; LoopType = type;
        }

        public BrepFace Face { get; }
        public BrepLoopType LoopType { get; }
        public BrepTrimList Trims => new BrepTrimList(_trims);
        public Brep Brep => Face.Brep;

        // The loop's edges joined in loop order.
        public Curve To3dCurve()
        {
            var pieces = new List<Curve>();
            foreach (BrepTrim t in _trims)
            {
                Curve c = t.Edge.EdgeCurve.DuplicateCurve();
                if (t.IsReversed()) c.Reverse();
                pieces.Add(c);
            }
            if (pieces.Count == 0) return null;
            return pieces.Count == 1 ? pieces[0] : Curve.JoinPieces(pieces);
        }
    }

    public class BrepTrim
    {
        private readonly bool _reversed;

        internal BrepTrim(BrepLoop loop, BrepEdge edge, bool reversed)
        {
            Loop = loop; Edge = edge; _reversed = reversed;
        }

        public BrepLoop Loop { get; }
        public BrepEdge Edge { get; }
        public BrepFace Face => Loop.Face;

        public bool IsReversed() => _reversed;
    }

    // Coons patch over four boundary curves running bottom, right, top, left around the loop (three sides
    // collapse the fourth to a point).
    internal class CoonsSurface : Surface
    {
        private readonly Curve _bottom, _right, _top, _left;
        private Point3d _p00, _p10, _p11, _p01;

        public CoonsSurface(IList<Curve> loop)
        {
            _bottom = Normalised(loop[0]);
            _right = Normalised(loop[1]);
            _top = Normalised(loop[2]);
            _top.Reverse();
            _top.Domain = new Interval(0, 1);
            if (loop.Count == 4)
            {
                _left = Normalised(loop[3]);
                _left.Reverse();
                _left.Domain = new Interval(0, 1);
            }
            Corners();
        }

        private CoonsSurface(Curve bottom, Curve right, Curve top, Curve left)
        {
            _bottom = bottom; _right = right; _top = top; _left = left;
            Corners();
        }

        private void Corners()
        {
            _p00 = _bottom.PointAtStart; _p10 = _bottom.PointAtEnd; _p11 = _top.PointAtEnd; _p01 = _top.PointAtStart;
        }

        private static Curve Normalised(Curve c)
        {
            Curve d = c.DuplicateCurve();
            d.Domain = new Interval(0, 1);
            return d;
        }

        public override Interval Domain(int direction) => new Interval(0, 1);

        public override Point3d PointAt(double u, double v)
        {
            Vector3d b = (Vector3d)_bottom.PointAt(u), t = (Vector3d)_top.PointAt(u);
            Vector3d r = (Vector3d)_right.PointAt(v);
            Vector3d l = _left != null ? (Vector3d)_left.PointAt(v) : (Vector3d)_p00;
            Vector3d ruledV = (1 - v) * b + v * t, ruledU = (1 - u) * l + u * r;
            Vector3d bilinear = (1 - u) * (1 - v) * (Vector3d)_p00 + u * (1 - v) * (Vector3d)_p10 + u * v * (Vector3d)_p11 + (1 - u) * v * (Vector3d)_p01;
            return (Point3d)(ruledV + ruledU - bilinear);
        }

        internal override double[] SpanBreaks(int direction)
        {
            Curve a = direction == 0 ? _bottom : _right, c = direction == 0 ? _top : _left;
            var br = a.SpanBreaks().Concat(c?.SpanBreaks() ?? new double[0]).Distinct().OrderBy(x => x).ToArray();
            return br.Length >= 2 ? br : new[] { 0.0, 1.0 };
        }

        internal override int SamplesPerSpan => 4;

        // The boundary iso-curves are the sides themselves.
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            Curve side = null;
            if (direction == 0 && constantParameter <= 0) side = _bottom;
            else if (direction == 0 && constantParameter >= 1) side = _top;
            else if (direction == 1 && constantParameter >= 1) side = _right;
            else if (direction == 1 && constantParameter <= 0) side = _left ?? new LineCurve(new Line(_p00, _p00), 0, 1);
            return side != null ? side.DuplicateCurve() : base.IsoCurve(direction, constantParameter);
        }

        // Straight sides give the exact bilinear patch; otherwise a cubic surface through a grid of the patch's points.
        public override NurbsSurface ToNurbsSurface()
        {
            var sides = new[] { _bottom, _right, _top, _left }.Where(c => c != null);
            if (sides.All(c => c.IsLinear(RhinoMath.ZeroTolerance)))
            {
                NurbsSurface flat = NurbsSurface.CreateFromCorners(_p00, _p10, _p11, _p01);
                flat.SetDomain(0, new Interval(0, 1));
                flat.SetDomain(1, new Interval(0, 1));
                return flat;
            }
            int nu = Math.Max(4, 3 * (SpanBreaks(0).Length - 1) + 1), nv = Math.Max(4, 3 * (SpanBreaks(1).Length - 1) + 1);
            var us = Enumerable.Range(0, nu).Select(i => i / (nu - 1.0)).ToArray();
            var vs = Enumerable.Range(0, nv).Select(j => j / (nv - 1.0)).ToArray();
            var rows = new Point4d[nu, nv];
            double[] knotsU = null, knotsV = null;
            for (int j = 0; j < nv; j++)
            {
                if (!NurbsCurve.InterpolateAt(us.Select(u => PointAt(u, vs[j])).ToList(), us, 3, out knotsU, out Point4d[] row)) return null;
                for (int i = 0; i < nu; i++) rows[i, j] = row[i];
            }
            var cps = new Point4d[nu, nv];
            for (int i = 0; i < nu; i++)
            {
                var column = Enumerable.Range(0, nv).Select(j => rows[i, j].Euclidean).ToList();
                if (!NurbsCurve.InterpolateAt(column, vs, 3, out knotsV, out Point4d[] col)) return null;
                for (int j = 0; j < nv; j++) cps[i, j] = col[j];
            }
            return new NurbsSurface(3, 3, knotsU, knotsV, cps);
        }

        public override bool Transform(Transform xform)
        {
            var sides = new[] { _bottom, _right, _top, _left };
            foreach (Curve c in sides)
                if (c != null && !c.Transform(xform)) return false;
            Corners();
            return true;
        }

        public override GeometryBase Duplicate()
        {
            return new CoonsSurface(_bottom.ToNurbsCurve() ?? _bottom.DuplicateCurve(), _right.ToNurbsCurve() ?? _right.DuplicateCurve(),
                _top.ToNurbsCurve() ?? _top.DuplicateCurve(), _left == null ? null : _left.ToNurbsCurve() ?? _left.DuplicateCurve());
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly Brep _brep;

        internal BrepFaceList(Brep brep)
        {
            _brep = brep;
        }

        public int Count => _brep._faces.Count;
        public BrepFace this[int index] => _brep._faces[index];

        /// <summary>
        /// When onlyReversedFaces is set, this only toggles the flag, so those faces' normals turn
        /// around. Rhino instead transposes each such face's surface, which clears the flag while
        /// the face keeps pointing the same way.
        /// </summary>
        public void Flip(bool onlyReversedFaces)
        {
            foreach (BrepFace f in _brep._faces)
                if (!onlyReversedFaces || f.OrientationIsReversed) f.OrientationIsReversed = !f.OrientationIsReversed;
        }

        /// <summary>
        /// Nothing is shrunk and true is always returned. Rhino shrinks each face's underlying
        /// surface toward its trims, which changes the surface domains.
        /// </summary>
        public bool ShrinkFaces() => true;

        // Faces here are built one per straight or smooth piece; a face still creased inside is not split.
        public bool SplitKinkyFaces(double kinkTolerance, bool compact)
        {
            // Faces are only tested, never split, and the compact argument is unused. A crease
            // sharper than kinkTolerance makes this return false, whereas Rhino splits such faces
            // and returns true on success, so callers get back the unsplit brep.
            foreach (BrepFace f in _brep._faces)
            {
                if (f.IsTrimmedPlanar) continue;
                for (int dir = 0; dir < 2; dir++)
                {
                    Interval other = f.Domain(1 - dir);
                    double[] br = f.SpanBreaks(dir);
                    for (int i = 1; i + 1 < br.Length; i++)
                    {
                        double h = (br[i + 1] - br[i - 1]) * 1e-6;
                        Vector3d a = dir == 0 ? f.NormalAt(br[i] - h, other.Mid) : f.NormalAt(other.Mid, br[i] - h);
                        Vector3d b = dir == 0 ? f.NormalAt(br[i] + h, other.Mid) : f.NormalAt(other.Mid, br[i] + h);
                        if (Vector3d.VectorAngle(a, b) > kinkTolerance) return false;
                    }
                }
            }
            return true;
        }

        public IEnumerator<BrepFace> GetEnumerator() => _brep._faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The read-only views a brep hands out over its own edge, vertex, surface, loop and trim lists.
    public abstract class BrepComponentList<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        private protected BrepComponentList(List<T> items)
        {
            _items = items;
        }

        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : BrepComponentList<BrepEdge>
    {
        internal BrepEdgeList(Brep brep) : base(brep._edges)
        {
        }
    }

    public class BrepVertexList : BrepComponentList<BrepVertex>
    {
        internal BrepVertexList(Brep brep) : base(brep._vertices)
        {
        }
    }

    public class BrepSurfaceList : BrepComponentList<Surface>
    {
        internal BrepSurfaceList(Brep brep) : base(brep._surfaces)
        {
        }
    }

    public class BrepLoopList : BrepComponentList<BrepLoop>
    {
        internal BrepLoopList(List<BrepLoop> loops) : base(loops)
        {
        }
    }

    public class BrepTrimList : BrepComponentList<BrepTrim>
    {
        internal BrepTrimList(List<BrepTrim> trims) : base(trims)
        {
        }
    }
}
