// The start. Rhino starts a plug-in; Rhino can't be had here, so this program does Rhino's part and no more:
// it starts the stand-in host, loads the plug-in assembly as Rhino does (the plug-in class and its load, then
// Grasshopper's assembly info and priority loader), opens and solves the Grasshopper definition given as the
// argument, if any, then runs each command name read from standard input as Rhino's command line does.
using System;
using Grasshopper;
using Grasshopper.Plugin;
using Rhino;
using Rhino.Runtime.InProcess;

namespace RhinoHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (var core = Start())
            {
                if (args.Length > 0 && !new GH_RhinoScriptInterface().OpenDocument(args[0]))
                {
                    Console.Error.WriteLine("Could not open " + args[0]);
                    return 1;
                }
                core.RaiseIdle();

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    RhinoApp.RunScript(line.Trim(), true);
                    core.RaiseIdle();
                }
            }
            return 0;
        }

        /// <summary>Starts the stand-in host and loads the plug-in into it as Rhino and Grasshopper do.</summary>
        public static RhinoCore Start()
        {
            var core = new RhinoCore();
            core.AddPlugInObject("Grasshopper", new GH_RhinoScriptInterface());
            var plugin = typeof(Facet.FacetPlugin).Assembly;
            core.LoadPlugIn(plugin);
            Instances.ComponentServer.LoadAssembly(plugin);
            return core;
        }
    }
}
