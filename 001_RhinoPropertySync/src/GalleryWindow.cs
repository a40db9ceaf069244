/*
 * Hosts the gallery site in a single Eto window and keeps its browser profile and navigation
 * within a narrow set of pages. Before the WebView is created, GalleryWebViewSupport uses
 * reflection to give Eto's WebView2 loader an environment bound to the profile folder. After
 * creation it sets the native control's creation properties and hooks its initialization event to
 * adjust browser settings. GalleryWindow's DocumentLoading and OpenNewWindow handlers sort every
 * navigation: facet-scheme links and secure-download URLs go to GalleryLaunchHandler, and listed
 * in-app pages on the site stay, with the app mark added. Other http(s) pages go to the system
 * browser. Window size and position are read from plugin settings on creation and written back
 * whenever the window moves, resizes or closes.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace RhinoPropertySync
{
    // Points the gallery's WebView2 at a fixed user data folder so the gallery login
    // persists across Rhino restarts.
    internal static class GalleryWebViewSupport
    {
        /// <summary>
        /// Set on the first call, so the pinning attempt runs at most once per process, whether it
        /// succeeds or fails.
        /// </summary>
        private static bool _profilePinAttempted;
        /// <summary>
        /// Environment from CreateEnvironment, reused so every loader member that gets set shares
        /// one environment.
        /// </summary>
        private static object _cachedEnvironment;
        /// <summary>
        /// Limits the fallback message to a single line in the Rhino command history.
        /// </summary>
        private static bool _pinFallbackLogged;

        public static void TryPinWebView2ProfileFolder()
        {
            if (_profilePinAttempted)
                return;
            _profilePinAttempted = true;

            // Pinning relies on WebView2 types, so non-Windows hosts return here and keep the
            // default profile.
            if (!Rhino.Runtime.HostUtils.RunningOnWindows)
                return;

            try
            {
                // The folder is created first so the environment can be bound to it;
                // CreateDirectory does nothing when it already exists.
                System.IO.Directory.CreateDirectory(FacetGalleryConfig.WebProfileDir);

                // Resolved by name through FindType, so no compile-time reference to the WebView2
                // assemblies is needed.
                var envType = FindType("Microsoft.Web.WebView2.Core.CoreWebView2Environment", "Microsoft.Web.WebView2.Core");
                if (envType == null)
                {
                    LogPinFallback("WebView2 core assembly not found");
                    return;
                }

                // Either Eto platform may be hosting this Rhino; try the WPF and WinForms types.
                var loaderTypes = new[]
                {
                    FindType("Eto.Wpf.Forms.Controls.WebView2Loader", "Eto.Wpf"),
                    FindType("Eto.Wpf.Forms.Controls.WebView2Handler", "Eto.Wpf"),
                    FindType("Eto.WinForms.Forms.Controls.WebView2Loader", "Eto.WinForms"),
                    FindType("Eto.WinForms.Forms.Controls.WebView2Handler", "Eto.WinForms"),
                };
                // Stops at the first loader type whose static member accepted the environment;
                // types that failed to resolve are null and skipped.
                foreach (var loader in loaderTypes)
                {
                    if (loader != null && TrySatisfyEnvironmentMember(loader, envType))
                        return;
                }
            }
            catch (Exception ex)
            {
                // A reflection or IO failure is only logged; the WebView then initializes with
                // whatever profile Eto chooses.
                LogPinFallback(ex.Message);
            }
        }

        // Wraps an already created environment as a factory delegate.
        private static Func<System.Threading.Tasks.Task<T>> FactoryOf<T>(T value) =>
            () => System.Threading.Tasks.Task.FromResult(value);

        // Looks for a writable static member typed as the environment or as a factory for it
        // (properties first, then fields) and supplies it; returns false when none is found.
        private static bool TrySatisfyEnvironmentMember(Type etoType, Type envType)
        {
            // Task<Environment> and Func<Task<Environment>> are built at runtime, because the
            // environment type is known only through reflection; TryAssign also accepts the
            // factory shape.
            var taskType = typeof(System.Threading.Tasks.Task<>).MakeGenericType(envType);
            var factoryType = typeof(Func<>).MakeGenericType(taskType);
            // Private and internal statics are searched as well as public ones.
            const System.Reflection.BindingFlags Statics = System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;

            foreach (var prop in etoType.GetProperties(Statics))
            {
                // Read-only properties cannot be assigned, so they are skipped.
                if (!prop.CanWrite)
                    continue;
                if (TryAssign(prop.PropertyType, v => prop.SetValue(null, v), envType, factoryType))
                    return true;
            }
            foreach (var field in etoType.GetFields(Statics))
            {
                // Readonly and const fields cannot be set through SetValue, so they are skipped.
                if (field.IsInitOnly || field.IsLiteral)
                    continue;
                if (TryAssign(field.FieldType, v => field.SetValue(null, v), envType, factoryType))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the member only when its type is exactly the environment type or the factory
        /// delegate type; base or interface types do not match. Returns false without calling the
        /// setter when no environment can be created.
        /// </summary>
        private static bool TryAssign(Type memberType, Action<object> setter, Type envType, Type factoryType)
        {
            if (memberType == envType)
            {
                var value = CreateEnvironment(envType);
                if (value == null)
                    return false;
                setter(value);
                return true;
            }
            if (memberType == factoryType)
            {
                var value = CreateEnvironment(envType);
                if (value == null)
                    return false;
                // FactoryOf is generic over a type known only at runtime, so it is closed over
                // envType and invoked by reflection. The resulting delegate returns the same
                // environment on every call.
                var factory = typeof(GalleryWebViewSupport)
                    .GetMethod(nameof(FactoryOf), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .MakeGenericMethod(envType)
                    .Invoke(null, new object[] { value });
                setter(factory);
                return true;
            }
            return false;
        }

        // Bounded wait: a stalled environment creation leaves Eto to create its own.
        private static object CreateEnvironment(Type envType)
        {
            // A created environment is cached for later members; a failed or timed-out attempt is
            // not cached and is retried on the next call.
            if (_cachedEnvironment != null)
                return _cachedEnvironment;
            try
            {
                System.Reflection.MethodInfo create = null;
                // Takes the first public static CreateAsync overload with three parameters, the
                // first two strings; the call below passes the runtime folder, the user data
                // folder and the options, in that order.
                foreach (var m in envType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    if (m.Name != "CreateAsync")
                        continue;
                    var p = m.GetParameters();
                    if (p.Length == 3 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(string))
                    {
                        create = m;
                        break;
                    }
                }
                if (create == null)
                    return null;

                var task = (System.Threading.Tasks.Task)create.Invoke(null, new object[]
                {
                    null,                       // default runtime
                    FacetGalleryConfig.WebProfileDir, // user data folder
                    null,                       // options: defaults
                });
                // After 10 seconds without a result, null is returned and the loader is left
                // untouched.
                // The UI message loop keeps running while waiting, since completion is delivered
                // through it.
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // Example: if creation finishes after 3 seconds, the loop runs roughly 300 rounds
                // of one message-loop iteration plus a 10 ms wait, then exits with the task
                // complete.
                while (!task.IsCompleted && DateTime.UtcNow < deadline)
                {
                    Application.Instance.RunIteration();
                    task.Wait(10);
                }
                if (!task.IsCompleted)
                    return null;
                // Result is read by reflection because the task's generic type is known only at
                // runtime; a faulted task throws here and lands in the catch.
                _cachedEnvironment = task.GetType().GetProperty("Result")?.GetValue(task);
                return _cachedEnvironment;
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the invoked member, so the inner
                // exception's message is logged when there is one.
                LogPinFallback(ex.InnerException?.Message ?? ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries an assembly-qualified lookup first, then scans every assembly loaded in the app
        /// domain for the full name; returns null when neither finds it.
        /// </summary>
        private static Type FindType(string fullName, string assemblyHint)
        {
            var type = Type.GetType(fullName + ", " + assemblyHint);
            if (type != null)
                return type;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetType can throw for some assemblies; such assemblies are skipped so the
                    // scan continues.
                    type = assembly.GetType(fullName);
                }
                catch
                {
                }
                if (type != null)
                    return type;
            }
            return null;
        }

        private static void LogPinFallback(string reason)
        {
            if (_pinFallbackLogged)
                return;
            _pinFallbackLogged = true;
            Rhino.RhinoApp.WriteLine("Facet: could not pin the gallery browser profile folder (" + reason + ") - gallery login may not persist across Rhino restarts.");
        }

        // Configures the native WebView control behind the Eto WebView and hooks the
        // CoreWebView2InitializationCompleted event when the control has one.
        public static void AttachNativeConfiguration(WebView webView)
        {
            try
            {
                // ControlObject is the platform control behind the Eto WebView; its type depends
                // on the Eto platform, so all access below is by reflection.
                var native = webView.ControlObject;
                if (native == null)
                    return;

                if (Rhino.Runtime.HostUtils.RunningOnWindows)
                    TrySetCreationProperties(native);

                var evt = native.GetType().GetEvent("CoreWebView2InitializationCompleted");
                if (evt != null)
                {
                    var handler = typeof(GalleryWebViewSupport)
                        .GetMethod(nameof(OnCoreWebView2Ready), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    // OnCoreWebView2Ready takes (object, object), so CreateDelegate can bind it to
                    // the event's handler type through parameter contravariance.
                    evt.AddEventHandler(native, Delegate.CreateDelegate(evt.EventHandlerType, handler));
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Facet: gallery WebView native configuration unavailable - " + ex.Message);
            }
        }

        // Supplies the user data folder before the control initializes, unless one is already
        // set. Skipped once the control's CoreWebView2 exists.
        private static void TrySetCreationProperties(object native)
        {
            try
            {
                var nativeType = native.GetType();
                // Creation properties only take effect before the control initializes, so nothing
                // is changed once CoreWebView2 exists.
                if (nativeType.GetProperty("CoreWebView2")?.GetValue(native) != null)
                    return;

                var creationProps = nativeType.GetProperty("CreationProperties");
                if (creationProps == null || !creationProps.CanWrite)
                    return;

                var props = creationProps.GetValue(native);
                // When the control has no properties object yet, a new instance of the property's
                // declared type is made to carry the folder.
                if (props == null)
                    props = Activator.CreateInstance(creationProps.PropertyType);

                var userDataFolder = props.GetType().GetProperty("UserDataFolder");
                if (userDataFolder == null)
                    return;
                // A user data folder that is already set is left unchanged; only an unset one
                // receives the profile folder.
                if (userDataFolder.GetValue(props) == null)
                    userDataFolder.SetValue(props, FacetGalleryConfig.WebProfileDir);

                // The object is written back in every case, so a newly created properties object
                // gets attached to the control.
                creationProps.SetValue(native, props);
            }
            catch
            {
            }
        }

        // Tags the user agent, turns off dev tools and default context menus, and marks
        // every document as running inside the app.
        private static void OnCoreWebView2Ready(object sender, object e)
        {
            try
            {
                // sender is the native control that raised the event; its CoreWebView2 is read
                // from it rather than from the event args.
                var core = sender?.GetType().GetProperty("CoreWebView2")?.GetValue(sender);
                var settings = core?.GetType().GetProperty("Settings")?.GetValue(core);
                if (settings == null)
                    return;

                // Each settings change has its own try, so a failure in one still lets the others
                // be applied.
                try
                {
                    var uaProp = settings.GetType().GetProperty("UserAgent");
                    var ua = uaProp?.GetValue(settings) as string;
                    // The suffix is appended only when the agent is readable and does not already
                    // contain " Facet/".
                    if (ua != null && !ua.Contains(" Facet/"))
                        uaProp.SetValue(settings, ua + FacetGalleryConfig.UserAgentSuffix);
                }
                catch
                {
                }

                TrySetBool(settings, "AreDevToolsEnabled", false);
                TrySetBool(settings, "AreDefaultContextMenusEnabled", false);

                try
                {
                    // The script is registered for each document created afterwards; the returned
                    // task is not awaited, so registration completes asynchronously.
                    core.GetType().GetMethod("AddScriptToExecuteOnDocumentCreatedAsync")
                        ?.Invoke(core, new object[] { "window.FacetApp = true;" });
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets a property by name and ignores a missing property or any failure, so each setting
        /// fails on its own.
        /// </summary>
        private static void TrySetBool(object target, string propertyName, bool value)
        {
            try
            {
                target.GetType().GetProperty(propertyName)?.SetValue(target, value);
            }
            catch
            {
            }
        }
    }

    /// <summary>Facet's in-app gallery browser.</summary>
    public class GalleryWindow : Form
    {
        /// <summary>
        /// The one open window: set by ShowOrActivate and cleared by the Closed handler, so the
        /// next call builds a new one.
        /// </summary>
        private static GalleryWindow _instance;
        /// <summary>
        /// Prefix of the four bounds keys, for example GalleryWindowWidth and GalleryWindowX.
        /// </summary>
        private const string SettingsPrefix = "GalleryWindow";

        private readonly WebView _webView;
        /// <summary>
        /// One-shot pass that lets the next secure-download navigation load as a page; set by
        /// ShowSitePage and cleared by OnDocumentLoading once used.
        /// </summary>
        private bool _showServerPageOnce;

        /// <summary>
        /// Shared by all windows, so the embedded resource is read once after the first successful
        /// load.
        /// </summary>
        private static Icon _cachedWindowIcon;

        public static void ShowOrActivate()
        {
            if (_instance == null)
                _instance = new GalleryWindow();

            _instance.Show();
            // Show does not restore a minimized window, so its state is set to Normal before it is
            // brought to front.
            if (_instance.WindowState == Eto.Forms.WindowState.Minimized)
                _instance.WindowState = Eto.Forms.WindowState.Normal;
            _instance.BringToFront();
        }

        private GalleryWindow()
        {
            Title = "Facade Gallery";
            MinimumSize = new Size(1024, 700);
            Resizable = true;
            Maximizable = true;
            Minimizable = true;
            Owner = RhinoEtoApp.MainWindow;
            this.UseRhinoStyle();

            var icon = LoadWindowIcon();
            if (icon != null)
                Icon = icon;

            RestoreWindowBounds();

            // Runs before the WebView is constructed, so the loader member it sets is already in
            // place when the control is created.
            GalleryWebViewSupport.TryPinWebView2ProfileFolder();
            _webView = new WebView();
            // Attached before Url is assigned, so the creation properties are in place before the
            // first navigation.
            GalleryWebViewSupport.AttachNativeConfiguration(_webView);
            _webView.DocumentLoading += OnDocumentLoading;
            _webView.OpenNewWindow += OnOpenNewWindow;
            Content = _webView;

            // A failed license check counts as unlicensed, which sends the window to the trial
            // page instead of the library.
            bool licensed = false;
            try
            {
                licensed = RhinoPropertySync.Licensing.LicenseManager.Instance.HasKnownLicense;
            }
            catch
            {
            }
            _webView.Url = new Uri(licensed
                ? "https://gallery.example/facade-library/?app=1"
                : "https://gallery.example/start-trial/?app=1");

            // Saves the bounds and releases the single instance; the _instance == this check keeps
            // a newer window's reference from being cleared.
            Closed += (s, e) =>
            {
                SaveBounds();
                if (_instance == this)
                    _instance = null;
            };
            // Bounds are saved on every move and resize, not only on close.
            LocationChanged += (s, e) => SaveBounds();
            SizeChanged += (s, e) => SaveBounds();
        }

        /// <summary>
        /// Hides without closing, so the window, its page and the single instance stay alive until
        /// ReshowWindow or CloseAfterLaunch.
        /// </summary>
        public void HideForLaunch()
        {
            try
            {
                Visible = false;
            }
            catch
            {
            }
        }

        public void ReshowWindow()
        {
            try
            {
                Visible = true;
                BringToFront();
            }
            catch
            {
            }
        }

        // A script opened from the gallery ends the gallery session; Closed saves the bounds.
        public void CloseAfterLaunch() => Close();

        /// <summary>
        /// The checks run in order and the first match decides: facet scheme, secure download,
        /// sub-frame, browser-internal, listed in-app page, then everything else.
        /// </summary>
        private void OnDocumentLoading(object sender, Eto.Forms.WebViewLoadingEventArgs e)
        {
            Uri uri = e.Uri;
            if (uri == null || !uri.IsAbsoluteUri)
                return;

            if (string.Equals(uri.Scheme, "facet", StringComparison.OrdinalIgnoreCase))
            {
                // Never load facet:// as a page; hand it to the launch handler.
                e.Cancel = true;
                GalleryLaunchHandler.HandleLaunchUri(uri, this);
                return;
            }

            if (IsSecureDownloadUrl(uri))
            {
                if (_showServerPageOnce)
                {
                    // The site is deliberately rendering its own error page
                    // (ShowSitePage below) - let that one navigation through, once.
                    _showServerPageOnce = false;
                    return;
                }

                e.Cancel = true;
                // Example: a load of the site's secure-download path is cancelled and passed to
                // the download handler together with this window.
                GalleryLaunchHandler.HandleDirectDownloadUri(uri, this);
                return;
            }

            // Sub-resource, iframe, and non-http(s) loads inside the site pages are
            // browser-internal.
            if (!e.IsMainFrame)
                return;
            if (IsBrowserInternal(uri))
                return;

            if (IsSiteOrigin(uri) && IsInAppPage(uri))
            {
                // App pages carry the app mark; add it in place when it is missing.
                if (!HasAppFlag(uri) && !IsAppFlagExempt(uri))
                {
                    e.Cancel = true;
                    // Setting Url starts a new navigation that passes through this handler again,
                    // now carrying the mark, so that one is let through. Example: a listed page
                    // with query sort=new is reloaded with sort=new&app=1.
                    _webView.Url = WithAppFlag(uri);
                }
                return;
            }

            // Any other page - on the site or any other host - opens in the system
            // browser instead.
            e.Cancel = true;
            RhinoApp.WriteLine($"Facet: opening {uri} in the system browser.");
            // OpenInSystemBrowser ignores schemes other than http and https, so such a main-frame
            // page is cancelled and nothing opens.
            OpenInSystemBrowser(uri);
        }

        private void OnOpenNewWindow(object sender, Eto.Forms.WebViewNewWindowEventArgs e)
        {
            // The gallery window never opens extra browser windows: secure download
            // URLs go to the download handler, everything else to the system browser.
            e.Cancel = true;

            // Cancel is already set, so a null or relative URI opens nothing at all.
            Uri uri = e.Uri;
            if (uri == null || !uri.IsAbsoluteUri)
                return;

            if (IsSecureDownloadUrl(uri))
            {
                GalleryLaunchHandler.HandleDirectDownloadUri(uri, this);
                return;
            }

            OpenInSystemBrowser(uri);
        }

        /// <summary>
        /// Compares scheme, host and any non-default port, so an http URL or another port on the
        /// same host does not match.
        /// </summary>
        private static bool IsSiteOrigin(Uri uri)
        {
            return string.Equals(uri.GetLeftPart(UriPartial.Authority),
                "https://gallery.example", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSecureDownloadUrl(Uri uri)
        {
            return IsSiteOrigin(uri) && uri.AbsolutePath
                .StartsWith("/wp-json/facet/v1/secure-download", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasAppFlag(Uri uri)
        {
            return uri.Query.IndexOf("app=1", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// UriBuilder.Query comes back with its leading '?', which is trimmed before appending.
        /// Example: '?a=b' becomes 'a=b&amp;app=1', and an empty query becomes 'app=1'.
        /// </summary>
        private static Uri WithAppFlag(Uri uri)
        {
            var builder = new UriBuilder(uri);
            var query = builder.Query.TrimStart('?');
            builder.Query = query.Length == 0 ? "app=1" : query + "&app=1";
            return builder.Uri;
        }

        // The page itself or anything below it.
        private static bool MatchesPage(Uri uri, string page)
        {
            // Example: page '/facade-library' matches '/facade-library' and '/facade-library/x'
            // but not '/facade-library-old'.
            return uri.AbsolutePath.Equals(page, StringComparison.OrdinalIgnoreCase)
                || uri.AbsolutePath.StartsWith(page + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInAppPage(Uri uri)
        {
            foreach (var page in FacetGalleryConfig.InAppPagePaths)
            {
                if (MatchesPage(uri, page))
                    return true;
            }
            return false;
        }

        // Pages on which the app mark is optional.
        private static bool IsAppFlagExempt(Uri uri)
        {
            foreach (var page in FacetGalleryConfig.AppFlagExemptPaths)
            {
                if (MatchesPage(uri, page))
                    return true;
            }
            return false;
        }

        // about:blank, data:, blob:, javascript: - browser-internal, never treated
        // as wandering off-site.
        private static bool IsBrowserInternal(Uri uri)
        {
            // Uri.Scheme is always lower case, so plain equality is enough here.
            return uri.Scheme == "about" || uri.Scheme == "data" || uri.Scheme == "blob" || uri.Scheme == "javascript";
        }

        internal static void OpenInSystemBrowser(Uri uri)
        {
            // Only http and https are handed to the shell; any other scheme reaching this method
            // opens nothing.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return;
            try
            {
                // UseShellExecute lets the operating system open the URL in the default browser;
                // without it, Process.Start would try to run the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Facet: could not open {uri} in the system browser - {ex.Message}");
            }
        }

        public void ShowSitePage(string url)
        {
            try
            {
                // Set before Url, so that the resulting navigation, if it is a secure-download
                // URL, is let through once by OnDocumentLoading.
                _showServerPageOnce = true;
                _webView.Url = new Uri(url);
            }
            catch (Exception ex)
            {
                // Cleared on failure so that a later download link is not let through as a page.
                _showServerPageOnce = false;
                RhinoApp.WriteLine("Facet: could not show the site's error page - " + ex.Message);
            }
        }

        public void NavigateToGallery()
        {
            try { _webView.Url = new Uri("https://gallery.example/facade-library/?app=1"); }
            catch (Exception ex) { RhinoApp.WriteLine("Facet: could not open the gallery - " + ex.Message); }
        }

        public void NotifyLaunchResult(bool success)
        {
            try
            {
                // The script calls the page's flLaunchResult only when the page defines it, so
                // pages without it ignore the result.
                _webView.ExecuteScriptAsync("window.flLaunchResult && window.flLaunchResult(" + (success ? "true" : "false") + ");");
            }
            catch
            {
            }
        }

        private static Icon LoadWindowIcon()
        {
            if (_cachedWindowIcon != null)
                return _cachedWindowIcon;
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // A missing resource leaves the cache null, so the lookup is tried again for each
                // new window.
                using (var stream = asm.GetManifestResourceStream("Facet.Facet_Icon  32x32.ico"))
                    if (stream != null)
                        _cachedWindowIcon = new Icon(stream);
            }
            catch
            {
                _cachedWindowIcon = null;
            }
            return _cachedWindowIcon;
        }

        private void RestoreWindowBounds()
        {
            var settings = Facet.FacetPlugin.Instance?.Settings;
            // With no settings or no stored value, the size defaults to 1280 by 860. Stored values
            // below the 1024 by 700 minimum are raised to it; for example, a stored 800 by 900
            // gives 1024 by 900.
            int width = settings?.GetInteger(SettingsPrefix + "Width", 1280) ?? 1280;
            int height = settings?.GetInteger(SettingsPrefix + "Height", 860) ?? 860;
            ClientSize = new Size(Math.Max(width, 1024), Math.Max(height, 700));

            // int.MinValue marks a position that was never saved; in that case Location is left at
            // the platform's default.
            int x = settings?.GetInteger(SettingsPrefix + "X", int.MinValue) ?? int.MinValue;
            int y = settings?.GetInteger(SettingsPrefix + "Y", int.MinValue) ?? int.MinValue;
            if (x != int.MinValue && y != int.MinValue && IsOnAnyScreen(new Point(x, y)))
                Location = new Point(x, y);
        }

        // True when the title bar would land grabbable on some screen's working area.
        internal static bool IsOnAnyScreen(Point location)
        {
            // Example: for a working area from (0,0) to (1920,1040), a saved point (-20, 500) is
            // accepted, while (1900, 500) is rejected because X exceeds 1920 - 64 = 1856.
            foreach (var screen in Screen.Screens)
            {
                RectangleF area = screen.WorkingArea;
                if (location.X >= area.Left - 32f && location.X <= area.Right - 64f
                    && location.Y >= area.Top - 8f && location.Y <= area.Bottom - 64f)
                    return true;
            }
            return false;
        }

        // Only normal-state geometry is saved, so un-maximizing keeps the last normal bounds.
        private void SaveBounds()
        {
            try
            {
                var settings = Facet.FacetPlugin.Instance?.Settings;
                if (settings == null)
                    return;
                if (WindowState != Eto.Forms.WindowState.Normal)
                    return;

                settings.SetInteger(SettingsPrefix + "Width", ClientSize.Width);
                settings.SetInteger(SettingsPrefix + "Height", ClientSize.Height);
                settings.SetInteger(SettingsPrefix + "X", Location.X);
                settings.SetInteger(SettingsPrefix + "Y", Location.Y);
            }
            catch
            {
                // Window-state persistence is best-effort.
            }
        }
    }
}
