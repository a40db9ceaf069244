using System;
using System.Drawing;

namespace RhinoPropertySync.Solar;

/// <summary>
/// Heat palette for the irradiance colour map: blue (0) → teal → yellow → red (max), a standard
/// insolation heat scale.
/// </summary>
internal static class SolarColorRamp
{
    /// <summary>Minimum displayed span (W/m²), so faces at similar irradiance read the same and
    /// low-light values don't amplify into false contrast.</summary>
    public const double DefaultMinSpan = 1000.0;

    /// <summary>Colour-scale endpoints: the span is floored at <paramref name="minSpan"/> (centred on
    /// the data midpoint) so it never collapses to a single colour, and shifted up so it never starts
    /// below zero.</summary>
    public static void ComputeRange(double dataMin, double dataMax, out double lo, out double hi, double minSpan = DefaultMinSpan)
    {
        // An inverted range, as from empty data, is treated as all zeros, so the scale becomes
        // 0..minSpan.
        if (dataMin > dataMax) { dataMin = 0; dataMax = 0; }
        double span = Math.Max(dataMax - dataMin, minSpan);
        double mid = (dataMin + dataMax) * 0.5;
        lo = mid - span * 0.5;
        hi = mid + span * 0.5;
        // Shifting keeps the span. Data 100..300 with a span of 1000 gives mid 200, lo -300 and hi
        // 700, which becomes 0..1000.
        if (lo < 0) { hi -= lo; lo = 0; }
    }

    /// <summary>Colour for a value already normalised to [0,1] (blue → teal → yellow → red).</summary>
    public static Color At(double t)
    {
        t = Math.Max(0.0, Math.Min(1.0, t));
        // Blue -> teal -> yellow -> red.
        Color[] ramp = { Color.FromArgb(40, 70, 220), Color.FromArgb(30, 170, 130), Color.FromArgb(240, 210, 50), Color.FromArgb(220, 45, 30) };
        // Four stops give three equal segments, so t = 0.5 gives scaled 1.5, halfway from teal to
        // yellow.
        double scaled = t * (ramp.Length - 1);
        int i = (int)Math.Floor(scaled);
        // Only t == 1 reaches this, and it keeps i + 1 from indexing past the last stop.
        if (i >= ramp.Length - 1) return ramp[ramp.Length - 1];
        double frac = scaled - i;
        var a = ramp[i]; var b = ramp[i + 1];
        return Color.FromArgb((int)(a.R + frac * (b.R - a.R)), (int)(a.G + frac * (b.G - a.G)), (int)(a.B + frac * (b.B - a.B)));
    }

}
