/*
 * Registers the FacetGallery command, which calls GalleryWindow.ShowOrActivate and returns
 * success; the constructor exposes the instance Rhino creates through Instance.
 */
using Rhino;
using Rhino.Commands;

namespace RhinoPropertySync
{
    public class FacetGalleryCommand : Command
    {
        public FacetGalleryCommand()
        {
            Instance = this;
        }

        public static FacetGalleryCommand Instance
        {
            get;
            private set;
        }

        public override string EnglishName => "FacetGallery";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GalleryWindow.ShowOrActivate();
            return Result.Success;
        }
    }
}
