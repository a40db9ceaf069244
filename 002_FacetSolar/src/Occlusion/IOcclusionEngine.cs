using System;
using Facet.Solar.Geometry;

namespace Facet.Solar.Occlusion
{
    /// <summary>
    /// Answers "does anything occlude this ray?" against a geometry set.
    /// </summary>
    public interface IOcclusionEngine : IDisposable
    {
        /// <summary>Builds acceleration structures for <paramref name="occluders"/>. Call once per analysis, before querying.</summary>
        void Build(TriangleSoup occluders);

        /// <returns>True if anything is hit anywhere in [tMin, tMax].</returns>
        bool IsOccluded(in Vec3 origin, in Vec3 direction, double tMin, double tMax);
    }
}
