/*
 * Answers whether a ray segment hits any occluder triangle by testing every triangle in turn with
 * Möller–Trumbore and returning at the first hit inside the open parameter range. Build keeps the
 * occluder arrays, IsOccluded only reads them, and Dispose swaps in empty arrays so later queries
 * report no occlusion.
 */
using System;
using Facet.Solar.Geometry;

namespace Facet.Solar.Occlusion
{
    /// <summary>
    /// Linear occlusion engine: flat triangle soup, early-terminating Möller-Trumbore. The correctness reference —
    /// faster engines must reproduce its visibility. Build once from occluders; queries do not modify state.
    /// </summary>
    public sealed class TriangleSoupOcclusionEngine : IOcclusionEngine, IDisposable
    {
        private const double Epsilon = 1e-9;

        public void Build(TriangleSoup occluders)
        {
            // A null soup leaves empty arrays, so every query returns false.
            _v = occluders?.Vertices ?? Array.Empty<double>();
            _idx = occluders?.Indices ?? Array.Empty<int>();
        }

        public bool IsOccluded(in Vec3 origin, in Vec3 direction, double tMin, double tMax)
        {
            double[] v = _v; int[] idx = _idx;
            for (int t = 0; t < idx.Length; t += 3)
            {
                // Indices are vertex numbers, scaled by 3 to reach the x coordinate in the flat
                // buffer.
                int i0 = idx[t] * 3, i1 = idx[t + 1] * 3, i2 = idx[t + 2] * 3;
                double ax = v[i0], ay = v[i0 + 1], az = v[i0 + 2];
                double e1x = v[i1] - ax, e1y = v[i1 + 1] - ay, e1z = v[i1 + 2] - az;
                double e2x = v[i2] - ax, e2y = v[i2 + 1] - ay, e2z = v[i2 + 2] - az;

                // p = dir × e2
                double px = direction.Y * e2z - direction.Z * e2y;
                double py = direction.Z * e2x - direction.X * e2z;
                double pz = direction.X * e2y - direction.Y * e2x;

                double det = e1x * px + e1y * py + e1z * pz;
                // Only a near-zero determinant is skipped; a negative one still counts, so
                // triangles block from either side.
                if (det > -Epsilon && det < Epsilon) continue; // ray in plane of triangle
                double inv = 1.0 / det;

                double tx = origin.X - ax, ty = origin.Y - ay, tz = origin.Z - az;
                double u = (tx * px + ty * py + tz * pz) * inv;
                if (u < 0.0 || u > 1.0) continue;

                // q = t × e1
                double qx = ty * e1z - tz * e1y;
                double qy = tz * e1x - tx * e1z;
                double qz = tx * e1y - ty * e1x;

                double w = (direction.X * qx + direction.Y * qy + direction.Z * qz) * inv;
                // u and w are barycentric coordinates; the point is inside the triangle when u ≥
                // 0, w ≥ 0 and u + w ≤ 1.
                if (w < 0.0 || u + w > 1.0) continue;

                // hit is measured in multiples of direction's length, and both bounds are
                // exclusive, so a hit exactly at tMin or tMax does not occlude.
                double hit = (e2x * qx + e2y * qy + e2z * qz) * inv;
                if (hit > tMin && hit < tMax) return true;
            }
            return false;
        }

        public void Dispose()
        {
            _v = Array.Empty<double>();
            _idx = Array.Empty<int>();
        }

        /// <summary>
        /// Starting empty means IsOccluded before Build returns false rather than throwing.
        /// </summary>
        private double[] _v = Array.Empty<double>();
        private int[] _idx = Array.Empty<int>();
    }
}
