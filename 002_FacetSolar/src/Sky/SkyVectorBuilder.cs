using System;
using System.Collections.Generic;
using Facet.Solar.Solar;
using Facet.Solar.Weather;

namespace Facet.Solar.Sky
{
    /// <summary>
    /// Builds the monthly sky vectors for a location + patch scheme from EPW weather data. For each month we walk the
    /// real hours: the direct normal is spread over the patches nearest the sun by normalized inverse-angle weights,
    /// and the diffuse horizontal is distributed over the patches by the Perez relative-luminance model, scaled so the
    /// cosine-weighted patch sum equals the diffuse horizontal. Ground diffuse is the separate albedo term in
    /// <see cref="IrradiationCalculator"/>.
    /// </summary>
    public static class SkyVectorBuilder
    {
        private const double Deg2Rad = Math.PI / 180.0;
        private const int DirectSpreadPatches = 4; // beam weight spread over the 4 nearest patches
        private const double DegreeDayBaseC = 18.0; // degree-day base temperature, °C

        /// <summary>Per-month sky vectors in kWh/m²; also GHI and mean temperature per month, and the annual heating and
        /// cooling degree days.</summary>
        public static SkyVectorSet Build(EpwData epw, ISkyPatchScheme scheme, IList<AnalysisWarning>? warnings = null)
        {
            if (epw == null) throw new ArgumentNullException(nameof(epw));
            if (scheme == null) throw new ArgumentNullException(nameof(scheme));

            // The patch arrays are read once here so the per-hour loop indexes plain arrays
            // instead of calling the scheme for every patch of every hour.
            int m = scheme.Count;
            var dir = new Vec3[m];
            var omega = new double[m];
            var cosZenith = new double[m];       // z-component of each patch centre (== cos of its altitude for a flat ground)
            for (int i = 0; i < m; i++) { dir[i] = scheme.Direction(i); omega[i] = scheme.SolidAngle(i); cosZenith[i] = dir[i].Z; }

            // One energy vector per calendar month; hours accumulate into the vector of their own
            // month, so a period is later a sum of months.
            var energyByMonth = new double[12][];
            for (int mo = 0; mo < 12; mo++) energyByMonth[mo] = new double[m];

            var ghiByMonth = new double[12];
            var tempSum = new double[12];
            var tempN = new int[12];
            double hdd = 0.0, cdd = 0.0;
            int hoursPresent = 0;

            // These scratch buffers are shared across all hours and are overwritten by every call
            // to AccumulateHour, so no hour allocates.
            var relLum = new double[m];
            int[] nearIdx = new int[DirectSpreadPatches];
            double[] nearW = new double[DirectSpreadPatches];

            foreach (var rec in epw.Records)
            {
                int mo = rec.Month - 1;
                // Rows whose month is outside 1-12 are dropped entirely: they add no temperature,
                // no GHI and no sky energy.
                if (mo < 0 || mo > 11) continue;

                // A dry-bulb of 99 or more, or NaN, is treated as missing; such an hour still adds
                // its GHI and sky energy but not its temperature or degree-hours.
                if (rec.DryBulbC < 99.0 && !double.IsNaN(rec.DryBulbC))
                {
                    tempSum[mo] += rec.DryBulbC; tempN[mo]++;
                    // Degree-hours against an 18 °C base: an hour at 10 °C adds 8 to heating and 0
                    // to cooling; the sum is divided by 24 at the end.
                    hdd += Math.Max(0.0, DegreeDayBaseC - rec.DryBulbC);
                    cdd += Math.Max(0.0, rec.DryBulbC - DegreeDayBaseC);
                    // This counter is never read in this method.
                    hoursPresent++;
                }
                ghiByMonth[mo] += rec.GlobalHorizontalWhm2;

                AccumulateHour(epw.Location, rec, scheme, dir, omega, cosZenith, relLum, nearIdx, nearW, energyByMonth[mo]);
            }

            var patchByMonth = new double[12][];
            var ghiM = new double[12];
            var tempM = new double[12];
            for (int mo = 0; mo < 12; mo++)
            {
                patchByMonth[mo] = new double[m];
                for (int i = 0; i < m; i++) patchByMonth[mo][i] = energyByMonth[mo][i] / 1000.0; // Wh → kWh
                ghiM[mo] = ghiByMonth[mo] / 1000.0;                                              // Wh/m² → kWh/m²
                // A month with no valid temperature reads as NaN rather than 0, so it cannot be
                // mistaken for a freezing month.
                tempM[mo] = tempN[mo] > 0 ? tempSum[mo] / tempN[mo] : double.NaN;
            }

            // degree-hours → degree-days
            return new SkyVectorSet(scheme.SchemeId, m, epw.Location.LatitudeDeg, epw.Location.LongitudeDeg,
                patchByMonth, ghiM, tempM, hdd / 24.0, cdd / 24.0);
        }

        /// <summary>One day (<paramref name="month"/>/<paramref name="day"/>, 1-12) as in-memory sky vectors — the same
        /// per-hour Perez distribution as <see cref="Build"/>, composed into a single non-stored vector for a live
        /// "preview a day" result. Fast: only that day's hours are accumulated.</summary>
        public static PeriodVector BuildDay(EpwData epw, ISkyPatchScheme scheme, int month, int day)
        {
            if (epw == null) throw new ArgumentNullException(nameof(epw));
            if (scheme == null) throw new ArgumentNullException(nameof(scheme));

            int m = scheme.Count;
            var dir = new Vec3[m];
            var omega = new double[m];
            var cosZenith = new double[m];
            for (int i = 0; i < m; i++) { dir[i] = scheme.Direction(i); omega[i] = scheme.SolidAngle(i); cosZenith[i] = dir[i].Z; }

            var energy = new double[m];           // Wh, summed over the day's hours
            double ghiTotal = 0.0;
            var relLum = new double[m];
            int[] nearIdx = new int[DirectSpreadPatches];
            double[] nearW = new double[DirectSpreadPatches];

            foreach (var rec in epw.Records)
            {
                // Every record matching the month and day counts, whatever its year; a multi-year
                // file would add up the same day from each year.
                if (rec.Month != month || rec.Day != day) continue;
                ghiTotal += rec.GlobalHorizontalWhm2;
                AccumulateHour(epw.Location, rec, scheme, dir, omega, cosZenith, relLum, nearIdx, nearW, energy);
            }

            // BuildDay's result leaves the GHI unchecked for negative values, as the monthly build
            // does.
            for (int i = 0; i < m; i++) energy[i] /= 1000.0; // Wh → kWh
            return new PeriodVector(energy, ghiTotal / 1000.0, scheme.SchemeId);
        }

        /// <summary>Adds one hour's sky energy (Wh) into <paramref name="energyVec"/> — the direct beam spread over the
        /// patches nearest the sun plus the diffuse horizontal distributed by the Perez relative-luminance model and
        /// normalized to the diffuse horizontal. No-op for a zero hour. Shared by the monthly build and the day preview.</summary>
        private static void AccumulateHour(EpwLocation loc, EpwRecord rec, ISkyPatchScheme scheme,
            Vec3[] patchDir, double[] omega, double[] cosZenith, double[] relLum, int[] nearIdx, double[] nearW, double[] energyVec)
        {
            double dh = rec.DiffuseHorizontalWhm2;
            double dn = rec.DirectNormalWhm2;
            // Both components at or below zero means night or a missing hour, and it skips the
            // solar-position work.
            if (dh <= 0.0 && dn <= 0.0) return;

            int m = energyVec.Length;
            // Only the Perez extraterrestrial term uses the day of year; a bad date falls back to
            // day 1 and does not stop the build.
            int doy = DayOfYear(rec.Year, rec.Month, rec.Day);
            var sp = SolarPosition.Compute(rec.Year, rec.Month, rec.Day, rec.MidHourLocalStandard, loc.LatitudeDeg, loc.LongitudeDeg, loc.TimeZoneHours);
            var sunDir = sp.Direction;

            // Diffuse sky dome: Perez relative luminance distributed over the patches.
            if (dh > 0.0)
            {
                // The air-mass term is singular at the horizon; the zenith angle is clamped just below it.
                double altDeg = Math.Min(90.0 - sp.AltitudeDeg, 89.0 /* zenith, for the air-mass and sky-brightness terms */);
                // With the 89° clamp the zenith stays below π/2, so the air mass and the
                // sky-clearness term stay finite near sunset.
                double zenith = altDeg * Deg2Rad;
                double m0 = PerezSky.AirMass(altDeg);
                double i0 = PerezSky.ExtraterrestrialNormal(doy);
                double epsilon = PerezSky.SkyBrightness(dh, m0, i0);
                var pp = PerezSky.Coefficients(PerezSky.SkyClearness(dn, dh, zenith), zenith, epsilon);

                double sum = 0.0;
                for (int i = 0; i < m; i++)
                {
                    // The dot product is clamped to [-1, 1] because rounding can push it just
                    // outside, where Acos returns NaN.
                    double psi = Math.Acos(Math.Max(-1.0, Math.Min(1.0, patchDir[i].Dot(sunDir))));
                    double phi = PerezSky.RelativeRadiance(in pp, cosZenith[i], psi);
                    relLum[i] = phi;
                    // Each patch is weighted by its solid angle times its cosine to the
                    // horizontal, so the normalized sum reproduces the diffuse horizontal on a
                    // flat surface.
                    sum += phi * omega[i] * cosZenith[i];
                }
                // A near-zero luminance sum would blow up the scale; in that case the hour's
                // diffuse energy is dropped rather than distributed.
                if (sum > 1e-12)
                {
                    double scale = dh / sum;
                    // The stored value is radiance times solid angle without the horizontal
                    // cosine; that cosine is applied to each sensor's normal later.
                    for (int i = 0; i < m; i++) energyVec[i] += relLum[i] * omega[i] * scale;
                }
            }

            // Direct beam: redistribute DNI over the patches nearest the sun's direction.
            if (dn > 0.0 && sp.AltitudeDeg > 0.0)
            {
                int found = scheme.NearestPatches(sunDir, nearIdx, nearW); // normalized inverse-angle weights
                // The weights sum to 1, so all of the hour's DNI is kept, split over up to four
                // patches.
                for (int k = 0; k < found; k++) energyVec[nearIdx[k]] += nearW[k] * dn;
            }
        }

        private static int DayOfYear(int year, int month, int day)
        {
            try
            {
                // The day is clamped into the month, so 31 Apr becomes 30 Apr; a month or year out
                // of range still throws and falls to the catch.
                int d = Math.Min(Math.Max(day, 1), DateTime.DaysInMonth(year, month));
                return new DateTime(year, month, d).DayOfYear;
            }
            catch { return 1; } // ill-formed date from an EPW row; near-irrelevant for the sky model
        }
    }

    /// <summary>An in-memory sky vector for one period (a day preview or an arbitrary composition) — the per-patch
    /// energy (kWh) plus the horizontal global total for that period.</summary>
    public sealed class PeriodVector
    {
        public double[] PatchEnergy { get; }
        public double Ghi { get; }
        public string SchemeId { get; }
        public PeriodVector(double[] patchEnergy, double ghi, string schemeId) { PatchEnergy = patchEnergy; Ghi = ghi; SchemeId = schemeId; }
    }

    /// <summary>Per-month sky vectors for one location + scheme (the <c>.sky.bin</c> payload). A period (cooling/heating
    /// season) is an index-set composition — <see cref="Compose(System.Collections.Generic.IEnumerable{int})"/> — so
    /// irregular periods need no rebuild of the sky.</summary>
    public sealed class SkyVectorSet
    {
        public string SchemeId { get; }
        public int PatchCount { get; }
        public double LatitudeDeg { get; }
        public double LongitudeDeg { get; }
        public double[][] PatchEnergyByMonth { get; }
        public double[] GhiByMonth { get; }
        public double[] MeanTempByMonth { get; }
        public double HeatingDegreeDays { get; }
        public double CoolingDegreeDays { get; }

        public SkyVectorSet(string schemeId, int patchCount, double latitudeDeg, double longitudeDeg,
            double[][] patchEnergyByMonth, double[] ghiByMonth, double[] meanTempByMonth, double heatingDegreeDays, double coolingDegreeDays)
        { SchemeId = schemeId; PatchCount = patchCount; LatitudeDeg = latitudeDeg; LongitudeDeg = longitudeDeg;
          PatchEnergyByMonth = patchEnergyByMonth; GhiByMonth = ghiByMonth; MeanTempByMonth = meanTempByMonth;
          HeatingDegreeDays = heatingDegreeDays; CoolingDegreeDays = coolingDegreeDays; }

        /// <summary>Days per month for a non-leap year.</summary>
        public static readonly int[] DaysPerMonth = new[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        /// <summary>Composes a period by summing the per-month sky vectors over the given months (0-based indices).</summary>
        public PeriodVector Compose(IEnumerable<int> monthsZeroBased)
        {
            var sum = new double[PatchCount];
            double ghi = 0.0;
            foreach (int mo in monthsZeroBased)
            {
                // An out-of-range month throws here, unlike DaysIn, which skips it; duplicate
                // indices are summed twice.
                if (mo < 0 || mo > 11) throw new ArgumentOutOfRangeException(nameof(monthsZeroBased), $"month {mo}");
                var v = PatchEnergyByMonth[mo];
                for (int i = 0; i < PatchCount; i++) sum[i] += v[i];
                ghi += GhiByMonth[mo];
            }
            return new PeriodVector(sum, ghi, SchemeId);
        }

        public PeriodVector Annual() => Compose(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 });

        /// <summary>Northern-latitude cooling season (May-Sep) — month indices 4-8; the southern hemisphere is offset by six months.</summary>
        public PeriodVector CoolingSeason() => Compose(CoolingMonths);

        /// <summary>Northern-latitude heating season (Jan-Apr + Oct-Dec) — month indices 0-3, 9-11; the southern hemisphere is offset by six months.</summary>
        public PeriodVector HeatingSeason() => Compose(HeatingMonths);

        /// <summary>The cooling months (single source of truth for both irradiation and insolation).</summary>
        public int[] CoolingMonths => LatitudeDeg >= 0 ? new[] { 4, 5, 6, 7, 8 } : new[] { 10, 11, 0, 1, 2 };

        /// <summary>The heating months (single source of truth for both irradiation and insolation).</summary>
        public int[] HeatingMonths => LatitudeDeg >= 0 ? new[] { 0, 1, 2, 3, 9, 10, 11 } : new[] { 3, 4, 5, 6, 7, 8, 9 };

        /// <summary>Total days for an index-set of months; out-of-range indices are ignored.</summary>
        public static int DaysIn(IEnumerable<int> monthsZeroBased)
        {
            int days = 0;
            // DaysPerMonth has 28 for February, so a leap year is counted short by one day.
            foreach (int mo in monthsZeroBased) if (mo >= 0 && mo <= 11) days += DaysPerMonth[mo];
            return days;
        }
    }
}
