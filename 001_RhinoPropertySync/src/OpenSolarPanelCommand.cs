/*
 * Defines the Rhino command FacetSolar. It asks LicenseManager for authorization with a live
 * session and, only if that succeeds, opens the panel identified by SolarPanel.PanelId; otherwise
 * it prints a notice and returns Failure.
 */
using Rhino;
using Rhino.Commands;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    public class OpenSolarPanelCommand : Command
    {
        public OpenSolarPanelCommand()
        {
            // Each construction overwrites Instance, so it always refers to the most recently
            // created command object.
            Instance = this;
        }

        public static OpenSolarPanelCommand Instance { get; private set; }

        public override string EnglishName => "FacetSolar";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // License gate (fail closed for inbound runs).
            if (!LicenseManager.Instance.EnsureAuthorized(liveSession: true))
            {
                RhinoApp.WriteLine("Facet license required.");
                return Result.Failure;
            }

            Rhino.UI.Panels.OpenPanel(Solar.SolarPanel.PanelId);
            return Result.Success;
        }
    }
}
