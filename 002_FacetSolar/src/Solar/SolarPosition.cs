/*
 * Computes sun altitude and azimuth with the NOAA solar position equations. Compute turns a
 * calendar date and local standard hour into a Julian day. From that it derives the sun's
 * declination and the equation of time, and converts local time to an hour angle. The result is a
 * SunPosition whose Direction gives a unit vector toward the sun.
 */
using System;

namespace Facet.Solar.Solar
{
    /// <summary>
    /// Sun position in degrees; altitude is 90 minus zenith, so it goes negative when the sun is
    /// below the horizon.
    /// </summary>
    public readonly struct SunPosition
    {
        public readonly double AltitudeDeg;
        public readonly double AzimuthDeg;
        public SunPosition(double altitudeDeg, double azimuthDeg) { AltitudeDeg = altitudeDeg; AzimuthDeg = azimuthDeg; }
        /// <summary>Unit vector toward the sun in Facet coordinates (X East, Y North, Z up), from altitude/azimuth.</summary>
        public Vec3 Direction
        {
            get
            {
                double alt = AltitudeDeg * Math.PI / 180.0, az = AzimuthDeg * Math.PI / 180.0;
                double c = Math.Cos(alt);
                // Azimuth is measured clockwise from north: azimuth 90 with altitude 0 gives (1,
                // 0, 0), due east.
                return new Vec3(c * Math.Sin(az), c * Math.Cos(az), Math.Sin(alt));
            }
        }
    }

    /// <summary>NOAA sun position algorithm, results in degrees.</summary>
    public static class SolarPosition
    {
        private const double Deg2Rad = Math.PI / 180.0;
        private const double Rad2Deg = 180.0 / Math.PI;

        /// <summary>Sun position for a local standard-time hour. <paramref name="localStandardHours"/> is mid-hour
        /// local standard time, e.g. 09:30 -> 9.5; the EPW convention shifts irradiance data by -30 min
        /// (the averaging interval lies in the past), absorbed in EpwRecord.MidHourLocalStandard.</summary>
        public static SunPosition Compute(int year, int month, int day, double localStandardHours,
                                          double latitudeDeg, double longitudeDeg, double timeZoneHours)
        {
            // JulianDay gives the date at 0h (ending in .5), and subtracting the time zone turns
            // local standard hours into UT, so noon UT on 2000-01-01 gives 2451545.0 and a Julian
            // century of 0.
            double jd = JulianDay(year, month, day) + (localStandardHours - timeZoneHours) / 24.0;
            double jc = JulianCentury(jd);

            double geomMeanLongSunDeg = Mod360(280.46646 + jc * (36000.76983 + jc * 0.0003032));
            double geomMeanAnomSunDeg = 357.52911 + jc * (35999.05029 - 0.0001537 * jc);
            double eccentOrbit = 0.016708634 - jc * (0.000042037 + 0.0000001267 * jc);

            double anomRad = geomMeanAnomSunDeg * Deg2Rad;
            double sunEqOfCtr = Math.Sin(anomRad) * (1.914602 - jc * (0.004817 + 0.000014 * jc))
                              + Math.Sin(2 * anomRad) * (0.019993 - 0.000101 * jc)
                              + Math.Sin(3 * anomRad) * 0.000289;

            double sunTrueLong = geomMeanLongSunDeg + sunEqOfCtr;
            double omega = 125.04 - 1934.136 * jc;
            double sunApparentLong = sunTrueLong - 0.00569 - 0.00478 * Math.Sin(omega * Deg2Rad);

            double obliqCorr = 23.0 + (26.0 + (21.448 - jc * (46.815 + jc * (0.00059 - jc * 0.001813))) / 60.0) / 60.0
                             + 0.00256 * Math.Cos(omega * Deg2Rad);

            double solarDeclinationDeg = Math.Asin(Math.Sin(obliqCorr * Deg2Rad) * Math.Sin(sunApparentLong * Deg2Rad)) * Rad2Deg;
            double declRad = solarDeclinationDeg * Deg2Rad;

            double varY = Math.Tan(obliqCorr / 2.0 * Deg2Rad);
            varY *= varY;

            double meanLongRad = geomMeanLongSunDeg * Deg2Rad;
            // 229.183 equals 4 * 180/pi and converts the series from radians to minutes of time,
            // at 4 minutes per degree.
            double eot = 229.1831180523293 * (varY * Math.Sin(2 * meanLongRad)
                                            - 2 * eccentOrbit * Math.Sin(anomRad)
                                            + 4 * eccentOrbit * varY * Math.Sin(anomRad) * Math.Cos(2 * meanLongRad)
                                            - 0.5 * varY * varY * Math.Sin(4 * meanLongRad)
                                            - 1.25 * eccentOrbit * eccentOrbit * Math.Sin(2 * anomRad));

            // True solar time in minutes: clock minutes plus equation of time plus 4 minutes per
            // degree of longitude, minus the zone offset, wrapped into 0..1440.
            double timeOffset = (localStandardHours * 60.0 + eot + 4.0 * longitudeDeg - 60.0 * timeZoneHours) % 1440.0;
            if (timeOffset < 0) timeOffset += 1440.0;

            // Hour angle is true solar time / 4 - 180, so 720 minutes (solar noon) gives 0,
            // mornings are negative and afternoons positive.
            double hourAngleDeg = timeOffset / 4.0 < 0 ? timeOffset / 4.0 + 180.0 : timeOffset / 4.0 - 180.0;

            double latRad = latitudeDeg * Deg2Rad;
            double hourAngleRad = hourAngleDeg * Deg2Rad;
            double cosZenith = Math.Sin(latRad) * Math.Sin(declRad) + Math.Cos(latRad) * Math.Cos(declRad) * Math.Cos(hourAngleRad);
            // Rounding can push the value slightly past ±1; clamping keeps Acos from returning
            // NaN.
            cosZenith = Math.Max(-1.0, Math.Min(1.0, cosZenith));
            double zenithRad = Math.Acos(cosZenith);
            double solarAltitudeDeg = 90.0 - zenithRad * Rad2Deg;

            // Azimuth from north (NOAA).
            double azDeg;
            double sinZenith = Math.Sin(zenithRad);
            // With the sun at the zenith or nadir the azimuth is undefined, so it is set to 0.
            if (sinZenith < 1e-9)
            {
                azDeg = 0.0;
            }
            else
            {
                double temp = (Math.Sin(latRad) * cosZenith - Math.Sin(declRad)) / (Math.Cos(latRad) * sinZenith);
                temp = Math.Max(-1.0, Math.Min(1.0, temp));
                double raw = Math.Acos(temp) * Rad2Deg;
                // At the equator with zero declination, temp is 0 and raw 90, giving 540 - 90 =
                // 450 -> 90 (east) before noon and 90 + 180 = 270 (west) after.
                azDeg = hourAngleDeg > 0 ? Mod360(raw + 180.0) : Mod360(540.0 - raw);
            }

            return new SunPosition(solarAltitudeDeg, azDeg);
        }

        public static double JulianDay(int year, int month, int day)
        {
            // January and February count as months 13 and 14 of the previous year, so a leap day
            // falls at the end of the counted year.
            if (month <= 2) { year -= 1; month += 12; }
            int a = year / 100;
            // b is the Gregorian calendar correction; for 2000-01-01 a = 19 and b = -13, and the
            // sum comes to 2451544.5.
            int b = 2 - a + a / 4;
            return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;
        }

        private static double JulianCentury(double julianDay) => (julianDay - 2451545.0) / 36525.0;
        private static double Mod360(double v) => (v % 360.0 + 360.0) % 360.0;
    }
}
