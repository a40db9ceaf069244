using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace RhinoPropertySync
{
    /// <summary>
    /// Metadata Grasshopper reads to catalogue the Facet assembly when the .gha loads.
    /// </summary>
    public class FacetGHAssemblyInfo : GH_AssemblyInfo
    {
        public override string Name => "Facet";

        // No custom icon ships with the assembly.
        public override System.Drawing.Bitmap Icon => null;

        public override string Description =>
            "Compiled Grasshopper components for the Facet facade-generation toolkit.";

        public override Guid Id => new Guid("2C9F6E1D-8E2A-4B3B-9F0A-6F6A2C1B7E44");

        public override string AuthorName => "Facet Authors";
        public override string AuthorContact => "";
    }
}
