using System.Collections.Generic;
using Rhino.Geometry;

namespace RhinoPropertySync
{
    /// <summary>
    /// Trace output: the directed curve network plus per-junction tags and
    /// per-piece debug data.
    /// </summary>
    public sealed class FlowTrace
    {
        /// <summary>Directed curve pieces, in trace order.</summary>
        public readonly List<Curve> Pieces = new List<Curve>();

        /// <summary>Marker points (debug aid for viewing in Rhino).</summary>
        public readonly List<Point3d> Marks = new List<Point3d>();

        /// <summary>Junction tags, reported to the user.</summary>
        public readonly List<string> Junctions = new List<string>();

        /// <summary>Per emitted piece: its type tag.</summary>
        public readonly List<string> Types = new List<string>();

        /// <summary>DEBUG: per emitted piece, its normal-class curvature geometry.</summary>
        public readonly List<Curve> NormalGeo = new List<Curve>();

        /// <summary>DEBUG: per emitted piece, its apex-class curvature geometry.</summary>
        public readonly List<Curve> ApexGeo = new List<Curve>();

        /// <summary>DEBUG: per emitted piece, its union curvature geometry.</summary>
        public readonly List<Curve> UnionGeo = new List<Curve>();
    }
}
