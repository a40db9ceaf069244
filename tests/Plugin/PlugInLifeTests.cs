/*
 * Drives the plugin's load and shutdown paths through reflection against the shared test host. It
 * plants two dated cache folders and backdates one, calls OnLoad, then checks that both panels can
 * be shown and that a FacetPreview idle handler is hooked. It raises idle twice to show the
 * toolbar opens on the first idle only and records the current version, and it polls until the
 * backdated folder is gone. Last, it calls OnShutdown inside a Licensed scope and checks that the
 * license server saw no new requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Facet.Tests.Support;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace Facet.Tests.Plugin
{
    public class PlugInLifeTests
    {
        [Fact]
        public void Load_CleansTheStaleCache_ChecksTheToolbarOnFirstIdleOnly_ShutdownWithNoSeatSendsNothing()
        {
            // One flag set that reaches public and private, static and instance members, so each
            // reflective lookup below can find non-public members.
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            var core = TestHost.Core;
            var plugin = Facet.FacetPlugin.Instance;
            var asm = plugin.GetType().Assembly;
            // The setting is read and written with a null target, so it is static, and its value
            // outlives this test unless the finally block restores it.
            var shown = asm.GetType("RhinoPropertySync.FacetSettings", true).GetProperty("ToolbarShownForVersion", any);
            string version = (string)asm.GetType("RhinoPropertySync.Versioning.FacetVersion", true).GetProperty("Full", any).GetValue(null);
            string cache = (string)asm.GetType("RhinoPropertySync.FacetGalleryConfig", true).GetProperty("CacheDir", any).GetValue(null);
            // Only the first file gets a year-2000 write time (see below); the test expects its
            // folder to be removed and the second file to survive.
            string stale = Path.Combine(cache, "2000-01-01", "Facet - Old.gh"), kept = Path.Combine(cache, "2000-01-02", "Facet - Kept.gh");
            foreach (var file in new[] { stale, kept })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "gh");
            }
            File.SetLastWriteTimeUtc(stale, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            var panels = new[] { RhinoPropertySync.MainDockablePanel.PanelId, RhinoPropertySync.Solar.SolarPanel.PanelId };
            // Kept so the finally block can put the setting back for later tests.
            var saved = shown.GetValue(null);
            Func<bool> toolbarOpen = () => RhinoApp.ToolbarFiles.Any(f => f.Name == "Facet");
            // Closes any open Facet toolbar without saving and clears the shown-version marker, so
            // the next idle starts from a state where the toolbar has not been shown.
            Action reset = () =>
            {
                foreach (var f in RhinoApp.ToolbarFiles.Where(f => f.Name == "Facet")) f.Close(false);
                shown.SetValue(null, "");
            };
            try
            {
                // Panels are closed first so the visibility checks below follow from this run
                // rather than from earlier state.
                foreach (var id in panels) Rhino.UI.Panels.ClosePanel(id);
                reset();
                Assert.Equal(LoadReturnCode.Success, plugin.GetType().GetMethod("OnLoad", any).Invoke(plugin, new object[] { "" }));
                foreach (var id in panels)
                {
                    Rhino.UI.Panels.OpenPanel(id);
                    Assert.True(Rhino.UI.Panels.IsPanelVisible(id));
                }
                // Reads the backing field of the Idle event to inspect its subscriber list
                // directly.
                var idle = (Delegate)typeof(RhinoApp).GetField("Idle", any).GetValue(null);
                Assert.Contains(idle.GetInvocationList(), d => d.Method.DeclaringType.Name == "FacetPreview" && d.Method.Name == "OnIdle");
                Assert.False(toolbarOpen());
                // First idle after load with an empty marker: the toolbar must open and the marker
                // must become the current version.
                core.RaiseIdle();
                Assert.True(toolbarOpen());
                Assert.Equal(version, shown.GetValue(null));
                // With the marker cleared again, a second idle must not reopen the toolbar, which
                // shows the check runs on the first idle only.
                reset();
                core.RaiseIdle();
                Assert.False(toolbarOpen());

                // Waits up to 100 × 50 ms, about 5 seconds, so the removal can finish after OnLoad
                // has returned.
                for (int i = 0; i < 100 && Directory.Exists(Path.GetDirectoryName(stale)); i++) Thread.Sleep(50);
                Assert.False(Directory.Exists(Path.GetDirectoryName(stale)));
                Assert.True(File.Exists(kept));
            }
            finally
            {
                shown.SetValue(null, saved);
                // Restores the toolbar through its command and removes the kept folder so the
                // cache is left as it was found.
                RhinoApp.RunScript("FacetRestoreToolbar", false);
                Directory.Delete(Path.GetDirectoryName(kept), true);
            }

            // The license manager is a singleton whose private state fields are read and set by
            // reflection.
            var manager = asm.GetType("RhinoPropertySync.Licensing.LicenseManager", true).GetField("Instance", any).GetValue(null);
            var state = manager.GetType().GetField("_state", any);
            var shuttingDown = manager.GetType().GetField("_shuttingDown", any);
            // Snapshot of the request count; the final assertion compares against it to show
            // shutdown sent nothing.
            int requests = TestHost.LicenseServer.Requests;
            using (new Licensed())
            {
                plugin.GetType().GetMethod("OnShutdown", any).Invoke(plugin, null);
                Assert.Equal("Unchecked", state.GetValue(manager).ToString());
                // Clears the shutdown flag so the shared singleton is usable by later tests.
                shuttingDown.SetValue(manager, false);
            }
            Assert.Equal(requests, TestHost.LicenseServer.Requests);
        }
    }
}
