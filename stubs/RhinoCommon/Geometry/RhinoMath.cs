// Stand-in for Rhino (RhinoCommon): RhinoMath constants, angle and unit conversions, written from the plug-in's calls.
using System;

namespace Rhino
{
    /// <summary>
    /// Holds tolerance constants and numeric helpers; UnitScale divides the source's metres per
    /// unit by the target's, and units outside the ten named, such as Nanometers, count as one
    /// metre here, unlike Rhino.
    /// </summary>
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const float UnsetSingle = -1.234321e+38f;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double DefaultAngleTolerance = Math.PI / 180.0;

        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        public static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        public static bool IsValidDouble(double x)
        {
            return x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        }

        public static double Clamp(double value, double bound1, double bound2)
        {
            double lo = Math.Min(bound1, bound2), hi = Math.Max(bound1, bound2);
            return value < lo ? lo : value > hi ? hi : value;
        }

        public static int Clamp(int value, int bound1, int bound2)
        {
            int lo = Math.Min(bound1, bound2), hi = Math.Max(bound1, bound2);
            return value < lo ? lo : value > hi ? hi : value;
        }

        public static bool EpsilonEquals(double x, double y, double epsilon)
        {
            return Math.Abs(x - y) <= epsilon;
        }

        // Metres per unit, by the unit's name; units without a fixed length count as metres.
        private static double MetersPer(UnitSystem unit)
        {
            switch (unit.ToString())
            {
                case "Microns": return 1e-6;
                case "Millimeters": return 1e-3;
                case "Centimeters": return 1e-2;
                case "Decimeters": return 1e-1;
                case "Meters": return 1.0;
                case "Kilometers": return 1e3;
                case "Inches": return 0.0254;
                case "Feet": return 0.3048;
                case "Yards": return 0.9144;
                case "Miles": return 1609.344;
                default: return 1.0;
            }
        }

        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == to) return 1.0;
            return MetersPer(from) / MetersPer(to);
        }
    }
}
