/*
 * Reads EnergyPlus weather text into an EpwData. A single pass over the lines takes the first
 * LOCATION header and warns when a COMMENTS 2 line mentions a shift or offset. Every line with at
 * least 16 comma fields and integer date columns becomes an EpwRecord. Unusable radiation values
 * are zeroed and counted, and after the pass the missing share and the row count can add warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Facet.Solar.Weather
{
    public static class EpwParser
    {
        // EnergyPlus EPW column indices (0-based).
        private const int ColMonth = 1, ColDay = 2, ColHour = 3;
        private const int ColDryBulb = 6;
        private const int ColGhi = 13, ColDni = 14, ColDhi = 15;
        /// <summary>
        /// One more than the highest column read (DHI at index 15).
        /// </summary>
        private const int MinDataColumns = 16;
        private const double RadiationMissing = 9999.0;

        public static EpwData ParseFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Invalid UTF-8 bytes are replaced instead of throwing, and a leading byte-order mark
            // is stripped.
            string text = new UTF8Encoding(false, false).GetString(bytes).TrimStart('\uFEFF');
            return Parse(text);
        }

        public static EpwData Parse(string content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            var warnings = new List<AnalysisWarning>();
            var records = new List<EpwRecord>();
            EpwLocation location = null;
            int missing = 0;

            // Accepts Windows, old Mac and Unix line endings; blank lines are skipped next.
            var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string line = raw.Trim();

                // Only the first LOCATION line counts; later ones reach the data-row checks and
                // are dropped because their first field is not an integer.
                if (location == null && line.StartsWith("LOCATION", StringComparison.OrdinalIgnoreCase))
                {
                    location = ParseLocation(line, warnings);
                    continue;
                }
                if (line.StartsWith("COMMENTS 2", StringComparison.OrdinalIgnoreCase))
                {
                    if (line.IndexOf("shift", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("offset", StringComparison.OrdinalIgnoreCase) >= 0)
                        warnings.Add(new AnalysisWarning("epw.time-offset-note", "COMMENTS 2 mentions an irradiance time offset; it is not applied in this build."));
                    continue;
                }

                // Data row: needs at least MinDataColumns fields; further fields are ignored.
                var f = line.Split(',');
                // Header lines with fewer fields, or whose first field is not an integer, are
                // dropped without a warning.
                if (f.Length < MinDataColumns) continue;
                if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int year)) continue;
                // A month outside 1..12 drops the row.
                if (!int.TryParse(f[ColMonth], NumberStyles.Integer, CultureInfo.InvariantCulture, out int month) || month < 1 || month > 12) continue;
                if (!int.TryParse(f[ColDay], NumberStyles.Integer, CultureInfo.InvariantCulture, out int day)) continue;
                if (!int.TryParse(f[ColHour], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hour)) continue;

                // An unparsable dry-bulb value becomes NaN and is not counted as missing.
                double db = ParseDouble(f[ColDryBulb]);
                double ghi = Radiation(f[ColGhi], ref missing);
                double dni = Radiation(f[ColDni], ref missing);
                double dhi = Radiation(f[ColDhi], ref missing);

                records.Add(new EpwRecord(year, month, day, hour, db, ghi, dni, dhi));
            }

            // Checked after the pass, so a file without LOCATION fails even when its data rows
            // parsed.
            if (location == null)
                throw new FormatException("EPW file has no LOCATION header line.");

            // Sanity-check the conventional year length (leap-year EPWs have 8784 rows).
            int totalRadiationValues = records.Count * 3;
            // More than 1% missing warns: a full year has 8760 * 3 = 26280 values, so 263 or more
            // missing trigger it.
            if (totalRadiationValues > 0 && missing > 0.01 * totalRadiationValues)
                warnings.Add(new AnalysisWarning("epw.missing-radiation", $"{missing} of {totalRadiationValues} radiation values ({100.0 * missing / totalRadiationValues:0.0}%) were missing and treated as zero."));
            if (records.Count != 8760 && records.Count != 8784)
                warnings.Add(new AnalysisWarning("epw.row-count", $"Expected 8760 (or 8784 leap) hourly rows, found {records.Count}."));

            return new EpwData(location, records, warnings, missing);
        }

        private static EpwLocation ParseLocation(string line, List<AnalysisWarning> warnings)
        {
            // LOCATION,Site,State,Country,Source,WMO,Latitude,Longitude,TimeZone,Elevation
            var f = line.Split(',');
            // Absent fields give an empty name or 0.0, while present but unparsable numbers give
            // NaN.
            string City(int i) => f.Length > i ? f[i].Trim() : "";
            double Num(int i) => f.Length > i ? ParseDouble(f[i]) : 0.0;
            // Fields 1 and 3 are city and country; fields 6 to 9 are latitude, longitude, time
            // zone and elevation.
            var loc = new EpwLocation(City(1), City(3), Num(6), Num(7), Num(8), Num(9));
            if (loc.LatitudeDeg < -90 || loc.LatitudeDeg > 90 || loc.LongitudeDeg < -180 || loc.LongitudeDeg > 180)
                warnings.Add(new AnalysisWarning("epw.location", $"LOCATION line has an out-of-range latitude/longitude ({loc.LatitudeDeg}, {loc.LongitudeDeg})."));
            return loc;
        }

        private static double Radiation(string s, ref int missingCount)
        {
            double v = ParseDouble(s);
            // Unparsable, 9999-or-above and negative values each count once as missing and read as
            // 0.
            if (double.IsNaN(v) || v >= RadiationMissing) { missingCount++; return 0;}
            if (v < 0) { missingCount++; return 0; }
            return v;
        }

        private static double ParseDouble(string s)
            => double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
    }
}
