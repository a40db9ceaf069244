// Test support: one stand-in Rhino host for the whole run, started the way the start (examples/RhinoHost)
// starts it, with the licence client pointed at the refusing licence server on this machine.
using System;
using System.Net;
using System.Net.Sockets;
using Grasshopper;
using Grasshopper.Kernel;
using LicenseServer;
using Rhino;
using Rhino.Runtime.InProcess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Facet.Tests.Support
{
    internal static class TestHost
    {
        private static readonly object Gate = new object();
        private static RhinoCore _core;

        public static RefusingLicenseServer LicenseServer { get; private set; }

        public static RhinoCore Core
        {
            get
            {
                lock (Gate)
                {
                    if (_core != null) return _core;
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    LicenseServer = new RefusingLicenseServer("http://127.0.0.1:" + port + "/");
                    Environment.SetEnvironmentVariable("FACET_LICENSE_URL", "http://127.0.0.1:" + port);
                    _core = RhinoHost.Program.Start();
                    return _core;
                }
            }
        }

        public static RhinoDoc Doc => Core.Document;

        /// <summary>A new Grasshopper document, open on the canvas (and so on the document server) as a script
        /// opened by the user is.</summary>
        public static GH_Document NewDocument()
        {
            _ = Core;
            new Grasshopper.Plugin.GH_RhinoScriptInterface().LoadEditor();
            var doc = new GH_Document();
            Instances.ActiveCanvas.Document = doc;
            return doc;
        }
    }
}
