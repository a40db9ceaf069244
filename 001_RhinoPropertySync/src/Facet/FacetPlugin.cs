using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using System.Runtime.Versioning;

// Rhino identifies and loads the plug-in by this id.
[assembly: System.Runtime.InteropServices.Guid("09cb0583-8df7-4cce-a9ab-af01a1ff79b6")]

namespace Facet
{
    public class FacetPlugin : Rhino.PlugIns.PlugIn
    {
        public FacetPlugin()
        {
            Instance = this;
        }

        public static FacetPlugin Instance { get; private set; }

        /// <summary>
        /// Loading at startup is what lets the panels, properties page and toolbar check exist
        /// before any Facet command runs.
        /// </summary>
        public override Rhino.PlugIns.PlugInLoadTime LoadTime => Rhino.PlugIns.PlugInLoadTime.AtStartup;

        // Add custom properties pages (CustomUserText) to Rhino's Object Properties panel.
        protected override void ObjectPropertiesPages(Rhino.UI.ObjectPropertiesPageCollection collection)
        {
            collection.Add(new RhinoPropertySync.CustomUserTextPropertiesPage());
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            System.Drawing.Icon icon = null;
            // The manifest resource name must match exactly, including the double space; if it is
            // not found the panels register with a null icon.
            var resourcePath = "Facet.Facet_Icon  32x32.ico";
            using (var s = asm.GetManifestResourceStream(resourcePath))
            {
                if (s != null)
                    icon = new System.Drawing.Icon(s);
            }
            Rhino.UI.Panels.RegisterPanel(this, typeof(RhinoPropertySync.MainDockablePanel), "Facet", icon);
            Rhino.UI.Panels.RegisterPanel(this, typeof(RhinoPropertySync.Solar.SolarPanel), "Facet Solar", icon);
            // Run the cache cleanup off the UI thread so it never runs synchronously in OnLoad.
            System.Threading.Tasks.Task.Run(() => RhinoPropertySync.FacetGalleryConfig.CleanupCacheBestEffort());
            // This runs after the cleanup task is started, so it may overlap with the cache
            // cleanup.
            RhinoPropertySync.FacetPreview.Install();
			// One-shot deferred check on Idle: make sure the toolbar is visible
			// after a version change.
			System.EventHandler toolbarCheck = null;
			// The handler detaches itself first so it runs only once, on the first idle after
			// load, and an exception cannot make it repeat.
			toolbarCheck = (s, e) =>
			{
				RhinoApp.Idle -= toolbarCheck;
				try { RhinoPropertySync.FacetToolbar.EnsureVisibleOnVersionChange(); } catch {}
			};
			RhinoApp.Idle += toolbarCheck;
			return Rhino.PlugIns.LoadReturnCode.Success;
        }

        // Release the license seat when Rhino/the plugin unloads.
        protected override void OnShutdown()
        {
            // Licence release errors are swallowed so base shutdown always runs.
            try { RhinoPropertySync.Licensing.LicenseManager.Instance.ReleaseOnShutdown(); } catch {}
            base.OnShutdown();
        }
    }
}
