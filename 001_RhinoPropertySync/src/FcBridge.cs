using System;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;

namespace RhinoPropertySync
{
    internal static class FcBridge
    {
        /// <summary>
        /// Answers a panel edit: solves the document with that runtime id once, recomputing only
        /// the objects the edit expired (NewSolution(false), as after a bulb change). A document
        /// that is gone or already solving is left alone.
        /// </summary>
        internal static void TriggerAnswerOnly(Guid docId)
        {
            var doc = Instances.DocumentServer.OfType<GH_Document>().FirstOrDefault(d => d.RuntimeID == docId);
            if (doc == null || doc.SolutionState == GH_ProcessStep.Process) return;
            doc.NewSolution(false);
        }
    }
}
