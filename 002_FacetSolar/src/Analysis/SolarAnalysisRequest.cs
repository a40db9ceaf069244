using System.Collections.Generic;
using Facet.Solar.Geometry;
using Facet.Solar.Sky;

namespace Facet.Solar.Analysis
{
    /// <summary>Everything needed to run one analysis. The caller owns and disposes the engine.</summary>
    public sealed class SolarAnalysisRequest
    {
        public IReadOnlyList<AnalysisSurface> Surfaces { get; }
        public TriangleSoup Occluders { get; }
        public SkyVectorSet Sky { get; }
        public ISkyPatchScheme Scheme { get; }
        public double NorthAngleDegrees { get; }
        public AnalysisSettings Settings { get; }

        /// <summary>Period names to compute; defaults to Annual, Cooling, Heating.</summary>
        public IReadOnlyList<string> Periods { get; }

        /// <summary>Months for a "Custom" period; ignored for the named periods.</summary>
        public IReadOnlyList<int> CustomMonths { get; }

        /// <summary>Single-moment vector for a "Date" period; ignored for the named periods.</summary>
        public PeriodVector DatePeriodVector { get; }

        public SolarAnalysisRequest(IReadOnlyList<AnalysisSurface> surfaces, TriangleSoup occluders, SkyVectorSet sky,
            ISkyPatchScheme scheme, double northAngleDegrees, AnalysisSettings settings,
            IReadOnlyList<string> periods = null, IReadOnlyList<int> customMonths = null, PeriodVector datePeriodVector = null)
        {
            Surfaces = surfaces;
            Occluders = occluders;
            Sky = sky;
            Scheme = scheme;
            NorthAngleDegrees = northAngleDegrees;
            Settings = settings;
            Periods = periods;
            CustomMonths = customMonths;
            DatePeriodVector = datePeriodVector;
        }
    }

    public static class Periods
    {
        public const string Annual = "Annual";
        public const string Cooling = "Cooling";
        public const string Heating = "Heating";
        public const string Custom = "Custom";
        public const string Date = "Date";

        /// <summary>
        /// This is a shared mutable array, so writing to its elements changes the default for every
        /// later run.
        /// </summary>
        public static readonly string[] Default = { Annual, Cooling, Heating };
    }
}
