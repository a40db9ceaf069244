/*
 * Runs the solar analysis pipeline end to end on a small fixed scene. Sky vectors come from the
 * two-day EPW sample over a Tregenza scheme. They are paired with quad surfaces and a box
 * occluder, run through SolarAnalysis with a TriangleSoupOcclusionEngine, and checked for
 * irradiation order, period splits, warnings, cancellation and CSV/JSON export. Scene is the
 * shared fixture, and each test creates and disposes its own engine.
 */
using System;
using System.Linq;
using System.Threading;
using Facet.Solar;
using Facet.Solar.Analysis;
using Facet.Solar.Geometry;
using Facet.Solar.Occlusion;
using Facet.Solar.Sky;
using Facet.Solar.Weather;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Facet.Tests.Solar
{
    public class AnalysisTests
    {
        /// <summary>
        /// Wraps one quad, corners in the given order, into its own triangle soup.
        /// </summary>
        private static TriangleSoup Quad(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
        {
            var builder = new TriangleSoup.Builder();
            builder.AddQuad(a, b, c, d);
            return builder.Build();
        }

        // A roof open to the sky, a south wall in the open, a south wall behind a box and a north wall
        // (X east, Y north, Z up).
        private static SolarAnalysisRequest Scene(string[] periods = null)
        {
            // Every surface is 2 m by 2 m, so each area is 4 m²; the open wall's name holds quotes
            // so the CSV test can check escaping.
            var surfaces = new[]
            {
                new AnalysisSurface("roof", SurfaceRole.Pv, Quad(new Vec3(20, 0, 0), new Vec3(22, 0, 0), new Vec3(22, 2, 0), new Vec3(20, 2, 0)), Vec3.UnitZ),
                new AnalysisSurface("south \"open\"", SurfaceRole.Glass, Quad(new Vec3(0, 0, 0), new Vec3(2, 0, 0), new Vec3(2, 0, 2), new Vec3(0, 0, 2)), new Vec3(0, -1, 0), 0.6),
                new AnalysisSurface("south shaded", SurfaceRole.Opaque, Quad(new Vec3(10, 0, 0), new Vec3(12, 0, 0), new Vec3(12, 0, 2), new Vec3(10, 0, 2)), new Vec3(0, -1, 0)),
                new AnalysisSurface("north", SurfaceRole.Opaque, Quad(new Vec3(30, 0, 0), new Vec3(32, 0, 0), new Vec3(32, 0, 2), new Vec3(30, 0, 2)), new Vec3(0, 1, 0)),
            };
            var box = new TriangleSoup.Builder();
            // The box spans x 8–14, y −2 to −1 and z 0–6, standing 1 m south of the shaded wall (x
            // 10–12) and rising above it; the open wall at x 0–2 lies outside its extent.
            box.AddBox(new Vec3(8, -2, 0), new Vec3(14, -1, 6));
            var scheme = new TregenzaScheme();
            var sky = SkyVectorBuilder.Build(EpwParser.ParseFile(WeatherAndSkyTests.EpwPath), scheme);
            // With periods null the result holds Annual, Cooling and Heating, as the first test
            // checks.
            return new SolarAnalysisRequest(surfaces, box.Build(), sky, scheme, 0.0, new AnalysisSettings { GridSize = 1.0 }, periods);
        }

        [Fact]
        public void Run_OrdersRoofSouthShadedNorth()
        {
            var request = Scene();
            using (var engine = new TriangleSoupOcclusionEngine())
            {
                var result = SolarAnalysis.Run(request, engine);

                Assert.False(result.Canceled);
                // Keys are mapped to a fixed rank so the comparison does not depend on dictionary
                // order.
                Assert.Equal(new[] { "Annual", "Cooling", "Heating" }, result.Periods.Keys.OrderBy(k => k == "Annual" ? 0 : k == "Cooling" ? 1 : 2));
                // Four surfaces with two sensors each give 8 grid points.
                Assert.Equal(8, result.Grid.Count);
                // Lowercase "annual" must find the "Annual" period, so period lookup is
                // case-insensitive.
                var annual = result.Get("annual").Surfaces.ToDictionary(s => s.SurfaceId);
                double roof = annual["roof"].MeanIrradiation, south = annual["south \"open\""].MeanIrradiation;
                double shaded = annual["south shaded"].MeanIrradiation, north = annual["north"].MeanIrradiation;
                Assert.True(roof > south && south > north && south > shaded, $"{roof} {south} {shaded} {north}");
                Assert.Equal(4.0, annual["roof"].AreaSqm, 9);
                // Incident energy is mean irradiation times area: mean × 4 m².
                Assert.Equal(annual["roof"].MeanIrradiation * 4.0, annual["roof"].IncidentEnergy, 9);
                Assert.InRange(annual["roof"].ExposureFactor, 0.95, 1.0);
                Assert.True(annual["south shaded"].ExposureFactor < 1.0);
                var cooling = result.Get("Cooling").Surfaces.Single(s => s.SurfaceId == "roof").MeanIrradiation;
                var heating = result.Get("Heating").Surfaces.Single(s => s.SurfaceId == "roof").MeanIrradiation;
                // Cooling and heating seasons split the year, so the roof's two season means add
                // up to its annual mean.
                Assert.Equal(roof, cooling + heating, 6);
            }
        }

        [Fact]
        public void Run_WarnsOnEmptySurfaceAndFlippedNormal_RejectsUnknownPeriod()
        {
            var scheme = new TregenzaScheme();
            var sky = SkyVectorBuilder.Build(EpwParser.ParseFile(WeatherAndSkyTests.EpwPath), scheme);
            var surfaces = new[]
            {
                new AnalysisSurface("empty", SurfaceRole.Opaque, TriangleSoup.Empty, Vec3.UnitZ),
                new AnalysisSurface("down", SurfaceRole.Opaque, Quad(new Vec3(0, 0, 1), new Vec3(1, 0, 1), new Vec3(1, 1, 1), new Vec3(0, 1, 1)), new Vec3(0, 0, -1)),
            };
            // No occluder is passed below, and with albedo zero nothing else adds light.
            var settings = new AnalysisSettings { Albedo = 0.0 };
            using (var engine = new TriangleSoupOcclusionEngine())
            {
                // The "down" quad runs (0,0)→(1,0)→(1,1)→(0,1), which winds toward +Z, while its
                // given normal is −Z; the test expects a normals.suspect warning for it.
                var result = SolarAnalysis.Run(new SolarAnalysisRequest(surfaces, null, sky, scheme, 0, settings, new[] { "Annual" }), engine);
                var codes = result.Warnings.Select(w => w.Code).ToList();
                Assert.Contains("sensors.empty-surface", codes);
                Assert.Contains("normals.suspect", codes);
                Assert.Equal(0, result.Get("Annual").Surfaces.Single(s => s.SurfaceId == "empty").SensorCount);

                // A period name the analysis does not know must throw rather than be skipped.
                Assert.Throws<ArgumentException>(() => SolarAnalysis.Run(new SolarAnalysisRequest(surfaces, null, sky, scheme, 0, settings, new[] { "Spring" }), engine));
            }
        }

        [Fact]
        public void RunAsync_Cancelled_ReturnsCanceledResultWithoutPeriods()
        {
            var request = Scene();
            using (var cts = new CancellationTokenSource())
            using (var engine = new TriangleSoupOcclusionEngine())
            {
                // Cancelled before the call starts; the grid still comes back with all 8 points
                // while no period is computed.
                cts.Cancel();
                var result = SolarAnalysis.RunAsync(request, engine, null, cts.Token).Result;
                Assert.True(result.Canceled);
                Assert.Empty(result.Periods);
                Assert.Equal(8, result.Grid.Count);
            }
        }

        [Fact]
        public void Export_CsvAndJsonCarryEveryPeriodAndSurface()
        {
            var request = Scene(new[] { "Annual", "Custom" });
            SolarAnalysisResult result;
            using (var engine = new TriangleSoupOcclusionEngine()) result = SolarAnalysis.Run(request, engine);

            string csv = SolarExport.ToCsv(result);
            var lines = csv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("Period;SurfaceId;Role;Area_m2", lines[0]);
            // One header line plus one row per period per surface: 1 + 2 × 4 = 9.
            Assert.Equal(1 + 2 * 4, lines.Length);
            // Fields are separated by semicolons, an id holding quotes is wrapped in quotes with
            // each inner quote doubled, and the 4 m² area prints without decimals.
            Assert.Contains(lines, l => l.StartsWith("Annual;\"south \"\"open\"\"\";Glass;4;"));

            var json = JObject.Parse(SolarExport.ToJson(result, request.Settings));
            // Only GridSize was set in the settings, so 0.2 is the default albedo written to JSON.
            Assert.Equal(0.2, (double)json["settings"]["albedo"], 9);
            var custom = (JArray)json["periods"]["Custom"];
            Assert.Equal(4, custom.Count);
            var roof = custom.Single(s => (string)s["id"] == "roof");
            Assert.Equal("Pv", (string)roof["role"]);
            // Surfaces[0] is the roof, and the test expects the Custom period to give the same
            // roof mean as Annual.
            Assert.Equal(result.Get("Annual").Surfaces[0].MeanIrradiation, (double)roof["mean_kWh_m2"], 5);
            // A 2 m × 2 m roof on a 1 m grid yields 2 sensors, as the test expects.
            Assert.Equal(2, (int)roof["sensors"]);
        }
    }
}
