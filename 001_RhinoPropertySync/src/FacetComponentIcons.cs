using System.Collections.Generic;

namespace RhinoPropertySync
{
    /// <summary>
    /// Embedded Grasshopper component icons, selected per component via a virtual
    /// <see cref="Icon"/> override. Icons are PNG manifest resources, cached by name.
    /// Any load failure yields null, so Grasshopper falls back to its default
    /// placeholder silently.
    /// </summary>
    internal static class FacetComponentIcons
    {
        /// <summary>
        /// Names compare case-insensitively, so "FacetElement" and "facetelement" share one entry.
        /// </summary>
        static readonly Dictionary<string, System.Drawing.Bitmap> Cache = new Dictionary<string, System.Drawing.Bitmap>(System.StringComparer.OrdinalIgnoreCase);

        public static System.Drawing.Bitmap Get(string name)
        {
            // A cached null is returned as well, so a missing icon is looked up only once.
            if (Cache.TryGetValue(name, out var cached)) return cached;
            System.Drawing.Bitmap bmp = null;
            try
            {
                using (var s = typeof(FacetComponentIcons).Assembly.GetManifestResourceStream("Facet.EmbeddedResources.Icons." + name + ".png"))
                    if (s != null) bmp = new System.Drawing.Bitmap(s);
            }
            catch { }
            // Null is cached on purpose so a failed load is not retried on every repaint.
            Cache[name] = bmp;
            return bmp;
        }
    }
}
