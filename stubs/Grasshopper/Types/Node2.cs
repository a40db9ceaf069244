// Stand-in for Grasshopper: the Grasshopper.Kernel.Geometry namespace (the plug-in imports it); a plain 2D node.

namespace Grasshopper.Kernel.Geometry
{
    public struct Node2
    {
        public Node2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
