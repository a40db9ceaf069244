namespace RhinoPropertySync;

using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

/// <summary>
/// The Solar Source is a pure GEOMETRY collector. NO radiation analysis runs here and NO rendering.
/// It takes glazing (and optional context) for the Facet Solar panel and passes the glazing through unchanged.
/// </summary>
[System.Runtime.InteropServices.Guid("C4D9E1A6-3F82-4B07-8E15-9A2C6F4D7B31")]
public class SolarSourceComponent : FacadeComponentBase
{
    /// <summary>
    /// Glazing passes through unchanged; the solar panel reads this component's input, so no
    /// analysis runs in SolveInstance.
    /// </summary>
    public SolarSourceComponent()
        : base(
            name: "Solar Source",
            nickname: "SolarSrc",
            description: "Hands glazing geometry (and optional context) to the Facet Solar panel. Wire your glass surfaces here, then open the Facet Solar panel and Run. Geometry passes through unchanged.",
            category: "Facet",
            subCategory: " Solar")
    {
    }

    /// <summary>
    /// Must match the class Guid attribute; changing either breaks saved definitions that reference
    /// this component.
    /// </summary>
    public override Guid ComponentGuid => new Guid("C4D9E1A6-3F82-4B07-8E15-9A2C6F4D7B31");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("SolarSource");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGeometryParameter("Glazing", "G", "Glazing surfaces / polysurfaces / meshes for the solar analysis.", GH_ParamAccess.tree);
        pManager.AddGeometryParameter("Context", "Ctx", "Optional surrounding geometry that shades the analysis (occluders only).", GH_ParamAccess.tree);
        // Context is optional so glazing alone is enough to pass through; it is never copied to an
        // output.
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGeometryParameter("Glazing", "G", "The glazing, passed through unchanged.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // ---- LICENSE GATE ----
        if (!EnsureLicensed()) return;

        // Tree access hands over the whole tree on iteration 0, so later iterations would only
        // repeat the same output.
        if (DA.Iteration > 0)
            return;   // The whole tree is passed through in a single pass.

        // A failed or null read leaves the output empty rather than clearing it with an error.
        if (DA.GetDataTree(0, out GH_Structure<IGH_GeometricGoo> glazing) && glazing != null)
            DA.SetDataTree(0, glazing);
    }
}
