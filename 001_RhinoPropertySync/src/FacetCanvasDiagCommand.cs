/*
 * Reports state that bears on Grasshopper canvas input to the Rhino command line: the handler
 * count on each static delegate field of RhinoDoc, the value of FacetPreview.TestMode, and a set
 * of Grasshopper document and canvas properties. Each section runs in its own try block. A failure
 * in one section is printed, or skipped silently for TestMode, and the next section still runs.
 * The command only reads, through reflection or public getters, so it can be run any number of
 * times and returns Result.Success.
 */
using System;
using System.Reflection;
using Grasshopper;
using Rhino;
using Rhino.Commands;

namespace RhinoPropertySync
{
    /// <summary>
    /// DIAG TOOL. Scans for things that can starve Grasshopper canvas clicks even when
    /// run through a DocumentEditor-derived form: Rhino-level event handlers, the GH
    /// active interaction, and capture-target objects. Output goes to the main Rhino
    /// command line.
    /// </summary>
    public class FacetCanvasDiagCommand : Command
    {
        /// <summary>
        /// Rhino constructs the command when the plug-in loads, and storing the object here makes
        /// the most recently constructed one reachable through Instance.
        /// </summary>
        public FacetCanvasDiagCommand()
        {
            Instance = this;
        }

        public static FacetCanvasDiagCommand Instance
        {
            get;
            private set;
        }

        public override string EnglishName => "FacetCanvasDiag";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("=== FacetCanvasDiag ===");

            // 1. Rhino-level static event fields - only populated lists mean someone subscribed.
            try
            {
                // NonPublic is needed because compiler-generated event backing fields are private,
                // and Public also covers delegate fields that are exposed directly.
                var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                var fields = typeof(RhinoDoc).GetFields(flags);
                bool any = false;
                foreach (var f in fields)
                {
                    // Only delegate-typed fields are counted, so events whose handlers are stored
                    // in some other kind of field are missed, which the "none" message below
                    // allows for.
                    if (!typeof(MulticastDelegate).IsAssignableFrom(f.FieldType))
                        continue;
                    var del = f.GetValue(null) as MulticastDelegate;
                    // A null field means nobody has subscribed; otherwise the invocation list
                    // length is the handler count, so two subscriptions give 2.
                    int n = del == null ? 0 : del.GetInvocationList().Length;
                    if (n > 0)
                    {
                        RhinoApp.WriteLine($"  RhinoDoc static event '{f.Name}': {n} handler(s)");
                        any = true;
                    }
                }
                if (!any)
                    RhinoApp.WriteLine("  RhinoDoc static events: none with handlers (or backing fields not reflectable).");
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("  RhinoDoc event scan failed: " + e.Message);
            }

            // 2. Facet's own state + GH state, to see what is eating the click.
            try
            {
                // This read has its own try with an empty catch, so a failure here does not stop
                // the Grasshopper section from running.
                RhinoApp.WriteLine($"  FacetPreview.TestMode: {FacetPreview.TestMode}");
            }
            catch { }

            try
            {
                var gh = Grasshopper.Instances.ActiveDocument;
                RhinoApp.WriteLine("  GH ActiveDocument: " + (gh == null ? "none" : gh.DisplayName));
                RhinoApp.WriteLine($"  GH DocumentServer count: {Grasshopper.Instances.DocumentServer.DocumentCount}");
                RhinoApp.WriteLine($"  GH_Document.EnableSolutions: {Grasshopper.Kernel.GH_Document.EnableSolutions}");

                var canvas = Grasshopper.Instances.ActiveCanvas;
                RhinoApp.WriteLine("  ActiveCanvas: " + (canvas == null ? "null" : "present"));
                if (canvas != null)
                {
                    var cType = canvas.GetType();
                    // Properties are looked up by name on the runtime canvas type, and a missing
                    // one yields null through ?. and its line is left out. For ActiveInteraction,
                    // "null" can mean either no interaction or no such property.
                    var ai = cType.GetProperty("ActiveInteraction")?.GetValue(canvas);
                    RhinoApp.WriteLine("    ActiveInteraction: " + (ai == null ? "null" : ai.GetType().Name));
                    var isDoc = cType.GetProperty("IsDocument")?.GetValue(canvas);
                    if (isDoc != null)
                        RhinoApp.WriteLine($"    IsDocument: {isDoc}");
                    var enabled = cType.GetProperty("Enabled")?.GetValue(canvas);
                    if (enabled != null)
                        RhinoApp.WriteLine($"    Canvas.Enabled: {enabled}");
                    var modEnabled = cType.GetProperty("ModifiersEnabled")?.GetValue(canvas);
                    if (modEnabled != null)
                        RhinoApp.WriteLine($"    ModifiersEnabled: {modEnabled}");
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("  GH state scan failed: " + e.Message);
            }

            RhinoApp.WriteLine("=== end ===");
            return Result.Success;
        }
    }
}
