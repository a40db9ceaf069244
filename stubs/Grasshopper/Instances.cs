// Stand-in for Grasshopper: the process-wide instances (servers, editor, canvas), central settings and the Rhino script interface, written from the plug-in's calls.
using System;
using System.IO;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        private static GH_DocumentServer s_documentServer;
        private static GH_ComponentServer s_componentServer;

        public static GH_DocumentServer DocumentServer => s_documentServer ?? (s_documentServer = new GH_DocumentServer());
        public static GH_ComponentServer ComponentServer
        {
            get
            {
                if (s_componentServer == null)
                {
                    s_componentServer = new GH_ComponentServer();
                    s_componentServer.LoadCoreLibrary();
                }
                return s_componentServer;
            }
        }

        /// <summary>The editor window; null until the editor is loaded (GH_RhinoScriptInterface.LoadEditor).</summary>
        public static GH_DocumentEditor DocumentEditor { get; private set; }

        /// <summary>The editor's canvas; null until the editor is loaded.</summary>
        public static GH_Canvas ActiveCanvas => DocumentEditor?.Canvas;

        /// <summary>The document on the active canvas.</summary>
        public static GH_Document ActiveDocument => ActiveCanvas?.Document;

        /// <summary>Asks the canvas to redraw (it draws nothing).</summary>
        public static void RedrawCanvas()
        {
            ActiveCanvas?.Refresh();
        }

        internal static GH_DocumentEditor LoadEditor()
        {
            if (DocumentEditor == null) DocumentEditor = new GH_DocumentEditor();
            return DocumentEditor;
        }
    }

    /// <summary>Grasshopper's application settings, kept for the process.</summary>
    public static class CentralSettings
    {
        public static bool ShowTutorials { get; set; } = true;
        public static int PreviewPlaneRadius { get; set; } = 5;
    }
}

namespace Grasshopper.Plugin
{
    /// <summary>What RhinoApp.GetPlugInObject("Grasshopper") hands out: editor control and document opening.</summary>
    public class GH_RhinoScriptInterface
    {
        /// <summary>The stand-in shows no splash banner, so there is nothing to disable.</summary>
        public void DisableBanner()
        {
        }

        public void LoadEditor()
        {
            Instances.LoadEditor();
        }

        public void ShowEditor()
        {
            Instances.LoadEditor().Show();
        }

        public void HideEditor()
        {
            Instances.DocumentEditor?.Hide();
        }

        /// <summary>
        /// Opens a definition through GH_DocumentIO, adds it to the document server, puts it on the canvas and
        /// solves it. An already open file is only put back on the canvas.
        /// </summary>
        public bool OpenDocument(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return false;
            var editor = Instances.LoadEditor();
            foreach (var open in Instances.DocumentServer)
            {
                if (string.Equals(open.FilePath, filename, StringComparison.OrdinalIgnoreCase))
                {
                    editor.Canvas.Document = open;
                    return true;
                }
            }
            var io = new GH_DocumentIO();
            if (!io.Open(filename) || io.Document == null) return false;
            var document = io.Document;
            if (string.IsNullOrEmpty(document.FilePath)) document.FilePath = filename;
            Instances.DocumentServer.AddDocument(document);
            editor.Canvas.Document = document;
            document.NewSolution(false);
            return true;
        }
    }
}
