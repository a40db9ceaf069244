/*
 * Drives several user-facing parts of the plugin end to end inside a test Rhino host: the notice
 * shown when an older script is opened, the gallery window's link routing and downloads, the Bake
 * Preview conduit with its sun overlay and material list, the HUD's goal ratings, the Solar panel,
 * and the object properties page. Many private types and members are reached by name through the W
 * helpers, so renaming one of them breaks these tests without a compile error. Each test saves the
 * shared state it changes and restores it in a finally block. That state includes the dialog hook,
 * the journal map, files in the app folder, the Rhino sun and the active canvas document, so later
 * tests start from the same host state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Facet.Tests.Support;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace Facet.Tests.Panels
{
    // The Solar panel, the properties page, preview and HUD, the gallery, the version notice and the floating window.
    public partial class WindowTests
    {
        // ---- job 31: the version notice for an older script ----

        [Fact]
        public void VersionNotice_OlderScriptWithChangedComponents_ShowsOnIdleOnce_CurrentScriptShowsNone()
        {
            // The value is discarded; reading TestHost.Core makes sure the shared host exists
            // before any type is looked up by name.
            _ = TestHost.Core;
            var journal = W.T("Versioning.BreakingChanges");
            var entryType = W.T("Versioning.BreakingChangeEntry");
            // AnyRecorded is read before _byGuid is captured, so the map put back in the finally
            // block is the one in place after that read.
            _ = W.Get(journal, "AnyRecorded");
            // The journal's own map is kept here because the test replaces the field below and
            // must restore it afterwards.
            var previous = W.Get(journal, "_byGuid");
            // A GUID in "N" form gives each run its own temp folder, so repeated runs never share
            // saved scripts; the folder is deleted in the finally block.
            string folder = Path.Combine(Path.GetTempPath(), "facet-win-" + Guid.NewGuid().ToString("N"));
            var opened = new List<GH_Document>();
            var notices = new List<string>();
            try
            {
                // The journal records a change of Solar Source in 0.5.0 (the shipped journal is empty).
                var entry = Activator.CreateInstance(entryType, true);
                var source = new RhinoPropertySync.SolarSourceComponent();
                W.Set(entry, "Guid", source.ComponentGuid);
                W.Set(entry, "ChangedIn", "0.5.0");
                // The old script below is saved at 0.1.0, before this 0.5.0 change, so its Solar
                // Source components count as changed.
                W.Set(entry, "ChangedInNumeric", new Version(0, 5, 0));
                // The list is built for the runtime entry type so it matches the value type of the
                // journal's dictionary.
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(entryType));
                list.Add(entry);
                // The replacement dictionary has the same runtime type as the original, so the
                // reflected field assignment accepts it.
                var byGuid = (System.Collections.IDictionary)Activator.CreateInstance(previous.GetType());
                byGuid[source.ComponentGuid] = list;
                W.Set(journal, "_byGuid", byGuid);

                // Two Solar Source components are saved into the old script, which is where the
                // "(×2)" count in the notice text comes from. The current script is saved with a
                // null version and must not raise a notice.
                string old = W.SaveDefinition(Path.Combine(folder, "old-script.gh"), "0.1.0", new RhinoPropertySync.SolarSourceComponent(), new RhinoPropertySync.SolarSourceComponent());
                string current = W.SaveDefinition(Path.Combine(folder, "current.gh"), null, new RhinoPropertySync.SolarSourceComponent());
                Dialog notice = null;
                // Every modal dialog goes through this hook, which records the text of its first
                // label, clicks OK and answers Ok, so no dialog blocks the test.
                EtoPlatform.DialogAnswer = dlg =>
                {
                    notice = (Dialog)dlg;
                    notices.Add(W.Tree(notice).OfType<Label>().First().Text);
                    W.Click(W.Tree(notice).OfType<Button>().Single(b => b.Text == "OK"));
                    return DialogResult.Ok;
                };
                var gh = new Grasshopper.Plugin.GH_RhinoScriptInterface();
                Assert.True(gh.OpenDocument(old));
                opened.Add(Instances.ActiveDocument);
                // Opening the document alone shows nothing; the notice is deferred until the next
                // idle.
                Assert.Empty(notices);
                TestHost.Core.RaiseIdle();
                Assert.Single(notices);
                Assert.Equal("Facet - Older Script Detected", notice.Title);
                // The message starts with the file name without its extension and the version the
                // script was saved with.
                Assert.StartsWith("\"old-script\" was saved with Facet 0.1.0. You have Facet ", notices[0]);
                Assert.Contains("    •  Solar Source  (×2)", notices[0]);

                // Opening the current script and raising idle must not add a notice.
                Assert.True(gh.OpenDocument(current));
                opened.Add(Instances.ActiveDocument);
                TestHost.Core.RaiseIdle();
                // Removing the old document and adding it back, then raising idle again, checks
                // that the notice is not repeated for that document.
                Instances.DocumentServer.RemoveDocument(opened[0]);
                Instances.DocumentServer.AddDocument(opened[0]);
                TestHost.Core.RaiseIdle();
                Assert.Single(notices);
            }
            finally
            {
                // The hook is cleared first so no later test inherits this dialog answer.
                EtoPlatform.DialogAnswer = null;
                W.Set(journal, "_byGuid", previous);
                foreach (var d in opened) Instances.DocumentServer.RemoveDocument(d);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        // ---- job 30: the gallery window ----

        [Fact]
        public void Gallery_DownloadFromLocalServerLandsInCacheAndOpens_RefusalShowsServerPage_FacetRequestsRouted()
        {
            _ = TestHost.Core;
            string folder = Path.Combine(Path.GetTempPath(), "facet-win-" + Guid.NewGuid().ToString("N"));
            // The served bytes are a real saved definition, so the downloaded file can be opened
            // as a Grasshopper document.
            byte[] script = File.ReadAllBytes(W.SaveDefinition(Path.Combine(folder, "served.gh"), null, new GH_Panel { NickName = "served" }));
            var requests = new List<Uri>();
            var titles = new List<string>();
            // The expected cache path is a cache folder under the app path, then a folder named
            // after today's date, then a file name derived from the request's name parameter.
            string cached = Path.Combine(W.AppPath("cache"), DateTime.Now.ToString("yyyy-MM-dd"), "Facet - MyFaade v2.gh");
            var handler = W.T("GalleryLaunchHandler");
            // W.Serve runs this handler for each request and may do so off the test thread, hence
            // the lock on requests. Only the secure-download path without "refused" in its query
            // gets a 200 with the script; every other request gets a 403 with an HTML page.
            var server = W.Serve(ctx =>
            {
                lock (requests) requests.Add(ctx.Request.Url);
                bool ok = ctx.Request.Url.AbsolutePath == "/wp-json/facet/v1/secure-download" && !ctx.Request.Url.Query.Contains("refused");
                ctx.Response.StatusCode = ok ? 200 : 403;
                ctx.Response.ContentType = ok ? "application/octet-stream" : "text/html";
                byte[] body = ok ? script : System.Text.Encoding.UTF8.GetBytes("<p>sign in</p>");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }, out string origin);
            try
            {
                // Running the gallery command opens the window, which is then read from its static
                // _instance field.
                Assert.True(RhinoApp.RunScript("FacetGallery", false));
                var window = (Window)W.Get(W.T("GalleryWindow"), "_instance");
                var web = W.Tree(window).OfType<WebView>().Single();
                // Dialogs are cancelled and their titles recorded, so the test can check which
                // requests open a dialog.
                EtoPlatform.DialogAnswer = dlg => { titles.Add((dlg as Window)?.Title); return DialogResult.Cancel; };
                string said = W.Output(() =>
                {
                    // The launch request points at the local test server rather than the allowed
                    // gallery host, so it is rejected. The other three requests are checked for
                    // their missing key, their activation dialog and their unknown form.
                    foreach (var request in new[] { "facet://launch?url=" + Uri.EscapeDataString(origin + "/wp-json/facet/v1/secure-download") + "&name=X",
                        "facet://enter-key", "facet://activate", "facet://bogus" })
                    {
                        var args = new WebViewLoadingEventArgs(new Uri(request), true);
                        W.Call(web, "OnDocumentLoading", args);
                        // Each custom-scheme navigation must be cancelled, so the web view never
                        // tries to load it.
                        Assert.True(args.Cancel, request);
                    }
                });
                Assert.Contains("rejected gallery launch - download URL missing or not on https://gallery.example.", said);
                Assert.Contains("arrived without a key - ignored", said);
                Assert.Contains("ignoring unknown gallery request 'facet://bogus'", said);
                Assert.Equal(new[] { "Facet - Activate Facet" }, titles);
                // No request reached the server, so the launch was rejected before any download
                // was attempted.
                Assert.Empty(requests);

                var refused = new Uri(origin + "/wp-json/facet/v1/secure-download?name=refused");
                said = W.Output(() =>
                {
                    // HandleDirectDownloadUri is called directly, skipping the host check that
                    // blocked the launch link.
                    W.Call(handler, "HandleDirectDownloadUri", refused, window);
                    // Waiting inside W.Output keeps log lines written while the download finishes
                    // in the captured text.
                    W.WaitFor(() => web.Url == refused);
                });
                // The refusal is logged with the HTTP status and content type, the web view is
                // sent to the server's page and the window stays visible.
                Assert.Contains("download of 'refused' refused (HTTP 403, content type text/html)", said);
                Assert.True(window.Visible);

                W.Call(handler, "HandleDirectDownloadUri", new Uri(origin + "/wp-json/facet/v1/secure-download?id=4&name=My%2FFa%C3%A7ade%20%20v2!"), window);
                // The facade controller window appearing is the signal that the downloaded script
                // was opened.
                W.WaitFor(() => W.Get(typeof(RhinoPropertySync.FacadeControllerWindow), "_instance") != null);
                Assert.Equal(script, File.ReadAllBytes(cached));
                // The query reaches the server unchanged with a pv parameter appended; its value
                // is not checked.
                Assert.StartsWith("?id=4&name=My%2FFa%C3%A7ade%20%20v2!&pv=", requests.Last().Query);
                // Exactly one open document has the cached path, and it is the active one.
                Assert.Same(Instances.ActiveDocument, Instances.DocumentServer.Single(d => d.FilePath == cached));
                // After a successful launch the gallery window is hidden.
                Assert.False(window.Visible);
                W.Close((Window)W.Get(typeof(RhinoPropertySync.FacadeControllerWindow), "_instance"));
                W.Close(window);
            }
            finally
            {
                EtoPlatform.DialogAnswer = null;
                server.Stop();
                foreach (var d in Instances.DocumentServer.Where(d => d.FilePath == cached).ToList()) Instances.DocumentServer.RemoveDocument(d);
                File.Delete(cached);
                // Empty folders are removed walking up from the cached file to the app folder, so
                // folders that still hold other entries survive.
                for (var dir = Path.GetDirectoryName(cached); dir != W.AppPath(""); dir = Path.GetDirectoryName(dir))
                    if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                Directory.Delete(folder, true);
            }
        }

        // ---- job 32: preview (Bake Preview drawing, sun-exposure overlay, material list sync) and HUD ----

        [Fact]
        public void Preview_GlassBakeDrawsTranslucent_MaterialListFollowsLibrary_SunOverlayNeedsLocationAndToggles()
        {
            // The disposable W.Files scope covers rates.json, which this test overwrites twice.
            using (new W.Files("rates.json"))
            {
                // The file adds Clay Tile, yet Double Glazing is picked below and survives the
                // later rewrite. The list therefore includes library materials beyond those in
                // this file.
                W.Write(W.AppPath("rates.json"), "{ \"materials\": { \"Clay Tile\": { \"basis\": \"m2\", \"co2\": 20 } } }");
                var preview = W.T("FacetPreview");
                var helper = W.T("FacetValueListHelper");
                var doc = TestHost.NewDocument();
                var list = new GH_ValueList();
                // The plane's axes are X and Z, so the bake surface is a vertical 2 by 3 pane.
                var cluster = W.BakePreview(doc, list, new PlaneSurface(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis), new Interval(0, 2), new Interval(0, 3)));
                W.Call(helper, "SyncMaterialLists", doc, 0);
                var names = (IEnumerable<string>)W.Call(W.T("FacadeRateLibrary"), "MaterialNames");
                Assert.Equal(names, list.ListItems.Select(i => i.Name));
                Assert.Contains("Clay Tile", names);
                // After syncing, the list picks its first item.
                Assert.Equal(0, list.FirstSelectedIndex);
                // The preview follows the active document's solutions.
                W.Call(preview, "RebuildForCapture");
                // Picking Double Glazing and expiring the list with recompute set to true runs a
                // new solution.
                list.SelectItem(list.ListItems.FindIndex(i => i.Name == "Double Glazing"));
                list.ExpireSolution(true);
                // The change on the canvas recolours the cluster's swatch at the solution's end, and that is solved too.
                var glazing = ((System.Drawing.Color)W.Call(W.T("FacadeRateLibrary"), "ColorOf", "Double Glazing")).ToArgb();
                // The cluster's third input is fed by the colour swatch the sync updates.
                var swatch = (GH_ColourSwatch)cluster.Params.Input[2].Sources[0];
                Assert.Equal(glazing, swatch.SwatchColour.ToArgb());
                // The input's solved data carries the same colour, so the downstream solution ran
                // after the swatch changed.
                Assert.Equal(glazing, ((Grasshopper.Kernel.Types.GH_Colour)cluster.Params.Input[2].VolatileData.AllData(true).Single()).Value.ToArgb());

                W.Call(preview, "RebuildForCapture");
                var conduit = W.Get(preview, "Conduit");
                var entry = ((System.Collections.IEnumerable)W.Get(conduit, "_entries")).Cast<object>().Single();
                Assert.True((bool)W.Get(entry, "IsGlass"));
                // Glass is drawn with alpha Math.Round((1 - 0.8) * 255). Here (1 - 0.8) * 255 is
                // just under 51 in floating point and rounds to 51.
                Assert.Equal((int)Math.Round((1 - 0.8) * 255), ((System.Drawing.Color)W.Get(entry, "Color")).A);
                // CollectMeshes(true) returns one mesh, from the single glazing pane.
                Assert.Single((IEnumerable<Mesh>)W.Call(conduit, "CollectMeshes", true));
                Assert.True(((Rhino.Display.DisplayConduit)conduit).Enabled);

                // The document sun's enabled flag and latitude are saved here and restored in the
                // finally block.
                var sun = TestHost.Doc.Lights.Sun;
                bool wasOn = sun.Enabled;
                double latitude = sun.Latitude;
                try
                {
                    sun.Enabled = false;
                    // ActivateSunMode toggles the overlay. With the sun disabled it refuses, logs
                    // the reason and stays off.
                    string said = W.Output(() => W.Call(preview, "ActivateSunMode", false));
                    Assert.Contains("the sun check needs a project location", said);
                    Assert.False((bool)W.Get(preview, "SunModeActive"));
                    sun.Enabled = true;
                    sun.Latitude = 47;
                    said = W.Output(() => W.Call(preview, "ActivateSunMode", false));
                    Assert.True((bool)W.Get(preview, "SunModeActive"));
                    // The log reports the density factor read from the preview, the latitude set
                    // above and one glass mesh coloured out of one.
                    Assert.Contains("averaged, density x" + W.Get(preview, "SunDensityFactor") + ", latitude 47°) - coloring 1 glass mesh(es) of 1", said);
                    Assert.Equal(1, W.Get(conduit, "SunPatchCount"));
                    // A second call turns the overlay off and clears its patches.
                    W.Call(preview, "ActivateSunMode", false);
                    Assert.False((bool)W.Get(preview, "SunModeActive"));
                    Assert.Equal(0, W.Get(conduit, "SunPatchCount"));

                    // A library change reaches the list on the next idle; the picked material stays picked.
                    W.Write(W.AppPath("rates.json"), "{ \"materials\": { \"Zinc\": { \"basis\": \"m2\", \"co2\": 30 } } }");
                    // The rewritten library reaches the value list on this idle; Zinc appears,
                    // Clay Tile goes and the Double Glazing pick is kept.
                    TestHost.Core.RaiseIdle();
                    Assert.Contains(list.ListItems, i => i.Name == "Zinc");
                    Assert.DoesNotContain(list.ListItems, i => i.Name == "Clay Tile");
                    Assert.Equal("Double Glazing", list.FirstSelectedItem.Name);
                }
                finally
                {
                    sun.Enabled = wasOn;
                    sun.Latitude = latitude;
                    // The cluster is removed and the preview rebuilt, so its conduit no longer
                    // holds this test's meshes.
                    doc.RemoveObject(cluster, false);
                    W.Call(preview, "RebuildForCapture");
                    // Clearing the canvas document detaches the test document from the editor for
                    // later tests.
                    Instances.ActiveCanvas.Document = null;
                }
            }
        }

        [Fact]
        public void Hud_RatesFacadeDataAgainstGoals_ShowsDashesWithoutReferenceArea()
        {
            using (new W.Files("rates.json"))
            {
                // These thresholds set the bands the HUD rates against; the records themselves
                // come from W.Records.
                W.Write(W.AppPath("rates.json"), "{ \"thresholds\": { \"co2Green\": 30, \"co2Red\": 40, \"uGreen\": 0.3, \"uRed\": 0.5, \"glazingGreenHigh\": 5, \"glazingYellowHigh\": 20 }, \"materials\": {} }");
                var hud = W.T("FacetHud");
                var doc = TestHost.NewDocument();
                // The HUD shows the description without its prefix, as the "Tower" assertion below
                // checks.
                doc.Properties.Description = "Facet - Tower";
                // The HUD reads the facade records from the panel nicknamed "Facet Data", one
                // record per line.
                var data = new GH_Panel { NickName = "Facet Data", UserText = string.Join("\n", W.Records) };
                doc.AddObject(data, false);
                // Solving before Enable means the panel's data is already present when the HUD
                // first reads it.
                doc.NewSolution(true);
                try
                {
                    W.Call(hud, "Enable");
                    Assert.True((bool)W.Get(hud, "Enabled"));
                    Assert.Equal("Tower", W.Get(hud, "_name"));
                    // glazing 5 / 50 = 10 % (yellow band 0-20), CO2 1850 / 50 = 37 kg/m2 (between 30 and 40), U 0.36 (between 0.3 and 0.5)
                    Assert.Equal(new object[] { "10 %", 1, "37 kg/m²", 1, "0.36 W/m²K", 1 },
                        new[] { "_glazing", "_glazingStatus", "_co2", "_co2Status", "_u", "_uStatus" }.Select(f => W.Get(hud, f)).ToArray());

                    // Without the Facade Area record there is no reference area. Glazing shows a
                    // dash and CO2 shows the total in kg with thousands grouping in the current
                    // culture; both statuses become -1.
                    data.UserText = string.Join("\n", W.Records.Where(r => !r.Contains("Facade Area")));
                    doc.NewSolution(true);
                    // The change handler is called directly so the HUD re-reads the solved data.
                    W.Call(hud, "OnFacadeDataChanged");
                    Assert.Equal(new object[] { "—", -1, 1850.0.ToString("#,0") + " kg", -1 },
                        new[] { "_glazing", "_glazingStatus", "_co2", "_co2Status" }.Select(f => W.Get(hud, f)).ToArray());
                }
                finally
                {
                    W.Call(hud, "Disable");
                    Instances.ActiveCanvas.Document = null;
                }
                // Disable in the finally block switches the HUD off, which this check confirms
                // after cleanup.
                Assert.False((bool)W.Get(hud, "Enabled"));
            }
        }

        // ---- job 28: the Solar panel ----

        [Fact]
        public void SolarPanel_RunsSourceGlassWithContext_FillsTableAndOverlay_PeriodsStopAndMissingInputs()
        {
            // The W.Files scope covers settings.json, because the panel writes the last weather
            // path and the colour-mode flag.
            using (new W.Files("settings.json"))
            {
                var doc = TestHost.NewDocument();
                var source = new RhinoPropertySync.SolarSourceComponent();
                var glass = new Param_Geometry();
                // The glazing is a vertical 2 by 3 pane, which gives the 6.00 area in the result
                // row.
                glass.SetPersistentData(new PlaneSurface(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis),
                    new Interval(0, 2), new Interval(0, 3)));
                doc.AddObject(glass, false);
                doc.AddObject(source, false);
                // The pane is wired into the Solar Source component's first input, where the panel
                // finds its glazing.
                source.Params.Input[0].AddSource(glass);
                doc.NewSolution(true);
                var quad = new Mesh();
                // A 1 by 1 quad is placed at x = 100 to 101, well away from the pane.
                quad.Vertices.Add(100, 0, 0);
                quad.Vertices.Add(101, 0, 0);
                quad.Vertices.Add(101, 0, 1);
                quad.Vertices.Add(100, 0, 1);
                quad.Faces.AddFace(0, 1, 2, 3);
                var attributes = new Rhino.DocObjects.ObjectAttributes();
                // Tagging the object with the "facet:context" user string, even with an empty
                // value, makes the panel take it in as context; the occluder bounds check below
                // relies on it reaching x = 101.
                attributes.SetUserString("facet:context", "");
                var context = TestHost.Doc.Objects.Add(quad, attributes);
                var panel = new RhinoPropertySync.Solar.SolarPanel();
                var epw = W.Tree(panel).OfType<TextBox>().First();
                var run = W.Tree(panel).OfType<Button>().Single(b => b.Text == "Run analysis");
                var status = (Label)W.Get(panel, "_status");
                var period = W.Tree(panel).OfType<DropDown>().Single();
                var grid = W.Tree(panel).OfType<GridView>().Single();
                var conduit = W.Get(panel, "_conduit");
                var cacheDir = W.AppPath("skycache");
                // Existing sky-cache files are listed here so cleanup deletes only the files this
                // run adds.
                var cached = Directory.Exists(cacheDir) ? Directory.GetFiles(cacheDir) : null;
                try
                {
                    epw.Text = W.DataPath("missing.epw");
                    W.Click(run);
                    // A missing weather file is reported at once, with no run started.
                    Assert.Equal("Weather file not found.", status.Text);

                    epw.Text = W.DataPath("two-days.epw");
                    W.Click(run);
                    // Runs are asynchronous; the wait ends when the button is enabled again and
                    // the status has left "Running…".
                    W.WaitFor(() => run.Enabled && status.Text != "Running…");
                    Assert.StartsWith("1 pane(s), ", status.Text);
                    // A successful run saves its weather path into the settings.
                    Assert.Equal(W.DataPath("two-days.epw"), W.Get(W.T("FacetSettings"), "LastEpwPath"));
                    Assert.True(((Mesh)W.Get(W.Get(panel, "_scene"), "OccluderMesh")).GetBoundingBox(true).Max.X >= 101 - 1e-9);
                    var mean = W.Surface(panel).MeanIrradiation;
                    var row = grid.DataStore.Cast<object>().Single();
                    // The mean is shown with no decimals and the daily value as mean / 365 with
                    // one decimal, both in the invariant culture. For example, a mean of 730 shows
                    // "730" and "2.0".
                    Assert.Equal(new[] { "Glass 001", "6.00", mean.ToString("0", CultureInfo.InvariantCulture), (mean / 365).ToString("0.0", CultureInfo.InvariantCulture) },
                        new[] { "Id", "Area", "Mean", "Daily" }.Select(p => (string)W.Get(row, p)));
                    Assert.True(((Rhino.Display.DisplayConduit)conduit).Enabled);
                    Assert.Equal("Annual irradiation", W.Get(conduit, "_title"));

                    // Hidden, the overlay is off; shown again, a colour-mode change in the settings still brings it back.
                    panel.PanelHidden(0, ShowPanelReason.Hide);
                    // Hiding the panel turns the overlay conduit off.
                    Assert.False(((Rhino.Display.DisplayConduit)conduit).Enabled);
                    panel.PanelShown(0, ShowPanelReason.Show);
                    var local = W.Get(W.T("FacetSettings"), "SolarColorLocal");
                    W.Set(W.T("FacetSettings"), "SolarColorLocal", !(bool)local);
                    Assert.True(((Rhino.Display.DisplayConduit)conduit).Enabled);
                    // The colour mode is put back, so settings.json returns to the value it had
                    // before.
                    W.Set(W.T("FacetSettings"), "SolarColorLocal", local);

                    // Single date: the winter preset at latitude 48.14 N is Dec 21; the per-day column is the mean itself.
                    period.SelectedIndex = 2;
                    W.Raise(period, "OnSelectedIndexChanged");
                    Assert.True(((StackLayout)W.Get(panel, "_dateRow")).Visible);
                    W.Click(W.Tree(panel).OfType<Button>().Single(b => b.Text == "Winter solstice"));
                    W.Click(run);
                    W.WaitFor(() => run.Enabled && status.Text != "Running…");
                    mean = W.Surface(panel).MeanIrradiation;
                    Assert.Equal("Dec 21 irradiation", W.Get(conduit, "_title"));
                    Assert.Equal(mean.ToString("0.0", CultureInfo.InvariantCulture), (string)W.Get(grid.DataStore.Cast<object>().Single(), "Daily"));
                    Assert.Equal(mean.ToString("0.0", CultureInfo.InvariantCulture), ((string[])W.Get(conduit, "_labelTexts")).Single());

                    // Custom: every month starts picked; with none picked the run refuses, with January alone a day is 1/31 of it.
                    period.SelectedIndex = 1;
                    W.Raise(period, "OnSelectedIndexChanged");
                    var months = (Drawable)W.Get(panel, "_monthPicker");
                    Assert.True(months.Visible);
                    months.Width = 240;
                    // With the width at 240, the clicks at x = 10, 30, …, 230 are 20 apart, one
                    // per month, and unpick all twelve.
                    for (int i = 0; i < 12; i++) W.Call(months, "OnMouseDown", new MouseEventArgs(MouseButtons.Primary, Keys.None, new PointF(10 + 20 * i, 20)));
                    W.Click(run);
                    Assert.Equal("Select at least one month.", status.Text);
                    // A click at x = 5 picks January alone, so the daily value below is mean / 31.
                    W.Call(months, "OnMouseDown", new MouseEventArgs(MouseButtons.Primary, Keys.None, new PointF(5, 20)));
                    W.Click(run);
                    W.WaitFor(() => run.Enabled && status.Text != "Running…");
                    mean = W.Surface(panel).MeanIrradiation;
                    Assert.Equal("Custom irradiation", W.Get(conduit, "_title"));
                    Assert.Equal((mean / 31).ToString("0.0", CultureInfo.InvariantCulture), (string)W.Get(grid.DataStore.Cast<object>().Single(), "Daily"));

                    // Stop: a 0.1 m grid gives 600 sensors, a run far longer than the click that follows.
                    period.SelectedIndex = 0;
                    W.Raise(period, "OnSelectedIndexChanged");
                    ((NumericStepper)W.Get(panel, "_gridSize")).Value = 0.1;
                    var stop = W.Tree(panel).OfType<Button>().Single(b => b.Text == "Stop");
                    W.Click(run);
                    W.Click(stop);
                    // The wait ends once the stop has landed and the status has left "Stopping…".
                    W.WaitFor(() => run.Enabled && status.Text != "Stopping…");
                    Assert.Equal("Stopped.", status.Text);

                    // With the Solar Source component removed, the panel finds no glazing and
                    // refuses to run.
                    doc.RemoveObject(source, false);
                    W.Click(run);
                    Assert.Equal("No glazing surfaces found on the active facade.", status.Text);
                }
                finally
                {
                    // Closing the panel turns the overlay off, which the check after the finally
                    // block confirms.
                    panel.PanelClosing(0, false);
                    TestHost.Doc.Objects.Delete(context, true);
                    Instances.ActiveCanvas.Document = null;
                    foreach (var f in Directory.Exists(cacheDir) ? Directory.GetFiles(cacheDir).Except(cached ?? new string[0]) : new string[0]) File.Delete(f);
                    // The sky-cache folder is removed only when it did not exist before the test.
                    if (cached == null && Directory.Exists(cacheDir)) Directory.Delete(cacheDir);
                }
                Assert.False(((Rhino.Display.DisplayConduit)conduit).Enabled);
            }
        }

        // ---- job 29: the object properties page "Facet Facade" ----

        [Fact]
        public void PropertiesPage_ShowsGlobalFallback_CommitsValidNumbers_StackAppliesAndReverts()
        {
            _ = TestHost.Core;
            var doc = TestHost.NewDocument();
            // A panel nicknamed ".Header Height" holding 2.8 supplies the global value that the
            // page shows as a fallback.
            doc.AddObject(new GH_Panel { NickName = ".Header Height", UserText = "2.8" }, false);
            // The object's name and its FloorStack user text give the page a facade object with
            // two stored floor heights.
            var attributes = new Rhino.DocObjects.ObjectAttributes { Name = "GH_Facet Facade" };
            attributes.SetUserString("FloorStack", "3.5,3.0");
            var id = TestHost.Doc.Objects.Add(new PlaneSurface(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1)), attributes);
            // Stored looks the object up again on each call, so it reads the attributes as they
            // are after each commit.
            string Stored(string key) => TestHost.Doc.Objects.FindId(id).Attributes.GetUserString(key);
            try
            {
                TestHost.Doc.Objects.UnselectAll();
                // With nothing selected, the Facet Facade page is not offered; selecting the
                // object below brings it in.
                Assert.DoesNotContain(TestHost.Core.UpdatePropertiesPages(), p => p is RhinoPropertySync.CustomUserTextPropertiesPage);
                TestHost.Doc.Objects.Select(id);
                var page = TestHost.Core.UpdatePropertiesPages().OfType<RhinoPropertySync.CustomUserTextPropertiesPage>().Single();
                Assert.Equal("Facet Facade", page.EnglishPageTitle);
                var control = (Control)page.PageControl;
                var header = W.Get(control, "_headerHeight");
                var box = (TextBox)W.Get(header, "_tb");
                Assert.Equal("2.8", box.Text);
                Assert.Equal("using global", ((Label)W.Get(header, "_stateLabel")).Text);

                // "2,5" commits as 2.5; "abc" is rejected and leaves 2.5 stored.
                foreach (var typed in new[] { "2,5", "abc" })
                {
                    W.Type(box, typed);
                    W.Call(box, "OnKeyDown", new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown));
                }
                Assert.Equal("2.5", Stored("Header Height"));
                // A blank entry stores an empty value, which clears the override; after the page
                // refreshes, the box shows the global 2.8 again.
                W.Type(box, " ");
                W.Call(box, "OnKeyDown", new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown));
                Assert.Equal("", Stored("Header Height"));
                TestHost.Core.UpdatePropertiesPages();
                Assert.Equal("2.8", box.Text);

                var stack = W.Get(control, "_floorStackSection");
                var rows = W.Tree((Control)W.Get(stack, "_rowsHost")).OfType<TextBox>().ToList();
                Assert.Equal(new[] { "3.5", "3.0" }, rows.Select(r => r.Text));
                // An edited floor row shows the bottom bar with Apply and Revert, and Revert puts
                // back "3.0".
                W.Type(rows[1], "3,2");
                Assert.True(((Control)W.Get(stack, "_bottomBar")).Visible);
                W.Click((Control)W.Get(stack, "_btnRevert"));
                Assert.Equal("3.0", W.Tree((Control)W.Get(stack, "_rowsHost")).OfType<TextBox>().Last().Text);
                W.Type(W.Tree((Control)W.Get(stack, "_rowsHost")).OfType<TextBox>().Last(), "3,2");
                W.Click(W.Tree((Control)W.Get(stack, "_rowsHost")).OfType<Label>().Single(l => l.Text == "+ Add floor"));
                W.Click((Control)W.Get(stack, "_btnApply"));
                // While the added floor row exists, Apply leaves FloorStack at "3.5,3.0".
                Assert.Equal("3.5,3.0", Stored("FloorStack"));
                W.Click(W.Tree((Control)W.Get(stack, "_rowsHost")).OfType<Label>().Last(l => l.Text == "×"));
                W.Click((Control)W.Get(stack, "_btnApply"));
                // After the added row is removed with its "×" label, Apply writes the edited 3.2,
                // so that edit was kept through the add and remove.
                Assert.Equal("3.5,3.2", Stored("FloorStack"));
                // After a successful apply, the bottom bar is hidden.
                Assert.False(((Control)W.Get(stack, "_bottomBar")).Visible);
            }
            finally
            {
                TestHost.Doc.Objects.Delete(id, true);
                Instances.ActiveCanvas.Document = null;
            }
        }
    }
}
