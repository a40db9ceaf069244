// Stand-in for Rhino (RhinoCommon): the runtime — host facts, and RhinoCore, the in-process start of the stand-in host (Eto platform, a document, plug-in loading, Idle, properties pages, shutdown).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningOnWindows => false;
    }
}

namespace Rhino.Runtime.InProcess
{
    public class RhinoCore : IDisposable
    {
        readonly List<PlugIn> _plugIns = new List<PlugIn>();
        bool _disposed;

        // Starts the host: the Eto platform and Application, and a new empty document as the active one.
        public RhinoCore()
        {
            EtoPlatform.Start();
            Document = RhinoDoc.Create(null);
            RhinoDoc.ActiveDoc = Document;
        }

        public RhinoDoc Document { get; }

        // Loads a plug-in assembly as Rhino does: creates its PlugIn subclass (and sets its static Instance property to it),
        // registers every public command of the assembly by English name, then runs the plug-in's load.
        // Returns the plug-in, or null when the assembly has none; a failed load throws with the plug-in's message.
        public PlugIn LoadPlugIn(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            var types = assembly.GetTypes();
            var plugInType = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(PlugIn).IsAssignableFrom(t));
            PlugIn plugIn = null;
            if (plugInType != null)
            {
                plugIn = (PlugIn)Activator.CreateInstance(plugInType, true);
                var instance = plugInType.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (instance != null && instance.CanWrite && instance.PropertyType.IsAssignableFrom(plugInType))
                    instance.SetValue(null, plugIn);
            }
            foreach (var type in types.Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && typeof(Command).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                Command.Register((Command)Activator.CreateInstance(type));
            if (plugIn != null)
            {
                if (plugIn.HostLoad(out var errorMessage) != LoadReturnCode.Success)
                    throw new InvalidOperationException("Plug-in " + plugIn.Name + " failed to load: " + errorMessage);
                _plugIns.Add(plugIn);
            }
            return plugIn;
        }

        public PlugIn LoadPlugIn(string assemblyPath) => LoadPlugIn(Assembly.LoadFrom(assemblyPath));

        // What RhinoApp.GetPlugInObject(plugInName) returns, as another plug-in (Grasshopper) offers it.
        public void AddPlugInObject(string plugInName, object scriptObject) => RhinoApp.SetPlugInObject(plugInName, scriptObject);

        // Raises RhinoApp.Idle once, as Rhino does when it has nothing else to do.
        public void RaiseIdle() => RhinoApp.RaiseIdle();

        // What the Properties panel does on a selection change: each plug-in page is asked about the selected objects
        // and updated when it wants to show. Returns the pages shown.
        public ObjectPropertiesPage[] UpdatePropertiesPages()
        {
            var selected = Document.Objects.GetSelectedObjects(false, false).ToArray();
            var shown = new List<ObjectPropertiesPage>();
            foreach (var page in ObjectPropertiesPageCollection.Pages)
            {
                page.SetSelection(selected);
                var args = new ObjectPropertiesPageEventArgs(selected);
                if (!page.ShouldDisplay(args))
                    continue;
                page.UpdatePage(args);
                shown.Add(page);
            }
            return shown.ToArray();
        }

        // Closes the open panels, raises RhinoApp.Closing, shuts the plug-ins down (saving their settings) and closes the
        // document; the commands, panels and pages of this host end with it, so a later RhinoCore starts clean.
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Panels.CloseAll();
            RhinoApp.RaiseClosing();
            foreach (var plugIn in Enumerable.Reverse(_plugIns).ToList())
            {
                try
                {
                    plugIn.HostShutdown();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Plug-in " + plugIn.Name + " shutdown failed: " + ex.Message);
                }
            }
            _plugIns.Clear();
            Command.Clear();
            ObjectPropertiesPageCollection.Clear();
            Document.Close();
        }
    }
}
