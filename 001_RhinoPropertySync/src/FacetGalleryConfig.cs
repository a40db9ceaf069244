/*
 * Holds the gallery site's fixed addresses and the per-user cache layout under the roaming
 * application-data folder, and manages the cached script files. SessionFilePath picks a file in a
 * per-day folder, using SanitizeName for the file name and IsUserEditedFile to avoid reusing a
 * file whose write time runs more than a minute past its creation time. CleanupCacheBestEffort
 * applies the same test before it deletes old files. The download code in GalleryLaunchHandler
 * resets the creation time after writing, so a fresh download reads as unedited.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RhinoPropertySync
{
    /// <summary>
    /// Gallery site addresses, the local script cache layout and cache housekeeping.
    /// </summary>
    internal static class FacetGalleryConfig
    {
        public const string SiteOrigin = "https://gallery.example";
        public const string GalleryUrl = SiteOrigin + "/facade-library/";
        public const string HelpUrl = SiteOrigin + "/docs/";
        public const string GalleryStartUrl = SiteOrigin + "/facade-library/?app=1";
        public const string TrialPath = "/start-trial";
        public const string TrialStartUrl = SiteOrigin + TrialPath + "/?app=1";
        public const string Scheme = "facet";
        public const string DownloadEndpointPath = "/wp-json/facet/v1/secure-download";

        public static readonly string[] InAppPagePaths = { "/facade", "/facade-library", "/login", "/change-password", "/start-trial" };
        public static readonly string[] AppFlagExemptPaths = { "/login", "/change-password" };

        /// <summary>
        /// A null key becomes an empty lk value, and the key is percent-escaped so characters such
        /// as '&amp;' or '+' can't break the query.
        /// </summary>
        public static string BillingPortalUrl(string licenseKey) =>
            SiteOrigin + "/wp-json/facet/v1/billing-portal?lk=" + Uri.EscapeDataString(licenseKey ?? "");

        private static string FacetAppData =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Facet");

        public static string CacheDir => Path.Combine(FacetAppData, "cache");

        public static string WebProfileDir => Path.Combine(FacetAppData, "webview");

        public static string UserAgentSuffix =>
            " Facet/" + typeof(FacetGalleryConfig).Assembly.GetName().Version.ToString(2);

        public static string SanitizeName(string scriptName)
        {
            // Strips everything except ASCII letters, digits, space, underscore and hyphen, then
            // collapses whitespace runs. For example, "  Tower/A!!  B " becomes "TowerA B", and a
            // null or fully stripped name falls back to "Facade Script".
            string cleaned = Regex.Replace(scriptName ?? "", "[^A-Za-z0-9 _\\-]", "");
            cleaned = Regex.Replace(cleaned, "\\s+", " ").Trim();
            return cleaned.Length != 0 ? cleaned : "Facade Script";
        }

        /// <summary>True when the file was written more than a minute after it was created (or can't be read).</summary>
        public static bool IsUserEditedFile(string path)
        {
            try
            {
                DateTime written = File.GetLastWriteTimeUtc(path);
                DateTime created = File.GetCreationTimeUtc(path);
                // A write counts as an edit only beyond a one-minute grace after creation, so a
                // download written and then stamped stays unedited. Any I/O error is treated as
                // edited, so callers leave that file alone.
                return written > created.AddMinutes(1d);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>Path for a freshly downloaded script in today's cache folder; never overwrites a file the user has edited.</summary>
        public static string SessionFilePath(string scriptName)
        {
            // The folder is named from the local date in yyyy-MM-dd form; CreateDirectory does
            // nothing when the folder already exists.
            string dayDir = Path.Combine(CacheDir, DateTime.Now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(dayDir);
            string baseName = "Facet - " + SanitizeName(scriptName);
            string path = Path.Combine(dayDir, baseName + ".gh");
            int n = 2;
            // An existing unedited file with the same name is reused and later overwritten. Only
            // edited files push the name on to "(2)", "(3)" and so on, until a free or unedited
            // slot turns up.
            while (File.Exists(path) && IsUserEditedFile(path))
            {
                path = Path.Combine(dayDir, $"{baseName} ({n}).gh");
                n++;
            }
            return path;
        }

        /// <summary>Deletes unedited cached scripts older than 90 days and empty cache folders.</summary>
        public static void CleanupCacheBestEffort()
        {
            try
            {
                if (!Directory.Exists(CacheDir)) return;
                // Age is judged by last write time in UTC; a file newer than the cutoff, or an
                // edited one, is kept. Each file and folder is tried on its own so one locked file
                // doesn't stop the sweep, and any outer failure is ignored.
                DateTime cutoff = DateTime.UtcNow.AddDays(-90d);
                foreach (string file in Directory.GetFiles(CacheDir, "*.gh", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                        if (IsUserEditedFile(file)) continue;
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
                // Only the day folders directly under the cache are removed, and only when they
                // are empty after the file sweep.
                foreach (string dir in Directory.GetDirectories(CacheDir))
                {
                    try
                    {
                        if (Directory.GetFileSystemEntries(dir).Length == 0)
                            Directory.Delete(dir);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
