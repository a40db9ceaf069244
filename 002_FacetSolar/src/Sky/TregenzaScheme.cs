using System;

namespace Facet.Solar.Sky
{
    /// <summary>
    /// The Tregenza 145-patch sky subdivision: seven 12° altitude bands from the horizon up to 84° (centres at
    /// 6°/18°/30°/42°/54°/66°/78°) with 30/30/24/24/18/12/6 patches, plus one zenith cap patch above the 84° circle.
    /// Patch directions and solid angles are exact (analytic band area). Immutable.
    /// </summary>
    public sealed class TregenzaScheme : ISkyPatchScheme
    {
        public string SchemeId => "Tregenza145";
        public int Count => PatchCount;

        public Vec3 Direction(int i) => _directions[i];
        public double SolidAngle(int i) => _solidAngles[i];

        /// <summary>
        /// Nearest patches by inverse angular distance: for each of the closest patches, weight = 1 / (angle to the
        /// patch centre + 1e-6 rad), normalized over the returned set. The denominator guard means the weight is
        /// always finite and non-negative, even for a direction exactly at a patch centre.
        /// </summary>
        public int NearestPatches(in Vec3 dir, int[] idx, double[] w)
        {
            if (idx == null) throw new ArgumentNullException(nameof(idx));
            if (w == null) throw new ArgumentNullException(nameof(w));
            // At most as many patches as the smaller buffer holds; with PatchCount = 145, a larger
            // buffer still returns 145.
            int cap = Math.Min(Math.Min(idx.Length, w.Length), PatchCount);
            if (cap <= 0) return 0;
            // The direction is normalized so each dot product is a true cosine before Acos.
            var d = dir.Normalized();

            // Top-K by cosine, sorted descending. No per-patch allocation (hot path: once per hour).
            int n = 0;
            // Insertion keeps w[0..n) sorted by descending cosine; w holds cosines during the
            // search and is overwritten with weights below.
            for (int i = 0; i < PatchCount; i++)
            {
                double cos = _directions[i].Dot(d);
                if (n < cap)
                {
                    int p = n - 1;
                    while (p >= 0 && w[p] < cos) { w[p + 1] = w[p]; idx[p + 1] = idx[p]; p--; }
                    w[p + 1] = cos; idx[p + 1] = i;
                    n++;
                }
                else if (cos > w[cap - 1])
                {
                    int p = cap - 2;
                    while (p >= 0 && w[p] < cos) { w[p + 1] = w[p]; idx[p + 1] = idx[p]; p--; }
                    w[p + 1] = cos; idx[p + 1] = i;
                }
            }

            // 1/(angle + 1e-6), normalized.
            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, w[i])));
                // The 1e-6 rad guard keeps the weight finite at a patch centre; there, that patch
                // takes nearly all of the weight.
                double v = 1.0 / (ang + 1e-6);
                w[i] = v; sum += v;
            }
            if (sum > 0.0) { for (int i = 0; i < n; i++) w[i] /= sum; }
            return n;
        }

        public const int PatchCount = 145;

        private static readonly int[] BandPatchCounts = { 30, 30, 24, 24, 18, 12, 6 };
        private static readonly double[] BandCentreAltDeg = { 6.0, 18.0, 30.0, 42.0, 54.0, 66.0, 78.0 };
        private const double BandHeightDeg = 12.0;
        private const double CapBottomAltDeg = 84.0; // the cap spans 84°-90°

        private readonly Vec3[] _directions = new Vec3[PatchCount];
        private readonly double[] _solidAngles = new double[PatchCount];

        public TregenzaScheme()
        {
            int p = 0;
            for (int b = 0; b < BandPatchCounts.Length; b++)
            {
                int n = BandPatchCounts[b];
                double alt = BandCentreAltDeg[b] * DegToRad;
                double lo = (BandCentreAltDeg[b] - BandHeightDeg / 2.0) * DegToRad;
                double hi = (BandCentreAltDeg[b] + BandHeightDeg / 2.0) * DegToRad;
                // ∫dazim·(sin hi − sin lo) over one patch = (2π/n)·(sin hi − sin lo).
                double omega = (2.0 * Math.PI / n) * (Math.Sin(hi) - Math.Sin(lo));
                for (int k = 0; k < n; k++)
                {
                    // Azimuth starts at 0 on +Y and increases toward +X, matching DirectionFrom's
                    // sin/cos order.
                    double azim = 2.0 * Math.PI * k / n;
                    _directions[p] = DirectionFrom(alt, azim);
                    _solidAngles[p] = omega;
                    p++;
                }
            }
            double capAlt = CapBottomAltDeg * DegToRad;
            _directions[p] = Vec3.UnitZ;
            // The bands and cap together cover the upper hemisphere, so the solid angles sum to
            // 2π.
            _solidAngles[p] = 2.0 * Math.PI * (1.0 - Math.Sin(capAlt)); // cap area above the 84° circle
            p++;
            // This guards the band table: if the counts stop summing to 145, construction fails
            // instead of leaving unfilled patches.
            if (p != PatchCount) throw new InvalidOperationException($"Tregenza build produced {p} patches, expected {PatchCount}.");
        }

        private static Vec3 DirectionFrom(double altRad, double azRad)
        { double c = Math.Cos(altRad); return new Vec3(c * Math.Sin(azRad), c * Math.Cos(azRad), Math.Sin(altRad)); }

        private const double DegToRad = Math.PI / 180.0; // radians per degree
    }
}
