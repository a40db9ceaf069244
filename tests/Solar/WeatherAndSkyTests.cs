/*
 * Covers weather input and sky building. EpwParser is tested on the two-day sample and on inline
 * text. SolarPosition is checked at a midsummer location, along with the 145-patch Tregenza scheme
 * and season composition in SkyVectorBuilder and SkyVectorSet. EpwSkyCache's on-disk store is
 * checked last. EpwPath is shared with AnalysisTests and resolves against the test binaries'
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using Facet.Solar.Sky;
using Facet.Solar.Solar;
using Facet.Solar.Weather;
using Xunit;

namespace Facet.Tests.Solar
{
    public class WeatherAndSkyTests
    {
        /// <summary>
        /// The sample holds 48 hourly rows (2 days × 24), so it is not a full year and parsing
        /// yields an epw.row-count warning.
        /// </summary>
        internal static string EpwPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "two-days.epw");

        [Fact]
        public void ParseFile_ReadsLocationRowsAndWarnsOnShortYear()
        {
            var epw = EpwParser.ParseFile(EpwPath);

            Assert.Equal("Testville", epw.Location.City);
            Assert.Equal("DEU", epw.Location.Country);
            Assert.Equal(48.14, epw.Location.LatitudeDeg, 6);
            Assert.Equal(1.0, epw.Location.TimeZoneHours, 6);
            Assert.Equal(48, epw.Records.Count);
            Assert.Equal(0, epw.MissingRadiationCount);
            var noon = epw.Records.Single(r => r.Month == 6 && r.Day == 21 && r.Hour == 13);
            Assert.Equal(846, noon.GlobalHorizontalWhm2, 6);
            // The hour-13 row covers 12:00–13:00 local standard time, so its midpoint is 12.5.
            Assert.Equal(12.5, noon.MidHourLocalStandard, 6);
            Assert.Equal(new[] { "epw.row-count" }, epw.Warnings.Select(w => w.Code));

            string marked = Path.GetTempFileName();
            try
            {
                // Prepends a UTF-8 byte order mark; the parser must still read the location header
                // after it.
                File.WriteAllBytes(marked, new byte[] { 0xEF, 0xBB, 0xBF }.Concat(File.ReadAllBytes(EpwPath)).ToArray());
                Assert.Equal("Testville", EpwParser.ParseFile(marked).Location.City);
            }
            finally { File.Delete(marked); }
        }

        [Fact]
        public void Parse_MissingAndNegativeRadiationIsZeroedAndWarned_BadRowsDropped()
        {
            // Latitude 95.0 is out of range and should raise epw.location. Row 1's last three
            // fields are 9999, −5 and 120; the first two are zeroed and counted, giving 2 missing.
            // Row 2 has month 13 and row 3 has too few fields, so both are dropped. The COMMENTS
            // line should produce the time-offset note.
            string text = "LOCATION,Gap,,XX,src,0,95.0,10.0,1.0,0\n" +
                          "2020,1,1,1,60,*,5.0,5,70,96000,0,0,300,9999,-5,120\n" +
                          "2020,13,1,2,60,*,5.0,5,70,96000,0,0,300,100,100,100\n" +
                          "2020,1,1,3,60,*\n" +
                          "COMMENTS 2,irradiance shifted by 30 min\n";
            var epw = EpwParser.Parse(text);

            Assert.Single(epw.Records);
            Assert.Equal(0, epw.Records[0].GlobalHorizontalWhm2);
            Assert.Equal(0, epw.Records[0].DirectNormalWhm2);
            Assert.Equal(120, epw.Records[0].DiffuseHorizontalWhm2);
            Assert.Equal(2, epw.MissingRadiationCount);
            var codes = epw.Warnings.Select(w => w.Code).ToList();
            Assert.Contains("epw.location", codes);
            Assert.Contains("epw.time-offset-note", codes);
            Assert.Contains("epw.missing-radiation", codes);
            // A data row with no LOCATION header must fail with FormatException.
            Assert.Throws<FormatException>(() => EpwParser.Parse("2020,1,1,1,60,*,5.0,5,70,96000,0,0,300,1,1,1\n"));
        }

        [Fact]
        public void SolarPosition_NearSolarNoonAndMorningAfternoon()
        {
            // Midsummer at 48.14 N, 11.58 E (zone meridian 15 E): solar noon is near 12:15 standard time and the
            // noon altitude about 90 - 48.14 + 23.44.
            var noon = SolarPosition.Compute(2020, 6, 21, 12.25, 48.14, 11.58, 1.0);
            // 90 − 48.14 + 23.44 = 65.30°, inside 65.0–65.6.
            Assert.InRange(noon.AltitudeDeg, 65.0, 65.6);
            // Azimuth near 180° means south; morning falls in 60–120° (east) and evening in
            // 240–300° (west).
            Assert.InRange(noon.AzimuthDeg, 176.0, 184.0);
            // Y points north, so a southern sun has a negative Y component.
            Assert.True(noon.Direction.Y < 0, "the noon sun stands to the south");

            var morning = SolarPosition.Compute(2020, 6, 21, 7.5, 48.14, 11.58, 1.0);
            var evening = SolarPosition.Compute(2020, 6, 21, 17.5, 48.14, 11.58, 1.0);
            Assert.InRange(morning.AzimuthDeg, 60.0, 120.0);
            Assert.InRange(evening.AzimuthDeg, 240.0, 300.0);
            // Half past midnight in December: the sun must be below the horizon.
            Assert.True(SolarPosition.Compute(2020, 12, 21, 0.5, 48.14, 11.58, 1.0).AltitudeDeg < 0);
        }

        [Fact]
        public void Tregenza_PatchesCoverTheHemisphere_NearestWeightsSumToOne()
        {
            var scheme = new TregenzaScheme();
            Assert.Equal(145, scheme.Count);
            double sum = Enumerable.Range(0, scheme.Count).Sum(scheme.SolidAngle);
            // The patch solid angles must add up to 2π steradians, the whole hemisphere.
            Assert.Equal(2 * Math.PI, sum, 9);

            var idx = new int[4];
            var w = new double[4];
            // The direction of the last patch, scaled by 3, must still resolve to that patch. Up
            // to 4 neighbours are returned with weights summing to 1 and nearly all weight on
            // patch 144.
            int n = scheme.NearestPatches(scheme.Direction(144) * 3.0, idx, w);
            Assert.Equal(4, n);
            Assert.Equal(144, idx[0]);
            Assert.Equal(1.0, w.Sum(), 9);
            Assert.True(w[0] > 0.99);
        }

        [Fact]
        public void SkyVectors_AnnualIsCoolingPlusHeating_AndOneDayMatchesItsMonth()
        {
            var epw = EpwParser.ParseFile(EpwPath);
            var scheme = new TregenzaScheme();
            var set = SkyVectorBuilder.Build(epw, scheme);

            var annual = set.Annual();
            var cooling = set.CoolingSeason();
            var heating = set.HeatingSeason();
            for (int i = 0; i < scheme.Count; i++)
                Assert.Equal(annual.PatchEnergy[i], cooling.PatchEnergy[i] + heating.PatchEnergy[i], 9);
            Assert.Equal(annual.Ghi, cooling.Ghi + heating.Ghi, 9);
            Assert.True(cooling.Ghi > heating.Ghi);
            // GHI is kept in kWh: the rows' Wh/m² sum divided by 1000.
            Assert.Equal(epw.Records.Sum(r => r.GlobalHorizontalWhm2) / 1000.0, annual.Ghi, 9);

            var day = SkyVectorBuilder.BuildDay(epw, scheme, 6, 21);
            // Month index 5 is June; the file has only one June day, so that day's vector equals
            // the June month vector.
            Assert.Equal(set.GhiByMonth[5], day.Ghi, 9);
            Assert.Equal(set.PatchEnergyByMonth[5], day.PatchEnergy);
            Assert.True(day.PatchEnergy.Sum() > 0);
            Assert.True(set.HeatingDegreeDays > 0 && set.CoolingDegreeDays > 0);
            // January (index 0) has no rows, so its mean temperature is NaN.
            Assert.True(double.IsNaN(set.MeanTempByMonth[0]));

            // Index 0 gives 31 days and index 1 gives 28, so the total is 59; indexes 12 and −1
            // add nothing here, while Compose below throws on 12.
            Assert.Equal(59, SkyVectorSet.DaysIn(new[] { 0, 1, 12, -1 }));
            Assert.Throws<ArgumentOutOfRangeException>(() => set.Compose(new[] { 12 }));
        }

        [Fact]
        public void SouthernHemisphere_SwapsTheSeasons()
        {
            // Each month's patch vector holds only its own month index, so composing months sums
            // their indexes. At latitude −33.9 the cooling months are Nov–Mar (10, 11, 0, 1, 2),
            // which sum to 24.
            var set = new SkyVectorSet("x", 1, -33.9, 18.4, Enumerable.Range(0, 12).Select(m => new[] { (double)m }).ToArray(),
                new double[12], new double[12], 0, 0);
            Assert.Equal(new[] { 10, 11, 0, 1, 2 }, set.CoolingMonths);
            Assert.Equal(10 + 11 + 0 + 1 + 2, set.CoolingSeason().PatchEnergy[0], 9);
        }

        [Fact]
        public void Cache_BuildsOnceThenLoadsTheStoredFile()
        {
            // A unique temporary folder per run, so the cache starts empty.
            string dir = Path.Combine(Path.GetTempPath(), "facet-sky-" + Guid.NewGuid().ToString("N"));
            try
            {
                var scheme = new TregenzaScheme();
                var built = EpwSkyCache.GetOrBuild(EpwPath, scheme, dir);
                // The first call must write exactly one store file, named with the scheme's
                // prefix.
                var file = Directory.GetFiles(dir, "Tregenza145_*.fsky").Single();

                var loaded = EpwSkyCache.GetOrBuild(EpwPath, scheme, dir);
                // The second call must return a new object read from the file; the values are
                // compared at single precision.
                Assert.NotSame(built, loaded);
                Assert.Equal(built.PatchCount, loaded.PatchCount);
                Assert.Equal(built.LatitudeDeg, loaded.LatitudeDeg);
                for (int mo = 0; mo < 12; mo++)
                    for (int i = 0; i < built.PatchCount; i++)
                        Assert.Equal((float)built.PatchEnergyByMonth[mo][i], (float)loaded.PatchEnergyByMonth[mo][i]);

                // A torn entry is rebuilt instead of failing.
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
                // The rebuilt entry must match the originally built sky.
                Assert.Equal(built.Annual().Ghi, EpwSkyCache.GetOrBuild(EpwPath, scheme, dir).Annual().Ghi, 9);
                // Sixteen zero bytes do not form a valid store, so Load must throw
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => SkyVectorStore.Load(new MemoryStream(new byte[16])));
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
