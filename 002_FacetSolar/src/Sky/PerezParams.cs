namespace Facet.Solar.Sky
{
    /// <summary>
    /// The five Perez all-weather sky parameters A..E for one sky state (see <see cref="PerezSky.Coefficients"/>).
    /// </summary>
    public readonly struct PerezParams
    {
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
        public double E { get; }

        public PerezParams(double a, double b, double c, double d, double e) { A = a; B = b; C = c; D = d; E = e; }
    }
}
