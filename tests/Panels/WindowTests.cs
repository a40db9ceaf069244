/*
 * xUnit tests that drive the Facet plug-in's windows, settings store, rate library and facade data
 * model, mostly through reflection via the nested helper W. Types are looked up by name in the
 * plug-in assembly; private members are read and written; and protected On… methods are called to
 * stand in for user input. Controls are found by walking each window's control tree. Dialogs are
 * answered through the EtoPlatform.DialogAnswer hook, which each test resets in a finally block.
 * W.Files backs up the touched files in the user's Facet folder and restores them afterwards.
 * W.Write moves each file's timestamp forward so that changes are picked up on the next read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Facet.Tests.Support;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace Facet.Tests.Panels
{
    public partial class WindowTests
    {
        // ---- job 34: settings store, rate library, facade data model ----

        [Fact]
        public void SettingsStore_SnapsClampsAndSaves_ReadsHandEditsBack_KeepsValuesOnBadJson()
        {
            // settings.json is backed up here and restored (or deleted) when the block ends, so
            // the writes below do not leak into other tests or the user's real settings.
            using (new W.Files("settings.json"))
            {
                // s is a Type, so W.Get and W.Set act on the static members of FacetSettings.
                var s = W.T("FacetSettings");
                string path = W.AppPath("settings.json");
                // Each set is expected to save at once; the asserts below read the file without
                // any explicit save call. The value 3 is expected to be written as "medium" and
                // the albedo 1.7 as 1.0.
                W.Set(s, "SunDensityFactor", 1);
                W.Set(s, "SunDensityFactor", 3);
                W.Set(s, "SolarAlbedo", 0.3);
                W.Set(s, "SolarAlbedo", 1.7);
                var json = JObject.Parse(File.ReadAllText(path));
                Assert.Equal("medium", (string)json["sunDensity"]);
                Assert.Equal(1.0, (double)json["solarAlbedo"]);

                // The hand edit pads and upper-cases the density, and lists an empty entry, an
                // existing file and a missing path among the recent scripts. Backslashes are
                // doubled so that a Windows path survives JSON string escaping.
                string epw = W.DataPath("two-days.epw");
                W.Write(path, "{ \"sunDensity\": \" HIGH \", \"solarAlbedo\": 1.5, \"recentScripts\": [\"\", \"" + epw.Replace("\\", "\\\\") + "\", \"/nowhere/gone.gh\"] }");
                // " HIGH " is expected to read back as 4, and the hand-written albedo of 1.5 as
                // 1.5.
                Assert.Equal(4, W.Get(s, "SunDensityFactor"));
                Assert.Equal(1.5, W.Get(s, "SolarAlbedo"));
                // Only the existing file is expected to survive, and the file itself is expected
                // to be rewritten with that one entry.
                Assert.Equal(new[] { epw }, ((IEnumerable<string>)W.Get(s, "RecentScripts")).ToArray());
                Assert.Equal(1, ((JArray)JObject.Parse(File.ReadAllText(path))["recentScripts"]).Count);

                // Unparsable JSON is expected to leave the last good value (4) in place.
                W.Write(path, "{ broken");
                Assert.Equal(4, W.Get(s, "SunDensityFactor"));
            }
        }

        [Fact]
        public void RateLibrary_UserEntryOverlaysShippedRecord_BrokenFileKeepsLibrary_MissingFileReseeded()
        {
            // rates.json is backed up and restored around the test.
            using (new W.Files("rates.json"))
            {
                var lib = W.T("FacadeRateLibrary");
                string path = W.AppPath("rates.json");
                // The user file sets the currency and one threshold, overrides only co2 for Stone,
                // and adds a new Clay Tile entry with a hex colour.
                W.Write(path, "{ \"currency\": \"CHF\", \"thresholds\": { \"co2Green\": 90 }, \"materials\": { \"Stone\": { \"co2\": 50 }, "
                    + "\"Clay Tile\": { \"basis\": \"m2\", \"co2\": 20, \"color\": \"#FF0000\" } } }");
                // The record names "stone" in lower case; W.Materials builds a case-insensitive
                // dictionary, so the lookup of "Stone" below still finds it.
                var model = W.Call(W.T("FacadeDataModel"), "Parse", "{\"type\":\"material\",\"name\":\"stone\",\"cost\":7,\"co2\":1}", 1.0);
                W.Call(lib, "ApplyTo", model);
                // Expected after ApplyTo: co2 50 from the user entry replaces the record's 1, cost
                // 7 stays from the parsed record, and thickness 0.03 and basis m2 come from the
                // library's own Stone entry.
                var stone = W.Materials(model)["Stone"];
                Assert.Equal(50.0, W.Get(stone, "Co2"));
                Assert.Equal(0.03, W.Get(stone, "ThicknessM"));
                Assert.Equal(7.0, W.Get(stone, "Cost"));
                Assert.Equal("m2", W.Get(stone, "Basis"));
                Assert.True(W.Materials(model).ContainsKey("Clay Tile"));
                Assert.Equal("CHF", W.Get(model, "Currency"));
                // co2Red is absent from the user file, so 200 is the value kept from the library's
                // default thresholds.
                Assert.Equal(90.0, W.Get(W.Get(lib, "Thresholds"), "Co2Green"));
                Assert.Equal(200.0, W.Get(W.Get(lib, "Thresholds"), "Co2Red"));
                // A padded name is expected to resolve to the trimmed "Clay Tile" entry; its
                // colour #FF0000 gives 255, 0, 0.
                Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0).ToArgb(), ((System.Drawing.Color?)W.Call(lib, "ColorOf", " Clay Tile ")).Value.ToArgb());
                Assert.True((bool)W.Call(lib, "IsGlassMaterial", "Double Glazing"));
                Assert.False((bool)W.Call(lib, "IsGlassMaterial", "Spandrel Panel"));

                // A broken file is expected to keep the library loaded from the previous good
                // read, including the user's co2Green of 90.
                W.Write(path, "{ not json");
                Assert.Equal(0.03, W.Call(lib, "ThicknessOf", "Stone"));
                Assert.Equal(90.0, W.Get(W.Get(lib, "Thresholds"), "Co2Green"));

                // Once the file is deleted, the shipped names are expected to remain, and the file
                // is expected to be recreated with exactly UserFileTemplate.
                File.Delete(path);
                Assert.Contains("Double Glazing", (IEnumerable<string>)W.Call(lib, "MaterialNames"));
                Assert.Equal(W.Get(lib, "UserFileTemplate"), File.ReadAllText(path));
            }
        }

        [Fact]
        public void DataModel_PricesByBasisAndCategory_AggregatesPerReferenceArea()
        {
            var type = W.T("FacadeDataModel");
            // The two junk lines are expected to be skipped. The five element records give four
            // elements, because "Rail" and "rail" merge. The padded " $ " currency is expected to
            // be trimmed to "$".
            var model = W.Call(type, "Parse", string.Join("\n", W.Records) + "\nnot json\n{broken", 1.0);
            Assert.Equal(4, ((System.Collections.ICollection)W.Get(model, "Elements")).Count);
            Assert.Equal("$", W.Get(model, "Currency"));
            var evals = ((System.Collections.IEnumerable)W.Call(model, "Evaluate")).Cast<object>().ToList();
            // Wall: assembly, volume 8 over the material depth 0.4 = 20 m2; rail: two records merge, 3 + 2 m.
            Assert.Equal(20.0, (double)W.Get(evals[0], "Quantity"), 9);
            // evals[2] is the merged rail. Its Element holds both records (Count 2), and its
            // quantity is 3 + 2 = 5 m, although the lower-case record names no material.
            Assert.Equal(5.0, (double)W.Get(evals[2], "Quantity"), 9);
            Assert.Equal(2, W.Get(W.Get(evals[2], "Element"), "Count"));
            // evals[3] is Ghost, whose material "Nope" is missing from both the records and the
            // library.
            Assert.Contains("not in the rate library", (string)W.Get(evals[3], "Warning"));
            // An element thickness of 0.2 overrides the material depth of 0.4: 8 / 0.2 = 40 m²
            // instead of 20.
            var measured = W.Call(type, "Parse", W.Records[0] + "\n{\"type\":\"element\",\"name\":\"Wall\",\"material\":\"Brick\",\"volume\":8,\"thickness\":0.2}", 1.0);
            Assert.Equal(40.0, (double)W.Get(((System.Collections.IEnumerable)W.Call(measured, "Evaluate")).Cast<object>().Single(), "Quantity"), 9);

            // These Try methods return through out parameters, so they are invoked directly and
            // the result is read back from the args array.
            var args = new object[] { 0.0 };
            Assert.True((bool)type.GetMethod("TryGetUValue").Invoke(model, args));
            // Area-weighted U-value: Wall 20 m² at 0.2 plus Win 5 m² at 1.0 gives (4 + 5) / 25 =
            // 0.36.
            Assert.Equal((20 * 0.2 + 5 * 1.0) / 25, (double)args[0], 9);
            args = new object[] { 0.0 };
            // Glazing share: the Win area of 5 over the Facade Area quantity of 50 gives 10 %.
            Assert.True((bool)type.GetMethod("TryGetGlazingPercent").Invoke(model, args));
            Assert.Equal(5.0 / 50 * 100, (double)args[0], 9);
            // Cost per reference area: Wall 20 × 100 plus rail 5 × 10 gives 2050; 2050 / 50 = 41.
            // The second out value is expected to be true.
            args = new object[] { 0.0, false };
            Assert.True((bool)type.GetMethod("TryGetCost").Invoke(model, args));
            Assert.Equal((20 * 100 + 5 * 10) / 50.0, (double)args[0], 9);
            Assert.True((bool)args[1]);

            // A blank input gives a model with nothing to sum, so TryGetCo2 is expected to report
            // false.
            var empty = W.Call(type, "Parse", "   ", 0.001);
            args = new object[] { 0.0, false };
            Assert.False((bool)type.GetMethod("TryGetCo2").Invoke(empty, args));
        }

        // ---- the quantities window (FacetQuantities) ----

        [Fact]
        public void QuantitiesWindow_GroupsRowsWithTotal_CopiesTsvForExcel()
        {
            using (new W.Files("rates.json"))
            {
                // An empty material set with CHF means only the parsed records price the rows, and
                // CHF is expected to appear in the copied header.
                W.Write(W.AppPath("rates.json"), "{ \"currency\": \"CHF\", \"materials\": {} }");
                QuantitiesWindow();
            }
        }

        private static void QuantitiesWindow()
        {
            // The command is expected to find the records through a panel named "Facade Data" in
            // the active Grasshopper document.
            var doc = TestHost.NewDocument();
            var data = new GH_Panel { NickName = "Facade Data", UserText = string.Join("\n", W.Records) };
            doc.AddObject(data, false);
            doc.NewSolution(true);
            Assert.True(RhinoApp.RunScript("FacetQuantities", false));
            var window = (Window)W.Get(W.T("FacadeQuantitiesWindow"), "_instance");
            var grid = W.Tree(window).OfType<GridView>().Single();
            // Each grid row is flattened into six pipe-separated cells, so the whole table can be
            // compared as strings.
            var rows = grid.DataStore.Cast<object>().Select(r => string.Join("|", new[] { "Element", "Quantity", "Unit", "Count", "Cost", "Co2" }
                .Select(p => (string)W.Get(r, p)))).ToList();
            // Expected totals: Wall costs 20 × 100 = 2000 and emits 20 × 80 = 1600 kg; Win emits 5
            // × 50 = 250; Rail costs 5 × 10 = 50; Ghost shows "excluded". The totals are 2050 and
            // 1850. ToString("#,0") keeps the group separators in step with the current culture.
            Assert.Equal(new[]
            {
                "ASSEMBLIES|||||", "Wall|20|m²||" + 2000.0.ToString("#,0") + "|" + 1600.0.ToString("#,0"),
                "GLAZING|||||", "Win|5|m²|||250",
                "LINEAR MEMBERS|||||", "Rail|5|m|2|50|",
                "OTHER|||||", "Ghost|1|m²||excluded|",
                "REFERENCE|||||", "Facade Area|50|m²|||", "Glazing|10|%|||",
                "TOTAL||||" + 2050.0.ToString("#,0") + "|" + 1850.0.ToString("#,0"),
            }, rows);

            W.Click(W.Tree(window).OfType<Button>().Single(b => b.Text == "Copy for Excel"));
            var lines = new Clipboard().Text.Replace("\r", "").TrimEnd('\n').Split('\n');
            Assert.Equal("Element\tMaterial\tQuantity\tUnit\tCount\tCost (CHF)\tCO2 (kg)\tNotes", lines[0]);
            Assert.Equal(rows.Count + 1, lines.Length);
            Assert.StartsWith("Rail\tRail\t5\tm\t2\t50\t", lines[6]);
            W.Close(window);

            // The command is expected to return Nothing both when the data panel is gone and when
            // no Grasshopper document is active.
            doc.RemoveObject(data, false);
            Assert.Equal(Rhino.Commands.Result.Nothing, W.RunCommand("FacetQuantities"));
            Instances.ActiveCanvas.Document = null;
            Assert.Equal(Rhino.Commands.Result.Nothing, W.RunCommand("FacetQuantities"));
        }

        // ---- the debug log window (FacetDebug) ----

        [Fact]
        public void DebugWindow_ShowsLoggedLines_ClearEmptiesIt_CopyAllFillsClipboard()
        {
            // The window is reached through its static _instance field.
            Assert.True(RhinoApp.RunScript("FacetDebug", false));
            var window = (Window)W.Get(W.T("FacetDebugWindow"), "_instance");
            var log = W.T("FacetDebugLog");
            // A Log call with a tag and a text is expected to appear in the window at once as
            // "[tag] text".
            W.Call(log, "Log", "test", "window line");
            var text = W.Tree(window).OfType<TextArea>().Single();
            Assert.EndsWith("[test] window line", text.Text.TrimEnd());
            W.Click(W.Tree(window).OfType<Button>().Single(b => b.Text == "Copy All"));
            Assert.Equal(text.Text, new Clipboard().Text);
            W.Click(W.Tree(window).OfType<Button>().Single(b => b.Text == "Clear"));
            Assert.Equal("", text.Text);
            // Closing is expected to clear the static _instance, so the next command builds a new
            // window.
            W.Close(window);
            Assert.Null(W.Get(W.T("FacetDebugWindow"), "_instance"));
        }

        // ---- the settings window (FacetSettings) ----

        [Fact]
        public void SettingsWindow_SolarTabSavesSettingsJson_GoalsTabSavesRatesOnClose()
        {
            using (new W.Files("settings.json", "rates.json"))
            {
                string settings = W.AppPath("settings.json"), rates = W.AppPath("rates.json");
                // Both files are seeded so the window's starting values and the saved results can
                // be checked against known input.
                W.Write(settings, "{ \"solarAlbedo\": 0.2, \"solarColorLocal\": true }");
                W.Write(rates, "{ \"thresholds\": { \"co2Green\": 100, \"co2Red\": 200 }, \"materials\": {} }");
                Assert.True(RhinoApp.RunScript("FacetSettings", false));
                var window = (Window)W.Get(W.T("FacetSettingsWindow"), "_instance");
                // Centred in the stand-in's 1920x1040 working area.
                Assert.Equal(new Eto.Drawing.Point(640, 310), window.Location);

                // Sidebar tabs are Drawables identified by tooltip and selected by a simulated
                // mouse enter, down and up.
                W.Click(W.Tree(window).OfType<Drawable>().First(d => d.ToolTip == "Solar Analysis"));
                var albedo = W.Tree(window).OfType<NumericStepper>().Single();
                Assert.Equal(0.2, albedo.Value);
                // Setting Value alone does not reach the window's handlers, so OnValueChanged is
                // raised; the file is expected to be saved by the change itself.
                albedo.Value = 0.6;
                W.Raise(albedo, "OnValueChanged");
                var mode = W.Tree(window).OfType<DropDown>().Single();
                // Index 1 of the colour mode drop-down is expected to store solarColorLocal as
                // false.
                mode.SelectedIndex = 1;
                W.Raise(mode, "OnSelectedIndexChanged");
                var saved = JObject.Parse(File.ReadAllText(settings));
                Assert.Equal(0.6, (double)saved["solarAlbedo"]);
                Assert.False((bool)saved["solarColorLocal"]);

                W.Click(W.Tree(window).OfType<Drawable>().First(d => d.ToolTip == "Goals"));
                var boxes = W.Tree(window).OfType<TextBox>().ToList();
                // The eight threshold boxes appear in this order, filled from rates.json or from
                // defaults for the keys it lacks.
                Assert.Equal(new[] { "100", "200", "1", "1.6", "0", "40", "0", "60" }, boxes.Select(b => b.Text));
                // "90,5" is expected to be read as 90.5 while "abc" is rejected, so co2Red keeps
                // 200; the label still shows the raw texts.
                W.Type(boxes[0], "90,5");
                W.Type(boxes[1], "abc");
                Assert.Contains(W.Tree(window).OfType<Label>(), l => l.Text == "90,5 – abc");
                // Thresholds are expected to be written to rates.json only when the window closes.
                W.Close(window);
                var t = JObject.Parse(File.ReadAllText(rates))["thresholds"];
                Assert.Equal(90.5, (double)t["co2Green"]);
                Assert.Equal(200.0, (double)t["co2Red"]);
                Assert.Equal(1.6, (double)t["uRed"]);
                Assert.Null(W.Get(W.T("FacetSettingsWindow"), "_instance"));
            }
        }

        // ---- window placement: a saved position is used only while it lands on a screen ----

        [Fact]
        public void ControllerWindow_ReopensWhereItWasLeft_PositionOffEveryScreenGivesDefaultPlace()
        {
            var type = W.T("FacadeControllerWindow");
            // The hosted panel takes the status line when it is built; the docked panel gets it back.
            var docked = W.Get(W.T("MainDockablePanel"), "_statusInstance");
            try
            {
                // Any window left open from an earlier run is closed first, so the command builds
                // a fresh one.
                if (W.Get(type, "_instance") is Window old) W.Close(old);
                Assert.True(RhinoApp.RunScript("FacadeController", false));
                var window = (Window)W.Get(type, "_instance");
                // The position is expected to be saved on close and used again on the next open.
                window.Location = new Eto.Drawing.Point(321, 123);
                W.Close(window);
                Assert.True(RhinoApp.RunScript("FacadeController", false));
                window = (Window)W.Get(type, "_instance");
                Assert.Equal(new Eto.Drawing.Point(321, 123), window.Location);
                W.Close(window);

                // An X of 99999 lies off every screen, so the saved position is expected to be
                // ignored in favour of DefaultLocation.
                Facet.FacetPlugin.Instance.Settings.SetInteger("FacadeControllerX", 99999);
                Assert.True(RhinoApp.RunScript("FacadeController", false));
                window = (Window)W.Get(type, "_instance");
                Assert.Equal(W.Call(window, "DefaultLocation"), window.Location);
            }
            finally
            {
                if (W.Get(type, "_instance") is Window open) W.Close(open);
                // Restores the docked panel's status line taken over by the hosted panel.
                W.Set(W.T("MainDockablePanel"), "_statusInstance", docked);
            }
        }

        // ---- the materials window (FacetMaterials) ----

        [Fact]
        public void MaterialsWindow_LayerBuildUpGivesUCo2Thickness_SavesOnClose_ExportImportReset()
        {
            using (new W.Files("rates.json"))
            {
                // A unique temporary path keeps the export and import files apart from other runs.
                string rates = W.AppPath("rates.json"), file = Path.Combine(Path.GetTempPath(), "facet-win-" + Guid.NewGuid().ToString("N") + ".json");
                W.Write(rates, "{ broken");
                // With a broken rates.json, the command is expected to report the parse failure on
                // the command line, captured by W.Output.
                Assert.Contains("rates.json could not be parsed", W.Output(() => RhinoApp.RunScript("FacetMaterials", false)));
                // The assembly is made of 0.2 m of concrete (λ 2.0, 300 kg/m³) and 0.1 m of
                // mineral wool (λ 0.04, 100 kg/m³), plus 5 kg of extras.
                W.Write(rates, "{ \"currency\": \"€\", \"layerMaterials\": { \"concrete\": { \"lambda\": 2.0, \"co2\": 300 }, \"mineral-wool\": { \"lambda\": 0.04, \"co2\": 100 } }, \"materials\": { "
                    + "\"My Wall\": { \"category\": \"assembly\", \"basis\": \"m2\", \"extrasCo2\": 5, \"layers\": [ { \"material\": \"concrete\", \"thickness\": 0.2 }, { \"material\": \"mineral-wool\", \"thickness\": 0.1 } ] } } }");
                var type = W.T("FacetMaterialsWindow");
                var messages = new List<string>();
                try
                {
                    Assert.True(RhinoApp.RunScript("FacetMaterials", false));
                    var window = (Window)W.Get(type, "_instance");
                    var list = (GridView)W.Get(window, "_list");
                    // Selection is driven by setting SelectedRow and raising OnSelectionChanged,
                    // as a click would.
                    list.SelectedRow = list.DataStore.Cast<string>().ToList().IndexOf("My Wall");
                    W.Raise(list, "OnSelectionChanged");
                    var thickness = W.Tree((Control)W.Get(window, "_layersHost")).OfType<TextBox>().ToList();
                    // Layer thicknesses are shown in millimetres: 0.2 m appears as "200".
                    Assert.Equal(new[] { "200", "100" }, thickness.Select(t => t.Text));
                    W.Type(thickness[1], "150");
                    // U = 1 / (0.17 + 0.2 / 2.0 + 0.15 / 0.04) = 0.25; CO2 = 0.2 * 300 + 0.15 * 100 + 5 = 80; 350 mm
                    Assert.Equal(new[] { "350", "0.25", "80" }, new[] { "_totalMmLabel", "_totalULabel", "_totalCo2Label" }.Select(f => ((Label)W.Get(window, f)).Text));
                    W.Close(window);
                    // After close, the new total of 350 mm is expected as 0.35 m in the library,
                    // and the CO2 of 80 in rates.json.
                    Assert.Equal(0.35, W.Call(W.T("FacadeRateLibrary"), "ThicknessOf", "My Wall"));
                    Assert.Equal(80.0, (double)JObject.Parse(File.ReadAllText(rates))["materials"]["My Wall"]["co2"]);

                    Assert.True(RhinoApp.RunScript("FacetMaterials", false));
                    window = (Window)W.Get(type, "_instance");
                    // File dialogs get the temporary path and OK; any other dialog is a message
                    // box, whose text is recorded and answered Yes.
                    EtoPlatform.DialogAnswer = dlg =>
                    {
                        if (dlg is FileDialog fd)
                            fd.FileName = file;
                        else
                            messages.Add(((MessageBox.IHandler)dlg).Text);
                        return dlg is FileDialog ? DialogResult.Ok : DialogResult.Yes;
                    };
                    W.Call(window, "ExportLibrary");
                    // The export is expected to include the computed U-value of 0.25 for the
                    // assembly.
                    Assert.Equal(0.25, (double)JObject.Parse(File.ReadAllText(file))["materials"]["My Wall"]["uValue"]);
                    // Stone clashes with a shipped entry and is expected to be skipped; only Cork
                    // is expected to be imported.
                    File.WriteAllText(file, "{ \"materials\": { \"Stone\": { \"co2\": 1 }, \"Cork\": { \"category\": \"material\", \"co2\": 7 } } }");
                    W.Call(window, "ImportLibrary");
                    Assert.Equal("Imported 1 custom material. 1 shipped entry was skipped - the built-in set stays as it is.", messages.Last());
                    var saved = JObject.Parse(File.ReadAllText(rates))["materials"];
                    Assert.Equal(7.0, (double)saved["Cork"]["co2"]);
                    Assert.Null(saved["Stone"]);
                    // A JSON array instead of an object is expected to be refused with an error
                    // message.
                    File.WriteAllText(file, "[]");
                    W.Call(window, "ImportLibrary");
                    Assert.StartsWith("The file could not be read as a material library", messages.Last());

                    // Reset is expected to empty the user materials and to replace the open window
                    // with a new instance.
                    W.Call(window, "ResetDefaults");
                    Assert.Empty((JObject)JObject.Parse(File.ReadAllText(rates))["materials"]);
                    Assert.NotSame(window, W.Get(type, "_instance"));
                }
                finally
                {
                    // Clears the hook so later tests get the platform's default dialog behaviour.
                    EtoPlatform.DialogAnswer = null;
                    if (W.Get(type, "_instance") is Window open) W.Close(open);
                    File.Delete(file);
                }
            }
        }

        // ---- job 31: licence dialogs ----

        [Fact]
        public void LicenseDialogs_ShortKeyRefused_ActivateReturnsTrimmedKey_RetryPopupButtonsDecide()
        {
            // TestHost.Core is read only for the effect of the access; its value is discarded.
            _ = TestHost.Core;
            var dialogs = W.T("Licensing.LicenseDialogs");
            var seen = new List<string>();
            try
            {
                // Non-Dialog prompts are recorded as "message". In the dialog, " ab " is expected
                // to be refused with a message, then the padded key to be accepted and returned
                // trimmed.
                EtoPlatform.DialogAnswer = dlg =>
                {
                    if (!(dlg is Dialog d))
                    {
                        seen.Add("message");
                        return DialogResult.Ok;
                    }
                    seen.Add(d.Title);
                    var input = W.Tree(d).OfType<TextBox>().Single();
                    var activate = W.Tree(d).OfType<Button>().Single(b => b.Text == "Activate");
                    W.Type(input, " ab ");
                    W.Click(activate);
                    W.Type(input, "  KEY-123456 ");
                    W.Click(activate);
                    return DialogResult.Ok;
                };
                Assert.Equal("KEY-123456", W.Call(dialogs, "ShowLicensePopup"));
                Assert.Equal(new[] { "Facet - Activate Facet", "message" }, seen);

                // Cancelling the dialog is expected to return an empty key.
                EtoPlatform.DialogAnswer = dlg => DialogResult.Cancel;
                Assert.Equal("", W.Call(dialogs, "ShowLicensePopup"));

                // Retry popup: seats in use offer Retry; a bad key offers a new key; the dialog's own button decides.
                var outcome = Activator.CreateInstance(W.T("Licensing.ActivationOutcome"), true);
                var pressed = new Dictionary<string, string> { ["DeniedSeats"] = "Retry", ["InvalidKey"] = "Enter New Key", ["ConnectionError"] = "Cancel" };
                EtoPlatform.DialogAnswer = dlg =>
                {
                    var d = (Dialog<DialogResult>)dlg;
                    seen.Add(d.Title);
                    // The button pressed depends on the outcome's current Result, so each loop
                    // pass tests one kind.
                    W.Click(W.Tree(d).OfType<Button>().Single(b => b.Text == pressed[W.Get(outcome, "Result").ToString()]));
                    return d.Result;
                };
                foreach (var kind in pressed.Keys)
                {
                    W.Set(outcome, "Result", Enum.Parse(W.T("Licensing.ActivationResult"), kind));
                    // Only the Cancel press (for ConnectionError) is expected to return false.
                    Assert.Equal(kind != "ConnectionError", W.Call(dialogs, "ShowRetryPopup", outcome));
                }
                // Skip(2) drops the two entries from the first licence popup; the cancelled popup
                // added none.
                Assert.Equal(new[] { "Facet - Limit Reached", "Facet - Access Denied", "Facet - Access Denied" }, seen.Skip(2));
            }
            finally
            {
                EtoPlatform.DialogAnswer = null;
            }
        }

        /// <summary>
        /// Reflection and UI helpers shared by the tests: member access by name, control-tree
        /// walks, simulated input and file backup.
        /// </summary>
        private static class W
        {
            /// <summary>
            /// DeclaredOnly means each lookup sees one type only, so Get, Set and Call walk the
            /// base types themselves.
            /// </summary>
            private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

            // Facade records: two priced materials and a per-metre rail, elements of each kind, a reference area.
            public static readonly string[] Records =
            {
                "{\"type\":\"material\",\"name\":\"Brick\",\"basis\":\"m2\",\"category\":\"assembly\",\"co2\":80,\"cost\":100,\"uValue\":0.2,\"defaultThickness\":0.4}",
                "{\"type\":\"material\",\"name\":\"Glass\",\"basis\":\"m2\",\"category\":\"glazing\",\"co2\":50,\"uValue\":1.0,\"transparency\":0.8}",
                "{\"type\":\"material\",\"name\":\"Rail\",\"costPerM\":10}",
                "{\"type\":\"element\",\"name\":\"Wall\",\"material\":\"Brick\",\"volume\":8}",
                "{\"type\":\"element\",\"name\":\"Win\",\"material\":\"glass\",\"area\":5}",
                "{\"type\":\"element\",\"name\":\"Rail\",\"material\":\"Rail\",\"length\":3}",
                "{\"type\":\"element\",\"name\":\"rail\",\"length\":2}",
                "{\"type\":\"element\",\"name\":\"Ghost\",\"material\":\"Nope\",\"area\":1}",
                "{\"type\":\"quantity\",\"name\":\"Facade Area\",\"value\":50}",
                "{\"type\":\"info\",\"currency\":\" $ \"}",
            };

            // Saves a definition of the given objects; a version stamps every Facet component as saved by that version.
            public static string SaveDefinition(string path, string version, params IGH_DocumentObject[] objects)
            {
                // Any IGH_DocumentObject passed in is added to a fresh document before saving.
                var doc = new GH_Document();
                foreach (var o in objects) doc.AddObject(o, false);
                Assert.True(new GH_DocumentIO(doc).SaveQuiet(path));
                // The regex keeps each matching opening tag through group 1 and replaces the text
                // up to the next '<'. A null version leaves the file as saved.
                if (version != null)
                    File.WriteAllText(path, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(path), "(name=\"FacetSavedVersion\"[^>]*>)[^<]*", "${1}" + version));
                return path;
            }

            // Serves HTTP on 127.0.0.1 at a free port until stopped.
            public static System.Net.HttpListener Serve(Action<System.Net.HttpListenerContext> answer, out string origin)
            {
                // Binding to port 0 makes the OS pick a free port, which is read back and released
                // so HttpListener can take it.
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                origin = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var listener = new System.Net.HttpListener();
                listener.Prefixes.Add(origin + "/");
                listener.Start();
                // Requests are served one at a time in the background. Exceptions, including the
                // one GetContext raises once the listener stops, are swallowed, and the loop ends
                // when IsListening turns false.
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        try
                        {
                            var ctx = listener.GetContext();
                            answer(ctx);
                            ctx.Response.Close();
                        }
                        catch
                        {
                        }
                    }
                });
                return listener;
            }

            public static void WaitFor(Func<bool> done)
            {
                // Polls every 20 ms for up to 20 s, then asserts once more so a timeout fails the
                // test.
                var until = DateTime.UtcNow.AddSeconds(20);
                while (!done() && DateTime.UtcNow < until) System.Threading.Thread.Sleep(20);
                Assert.True(done(), "timed out");
            }

            // What the plug-in writes to the command line while the action runs.
            public static string Output(Action action, bool echo = false)
            {
                var old = Console.Out;
                var capture = new StringWriter();
                // The writer is synchronized because output may come from other threads while the
                // action runs.
                Console.SetOut(TextWriter.Synchronized(capture));
                try { action(); }
                catch (Exception ex) when (echo) { throw new Exception(capture.ToString(), ex); }
                finally { Console.SetOut(old); }
                return capture.ToString();
            }

            // A "Bake Preview" cluster whose Material input is fed by the list, whose Geometry input holds the geometry and whose
            // ObjectColor input is fed by a swatch.
            public static GH_Cluster BakePreview(GH_Document doc, GH_ValueList list, GeometryBase geometry)
            {
                var inner = new GH_Document();
                var material = new GH_ClusterInputHook { NickName = "Material" };
                var shape = new GH_ClusterInputHook { NickName = "Geometry" };
                var colour = new GH_ClusterInputHook { NickName = "ObjectColor" };
                // Pivots spread the hooks vertically; the wiring below treats the inputs as
                // Material, Geometry and ObjectColor, in that order.
                shape.Attributes.Pivot = new System.Drawing.PointF(0, 50);
                colour.Attributes.Pivot = new System.Drawing.PointF(0, 100);
                inner.AddObject(material, false);
                inner.AddObject(shape, false);
                inner.AddObject(colour, false);
                var cluster = new GH_Cluster { NickName = "Bake Preview" };
                cluster.CreateFromDocument(inner);
                var source = new Param_Geometry();
                source.SetPersistentData(geometry);
                var swatch = new GH_ColourSwatch();
                foreach (var o in new IGH_DocumentObject[] { list, source, swatch, cluster }) doc.AddObject(o, false);
                cluster.Params.Input[0].AddSource(list);
                cluster.Params.Input[1].AddSource(source);
                cluster.Params.Input[2].AddSource(swatch);
                // Solves the document so the cluster has run once the caller gets it.
                doc.NewSolution(true);
                return cluster;
            }

            // The first surface of the Solar panel's last result for the period on screen.
            public static Facet.Solar.Analysis.SurfaceResult Surface(RhinoPropertySync.Solar.SolarPanel panel)
            {
                // Reads the panel's private result and current period; Single throws unless that
                // period holds exactly one surface.
                var result = (Facet.Solar.Analysis.SolarAnalysisResult)Get(panel, "_result");
                return result.Get((string)Get(panel, "_currentPeriod")).Surfaces.Single();
            }

            /// <summary>
            /// throwOnError is true, so a wrong name fails with TypeLoadException instead of
            /// returning null.
            /// </summary>
            public static Type T(string name) => typeof(Facet.FacetPlugin).Assembly.GetType("RhinoPropertySync." + name, true);

            public static string AppPath(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Facet", name);

            /// <summary>
            /// Test data files are looked up in a "data" folder next to the test assembly.
            /// </summary>
            public static string DataPath(string name) => Path.Combine(Path.GetDirectoryName(typeof(W).Assembly.Location), "data", name);

            // Writes a file and moves its stamp on, so stamp-driven reloads see the change.
            public static void Write(string path, string text)
            {
                var before = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                File.WriteAllText(path, text);
                // The stamp is set 2 s past the later of the old stamp and now, so back-to-back
                // writes still move forward: a first write gets now + 2 s, a second at the same
                // instant gets now + 4 s.
                File.SetLastWriteTimeUtc(path, (before > DateTime.UtcNow ? before : DateTime.UtcNow).AddSeconds(2));
            }

            public static object Get(object target, string name)
            {
                // A Type target selects static members (instance null); properties are tried
                // before fields at each level. A null target throws before the loop.
                for (var t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
                {
                    var o = target is Type ? null : target;
                    var p = t.GetProperty(name, All);
                    if (p != null) return p.GetValue(o);
                    var f = t.GetField(name, All);
                    if (f != null) return f.GetValue(o);
                }
                throw new MissingMemberException(name);
            }

            public static void Set(object target, string name, object value)
            {
                // Same lookup order as Get: static members for a Type target, properties before
                // fields, then base types.
                for (var t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
                {
                    var o = target is Type ? null : target;
                    var p = t.GetProperty(name, All);
                    if (p != null) { p.SetValue(o, value); return; }
                    var f = t.GetField(name, All);
                    if (f != null) { f.SetValue(o, value); return; }
                }
                throw new MissingMemberException(name);
            }

            public static object Call(object target, string name, params object[] args)
            {
                for (var t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
                {
                    // A method matches on name, parameter count, and each argument being null or
                    // an instance of its parameter type. The first match on the most derived type
                    // wins.
                    var m = t.GetMethods(All).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length
                        && x.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok));
                    if (m == null) continue;
                    try { return m.Invoke(target is Type ? null : target, args); }
                    catch (TargetInvocationException ex) { throw ex.InnerException; }
                }
                throw new MissingMethodException(name);
            }

            public static Dictionary<string, object> Materials(object model)
            {
                var d = (System.Collections.IDictionary)Get(model, "Materials");
                // Copies the dictionary with case-insensitive keys, so ToDictionary throws if two
                // keys differ only in case.
                return d.Keys.Cast<string>().ToDictionary(k => k, k => d[k], StringComparer.OrdinalIgnoreCase);
            }

            // Runs a registered command as the command line does and returns its result.
            public static Rhino.Commands.Result RunCommand(string name)
            {
                // Creates one instance of each non-abstract command type to compare English names;
                // Single fails unless exactly one matches. The static Instance is then used.
                var command = (Rhino.Commands.Command)Get(typeof(Facet.FacetPlugin).Assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(Rhino.Commands.Command))
                    && !t.IsAbstract && ((Rhino.Commands.Command)Activator.CreateInstance(t)).EnglishName == name), "Instance");
                // RunCommand is protected, so it is invoked through reflection on TestHost.Doc in
                // interactive mode.
                return (Rhino.Commands.Result)Call(command, "RunCommand", TestHost.Doc, Rhino.Commands.RunMode.Interactive);
            }

            /// <summary>
            /// Calls a protected On… handler with EventArgs.Empty, so it only matches handlers
            /// whose parameter accepts a plain EventArgs.
            /// </summary>
            public static void Raise(Control control, string method) => Call(control, method, EventArgs.Empty);

            public static void Type(TextBox box, string text)
            {
                // OnTextChanged is raised explicitly after setting Text, so change handlers run as
                // if the user had typed.
                box.Text = text;
                Raise(box, "OnTextChanged");
            }

            public static void Click(Control control)
            {
                // Buttons are clicked directly; any other control gets mouse enter, down and up at
                // (2, 2) with the primary button.
                if (control is Button button)
                {
                    button.PerformClick();
                    return;
                }
                var args = new MouseEventArgs(MouseButtons.Primary, Keys.None, new PointF(2, 2));
                Call(control, "OnMouseEnter", args);
                Call(control, "OnMouseDown", args);
                Call(control, "OnMouseUp", args);
            }

            // Closes a window as a user does; the platform raises Closing, then Closed.
            public static void Close(Window window) => window.Close();

            public static IEnumerable<Control> Tree(Control root)
            {
                // Depth-first and root first; a null root yields nothing.
                if (root == null) yield break;
                yield return root;
                IEnumerable<Control> kids = Enumerable.Empty<Control>();
                // DynamicLayout rows are walked through Dynamic; other containers through
                // Controls. The child list is copied before the walk descends.
                if (root is DynamicLayout dynamic)
                    kids = dynamic.Rows.SelectMany(Dynamic);
                else if (root is Eto.Forms.Container container)
                    kids = container.Controls;
                foreach (var kid in kids.ToList())
                    foreach (var c in Tree(kid))
                        yield return c;
            }

            private static IEnumerable<Control> Dynamic(DynamicRow row)
            {
                foreach (var item in row.Items)
                {
                    // DynamicControl items yield their control, which Tree then descends into;
                    // nested DynamicTable rows are flattened recursively; other items are skipped.
                    if (item is DynamicControl dc && dc.Control != null) yield return dc.Control;
                    else if (item is DynamicTable table) foreach (var c in table.Rows.SelectMany(Dynamic)) yield return c;
                }
            }

            // Backs up files of the user's Facet folder and puts them back (or removes them) afterwards.
            public sealed class Files : IDisposable
            {
                /// <summary>
                /// Maps each full path to its earlier bytes, or null when the file did not exist.
                /// </summary>
                private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();

                public Files(params string[] names)
                {
                    _ = TestHost.Core;
                    // AppPath("x") is used only to get the Facet folder, which is created so later
                    // writes do not fail.
                    Directory.CreateDirectory(Path.GetDirectoryName(AppPath("x")));
                    foreach (var n in names)
                        _saved[AppPath(n)] = File.Exists(AppPath(n)) ? File.ReadAllBytes(AppPath(n)) : null;
                }

                public void Dispose()
                {
                    foreach (var kv in _saved)
                    {
                        // Files absent at the start are deleted; File.Delete does not throw when
                        // the file is already gone.
                        if (kv.Value == null) File.Delete(kv.Key);
                        else File.WriteAllBytes(kv.Key, kv.Value);
                    }
                }
            }
        }
    }
}
