using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Plugin;
using Rhino;
using Rhino.PlugIns;
using RhinoPropertySync.Licensing;
using RhinoPropertySync.Versioning;

namespace RhinoPropertySync
{
    /// <summary>
    /// Handles facet:// requests from the gallery: license activation, license key entry
    /// and script launches (download into the cache, then open in Grasshopper).
    /// </summary>
    internal static class GalleryLaunchHandler
    {
        /// <summary>
        /// Passed to PlugIn.LoadPlugIn so Grasshopper is loaded before its scripting interface is
        /// requested.
        /// </summary>
        private static readonly Guid GrasshopperPluginId = new Guid("B45A29B1-4343-4035-989E-044E8580D9CF");
        /// <summary>
        /// A single client shared by all downloads.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Sanitized names of the scripts currently downloading, compared case-insensitively. Every
        /// access locks the set itself, because launches can overlap.
        /// </summary>
        private static readonly HashSet<string> _inFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void HandleLaunchUri(Uri uri, GalleryWindow window)
        {
            string action = uri.Host;
            if (string.IsNullOrEmpty(action)) action = uri.AbsolutePath.Trim('/');

            if (string.Equals(action, "activate", StringComparison.OrdinalIgnoreCase))
            {
                HandleActivateUri(uri, window);
                return;
            }
            if (string.Equals(action, "enter-key", StringComparison.OrdinalIgnoreCase))
            {
                HandleEnterKey(window);
                return;
            }
            if (!string.Equals(action, "launch", StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine("Facet: ignoring unknown gallery request 'facet://" + action + "'.");
                return;
            }

            // Query keys match case-insensitively. A missing url or name leaves the variable null:
            // a null url fails the check below, and a null name takes the default.
            var query = ParseQuery(uri.Query);
            query.TryGetValue("url", out string url);
            query.TryGetValue("name", out string name);
            // Only https downloads from the gallery's own site are accepted.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri downloadUrl)
                || downloadUrl.Scheme != Uri.UriSchemeHttps
                || !string.Equals(downloadUrl.GetLeftPart(UriPartial.Authority), FacetGalleryConfig.SiteOrigin, StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine("Facet: rejected gallery launch - download URL missing or not on " + FacetGalleryConfig.SiteOrigin + ".");
                return;
            }
            if (string.IsNullOrWhiteSpace(name)) name = "Facade Script";
            RunLaunchAsync(downloadUrl, name.Trim(), window);
        }

        private static void HandleActivateUri(Uri uri, GalleryWindow window)
        {
            ParseQuery(uri.Query).TryGetValue("key", out string key);
            if (string.IsNullOrWhiteSpace(key))
            {
                RhinoApp.WriteLine("Facet: facet://activate arrived without a key - ignored.");
                return;
            }
            // The license call is posted to the Eto UI thread. An exception is only logged and
            // leaves activated false, so the gallery reloads only after a successful activation.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                bool activated = false;
                try
                {
                    activated = LicenseManager.Instance.ActivateWithProvidedKey(key);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Facet: activation failed - " + ex.Message);
                }
                if (activated)
                {
                    RhinoApp.WriteLine("Facet: license activated.");
                    window.NavigateToGallery();
                }
            });
        }

        private static void HandleEnterKey(GalleryWindow window)
        {
            // Same pattern as activation: the prompt runs on the UI thread, and the gallery
            // reloads only when a new key was entered.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                bool entered = false;
                try
                {
                    entered = LicenseManager.Instance.PromptForNewLicense();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Facet: license entry failed - " + ex.Message);
                }
                if (entered) window.NavigateToGallery();
            });
        }

        public static void HandleDirectDownloadUri(Uri downloadUrl, GalleryWindow window)
        {
            ParseQuery(downloadUrl.Query).TryGetValue("name", out string name);
            if (string.IsNullOrWhiteSpace(name)) name = "Facade Script";
            RunLaunchAsync(downloadUrl, name.Trim(), window);
        }

        private static async void RunLaunchAsync(Uri downloadUrl, string name, GalleryWindow window)
        {
            // The sanitized form matches the file names SessionFilePath produces, which lets it
            // find an earlier download of this script.
            string safeName = FacetGalleryConfig.SanitizeName(name);
            GH_Document openDoc = FindOpenSessionDocument(safeName);
            // An open copy wins over a new download. The document is made active, the views
            // redraw, and the gallery window closes just as after a successful launch.
            if (openDoc != null)
            {
                RhinoApp.WriteLine("Facet: '" + name + "' is already open - bringing it to the front.");
                ActivateOnCanvas(openDoc);
                Instances.RedrawCanvas();
                RhinoDoc.ActiveDoc?.Views.Redraw();
                FacadeControllerWindow.ShowOrActivate();
                window.CloseAfterLaunch();
                return;
            }

            // One launch per script at a time.
            lock (_inFlight)
            {
                // A duplicate request returns here, before the window is hidden, and leaves the
                // first launch to finish.
                if (!_inFlight.Add(safeName)) return;
            }

            window.HideForLaunch();
            try
            {
                try
                {
                    // The download runs on the thread pool. The outcome is then handled through
                    // RhinoApp.InvokeOnUiThread, where the document is opened and the window
                    // updated.
                    DownloadResult download = await Task.Run(() => DownloadFreshAsync(downloadUrl, name));
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        // There are three outcomes. A saved file that opens closes the gallery. A
                        // refusal from the server reshows the window on the download URL's site
                        // page. A transport failure only reshows the window. Every failure reports
                        // false to the window.
                        if (download.Success)
                        {
                            if (OpenInGrasshopper(download.CachePath, name))
                            {
                                FacadeControllerWindow.ShowOrActivate();
                                window.CloseAfterLaunch();
                                return;
                            }
                            window.ReshowWindow();
                            window.NotifyLaunchResult(false);
                            return;
                        }
                        if (download.ServerResponded)
                        {
                            RhinoApp.WriteLine($"Facet: download of '{name}' refused ({download.Error}).");
                            window.ReshowWindow();
                            window.ShowSitePage(downloadUrl.ToString());
                            window.NotifyLaunchResult(false);
                            return;
                        }
                        RhinoApp.WriteLine("Facet: could not reach the server to download '" + name + "' - " + download.Error);
                        window.ReshowWindow();
                        window.NotifyLaunchResult(false);
                    }));
                }
                catch (Exception ex)
                {
                    // Catches anything thrown outside the download itself, such as from the
                    // UI-thread dispatch. The recovery dispatch is guarded too, so nothing escapes
                    // this async void method.
                    RhinoApp.WriteLine("Facet: launching '" + name + "' failed - " + ex.Message);
                    try
                    {
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            window.ReshowWindow();
                            window.NotifyLaunchResult(false);
                        }));
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Releases the name whether the launch succeeded or failed, so the script can be
                // launched again.
                lock (_inFlight)
                {
                    _inFlight.Remove(safeName);
                }
            }
        }

        /// <summary>An already open Grasshopper document loaded from the cache for this script, if any.</summary>
        private static GH_Document FindOpenSessionDocument(string safeName)
        {
            // Only documents whose file path lies under the cache folder qualify. They match
            // either "Facet - Tower A.gh" or a numbered copy such as "Facet - Tower A (2).gh".
            // When several match, the last one in the document server wins, and any failure leaves
            // null.
            GH_Document found = null;
            try
            {
                string cacheDir = FacetGalleryConfig.CacheDir;
                string baseName = "Facet - " + safeName;
                foreach (GH_Document doc in Instances.DocumentServer)
                {
                    string path = doc?.FilePath;
                    if (string.IsNullOrEmpty(path) || !path.StartsWith(cacheDir, StringComparison.OrdinalIgnoreCase)) continue;
                    string fileName = Path.GetFileName(path);
                    if (fileName.Equals(baseName + ".gh", StringComparison.OrdinalIgnoreCase)
                        || fileName.StartsWith(baseName + " (", StringComparison.OrdinalIgnoreCase))
                        found = doc;
                }
            }
            catch
            {
            }
            return found;
        }

        internal static void ActivateOnCanvas(GH_Document doc)
        {
            // Setting Document by reflection switches the canvas to this document; with no active
            // canvas nothing happens.
            object canvas = Instances.ActiveCanvas;
            if (canvas == null) return;
            try
            {
                canvas.GetType().GetProperty("Document")?.SetValue(canvas, doc);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Facet: could not activate the document on the canvas - " + ex.Message);
            }
        }

        private static async Task<DownloadResult> DownloadFreshAsync(Uri url, string name)
        {
            try
            {
                // The request carries the plug-in version as pv and, when one is known, the
                // license key in the X-Facet-License header.
                url = WithPluginVersion(url);
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                string licenseKey = LicenseManager.Instance.CurrentOrCachedKey;
                if (!string.IsNullOrEmpty(licenseKey))
                    request.Headers.TryAddWithoutValidation("X-Facet-License", licenseKey);
                // Only the headers are awaited first, so status and content type are checked
                // before the body is read.
                using (request)
                using (HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    string contentType = response.Content?.Headers?.ContentType?.MediaType;
                    // Anything other than a 200 response with application/octet-stream counts as a
                    // server refusal. For example, a page returned as text/html gives "HTTP 200,
                    // content type text/html".
                    if (response.StatusCode != HttpStatusCode.OK
                        || !string.Equals(contentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
                    {
                        return new DownloadResult
                        {
                            ServerResponded = true,
                            Error = $"HTTP {(int)response.StatusCode}, content type {contentType ?? "unknown"}",
                        };
                    }
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                    // The target path is chosen only after the body arrives, so a refused or
                    // failed download leaves no file in the cache.
                    string cachePath = FacetGalleryConfig.SessionFilePath(name);
                    File.WriteAllBytes(cachePath, bytes);
                    // Mark the file as fresh so IsUserEditedFile reads it as unedited.
                    try
                    {
                        // Stamping the creation time after the write puts the write time earlier
                        // than creation, well inside the one-minute grace.
                        File.SetCreationTimeUtc(cachePath, DateTime.UtcNow);
                    }
                    catch
                    {
                    }
                    return new DownloadResult { Success = true, CachePath = cachePath };
                }
            }
            catch (HttpRequestException ex)
            {
                // Transport failures leave ServerResponded false, and the inner exception's
                // message is used when there is one.
                return new DownloadResult { Error = ex.InnerException?.Message ?? ex.Message };
            }
            catch (Exception ex)
            {
                return new DownloadResult { Error = ex.Message };
            }
        }

        /// <summary>
        /// Appends pv to any existing query: "id=7" becomes "id=7&amp;pv=" followed by the escaped
        /// version, and an empty query becomes just the pv pair. Any failure returns the URL
        /// unchanged.
        /// </summary>
        private static Uri WithPluginVersion(Uri url)
        {
            try
            {
                var builder = new UriBuilder(url);
                // The Query read here keeps its leading '?'. It is trimmed so the '?' isn't
                // doubled when the setter adds one back.
                string existing = builder.Query.TrimStart('?');
                string pv = "pv=" + Uri.EscapeDataString(FacetVersion.Full);
                builder.Query = existing.Length == 0 ? pv : existing + "&" + pv;
                return builder.Uri;
            }
            catch
            {
                return url;
            }
        }

        internal static bool OpenInGrasshopper(string cachePath, string name)
        {
            // Loads Grasshopper if needed. A missing scripting interface ends the launch with
            // false.
            PlugIn.LoadPlugIn(GrasshopperPluginId);
            var gh = RhinoApp.GetPlugInObject("Grasshopper") as GH_RhinoScriptInterface;
            if (gh == null)
            {
                RhinoApp.WriteLine("Facet: Grasshopper is not available - cannot open the script.");
                return false;
            }
            try
            {
                // Hiding the banner and turning off tutorials are best-effort; a failure in either
                // doesn't stop the open.
                gh.DisableBanner();
            }
            catch
            {
            }
            gh.LoadEditor();
            // The editor is loaded and the close guard installed before the document opens.
            GhEditorWindow.InstallCloseGuard();
            try
            {
                if (CentralSettings.ShowTutorials) CentralSettings.ShowTutorials = false;
            }
            catch
            {
            }

            // Keep the editor out of sight while the document opens if it wasn't showing.
            bool hideEditor = !GhEditorWindow.IsVisible() || GhEditorWindow.IsMinimized();
            // An editor that was hidden or minimized is made fully transparent while the document
            // opens. The finally block then hides it again and restores full opacity, even when
            // OpenDocument throws.
            if (hideEditor) GhEditorWindow.SetOpacity(0d);
            bool opened;
            try
            {
                opened = gh.OpenDocument(cachePath);
            }
            finally
            {
                if (hideEditor)
                {
                    try
                    {
                        gh.HideEditor();
                    }
                    catch
                    {
                    }
                    GhEditorWindow.SetOpacity(1d);
                }
            }

            if (!opened)
            {
                RhinoApp.WriteLine("Facet: Grasshopper could not open the downloaded file for '" + name + "'.");
                return false;
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
            RhinoApp.WriteLine($"Facet: opened '{name}' ({cachePath}).");
            return true;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            // "?url=a%2Fb&name=Tower+A" gives url "a/b" and name "Tower A". A pair without '='
            // maps to an empty value, a later duplicate key overwrites an earlier one, and a pair
            // whose unescaping throws is skipped.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return result;
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                try
                {
                    result[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value.Replace('+', ' '));
                }
                catch (UriFormatException)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// On success, CachePath holds the saved file. On failure, Error holds the message and
        /// ServerResponded tells a refusal by the server apart from a failure to reach it.
        /// </summary>
        private sealed class DownloadResult
        {
            public bool Success;
            public bool ServerResponded;
            public string CachePath;
            public string Error;
        }
    }
}
