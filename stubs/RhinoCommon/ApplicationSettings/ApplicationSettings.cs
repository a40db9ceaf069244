// Stand-in for Rhino (RhinoCommon): application settings the plug-in reads and sets, kept for the session.
using System.Drawing;

namespace Rhino.ApplicationSettings
{
    public static class ModelAidSettings
    {
        public static bool ProjectSnapToCPlane { get; set; }
    }

    public static class AppearanceSettings
    {
        public static Color SelectedObjectColor { get; set; } = Color.Yellow;
    }
}
