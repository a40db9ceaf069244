using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Facet.Solar.Analysis;
using Facet.Solar.Geometry;

namespace RhinoPropertySync.Solar
{
    /// <summary>
    /// The prepared analysis scene: sensor surfaces, occluder soup, per-surface
    /// display meshes, and label anchors.
    /// </summary>
    internal sealed class SolarScene
    {
        public List<AnalysisSurface> Surfaces { get; } = new List<AnalysisSurface>();
        public List<Mesh> DisplayMeshes { get; } = new List<Mesh>();
        public List<Point3d> LabelAnchors { get; } = new List<Point3d>();
        /// <summary>
        /// Defaults are empty instead of null, so a scene without geometry still behaves as empty.
        /// </summary>
        public TriangleSoup Occluders { get; set; } = TriangleSoup.Empty;

        /// <summary>Occluder mesh, used for label depth testing.</summary>
        public Mesh OccluderMesh { get; set; } = new Mesh();

        /// <summary>Scale factor from model units to metres.</summary>
        public double UnitsToMeters { get; set; } = 1.0;

        /// <summary>
        /// Glass exists exactly when at least one analysis surface was prepared.
        /// </summary>
        public bool HasGlass => Surfaces.Count > 0;
    }
}
