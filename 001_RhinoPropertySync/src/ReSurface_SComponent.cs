using System;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Rebuilds a Brep as one extruded surface from its own geometry alone. The Brep's naked
    /// edges are sorted by the Z of their parameter midpoints. The lowest edge becomes the
    /// base. It is extruded straight up (world +Z) by the length of the next edge in that
    /// order. The result is converted to a Brep and flipped.
    ///
    /// Bad input (no naked edges, or an edge the extrusion can't use) yields no output.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3D8E7938-561A-400B-9B79-0CB955781408")]
    public class ReSurface_SComponent : FacadeComponentBase
    {
        public ReSurface_SComponent()
            : base(
                "Resurface Extruded",
                "ReSurface_S",
                "Rebuilds a Brep as a single extruded surface (lowest naked edge, extruded up by the highest edge's length) for a consistent UV layout.",
                "Facet",
                "   Input")
        {
        }

        public override Guid ComponentGuid => new Guid("3D8E7938-561A-400B-9B79-0CB955781408");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("ReSurface_S");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("B", "B", "Brep to rebuild as a single extruded surface.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("T", "T", "Rebuilt surface: the Brep's lowest naked edge, extruded up.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // === Gate
            Brep srf = null;
            if (!DA.GetData(0, ref srf)) return;
            if (srf == null) return;

            // === AddRebuildSrf
            Curve[] naked = srf.DuplicateNakedEdgeCurves(true, true);
            // A closed Brep has no naked edges and gives no output.
            if (naked == null || naked.Length == 0) return;

            // === SortSrf
            Curve[] sorted = naked
                .OrderBy(c => c.PointAt(c.Domain.Mid).Z)
                .ToArray();
            // Sorted by each edge's midpoint Z. With only one naked edge, that edge also gives
            // the extrusion height.
            Curve baseCurve = sorted[0];
            // "Next" means the second-lowest midpoint. For a rectangular wall with a horizontal
            // base, this is usually a vertical side, so its length gives the wall height. For
            // example, a 10 x 3 wall has edge midpoints at Z = 0, 1.5, 1.5 and 3, so the height is
            // 3.
            Curve heightCurve = sorted.Length > 1 ? sorted[1] : sorted[0];
            double height = heightCurve.GetLength();

            // === Extrusion
            Surface surface = Surface.CreateExtrusion(baseCurve, new Vector3d(0, 0, height));
            if (surface == null) return;

            // === Brep, flipped -> T
            Brep fixedSrf = surface.ToBrep();
            // The flip is applied every time, with no check against the original normal.
            fixedSrf.Flip();

            DA.SetData(0, fixedSrf);
        }
    }
}
