/*
 * Declares internal enums for eight layer hatch kinds and three bulb states.
 */
namespace RhinoPropertySync
{
    internal enum LayerHatch
    {
        None,
        Diagonal,
        CrossDiagonal,
        InsulationSoft,
        InsulationRigid,
        Grain,
        Stipple,
        Strata
    }

    internal enum BulbState { On, Off, HalfOff }
}
