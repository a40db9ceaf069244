using System;

namespace Facet.Solar.Sky
{
    public static class PerezSky
    {
        /// <summary>
        /// W/m2.
        /// </summary>
        public const double SolarConstant = 1367.0;
        private const double Deg2Rad = Math.PI / 180.0;
        /// <summary>Clearness at or above which <see cref="Category"/> returns the last bin without searching.</summary>
        private const double LastBinUpper = 12.01;

        /// <summary>Perez coefficients per sky-clearness bin 0..7: five groups of four values, one group each for
        /// the A, B, C, D and E parameters.</summary>
        private static readonly double[][] Coeff = new[]
        {
            new[] {  1.3525, -0.2576, -0.269,  -1.4366, -0.767,  0.0007, 1.2734, -0.1233, 2.8,  0.6004,  1.2375,  1.0,    1.8734,  0.6297,  0.9738,  0.2809,  0.0356, -0.1246, -0.5718,  0.9938 },
            new[] { -1.2219, -0.773,   1.4148,  1.1016, -0.2054, 0.0367, -3.9128, 0.9156, 6.975,  0.1774,  6.4477, -0.1239, -1.5798, -0.5081, -1.7812,  0.108,   0.2624,  0.0672, -0.219,  -0.4285 },
            new[] { -1.1,    -0.2515,  0.8952,  0.0156,  0.2782, -0.1812, -4.5,    1.1766, 24.7219,-13.0812,-37.7,    34.8438, -5.0,    1.5218,  3.9229, -2.6204, -0.0156,  0.1597,  0.4199, -0.5562 },
            new[] { -0.5484, -0.6654, -0.2672,  0.7117,  0.7234, -0.6219, -5.6812, 2.6297, 33.3389,-18.3,  -62.25,   52.0781, -3.5,    0.0016,  1.1477,  0.1062,  0.4659, -0.3296, -0.0876, -0.0329 },
            new[] { -0.6,    -0.3566, -2.5,     2.325,   0.2937,  0.0496, -5.6812, 1.8415, 21.0,   -4.7656,-21.5906,   7.2492, -3.5,   -0.1554,  1.4062,  0.3988,  0.0032,  0.0766, -0.0656, -0.1294 },
            new[] { -1.0156, -0.367,   1.0078,  1.4051,  0.2875, -0.5328, -3.85,   3.375,  14.0,   -0.9999, -7.1406,   7.5469, -3.4,   -0.1078, -1.075,   1.5702, -0.0672,  0.4016,  0.3017, -0.4844 },
            new[] { -1.0,     0.0211,  0.5025, -0.5119, -0.3,     0.1922,  0.7023,-1.6317, 19.0,   -5.0,    1.2438,  -1.9094, -4.0,    0.025,   0.3844,  0.2656,  1.0468, -0.3788, -2.4517,  1.4656 },
            new[] { -1.05,    0.0289,  0.426,   0.359,  -0.325,   0.1156,  0.7781, 0.0025,31.0625,-14.5,  -46.1148,  55.3750, -7.2312,  0.405,   13.35,    0.6234,  1.5,    -0.6426,  1.8564,  0.5636 }
        };

        /// <summary>Lower clearness bound of each bin 0..7.</summary>
        private static readonly double[] BinLower = { 1.0, 1.065, 1.23, 1.5, 1.95, 2.8, 4.5, 6.2 };

        /// <summary>Extraterrestrial normal irradiance (W/m2) for day of year 1..365.</summary>
        public static double ExtraterrestrialNormal(int dayOfYear) =>
            SolarConstant * (1.0 + 0.033 * Math.Cos(2.0 * Math.PI * dayOfYear / 365.0));

        /// <summary>Kasten-Young air mass; sunZenith clamped at 90 deg for stability near the horizon.</summary>
        public static double AirMass(double sunZenithDeg)
        {
            // Beyond 90 deg the Pow base 96.07995 - z would head toward zero and a blow-up.
            double z = Math.Min(sunZenithDeg, 90.0);
            return 1.0 / (Math.Cos(z * Deg2Rad) + 0.50572 * Math.Pow(96.07995 - z, -1.6364));
        }

        /// <summary>Sky clearness epsilon: ((DHI + DNI)/DHI + 1.041*theta^3) / (1 + 1.041*theta^3),
        /// theta^3 = sunZenithRad^3. Caller must guard DHI == 0 (see SkyVectorBuilder).</summary>
        public static double SkyClearness(double dni, double dhi, double sunZenithRad)
        {
            double theta3 = sunZenithRad * sunZenithRad * sunZenithRad;
            // With dni 0 the value is exactly 1, the lowest bin bound.
            return ((dhi + dni) / dhi + 1.041 * theta3) / (1.0 + 1.041 * theta3);
        }

        /// <summary>Sky brightness Delta = DHI * AirMass / Esc. Caller must guard Esc == 0 (see SkyVectorBuilder).</summary>
        public static double SkyBrightness(double dhi, double airMass, double extraterrestrialNormal) =>
            dhi * airMass / extraterrestrialNormal;

        /// <summary>Sky clearness bin 0..7 for epsilon, searching from the top bin down.</summary>
        public static int Category(double epsilon)
        {
            // Values at or above 12.01 take the last bin; values below 1 fall through to bin 0.
            if (epsilon >= LastBinUpper) return 7;
            for (int i = 7; i >= 0; i--)
                if (epsilon >= BinLower[i]) return i;
            return 0;
        }

        /// <summary>Perez coefficients for a sky state. Brightness is raised to at least 0.2 for clearness between
        /// 1.065 and 2.8. sunZenithRad is raw in radians (no cos()).</summary>
        public static PerezParams Coefficients(double epsilon, double sunZenithRad, double delta)
        {
            // The brightness floor applies only strictly inside 1.065..2.8.
            if (epsilon > 1.065 && epsilon < 2.8 && delta < 0.2) delta = 0.2;
            int cat = Category(epsilon);
            var k = Coeff[cat];
            // Each parameter: x1 + x2*Z + delta*(x3 + x4*Z); the first bin computes C and D differently.
            double F(int n) => k[n * 4] + k[n * 4 + 1] * sunZenithRad + delta * (k[n * 4 + 2] + k[n * 4 + 3] * sunZenithRad);
            // For bins 1..7 all five parameters use the linear form, in order A, B, C, D, E.
            if (cat != 0) return new PerezParams(F(0), F(1), F(2), F(3), F(4));

            // In the first bin, D is taken from the fifth group and C and D are rebuilt from the
            // third and fourth groups.
            double a = F(0), b = F(1), dd = F(4);
            // Pow with a negative base and a fractional exponent gives NaN, which RelativeRadiance
            // then turns into 0.
            double e = Math.Exp(Math.Pow(delta * (k[8] + k[9] * sunZenithRad), k[10])) - k[11];
            double f = -Math.Exp(delta * (k[12] + k[13] * sunZenithRad)) + k[14] + delta * k[15];
            return new PerezParams(a, b, e, f, dd);
        }

        /// <summary>Perez relative radiance at a sky patch (unnormalised):
        /// (1 + A*e^(B/cos(theta))) * (1 + C*e^(D*gamma) + E*cos^2(gamma)). cos(theta) is floored at 0.001 so
        /// patches at or below the horizon stay finite; NaN or negative results give 0.</summary>
        public static double RelativeRadiance(in PerezParams p, double cosPatchZenith, double gammaRad)
        {
            // The floor caps B/cos at B*1000, so very low patches give a large but finite
            // exponential.
            double cosPz = Math.Max(cosPatchZenith, 0.001);
            double zeta = 1.0 + p.A * Math.Exp(p.B / cosPz);
            double cosGamma = Math.Cos(gammaRad);
            double gam = 1.0 + p.C * Math.Exp(p.D * gammaRad) + p.E * cosGamma * cosGamma;
            double value = zeta * gam;
            return double.IsNaN(value) || value < 0.0 ? 0.0 : value;
        }
    }
}
