/*
 * Classifies an analysis surface as opaque, glass or PV.
 */
namespace Facet.Solar.Analysis
{
    public enum SurfaceRole
    {
        Opaque = 0,
        Glass = 1,
        Pv = 2
    }
}
