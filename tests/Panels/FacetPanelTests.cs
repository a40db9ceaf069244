/*
 * Drives the Facet dockable panel against live Grasshopper documents and checks that edits in the
 * panel reach the Grasshopper objects. The nested Ui class opens the panel through Rhino's panel
 * table, places objects on a document at given canvas heights, finds editor rows by their caption
 * in the panel's control tree, and fakes clicks, key presses and handler calls by reflection. A
 * typical test builds a document with NewDocument, solves it, calls Ui.Sync and selects a section,
 * edits through a control, then asserts on the object or a sink's output. Dialogs are answered
 * only while Ui.Answer runs its action, and Dispose removes every document a test registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto.Forms;
using Facet.Tests.Support;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.UI;
using RhinoPropertySync;
using Xunit;
using PointF = Eto.Drawing.PointF;

namespace Facet.Tests.Panels
{
    /// <summary>
    /// All tests work on the one panel instance Ui.Open returns, so each test syncs it before
    /// looking for rows.
    /// </summary>
    public class FacetPanelTests : IDisposable
    {
        /// <summary>
        /// Documents made through NewDocument, removed from the document server in Dispose.
        /// </summary>
        private readonly List<GH_Document> _documents = new List<GH_Document>();

        // Each test's Grasshopper documents leave the document server (and so the canvas) when it ends.
        public void Dispose()
        {
            // Removal from the server also takes them off the canvas, per the comment above.
            foreach (var doc in _documents) Instances.DocumentServer.RemoveDocument(doc);
        }

        /// <summary>
        /// Every document a test makes should come from here, so Dispose can find it.
        /// </summary>
        private GH_Document NewDocument()
        {
            var doc = TestHost.NewDocument();
            _documents.Add(doc);
            return doc;
        }

        [Fact]
        public void Launcher_NoDocument_OpensDocumentAndReopensFromRecent()
        {
            var panel = Ui.Open();
            // A unique name per run so parallel or repeated runs never share the file.
            string path = Path.Combine(Path.GetTempPath(), "facet-launcher-" + Guid.NewGuid().ToString("N") + ".gh");
            // Built outside the document server and saved to disk, so the panel can open it
            // through a file dialog like a user's script.
            var script = new GH_Document();
            var width = Ui.Slider(script, ".Width", 0, 10, 2, 0);
            // Wired to a sink so the slider has a row; an unwired slider gets none, as the rules
            // test shows.
            Ui.Sink(script, width);
            Assert.True(new GH_DocumentIO(script).SaveQuiet(path));
            try
            {
                // Loads the Grasshopper editor so ActiveCanvas exists before its document is
                // cleared.
                new Grasshopper.Plugin.GH_RhinoScriptInterface().LoadEditor();
                // With no document on the canvas the panel shows its launcher, so no Width row
                // exists yet.
                Instances.ActiveCanvas.Document = null;
                Ui.Idle(panel);
                Assert.Null(Ui.Find<Label>(panel, "Width"));

                // The hero row without a tooltip is the open-file row; the dialog is answered with
                // the saved path.
                Ui.Answer(dlg => { ((FileDialog)dlg).FileName = path; return DialogResult.Ok; },
                    () => Ui.Click(Ui.HeroRows(panel).First(r => string.IsNullOrEmpty(r.ToolTip))));
                Assert.Equal(path, Instances.ActiveDocument?.FilePath);
                Assert.NotNull(Ui.Find<Label>(panel, "Width"));

                // Removing the document brings the launcher back, now with a recent-file row whose
                // tooltip is the path.
                Instances.DocumentServer.RemoveDocument(Instances.ActiveDocument);
                Ui.Idle(panel);
                Assert.Null(Ui.Find<Label>(panel, "Width"));
                Ui.Click(Ui.HeroRows(panel).Single(r => r.ToolTip == path));
                Assert.Equal(path, Instances.ActiveDocument?.FilePath);
                Assert.NotNull(Ui.Find<Label>(panel, "Width"));
            }
            finally
            {
                // Removes every open document loaded from the temp path, whichever step failed,
                // before the file itself is deleted.
                foreach (var d in Instances.DocumentServer.Where(d => d.FilePath == path)) Instances.DocumentServer.RemoveDocument(d);
                File.Delete(path);
            }
        }

        [Fact]
        public void LiveSync_DotNamedGroupGivesSectionEditors_EditsReachGrasshopper()
        {
            var panel = Ui.Open();
            var doc = NewDocument();
            // The dot prefix and the "(m)" suffix are both dropped from the caption, which reads
            // "Width".
            var width = Ui.Slider(doc, ".Width (m)", 0, 10, 2, 0);
            var toggle = Ui.Add(doc, new GH_BooleanToggle { NickName = ".Enabled", Value = true }, 40);
            var list = Ui.Add(doc, new GH_ValueList { NickName = ".Style" }, 80);
            var swatch = Ui.Add(doc, new GH_ColourSwatch { NickName = ".Tint" }, 120);
            var label = Ui.Add(doc, new GH_Panel { NickName = ".Label", UserText = "North" }, 160);
            var spacing = Ui.Add(doc, new GH_Panel { NickName = ".Spacing", UserText = "1\n2" }, 200);
            // A '#' nickname that is outside the group still shows under Main, as the Depth
            // assertion below confirms.
            var depth = Ui.Slider(doc, "#Depth", 0, 5, 1, 400);
            // Placed at heights 600 and 700; the text of ".Walls Description" appears trimmed in
            // the group section, as asserted below.
            Ui.Add(doc, new GH_Panel { NickName = ".Walls Description", UserText = " Walls of the facade " }, 600);
            Ui.Add(doc, new GH_Group { NickName = ".Walls Preview" }, 700);
            // The group's nickname gives the section key "group:facade.walls" and the heading
            // "Walls" selected below.
            var group = Ui.Add(doc, new GH_Group { NickName = ".Facade.Walls" }, 0);
            // Sinks keep this order: width 0, toggle 1, list 2, swatch 3, label 4, depth 5,
            // spacing 6.
            var sinks = new IGH_Param[] { width, toggle, list, swatch, label, depth, spacing }.Select(p => Ui.Sink(doc, p)).ToList();
            // Depth is left out of the group, so it shows under Main while the grouped parameters
            // don't.
            foreach (var p in new IGH_Param[] { width, toggle, list, swatch, label, spacing }) group.AddObject(p.InstanceGuid);
            // Solved once so the sinks hold output before any edit.
            doc.NewSolution(false);

            Ui.Sync(panel);
            Ui.Call(panel, "SelectSection", "main");
            Assert.NotNull(Ui.Find<Label>(panel, "Main Parameters"));
            Assert.NotNull(Ui.Find<Label>(panel, "Depth"));
            // A grouped parameter is absent from Main, so Width is not found there.
            Assert.Null(Ui.Find<Label>(panel, "Width"));

            Ui.Call(panel, "SelectSection", "group:facade.walls");
            Assert.Equal("Press and hold to highlight the affected geometry in the viewport", Ui.Find<Label>(panel, "Walls").ToolTip);
            Assert.NotNull(Ui.Find<Label>(panel, "Walls of the facade"));
            Assert.Null(Ui.Find<Label>(panel, "Depth"));

            Ui.Enter(Ui.Editor<TextBox>(panel, "Width"), "3.5");
            // The slider takes 3.5 as a decimal, and the sink shows "3.5" after the recompute the
            // edit triggers.
            Assert.Equal(3.5m, width.CurrentValue);
            Assert.Equal("3.5", Ui.Out(sinks[0]));

            var check = Ui.Editor<CheckBox>(panel, "Enabled");
            // Checked is set, then Ui.Raise runs the control's OnCheckedChanged override directly.
            check.Checked = false;
            Ui.Raise(check, "OnCheckedChanged");
            Assert.False(toggle.Value);
            Assert.Equal("False", Ui.Out(sinks[1]));

            var drop = Ui.Editor<DropDown>(panel, "Style");
            // Index 2 of the value list outputs "3", as the sink assertion shows.
            drop.SelectedIndex = 2;
            Ui.Raise(drop, "OnSelectedIndexChanged");
            Assert.Equal(2, list.FirstSelectedIndex);
            Assert.Equal("3", Ui.Out(sinks[2]));

            // The colour dialog is answered with RGB 10, 20, 30 while the swatch editor is
            // clicked.
            Ui.Answer(dlg => { ((ColorDialog)dlg).Color = Eto.Drawing.Color.FromArgb(10, 20, 30); return DialogResult.Ok; },
                () => Ui.Click(Ui.Editor<Drawable>(panel, "Tint")));
            Assert.Equal(System.Drawing.Color.FromArgb(10, 20, 30).ToArgb(), swatch.SwatchColour.ToArgb());
            // Checked on the swatch's own volatile data as well as its stored colour.
            Assert.Equal(System.Drawing.Color.FromArgb(10, 20, 30).ToArgb(), ((GH_Colour)swatch.VolatileData.AllData(true).First()).Value.ToArgb());

            Ui.Enter(Ui.Editor<TextBox>(panel, "Label"), "South");
            Assert.Equal("South", label.UserText);
            Assert.Equal("South", Ui.Out(sinks[4]));

            // A number list: Delete in a row holding a value edits the text and keeps the row; an emptied list applies.
            var numbers = Ui.Editor<Panel>(panel, "Spacing");
            // Delete in the first row, which holds "1", edits the text; the row count stays at
            // two.
            Ui.Call(Ui.Self(numbers).OfType<TextBox>().First(), "OnKeyDown", new KeyEventArgs(Keys.Delete, KeyEventType.KeyDown));
            Assert.Equal(2, Ui.Self(numbers).OfType<TextBox>().Count());
            // Each click on a "×" label empties a value; the loop ends once every row's text is
            // empty.
            while (Ui.Self(numbers).OfType<TextBox>().Any(b => b.Text != ""))
                Ui.Click(Ui.Self(numbers).OfType<Label>().First(l => l.Text == "×"));
            // The Apply button is found by its class name and its Text property read by
            // reflection.
            Ui.Click(Ui.Self(numbers).OfType<Drawable>().First(d => d.GetType().Name == "RoundedButton" && (string)Ui.Get(d, "Text") == "Apply"));
            // An emptied list still applies, leaving the panel's text empty.
            Assert.Equal("", spacing.UserText);
        }

        [Fact]
        public void ComponentRows_PanelZoneLocation_ReachesSetFromBottomAndRecomputes()
        {
            var panel = Ui.Open();
            var doc = NewDocument();
            var zone = Ui.Add(doc, new PanelZoneComponent(), 0);
            // A 10 by 3 wall standing in the XZ plane, so heights run along Z from 0 to 3.
            var wall = Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 0, 3), new Point3d(0, 0, 3), 0.001);
            ((Param_Brep)zone.Params.Input[0]).PersistentData.Append(new GH_Brep(wall));
            ((Param_Number)zone.Params.Input[1]).PersistentData.Append(new GH_Number(1));
            // Solutions are run inside a licensed scope, since the components compute nothing
            // without a licence.
            using (new Licensed())
            {
                doc.NewSolution(false);
                // With the zone input 1 and the default location, the zone is the top 1 m of the 3
                // m wall: Min.Z is 3 − 1 = 2.
                Assert.Equal(2.0, Ui.ZoneBox(zone).Min.Z, 6);
                Ui.Sync(panel);
                Ui.Call(panel, "SelectSection", "main");
                var location = Ui.Editor<DropDown>(panel, "Location");
                Assert.Equal(0, location.SelectedIndex);
                // Index 1 switches FromBottom on; the same 1 m zone then spans 0 to 1, so Max.Z is
                // 1.
                location.SelectedIndex = 1;
                Ui.Raise(location, "OnSelectedIndexChanged");
                Assert.True((bool)Ui.Get(zone, "FromBottom"));
                Assert.Equal(1.0, Ui.ZoneBox(zone).Max.Z, 6);
            }
        }

        [Fact]
        public void ComponentRows_ApplyGradient_ModeImageMappingAndPreview()
        {
            var panel = Ui.Open();
            var doc = NewDocument();
            var gradient = Ui.Add(doc, new ApplyGradientComponent(), 0);
            // Input 3 and input 4 are fed by the min and max sliders whose row and mode dropdown
            // are checked below.
            gradient.Params.Input[3].AddSource(Ui.Slider(doc, ".Floor min Height (m)", 0, 10, 1, 200));
            gradient.Params.Input[4].AddSource(Ui.Slider(doc, ".Floor max Height (m)", 0, 10, 4, 240));
            string image = Path.Combine(Path.GetTempPath(), "facet-gradient-" + Guid.NewGuid().ToString("N") + ".png");
            // A small image file on disk for the file dialog to hand over.
            using (var bitmap = new System.Drawing.Bitmap(4, 4)) bitmap.Save(image);
            try
            {
                Ui.Sync(panel);
                Ui.Call(panel, "SelectSection", "main");
                Assert.NotNull(Ui.Editor<TextBox>(panel, "Floor Height min"));
                var mode = Ui.Editor<DropDown>(panel, "Floor Height");
                // Index 2 selects the Image mode, read back from the component's Mode property.
                mode.SelectedIndex = 2;
                Ui.Raise(mode, "OnSelectedIndexChanged");
                Assert.Equal("Image", Ui.Get(gradient, "Mode").ToString());

                Ui.Answer(dlg => { ((FileDialog)dlg).FileName = image; return DialogResult.Ok; },
                    () => Ui.Click(Ui.Editor<Drawable>(panel, "Image")));
                // Only the file name, not the full path, is stored on the component.
                Assert.Equal(Path.GetFileName(image), Ui.Get(gradient, "ImageName"));

                var mapping = Ui.Editor<DropDown>(panel, "Mapping");
                mapping.SelectedIndex = 1;
                Ui.Raise(mapping, "OnSelectedIndexChanged");
                Assert.Equal("Repeat", Ui.Get(gradient, "Mapping").ToString());

                // The editor button turns preview on; the apply button turns it off again.
                Ui.Click(Ui.Tip(panel, "Open the gradient editor"));
                Assert.True((bool)Ui.Get(gradient, "PreviewOn"));
                Ui.Click(Ui.Tip(panel, "Apply the gradient"));
                Assert.False((bool)Ui.Get(gradient, "PreviewOn"));
            }
            finally
            {
                File.Delete(image);
            }
        }

        [Fact]
        public void BakeLayers_SharedNameEditsBothAndBakeButtonPresses()
        {
            var panel = Ui.Open();
            var doc = NewDocument();
            var layer = Ui.Add(doc, new GH_Panel { UserText = "Facade" }, 0);
            var names = new List<GH_Panel>();
            // Two clusters named "Bake Preview", each with the four input hooks, sharing one layer
            // panel but each with its own name panel and colour.
            for (int i = 0; i < 2; i++)
            {
                var inner = new GH_Document();
                foreach (var nick in new[] { "Layer", "SubLayer", "ObjectColor", "Material" })
                    Ui.Add(inner, new GH_ClusterInputHook { NickName = nick }, inner.Objects.Count * 20);
                var cluster = Ui.Add(doc, new GH_Cluster { NickName = "Bake Preview" }, 100 + i * 100);
                // The cluster takes its inputs from the hooks in the inner document, in the order
                // they were added.
                cluster.CreateFromDocument(inner);
                // Both name panels read "Glass", so the panel shows a single field for the two of
                // them.
                names.Add(Ui.Add(doc, new GH_Panel { UserText = "Glass" }, 110 + i * 100));
                var colour = Ui.Add(doc, new GH_ColourSwatch { SwatchColour = System.Drawing.Color.FromArgb(i * 100, 0, 0) }, 120 + i * 100);
                cluster.Params.Input[0].AddSource(layer);
                cluster.Params.Input[1].AddSource(names[i]);
                cluster.Params.Input[2].AddSource(colour);
            }
            var bake = Ui.Add(doc, new GH_ButtonObject { NickName = ".Bake" }, 500);
            var seen = new List<string>();
            Ui.Sink(doc, bake);
            // Records the button's output at the end of every solution.
            doc.SolutionEnd += (s, e) => seen.Add(Ui.Out(bake));
            doc.NewSolution(false);
            // The first solution's reading is dropped so only the press is counted.
            seen.Clear();

            Ui.Sync(panel);
            Ui.Call(panel, "SelectSection", "bake");
            Assert.NotNull(Ui.Find<Label>(panel, "Bake Layers"));
            Assert.NotNull(Ui.Find<Label>(panel, "\u25cf"));
            // Single fails if the two "Glass" names are shown as two fields.
            Ui.Enter(Ui.Self(panel).OfType<TextBox>().Single(t => t.Text == "Glass"), "Glazing");
            Assert.All(names, n => Assert.Equal("Glazing", n.UserText));
            Ui.Enter(Ui.Self(panel).OfType<TextBox>().Single(t => t.Text == "Facade"), "Facade B");
            Assert.Equal("Facade B", layer.UserText);

            seen.Clear();
            // The bake section holds exactly one RoundedButton, the bake press.
            Ui.Click(Ui.Self(panel).Single(c => c.GetType().Name == "RoundedButton"));
            // One press gives two solutions: True while held, then False once released.
            Assert.Equal(new[] { "True", "False" }, seen);
            Assert.False(bake.ButtonDown);
        }

        [Fact]
        public void Insights_TilesHudSolarContextAndStatusLine()
        {
            var panel = Ui.Open();
            var doc = NewDocument();
            Ui.Slider(doc, ".Width", 0, 10, 2, 0);
            // The slider is the document's first object, wired to a sink so it counts as a
            // control.
            Ui.Sink(doc, (IGH_Param)doc.Objects[0]);
            // Reference area 200 and glass area 50 give a glazing tile of 50 / 200 = 25 %.
            foreach (var q in new[] { ("Reference Area", 200.0), ("GlassArea", 50.0) })
            {
                // Input 1 is the quantity's name and input 2 its value.
                var quantity = Ui.Add(doc, new FacetQuantityComponent(), 300 + doc.Objects.Count * 40);
                ((Param_String)quantity.Params.Input[1]).PersistentData.Append(new GH_String(q.Item1));
                ((Param_Number)quantity.Params.Input[2]).PersistentData.Append(new GH_Number(q.Item2));
            }
            // A box off to the side at X 20 to 30, added to the Rhino document as context.
            var box = Brep.CreateFromBox(new BoundingBox(new Point3d(20, 0, 0), new Point3d(30, 10, 10)));
            var context = TestHost.Doc.Objects.Add(box, null);
            var solar = RhinoPropertySync.Solar.SolarPanel.PanelId;
            // The HUD's state before the test, so finally can toggle it back.
            var hud = (bool)Ui.Get(typeof(MainDockablePanel).Assembly.GetType("RhinoPropertySync.FacetHud"), "Enabled");
            try
            {
                using (new Licensed())
                {
                    doc.NewSolution(false);
                    Ui.Sync(panel);
                    // Labels from "GLAZING" on; the value and unit are the third and fourth of
                    // them.
                    var glazing = Ui.Self(panel).OfType<Label>().SkipWhile(l => l.Text != "GLAZING").ToList();
                    Assert.Equal(new[] { "25", "%" }, glazing.Skip(2).Take(2).Select(l => l.Text));
                    Assert.NotNull(Ui.Find<Label>(panel, "CO2"));
                    Assert.Equal(2, Ui.Self(panel).OfType<Label>().Count(l => l.Text == "\u2014"));

                    // Closed first so the first click is known to open the solar panel and the
                    // second to close it.
                    Rhino.UI.Panels.ClosePanel(solar);
                    Ui.Click(Ui.Tip(panel, "Solar radiation analysis"));
                    Assert.True(Rhino.UI.Panels.IsPanelVisible(solar));
                    Ui.Click(Ui.Tip(panel, "Solar radiation analysis"));
                    Assert.False(Rhino.UI.Panels.IsPanelVisible(solar));
                }
                // The HUD toggle needs no licence, so it runs after the licensed scope ends.
                Ui.Click(Ui.Tip(panel, "Show the facade data card"));
                Assert.NotEqual(hud, (bool)Ui.Get(typeof(MainDockablePanel).Assembly.GetType("RhinoPropertySync.FacetHud"), "Enabled"));

                TestHost.Doc.Objects.UnselectAll();
                TestHost.Doc.Objects.Select(context);
                Ui.Click(Ui.Tip(panel, "Add context"));
                // Adding context marks the selected object with the user string "facet:context"
                // set to "1".
                Assert.Equal("1", TestHost.Doc.Objects.FindId(context).Attributes.GetUserString("facet:context"));

                // The status line is the one of the panel built last; another test may have built one in
                // the floating window since, so this panel is made the live one again.
                typeof(MainDockablePanel).GetField("_statusInstance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, panel);
                Ui.Call(typeof(MainDockablePanel), "SetPreviewStatus", "3 panels edited");
                Assert.NotNull(Ui.Find<Label>(panel, "3 panels edited"));
            }
            finally
            {
                // Status, HUD and context object are put back even when an assertion fails.
                Ui.Call(typeof(MainDockablePanel), "SetPreviewStatus", new object[] { null });
                if ((bool)Ui.Get(typeof(MainDockablePanel).Assembly.GetType("RhinoPropertySync.FacetHud"), "Enabled") != hud)
                    Ui.Call(typeof(MainDockablePanel).Assembly.GetType("RhinoPropertySync.FacetHud"), "Toggle");
                TestHost.Doc.Objects.Delete(context, true);
            }
        }

        [Fact]
        public void ScriptMenu_SwitchSaveSaveAsPreferencesAndClose()
        {
            var panel = Ui.Open();
            string first = Path.Combine(Path.GetTempPath(), "facet-menu-" + Guid.NewGuid().ToString("N") + ".gh");
            // ChangeExtension gives the same name with ".copy.gh" as its extension.
            string second = Path.ChangeExtension(first, ".copy.gh");
            var doc = NewDocument();
            // The path is set but nothing is written until Save.
            doc.FilePath = first;
            Ui.Sink(doc, Ui.Slider(doc, ".Width", 0, 10, 2, 0));
            var other = NewDocument();
            Ui.Sink(other, Ui.Slider(other, ".Depth", 0, 10, 2, 0));
            try
            {
                Ui.Sync(panel);
                // The switch menu item reads the file name followed by "*", as the test expects.
                Ui.Menu(panel, "Switch between open scripts", Path.GetFileNameWithoutExtension(first) + "*");
                Assert.Same(doc, Instances.ActiveDocument);
                Assert.NotNull(Ui.Find<Label>(panel, "Width"));

                // No tooltip means the File menu, the first cell of the menu bar.
                Ui.Menu(panel, null, "Save Document");
                Assert.True(File.Exists(first));
                Assert.False(doc.IsModified);

                // The save-as dialog is handed the second path; the document then points at it.
                Ui.Answer(dlg => { ((FileDialog)dlg).FileName = second; return DialogResult.Ok; },
                    () => Ui.Menu(panel, null, "Save Document As\u2026"));
                Assert.Equal(second, doc.FilePath);
                Assert.True(File.Exists(second));

                var settings = typeof(MainDockablePanel).Assembly.GetType("RhinoPropertySync.FacetSettingsWindow");
                Ui.Menu(panel, null, "Preferences\u2026");
                // The settings window keeps its open instance in a static _instance field, closed
                // again right after.
                Assert.IsAssignableFrom(settings, Ui.Get(settings, "_instance"));
                ((Window)Ui.Get(settings, "_instance")).Close();

                // Marked modified so closing asks; answering No closes without saving.
                doc.Modified();
                Ui.Answer(dlg => DialogResult.No, () => Ui.Menu(panel, null, "Close " + Path.GetFileNameWithoutExtension(second)));
                Assert.False(Instances.DocumentServer.Contains(doc));
                // With the first document gone, the other one becomes active and its Depth row
                // shows.
                Assert.Same(other, Instances.ActiveDocument);
                Assert.NotNull(Ui.Find<Label>(panel, "Depth"));
            }
            finally
            {
                File.Delete(first);
                File.Delete(second);
            }
        }

        [Fact]
        public void Linking_SelectSurfaceCard_WaitsUntilReferenceFacadeReportsThem()
        {
            var panel = Ui.Open();
            var doc = NewDocument();
            var reference = Ui.Add(doc, new ReferenceFacadeComponent(), 0);
            ((Param_String)reference.Params.Input[0]).PersistentData.Append(new GH_String("  Tower Facade "));
            var wall = Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 0, 3), new Point3d(0, 0, 3), 0.001);
            var id = TestHost.Doc.Objects.Add(wall, null);
            try
            {
                using (new Licensed())
                {
                    doc.NewSolution(false);
                    Ui.Sync(panel);
                    // Shown while the reference component reports no matched surfaces.
                    Assert.NotNull(Ui.Find<Label>(panel, "Supported inputs: open surfaces, extrusions, open polysurfaces"));

                    TestHost.Doc.Objects.UnselectAll();
                    TestHost.Doc.Objects.Select(id);
                    // The 300 by 300 drawable is the select-surface card; clicking it names the
                    // selected object.
                    Ui.Click(Ui.Self(panel).OfType<Drawable>().Single(d => d.Size == new Eto.Drawing.Size(300, 300)));
                    Assert.Equal("Tower Facade", TestHost.Doc.Objects.FindId(id).Attributes.Name);
                    Assert.Equal(1, (int)Ui.Get(reference, "MatchedCount"));
                    Ui.Sync(panel);
                    Assert.Null(Ui.Find<Label>(panel, "Supported inputs: open surfaces, extrusions, open polysurfaces"));
                    // Once a surface matches, the card goes and the empty-script notice shows,
                    // since nothing is marked with ".".
                    Assert.NotNull(Ui.Find<Label>(panel, "This script has no Facet controls (no parameters marked with \".\")."));
                }
            }
            finally
            {
                TestHost.Doc.Objects.Delete(id, true);
            }
        }

        [Fact]
        public void ComponentRows_ProfilePaletteOpeningAndDivisionEdit()
        {
            var panel = Ui.Open();
            var doc = NewDocument();
            var profile = Ui.Add(doc, new FacetProfileComponent(), 0);
            var palette = Ui.Add(doc, new ColorSetComponent(), 100);
            var opening = Ui.Add(doc, new PanelOpeningComponent(), 200);
            var division = Ui.Add(doc, new HorizontalDivisionSetsComponent(), 300);
            var frame = Ui.Add(doc, new FrameSweepComponent(), 400);
            // A closed 2 by 1 rectangle in the XZ plane, the frame's rail.
            var rail = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 0, 1), new Point3d(0, 0, 1), new Point3d(0, 0, 0) });
            ((Param_Curve)frame.Params.Input[0]).PersistentData.Append(new GH_Curve(rail));
            using (new Licensed()) doc.NewSolution(false);
            Ui.Sync(panel);
            Ui.Call(panel, "SelectSection", "main");
            // A user's clipping plane bound to a viewport that is no view, such as a layout detail's.
            var clip = new ClippingPlaneSurface(Plane.WorldXY);
            ((List<Guid>)Ui.Get(clip, "_viewportIds")).Add(Guid.NewGuid());
            var clipId = TestHost.Doc.Objects.Add(clip, null);
            // Baseline count taken after the clipping plane is added.
            int objectCount = TestHost.Doc.Objects.Count();

            Ui.Click(Ui.Tip(panel, "Open the profile editor and draw this profile"));
            Assert.True((bool)Ui.Get(profile, "IsEditing"));
            Ui.Click(Ui.Tip(panel, "Discard the edit and close the editor"));
            Assert.False((bool)Ui.Get(profile, "IsEditing"));
            Assert.NotNull(Ui.Tip(panel, "Open the profile editor and draw this profile"));
            // Cancelling the profile edit leaves the user's clipping plane in place.
            Assert.NotNull(TestHost.Doc.Objects.FindId(clipId));

            // The frame row turns to Confirm / Cancel while its section edit runs; its helpers go with it.
            Ui.Click(Ui.Tip(panel, "Open the section editor and draw this frame profile"));
            Assert.True((bool)Ui.Get(frame, "IsEditing"));
            // Starting the frame edit adds helper objects; cancelling removes all of them.
            Assert.True(TestHost.Doc.Objects.Count() > objectCount);
            Ui.Click(Ui.Tip(panel, "Discard the edit and close the editor"));
            Assert.False((bool)Ui.Get(frame, "IsEditing"));
            Assert.NotNull(Ui.Tip(panel, "Open the section editor and draw this frame profile"));
            Assert.Equal(objectCount, TestHost.Doc.Objects.Count());
            TestHost.Doc.Objects.Delete(clipId, true);

            Ui.Click(Ui.Tip(panel, "Apply Multiple Colors"));
            // Apply Multiple Colors stores 3 in the palette's input 1.
            Assert.Equal(3, ((Param_Integer)palette.Params.Input[1]).PersistentData.AllData(true).Single().Value);

            Ui.Enter(Ui.Editor<TextBox>(panel, "Wall Side A"), "0.4");
            // The Wall Side A row writes 0.4 into the opening's input 5.
            Assert.Equal(0.4, ((Param_Number)opening.Params.Input[5]).PersistentData.AllData(true).Single().Value);

            var grid = Ui.Editor<TextBox>(panel, "Grid Size");
            Ui.Enter(grid, "1.5");
            Assert.Equal(1.5, ((Param_Number)division.Params.Input[3]).PersistentData.AllData(true).Single().Value);
            // Non-numeric and empty text are both refused: the box reverts to "1.5" and the stored
            // value is unchanged.
            foreach (var bad in new[] { "abc", "" })
            {
                Ui.Enter(grid, bad);
                Assert.Equal("1.5", grid.Text);
                Assert.Equal(1.5, ((Param_Number)division.Params.Input[3]).PersistentData.AllData(true).Single().Value);
            }
        }

        [Fact]
        public void Rules_UnwiredAndLockedLeaveNoRow_SliderFieldClampsAndRejectsBadText()
        {
            var panel = Ui.Open();
            var doc = NewDocument();
            // An unwired slider and a locked one each get no row.
            Ui.Slider(doc, ".Unwired", 0, 10, 1, 0);
            var locked = Ui.Slider(doc, ".Locked", 0, 10, 1, 40);
            locked.Locked = true;
            Ui.Sink(doc, locked);
            var gradient = Ui.Add(doc, new ApplyGradientComponent(), 100);
            // Wiring into a component input, not a sink, is enough for this slider to get a row.
            var min = Ui.Slider(doc, ".Sill min", 0, 10, 1, 200);
            gradient.Params.Input[3].AddSource(min);
            var height = Ui.Slider(doc, ".Height", 0, 6, 3, 300);
            Ui.Sink(doc, height);
            Ui.Sync(panel);
            Ui.Call(panel, "SelectSection", "main");
            Assert.Null(Ui.Find<Label>(panel, "Unwired"));
            Assert.Null(Ui.Find<Label>(panel, "Locked"));

            var field = Ui.Editor<TextBox>(panel, "Sill min");
            // 99 is above the slider's maximum of 10, so both the value and the text clamp to 10.
            Ui.Enter(field, "99");
            Assert.Equal(10m, min.CurrentValue);
            Assert.Equal("10", field.Text);
            // Text that isn't a number keeps the last value and restores the text.
            Ui.Enter(field, "ten");
            Assert.Equal(10m, min.CurrentValue);
            Assert.Equal("10", field.Text);

            // A plain slider row refuses text that isn't a number in the same way.
            var row = Ui.Editor<TextBox>(panel, "Height");
            Ui.Enter(row, "tall");
            Assert.Equal(3m, height.CurrentValue);
            // The row's text is put back to the slider's value, 3.
            Assert.Equal(height.CurrentValue.ToString(), row.Text);
        }

        /// <summary>
        /// Reflection helpers that reach the panel's private members and drive Eto controls without
        /// real input.
        /// </summary>
        internal static class Ui
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            /// <summary>
            /// Returns the live panel object, read from Rhino's private panel table after the panel
            /// is opened.
            /// </summary>
            public static MainDockablePanel Open()
            {
                // Reading Core starts the test host before any panel or document work.
                _ = TestHost.Core;
                // Solutions are turned on so edits recompute the document.
                GH_Document.EnableSolutions = true;
                Rhino.UI.Panels.OpenPanel(MainDockablePanel.PanelId);
                // The table is keyed by panel id; its registration object holds the created panel
                // in a field named Instance.
                var table = (IDictionary)typeof(Rhino.UI.Panels).GetField("s_panels", Any).GetValue(null);
                var registration = table[MainDockablePanel.PanelId];
                return (MainDockablePanel)registration.GetType().GetField("Instance").GetValue(registration);
            }

            /// <summary>
            /// A Type target calls a static method; otherwise an instance method. The first method
            /// with the name and argument count wins.
            /// </summary>
            public static object Call(object target, string name, params object[] args)
            {
                var type = target as Type ?? target.GetType();
                var method = type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length);
                try
                {
                    return method.Invoke(target is Type ? null : target, args);
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrows the real exception with its original stack; the following throw is
                    // never reached.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }

            /// <summary>
            /// Tries a property first, then a field; returns null when neither exists or the value
            /// is null.
            /// </summary>
            public static object Get(object target, string name)
            {
                var type = target as Type ?? target.GetType();
                var instance = target is Type ? null : target;
                return type.GetProperty(name, Any)?.GetValue(instance) ?? type.GetField(name, Any)?.GetValue(instance);
            }

            /// <summary>
            /// The panel's rebuild from the active Grasshopper document.
            /// </summary>
            public static void Sync(MainDockablePanel panel) => Call(panel, "SyncWithGrasshopper");

            // Rhino's Idle, as the host raises it, past the panel's 250 ms throttle.
            public static void Idle(MainDockablePanel panel)
            {
                // Clearing the last-sync stamp and marking Grasshopper dirty make the next idle
                // rebuild the panel instead of skipping it.
                typeof(MainDockablePanel).GetField("_lastIdleSyncUtc", Any).SetValue(panel, DateTime.MinValue);
                Call(typeof(MainDockablePanel), "MarkGhDirty");
                TestHost.Core.RaiseIdle();
            }

            /// <summary>
            /// The control itself followed by every control nested under it, or nothing for null.
            /// </summary>
            public static IEnumerable<Control> Self(Control c) =>
                c == null ? Enumerable.Empty<Control>() : new[] { c }.Concat(c is Container k ? k.Children : Enumerable.Empty<Control>());

            /// <summary>
            /// The first text control with exactly this text, or null.
            /// </summary>
            public static T Find<T>(Control root, string text) where T : TextControl => Self(root).OfType<T>().FirstOrDefault(l => l.Text == text);

            // The editor in the row whose caption reads the label: the second cell of the innermost one-row table
            // whose first cell holds that label.
            public static T Editor<T>(Control root, string label) where T : Control
            {
                TableLayout row = null;
                // The loop keeps the last match, and nested tables are listed after the ones
                // holding them, so the innermost row wins.
                foreach (var table in Self(root).OfType<TableLayout>())
                    if (table.Rows.Count == 1 && table.Rows[0].Cells.Count >= 2 && Self(table.Rows[0].Cells[0].Control).OfType<Label>().Any(l => l.Text == label))
                        row = table;
                // Fails the test with a message naming the label instead of a null reference.
                Assert.True(row != null, "no row labelled " + label);
                return Self(row.Rows[0].Cells[1].Control).OfType<T>().First();
            }

            /// <summary>
            /// Only controls whose type is exactly Drawable, not subclasses, at 300 by 28: the
            /// launcher's large rows.
            /// </summary>
            public static List<Drawable> HeroRows(Control root) =>
                Self(root).OfType<Drawable>().Where(d => d.GetType() == typeof(Drawable) && d.Size == new Eto.Drawing.Size(300, 28)).ToList();

            /// <summary>
            /// Prefix match on the tooltip; First throws when no drawable matches.
            /// </summary>
            public static Drawable Tip(Control root, string tip) =>
                Self(root).OfType<Drawable>().First(d => d.ToolTip != null && d.ToolTip.StartsWith(tip));

            // Opens a menu of the panel's menu stripe (File when no tooltip is named) and clicks the row of the item.
            public static void Menu(Control root, string buttonTip, string item)
            {
                // The help button locates the menu bar: the last one-row, four-cell table with
                // that button in its second cell.
                var help = Tip(root, "Documentation and toolbar restore");
                var bar = Self(root).OfType<TableLayout>().Last(t => t.Rows.Count == 1 && t.Rows[0].Cells.Count == 4 && t.Rows[0].Cells[1].Control == help);
                var button = buttonTip == null ? bar.Rows[0].Cells[0].Control : Tip(root, buttonTip);
                var created = new List<object>();
                // The popup is built during the click, so widget creation is watched to catch it.
                EventHandler<Eto.WidgetCreatedEventArgs> spy = (s, e) => created.Add(e.Instance);
                Eto.Platform.Instance.WidgetCreated += spy;
                try
                {
                    Click(button);
                }
                finally
                {
                    // Unsubscribed in finally so the spy never outlives the click.
                    Eto.Platform.Instance.WidgetCreated -= spy;
                }
                var popup = created.OfType<Window>().Single(w => w.GetType().Name == "FacetMenuPopup");
                // Items of the popup's first level; an item's index is taken to be the index of
                // its drawable in the popup content.
                var items = ((IList)((IList)Get(popup, "_levels"))[0]).Cast<object>().ToList();
                int index = items.FindIndex(i => (string)Get(i, "Text") == item);
                Assert.True(index >= 0, "no menu item " + item);
                Click(Self(popup.Content).OfType<Drawable>().ElementAt(index));
            }

            /// <summary>
            /// Selects the handler overload that takes a single EventArgs and calls it with
            /// EventArgs.Empty.
            /// </summary>
            public static void Raise(Control control, string handler) =>
                control.GetType().GetMethod(handler, Any, null, new[] { typeof(EventArgs) }, null).Invoke(control, new object[] { EventArgs.Empty });

            public static void Click(Control control)
            {
                // One primary-button event at (1, 1), inside any control's bounds.
                var e = new MouseEventArgs(MouseButtons.Primary, Keys.None, new PointF(1, 1));
                // Enter, then down, then up, so handlers keyed to hover, press or release all run
                // as in a real click.
                foreach (var name in new[] { "OnMouseEnter", "OnMouseDown", "OnMouseUp" })
                    Call(control, name, e);
            }

            public static void Enter(TextBox box, string text)
            {
                box.Text = text;
                // An Enter key press commits the text, as the panel's text editors expect.
                Call(box, "OnKeyDown", new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown));
            }

            public static void Answer(Func<object, DialogResult> answer, Action act)
            {
                // The handler applies only while the action runs and is cleared even if it throws.
                EtoPlatform.DialogAnswer = answer;
                try
                {
                    act();
                }
                finally
                {
                    EtoPlatform.DialogAnswer = null;
                }
            }

            public static T Add<T>(GH_Document doc, T obj, float y) where T : IGH_DocumentObject
            {
                // Attributes are created first, since the pivot lives on them.
                obj.CreateAttributes();
                obj.Attributes.Pivot = new System.Drawing.PointF(0, y);
                doc.AddObject(obj, false);
                return obj;
            }

            public static GH_NumberSlider Slider(GH_Document doc, string nick, decimal min, decimal max, decimal value, float y)
            {
                var slider = new GH_NumberSlider { NickName = nick };
                // The range is set before the value so the value lands inside the new range.
                slider.Slider.Maximum = max;
                slider.Slider.Minimum = min;
                slider.Slider.Value = value;
                return Add(doc, slider, y);
            }

            // A plain panel to the right, wired to the source so the source is not unwired plumbing.
            public static GH_Panel Sink(GH_Document doc, IGH_Param source)
            {
                var sink = new GH_Panel();
                sink.CreateAttributes();
                // Placed at X 1000, level with its source.
                sink.Attributes.Pivot = new System.Drawing.PointF(1000, source.Attributes.Pivot.Y);
                doc.AddObject(sink, false);
                sink.AddSource(source);
                return sink;
            }

            /// <summary>
            /// Single throws unless the parameter holds exactly one item.
            /// </summary>
            public static string Out(IGH_Param param) => param.VolatileData.AllData(true).Single().ToString();

            /// <summary>
            /// Bounding box of the zone component's only output brep, with accurate bounds.
            /// </summary>
            public static BoundingBox ZoneBox(PanelZoneComponent zone) =>
                ((GH_Brep)zone.Params.Output[0].VolatileData.AllData(true).Single()).Value.GetBoundingBox(true);
        }
    }
}
