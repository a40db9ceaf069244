/*
 * Runs one solar analysis as a fixed pipeline. SensorGenerator builds a sensor grid from the
 * request surfaces. The occlusion engine is built from the occluders, and VisibilityBuilder fills
 * a visibility matrix over sensors and sky patches. For each requested period,
 * IrradiationCalculator combines that matrix with the period's sky vector into per-sensor values,
 * and SurfaceAggregator rolls these up per surface. A shared warnings list and Timings object are
 * filled stage by stage, progress rises from 0.10 through 0.80 to 1.0, and cancellation between
 * stages returns an empty result flagged as canceled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Facet.Solar.Occlusion;
using Facet.Solar.Sensors;
using Facet.Solar.Sky;
using Facet.Solar.Visibility;

namespace Facet.Solar.Analysis
{
    /// <summary>Orchestrates sensors -> visibility -> irradiation -> aggregation.</summary>
    public static class SolarAnalysis
    {
        /// <summary>Awaitable form that runs the analysis on a background worker.</summary>
        public static Task<SolarAnalysisResult> RunAsync(SolarAnalysisRequest request, Facet.Solar.Occlusion.IOcclusionEngine engine, IProgress<double> progress = null, CancellationToken ct = default(CancellationToken))
        {
            // Runs the synchronous Run on the thread pool, so exceptions thrown by Run, such as
            // one for an unknown period name, surface through the returned task.
            return Task.Run(delegate { return Run(request, engine, progress, ct); });
        }

        /// <summary>
        /// The scheme and sky must agree on patch count so that visibility columns line up with sky
        /// vector entries, and the engine is built in step 2 before any IsOccluded call.
        /// </summary>
        public static SolarAnalysisResult Run(SolarAnalysisRequest request, Facet.Solar.Occlusion.IOcclusionEngine engine, IProgress<double> progress = null, CancellationToken ct = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException("request");
            if (engine == null) throw new ArgumentNullException("engine");
            if (request.Scheme.Count != request.Sky.PatchCount)
                throw new ArgumentException("Scheme patch count " + request.Scheme.Count + " != sky patch count " + request.Sky.PatchCount + ".");

            List<AnalysisWarning> warnings = new List<AnalysisWarning>();
            Timings timings = new Timings();
            System.Diagnostics.Stopwatch total = System.Diagnostics.Stopwatch.StartNew();
            // One stopwatch times the whole run; the other is restarted per stage to fill the
            // matching Timings field.
            System.Diagnostics.Stopwatch chunk = System.Diagnostics.Stopwatch.StartNew();

            // 1) Sensors
            SensorGrid grid = SensorGenerator.Generate(request.Surfaces, request.Settings, warnings);
            timings.SensorMs = chunk.Elapsed.TotalMilliseconds;
            if (progress != null) progress.Report(0.10);
            // Cancellation is only checked between stages and before each period; a canceled
            // result keeps the grid and the warnings gathered so far, but no periods.
            if (ct.IsCancellationRequested) return Canceled(grid, warnings, timings, total);

            // 2) Visibility
            PatchDirections dirs = PatchDirections.Build(request.Scheme, request.NorthAngleDegrees);
            chunk.Restart();
            // Building happens after the chunk restart, so its cost counts toward VisibilityMs.
            engine.Build(request.Occluders);
            // Warm-up query before the timed sweep.
            { Vec3 _o = new Vec3(0, 0, 0); Vec3 _d = Vec3.UnitZ; engine.IsOccluded(in _o, in _d, 1e-4, 1.0); }
            // Visibility progress from 0 to 1 is mapped to 0.10 to 0.80, joining the 0.10 report
            // above to the 0.80 report below.
            MappedProgress visProgress = progress == null ? null : new MappedProgress(progress, 0.10, 0.70);
            VisibilityMatrix matrix = VisibilityBuilder.Build(grid, engine, dirs, ct, visProgress);
            timings.VisibilityMs = chunk.Elapsed.TotalMilliseconds;
            if (progress != null) progress.Report(0.80);
            if (ct.IsCancellationRequested) return Canceled(grid, warnings, timings, total);

            // 3) Irradiation per period
            chunk.Restart();
            double albedo = request.Settings.Albedo;
            IReadOnlyList<string> periods = request.Periods;
            // A null list falls back to Annual, Cooling and Heating, while an empty list computes
            // no periods at all.
            if (periods == null) periods = Periods.Default;

            // Keys ignore case, so 'annual' and 'Annual' share one entry; a name listed twice is
            // computed again and overwrites the earlier entry.
            Dictionary<string, PeriodResult> results = new Dictionary<string, PeriodResult>(StringComparer.OrdinalIgnoreCase);

            // Annual irradiation on a surface with no obstructions: the ceiling used to normalize exposure.
            PeriodVector annual = request.Sky.Annual();
            // Computed once up front because both the Annual period and the normal check below
            // reuse it.
            double[] unobstructedAnnual = IrradiationCalculator.ComputeUnobstructed(annual, dirs, grid, albedo);

            foreach (string name in periods)
            {
                if (ct.IsCancellationRequested) return Canceled(grid, warnings, timings, total);

                // Throws for an unrecognized name only here, after the visibility stage has
                // already run.
                PeriodVector pv = ComposePeriod(request, name);
                double[] values = IrradiationCalculator.Compute(matrix, pv, dirs, grid, albedo);
                // The Annual period reuses the unobstructed annual values computed above.
                double[] unobstructed = string.Equals(name, "Annual", StringComparison.OrdinalIgnoreCase)
                    ? unobstructedAnnual
                    : IrradiationCalculator.ComputeUnobstructed(pv, dirs, grid, albedo);
                // Each period's exposure compares its obstructed values with the unobstructed
                // values for that same period.
                IReadOnlyList<SurfaceResult> surfaces = SurfaceAggregator.Aggregate(grid, values, unobstructed);
                results[name] = new PeriodResult(name, surfaces, values);
            }
            timings.IrradiationMs = chunk.Elapsed.TotalMilliseconds;

            // Check unobstructed energy per surface is non-trivial; else warn.
            AddNormalWarnings(request, grid, unobstructedAnnual, annual.Ghi, warnings);

            total.Stop();
            timings.TotalMs = total.Elapsed.TotalMilliseconds;
            if (progress != null) progress.Report(1.0);
            return new SolarAnalysisResult(grid, results, warnings, timings);
        }

        private static SolarAnalysisResult Canceled(SensorGrid grid, List<AnalysisWarning> warnings, Timings timings, System.Diagnostics.Stopwatch total)
        {
            total.Stop();
            timings.TotalMs = total.Elapsed.TotalMilliseconds;
            // Returns an empty period map that uses the same case-insensitive comparer as a
            // completed run.
            return new SolarAnalysisResult(grid, new Dictionary<string, PeriodResult>(StringComparer.OrdinalIgnoreCase), warnings, timings, true);
        }

        private static PeriodVector ComposePeriod(SolarAnalysisRequest request, string name)
        {
            SkyVectorSet s = request.Sky;
            // Names match ignoring case; Custom with no months uses all twelve indices 0 to 11,
            // and Date falls back to Annual when no vector was supplied.
            if (string.Equals(name, "Annual", StringComparison.OrdinalIgnoreCase)) return s.Annual();
            if (string.Equals(name, "Cooling", StringComparison.OrdinalIgnoreCase)) return s.CoolingSeason();
            if (string.Equals(name, "Heating", StringComparison.OrdinalIgnoreCase)) return s.HeatingSeason();
            if (string.Equals(name, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                IReadOnlyList<int> months = (request.CustomMonths == null || request.CustomMonths.Count == 0)
                    ? new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }
                    : request.CustomMonths;
                return s.Compose(months);
            }
            if (string.Equals(name, "Date", StringComparison.OrdinalIgnoreCase))
                return request.DatePeriodVector ?? s.Annual();
            throw new ArgumentException("Unknown period '" + name + "'.");
        }

        /// <summary>
        /// Warns for each surface whose area-weighted unobstructed annual mean is below 5% of
        /// annual GHI; with a GHI of 1000, a mean of 40 triggers the warning because it is under
        /// 50, while 60 does not.
        /// </summary>
        private static void AddNormalWarnings(SolarAnalysisRequest request, SensorGrid grid, double[] annualUnobstructed, double annualGhi, List<AnalysisWarning> warnings)
        {
            // If a surface receives almost no annual irradiation even unobstructed, its normal
            // is probably flipped or it sits in total shade by construction.
            if (annualGhi <= 0) return;
            int surfaceCount = grid.Surfaces.Count;
            double[] beam = new double[surfaceCount];
            double[] area = new double[surfaceCount];
            // Accumulates per surface through SurfaceIndex, weighting each sensor by its area.
            for (int i = 0; i < grid.Count; i++)
            {
                int s = grid.SurfaceIndex[i];
                beam[s] += annualUnobstructed[i] * grid.Areas[i];
                area[s] += grid.Areas[i];
            }
            for (int s = 0; s < surfaceCount; s++)
            {
                // Surfaces with no sensor area are skipped instead of being divided by zero.
                if (area[s] <= 0) continue;
                double mean = beam[s] / area[s];
                if (mean < 0.05 * annualGhi)
                    warnings.Add(new AnalysisWarning("normals.suspect",
                        "Surface '" + grid.Surfaces[s].Id + "' receives almost no sun even unobstructed — its outward normal may be flipped."));
            }
        }

        // Maps an inner progress fraction [0,1] into an outer [offset, offset+scale].
        private sealed class MappedProgress : IProgress<double>
        {
            private readonly IProgress<double> _inner;
            private readonly double _offset;
            private readonly double _scale;

            public MappedProgress(IProgress<double> inner, double offset, double scale)
            {
                _inner = inner;
                _offset = offset;
                _scale = scale;
            }

            /// <summary>
            /// With offset 0.10 and scale 0.70, an inner 0.5 reports 0.45 and an inner 1.0 reports
            /// 0.80.
            /// </summary>
            public void Report(double value) { _inner.Report(_offset + _scale * value); }
        }
    }
}
