/*
 * Rolls per-sensor values up to one SurfaceResult per grid surface, kept in grid surface order. A
 * first pass over the sensors uses SurfaceIndex to accumulate, per surface, the area,
 * area-weighted sums of obstructed and unobstructed values, the minimum, the maximum and the
 * sensor count. A second pass turns these totals into means, incident energy and exposure factors.
 */
using System.Collections.Generic;
using Facet.Solar.Sensors;

namespace Facet.Solar.Analysis
{
    /// <summary>Combines per-sensor irradiation into per-surface results (area-weighted).</summary>
    public static class SurfaceAggregator
    {
        /// <summary>
        /// Both arrays are indexed like the grid's sensors.
        /// </summary>
        public static IReadOnlyList<SurfaceResult> Aggregate(SensorGrid grid, double[] perSensor, double[] perSensorUnobstructed)
        {
            int surfaceCount = grid.Surfaces.Count;
            double[] area = new double[surfaceCount];
            double[] sum = new double[surfaceCount];
            double[] sumUnobstructed = new double[surfaceCount];
            double[] min = new double[surfaceCount];
            double[] max = new double[surfaceCount];
            int[] count = new int[surfaceCount];
            // Infinite seeds let the first sensor on each surface set its min and max.
            for (int s = 0; s < surfaceCount; s++)
            {
                min[s] = double.PositiveInfinity;
                max[s] = double.NegativeInfinity;
            }

            for (int i = 0; i < grid.Count; i++)
            {
                int s = grid.SurfaceIndex[i];
                double a = grid.Areas[i];
                double v = perSensor[i];
                area[s] += a;
                sum[s] += v * a;
                sumUnobstructed[s] += perSensorUnobstructed[i] * a;
                if (v < min[s]) min[s] = v;
                if (v > max[s]) max[s] = v;
                count[s]++;
            }

            List<SurfaceResult> list = new List<SurfaceResult>(surfaceCount);
            for (int s = 0; s < surfaceCount; s++)
            {
                AnalysisSurface surface = grid.Surfaces[s];
                // Surfaces with no sensors or negligible area report zero values and an exposure
                // of 1.0, avoiding division by a near-zero area.
                if (count[s] == 0 || area[s] <= 1e-12)
                {
                    list.Add(new SurfaceResult(surface.Id, surface.Role, area[s] > 0 ? area[s] : 0, 0, 0, 0, 0, 1.0, count[s]));
                    continue;
                }
                // Sensors of area 1 and 3 with values 100 and 200 give a mean of (100+600)/4 =
                // 175; if both read 200 unobstructed, exposure is 175/200 = 0.875 and incident
                // energy is 175*4 = 700.
                double mean = sum[s] / area[s];
                double meanUnobstructed = sumUnobstructed[s] / area[s];
                // Exposure falls back to 1.0 when the unobstructed mean is essentially zero.
                double exposure = meanUnobstructed > 1e-9 ? mean / meanUnobstructed : 1.0;
                list.Add(new SurfaceResult(surface.Id, surface.Role, area[s], mean, min[s], max[s], mean * area[s], exposure, count[s]));
            }
            return list;
        }
    }
}
