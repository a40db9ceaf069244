namespace Facet.Solar.Sky
{
    /// <summary>
    /// A set of direction vectors covering the upper hemisphere, each carrying a solid angle.
    /// </summary>
    public interface ISkyPatchScheme
    {
        /// <summary>Stable identifier of the scheme.</summary>
        string SchemeId { get; }

        /// <summary>
        /// Must equal the sky vector set's PatchCount, or SolarAnalysis.Run throws.
        /// </summary>
        int Count { get; }

        /// <summary>Unit direction of patch i.</summary>
        Vec3 Direction(int i);

        /// <summary>Solid angle of patch i [sr].</summary>
        double SolidAngle(int i);

        /// <summary>
        /// Indices and weights of the nearest patches to <paramref name="dir"/>,
        /// written into <paramref name="idx"/> and <paramref name="w"/>; returns how many were written.
        /// </summary>
        int NearestPatches(in Vec3 dir, int[] idx, double[] w);
    }
}
