/*
 * Plain mutable record of one licence activation's result, identifiers, flags and raw code, with
 * no logic of its own.
 */
namespace RhinoPropertySync.Licensing
{
    internal sealed class ActivationOutcome
    {
        public ActivationResult Result;
        public string MachineId;
        public string ProcessId;
        public bool IsFloating;
        public bool MachineNeedsHeartbeat;
        public string RawCode;
    }
}
