// Stand-in for Rhino (RhinoCommon): Rhino.Collections lists (RhinoList, Point3dList), written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Collections
{
    /// <summary>
    /// Derives from List&lt;T&gt; here; RhinoCommon's RhinoList implements IList&lt;T&gt; instead.
    /// </summary>
    public class RhinoList<T> : List<T>
    {
        public RhinoList() { }
        public RhinoList(int initialCapacity) : base(initialCapacity) { }
        public RhinoList(IEnumerable<T> collection) : base(collection) { }

        public T First => Count > 0 ? this[0] : default(T);
        public T Last => Count > 0 ? this[Count - 1] : default(T);
    }

    public class Point3dList : RhinoList<Point3d>
    {
        public Point3dList() { }
        public Point3dList(int initialCapacity) : base(initialCapacity) { }
        public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
        public Point3dList(params Point3d[] initialPoints) : base(initialPoints) { }

        public BoundingBox BoundingBox => new BoundingBox(this);

        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));

        public void Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++) this[i] = xform * this[i];
        }

        public static int ClosestIndexInList(IList<Point3d> list, Point3d testPoint)
        {
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                double d = list[i].DistanceToSquared(testPoint);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

    }
}
