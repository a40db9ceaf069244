namespace Facet.Solar.Analysis
{
    /// <summary>
    /// Run-lifetime settings read by the engine steps that consume them: global albedo, sensor offset / grid size /
    /// sensor cap, the fallback G-value and the PV parameters.
    /// </summary>
    public sealed class AnalysisSettings
    {
        /// <summary>Settings schema version.</summary>
        public int Version { get; set; } = 1;

        /// <summary>Global ground albedo for every ground sampler of a run.</summary>
        public double Albedo { get; set; } = 0.2;

        /// <summary>Mesh maximum-edge-length target, metres.</summary>
        public double GridSize { get; set; } = 0.75;

        /// <summary>Offset of each sensor along its final (oriented) normal, metres.</summary>
        public double SensorOffset { get; set; } = 0.02;

        /// <summary>Sensor count above which the sensor engine adds a "too many" warning; the sensors are still generated.</summary>
        public int MaxSensors { get; set; } = 50000;

        /// <summary>Fallback solar transmittance, 0..1, for surfaces that have no G-value of their own.</summary>
        public double DefaultGValue { get; set; } = 0.5;

        /// <summary>PV panel efficiency, 0..1: `Energy_W = TotalIrradiation_Wh × PvEfficiency × PvPerformanceRatio`.</summary>
        public double PvEfficiency { get; set; } = 0.2;

        /// <summary>PV installation performance ratio, 0..1. See <see cref="PvEfficiency"/>.</summary>
        public double PvPerformanceRatio { get; set; } = 0.8;

        /// <summary>PV usable fraction of a face, 0..1.</summary>
        public double PvCoverage { get; set; } = 0.85;

        /// <summary>PV profitability threshold, kWh/year: a PV surface counts as profitable when its annual
        /// energy (`TotalIrradiation_Wh × PvEfficiency × PvPerformanceRatio / 1000`) is at least this value.</summary>
        public double PvThresholdKwhPerYear { get; set; } = 650.0;
    }

    /// <summary>One analyzed surface. `OutwardNormal` orients sensors toward the correct side of two-sided meshes;
    /// `GValue` = solar transmittance (0..1) — nullable: null means no G-value of its own.</summary>
    public sealed class AnalysisSurface
    {
        public string Id { get; }
        public SurfaceRole Role { get; }
        public Geometry.TriangleSoup Mesh { get; }
        public Vec3 OutwardNormal { get; }
        public double? GValue { get; }

        public AnalysisSurface(string id, SurfaceRole role, Geometry.TriangleSoup mesh, Vec3 outwardNormal, double? gValue = null)
        { Id = id; Role = role; Mesh = mesh; OutwardNormal = outwardNormal; GValue = gValue; }
    }
}
