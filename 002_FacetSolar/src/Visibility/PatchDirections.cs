/*
 * Turns a sky patch scheme into world-space directions and marks which of them each sensor can
 * see. PatchDirections.Build rotates every patch direction by the site north angle and mirrors it
 * below the horizon. VisibilityBuilder.Build casts one ray per sensor and facing direction and
 * records the unblocked ones, sky directions in columns 0..N-1 and ground directions in N..2N-1.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Facet.Solar.Occlusion;
using Facet.Solar.Sensors;
using Facet.Solar.Sky;

namespace Facet.Solar.Visibility
{
    /// <summary>Sky + ground patch directions: patch directions rotated by the site north angle, and their
    /// mirrors about the horizontal plane.</summary>
    public sealed class PatchDirections
    {
        public int N { get; }
        public Vec3[] Sky { get; }
        public Vec3[] Ground { get; }
        public double[] Omega { get; }

        private PatchDirections(int n, Vec3[] sky, Vec3[] ground, double[] omega)
        { N = n; Sky = sky; Ground = ground; Omega = omega; }

        public int DirectionCount => 2 * N;

        public static PatchDirections Build(ISkyPatchScheme scheme, double northAngleDeg)
        {
            int n = scheme.Count;
            double a = northAngleDeg * System.Math.PI / 180.0;
            double c = System.Math.Cos(a), s = System.Math.Sin(a);
            var sky = new Vec3[n];
            var ground = new Vec3[n];
            var omega = new double[n];
            for (int i = 0; i < n; i++)
            {
                var d = scheme.Direction(i);
                // Rotation about the vertical axis by the north angle: at 90 degrees, patch north
                // (0, 1, 0) maps to (1, 0, 0).
                var rd = new Vec3(d.X * c + d.Y * s, -d.X * s + d.Y * c, d.Z);
                sky[i] = rd;
                // Ground direction i is sky direction i with Z negated, so both share the solid
                // angle stored in Omega[i].
                ground[i] = new Vec3(rd.X, rd.Y, -rd.Z);
                omega[i] = scheme.SolidAngle(i);
            }
            return new PatchDirections(n, sky, ground, omega);
        }
    }

    /// <summary>Builds the per-sensor visibility bitset: for each sensor, one bit per up direction (facing the
    /// sky and unoccluded in the triangle soup) and one per down direction (facing the ground and unoccluded).</summary>
    public static class VisibilityBuilder
    {
        /// <summary>
        /// Rays start 1e-4 along the direction, so the surface at the sensor point itself does not
        /// count as an occluder.
        /// </summary>
        private const double RayTMin = 1e-4;
        private const double RayTMax = 1e9;

        public static VisibilityMatrix Build(SensorGrid grid, IOcclusionEngine engine,
            PatchDirections dirs, CancellationToken ct = default, IProgress<double> progress = null)
        {
            int n = dirs.N;
            var vis = new VisibilityMatrix(grid.Count, dirs.DirectionCount);
            int done = 0;
            // Progress fires about every 1% of sensors: 250 sensors report every 2, and fewer than
            // 100 report after each one.
            int reportEvery = Math.Max(1, grid.Count / 100);

            Parallel.For(0, grid.Count, (si, state) =>
            {
                // Once cancelled, the remaining sensors are skipped and the matrix is still
                // returned with their rows left clear.
                if (ct.IsCancellationRequested) { state.Stop(); return; }
                Vec3 p = grid.Positions[si];
                Vec3 nrm = grid.Normals[si];

                for (int d = 0; d < n; d++)
                {
                    Vec3 dir = dirs.Sky[d];
                    // Directions at or behind the sensor's plane get no ray and stay not visible.
                    if (nrm.Dot(dir) <= 0) continue;
                    if (!engine.IsOccluded(in p, in dir, RayTMin, RayTMax)) vis.SetVisible(si, d);
                }
                for (int d = 0; d < n; d++)
                {
                    Vec3 dir = dirs.Ground[d];
                    if (nrm.Dot(dir) <= 0) continue;
                    if (!engine.IsOccluded(in p, in dir, RayTMin, RayTMax)) vis.SetVisible(si, n + d);
                }

                if (progress != null)
                {
                    // Sensors finish concurrently, so the counter is incremented atomically, and
                    // Report may be called from worker threads.
                    int v = Interlocked.Increment(ref done);
                    if (v % reportEvery == 0) progress.Report((double)v / grid.Count);
                }
            });
            return vis;
        }
    }
}
