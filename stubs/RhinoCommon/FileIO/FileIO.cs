// Stand-in for Rhino (RhinoCommon): the Rhino.FileIO namespace the plug-in imports; it uses nothing from it.
namespace Rhino.FileIO
{
    public class FileReadOptions
    {
    }
}
