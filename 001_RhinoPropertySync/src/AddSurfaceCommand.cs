using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoPropertySync
{
    public class AddSurfaceCommand : Command
    {
        public AddSurfaceCommand()
        {
            Instance = this;
        }

        public static AddSurfaceCommand Instance { get; private set; }

        public override string EnglishName => "FacetAddSurface";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Returning Nothing when zero surfaces were linked lets macros and toolbars tell a
            // no-op from a real addition.
            int linked = MainDockablePanel.LinkSelectedSurfaces(doc);
            // If nothing was linked, return Nothing so the toolbar/macro does not
            // show a misleading "Added" state.
            return linked > 0 ? Rhino.Commands.Result.Success : Rhino.Commands.Result.Nothing;
        }
    }
}
