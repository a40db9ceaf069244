/*
 * Runs the plug-in's Rhino commands through RhinoApp.RunScript and checks what they print, the
 * windows and panels they leave open, and the files they write. The static Cmd helper captures
 * Console.Out for each run. It also reads private single-instance fields and internal types by
 * reflection, and builds Grasshopper documents from measured wall geometry. Each test sets up host
 * state such as the selection, files on disk, licensing or the canvas document, then runs one or
 * more commands and asserts on the results. Every test shares the one host, so each restores what
 * it changed in a finally block for the tests after it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Facet.Tests.Support;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using RhinoPropertySync;
using Xunit;
using PointF = Eto.Drawing.PointF;
using Ui = Facet.Tests.Panels.FacetPanelTests.Ui;

namespace Facet.Tests.Plugin
{
    /// <summary>File-local helpers: commands run as the start runs them, with the command line captured.</summary>
    internal static class Cmd
    {
        /// <summary>
        /// Covers public and private, static and instance members together, so the same flags serve
        /// the reflected fields, properties and methods used throughout these tests.
        /// </summary>
        public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Swaps Console.Out for a StringWriter while the script runs and returns the captured
        /// text. ok is RunScript's own result, with echo off; the report test shows a cancelled
        /// dialog gives false.
        /// </summary>
        public static string Run(string name, out bool ok)
        {
            // Reads TestHost.Core and throws the value away, so whatever that property sets up is
            // in place before the command runs.
            _ = TestHost.Core;
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // The finally block puts the old writer back even if RunScript throws, so later
            // console output is not lost into this run's buffer.
            try { ok = RhinoApp.RunScript(name, false); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        /// <summary>
        /// Names are resolved inside the RhinoPropertySync namespace of the plug-in assembly, so
        /// T("FacadeRateLibrary") looks up "RhinoPropertySync.FacadeRateLibrary". The true argument
        /// makes an unknown name throw rather than return null.
        /// </summary>
        public static Type T(string name) => typeof(Facet.FacetPlugin).Assembly.GetType("RhinoPropertySync." + name, true);

        /// <summary>
        /// Takes either a Type, to read a static field, or an object, to read an instance field of
        /// that object's runtime type.
        /// </summary>
        public static object Get(object target, string field)
        {
            var type = target as Type ?? target.GetType();
            // A Type target passes null as the instance, which is how static fields are read. A
            // field name that does not exist makes GetField return null, and the GetValue call
            // then throws.
            return type.GetField(field, Any).GetValue(target is Type ? null : target);
        }

        /// <summary>The window the command keeps as its single instance.</summary>
        public static Form Window(string type) => (Form)Get(T(type), "_instance");

        /// <summary>Closes the window as a user does; the platform raises Closing and Closed.</summary>
        public static void Close(Window w) => w?.Close();

        /// <summary>
        /// Builds a flat rectangle in the y = 0 plane, running from x0 to x1 and standing up to
        /// height. Its area is (x1 - x0) * height, so Wall(0, 2, 3) gives 6 and Wall(5, 6, 4) gives
        /// 4.
        /// </summary>
        public static Brep Wall(double x0, double x1, double height) =>
            Brep.CreateFromCornerPoints(new Point3d(x0, 0, 0), new Point3d(x1, 0, 0), new Point3d(x1, 0, height), new Point3d(x0, 0, height), 0.001);

        /// <summary>A definition with one Facet Element "Wall" of built-in "Timber" measuring a 2 x 3 and a 1 x 4 wall, solved licensed.</summary>
        public static GH_Document FacadeDocument(string description)
        {
            // The document that TestHost.NewDocument returns is the one the quantities and report
            // commands later read.
            var doc = TestHost.NewDocument();
            // The report test shows this text becoming the PDF title and, with "/" replaced by
            // "-", the offered file name.
            doc.Properties.Description = description;
            var element = new FacetElementComponent();
            // The component is added before its inputs are filled. Inputs 0, 1 and 2 take the
            // geometry, the element name and the material, in that order.
            doc.AddObject(element, false);
            ((Param_Geometry)element.Params.Input[0]).PersistentData.Append(new GH_Brep(Wall(0, 2, 3)));
            ((Param_Geometry)element.Params.Input[0]).PersistentData.Append(new GH_Brep(Wall(5, 6, 4)));
            ((Param_String)element.Params.Input[1]).PersistentData.Append(new GH_String("Wall"));
            ((Param_String)element.Params.Input[2]).SetPersistentData("Timber");
            // The solve runs inside a Licensed scope, which is disposed as soon as the solve
            // returns. The two walls then total 6 + 4 = 10 of Timber.
            using (new Licensed()) doc.NewSolution(true);
            return doc;
        }

        /// <summary>
        /// The active canvas is detached first so it no longer shows a document that has been
        /// removed from the server. Canvases showing other documents are left alone.
        /// </summary>
        public static void Drop(GH_Document doc)
        {
            if (Instances.ActiveCanvas.Document == doc) Instances.ActiveCanvas.Document = null;
            Instances.DocumentServer.RemoveDocument(doc);
        }
    }

    /// <summary>
    /// Each fact drives commands by name through Cmd.Run against the shared host, then checks the
    /// output text, the window or panel state, and any files written.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void Facet_FacadeController_ShowTheFloatingWindowWithItsTitleBar()
        {
            // Any window left open by an earlier test is closed, so this run has to build a fresh
            // one. Close tolerates null through the ?. operator.
            Cmd.Close(Cmd.Window("FacadeControllerWindow"));
            // Closing every toolbar file named Facet lets the assertion below show that the
            // command reopens it.
            foreach (var f in RhinoApp.ToolbarFiles.Where(f => f.Name == "Facet")) f.Close(false);
            // The docked panel's static status instance is saved so the finally block can write it
            // back.
            var status = typeof(MainDockablePanel).GetField("_statusInstance", Cmd.Any);
            var docked = status.GetValue(null);
            // The toolbar button's macro in Facet.rui.
            Cmd.Run("! _Facet", out bool ok);
            // The command keeps its window in the private static _instance field, and that field
            // is read here.
            var window = Cmd.Window("FacadeControllerWindow");
            try
            {
                Assert.True(ok);
                Assert.Equal("Facet", window.Title);
                Assert.Equal(WindowStyle.None, window.WindowStyle);
                // Row 0 of the content holds the custom title bar and row 1 hosts the panel.
                var rows = ((TableLayout)window.Content).Rows;
                var bar = (TableLayout)rows[0].Cells[0].Control;
                // 36 is also the client height after shading, because a shaded window shows only
                // this bar.
                Assert.Equal(36, bar.Height);
                Assert.Equal("Facet", ((Label)bar.Rows[0].Cells[1].Control).Text);
                // Cell 1 holds the title label and the cells from index 2 on hold the three drawn
                // buttons. Their use below shows the order: shade, minimize, close.
                var buttons = bar.Rows[0].Cells.Skip(2).Select(c => c.Control).OfType<Drawable>().ToList();
                Assert.Equal(3, buttons.Count);
                var panel = Assert.IsType<MainDockablePanel>(rows[1].Cells[0].Control);
                // "Facet" restores the toolbar before it opens the window.
                Assert.Contains(RhinoApp.ToolbarFiles, f => f.Name == "Facet");
                // The second command name must reuse the same single instance rather than build
                // another window.
                Cmd.Run("FacadeController", out ok);
                Assert.True(ok);
                Assert.Same(window, Cmd.Window("FacadeControllerWindow"));

                // The title bar shades the window to its bar, a double click restores it, then minimize and close.
                int height = window.ClientSize.Height;
                // Clicking shade cuts the client height to the 36 of the bar and hides the panel.
                // The height saved just above is what the double click must restore.
                Ui.Click(buttons[0]);
                Assert.Equal(36, window.ClientSize.Height);
                Assert.False(panel.Visible);
                // The protected handler is invoked directly, with a point inside the bar, because
                // no real mouse input is available.
                Ui.Call(bar, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Primary, Keys.None, new PointF(2, 2)));
                Assert.Equal(height, window.ClientSize.Height);
                Assert.True(panel.Visible);
                Ui.Click(buttons[1]);
                Assert.Equal(WindowState.Minimized, window.WindowState);
                // Closing through the close button clears _instance, so the next "Facet" run
                // builds a new window.
                Ui.Click(buttons[2]);
                Assert.Null(Cmd.Window("FacadeControllerWindow"));
                Cmd.Run("Facet", out ok);
                Assert.NotSame(window, Cmd.Window("FacadeControllerWindow"));
            }
            finally
            {
                // This cleanup runs even if an assertion failed; the check after the finally block
                // confirms it cleared the instance.
                Cmd.Close(Cmd.Window("FacadeControllerWindow"));
                // The hosted panel took the status line when it was built; the docked panel gets it back.
                status.SetValue(null, docked);
            }
            Assert.Null(Cmd.Window("FacadeControllerWindow"));
        }

        [Fact]
        public void FacadeControllerDockable_OpensTheDockablePanel()
        {
            _ = TestHost.Core;
            // The panel is closed first so that the visibility check below can only pass if the
            // command opened it.
            Rhino.UI.Panels.ClosePanel(MainDockablePanel.PanelId);
            Cmd.Run("FacadeControllerDockable", out bool ok);
            Assert.True(ok);
            Assert.True(Rhino.UI.Panels.IsPanelVisible(MainDockablePanel.PanelId));
        }

        [Fact]
        public void AddSurface_RemoveSurface_LinkAndUnlinkTheSelectedSurfaces()
        {
            // A new Grasshopper document is created for the duration of the test and dropped in
            // the finally block.
            var gh = TestHost.NewDocument();
            var rhino = TestHost.Doc;
            var wall = rhino.Objects.Add(Cmd.Wall(0, 2, 3), null);
            // A flat square at z = 0, which the command treats as a surface that faces up or down.
            var floor = rhino.Objects.Add(Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0), 0.001), null);
            var line = rhino.Objects.AddLine(new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)), null);
            // A closed box, which the test expects the command to pass over.
            var box = rhino.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(1, 1, 1))), null);
            var ids = new[] { wall, floor, line, box };
            try
            {
                // The wall gets a "Spacing" user string before linking, so the test can check that
                // linking keeps existing values while the keys it owns stay empty.
                var attributes = rhino.Objects.FindId(wall).Attributes.Duplicate();
                attributes.SetUserString("Spacing", "3");
                rhino.Objects.ModifyAttributes(wall, attributes, false);
                // With nothing selected, the first run must neither link anything nor print
                // anything.
                rhino.Objects.UnselectAll();

                // Nothing selected: nothing is linked and nothing is said.
                Assert.Equal("", Cmd.Run("FacetAddSurface", out _));
                Assert.NotEqual("GH_Facet Facade", rhino.Objects.FindId(wall).Attributes.Name);

                // All four objects are selected, and only the wall and the floor qualify.
                rhino.Objects.Select(ids);
                string said = Cmd.Run("FacetAddSurface", out bool ok);
                Assert.True(ok);
                Assert.Contains("Successfully linked 2 surface/extrusion(s).", said);
                // The floor is the one linked surface that faces up or down.
                Assert.Contains("Facet: 1 of the linked surface(s) face up or down.", said);
                foreach (var id in new[] { wall, floor })
                {
                    var a = rhino.Objects.FindId(id).Attributes;
                    Assert.Equal("GH_Facet Facade", a.Name);
                    // Linking sets the wire density to 0, and unlinking sets it back to -1, as
                    // checked further down.
                    Assert.Equal(0, a.WireDensity);
                    foreach (var key in new[] { "FlipDirection", "FloorStack", "Header Height", "Parapet/Sill Height" })
                        Assert.Equal("", a.GetUserString(key));
                    Assert.Equal(id == wall ? "3" : "", a.GetUserString("Spacing"));
                }
                // The curve and the closed box are not facade surfaces.
                Assert.All(new[] { line, box }, id => Assert.NotEqual("GH_Facet Facade", rhino.Objects.FindId(id).Attributes.Name));
                // After the command, only the two linked objects remain selected. They are ordered
                // by their place in ids so the comparison does not depend on the selection order.
                Assert.Equal(new[] { wall, floor }, rhino.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(i => Array.IndexOf(ids, i)));
                // The plug-in's properties page shows for the linked selection.
                Assert.Contains(TestHost.Core.UpdatePropertiesPages(), p => p.EnglishPageTitle == "Facet Facade");

                // All four objects are selected again; only the two linked ones count as removed.
                rhino.Objects.Select(ids);
                said = Cmd.Run("FacetRemoveSurface", out ok);
                Assert.True(ok);
                Assert.Contains("Successfully unlinked 2 surface(s).", said);
                Assert.All(new[] { wall, floor }, id => Assert.Equal("", rhino.Objects.FindId(id).Attributes.Name));
                Assert.Equal(-1, rhino.Objects.FindId(wall).Attributes.WireDensity);
                Assert.DoesNotContain(TestHost.Core.UpdatePropertiesPages(), p => p.EnglishPageTitle == "Facet Facade");
                // Unlinked surfaces are no longer Facet's: a second removal changes nothing.
                Assert.Equal("", Cmd.Run("FacetRemoveSurface", out _));
            }
            finally
            {
                // The objects are deleted quietly whatever happened above, so later tests start
                // with an empty Rhino document.
                foreach (var id in ids) rhino.Objects.Delete(id, true);
                Cmd.Drop(gh);
            }
        }

        [Fact]
        public void AddSurface_NamesAfterTheReferenceFacadesPlainFilter_AWildcardKeepsTheDefault()
        {
            var gh = TestHost.NewDocument();
            // The reference component's name input is what the link command takes as the surface
            // name.
            var reference = new ReferenceFacadeComponent();
            gh.AddObject(reference, false);
            var rhino = TestHost.Doc;
            var id = rhino.Objects.Add(Cmd.Wall(0, 2, 3), null);
            try
            {
                // A plain filter is trimmed and used as the name: " North Facade " becomes "North
                // Facade". A filter with a wildcard leaves the default "GH_Facet Facade".
                foreach (var (filter, linked) in new[] { (" North Facade ", "North Facade"), ("North*", "GH_Facet Facade") })
                {
                    var name = (Param_String)reference.Params.Input[0];
                    name.PersistentData.Clear();
                    name.PersistentData.Append(new GH_String(filter));
                    // The document is re-solved after each change to the input, so the command
                    // sees the new filter.
                    using (new Licensed()) gh.NewSolution(true);
                    rhino.Objects.UnselectAll();
                    rhino.Objects.Select(id);
                    Cmd.Run("FacetAddSurface", out _);
                    Assert.Equal(linked, rhino.Objects.FindId(id).Attributes.Name);
                    // Each pass unlinks again, so the next filter starts from an unnamed wall.
                    Cmd.Run("FacetRemoveSurface", out _);
                    Assert.Equal("", rhino.Objects.FindId(id).Attributes.Name);
                }
            }
            finally
            {
                rhino.Objects.Delete(id, true);
                gh.RemoveObject(reference, false);
                Cmd.Drop(gh);
            }
        }

        [Fact]
        public void FacetGallery_FacetLaunchGallery_OpenTheGalleryWindow()
        {
            // A gallery window left open by an earlier test is closed first, so this run starts
            // from no window.
            Cmd.Close(Cmd.Window("GalleryWindow"));
            Cmd.Run("FacetGallery", out bool ok);
            var window = Cmd.Window("GalleryWindow");
            try
            {
                Assert.True(ok);
                Assert.Equal("Facade Gallery", window.Title);
                // Unlicensed, the gallery opens on the trial page.
                Assert.Equal("https://gallery.example/start-trial/?app=1", ((WebView)window.Content).Url.ToString());
                // The window is minimized to show that the second command brings back the same
                // window in its normal state rather than building another.
                window.WindowState = WindowState.Minimized;
                Cmd.Run("FacetLaunchGallery", out ok);
                Assert.True(ok);
                Assert.Same(window, Cmd.Window("GalleryWindow"));
                Assert.Equal(WindowState.Normal, window.WindowState);
                // The window is closed so that the licensed run builds a new one whose page
                // reflects the license.
                Cmd.Close(window);
                using (new Licensed()) Cmd.Run("FacetLaunchGallery", out ok);
                window = Cmd.Window("GalleryWindow");
                Assert.Equal("https://gallery.example/facade-library/?app=1", ((WebView)window.Content).Url.ToString());
            }
            finally { Cmd.Close(window); }
        }

        [Fact]
        public void FacetMaterials_OpensTheMaterialsWindow_UserEntriesAfterTheBuiltIns()
        {
            // The rates path comes from a property of the library type that may be non-public, so
            // it is read by reflection.
            string path = (string)Cmd.T("FacadeRateLibrary").GetProperty("RatesFilePath", Cmd.Any).GetValue(null);
            // A null value records that no file existed before the test, and the finally block
            // then deletes the file instead of rewriting it.
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // One user material is written so the window's list ends with it, after the built-in
            // entries.
            File.WriteAllText(path, "{ \"currency\": \"€\", \"materials\": { \"Test Cork\": { \"category\": \"material\", \"co2\": 5 } } }");
            try
            {
                Cmd.Run("FacetMaterials", out bool ok);
                var window = Cmd.Window("FacetMaterialsWindow");
                Assert.True(ok);
                Assert.Equal("Facet Materials", window.Title);
                var names = (System.Collections.Generic.List<string>)Cmd.Get(window, "_names");
                // Built-in entries come first, so the list begins with a built-in assembly and
                // ends with the user entry.
                Assert.Equal("Assembly Concrete + Insulation - Finished", names[0]);
                Assert.Equal("Test Cork", names.Last());
                // The first row is selected when the window opens.
                Assert.Equal(0, ((GridView)Cmd.Get(window, "_list")).SelectedRow);

                // A file that does not parse opens nothing and says so.
                File.WriteAllText(path, "{ \"materials\": ");
                string said = Cmd.Run("FacetMaterials", out ok);
                Assert.Contains("Facet: rates.json could not be parsed", said);
                // After the failed parse the command holds no window in _instance.
                Assert.Null(Cmd.Window("FacetMaterialsWindow"));
            }
            finally
            {
                Cmd.Close(Cmd.Window("FacetMaterialsWindow"));
                // The user's rates file is put back, or removed if there was none before.
                if (saved == null) File.Delete(path); else File.WriteAllText(path, saved);
            }
        }

        [Fact]
        public void FacetSettings_OpensTheSettingsWindowOnGeneral_ASecondRunBuildsAFreshOne()
        {
            Cmd.Run("FacetSettings", out bool ok);
            var first = Cmd.Window("FacetSettingsWindow");
            // Unlike the debug window, the settings command builds a new window on each run.
            Cmd.Run("FacetSettings", out ok);
            var window = Cmd.Window("FacetSettingsWindow");
            try
            {
                Assert.True(ok);
                Assert.NotSame(first, window);
                Assert.Equal("Facet Settings", window.Title);
                // The window opens on the General tab, and its content host shows the general
                // pane.
                Assert.Equal("General", Cmd.Get(window, "_selectedTab"));
                Assert.Same(Cmd.Get(window, "_generalPane"), ((Panel)Cmd.Get(window, "_contentHost")).Content);
            }
            finally { Cmd.Close(window); }
        }

        [Fact]
        public void FacetDebug_ShowsTheDebugLog()
        {
            // A unique marker ensures the assertion cannot match a line logged by an earlier test.
            string marker = "marker " + Guid.NewGuid();
            // The static Log method is called with a category and a message. The window shows that
            // pair as "[category] message".
            Cmd.T("FacetDebugLog").GetMethod("Log", Cmd.Any).Invoke(null, new object[] { "CommandTests", marker });
            Cmd.Run("FacetDebug", out bool ok);
            var window = Cmd.Window("FacetDebugWindow");
            try
            {
                Assert.True(ok);
                Assert.Equal("Facet Debug", window.Title);
                Assert.Contains("[CommandTests] " + marker, ((TextArea)Cmd.Get(window, "_text")).Text);
                // A second run reuses the open debug window.
                Cmd.Run("FacetDebug", out ok);
                Assert.Same(window, Cmd.Window("FacetDebugWindow"));
            }
            finally { Cmd.Close(window); }
        }

        [Fact]
        public void FacetQuantities_ShowsTheTotalsOfTheElementRecords()
        {
            // This document comes from FacadeDocument, which holds two walls measuring 6 and 4.
            var doc = Cmd.FacadeDocument("Facet - North Wing");
            try
            {
                Cmd.Run("FacetQuantities", out bool ok);
                var window = Cmd.Window("FacadeQuantitiesWindow");
                Assert.True(ok);
                Assert.Equal("Facade Quantities", window.Title);
                // Both pieces merge into the element "Wall": 2 x 3 + 1 x 4 = 10 m² of Timber (15 kg CO2 per m²) = 150 kg.
                var rows = ((IList)Cmd.Get(window, "_rows")).Cast<object>()
                    .Select(r => string.Join("|", new[] { "Element", "Quantity", "Unit", "Co2" }.Select(p => r.GetType().GetProperty(p).GetValue(r)))).ToList();
                Assert.Equal(new[] { "CLADDING & MATERIALS|||", "Wall|10|m²|150", "TOTAL|||150" }, rows);
                Cmd.Close(window);
            }
            finally { Cmd.Drop(doc); }
        }

        [Fact]
        public void FacetQuantities_FacetReport_NoScriptOrNoFacadeData_SayWhyAndShowNothing()
        {
            _ = TestHost.Core;
            // Loading the editor gives Instances.ActiveCanvas a canvas whose document can be
            // detached.
            new Grasshopper.Plugin.GH_RhinoScriptInterface().LoadEditor();
            var canvas = Instances.ActiveCanvas;
            var previous = canvas.Document;
            // With no document on the canvas, both commands report that there is no active script.
            canvas.Document = null;
            try
            {
                foreach (var name in new[] { "FacetQuantities", "FacetReport" })
                    Assert.Contains("Facet: no active Grasshopper script - launch a facade script first.", Cmd.Run(name, out _));
            }
            finally { canvas.Document = previous; }
            // A new, empty document is active but holds no facade components, so the commands find
            // nothing to read.
            var empty = TestHost.NewDocument();
            try
            {
                Cmd.Close(Cmd.Window("FacadeQuantitiesWindow"));
                Assert.Contains("the active script publishes no facade data", Cmd.Run("FacetQuantities", out _));
                // When the command finds no data it leaves no quantities window behind.
                Assert.Null(Cmd.Window("FacadeQuantitiesWindow"));
                Assert.Contains("publishes no facade data - nothing to report.", Cmd.Run("FacetReport", out _));
            }
            finally { Cmd.Drop(empty); }
        }

        [Fact]
        public void FacetReport_WritesTheThermalSheetPdfToTheChosenFile_CancelWritesNothing()
        {
            // The "/" in the description tests how the file name and the PDF title treat it
            // differently.
            var doc = Cmd.FacadeDocument("Facet - North/Wing");
            string dir = Path.Combine(Path.GetTempPath(), "facet-report-" + Guid.NewGuid().ToString("N"));
            string pdf = Path.Combine(dir, "sheet.pdf");
            Directory.CreateDirectory(dir);
            string offered = null;
            try
            {
                // Dismissed dialog: Cancel, no file.
                Cmd.Run("FacetReport", out bool ok);
                // With no DialogAnswer hook set, the save dialog is dismissed. The command then
                // returns false and writes no file.
                Assert.False(ok);
                Assert.Empty(Directory.GetFiles(dir));

                // The hook answers the next dialog. It records the file name the command offered,
                // points the dialog at the temp file, and returns Ok.
                EtoPlatform.DialogAnswer = dlg =>
                {
                    var save = (SaveFileDialog)dlg;
                    offered = save.FileName;
                    save.FileName = pdf;
                    return DialogResult.Ok;
                };
                string said = Cmd.Run("FacetReport", out ok);
                Assert.True(ok);
                // The "/" in the description becomes "-" in the offered file name, while the PDF
                // title keeps it.
                Assert.Equal("Facet Thermal Sheet - North-Wing.pdf", offered);
                Assert.Contains("Facet: thermal sheet saved to " + pdf + ".", said);
                // A PDF file begins with the "%PDF" header.
                Assert.Equal("%PDF", new string(File.ReadAllText(pdf).Take(4).ToArray()));
                using (var read = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                {
                    Assert.Equal(1, read.PageCount);
                    Assert.Equal("Facet Thermal Sheet - North/Wing", read.Info.Title);
                    // 595 points is the width of an A4 page; a precision of 0 compares the rounded
                    // values.
                    Assert.Equal(595, read.Pages[0].Width.Point, 0);
                }
            }
            finally
            {
                // The hook is cleared so dialogs in later tests are dismissed again.
                EtoPlatform.DialogAnswer = null;
                Directory.Delete(dir, true);
                Cmd.Drop(doc);
            }
        }

        [Fact]
        public void FacetSolar_RefusesUnlicensed_LicensedOpensTheSolarPanel()
        {
            _ = TestHost.Core;
            // The panel is closed first so the checks below reflect only what each run did.
            Rhino.UI.Panels.ClosePanel(RhinoPropertySync.Solar.SolarPanel.PanelId);
            var type = typeof(Facet.FacetPlugin).Assembly.GetType("RhinoPropertySync.Licensing.LicenseManager", true);
            var manager = type.GetField("Instance", Cmd.Any).GetValue(null);
            // Three private fields of the license manager singleton are saved and written back
            // afterwards, so whatever the refused run records there does not carry into later
            // tests.
            var kept = new[] { "_state", "_promptedThisWave", "_lastAttemptUtc" }.ToDictionary(f => f, f => Cmd.Get(manager, f));
            try
            {
                string said = Cmd.Run("FacetSolar", out bool ok);
                // Without a license the command fails, prints the license message and opens
                // nothing.
                Assert.False(ok);
                Assert.Contains("Facet license required.", said);
                Assert.False(Rhino.UI.Panels.IsPanelVisible(RhinoPropertySync.Solar.SolarPanel.PanelId));
            }
            finally
            {
                foreach (var kv in kept) manager.GetType().GetField(kv.Key, Cmd.Any).SetValue(manager, kv.Value);
            }
            // Inside a Licensed scope the same command succeeds.
            using (new Licensed())
            {
                Cmd.Run("FacetSolar", out bool ok);
                Assert.True(ok);
            }
            Assert.True(Rhino.UI.Panels.IsPanelVisible(RhinoPropertySync.Solar.SolarPanel.PanelId));
            // The panel is closed so later tests do not inherit it.
            Rhino.UI.Panels.ClosePanel(RhinoPropertySync.Solar.SolarPanel.PanelId);
        }

        [Fact]
        public void FacetRestoreToolbar_OpensFacetRui_ClosesAnOlderCopyAndShowsIt()
        {
            _ = TestHost.Core;
            // The installed toolbar file sits beside the plug-in assembly.
            string shipped = Path.Combine(Path.GetDirectoryName(typeof(Facet.FacetPlugin).Assembly.Location), "Facet.rui");
            // The copy keeps the file name Facet.rui but lives in a unique temporary folder, so it
            // opens under the same toolbar name from another path.
            string older = Path.Combine(Path.GetTempPath(), "facet-old-" + Guid.NewGuid().ToString("N"), "Facet.rui");
            Directory.CreateDirectory(Path.GetDirectoryName(older));
            File.Copy(shipped, older);
            try
            {
                // Every toolbar named Facet is closed first, so the older copy is the only one
                // open when the command runs.
                foreach (var f in RhinoApp.ToolbarFiles.Where(f => f.Name == "Facet")) f.Close(false);
                Assert.NotNull(RhinoApp.ToolbarFiles.Open(older));
                string said = Cmd.Run("FacetRestoreToolbar", out bool ok);
                Assert.True(ok);
                Assert.Contains("Facet: switched the toolbar to the installed version (1 older copy closed).", said);
                Assert.Contains("Facet: toolbar restored.", said);
                // Afterwards exactly one toolbar named Facet is open, loaded from the installed
                // path. GetFullPath normalises both sides of the comparison.
                Assert.Equal(new[] { Path.GetFullPath(shipped) }, RhinoApp.ToolbarFiles.Where(f => f.Name == "Facet").Select(f => Path.GetFullPath(f.Path)));
            }
            finally { Directory.Delete(Path.GetDirectoryName(older), true); }
        }

        [Fact]
        public void FacetUnlockCanvas_TurnsSolutionsBackOnAndClearsAStuckCanvas()
        {
            var doc = TestHost.NewDocument();
            // A text parameter holding "x" gives the document something whose output shows that it
            // was solved again.
            var text = new Param_String();
            text.PersistentData.Append(new GH_String("x"));
            doc.AddObject(text, false);
            var canvas = Instances.ActiveCanvas;
            try
            {
                GH_Document.EnableSolutions = false;
                canvas.ActiveInteraction = new object();
                doc.Enabled = false;
                // The count is taken after disabling this document, so it includes it. If this
                // were the only disabled document the command would report 2 + 1 = 3 states.
                int disabled = Instances.DocumentServer.Count(d => !d.Enabled);
                string said = Cmd.Run("FacetUnlockCanvas", out bool ok);
                Assert.True(ok);
                Assert.Contains("FacetUnlockCanvas: re-enabled GH solutions (were OFF).", said);
                Assert.Contains("FacetUnlockCanvas: cleared a stuck canvas interaction.", said);
                // Solutions, the interaction, and each disabled document (this one among them).
                Assert.Contains("FacetUnlockCanvas: reset " + (2 + disabled) + " stuck state(s).", said);
                Assert.True(GH_Document.EnableSolutions);
                Assert.Null(canvas.ActiveInteraction);
                Assert.All(Instances.DocumentServer, d => Assert.True(d.Enabled));
                // The active document was solved again.
                Assert.Equal("x", text.VolatileData.AllData(true).Single().ToString());
                // A second run finds nothing to reset and says so.
                Assert.Contains("nothing looked stuck", Cmd.Run("FacetUnlockCanvas", out _));
            }
            finally
            {
                // Solutions are switched back on even when an assertion failed before the command
                // ran.
                GH_Document.EnableSolutions = true;
                Cmd.Drop(doc);
            }
        }

        [Fact]
        public void Diagnostics_CanvasDiagGhDiagStockDefaults_ReportTheHostState()
        {
            var doc = TestHost.NewDocument();
            // Both report commands write this same file in the user profile, each overwriting it,
            // and it is deleted afterwards.
            string report = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "facet_gh_diag.txt");
            try
            {
                // Every expected line is matched together with its line break, so a partial line
                // cannot satisfy the check.
                string said = Cmd.Run("FacetCanvasDiag", out bool ok);
                Assert.True(ok);
                foreach (var line in new[] { "=== FacetCanvasDiag ===", "  GH ActiveDocument: unnamed",
                    "  GH DocumentServer count: " + Instances.DocumentServer.DocumentCount, "  GH_Document.EnableSolutions: True",
                    "  ActiveCanvas: present", "    ActiveInteraction: null", "    IsDocument: True", "=== end ===" })
                    Assert.Contains(line + Environment.NewLine, said);

                Assert.Contains("FacetGhDiag: report written to " + report, Cmd.Run("FacetGhDiag", out ok));
                string text = File.ReadAllText(report);
                var server = Instances.ComponentServer;
                Assert.Contains("ComponentServer obtained: True", text);
                // The counts in the report are compared with the live component server.
                Assert.Contains("Total libraries known to ComponentServer: " + server.Libraries.Count(), text);
                Assert.Contains("FOUND OBJ: Match Surface Direction Guid=", text);

                Assert.Contains("FacetStockDefaults: report written to " + report, Cmd.Run("FacetStockDefaults", out ok));
                text = File.ReadAllText(report);
                // For each stock component name, the report has a header followed by the number of
                // proxies with exactly that name.
                foreach (var name in new[] { "Evaluate Curve", "Line SDL", "Unit Z" })
                    Assert.Contains("=== " + name + " ===" + Environment.NewLine + "  Matching proxies: " + server.ObjectProxies.Count(p => p.Desc.Name == name), text);
            }
            finally
            {
                File.Delete(report);
                Cmd.Drop(doc);
            }
        }

        [Fact]
        public void FacetDumpCluster_WritesTheSelectedClustersJson_RefusesNoneOrMany()
        {
            var doc = TestHost.NewDocument();
            string dir = Path.Combine(Path.GetTempPath(), "facet-dump-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The document is given a file path in the temp folder, and the dumps are written into
            // that folder.
            doc.FilePath = Path.Combine(dir, "facade.gh");
            var inner = new GH_Document();
            // The inner document holds a toggle and a panel, whose values the dump must carry.
            inner.AddObject(new GH_BooleanToggle { NickName = "Flag", Value = true }, false);
            inner.AddObject(new GH_Panel { NickName = "Note", UserText = "hi" }, false);
            var cluster = new GH_Cluster { NickName = "My/Cluster" };
            cluster.CreateFromDocument(inner);
            // This cluster is never filled from a document, and the test later expects its
            // contents to fail to open.
            var other = new GH_Cluster { NickName = "Other" };
            doc.AddObject(cluster, false);
            doc.AddObject(other, false);
            try
            {
                // With no cluster selected the command refuses and returns false.
                Assert.Contains("Facet: select exactly one cluster", Cmd.Run("FacetDumpCluster", out bool ok));
                Assert.False(ok);
                // Selecting both clusters triggers the "multiple" refusal.
                cluster.Attributes.Selected = other.Attributes.Selected = true;
                Assert.Contains("Facet: multiple clusters are selected", Cmd.Run("FacetDumpCluster", out ok));
                other.Attributes.Selected = false;

                string said = Cmd.Run("FacetDumpCluster", out ok);
                Assert.True(ok);
                // The "/" in the nickname becomes "_" in the file name, followed by "_dump_" and a
                // suffix. The pattern must match exactly one file.
                string file = Directory.GetFiles(dir, "My_Cluster_dump_*.json").Single();
                Assert.Contains("Facet: dumped cluster 'My/Cluster' to " + file, said);
                var root = JObject.Parse(File.ReadAllText(file));
                Assert.Equal(1, (int)root["facetDumpVersion"]);
                Assert.Equal(doc.FilePath, (string)root["sourceFile"]);
                Assert.Equal("component", (string)root["cluster"]["kind"]);
                // Nested objects are keyed by nickname, so the toggle and the panel can be checked
                // on their own.
                var nested = root["cluster"]["nestedDocument"].ToDictionary(n => (string)n["nickname"]);
                Assert.Equal("param", (string)nested["Flag"]["kind"]);
                Assert.True((bool)nested["Flag"]["persistentData"]["value"]);
                Assert.Equal("hi", (string)nested["Note"]["persistentData"]["text"]);

                // A cluster whose contents can't be opened still dumps, with the reason in place of its contents.
                cluster.Attributes.Selected = false;
                other.Attributes.Selected = true;
                Cmd.Run("FacetDumpCluster", out ok);
                root = JObject.Parse(File.ReadAllText(Directory.GetFiles(dir, "Other_dump_*.json").Single()));
                Assert.StartsWith("Could not open cluster contents", (string)root["cluster"]["nestedDocumentError"]);
            }
            finally
            {
                Directory.Delete(dir, true);
                Cmd.Drop(doc);
            }
            var canvas = Instances.ActiveCanvas;
            var previous = canvas.Document;
            // With no document on the canvas, the command reports that and writes nothing.
            canvas.Document = null;
            try { Assert.Contains("Facet: no active Grasshopper document.", Cmd.Run("FacetDumpCluster", out _)); }
            finally { canvas.Document = previous; }
        }

        [Fact]
        public void FacetDumpSignatures_WritesThePendingSnapshot()
        {
            _ = TestHost.Core;
            // The root is four folders above the assembly. If it holds build-yak.ps1 the snapshot
            // goes under ReleaseSnapshots, otherwise it goes to the desktop.
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Facet.FacetPlugin).Assembly.Location), "..", "..", "..", ".."));
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string pending = File.Exists(Path.Combine(root, "build-yak.ps1"))
                ? Path.Combine(root, "ReleaseSnapshots", "pending.json")
                : Path.Combine(desktop, "facet-signatures-pending.json");
            // If the desktop folder did not exist before, the finally block removes it when the
            // run left it empty.
            bool hadDesktop = Directory.Exists(desktop);
            // Any existing snapshot is saved so it can be restored afterwards.
            string saved = File.Exists(pending) ? File.ReadAllText(pending) : null;
            string said = Cmd.Run("FacetDumpSignatures", out bool ok);
            try
            {
                Assert.True(ok);
                Assert.Contains("Facet: component signatures written to " + pending, said);
                var snapshot = JObject.Parse(File.ReadAllText(pending));
                var components = (JArray)snapshot["components"];
                // The componentCount field must equal the length of the components array.
                Assert.Equal(components.Count, (int)snapshot["componentCount"]);
                var element = components.Single(c => (string)c["className"] == "FacetElementComponent");
                Assert.Equal("Facet Element", (string)element["name"]);
                // Material and Parent carry an empty default text.
                Assert.Equal(new[] { false, false, true, true, false }, ((JArray)element["inputs"]).Select(i => (bool)i["hasDefault"]));
            }
            finally
            {
                if (saved == null) File.Delete(pending); else File.WriteAllText(pending, saved);
                if (!hadDesktop && Directory.Exists(desktop) && !Directory.EnumerateFileSystemEntries(desktop).Any()) Directory.Delete(desktop);
            }
        }
    }
}
