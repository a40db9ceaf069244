/*
 * Looks up a single material name in FacadeRateLibrary and outputs its transparency, or 0 when the
 * library returns null. The Material input's value list is filled with
 * FacadeRateLibrary.MaterialNames() both when a source is wired to it and before every solution.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Special;

namespace RhinoPropertySync
{
    [System.Runtime.InteropServices.Guid("6D2F81C4-9A3B-4F7E-B1D8-52E6A0C4F913")]
    public class FacetTransparencyComponent : Licensing.FacadeComponentBase
    {
        public FacetTransparencyComponent()
            : base("Facet Transparency", "FacetTransparency",
                "Outputs the transparency defined for a material in the Facet material library (rates.json), 0 when the material defines none. Feed it the element's material value list and use the number for preview and bake materials alike.",
                "Facet", "Data")
        {
            Params.ParameterSourcesChanged += (s, e) =>
            {
                // Only source changes on input 0 (Material) trigger the fill.
                if (e.ParameterSide != GH_ParameterSide.Input || e.ParameterIndex != 0) return;
                FacetValueListHelper.PopulateIfFresh(e.Parameter, FacadeRateLibrary.MaterialNames());
            };
        }

        public override Guid ComponentGuid =>
            new Guid("6D2F81C4-9A3B-4F7E-B1D8-52E6A0C4F913");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override Bitmap Icon => FacetComponentIcons.Get("FacetTransparency");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Material", "M", "Material name - wire the element's material value list here.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Transparency", "T", "The material's transparency from the library (0 opaque .. 1 fully transparent); 0 when undefined.", GH_ParamAccess.item);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Called again here so the list is also offered on a solution, not only when wiring
            // changes.
            FacetValueListHelper.PopulateIfFresh(Params.Input[0], FacadeRateLibrary.MaterialNames());
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            string material = null;
            // Without a material value the output stays empty.
            if (!DA.GetData(0, ref material)) return;
            // A null from the library is reported as 0, which the output describes as opaque.
            DA.SetData(0, FacadeRateLibrary.TransparencyOf(material) ?? 0.0);
        }
    }
}
