// Stand-in for Rhino (RhinoCommon): rendering — the document sun's settings, kept and never rendered.
namespace Rhino.Render
{
    public class Sun
    {
        internal Sun()
        {
        }

        public bool Enabled { get; set; }

        public double Latitude { get; set; }
    }
}
