/*
 * Implements the Facet command, which restores the toolbar and then opens or focuses the facade
 * controller window, always returning success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.DocObjects;
using System.Runtime.Versioning;

namespace Facet
{
    [CommandStyle(Style.ScriptRunner)]
    public class FacetCommand : Command
    {
        public FacetCommand()
        {
            Instance = this;
        }

        public static FacetCommand Instance { get; private set; }

        public override string EnglishName => "Facet";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Any exception from restoring the toolbar is swallowed, so the window still opens.
            try { RhinoPropertySync.FacetToolbar.Restore(false); } catch { }
            RhinoPropertySync.FacadeControllerWindow.ShowOrActivate();
            return Result.Success;
        }
    }
}
