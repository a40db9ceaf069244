using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// "Facet Document Name" — the running script's own name (document description,
    /// else filename). Lets a facade script tag its bake layer so facades from
    /// different scripts land on distinct layers.
    /// </summary>
    [Guid("6D2F8B41-3A97-4C05-B8E6-1F74D9A2C583")]
    public class DocNameComponent : FacadeComponentBase
    {
        public DocNameComponent()
            : base("Facet Document Name", "DocName",
                   "The definition's name (document description, else filename) - concatenate into bake layer names so facades from different scripts land on distinct layers.",
                   "Facet", "Data")
        {
        }

        public override Guid ComponentGuid => new Guid("6D2F8B41-3A97-4C05-B8E6-1F74D9A2C583");
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => FacetComponentIcons.Get("DocName");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Name", "N", "The definition's name.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            GH_Document doc = OnPingDocument();
            // Walk up through any enclosing documents to the root document actually being solved.
            for (int i = 0; doc != null && i < 10; i++)
            {
                // A document with no owning object is the root, so the walk stops there.
                if (!(doc.Owner is IGH_DocumentObject host)) break;
                doc = host.OnPingDocument();
            }
            // A warning with no output is given when the component is not attached to any
            // document.
            if (doc == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No document found."); return; }
            DA.SetData(0, FacetScriptManager.DisplayName(doc));
        }
    }
}
