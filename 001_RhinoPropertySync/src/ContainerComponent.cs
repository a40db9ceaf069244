/*
 * Builds container shells from one Brep by offsetting it twice. The first offset is open at -0.2,
 * and each piece it returns is then offset by 0.4 as a solid. Solids that face inward are flipped.
 * All shells from one solve are appended to a single branch of the output tree, whose path comes
 * from GetCurrentPath, and the offset tolerance comes from the active Rhino document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    [System.Runtime.InteropServices.Guid("21EDD0ED-6867-4190-95DF-1A9614EB894B")]
    public class ContainerComponent : FacadeComponentBase
    {
        public ContainerComponent()
          : base("Container", "Container",
                 "Offsets a Brep twice in sequence (an initial open offset, then a solid offset with orientation fixed) to build a container volume.",
                 "Facet", "   Input") { }

        public override Guid ComponentGuid => new Guid("21EDD0ED-6867-4190-95DF-1A9614EB894B");
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("Container");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "Brep", "Brep to build the container from.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Container", "Container", "Resulting container brep(s).", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            Brep brep = null;
            if (!DA.GetData(0, ref brep))
            {
                // A missing or null Brep leaves the output unset for this iteration.
                return;
            }
            if (brep == null)
            {
                return;
            }

            // Falls back to 0.001 when no document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // First offset: open, not a solid.
            Brep[] firstPass = OffsetBrep(brep, -0.2, false, true, tol);
            // A failed first offset ends the solve with no output.
            if (firstPass == null)
            {
                return;
            }

            // Second offset: offset each first-pass result as a solid and flip inward-facing solids.
            var pieces = new List<Brep>();
            foreach (Brep region in firstPass)
            {
                if (region == null) continue;
                // Null pieces and failed offsets are skipped, so one failure drops only that
                // piece's shells.
                Brep[] shells = OffsetBrep(region, 0.4, true, true, tol);
                if (shells == null) continue;

                foreach (Brep shell in shells)
                {
                    if (shell == null) continue;

                    // Only closed solids have an orientation to correct; open shells are added as
                    // they are.
                    if (shell.IsSolid && shell.SolidOrientation == BrepSolidOrientation.Inward)
                    {
                        shell.Flip();
                    }

                    pieces.Add(shell);
                }
            }

            // All shells from this solve share one path, so a Brep that yields three shells gives
            // three items in that branch.
            GH_Path path = GetCurrentPath(DA);
            var outputTree = new GH_Structure<GH_Brep>();
            foreach (Brep piece in pieces)
            {
                outputTree.Append(new GH_Brep(piece), path);
            }

            DA.SetDataTree(0, outputTree);
        }

        private static Brep[] OffsetBrep(Brep brep, double distance, bool solid, bool extend, double tol)
        {
            if (brep == null)
            {
                return null;
            }
            Brep[] outerLoop;
            Brep[] chamferSurfaces;
            // The out arrays are discarded; a null return is passed on to the caller as the
            // failure signal.
            return Brep.CreateOffsetBrep(brep, distance, solid, extend, tol, out outerLoop, out chamferSurfaces);
        }

        private GH_Path GetCurrentPath(IGH_DataAccess DA)
        {
            foreach (IGH_Param param in Params.Input)
            {
                // When an input holds data, the output's target branch supplies the path; otherwise it is {0}.
                if (param.VolatileData.PathCount > 0)
                {
                    // With data on any input, the branch for the current iteration of output 0 is
                    // used; with no input data at all, {0} is used.
                    return DA.ParameterTargetPath(0);
                }
            }
            return new GH_Path(0);
        }
    }
}
