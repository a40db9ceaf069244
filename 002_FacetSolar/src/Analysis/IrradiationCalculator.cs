using System;
using Facet.Solar.Sky;
using Facet.Solar.Sensors;
using Facet.Solar.Visibility;

namespace Facet.Solar.Analysis
{
    /// <summary>
    /// Per-sensor irradiation (kWh/m²) for a period: the engine-independent sensor×sky composition.
    /// gain = Σ_k energy_k·[visible]·max(0, n̂·d_k) + (albedo·GHI/π)·Σ_k Ω_k·[visible]·max(0, n̂·g_k).
    /// Sensor normals are already outward-oriented; sky and ground use the same patch count N.
    /// </summary>
    public static class IrradiationCalculator
    {
        public static double[] Compute(VisibilityMatrix vis, PeriodVector sky, PatchDirections dirs, SensorGrid grid, double albedo)
            => Evaluate(vis, sky, dirs, grid, albedo, respectVisibility: true);

        /// <summary>The same composition with no occlusion — insolation's input: the visibility matrix is not
        /// consulted.</summary>
        public static double[] ComputeUnobstructed(PeriodVector sky, PatchDirections dirs, SensorGrid grid, double albedo)
            => Evaluate(null, sky, dirs, grid, albedo, respectVisibility: false);

        private static double[] Evaluate(VisibilityMatrix vis, PeriodVector sky, PatchDirections dirs, SensorGrid grid,
            double albedo, bool respectVisibility)
        {
            int n = dirs.N;
            // Ground radiance for a uniformly diffuse ground: with albedo 0.2 and 1000 kWh/m² of
            // GHI, it is 200/π ≈ 63.7 per steradian.
            double groundIllum = albedo * sky.Ghi / Math.PI; // u = ρ·GHI/π (uniform diffuse ground)
            var gains = new double[grid.Count];
            for (int i = 0; i < grid.Count; i++)
            {
                var nrm = grid.Normals[i];
                double g = 0.0;
                for (int k = 0; k < n; k++)
                {
                    double cosI = nrm.Dot(dirs.Sky[k]);
                    // Patches behind the sensor's plane add nothing, and the visibility lookup is
                    // skipped for them.
                    if (cosI <= 0.0) continue;
                    // The visibility matrix is only consulted when respectVisibility is set;
                    // ComputeUnobstructed passes null for it.
                    if (!respectVisibility || vis.IsVisible(i, k))
                        g += sky.PatchEnergy[k] * cosI;
                }
                for (int k = 0; k < n; k++)
                {
                    double cosI = nrm.Dot(dirs.Ground[k]);
                    if (cosI <= 0.0) continue;
                    // Ground patches occupy visibility columns N..2N−1, after the N sky columns.
                    if (!respectVisibility || vis.IsVisible(i, n + k))
                        g += groundIllum * dirs.Omega[k] * cosI;
                }
                gains[i] = g;
            }
            return gains;
        }
    }
}
