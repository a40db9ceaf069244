// Stand-in for Grasshopper: writes geometry held by goo (points, planes, curves, breps, meshes) into archive chunks and reads it back.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// GeometryArchive has no counterpart among Grasshopper's public classes. Grasshopper writes
    /// curves, breps and meshes as Rhino's binary object data, while this stub spells the geometry
    /// out as named numbers and rebuilds it from them when reading.
    /// </summary>
    internal static class GeometryArchive
    {
        public static double[] Pack(Point3d p) => new[] { p.X, p.Y, p.Z };

        public static double[] Pack(Plane p) => Pack(p.Origin).Concat(Pack(new Point3d(p.XAxis))).Concat(Pack(new Point3d(p.YAxis))).ToArray();

        public static double[] Pack(IEnumerable<Point3d> points) => points.SelectMany(Pack).ToArray();

        public static Point3d ToPoint(double[] d, int at) => new Point3d(d[at], d[at + 1], d[at + 2]);

        public static Plane ToPlane(double[] d, int at) => new Plane(ToPoint(d, at), new Vector3d(ToPoint(d, at + 3)), new Vector3d(ToPoint(d, at + 6)));

        public static List<Point3d> ToPoints(double[] d)
        {
            var list = new List<Point3d>();
            for (int i = 0; i + 2 < d.Length; i += 3) list.Add(ToPoint(d, i));
            return list;
        }

        // Curves are kept by kind; a kind the stand-in cannot spell out is written as its NURBS form.
        public static bool WriteCurve(GH_IWriter w, Curve curve)
        {
            switch (curve)
            {
                case LineCurve lc:
                    w.SetString("kind", "line");
                    w.SetDoubleArray("points", Pack(new[] { lc.Line.From, lc.Line.To }));
                    break;
                case ArcCurve ac:
                    w.SetString("kind", "arc");
                    w.SetDoubleArray("plane", Pack(ac.Arc.Plane));
                    w.SetDouble("radius", ac.Arc.Radius);
                    w.SetDouble("angle", ac.Arc.AngleDomain.T0);
                    w.SetDouble("angle1", ac.Arc.AngleDomain.T1);
                    break;
                case PolylineCurve pc:
                    w.SetString("kind", "polyline");
                    w.SetDoubleArray("points", Pack(pc.ToPolyline()));
                    break;
                case PolyCurve poly:
                    w.SetString("kind", "polycurve");
                    Curve[] segments = poly.Explode();
                    w.SetInt32("count", segments.Length);
                    for (int i = 0; i < segments.Length; i++)
                    {
                        if (!WriteCurve(w.CreateChunk("segment", i), segments[i])) return false;
                    }
                    break;
                default:
                    NurbsCurve nc = curve as NurbsCurve ?? curve.ToNurbsCurve();
                    if (nc == null) return false;
                    w.SetString("kind", "nurbs");
                    w.SetInt32("degree", nc.Degree);
                    w.SetDoubleArray("points", Pack(nc.Points.Select(cp => cp.Location)));
                    w.SetDoubleArray("weights", nc.Points.Select(cp => cp.Weight).ToArray());
                    w.SetDoubleArray("knots", nc.Knots.ToArray());
                    break;
            }
            w.SetDouble("t0", curve.Domain.T0);
            w.SetDouble("t1", curve.Domain.T1);
            return true;
        }

        public static Curve ReadCurve(GH_IReader r)
        {
            Curve c;
            switch (r.GetString("kind"))
            {
                case "line":
                    List<Point3d> ends = ToPoints(r.GetDoubleArray("points"));
                    c = new LineCurve(ends[0], ends[1]);
                    break;
                case "arc":
                    var arc = new Arc(new Circle(ToPlane(r.GetDoubleArray("plane"), 0), r.GetDouble("radius")),
                        new Interval(r.GetDouble("angle"), r.GetDouble("angle1")));
                    c = new ArcCurve(arc);
                    break;
                case "polyline":
                    c = new PolylineCurve(ToPoints(r.GetDoubleArray("points")));
                    break;
                case "polycurve":
                    var poly = new PolyCurve();
                    int count = r.GetInt32("count");
                    for (int i = 0; i < count; i++)
                    {
                        GH_IReader seg = r.FindChunk("segment", i);
                        Curve part = seg == null ? null : ReadCurve(seg);
                        if (part == null) return null;
                        poly.Append(part);
                    }
                    c = poly;
                    break;
                case "nurbs":
                    List<Point3d> points = ToPoints(r.GetDoubleArray("points"));
                    double[] weights = r.GetDoubleArray("weights");
                    double[] knots = r.GetDoubleArray("knots");
                    var nc = new NurbsCurve(3, weights.Any(wt => wt != 1.0), r.GetInt32("degree") + 1, points.Count);
                    for (int i = 0; i < points.Count; i++) nc.Points.SetPoint(i, points[i], weights[i]);
                    for (int i = 0; i < knots.Length; i++) nc.Knots[i] = knots[i];
                    c = nc;
                    break;
                default:
                    return null;
            }
            double t0 = 0, t1 = 0;
            if (r.TryGetDouble("t0", ref t0) && r.TryGetDouble("t1", ref t1) && t0 < t1) c.Domain = new Interval(t0, t1);
            return c;
        }

        // A brep is written face by face: the face's surface as NURBS, its boundary loops and its normal. On reading, a
        // planar face is rebuilt from its loops (so trims survive), any other face from its surface; the faces are
        // then joined again.
        public static bool WriteBrep(GH_IWriter w, Brep brep)
        {
            w.SetInt32("faces", brep.Faces.Count);
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                GH_IWriter fw = w.CreateChunk("face", i);
                BrepFace face = brep.Faces[i];
                NurbsSurface ns = face.ToNurbsSurface();
                if (ns == null) return false;
                fw.SetInt32("degreeU", ns.Degree(0));
                fw.SetInt32("degreeV", ns.Degree(1));
                fw.SetInt32("countU", ns.Points.CountU);
                fw.SetInt32("countV", ns.Points.CountV);
                var pts = new List<Point3d>();
                var wts = new List<double>();
                for (int u = 0; u < ns.Points.CountU; u++)
                {
                    for (int v = 0; v < ns.Points.CountV; v++)
                    {
                        ControlPoint cp = ns.Points.GetControlPoint(u, v);
                        pts.Add(cp.Location);
                        wts.Add(cp.Weight);
                    }
                }
                fw.SetDoubleArray("points", Pack(pts));
                fw.SetDoubleArray("weights", wts.ToArray());
                fw.SetDoubleArray("knotsU", ns.KnotsU.ToArray());
                fw.SetDoubleArray("knotsV", ns.KnotsV.ToArray());
                fw.SetBoolean("reversed", face.OrientationIsReversed);
                Interval du = face.Domain(0), dv = face.Domain(1);
                fw.SetDoubleArray("normal", Pack(new Point3d(face.NormalAt(du.Mid, dv.Mid))));
                int loops = 0;
                foreach (BrepLoop loop in face.Loops)
                {
                    Curve c = loop.To3dCurve();
                    if (c == null) continue;
                    if (!WriteCurve(fw.CreateChunk("loop", loops), c)) return false;
                    loops++;
                }
                fw.SetInt32("loops", loops);
            }
            return true;
        }

        public static Brep ReadBrep(GH_IReader r)
        {
            var faces = new List<Brep>();
            int count = r.GetInt32("faces");
            for (int i = 0; i < count; i++)
            {
                GH_IReader fr = r.FindChunk("face", i);
                if (fr == null) return null;
                int cu = fr.GetInt32("countU"), cv = fr.GetInt32("countV");
                List<Point3d> pts = ToPoints(fr.GetDoubleArray("points"));
                double[] wts = fr.GetDoubleArray("weights");
                NurbsSurface ns = NurbsSurface.Create(3, wts.Any(x => x != 1.0), fr.GetInt32("degreeU") + 1, fr.GetInt32("degreeV") + 1, cu, cv);
                for (int u = 0; u < cu; u++)
                {
                    for (int v = 0; v < cv; v++) ns.Points.SetControlPoint(u, v, new ControlPoint(pts[u * cv + v], wts[u * cv + v]));
                }
                double[] ku = fr.GetDoubleArray("knotsU"), kv = fr.GetDoubleArray("knotsV");
                for (int k = 0; k < ku.Length; k++) ns.KnotsU[k] = ku[k];
                for (int k = 0; k < kv.Length; k++) ns.KnotsV[k] = kv[k];
                var loops = new List<Curve>();
                int loopCount = 0;
                fr.TryGetInt32("loops", ref loopCount);
                for (int k = 0; k < loopCount; k++)
                {
                    GH_IReader lr = fr.FindChunk("loop", k);
                    Curve c = lr == null ? null : ReadCurve(lr);
                    if (c != null) loops.Add(c);
                }
                Brep face = null;
                if (loops.Count > 0 && ns.TryGetPlane(out Plane _))
                {
                    Brep[] planar = Brep.CreatePlanarBreps(loops, 1e-6);
                    if (planar != null && planar.Length == 1) face = planar[0];
                }
                if (face == null)
                {
                    face = Brep.CreateFromSurface(ns);
                    if (face == null) return null;
                    if (fr.GetBoolean("reversed")) face.Flip();
                }
                Vector3d normal = new Vector3d(ToPoint(fr.GetDoubleArray("normal"), 0));
                BrepFace made = face.Faces[0];
                if (made.NormalAt(made.Domain(0).Mid, made.Domain(1).Mid) * normal < 0) face.Flip();
                faces.Add(face);
            }
            if (faces.Count == 1) return faces[0];
            Brep[] joined = Brep.JoinBreps(faces, 1e-6);
            if (joined != null && joined.Length == 1) return joined[0];
            return Brep.MergeBreps(faces, 1e-6);
        }

        /// <summary>
        /// Only vertices, faces and vertex colours are kept, and normals are recomputed on reading.
        /// Texture coordinates, stored normals and other mesh data do not survive a round trip
        /// here, unlike a mesh that Grasshopper writes whole in Rhino's binary form.
        /// </summary>
        public static bool WriteMesh(GH_IWriter w, Mesh mesh)
        {
            w.SetDoubleArray("vertices", Pack(mesh.Vertices.Select(v => (Point3d)v)));
            var faces = new List<double>();
            foreach (MeshFace f in mesh.Faces) faces.AddRange(new double[] { f.A, f.B, f.C, f.D });
            w.SetDoubleArray("faces", faces.ToArray());
            if (mesh.VertexColors.Count == mesh.Vertices.Count && mesh.VertexColors.Count > 0)
                w.SetDoubleArray("colors", mesh.VertexColors.Select(c => (double)c.ToArgb()).ToArray());
            return true;
        }

        public static Mesh ReadMesh(GH_IReader r)
        {
            var mesh = new Mesh();
            foreach (Point3d p in ToPoints(r.GetDoubleArray("vertices"))) mesh.Vertices.Add(p);
            double[] f = r.GetDoubleArray("faces");
            for (int i = 0; i + 3 < f.Length; i += 4)
            {
                int a = (int)f[i], b = (int)f[i + 1], c = (int)f[i + 2], d = (int)f[i + 3];
                if (c == d) mesh.Faces.AddFace(a, b, c);
                else mesh.Faces.AddFace(a, b, c, d);
            }
            if (r.ItemExists("colors"))
            {
                foreach (double argb in r.GetDoubleArray("colors")) mesh.VertexColors.Add(System.Drawing.Color.FromArgb((int)argb));
            }
            mesh.Normals.ComputeNormals();
            return mesh;
        }
    }
}
