using Rhino;
using Rhino.Commands;

namespace RhinoPropertySync
{
    /// <summary>
    /// Opens the gallery window, or brings it forward when it is already open.
    /// </summary>
    public class LaunchGalleryCommand : Command
    {
        public LaunchGalleryCommand()
        {
            // Rhino constructs the command once, and that instance is kept here.
            Instance = this;
        }

        public static LaunchGalleryCommand Instance { get; private set; }

        public override string EnglishName => "FacetLaunchGallery";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Returns Success whether the window was just created or already open.
            GalleryWindow.ShowOrActivate();
            return Result.Success;
        }
    }
}
