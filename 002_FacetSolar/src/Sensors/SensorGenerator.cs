using System.Collections.Generic;
using Facet.Solar.Analysis;
using Facet.Solar.Geometry;

namespace Facet.Solar.Sensors
{
    /// <summary>
    /// Sensor engine: fixed points at each triangle's centroid, offset by <see cref="AnalysisSettings.SensorOffset"/>
    /// along the final normal, which is oriented toward the surface's outward side. Point, vector, offset and result
    /// all live in metres.
    /// </summary>
    public static class SensorGenerator
    {
        public static SensorGrid Generate(IReadOnlyList<AnalysisSurface> surfaces, AnalysisSettings settings, IList<AnalysisWarning>? warnings = null)
        {
            var points = new List<Vec3>();
            var normals = new List<Vec3>();
            var areas = new List<double>();
            var surfaceIndex = new List<int>();
            var surfacePoints = new List<Vec3>();

            for (int s = 0; s < surfaces.Count; s++)
            {
                var surf = surfaces[s];
                var m = surf.Mesh;
                // A surface without a mesh produces no sensors at all; per-surface results then
                // rest on zero sensors.
                if (m == null || m.TriangleCount == 0)
                {
                    if (warnings != null) warnings.Add(new AnalysisWarning("sensors.empty-surface", $"Surface '{surf.Id}' has no mesh; it gets a result of zero."));
                    continue;
                }

                for (int t = 0; t < m.TriangleCount; t++)
                {
                    m.Triangle(t, out var a, out var b, out var c);
                    var raw = (b - a).Cross(c - a);
                    double area = 0.5 * raw.Length;
                    var nrm = raw.Normalized();

                    // Orient toward the outward side: if the surface says what is "outward", flip the triangle's
                    // normal when it disagrees; if the triangle is degenerate, the surface normal stands alone
                    // (falling back to +Z only if that is also degenerate).
                    if (surf.OutwardNormal.LengthSquared > 1e-12 && nrm.Dot(surf.OutwardNormal) < 0.0) nrm = -nrm;
                    // A degenerate triangle still gets a sensor, but its area is zero, so it
                    // carries no weight in area-based sums.
                    if (nrm.LengthSquared < 1e-18) nrm = (surf.OutwardNormal.LengthSquared > 1e-12 ? surf.OutwardNormal.Normalized() : Vec3.UnitZ);

                    var centroid = (a + b + c) / 3.0;
                    // The point is lifted off the surface along the oriented normal so rays cast
                    // from it do not hit its own triangle.
                    points.Add(centroid + nrm * settings.SensorOffset);
                    normals.Add(nrm);
                    areas.Add(area);
                    surfaceIndex.Add(s);
                    surfacePoints.Add(centroid);
                }
            }

            // The cap only warns: every sensor is still returned, and no warning appears when no
            // list is passed.
            if (points.Count > settings.MaxSensors && warnings != null)
                warnings.Add(new AnalysisWarning("sensors.too-many", $"{points.Count} sensors exceed the cap of {settings.MaxSensors}; mesh the glass more coarsely (larger edge length) for faster results."));

            return new SensorGrid(points.ToArray(), normals.ToArray(), areas.ToArray(), surfaceIndex.ToArray(), surfaces,
                surfacePoints: surfacePoints.ToArray(), displayTriangles: null);
        }
    }

    /// <summary>The run-lifetime sensor roster: point, final normal and area per sensor, plus the surface each one
    /// belongs to and the un-offset triangle centroid it was generated on. Immutable.</summary>
    public sealed class SensorGrid
    {
        public Vec3[] Positions { get; }
        public Vec3[] Normals { get; }
        public double[] Areas { get; }
        public int[] SurfaceIndex { get; }
        public IReadOnlyList<AnalysisSurface> Surfaces { get; }

        /// <summary>Per sensor, the un-offset centroid of the triangle the sensor was generated on.</summary>
        public Vec3[] SurfacePoints { get; }

        /// <summary>Optional per-sensor triangle index for a display grid; null when not supplied (the core sensor
        /// generation leaves it null).</summary>
        public int[]? DisplayTriangles { get; }

        public int Count => Positions.Length;

        /// <summary>Full roster: positions, final normals, areas, surface index per sensor, the surface list, each
        /// sensor's surface point and — optionally — per-sensor display triangle indices.</summary>
        public SensorGrid(Vec3[] positions, Vec3[] normals, double[] areas, int[] surfaceIndex, IReadOnlyList<AnalysisSurface> surfaces, Vec3[]? surfacePoints = null, int[]? displayTriangles = null)
        { Positions = positions; Normals = normals; Areas = areas; SurfaceIndex = surfaceIndex; Surfaces = surfaces; SurfacePoints = surfacePoints!; DisplayTriangles = displayTriangles; }
    }
}
