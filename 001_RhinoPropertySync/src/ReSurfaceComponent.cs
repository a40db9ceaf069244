using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Rebuilds a one-sided surface from a Brep's boundary, then flips it if needed so its
    /// normal direction matches the original Brep's.
    ///
    /// Takes only the outer boundary. A Brep's naked edges are its outer boundary plus the
    /// boundary of every interior hole. They are joined, and the longest joined loop is used.
    /// Every other loop is ignored.
    ///
    /// Bad input yields no output.
    /// </summary>
    [System.Runtime.InteropServices.Guid("D886B6D3-F059-4AE7-94EE-F7606C0F93EC")]
    public class ReSurfaceComponent : FacadeComponentBase
    {
        public ReSurfaceComponent()
            : base(
                "Resurface",
                "ReSurface",
                "Rebuilds a clean single-surface patch from a Brep's boundary, flipped if needed to match the original Brep's normal direction.",
                "Facet",
                "   Input")
        {
        }

        public override Guid ComponentGuid => new Guid("D886B6D3-F059-4AE7-94EE-F7606C0F93EC");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("ReSurface");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Data", "Data", "Brep to rebuild a clean surface patch from.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("FixedSrf", "FixedSrf", "Rebuilt surface, oriented to match the original Brep's normal direction.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // === Gate
            Brep src = null;
            if (!DA.GetData(0, ref src)) return;
            if (src == null) return;

            // With no active document there is no model tolerance, so a fixed 0.001 is used for
            // planarity, joining and region building.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // === Boundary: the Brep may have interior holes too (two or more naked boundary
            // loops). Only the longest joined loop counts, and every other fragment is ignored.
            Curve[] naked = src.DuplicateNakedEdgeCurves(true, true);
            // A closed Brep has no naked edges, so it ends here with no output.
            if (naked == null || naked.Length == 0) return;

            Curve[] joined = Curve.JoinCurves(naked, tol);
            if (joined == null || joined.Length == 0) return;

            // Length stands in for "outer": the outer loop of a face with holes is normally longer
            // than any hole loop, but a long, thin hole could win instead.
            Curve boundary = joined.OrderByDescending(c => c.GetLength()).First();

            // === Rebuild: a one-sided surface over the boundary
            Brep fixSrf = BuildBoundarySurface(boundary, tol);
            if (fixSrf == null) return;
            // A Brep with zero faces would make the Faces[0] read below throw.
            if (fixSrf.Faces.Count == 0) return;

            BrepFace face = fixSrf.Faces[0];

            // === FixNormal: the rebuilt surface's normal at an interior point is compared with
            // the original Brep's normal at that point's closest point. The surface is flipped
            // if the two are opposed.
            double fixU, fixV;
            // The domain midpoint of a trimmed face can fall inside a hole or outside the trim,
            // where the normal says nothing about the visible surface, so an interior sample is
            // searched for first.
            Point3d interior = FindInteriorPoint(face, out fixU, out fixV);
            Vector3d fixNormal = face.NormalAt(fixU, fixV);

            // A maximum distance of 0.0 means no distance limit, so a closest point and normal are
            // always looked for on the original.
            src.ClosestPoint(interior, out Point3d cpPoint, out _, out _, out _, 0.0, out Vector3d cpNormal);
            Brep fixed_srf = FixNormal(fixSrf, fixNormal, cpNormal);
            // Null here means the closest-point normal was invalid or zero-length, so the
            // orientation could not be decided and nothing is output.
            if (fixed_srf == null) return;

            DA.SetData(0, fixed_srf);
        }

        /// <summary>
        /// Builds a single one-sided surface from a boundary curve. A planar boundary gets an
        /// exact planar Brep; when there are several, the largest by area is used. Anything
        /// else gets an edge surface (Brep.CreateEdgeSurface).
        /// </summary>
        private static Brep BuildBoundarySurface(Curve boundary, double tol)
        {
            // Planar boundary: exact planar region.
            if (boundary.IsPlanar(tol) && boundary.TryGetPlane(out Plane plane, tol))
            {
                Brep[] planar = Brep.CreatePlanarBreps(boundary, tol);
                // A single region is the usual case for one closed boundary.
                if (planar != null && planar.Length == 1) return planar[0];
                // Several regions are ranked by area, and a region whose area can't be computed
                // counts as 0.
                if (planar != null && planar.Length > 1)
                    return planar.OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0).First();
            }

            // Non-planar boundary, or a planar one that failed above: edge surface.
            // An edge surface takes two to four curves, so the single boundary is split into four.
            double[] ts = boundary.DivideByCount(4, true);
            Curve[] pieces = ts == null ? null : boundary.Split(ts);
            if (pieces == null || pieces.Length < 2 || pieces.Length > 4) return null;
            return Brep.CreateEdgeSurface(pieces);
        }

        /// <summary>
        /// Finds a parameter (u, v) on the given face that lies inside its trimming. It tries
        /// a fixed set of domain fractions, the middle first, and falls back to the domain
        /// midpoint when none of them is interior. Returns the matching 3D point and outputs
        /// the (u, v) it was found at.
        /// </summary>
        private static Point3d FindInteriorPoint(BrepFace face, out double bestU, out double bestV)
        {
            var domU = face.Domain(0);
            var domV = face.Domain(1);

            // Fractions of the full u/v domain, tried in order. The mid point comes first, then
            // samples toward the edges, until one tests interior.
            double[] fracs = { 0.5, 0.25, 0.75, 0.1, 0.9 };
            // Up to 5 x 5 = 25 samples are tried, with u in the outer loop, so (0.5, 0.5) comes
            // first and (0.5, 0.25) second.
            foreach (double fu in fracs)
            {
                foreach (double fv in fracs)
                {
                    double u = domU.ParameterAt(fu);
                    double v = domV.ParameterAt(fv);
                    if (face.IsPointOnFace(u, v) == PointFaceRelation.Interior)
                    {
                        bestU = u;
                        bestV = v;
                        return face.PointAt(u, v);
                    }
                }
            }

            // Nothing interior found at any sampled fraction, so fall back to the domain
            // midpoint.
            bestU = domU.Mid;
            bestV = domV.Mid;
            // This midpoint may lie outside the trim, so the normal test is then only as good as
            // that untrimmed point.
            return face.PointAt(bestU, bestV);
        }

        /// <summary>
        /// Compares the rebuilt surface's normal with the guide normal and returns a copy of
        /// the surface, flipped if the two oppose each other. Returns null for a missing
        /// surface or an unusable guide.
        /// </summary>
        private static Brep FixNormal(Brep srf, Vector3d currentNormal, Vector3d guide)
        {
            if (srf == null || !guide.IsValid || guide.Length == 0) return null;

            // Only the sign of the dot product matters. Perpendicular normals give 0 and are left
            // unflipped.
            double direction = currentNormal * guide; // Vector3d.operator* = dot product
            // The rebuilt Brep is copied before flipping, so the one passed in is never changed.
            Brep srf2 = srf.DuplicateBrep();
            if (direction < 0)
            {
                srf2.Flip();
            }
            return srf2;
        }
    }
}
