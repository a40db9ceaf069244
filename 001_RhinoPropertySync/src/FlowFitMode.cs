/*
 * Declares a public fit mode enum whose three members carry explicit values 0 to 2.
 */
namespace RhinoPropertySync
{
    public enum FlowFitMode
    {
        RigidStart = 0,

        Stretch = 1,

        RigidGaps = 2
    }
}
