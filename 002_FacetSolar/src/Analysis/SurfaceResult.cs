namespace Facet.Solar.Analysis
{
    /// <summary>Irradiation result for one surface, aggregated from its sensor points.</summary>
    public sealed class SurfaceResult
    {
        public string SurfaceId { get; }
        public SurfaceRole Role { get; }

        /// <summary>
        /// Sum of sensor areas, which can differ from the surface's geometric area. It is 0 when
        /// non-positive or below 1e-12 with no data.
        /// </summary>
        public double AreaSqm { get; }

        /// <summary>Area-weighted mean irradiation [kWh/m2].</summary>
        public double MeanIrradiation { get; }

        /// <summary>
        /// These are unweighted extremes over the sensors, and 0 when the surface has no usable
        /// sensors.
        /// </summary>
        public double MinIrradiation { get; }
        public double MaxIrradiation { get; }

        /// <summary>MeanIrradiation * AreaSqm [kWh].</summary>
        public double IncidentEnergy { get; }

        /// <summary>MeanIrradiation divided by the unobstructed mean irradiation; 1 when undefined.</summary>
        public double ExposureFactor { get; }

        /// <summary>
        /// Number of grid sensors on the surface. It can be non-zero even when every other value is
        /// 0 because the area was negligible.
        /// </summary>
        public int SensorCount { get; }

        public SurfaceResult(string surfaceId, SurfaceRole role, double areaSqm, double meanIrradiation, double minIrradiation, double maxIrradiation, double incidentEnergy, double exposureFactor, int sensorCount)
        {
            SurfaceId = surfaceId;
            Role = role;
            AreaSqm = areaSqm;
            MeanIrradiation = meanIrradiation;
            MinIrradiation = minIrradiation;
            MaxIrradiation = maxIrradiation;
            IncidentEnergy = incidentEnergy;
            ExposureFactor = exposureFactor;
            SensorCount = sensorCount;
        }
    }
}
