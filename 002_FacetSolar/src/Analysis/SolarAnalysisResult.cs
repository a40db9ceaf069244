/*
 * Holds what SolarAnalysis.Run returns: the sensor grid, and one PeriodResult per computed period
 * that pairs per-surface rollups with per-sensor values in grid order. It also carries the
 * warnings, stage timings and a canceled flag.
 */
using System.Collections.Generic;
using Facet.Solar.Sensors;

namespace Facet.Solar.Analysis
{
    public sealed class PeriodResult
    {
        public string Period { get; }
        public IReadOnlyList<SurfaceResult> Surfaces { get; }

        /// <summary>Per-sensor kWh/m2 for this period, ordered as the grid.</summary>
        public double[] SensorValues { get; }

        public PeriodResult(string period, IReadOnlyList<SurfaceResult> surfaces, double[] sensorValues)
        {
            Period = period;
            Surfaces = surfaces;
            SensorValues = sensorValues;
        }
    }

    /// <summary>
    /// Setters are public because Run fills in each stage's time as that stage finishes; stages
    /// skipped by cancellation stay at 0.
    /// </summary>
    public sealed class Timings
    {
        public double SensorMs { get; set; }
        public double VisibilityMs { get; set; }
        public double IrradiationMs { get; set; }
        public double TotalMs { get; set; }
    }

    public sealed class SolarAnalysisResult
    {
        public SensorGrid Grid { get; }
        public IReadOnlyDictionary<string, PeriodResult> Periods { get; }
        public IReadOnlyList<AnalysisWarning> Warnings { get; }
        public Timings Timings { get; }
        public bool Canceled { get; }

        public SolarAnalysisResult(SensorGrid grid, IReadOnlyDictionary<string, PeriodResult> periods, IReadOnlyList<AnalysisWarning> warnings, Timings timings, bool canceled = false)
        {
            Grid = grid;
            Periods = periods;
            Warnings = warnings;
            Timings = timings;
            Canceled = canceled;
        }

        /// <summary>
        /// Returns null instead of throwing for a period that was not computed; dictionaries built
        /// by Run compare keys ignoring case.
        /// </summary>
        public PeriodResult Get(string period)
        {
            PeriodResult r;
            return Periods.TryGetValue(period, out r) ? r : null;
        }
    }
}
