/*
 * Immutable holders for parsed weather data: EpwData bundles one EpwLocation with the hourly
 * EpwRecord rows in file order, the parse warnings and the count of radiation values replaced by
 * zero.
 */
using System.Collections.Generic;

namespace Facet.Solar.Weather
{
    public sealed class EpwLocation
    {
        public string City { get; }
        public string Country { get; }
        public double LatitudeDeg { get; }
        public double LongitudeDeg { get; }
        public double TimeZoneHours { get; }
        public double ElevationM { get; }
        public EpwLocation(string city, string country, double latitudeDeg, double longitudeDeg, double timeZoneHours, double elevationM)
        { City = city; Country = country; LatitudeDeg = latitudeDeg; LongitudeDeg = longitudeDeg;
          TimeZoneHours = timeZoneHours; ElevationM = elevationM; }
    }

    public readonly struct EpwRecord
    {
        /// <summary>
        /// Date fields are stored as parsed; from EpwParser only Month is guaranteed to lie in
        /// 1..12.
        /// </summary>
        public readonly int Year, Month, Day, Hour;
        public readonly double DryBulbC;
        /// <summary>
        /// As filled by EpwParser, radiation values are never negative, because missing or invalid
        /// readings are stored as 0.
        /// </summary>
        public readonly double GlobalHorizontalWhm2;
        public readonly double DirectNormalWhm2;
        public readonly double DiffuseHorizontalWhm2;
        public EpwRecord(int year, int month, int day, int hour, double dryBulbC, double ghi, double dni, double dhi)
        { Year = year; Month = month; Day = day; Hour = hour; DryBulbC = dryBulbC;
          GlobalHorizontalWhm2 = ghi; DirectNormalWhm2 = dni; DiffuseHorizontalWhm2 = dhi; }
        /// <summary>Mid-hour local standard time: hour (1..24) minus 0.5, so 00:30 maps to 0.5 and 23:30 to 23.5.</summary>
        public double MidHourLocalStandard => Hour - 0.5;
    }

    public sealed class EpwData
    {
        public EpwLocation Location { get; }
        public IReadOnlyList<EpwRecord> Records { get; }
        public IReadOnlyList<AnalysisWarning> Warnings { get; }
        /// <summary>
        /// Counts every radiation value zeroed during parsing, across all three radiation columns.
        /// </summary>
        public int MissingRadiationCount { get; }
        public EpwData(EpwLocation location, IReadOnlyList<EpwRecord> records, IReadOnlyList<AnalysisWarning> warnings, int missingRadiationCount)
        { Location = location; Records = records; Warnings = warnings; MissingRadiationCount = missingRadiationCount; }
    }
}
