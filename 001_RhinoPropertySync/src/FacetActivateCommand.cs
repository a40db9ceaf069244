/*
 * Registers the FacetActivate Rhino command, which asks the license manager singleton to prompt
 * for a new license and always reports success.
 */
using Rhino;
using Rhino.Commands;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    public class FacetActivateCommand : Command
    {
        public FacetActivateCommand() => Instance = this;

        public static FacetActivateCommand Instance { get; private set; }
        public override string EnglishName => "FacetActivate";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            LicenseManager.Instance.PromptForNewLicense();
            return Result.Success;
        }
    }
}
