// Stand-in for Rhino (RhinoCommon): meshes with vertex, face, normal and colour lists, and meshing of breps, surfaces and planar outlines (grids and ear-clipped polygons), written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }

        public MeshFace(int a, int b, int c, int d)
        {
            A = a; B = b; C = c; D = d;
        }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && A != C;

        public static MeshFace Unset => new MeshFace(-1, -1, -1, -1);
    }

    public class MeshingParameters : IDisposable
    {
        public MeshingParameters() { }

        /// <summary>
        /// Only GridMinCount is derived from the density here, so a density of 0.5 gives 4 + 6 =
        /// 10, whereas RhinoCommon sets tolerances and several other fields from it.
        /// </summary>
        public MeshingParameters(double density)
        {
            GridMinCount = (int)Math.Max(1, 4 + density * 12);
        }

        /// <summary>
        /// Each preset here differs only in GridMinCount, whereas RhinoCommon's presets also differ
        /// in tolerances, edge lengths and other settings.
        /// </summary>
        public static MeshingParameters Default => new MeshingParameters { GridMinCount = 8 };
        public static MeshingParameters FastRenderMesh => new MeshingParameters { GridMinCount = 4 };
        public static MeshingParameters QualityRenderMesh => new MeshingParameters { GridMinCount = 16 };

        public int GridMinCount { get; set; } = 8;
        /// <summary>
        /// Only GridMinCount and MaximumEdgeLength are read by the meshing code here, and
        /// MaximumEdgeLength only for planar triangulation, whereas RhinoCommon's mesher also
        /// honours the other settings.
        /// </summary>
        public int GridMaxCount { get; set; }
        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; }
        public double Tolerance { get; set; }
        public bool SimplePlanes { get; set; }
        public bool JaggedSeams { get; set; }
        public bool RefineGrid { get; set; } = true;
        public double GridAngle { get; set; }
        public double GridAspectRatio { get; set; }
        public double RelativeTolerance { get; set; }
        public double GridAmplification { get; set; } = 1.0;
        public bool ComputeCurvature { get; set; }

        public void CopyFrom(MeshingParameters source)
        {
            if (source == null) return;
            foreach (var p in typeof(MeshingParameters).GetProperties())
                if (p.CanRead && p.CanWrite) p.SetValue(this, p.GetValue(source));
        }

        /// <summary>
        /// Dispose does nothing here, whereas RhinoCommon's Dispose releases the native parameters.
        /// </summary>
        public void Dispose() { }
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3d> _vertices = new List<Point3d>();
        internal readonly List<MeshFace> _faces = new List<MeshFace>();
        internal readonly List<Vector3f> _normals = new List<Vector3f>();
        internal readonly List<Vector3f> _faceNormals = new List<Vector3f>();
        internal readonly List<Color> _colors = new List<Color>();

        public Mesh() { }

        public override ObjectType ObjectType => ObjectType.Mesh;

        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
        public MeshFaceNormalList FaceNormals => new MeshFaceNormalList(this);
        public MeshVertexColorList VertexColors => new MeshVertexColorList(this);

        public override bool IsValid => _vertices.Count >= 3 && _faces.Count > 0 && _faces.All(f => f.A < _vertices.Count && f.B < _vertices.Count && f.C < _vertices.Count && f.D < _vertices.Count);

        // Closed when every edge (by welded position) is shared by exactly two faces.
        public bool IsClosed
        {
            get
            {
                if (_faces.Count == 0) return false;
                return EdgeUse().Values.All(n => n == 2);
            }
        }

        private Dictionary<(int, int), int> EdgeUse()
        {
            var weld = WeldMap();
            var use = new Dictionary<(int, int), int>();
            foreach (MeshFace f in _faces)
            {
                int[] idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                for (int i = 0; i < idx.Length; i++)
                {
                    int a = weld[idx[i]], b = weld[idx[(i + 1) % idx.Length]];
                    var key = a < b ? (a, b) : (b, a);
                    use.TryGetValue(key, out int n);
                    use[key] = n + 1;
                }
            }
            return use;
        }

        // Vertex index to the first vertex at the same position.
        private int[] WeldMap()
        {
            var map = new int[_vertices.Count];
            var seen = new Dictionary<Point3d, int>();
            for (int i = 0; i < _vertices.Count; i++)
            {
                if (!seen.TryGetValue(_vertices[i], out int first)) { first = i; seen[_vertices[i]] = i; }
                map[i] = first;
            }
            return map;
        }

        public Polyline[] GetNakedEdges()
        {
            var weld = WeldMap();
            var use = EdgeUse();
            var segs = new List<Curve>();
            foreach (var kv in use)
                if (kv.Value == 1) segs.Add(new LineCurve(_vertices[kv.Key.Item1], _vertices[kv.Key.Item2]));
            if (segs.Count == 0) return null;
            var joined = Curve.JoinCurves(segs, 0.0);
            var r = new List<Polyline>();
            foreach (Curve c in joined)
                if (c.TryGetPolyline(out Polyline pl)) r.Add(pl);
            return r.ToArray();
        }

        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = _vertices.Count;
            bool normals = _normals.Count == _vertices.Count && other._normals.Count == other._vertices.Count;
            bool colors = _colors.Count == _vertices.Count && other._colors.Count == other._vertices.Count;
            _vertices.AddRange(other._vertices);
            foreach (MeshFace f in other._faces) _faces.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            if (normals) _normals.AddRange(other._normals); else _normals.Clear();
            if (colors) _colors.AddRange(other._colors); else _colors.Clear();
            _faceNormals.Clear();
        }

        public void Append(IEnumerable<Mesh> meshes)
        {
            foreach (Mesh m in meshes) Append(m);
        }

        // Drops unused vertices and invalid faces.
        public bool Compact()
        {
            var used = new bool[_vertices.Count];
            var faces = _faces.Where(f => f.A != f.B && f.B != f.C && f.A != f.C && f.D >= 0).ToList();
            foreach (MeshFace f in faces) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
            var remap = new int[_vertices.Count];
            var verts = new List<Point3d>();
            var normals = new List<Vector3f>();
            var colors = new List<Color>();
            for (int i = 0; i < _vertices.Count; i++)
            {
                if (!used[i]) { remap[i] = -1; continue; }
                remap[i] = verts.Count;
                verts.Add(_vertices[i]);
                if (_normals.Count == _vertices.Count) normals.Add(_normals[i]);
                if (_colors.Count == _vertices.Count) colors.Add(_colors[i]);
            }
            _vertices.Clear(); _vertices.AddRange(verts);
            _normals.Clear(); _normals.AddRange(normals);
            _colors.Clear(); _colors.AddRange(colors);
            _faces.Clear();
            foreach (MeshFace f in faces) _faces.Add(new MeshFace(remap[f.A], remap[f.B], remap[f.C], remap[f.D]));
            _faceNormals.Clear();
            return true;
        }

        public Mesh[] SplitDisjointPieces()
        {
            var weld = WeldMap();
            var parent = Enumerable.Range(0, _vertices.Count).ToArray();
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            foreach (MeshFace f in _faces)
            {
                int r = Find(weld[f.A]);
                foreach (int v in new[] { f.B, f.C, f.D }) parent[Find(weld[v])] = r;
            }
            var groups = new Dictionary<int, Mesh>();
            var maps = new Dictionary<int, Dictionary<int, int>>();
            foreach (MeshFace f in _faces)
            {
                int root = Find(weld[f.A]);
                if (!groups.TryGetValue(root, out Mesh m)) { m = new Mesh(); groups[root] = m; maps[root] = new Dictionary<int, int>(); }
                var map = maps[root];
                int Map(int v)
                {
                    if (!map.TryGetValue(v, out int nv))
                    {
                        nv = m._vertices.Count;
                        m._vertices.Add(_vertices[v]);
                        if (_normals.Count == _vertices.Count) m._normals.Add(_normals[v]);
                        if (_colors.Count == _vertices.Count) m._colors.Add(_colors[v]);
                        map[v] = nv;
                    }
                    return nv;
                }
                m._faces.Add(new MeshFace(Map(f.A), Map(f.B), Map(f.C), Map(f.D)));
            }
            return groups.Values.ToArray();
        }


        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation)
                for (int i = 0; i < _faces.Count; i++)
                {
                    MeshFace f = _faces[i];
                    _faces[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
                }
            if (vertexNormals)
                for (int i = 0; i < _normals.Count; i++) _normals[i] = new Vector3f(-_normals[i].X, -_normals[i].Y, -_normals[i].Z);
            if (faceNormals)
                for (int i = 0; i < _faceNormals.Count; i++) _faceNormals[i] = new Vector3f(-_faceNormals[i].X, -_faceNormals[i].Y, -_faceNormals[i].Z);
        }

        // Triangles of the mesh (quads split A-B-C, A-C-D).
        internal IEnumerable<(Point3d, Point3d, Point3d)> Triangles()
        {
            foreach (MeshFace f in _faces)
            {
                yield return (_vertices[f.A], _vertices[f.B], _vertices[f.C]);
                if (f.IsQuad) yield return (_vertices[f.A], _vertices[f.C], _vertices[f.D]);
            }
        }

        public double Volume()
        {
            double v = 0;
            foreach (var (a, b, c) in Triangles()) v += (Vector3d)a * Vector3d.CrossProduct((Vector3d)b, (Vector3d)c) / 6.0;
            return v;
        }

        internal Vector3d FaceNormal(MeshFace f)
        {
            Point3d a = _vertices[f.A], b = _vertices[f.B], c = _vertices[f.C], d = _vertices[f.D];
            Vector3d n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
            n.Unitize();
            return n;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestPoint(testPoint, out Point3d p, 0.0);
            return p;
        }

        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
        {
            pointOnMesh = Point3d.Unset;
            int bestFace = -1;
            double best = double.MaxValue;
            for (int i = 0; i < _faces.Count; i++)
            {
                MeshFace f = _faces[i];
                Point3d p = ClosestOnTriangle(testPoint, _vertices[f.A], _vertices[f.B], _vertices[f.C]);
                if (f.IsQuad)
                {
                    Point3d q = ClosestOnTriangle(testPoint, _vertices[f.A], _vertices[f.C], _vertices[f.D]);
                    if (q.DistanceTo(testPoint) < p.DistanceTo(testPoint)) p = q;
                }
                double d = p.DistanceTo(testPoint);
                if (d < best) { best = d; pointOnMesh = p; bestFace = i; }
            }
            if (maximumDistance > 0 && best > maximumDistance) { pointOnMesh = Point3d.Unset; return -1; }
            return bestFace;
        }

        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1.0 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>
        /// Vertex normals are recomputed here from the moved faces, so custom normals are replaced,
        /// whereas RhinoCommon transforms the existing normals.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _vertices.Count; i++) _vertices[i] = xform * _vertices[i];
            if (_normals.Count > 0) Normals.ComputeNormals();
            if (_faceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }

        internal override IEnumerable<Point3d> BoundingPoints() => _vertices;

        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        public override GeometryBase Duplicate()
        {
            var m = new Mesh();
            m._vertices.AddRange(_vertices);
            m._faces.AddRange(_faces);
            m._normals.AddRange(_normals);
            m._faceNormals.AddRange(_faceNormals);
            m._colors.AddRange(_colors);
            return m;
        }

        // ---- meshing ----

        public static Mesh[] CreateFromBrep(Brep brep) => CreateFromBrep(brep, MeshingParameters.Default);

        /// <summary>
        /// Meshes here come from a sampled grid or from ear clipping, so their vertex and face
        /// counts differ from RhinoCommon's for the same brep and parameters.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null || brep._faces.Count == 0) return null;
            var result = new List<Mesh>();
            foreach (BrepFace f in brep._faces)
            {
                Mesh m = MeshFaceOf(f, meshingParameters ?? MeshingParameters.Default);
                if (m == null) return null;
                result.Add(m);
            }
            return result.ToArray();
        }

        private static Mesh MeshFaceOf(BrepFace face, MeshingParameters mp)
        {
            Mesh m;
            if (face.IsTrimmedPlanar && face.UnderlyingSurface().TryGetPlane(out Plane plane))
            {
                var loops = face._loops.Select(l => l.To3dCurve()).ToList();
                if (loops.Any(c => c == null)) return null;
                m = TriangulatePlanar(loops, plane, mp);
                if (m == null) return null;
                if (face.OrientationIsReversed) m.Flip(true, true, true);
                return m;
            }
            // A face that is not trimmed-planar is gridded over its whole underlying surface, so
            // its trims are ignored, whereas RhinoCommon meshes only the trimmed region.
            m = GridMesh(face.UnderlyingSurface(), mp);
            if (face.OrientationIsReversed) m.Flip(true, true, true);
            return m;
        }

        public static Mesh CreateFromSurface(Surface surface) => CreateFromSurface(surface, MeshingParameters.Default);

        public static Mesh CreateFromSurface(Surface surface, MeshingParameters meshingParameters)
        {
            if (surface == null || !surface.IsValid) return null;
            if (surface is BrepFace bf) return MeshFaceOf(bf, meshingParameters ?? MeshingParameters.Default);
            return GridMesh(surface, meshingParameters ?? MeshingParameters.Default);
        }

        // A quad grid over the surface domain, refined per span.
        private static Mesh GridMesh(Surface surface, MeshingParameters mp)
        {
            int per = Math.Max(1, Math.Min(16, mp.GridMinCount / 2));
            var us = surface.SampleParameters(0, surface.Degree(0) <= 1 && !(surface is Extrusion) ? 1 : per);
            var vs = surface.SampleParameters(1, surface.Degree(1) <= 1 && !(surface is Extrusion) ? 1 : per);
            if (surface is Extrusion ex) us = ex.Profile.SampleParameters(ex.Profile.SamplesPerSpan == 1 ? 1 : per);
            var m = new Mesh();
            foreach (double u in us)
                foreach (double v in vs)
                {
                    m._vertices.Add(surface.PointAt(u, v));
                    m._normals.Add((Vector3f)surface.NormalAt(u, v));
                }
            int nv = vs.Count;
            for (int i = 0; i + 1 < us.Count; i++)
                for (int j = 0; j + 1 < nv; j++)
                {
                    int a = i * nv + j, b = (i + 1) * nv + j, c = (i + 1) * nv + j + 1, d = i * nv + j + 1;
                    Point3d pa = m._vertices[a], pb = m._vertices[b], pc = m._vertices[c], pd = m._vertices[d];
                    // Collapsed corners (poles) make triangles.
                    if (pa == pd || pa.DistanceTo(pd) < 1e-12) m._faces.Add(new MeshFace(a, b, c));
                    else if (pb == pc || pb.DistanceTo(pc) < 1e-12) m._faces.Add(new MeshFace(a, b, d));
                    else m._faces.Add(new MeshFace(a, b, c, d));
                }
            return m;
        }

        public static Mesh CreateFromPlanarBoundary(Curve boundary, MeshingParameters parameters) => CreateFromPlanarBoundary(boundary, parameters, RhinoMath.SqrtEpsilon);

        public static Mesh CreateFromPlanarBoundary(Curve boundary, MeshingParameters parameters, double tolerance)
        {
            if (boundary == null || !boundary.IsClosed || !boundary.TryGetPlane(out Plane plane, Math.Max(tolerance, RhinoMath.SqrtEpsilon))) return null;
            return TriangulatePlanar(new List<Curve> { boundary }, plane, parameters ?? MeshingParameters.Default);
        }

        /// <summary>
        /// This always returns null here, whereas RhinoCommon returns a mesh of the SubD at the
        /// given density.
        /// </summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => null;

        // Ear clipping in the plane; holes are bridged into the outer ring first.
        internal static Mesh TriangulatePlanar(IList<Curve> loops, Plane plane, MeshingParameters mp)
        {
            int per = Math.Max(2, Math.Min(16, mp.GridMinCount));
            var m = new Mesh();
            var rings = new List<List<int>>();
            for (int li = 0; li < loops.Count; li++)
            {
                Curve c = loops[li];
                var ts = c.SampleParameters(c.SamplesPerSpan == 1 ? 1 : per);
                ts.RemoveAt(ts.Count - 1);
                var ring = new List<int>();
                foreach (double t in ts)
                {
                    Point3d p = c.PointAt(t);
                    if (ring.Count > 0 && m._vertices[ring[ring.Count - 1]].DistanceTo(p) < 1e-12) continue;
                    ring.Add(m._vertices.Count);
                    m._vertices.Add(p);
                }
                if (ring.Count < 3) { if (li == 0) return null; continue; }
                double area = RingArea(m, ring, plane);
                if ((li == 0 && area < 0) || (li > 0 && area > 0)) ring.Reverse();
                rings.Add(ring);
            }
            if (rings.Count == 0) return null;
            List<int> outer = rings[0];
            foreach (List<int> hole in rings.Skip(1).OrderByDescending(h => h.Max(i => Uv(m, i, plane).X)))
                outer = Bridge(m, outer, hole, plane, rings);
            var tris = EarClip(m, outer, plane);
            if (tris == null) return null;
            if (mp.MaximumEdgeLength > 0) tris = Refine(m, tris, mp.MaximumEdgeLength);
            foreach (var t in tris) m._faces.Add(new MeshFace(t.Item1, t.Item2, t.Item3));
            Vector3f n = (Vector3f)plane.ZAxis;
            foreach (Point3d _ in m._vertices) m._normals.Add(n);
            return m;
        }

        // Longest-edge bisection until no edge is longer than the limit; both triangles on a split edge are split.
        private static List<(int, int, int)> Refine(Mesh m, List<(int, int, int)> tris, double maxEdge)
        {
            var list = tris.ToList();
            var mids = new Dictionary<(int, int), int>();
            for (int guard = 0; guard < 200000; guard++)
            {
                int worst = -1;
                double worstLen = maxEdge;
                (int, int) edge = (0, 0);
                for (int k = 0; k < list.Count && worst < 0; k++)
                {
                    var (a, b, c) = list[k];
                    foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                    {
                        double len = m._vertices[p].DistanceTo(m._vertices[q]);
                        if (len > worstLen) { worstLen = len; worst = k; edge = (p, q); }
                    }
                }
                if (worst < 0 || list.Count > 100000) break;
                var key = edge.Item1 < edge.Item2 ? edge : (edge.Item2, edge.Item1);
                if (!mids.TryGetValue(key, out int mid))
                {
                    mid = m._vertices.Count;
                    m._vertices.Add(0.5 * (m._vertices[key.Item1] + m._vertices[key.Item2]));
                    mids[key] = mid;
                }
                for (int k = list.Count - 1; k >= 0; k--)
                {
                    var (a, b, c) = list[k];
                    int[] v = { a, b, c };
                    for (int e = 0; e < 3; e++)
                    {
                        int p = v[e], q = v[(e + 1) % 3], r = v[(e + 2) % 3];
                        if (!((p == key.Item1 && q == key.Item2) || (p == key.Item2 && q == key.Item1))) continue;
                        list[k] = (p, mid, r);
                        list.Add((mid, q, r));
                        break;
                    }
                }
            }
            return list;
        }

        private static Point3d Uv(Mesh m, int i, Plane plane)
        {
            plane.RemapToPlaneSpace(m._vertices[i], out Point3d q);
            return q;
        }

        private static double RingArea(Mesh m, List<int> ring, Plane plane)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                Point3d p = Uv(m, ring[i], plane), q = Uv(m, ring[(i + 1) % ring.Count], plane);
                a += p.X * q.Y - q.X * p.Y;
            }
            return 0.5 * a;
        }

        private static double Cross(Point3d o, Point3d a, Point3d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        private static bool SegmentsCross(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        private static List<int> Bridge(Mesh m, List<int> outer, List<int> hole, Plane plane, List<List<int>> rings)
        {
            int hi = 0;
            for (int i = 1; i < hole.Count; i++) if (Uv(m, hole[i], plane).X > Uv(m, hole[hi], plane).X) hi = i;
            Point3d hp = Uv(m, hole[hi], plane);
            var allEdges = new List<(Point3d, Point3d)>();
            foreach (List<int> r in rings.Concat(new[] { outer }))
                for (int i = 0; i < r.Count; i++) allEdges.Add((Uv(m, r[i], plane), Uv(m, r[(i + 1) % r.Count], plane)));
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < outer.Count; i++)
            {
                Point3d op = Uv(m, outer[i], plane);
                double d = (op.X - hp.X) * (op.X - hp.X) + (op.Y - hp.Y) * (op.Y - hp.Y);
                if (d >= bestD) continue;
                if (allEdges.Any(e => SegmentsCross(hp, op, e.Item1, e.Item2))) continue;
                best = i; bestD = d;
            }
            if (best < 0) best = 0;
            var r2 = new List<int>();
            for (int i = 0; i <= best; i++) r2.Add(outer[i]);
            for (int k = 0; k <= hole.Count; k++) r2.Add(hole[(hi + k) % hole.Count]);
            for (int i = best; i < outer.Count; i++) r2.Add(outer[i]);
            return r2;
        }

        private static List<(int, int, int)> EarClip(Mesh m, List<int> ring, Plane plane)
        {
            var idx = ring.ToList();
            var pts = idx.Select(i => Uv(m, i, plane)).ToList();
            var tris = new List<(int, int, int)>();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ip = (i - 1 + idx.Count) % idx.Count, inx = (i + 1) % idx.Count;
                    Point3d a = pts[ip], b = pts[i], c = pts[inx];
                    if (Cross(a, b, c) <= 1e-18) continue;
                    bool contains = false;
                    for (int k = 0; k < idx.Count && !contains; k++)
                    {
                        if (k == ip || k == i || k == inx) continue;
                        Point3d p = pts[k];
                        if (p == a || p == b || p == c) continue;
                        if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0) contains = true;
                    }
                    if (contains) continue;
                    tris.Add((idx[ip], idx[i], idx[inx]));
                    idx.RemoveAt(i); pts.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped)
                {
                    // Degenerate remainder (collinear points): drop the flattest vertex.
                    int worst = 0;
                    double w = double.MaxValue;
                    for (int i = 0; i < idx.Count; i++)
                    {
                        double cr = Math.Abs(Cross(pts[(i - 1 + idx.Count) % idx.Count], pts[i], pts[(i + 1) % idx.Count]));
                        if (cr < w) { w = cr; worst = i; }
                    }
                    if (w > 1e-12) return tris.Count > 0 ? tris : null;
                    idx.RemoveAt(worst); pts.RemoveAt(worst);
                }
            }
            if (idx.Count == 3 && Cross(pts[0], pts[1], pts[2]) > 0) tris.Add((idx[0], idx[1], idx[2]));
            return tris;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly Mesh _mesh;

        internal MeshVertexList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh._vertices.Count;

        public Point3f this[int index]
        {
            get { return (Point3f)_mesh._vertices[index]; }
            set { _mesh._vertices[index] = value; }
        }

        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));

        public int Add(float x, float y, float z) => Add(new Point3d(x, y, z));

        public int Add(Point3f vertex) => Add((Point3d)vertex);

        public int Add(Point3d vertex)
        {
            _mesh._vertices.Add(vertex);
            return _mesh._vertices.Count - 1;
        }

        public bool SetVertex(int index, Point3d vertex)
        {
            _mesh._vertices[index] = vertex;
            return true;
        }

        public bool SetVertex(int index, double x, double y, double z) => SetVertex(index, new Point3d(x, y, z));

        public void Clear() => _mesh._vertices.Clear();

        public IEnumerator<Point3f> GetEnumerator() => _mesh._vertices.Select(p => (Point3f)p).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh _mesh;

        internal MeshFaceList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh._faces.Count;
        public int TriangleCount => _mesh._faces.Count(f => f.IsTriangle);

        public MeshFace this[int index]
        {
            get { return _mesh._faces[index]; }
            set { _mesh._faces[index] = value; }
        }

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));

        public int AddFace(MeshFace face)
        {
            _mesh._faces.Add(face);
            return _mesh._faces.Count - 1;
        }

        public void Clear() => _mesh._faces.Clear();

        /// <summary>The mean of the face's corners (three for a triangle, four for a quad).</summary>
        public Point3d GetFaceCenter(int faceIndex)
        {
            MeshFace f = _mesh._faces[faceIndex];
            int[] corners = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
            double x = 0, y = 0, z = 0;
            foreach (int i in corners) { Point3f p = _mesh.Vertices[i]; x += p.X; y += p.Y; z += p.Z; }
            return new Point3d(x / corners.Length, y / corners.Length, z / corners.Length);
        }

        public IEnumerator<MeshFace> GetEnumerator() => _mesh._faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh _mesh;

        internal MeshVertexNormalList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh._normals.Count;

        public Vector3f this[int index]
        {
            get { return _mesh._normals[index]; }
            set { _mesh._normals[index] = value; }
        }

        public int Add(float x, float y, float z) => Add(new Vector3f(x, y, z));

        public int Add(double x, double y, double z) => Add(new Vector3f((float)x, (float)y, (float)z));

        public int Add(Vector3d normal) => Add((Vector3f)normal);

        public int Add(Vector3f normal)
        {
            _mesh._normals.Add(normal);
            return _mesh._normals.Count - 1;
        }

        // Area-weighted average of the faces around each vertex.
        public bool ComputeNormals()
        {
            var sums = new Vector3d[_mesh._vertices.Count];
            foreach (MeshFace f in _mesh._faces)
            {
                var v = _mesh._vertices;
                Vector3d n = f.IsQuad ? Vector3d.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.B]) : Vector3d.CrossProduct(v[f.B] - v[f.A], v[f.C] - v[f.A]);
                sums[f.A] += n; sums[f.B] += n; sums[f.C] += n;
                if (f.IsQuad) sums[f.D] += n;
            }
            _mesh._normals.Clear();
            foreach (Vector3d s in sums)
            {
                Vector3d n = s;
                n.Unitize();
                _mesh._normals.Add((Vector3f)n);
            }
            return true;
        }

        public void Clear() => _mesh._normals.Clear();

        public IEnumerator<Vector3f> GetEnumerator() => _mesh._normals.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh _mesh;

        internal MeshFaceNormalList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh._faceNormals.Count;
        public Vector3f this[int index] => _mesh._faceNormals[index];

        public bool ComputeFaceNormals()
        {
            _mesh._faceNormals.Clear();
            foreach (MeshFace f in _mesh._faces) _mesh._faceNormals.Add((Vector3f)_mesh.FaceNormal(f));
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => _mesh._faceNormals.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        private readonly Mesh _mesh;

        internal MeshVertexColorList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh._colors.Count;

        public Color this[int index]
        {
            get { return _mesh._colors[index]; }
            set { _mesh._colors[index] = value; }
        }

        public int Add(Color color)
        {
            _mesh._colors.Add(color);
            return _mesh._colors.Count - 1;
        }

        public int Add(int red, int green, int blue) => Add(Color.FromArgb(red, green, blue));

        public void Clear() => _mesh._colors.Clear();

        public IEnumerator<Color> GetEnumerator() => _mesh._colors.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
