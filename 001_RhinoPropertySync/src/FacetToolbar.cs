using System;
using System.IO;
using Rhino;
using Rhino.UI;
using RhinoPropertySync.Versioning;

namespace RhinoPropertySync
{
    /// <summary>
    /// Keeps Facet's toolbar visible and matching the installed version. Re-opens the
    /// collection from the file the plugin shipped and shows it again.
    /// </summary>
    internal static class FacetToolbar
    {
        /// <summary>
        /// The toolbar collection's stem name (= the .rui filename without extension).
        /// </summary>
        public const string ToolbarName = "Facet";

        /// <summary>
        /// The toolbar layout shipped next to the plugin (<c>Facet.rui</c>), or
        /// <c>null</c> when its folder cannot be determined.
        /// </summary>
        public static string ShippedFilePath
        {
            get
            {
                try
                {
                    var dir = Path.GetDirectoryName(typeof(FacetToolbar).Assembly.Location);
                    // Location is empty for an assembly loaded from memory, which gives a null
                    // folder and therefore no path.
                    return dir == null ? null : Path.Combine(dir, ToolbarName + ".rui");
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Opens (or reuses) the toolbar file the plugin shipped, closes a record of it
        /// that points at a different file, and shows it. Safe to call any number of
        /// times. Returns <c>true</c> when the toolbar is now shown.
        /// </summary>
        public static bool Restore(bool report)
        {
            var path = ShippedFilePath;
            // Without the shipped file there is nothing to open or show.
            if (path == null || !File.Exists(path))
            {
                if (report) RhinoApp.WriteLine("Facet: the toolbar file (" + ToolbarName + ".rui) was not found next to the plugin.");
                return false;
            }

            try
            {
                var files = RhinoApp.ToolbarFiles;
                // An already open record is reused so the same file is not opened a second time.
                var shipped = FindByPath(files, path) ?? files.Open(path);
                if (shipped == null)
                {
                    if (report) RhinoApp.WriteLine("Facet: Rhino could not open the toolbar file.");
                    return false;
                }

                // Close a record of this collection that was opened from another file
                // (an older version elsewhere on disk).
                int replaced = 0;
                foreach (var tb in files)
                {
                    if (tb == null) continue;
                    // Only records of the same collection as the shipped file are closed; other
                    // toolbar collections stay open.
                    if (tb.Id != shipped.Id) continue;
                    // The shipped file's own record is kept; any same-Id record from a different
                    // path is closed.
                    if (SamePath(tb.Path, path)) continue;       // already the shipped file
                    // A record that fails to close is skipped and not counted, so one bad record
                    // does not stop the rest.
                    try { tb.Close(false); replaced++; } catch { }
                }
                if (replaced > 0 && report)
                    RhinoApp.WriteLine("Facet: switched the toolbar to the installed version (" + replaced + " older copy closed).");

                // Show it by its file name and collection name first, then the plain
                // collection name.
                bool shown = RhinoApp.RunScript("-_ShowToolBar \"" + shipped.Name + "." + ToolbarName + "\"", false)
                             || RhinoApp.RunScript("-_ShowToolBar \"" + ToolbarName + "\"", false);

                // Progress is written only when the caller asks for it, as in the silent call on
                // version change.
                if (report)
                    RhinoApp.WriteLine(shown ? "Facet: toolbar restored."
                                             : "Facet: Rhino could not show the toolbar - open Options > Toolbars and check the Facet collection.");
                return shown;
            }
            catch (Exception ex)
            {
                if (report) RhinoApp.WriteLine("Facet: could not restore the toolbar - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the open record for this exact file, falling back to comparing the
        /// full paths of every open toolbar file.
        /// </summary>
        private static ToolbarFile FindByPath(ToolbarFileCollection files, string path)
        {
            try
            {
                // Any exception here only skips to the manual scan below.
                var direct = files.FindByPath(path);
                if (direct != null) return direct;
            }
            catch { /* unusual path; scan below */ }

            try
            {
                foreach (var tb in files)
                {
                    if (tb == null) continue;
                    if (SamePath(tb.Path, path)) return tb;
                }
            }
            catch { }
            return null;
        }

        private static bool SamePath(string a, string b)
        {
            // An empty or null path never matches, so a record without a path is never taken for
            // the shipped file.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Full paths resolve relative and "." or ".." segments before comparing. A path
            // GetFullPath rejects falls back to comparing the raw text, ignoring case.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Restores the toolbar once for each installed version, remembering in the
        /// settings which version it was last shown for.
        /// </summary>
        public static void EnsureVisibleOnVersionChange()
        {
            // A missing version is treated as the empty string, so the comparison and the stored
            // setting never deal with null.
            var v = FacetVersion.Full ?? "";
            if (string.Equals(FacetSettings.ToolbarShownForVersion, v, StringComparison.Ordinal)) return;

            Restore(report: false);
            // The version is recorded whatever Restore returns, so a failed restore is not retried
            // until the installed version changes again.
            FacetSettings.ToolbarShownForVersion = v;
        }
    }
}
