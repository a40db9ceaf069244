/*
 * Rhino command that tries to recover a Grasshopper canvas that no longer responds. It switches
 * global and per-document state back on and clears the canvas's current interaction. Each of the
 * three recovery steps runs in its own try block, so a failure is logged and the remaining steps
 * still run. The steps count what they changed, and that count only selects the closing message;
 * the command reports success either way.
 */
using System;
using System.Reflection;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;

namespace RhinoPropertySync
{
    /// <summary>
    /// FacetUnlockCanvas -- resets the Grasshopper canvas from a stuck drag/wire state.
    ///
    /// Use this when you can't drag or select anything on a Grasshopper canvas. It resets:
    ///   - GH_Document.EnableSolutions = false
    ///   - GH_Document.Enabled = false
    ///   - canvas.ActiveInteraction stuck on a drag / wire interaction
    /// and then starts a new solution on the active document.
    /// </summary>
    public class FacetUnlockCanvasCommand : Command
    {
        public FacetUnlockCanvasCommand()
        {
            // Keeps the most recently constructed command object reachable through the static
            // Instance property.
            Instance = this;
        }

        public static FacetUnlockCanvasCommand Instance { get; private set; }

        public override string EnglishName => "FacetUnlockCanvas";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int fixes = 0;
            try
            {
                // This is the global solution switch; it counts as a fix only when it was actually
                // off.
                if (!GH_Document.EnableSolutions)
                {
                    GH_Document.EnableSolutions = true;
                    RhinoApp.WriteLine("FacetUnlockCanvas: re-enabled GH solutions (were OFF).");
                    fixes++;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("FacetUnlockCanvas: solutions reset skipped - " + ex.Message);
            }

            try
            {
                GH_Canvas canvas = Instances.ActiveCanvas;
                if (canvas != null)
                {
                    // ActiveInteraction is reached by reflection. It is cleared only when the
                    // property exists, is writable and currently holds an interaction.
                    Type t = canvas.GetType();
                    PropertyInfo pi = t.GetProperty("ActiveInteraction");
                    if (pi != null && pi.CanWrite && pi.GetValue(canvas) != null)
                    {
                        pi.SetValue(canvas, null);
                        RhinoApp.WriteLine("FacetUnlockCanvas: cleared a stuck canvas interaction.");
                        fixes++;
                    }
                    // Refresh is invoked whenever a parameterless overload exists, whether or not
                    // an interaction was cleared, so the canvas repaints.
                    MethodInfo refreshMethod = t.GetMethod("Refresh", Type.EmptyTypes);
                    refreshMethod?.Invoke(canvas, null);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("FacetUnlockCanvas: interaction reset skipped - " + ex.Message);
            }

            try
            {
                // Every disabled document is re-enabled and each one adds to the count. The
                // NewSolution(false) call on the active document that follows is not counted.
                foreach (GH_Document d in Instances.DocumentServer)
                {
                    if (!d.Enabled)
                    {
                        d.Enabled = true;
                        fixes++;
                    }
                }
                Instances.ActiveDocument?.NewSolution(false);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("FacetUnlockCanvas: document reset skipped - " + ex.Message);
            }

            // Zero fixes means none of the checked flags was off and no interaction was set.
            RhinoApp.WriteLine(fixes > 0
                ? $"FacetUnlockCanvas: reset {fixes} stuck state(s). Try moving/wiring on the canvas now."
                : "FacetUnlockCanvas: nothing looked stuck at the GH-state level. If the canvas is still frozen the lock is deeper (restart Rhino) - tell me and we'll dig further.");

            return Result.Success;
        }
    }
}
