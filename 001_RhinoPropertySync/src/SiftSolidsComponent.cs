/*
 * Splits a tree of breps into two trees with the same paths: solid breps go to the first output
 * and all others to the second. SolveInstance walks each input branch once and creates its path on
 * both outputs before looking at its items. It then appends each non-null brep to exactly one
 * side.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Routes breps by closedness. A Brep with Brep.IsSolid set goes to Closed, which is meant
    /// to feed Intersect 3D. An open surface or open polysurface goes to Open, which is meant
    /// to feed Intersect 2D. Every input branch is present on both outputs.
    /// </summary>
    [System.Runtime.InteropServices.Guid("E1C9A3F7-4D82-4B60-9A15-6F3E8C2B7D40")]
    public class SiftSolidsComponent : FacadeComponentBase
    {
        public SiftSolidsComponent()
            : base(
                "Sift Solids",
                "SiftSolids",
                "Routes breps by closedness: closed SOLIDS (Brep.IsSolid) to Closed, open surfaces / polysurfaces to Open. Feed Closed into Intersect 3D and Open into Intersect 2D, then Merge the two results. Structure-preserving: every input branch is present on both outputs (empty where none).",
                "Facet",
                "  Solids")
        {
        }

        public override Guid ComponentGuid => new Guid("E1C9A3F7-4D82-4B60-9A15-6F3E8C2B7D40");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("SiftSolids");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "Breps", "Breps to sort, tree-structured. Both outputs mirror this tree's branches.", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Closed", "Closed", "The closed solids (Brep.IsSolid), on their original paths - wire into Intersect 3D.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Open", "Open", "The surfaces / open polysurfaces, on their original paths - wire into Intersect 2D.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // The input is read as one tree, so the first iteration handles everything and later
            // iterations return with no output.
            if (DA.Iteration > 0) return;
            // === Gate
            var breps = new GH_Structure<GH_Brep>();
            if (!DA.GetDataTree(0, out breps) || breps == null) return;

            var closed = new GH_Structure<GH_Brep>();
            var open = new GH_Structure<GH_Brep>();

            for (int i = 0; i < breps.PathCount; i++)
            {
                GH_Path path = breps.Paths[i];
                // Creating the path on both trees first keeps every input branch on both outputs,
                // even when the branch is empty or all its items go to one side.
                closed.EnsurePath(path);
                open.EnsurePath(path);

                // === SiftGeom
                foreach (GH_Brep goo in breps.Branches[i])
                {
                    // Null items are dropped, so item indices in an output branch need not line up
                    // with those of the input branch.
                    Brep b = goo?.Value;
                    if (b == null) continue;

                    // Only IsSolid decides here, so a single surface and an open polysurface both
                    // land in Open.
                    if (b.IsSolid)
                        closed.Append(new GH_Brep(b), path);
                    else
                        open.Append(new GH_Brep(b), path);
                }
            }

            DA.SetDataTree(0, closed);
            DA.SetDataTree(1, open);
        }
    }
}
