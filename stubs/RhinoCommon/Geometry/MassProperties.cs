// Stand-in for Rhino (RhinoCommon): areas, volumes and centroids of closed planar curves, surfaces, breps and meshes (exact for planar pieces, Gauss quadrature for curved ones), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class AreaMassProperties : IDisposable
    {
        private AreaMassProperties(double area, Point3d centroid)
        {
            Area = area; Centroid = centroid;
        }

        public double Area { get; }
        public Point3d Centroid { get; }

        /// <summary>
        /// Dispose does nothing here, whereas RhinoCommon's Dispose frees the native
        /// mass-properties object.
        /// </summary>
        public void Dispose() { }

        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, RhinoMath.SqrtEpsilon);

        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            if (!closedPlanarCurve.TryGetPlane(out Plane plane, Math.Max(planarTolerance, RhinoMath.SqrtEpsilon))) return null;
            closedPlanarCurve.PlanarMoments(plane, out double a, out double mx, out double my);
            if (a == 0) return null;
            return new AreaMassProperties(Math.Abs(a), plane.PointAt(mx / a, my / a));
        }

        public static AreaMassProperties Compute(Brep brep) => Compute(brep, true, true, false, false);

        /// <summary>
        /// The four flags are ignored here and area and centroid are always computed, whereas
        /// RhinoCommon uses them to choose which integrals to evaluate.
        /// </summary>
        public static AreaMassProperties Compute(Brep brep, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (brep == null || brep._faces.Count == 0) return null;
            double a = BrepMass.Area(brep, out Point3d c);
            return new AreaMassProperties(a, c);
        }

        public static AreaMassProperties Compute(Surface surface) => Compute(surface, true, true, false, false);

        public static AreaMassProperties Compute(Surface surface, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (surface == null || !surface.IsValid) return null;
            if (surface is BrepFace bf)
            {
                double fa = BrepMass.FaceArea(bf, out Point3d fc);
                return new AreaMassProperties(fa, fc);
            }
            double a = BrepMass.SurfaceArea(surface, out Point3d c);
            return new AreaMassProperties(a, c);
        }

        public static AreaMassProperties Compute(Mesh mesh) => Compute(mesh, true, true, false, false);

        public static AreaMassProperties Compute(Mesh mesh, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (mesh == null || mesh._faces.Count == 0) return null;
            double a = 0;
            Vector3d m = Vector3d.Zero;
            foreach (var (p, q, r) in mesh.Triangles())
            {
                double ta = 0.5 * Vector3d.CrossProduct(q - p, r - p).Length;
                a += ta;
                m += ta * ((Vector3d)p + (Vector3d)q + (Vector3d)r) / 3.0;
            }
            return new AreaMassProperties(a, a > 0 ? (Point3d)(m / a) : Point3d.Unset);
        }

        public static AreaMassProperties Compute(IEnumerable<GeometryBase> geometry)
        {
            double a = 0;
            Vector3d m = Vector3d.Zero;
            foreach (GeometryBase g in geometry)
            {
                AreaMassProperties p = g is Brep b ? Compute(b) : g is Surface s ? Compute(s) : g is Mesh me ? Compute(me) : g is Curve c ? Compute(c) : null;
                if (p == null) return null;
                a += p.Area;
                m += p.Area * (Vector3d)p.Centroid;
            }
            return a > 0 ? new AreaMassProperties(a, (Point3d)(m / a)) : null;
        }
    }

    public class VolumeMassProperties : IDisposable
    {
        private VolumeMassProperties(double volume, Point3d centroid)
        {
            Volume = volume; Centroid = centroid;
        }

        public double Volume { get; }
        public Point3d Centroid { get; }

        /// <summary>
        /// Dispose does nothing here, whereas RhinoCommon's Dispose frees the native
        /// mass-properties object.
        /// </summary>
        public void Dispose() { }

        public static VolumeMassProperties Compute(Brep brep) => Compute(brep, true, true, false, false);

        /// <summary>
        /// The four flags are ignored here and volume and centroid are always computed, whereas
        /// RhinoCommon uses them to choose which integrals to evaluate.
        /// </summary>
        public static VolumeMassProperties Compute(Brep brep, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (brep == null || !brep.IsSolid) return null;
            double v = BrepMass.SignedVolume(brep);
            // The centroid comes from a render mesh of the brep rather than from the face
            // integrals that produce the volume, so for curved faces the two values can disagree
            // slightly.
            Point3d c = BrepMass.VolumeCentroid(brep);
            return new VolumeMassProperties(v, c);
        }

        public static VolumeMassProperties Compute(Mesh mesh) => Compute(mesh, true, true, false, false);

        public static VolumeMassProperties Compute(Mesh mesh, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (mesh == null || !mesh.IsClosed) return null;
            double v = 0;
            Vector3d m = Vector3d.Zero;
            foreach (var (a, b, c) in mesh.Triangles())
            {
                double tv = (Vector3d)a * Vector3d.CrossProduct((Vector3d)b, (Vector3d)c) / 6.0;
                v += tv;
                m += tv * ((Vector3d)a + (Vector3d)b + (Vector3d)c) / 4.0;
            }
            return new VolumeMassProperties(v, v != 0 ? (Point3d)(m / v) : Point3d.Unset);
        }
    }

    // Integrals over brep faces.
    internal static class BrepMass
    {
        private static readonly double[] GX = { -0.9061798459386640, -0.5384693101056831, 0.0, 0.5384693101056831, 0.9061798459386640 };
        private static readonly double[] GW = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };

        // Calls f(point, area element vector Su x Sv, weight) at quadrature points over the surface domain.
        private static void Integrate(Surface s, Action<Point3d, Vector3d, double> f)
        {
            double[] bu = s.SpanBreaks(0), bv = s.SpanBreaks(1);
            int sub = s.SamplesPerSpan <= 1 ? 1 : 4;
            for (int i = 1; i < bu.Length; i++)
                for (int si = 0; si < sub; si++)
                {
                    double u0 = bu[i - 1] + (bu[i] - bu[i - 1]) * si / sub, u1 = bu[i - 1] + (bu[i] - bu[i - 1]) * (si + 1) / sub;
                    for (int j = 1; j < bv.Length; j++)
                        for (int sj = 0; sj < sub; sj++)
                        {
                            double v0 = bv[j - 1] + (bv[j] - bv[j - 1]) * sj / sub, v1 = bv[j - 1] + (bv[j] - bv[j - 1]) * (sj + 1) / sub;
                            double hu = 0.5 * (u1 - u0), hv = 0.5 * (v1 - v0);
                            for (int a = 0; a < GX.Length; a++)
                                for (int b = 0; b < GX.Length; b++)
                                {
                                    double u = 0.5 * (u0 + u1) + hu * GX[a], v = 0.5 * (v0 + v1) + hv * GX[b];
                                    s.Derivatives(u, v, out Vector3d du, out Vector3d dv);
                                    f(s.PointAt(u, v), Vector3d.CrossProduct(du, dv), GW[a] * GW[b] * hu * hv);
                                }
                        }
                }
        }

        // Trimmed planar faces and flat untrimmed ones are measured exactly through their boundary loops.
        private static bool IsFlat(BrepFace face, out Plane plane)
        {
            plane = Plane.Unset;
            Surface s = face.UnderlyingSurface();
            if (face.IsTrimmedPlanar) return s.TryGetPlane(out plane);
            if (face._loops.Count != 1) return false;
            double size = face.GetBoundingBox(false).Diagonal.Length;
            return s.TryGetPlane(out plane, Math.Max(1e-12, size * 1e-12));
        }

        public static double SurfaceArea(Surface s, out Point3d centroid)
        {
            double area = 0;
            Vector3d m = Vector3d.Zero;
            Integrate(s, (p, n, w) => { double da = n.Length * w; area += da; m += da * (Vector3d)p; });
            centroid = area > 0 ? (Point3d)(m / area) : Point3d.Unset;
            return area;
        }

        public static double FaceArea(BrepFace face, out Point3d centroid)
        {
            if (IsFlat(face, out Plane plane))
            {
                double area = 0, mx = 0, my = 0;
                foreach (BrepLoop loop in face._loops)
                {
                    Curve c = loop.To3dCurve();
                    if (c == null) continue;
                    c.PlanarMoments(plane, out double a, out double x, out double y);
                    double sign = (loop.LoopType == BrepLoopType.Outer ? 1 : -1) * Math.Sign(a);
                    area += sign * a; mx += sign * x; my += sign * y;
                }
                centroid = area != 0 ? plane.PointAt(mx / area, my / area) : Point3d.Unset;
                return Math.Abs(area);
            }
            return SurfaceArea(face.UnderlyingSurface(), out centroid);
        }

        public static double Area(Brep brep, out Point3d centroid)
        {
            double area = 0;
            Vector3d m = Vector3d.Zero;
            foreach (BrepFace f in brep._faces)
            {
                double a = FaceArea(f, out Point3d c);
                area += a;
                if (a > 0) m += a * (Vector3d)c;
            }
            centroid = area > 0 ? (Point3d)(m / area) : Point3d.Unset;
            return area;
        }

        // Divergence theorem: a third of the flux of the position vector through the oriented faces.
        public static double SignedVolume(Brep brep)
        {
            double v = 0;
            foreach (BrepFace f in brep._faces)
            {
                if (IsFlat(f, out Plane plane))
                {
                    Vector3d n = f.OrientationIsReversed ? -plane.ZAxis : plane.ZAxis;
                    double a = FaceArea(f, out _);
                    v += (n * (Vector3d)plane.Origin) * a / 3.0;
                }
                else
                {
                    double flux = 0;
                    Integrate(f.UnderlyingSurface(), (p, n, w) => flux += ((Vector3d)p * n) * w);
                    v += (f.OrientationIsReversed ? -flux : flux) / 3.0;
                }
            }
            return v;
        }

        // From the brep's mesh: planar faces triangulate exactly, curved ones closely.
        public static Point3d VolumeCentroid(Brep brep)
        {
            var mesh = new Mesh();
            var parts = Mesh.CreateFromBrep(brep, MeshingParameters.QualityRenderMesh);
            if (parts == null) return Point3d.Unset;
            foreach (Mesh m in parts) mesh.Append(m);
            double v = 0;
            Vector3d c = Vector3d.Zero;
            foreach (var (a, b, d) in mesh.Triangles())
            {
                double tv = (Vector3d)a * Vector3d.CrossProduct((Vector3d)b, (Vector3d)d) / 6.0;
                v += tv;
                c += tv * ((Vector3d)a + (Vector3d)b + (Vector3d)d) / 4.0;
            }
            return v != 0 ? (Point3d)(c / v) : Point3d.Unset;
        }
    }
}
