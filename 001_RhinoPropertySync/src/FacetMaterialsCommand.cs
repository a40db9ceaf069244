/*
 * Registers the FacetMaterials command, which calls FacetMaterialsWindow.ShowOrActivate and always
 * returns success; Instance holds the most recently constructed command.
 */
using Rhino;
using Rhino.Commands;

namespace RhinoPropertySync
{
    public class FacetMaterialsCommand : Command
    {
        public FacetMaterialsCommand()
        {
            Instance = this;
        }

        public static FacetMaterialsCommand Instance { get; private set; }

        public override string EnglishName => "FacetMaterials";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            FacetMaterialsWindow.ShowOrActivate();
            return Result.Success;
        }
    }
}
