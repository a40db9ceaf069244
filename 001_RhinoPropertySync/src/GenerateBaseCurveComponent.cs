using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    [System.Runtime.InteropServices.Guid("752E2303-7C97-4526-A2EC-1D22242A64A3")]
    public class GenerateBaseCurveComponent : FacadeComponentBase
    {
        // Endpoint dedup: distance under which two segment endpoints count as the same corner.
        private const double EndpointCullTol = 1e-6;
        // Midpoint dedup: distance under which two split segments count as the same segment.
        private const double MidpointCullTol = 1e-4;

        public GenerateBaseCurveComponent()
          : base("Generate Base Curve", "GenBaseCrv",
                "Builds the horizontal base curve for a facade surface, rebuilding tilted planar faces to vertical first.",
                "Facet", "   Input")
        {
        }

        public override Guid ComponentGuid => new Guid("752E2303-7C97-4526-A2EC-1D22242A64A3");

        public override GH_Exposure Exposure => GH_Exposure.hidden;


        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("GenerateBaseCurve");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("FacadeSurface", "FacadeSurface", "Facade surface(s) to derive the base curve from.", GH_ParamAccess.item);
            pManager.AddNumberParameter("BottomZHeight", "BottomZHeight", "World Z height to project the base curve to.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("BaseCurve", "BaseCurve", "This is the base curve used to define the horizontal spacing", GH_ParamAccess.item);
            pManager.AddBrepParameter("RebuiltSurfaces", "Rebuilt", "DIAGNOSTIC (Phase A): each face rebuilt to vertical (planar faces) or untrimmed (curved faces).", GH_ParamAccess.list);
            pManager.AddCurveParameter("NakedEdges", "Naked", "DIAGNOSTIC: the 3D naked edges of the rebuilt surfaces, before projection.", GH_ParamAccess.list);
            pManager.AddCurveParameter("ProjectedEdges", "Projected", "DIAGNOSTIC: naked edges flattened to BottomZHeight and KEPT (edges that collapse to ~0 length - vertical seams - are dropped here).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Segments", "Segments", "DIAGNOSTIC: unique segments after splitting and removing coincident overlaps.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Joined", "Joined", "DIAGNOSTIC: ALL pieces after joining the segments. More than one piece means the base curve did not close into a single loop - only the longest becomes BaseCurve, the rest are dropped.", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "DIAGNOSTIC: step-by-step counts and warnings.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The licence check runs before any input is read, so an unlicensed solve sets no
            // outputs.
            if (!EnsureLicensed()) return;

            Brep facade = null;
            double bottomZ = 0.0;

            if (!DA.GetData(0, ref facade)) return;
            if (!DA.GetData(1, ref bottomZ)) return;
            if (facade == null) return;

            // Model tolerance drives planarity, collapse and join tests; 0.001 is used when no
            // document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            var info = new System.Text.StringBuilder();

            var rebuilt = new List<Brep>();
            var naked3D = new List<Curve>();
            var projected = new List<Curve>();
            var segments = new List<Curve>();
            var joined = new List<Curve>();
            Curve longest = null;

            // ---- Step 1: rebuild each face ----
            info.AppendLine($"Phase A: {facade.Faces.Count} face(s)");
            // Every face adds exactly one Brep, because each failure falls back to a duplicate of
            // the face, so the list order follows the face indices.
            var faceRebuilds = new List<Brep>();
            for (int i = 0; i < facade.Faces.Count; i++)
            {
                var face = facade.Faces[i];
                if (face.IsPlanar(tol))
                {
                    var rebuild = RebuildPlanarFaceApproach2(face, tol);
                    if (rebuild != null)
                    {
                        faceRebuilds.Add(rebuild);
                        info.AppendLine($"  face {i}: planar -> rebuilt vertical");
                    }
                    else
                    {
                        faceRebuilds.Add(face.DuplicateFace(false));
                        info.AppendLine($"  face {i}: planar -> rebuild FAILED, kept original face");
                    }
                }
                else
                {
                    var untrimmed = UntrimFace(face);
                    if (untrimmed != null)
                    {
                        faceRebuilds.Add(untrimmed);
                        info.AppendLine($"  face {i}: non-planar -> untrimmed underlying surface");
                    }
                    else
                    {
                        faceRebuilds.Add(face.DuplicateFace(false));
                        info.AppendLine($"  face {i}: non-planar -> untrim FAILED, kept original face");
                    }
                }
            }
            rebuilt.AddRange(faceRebuilds);

            // ---- Step 2: project the naked edges of every rebuilt surface to BottomZHeight ----
            var projectXf = Transform.PlanarProjection(new Plane(new Point3d(0, 0, bottomZ), Vector3d.ZAxis));
            int killedFlat = 0;
            int invalidProjected = 0;
            foreach (var brep in faceRebuilds)
            {
                // Each rebuilt Brep is a single face, so every boundary edge, outer and inner, is
                // naked; a null result is treated as no edges.
                foreach (var edge in brep.DuplicateNakedEdgeCurves(true, true) ?? Array.Empty<Curve>())
                {
                    naked3D.Add(edge);
                    // The edge is duplicated so that naked3D keeps the unprojected 3D curves for
                    // its diagnostic output.
                    var p = edge.DuplicateCurve();
                    if (!p.Transform(projectXf))
                    {
                        invalidProjected++;
                        continue;
                    }
                    if (!p.IsValid)
                    {
                        invalidProjected++;
                        continue;
                    }
                    // A vertical seam collapses to ~zero length on projection - it has no
                    // horizontal run, so it is not part of a horizontal base curve.
                    if (p.GetLength() <= tol)
                    {
                        killedFlat++;
                        continue;
                    }
                    projected.Add(p);
                }
            }

            info.AppendLine($"Naked edges (3D): {naked3D.Count}");
            info.AppendLine($"Projected edges kept: {projected.Count}  (dropped collapsed/vertical: {killedFlat}, invalid: {invalidProjected})");

            // ---- Step 3: remove overlaps and join ----
            if (projected.Count > 0)
            {
                // Faces that meet leave naked edges that flatten onto the same line, so duplicates
                // must be removed before joining or they would form spurious branches.
                segments = RemoveOverlappingSegments(projected, tol);
                info.AppendLine($"Unique segments after overlap removal: {segments.Count}");

                Curve[] joinedArr = Curve.JoinCurves(segments, tol);
                if (joinedArr != null)
                    joined.AddRange(joinedArr);
                info.AppendLine($"Joined pieces: {joined.Count}");
                for (int k = 0; k < joined.Count; k++)
                    info.AppendLine($"  piece {k}: length {joined[k].GetLength():0.###}, closed={joined[k].IsClosed}");

                // ---- Step 4: the single longest joined piece ----
                if (joined.Count > 0)
                {
                    // Pieces are ranked by length; OrderByDescending is stable, so among equal
                    // lengths the earliest piece wins.
                    longest = joined.OrderByDescending(c => c.GetLength()).First();
                    info.AppendLine($"BaseCurve = longest piece (length {longest.GetLength():0.###}, closed={longest.IsClosed})");
                    if (joined.Count > 1)
                        info.AppendLine("WARNING: the segments did not join into ONE loop - only the longest piece is output, the rest are dropped. Usual cause: a vertical seam edge collapsed on projection and left a gap, or an overlap split shattered a shared corner.");
                }
                else info.AppendLine("WARNING: nothing joined.");
            }
            else
            {
                info.AppendLine("WARNING: no projected edges survived - BaseCurve empty.");
            }

            // When nothing survived, longest is still null and BaseCurve is output as empty.
            DA.SetData(0, longest);
            DA.SetDataList(1, rebuilt);
            DA.SetDataList(2, naked3D);
            DA.SetDataList(3, projected);
            DA.SetDataList(4, segments);
            DA.SetDataList(5, joined);
            DA.SetData(6, info.ToString());
        }

        // ------------------- Helpers -------------------

        /// <summary>Fallback that never rebuilds anything - just takes the underlying surface as-is.</summary>
        private static Brep UntrimFace(BrepFace face)
        {
            // The underlying surface ignores trims, so the result can extend past the face's
            // visible boundary.
            var s = face.UnderlyingSurface();
            if (s == null) return null;
            return s.ToBrep();
        }




        // Each planar face rebuilt as an untrimmed planar surface, stood upright (tilt removed)
        // and sized to the face's extents in that upright plane.
        private static Brep RebuildPlanarFaceApproach2(BrepFace face, double tol)
        {
            try
            {
                // The frame is taken at the centre of the parameter domain; for a planar face any
                // point gives the same plane orientation.
                double u = face.Domain(0).Mid;
                double v = face.Domain(1).Mid;
                if (!face.FrameAt(u, v, out Plane frame)) return null;

                Vector3d zAxis = Vector3d.ZAxis;
                // Removes the vertical part of the normal to get its horizontal direction; e.g.
                // normal (0, 0.6, 0.8) becomes (0, 0.6, 0), which unitizes to (0, 1, 0), and xDir
                // = Z × Y = (-1, 0, 0). A horizontal face has a purely vertical normal, so Unitize
                // fails, null is returned and the caller keeps the original face.
                Vector3d tupDir = frame.Normal - Vector3d.Multiply(frame.Normal, Vector3d.ZAxis) * Vector3d.ZAxis;
                if (!tupDir.Unitize()) return null;
                Vector3d xDir = Vector3d.CrossProduct(zAxis, tupDir);
                if (!xDir.Unitize()) return null;
                // The plane is spanned by the horizontal xDir and world Z, so it is vertical and
                // its normal points along the face's horizontal facing.
                Plane tupPlane = new Plane(frame.Origin, xDir, zAxis);

                var copy = face.DuplicateFace(false);
                // The plane is centred on the area centroid; if the mass-properties computation
                // returns null, the frame origin is used instead.
                var vmp = AreaMassProperties.Compute(copy);
                Plane orientPlane = new Plane(
                    vmp != null ? vmp.Centroid : tupPlane.Origin,
                    tupPlane.XAxis,
                    tupPlane.YAxis);

                // A bounding box taken in a plane is expressed in that plane's own coordinates, so
                // Min and Max X and Y are its horizontal and vertical extents in the upright
                // plane, and the depth along the normal is discarded.
                var bb = copy.GetBoundingBox(orientPlane);
                if (!bb.IsValid) return null;

                // Build the rebuilt surface straight from the bounding box extents in the upright plane.
                var nurbsRebuild = new PlaneSurface(
                    orientPlane,
                    new Interval(bb.Min.X, bb.Max.X),
                    new Interval(bb.Min.Y, bb.Max.Y));
                return nurbsRebuild.ToBrep();
            }
            catch
            {
                // Any exception becomes null, which makes the caller keep the original face.
                return null;
            }
        }

        // Overlap removal: split at shared corners -> drop coincident segments ->
        // return survivors as a plain List<Curve> for the caller to join.
        // Midpoint dedup: first-encountered wins, later duplicates dropped.
        private static List<Curve> RemoveOverlappingSegments(List<Curve> curves, double tol)
        {
            // A. Endpoint corner cull - corners only, NOT every split param.
            var endpoints = new List<Point3d>();
            // Collects both ends of every curve and reduces them to distinct corner points.
            foreach (var c in curves)
            {
                if (c == null) continue;
                endpoints.Add(c.PointAtStart);
                endpoints.Add(c.PointAtEnd);
            }
            var culledEndpoints = CullDuplicatePoints(endpoints, EndpointCullTol);

            // B. Split each curve at every culled endpoint that lands on its interior.
            var split = new List<Curve>();
            foreach (var c in curves)
            {
                if (c == null) continue;
                var params0 = new List<double>();
                foreach (var p in culledEndpoints)
                {
                    // A corner is accepted only if it lies on this curve within EndpointCullTol,
                    // not merely near it.
                    if (!c.ClosestPoint(p, out double t)) continue;
                    if (c.PointAt(t).DistanceTo(p) > EndpointCullTol) continue;
                    // Corners within tol of the curve's ends are skipped so that splitting cannot
                    // produce near-zero pieces; the comparison is in curve parameter space.
                    if (t <= c.Domain.T0 + tol || t >= c.Domain.T1 - tol) continue;
                    params0.Add(t);
                }
                if (params0.Count == 0) { split.Add(c); continue; }
                // Split parameters are sorted ascending before the curve is divided.
                params0.Sort();
                var pieces = c.Split(params0);
                // If splitting fails, the whole curve is kept rather than lost.
                if (pieces == null || pieces.Length == 0) { split.Add(c); continue; }
                split.AddRange(pieces);
            }

            // C. Midpoint dedup - first-encountered wins, later duplicates dropped.
            var survivors = new List<Curve>();
            var midpoints = new List<Point3d>();
            foreach (var c in split)
            {
                // Invalid pieces, and pieces no longer than the tolerance, are discarded before
                // the midpoint comparison.
                if (c == null || !c.IsValid || c.GetLength() <= tol) continue;
                Point3d mid = c.PointAtNormalizedLength(0.5);
                // The midpoint by arc length does not depend on curve direction, so two copies of
                // an edge running opposite ways still match; only pieces whose midpoints fall
                // within MidpointCullTol are removed.
                if (midpoints.Any(p => p.DistanceTo(mid) <= MidpointCullTol)) continue;
                midpoints.Add(mid);
                survivors.Add(c);
            }

            return survivors;
        }

        private static List<Point3d> CullDuplicatePoints(List<Point3d> points, double tol)
        {
            var surviving = new List<Point3d>();
            foreach (var p in points)
            {
                // Pairwise scan: a point within tol of any earlier survivor is dropped, so each
                // cluster is represented by its first point.
                if (surviving.Any(u => u.DistanceTo(p) <= tol)) continue;
                surviving.Add(p);
            }
            return surviving;
        }
    }
}
