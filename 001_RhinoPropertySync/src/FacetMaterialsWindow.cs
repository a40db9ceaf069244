/*
 * Runs the floating Rhino window that edits the Facet rates library. ShowOrActivate parses
 * rates.json into one in-memory JObject, and the window reads and writes that tree throughout.
 * Facade materials shown in the list merge the shipped entry with any same-named override from the
 * users file. Layer materials merge the palette entry with overrides or custom entries. Every edit
 * goes through CurrentEntry or LayerEntry, then MarkDirty; layered assemblies get U-value, CO2 and
 * thickness recomputed from their rows. The _loading flag blocks change handlers while controls
 * are being filled, and closing writes the whole tree back to disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Facet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI;

namespace RhinoPropertySync
{
    /// <summary>
    /// Facet Materials: material manager for the central Rates library (rates.json). Built-in entries
    /// ship with the plugin; every change goes into the users file, and "Reset to defaults" restores
    /// the shipped set. Built-in entries can be edited, and "Reset to default" drops a single entry's
    /// edits again; custom entries can also be deleted.
    /// Materials carry category-specific values (metric, cradle-to-gate "A1-A3"):
    ///   - Assembly: CO2 per m², U-value and thickness, optionally computed from a layer build-up.
    ///   - Glass & Spandrel: CO2 per m², U-value and glass thickness.
    ///   - Material: CO2 per m² of facade surface at a nominal thickness.
    ///   - Profile: CO2 per m² of surface, for fins and other linear members.
    ///   - Massive: CO2 per m³ of modeled volume.
    /// </summary>
    public class FacetMaterialsWindow : Eto.Forms.Form
    {
        /// <summary>
        /// The one open window, if any. ShowOrActivate replaces it, and the Closed handler clears
        /// it.
        /// </summary>
        private static FacetMaterialsWindow _instance;

        /// <summary>
        /// Closes any open window and opens a fresh one on newly parsed file contents. This means a
        /// reopen always reflects the file on disk, including after ResetDefaults has rewritten it.
        /// </summary>
        internal static void ShowOrActivate()
        {
            if (_instance != null)
            {
                // Closing runs OnClosing, which saves pending edits before the old instance is
                // dropped. Any exception from Close is swallowed so the reopen still goes ahead.
                try { _instance.Close(); } catch { }
                _instance = null;
            }
            // The value is discarded. Only the getter's evaluation matters here, and it runs
            // before rates.json is read below.
            _ = FacadeRateLibrary.LibraryStamp;
            JObject root;
            try
            {
                root = JObject.Parse(File.ReadAllText(FacadeRateLibrary.RatesFilePath));
                // Makes sure a "materials" object exists. The Materials property casts
                // _root["materials"] to JObject, and every list and edit path relies on that.
                if (!(root[ModeMaterials] is JObject)) root[ModeMaterials] = new JObject();
            }
            catch (Exception ex)
            {
                // A parse failure opens no window at all, so a broken file is never overwritten by
                // the editor.
                RhinoApp.WriteLine("Facet: rates.json could not be parsed (" + ex.Message + ") - fix or delete the file, then run FacetMaterials again.");
                return;
            }
            _instance = new FacetMaterialsWindow(root);
            _instance.Show(); _instance.BringToFront();
        }

        /// <summary>
        /// Both strings also serve as JSON keys: "materials" for the entry block, and "layers" for
        /// an assembly's build-up array (see ParseLayers and WriteLayers).
        /// </summary>
        private const string ModeMaterials = "materials", ModeLayers = "layers";
        /// <summary>
        /// Which list the left pane shows. It decides how list rows are painted, what the add
        /// button creates and which detail builder runs.
        /// </summary>
        private string _mode = ModeMaterials;

        /// <summary>
        /// The users' material block inside _root. Shipped entries appear here only as overrides.
        /// </summary>
        private JObject Materials { get { return (JObject)_root[ModeMaterials]; } }

        private readonly JObject _root;
        /// <summary>
        /// The value is read and stored but not used anywhere else in this class.
        /// </summary>
        private readonly string _currency;
        private GridView _list;
        /// <summary>
        /// Keys currently bound to the list, in row order: material names or layer keys, depending
        /// on _mode. Row indices from the grid index into this list.
        /// </summary>
        private List<string> _names = new List<string>();
        /// <summary>
        /// Selected material name in materials mode, and the selected layer key in layers mode.
        /// Each keeps its own value so switching modes restores the previous selection.
        /// </summary>
        private string _current;
        private string _currentLayerKey;
        /// <summary>
        /// _loading is true while the list or the detail controls are being populated, and every
        /// change handler returns early while it is set. _dirty records unsaved edits for
        /// OnClosing.
        /// </summary>
        private bool _loading, _dirty;
        private Panel _detailHost, _modeHost;
        private Button _addButton;
        /// <summary>
        /// Category keys stored in the entry's "category" property. CategoryMaterial also serves as
        /// the JSON key for a layer's material reference.
        /// </summary>
        private const string CategoryAssembly = "assembly", CategoryGlazing = "glazing", CategoryMaterial = "material", CategoryProfile = "profile", CategoryMassive = "massive";
        private TextBox _nameBox;
        /// <summary>
        /// Colour shown by the active swatch. BuildDetail and BuildLayerMaterialDetail reset it
        /// from the entry on every rebuild.
        /// </summary>
        private Color _color = Color.FromArgb(0xB5, 0xBB, 0xBF);
        private Drawable _colorSwatch;

        // assembly layer editor
        private sealed class LayerRow
        {
            /// <summary>
            /// Canonical layer key, as resolved by FindLayerMaterial, not the display name.
            /// </summary>
            public string Material;
            /// <summary>
            /// Thickness in metres. The editor accepts 1–999 mm, and WriteLayers rounds to four
            /// decimals.
            /// </summary>
            public double ThicknessM;
            public string Structure;   // stud structure key (materials with structureOptions), null = none
        }
        /// <summary>
        /// Rows of the assembly currently being edited. It is null when the selection is not a
        /// layered assembly, and many handlers check for that.
        /// </summary>
        private List<LayerRow> _layers;
        private Panel _layersHost;
        private Drawable _sectionPreview;
        private Label _totalMmLabel, _totalULabel, _totalCo2Label;
        /// <summary>
        /// One label per layer row, kept index-aligned with _layers. RebuildLayersEditor clears and
        /// refills them, and UpdateLayerValueLabels writes into them.
        /// </summary>
        private readonly List<Label> _layerULabels = new List<Label>();
        private readonly List<Label> _layerCo2Labels = new List<Label>();

        /// <summary>
        /// Drawing scale of the section preview. A 0.1 m layer is drawn 95 px wide, and the tooltip
        /// hit test uses the same scale.
        /// </summary>
        private const float SectionPixelsPerMeter = 950f;
        private const int SectionPreviewHeight = 350;

        // layout widths, so the header row lines up with both tables
        private const int ColIndex = 16, ColLayer = 220, ColStructure = 144, ColMm = 44,
            ColLambda = 52, ColCo2 = 48, ColButtons = 78;

        /// <summary>
        /// Shared by all instances so the embedded resource is read at most once per session,
        /// unless loading failed.
        /// </summary>
        private static Icon _cachedWindowIcon;

        private FacetMaterialsWindow(JObject root)
        {
            _root = root;
            // Falls back to the euro sign when the file has no "currency" string.
            _currency = (string)_root["currency"] ?? "€";

            Title = "Facet Materials";
            ClientSize = new Size(940, 620);
            MinimumSize = new Size(720, 500);
            Resizable = true;
            Owner = RhinoEtoApp.MainWindow;              // floating window over Rhino
            this.UseRhinoStyle();
            BackgroundColor = Colors.White;
            var windowIcon = LoadWindowIcon();
            if (windowIcon != null) Icon = windowIcon;

            // Migration runs before the list is built so that EDITED markers and selection already
            // reflect the cleaned overrides.
            MigrateShippedEntries();
            Content = BuildContent();
            // Content must exist before RefreshList, because it binds _list and builds the detail
            // pane.
            RefreshList(FirstMaterialName());
            // The saved size and location are applied after the content is built, so they override
            // the defaults set above.
            var savedSize = LoadSavedSize();
            if (savedSize.HasValue) ClientSize = savedSize.Value;
            var savedLocation = LoadSavedLocation();
            if (savedLocation.HasValue) Location = savedLocation.Value;
            LocationChanged += delegate { SaveLocation(); };
            SizeChanged += delegate { SaveSize(); };
            // OnClosing may cancel the close when saving fails. Closed then only runs for a close
            // that actually happens.
            Closing += OnClosing;
            Closed += delegate
            {
                SaveLocation();
                // Clears the static only if it still points here, so a newer window opened by
                // ShowOrActivate is not forgotten.
                if (ReferenceEquals(_instance, this)) _instance = null;
            };
        }

        // The first material in list order (shipped set first, then custom entries).
        private string FirstMaterialName()
        {
            // Returns null for an empty library, and RefreshList then selects nothing.
            List<string> names = MaterialNamesForList();
            return names.Count > 0 ? names[0] : null;
        }

        // User entries that shadow a shipped entry are reduced to their real differences; equal
        // copies are dropped. Layer overrides of built-in layers are cleaned the same way.
        private void MigrateShippedEntries()
        {
            // ToList takes a snapshot, because CleanShippedDiff may remove the property being
            // enumerated.
            foreach (JProperty property in Materials.Properties().ToList())
                if (IsShipped(property.Name)) CleanShippedDiff(property.Name);
            // Only overrides of palette keys are cleaned. Custom layer materials are left as they
            // are.
            var overrides = LayerOverrides;
            if (overrides != null)
                foreach (JProperty property in overrides.Properties().ToList())
                    if (FacetLayerPalette.Find(property.Name) != null) CleanLayerOverride(property.Name);
        }

        // Facet ships a default set: these entries come with the plugin and are overlaid by
        // same-named entries in the users file. Such entries exist in the users file only as an override.
        private bool IsShipped(string name)
        {
            // Compares against the names that ship with the plugin. A null name is never shipped.
            return name != null && FacadeRateLibrary.ShippedMaterialNames().Contains(name);
        }

        // a shipped entry has been edited when a users entry adds or overrides something
        private bool IsEdited(string name)
        {
            // A custom entry never counts as edited. An empty override object left behind by
            // CurrentEntry does not count either.
            if (!IsShipped(name)) return false;
            var userEntry = Materials[name] as JObject;
            return userEntry != null && userEntry.HasValues;
        }

        // the entry as it is actually used = shipped entry with the users overrides on top
        private JObject EntryOf(string name)
        {
            // Custom entries are returned as the live JObject in Materials, so writes to them
            // change the library. A shipped entry comes back as a fresh merged copy, and writes to
            // it are lost.
            if (name == null) return null;
            if (!IsShipped(name)) return Materials[name] as JObject;
            var shipped = FacadeRateLibrary.ShippedMaterialEntry(name);
            // The shipped entry is deep-cloned so the override loop below never mutates the
            // plugin's shipped data.
            var merged = shipped != null ? (JObject)shipped.DeepClone() : new JObject();
            var userEntry = Materials[name] as JObject;
            if (userEntry != null)
                foreach (JProperty property in userEntry.Properties())
                    merged[property.Name] = property.Value.DeepClone();
            return merged;
        }

        // drop override properties that equal the shipped value, and an entry left with no overrides
        private void CleanShippedDiff(string name)
        {
            // Custom entries have nothing to compare against and are left untouched.
            if (!IsShipped(name)) return;
            var userEntry = Materials[name] as JObject;
            if (userEntry == null) return;
            var shippedEntry = FacadeRateLibrary.ShippedMaterialEntry(name);
            if (shippedEntry != null)
                foreach (JProperty property in userEntry.Properties().ToList())
                    if (shippedEntry[property.Name] != null && JToken.DeepEquals(shippedEntry[property.Name], property.Value))
                        userEntry.Remove(property.Name);
            // Removing the now-empty override makes IsEdited false again and the list marker
            // disappears.
            if (!userEntry.HasValues) Materials.Remove(name);
        }

        // --- layer materials ------------------------------------------------
        // Each built-in layer is an overridable layerMaterials entry ("insulation": {"name": ..., ...}).
        // Per-property fallback resolves to the palette values, so a single overridden key (for
        // example the color) still leaves everything else on the shipped defaults.
        private JObject LayerOverrides { get { return _root["layerMaterials"] as JObject; } }

        /// <summary>
        /// Creates the "layerMaterials" block on demand, so reading code can keep treating a
        /// missing block as "no overrides".
        /// </summary>
        private JObject EnsureLayerOverridesBlock()
        {
            var block = _root["layerMaterials"] as JObject;
            if (block == null) { block = new JObject(); _root["layerMaterials"] = block; }
            return block;
        }

        /// <summary>
        /// Returns the writable override or custom object for a key, creating an empty one when
        /// needed. Callers then write single properties into it.
        /// </summary>
        private JObject LayerEntry(string key)
        {
            var block = EnsureLayerOverridesBlock();
            var entry = block[key] as JObject;
            if (entry == null) { entry = new JObject(); block[key] = entry; }
            return entry;
        }

        /// <summary>
        /// Resolves a layer material from the palette entry and any override. It returns null only
        /// when neither exists, which the rest of the class treats as an unknown layer material.
        /// </summary>
        private LayerMaterial FindLayerMaterial(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            var shipped = FacetLayerPalette.Find(key);         // palette key is canonical case
            // Lookups use the palette's own key casing when the key is known there. Custom keys
            // are trimmed as typed.
            string canonical = shipped?.Key ?? key.Trim();
            var overrideEntry = LayerOverrides?[canonical] as JObject;
            if (shipped == null && overrideEntry == null) return null;
            // With no override, the palette object itself is returned, not a copy.
            if (overrideEntry == null) return shipped;
            var layer = new LayerMaterial { Key = canonical };
            layer.Name = (string)overrideEntry["name"] ?? (shipped?.Name ?? canonical);
            // Each value falls back on its own, so an override with only "co2" keeps the palette's
            // lambda. Custom entries without lambda default to 1.0.
            layer.Lambda = ReadNumber(overrideEntry, "lambda") ?? (shipped != null ? shipped.Lambda : 1.0);
            layer.Co2PerCbm = ReadNumber(overrideEntry, "co2") ?? (shipped != null ? shipped.Co2PerCbm : 0.0);
            // An unreadable or missing colour string falls back to the palette colour, or to a
            // neutral grey for custom entries.
            layer.Color = ParseHex((string)overrideEntry["color"])
                ?? (shipped != null ? shipped.Color : Color.FromArgb(0xD6, 0xD3, 0xCE));
            // Hatch and structure support cannot be overridden. Custom layer materials get no
            // hatch and always allow a stud structure.
            layer.Hatch = shipped != null ? shipped.Hatch : LayerHatch.None;
            layer.SupportsStructure = shipped != null ? shipped.SupportsStructure : true;
            return layer;
        }

        // palette order first, then any custom layer materials
        private List<string> AllLayerKeys()
        {
            var keys = new List<string>();
            foreach (LayerMaterial m in FacetLayerPalette.All) keys.Add(m.Key);
            var block = LayerOverrides;
            if (block != null)
                foreach (JProperty property in block.Properties())
                    if (FacetLayerPalette.Find(property.Name) == null && !keys.Contains(property.Name))
                        keys.Add(property.Name);
            return keys;
        }

        // how many assembly layers reference a material (editing it edits them all)
        private int CountLayerUsage(string key)
        {
            // Canonicalises the key so usage is found whatever casing the assemblies store.
            string canonical = FindLayerMaterial(key)?.Key ?? key;
            int count = 0;
            void Scan(JObject materials)
            {
                if (materials == null) return;
                foreach (JProperty property in materials.Properties())
                {
                    var entry = property.Value as JObject;
                    var layers = entry?[ModeLayers] as JArray;
                    if (layers == null) continue;
                    foreach (JObject layer in layers.OfType<JObject>())
                    {
                        string m = (string)layer[CategoryMaterial];
                        // Each layer reference is canonicalised the same way before comparing, so
                        // "Mineral-Wool" and "mineral-wool" match if the palette knows the key.
                        if ((FacetLayerPalette.Find(m)?.Key ?? m) == canonical) { count++; break; }
                    }
                }
            }
            // Shipped assemblies and user entries are scanned as two separate sources, and each
            // matching entry in either adds one.
            Scan(FacadeRateLibrary.ShippedRoot[ModeMaterials] as JObject);
            Scan(Materials);
            return count;
        }

        // after a library-wide change, rebuild every assembly that uses layered build-ups
        private void RecomputeAllLayeredAssemblies()
        {
            foreach (JProperty property in Materials.Properties().ToList())
            {
                var entry = property.Value as JObject;
                if (entry == null) continue;
                // Layers are parsed from the merged entry, so a user entry that only overrides co2
                // still recomputes from the shipped build-up.
                var merged = EntryOf(property.Name);
                var layers = ParseLayers(merged);
                if (layers == null) continue;
                // Writes the computed U-value, CO2 and thickness into the user entry. For shipped
                // names, CleanShippedDiff then removes results that match the shipped values.
                RecomputeFromLayers(entry, merged, layers);
                CleanShippedDiff(property.Name);
            }
        }

        /// <summary>
        /// Builds the split layout: a left rail with the mode switch, the list and the add button,
        /// and a right pane with the library menu and the detail host that LoadSelection refills.
        /// </summary>
        private Control BuildContent()
        {
            // A single owner-drawn column without a header. PaintListRow draws each row from its
            // name string in _names.
            _list = new GridView { ShowHeader = false, GridLines = GridLines.None, Border = BorderType.None, AllowMultipleSelection = false, RowHeight = 30, BackgroundColor = Colors.White };
            var cell = new DrawableCell(); cell.Paint += PaintListRow;
            _list.Columns.Add(new GridColumn { DataCell = cell, Editable = false, Expand = true });
            // Selection changes raised while RefreshList rebinds the data store are ignored, so
            // LoadSelection runs once for the final selection.
            _list.SelectionChanged += delegate { if (!_loading) LoadSelection(); };
            _list.MouseDown += OnListMouseDown;
            _list.MouseMove += delegate (object s, MouseEventArgs e)
            {
                string name = null;
                try
                {
                    var cellAt = _list.GetCellAt(e.Location);
                    // The row index is checked against _names because the grid can report a cell
                    // outside the bound rows. In layers mode the tooltip shows the display name,
                    // not the key.
                    if (cellAt != null && cellAt.RowIndex >= 0 && cellAt.RowIndex < _names.Count)
                        name = _mode == ModeLayers
                            ? FindLayerMaterial(_names[cellAt.RowIndex])?.Name
                            : _names[cellAt.RowIndex];
                }
                catch { }
                if (_list.ToolTip != name) _list.ToolTip = name;       // only on row change (no flicker)
            };

            _addButton = new Button { Text = "+  Add material" };
            // One button serves both lists, and the current mode picks what is created.
            _addButton.Click += delegate { if (_mode == ModeLayers) AddLayerMaterial(); else AddMaterial(); };

            _modeHost = new Panel { Content = BuildModeSwitch() };
            var left = new DynamicLayout { Padding = 12, Spacing = new Size(0, 8) };
            left.AddRow(_modeHost);
            // The third argument lets the list card take up the spare vertical space of the rail.
            left.Add(FacetUiStyle.Card(_list), null, true);  // the card holds the gray list border
            left.AddRow(_addButton);
            var leftPanel = new Panel { Content = left, BackgroundColor = FacetUiStyle.RailBackgroundColor };

            var libraryMenuButton = FacetUiStyle.SmallIconButton("⋯", delegate { ShowLibraryMenu(); }, false, "Library options", new Size(30, 30), null, null, null, 12f);
            var libraryMenuBar = new TableLayout { Padding = new Padding(0, 6, 10, 0) };
            libraryMenuBar.Rows.Add(new TableRow(new TableCell(new Panel(), true), new TableCell(libraryMenuButton, false)));
            _detailHost = new Panel();
            var rightPanel = new TableLayout { BackgroundColor = Colors.White };
            rightPanel.Rows.Add(new TableRow(libraryMenuBar));
            // Only the detail row scales, so the menu bar keeps its height.
            rightPanel.Rows.Add(new TableRow(_detailHost) { ScaleHeight = true });
            var splitter = new Splitter
            {
                Orientation = Orientation.Horizontal,
                FixedPanel = SplitterFixedPanel.Panel1,
                Panel1 = leftPanel,
                Panel2 = rightPanel,
                Panel1MinimumSize = 200,
                Panel2MinimumSize = 320,
                Position = LoadSavedSplit() ?? 340
            };
            splitter.PositionChanged += delegate { SaveSplit(splitter.Position); };
            return splitter;
        }

        /// <summary>
        /// int.MinValue stands for "not stored". Values outside 200–800 are ignored, and the
        /// default of 340 applies.
        /// </summary>
        private static int? LoadSavedSplit()
        {
            try
            {
                var settings = FacetPlugin.Instance?.Settings;
                if (settings == null) return null;
                // Settings access errors are swallowed, because layout persistence must never
                // block the window from opening.
                int value = settings.GetInteger("FacetMaterialsSplit", int.MinValue);
                if (value >= 200 && value <= 800) return value;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Saves every position the splitter reports. LoadSavedSplit is where the range is
        /// enforced.
        /// </summary>
        private static void SaveSplit(int position)
        {
            try
            {
                var settings = FacetPlugin.Instance?.Settings;
                if (settings != null) settings.SetInteger("FacetMaterialsSplit", position);
            }
            catch { }
        }

        // two-way switch for the list's content: materials vs layer materials
        private Control BuildModeSwitch()
        {
            // Each toggle is rebuilt with its checked state from _mode, so SelectMode swaps in a
            // whole new switch instead of updating the buttons.
            Control ModeButton(string label, string mode) => FacetUiStyle.NeutralToggleButton(
                label, delegate { SelectMode(mode); }, _mode == mode, new Size(134, 26), 9f);
            return new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4,
                Items = { ModeButton("Materials", ModeMaterials), ModeButton("Layers", ModeLayers) } };
        }

        private void SelectMode(string mode)
        {
            // Clicking the active mode does nothing, which avoids a pointless list rebuild.
            if (_mode == mode) return;
            // Commits a pending rename while the name box still refers to a material, before the
            // list changes to layers.
            CommitName();
            _mode = mode;
            _modeHost.Content = BuildModeSwitch();
            _addButton.Text = mode == ModeLayers ? "+  Add layer material" : "+  Add material";
            // Reselects the row last used in the target mode. If that key is gone, RefreshList
            // falls back to the first row.
            RefreshList(mode == ModeLayers ? _currentLayerKey : _current);
        }

        // A single list row: color chip | name | marker pill and right-aligned tag.
        private void PaintListRow(object sender, CellPaintEventArgs e)
        {
            // Paints a row in either mode from nothing but its name string. In materials mode the
            // colour, tag and marker are looked up again on each repaint.
            var g = e.Graphics;
            g.AntiAlias = true;
            string name = e.Item as string ?? "";
            RectangleF rect = e.ClipRectangle;
            bool selected = e.CellState.HasFlag(CellStates.Selected);
            g.FillRectangle(selected ? Color.FromArgb(0xE9, 0xE9, 0xE9) : Colors.White, rect); // gray selection
            if (_mode == ModeLayers)
            {
                PaintLayerListRow(g, rect, name, selected);
                return;
            }
            var entry = EntryOf(name);
            // Missing or malformed colours fall back to a light grey chip.
            Color? chip = ParseHex((string)entry?["color"]);
            DrawRowChip(g, rect, chip ?? Color.FromArgb(0xD5, 0xD5, 0xD5));
            string tag = SizeTag(name, entry);
            // CUSTOM for names outside the shipped set, EDITED for shipped names with a non-empty
            // override, and no marker otherwise.
            string marker = !IsShipped(name) ? "CUSTOM" : (IsEdited(name) ? "EDITED" : null);
            // "!" badge (a build-up layer references an unknown layer material)
            float textX = rect.X + 30;
            // The badge reuses MissingLayerKeys, so it appears exactly when the detail pane would
            // show its missing-materials warning. The name then moves 10 px right to clear it.
            if (MissingLayerKeys(entry).Count > 0)
            {
                var badgeFont = new Font(FontFamilies.Sans, 9, FontStyle.Bold);
                g.DrawText(badgeFont, Color.FromArgb(0xC8, 0x4A, 0x3F),
                    new PointF(rect.X + 26, rect.Y + (rect.Height - g.MeasureString(badgeFont, "!").Height) / 2f), "!");
                textX += 10;
            }
            DrawRowText(g, rect, name, tag, marker, selected, textX);
        }

        private void PaintLayerListRow(Graphics g, RectangleF rect, string key, bool selected)
        {
            var material = FindLayerMaterial(key);
            // A key that no longer resolves, for example just after a delete, leaves the row blank
            // apart from its background.
            if (material == null) return;
            DrawRowChip(g, rect, material.Color);
            string tag = "λ " + material.Lambda.ToString("0.###", CultureInfo.InvariantCulture);
            var overrideEntry = LayerOverrides?[key] as JObject;
            // The marker rules mirror materials mode: a non-palette key is CUSTOM, and a palette
            // key with a non-empty override is EDITED.
            string marker = FacetLayerPalette.Find(key) == null ? "CUSTOM"
                : (overrideEntry != null && overrideEntry.HasValues ? "EDITED" : null);
            DrawRowText(g, rect, material.Name, tag, marker, selected, rect.X + 30);
        }

        private static void DrawRowChip(Graphics g, RectangleF rect, Color color)
        {
            // A 12×12 chip, 10 px in from the left, centred vertically in the row.
            var chipRect = new RectangleF(rect.X + 10, rect.Y + (rect.Height - 12) / 2f, 12, 12);
            g.FillPath(color, GraphicsPath.GetRoundRect(chipRect, 3));
        }

        private static void DrawRowText(Graphics g, RectangleF rect, string text, string tag, string marker, bool selected, float textX)
        {
            // Lays out from the right edge leftwards: tag, then marker, then the clipped name.
            // With rect.Right at 300 and a 30 px wide tag, the tag starts at 260 and the marker
            // works back from 254.
            float rightEdge = rect.Right - 10;
            if (!string.IsNullOrEmpty(tag))
            {
                var tagFont = new Font(FontFamilies.Sans, 7, FontStyle.None);
                var tagSize = g.MeasureString(tagFont, tag);
                rightEdge = rect.Right - tagSize.Width - 10;
                g.DrawText(tagFont, Color.FromArgb(0x9A, 0x92, 0x8C),
                    new PointF(rightEdge, rect.Y + (rect.Height - tagSize.Height) / 2), tag);
                // A 6 px gap between the tag and anything placed to its left.
                rightEdge -= 6;
            }
            // marker pill (EDITED / CUSTOM) in front of the tag
            if (!string.IsNullOrEmpty(marker))
            {
                var markerFont = new Font(FontFamilies.Sans, 7, FontStyle.Bold);
                var markerSize = g.MeasureString(markerFont, marker);
                // With a 40 px marker and rightEdge at 254, rightEdge becomes 208 and the marker
                // text is drawn from 214. The name is then clipped at 208.
                rightEdge -= markerSize.Width + 6;
                g.DrawText(markerFont, FacetUiStyle.BrandColor, new PointF(rightEdge + 6, rect.Y + (rect.Height - markerSize.Height) / 2), marker);
            }
            var font = new Font(FontFamilies.Sans, 9, selected ? FontStyle.Bold : FontStyle.None);
            var size = g.MeasureString(font, text);
            // Clips the name so long names stop before the marker and tag. Math.Max keeps the
            // width from going negative in very narrow rows.
            g.SetClip(new RectangleF(rect.X, rect.Y, Math.Max(0, rightEdge - rect.X), rect.Height));
            g.DrawText(font, Color.FromArgb(0x20, 0x20, 0x20), new PointF(textX, rect.Y + (rect.Height - size.Height) / 2), text);
            g.ResetClip();
        }

        /// <summary>
        /// Builds the small right-hand size tag. Profiles get a square symbol, massive entries and
        /// entries without a positive thickness get nothing, and others show the thickness in whole
        /// cm or mm.
        /// </summary>
        private static string SizeTag(string name, JObject entry)
        {
            string category = CategoryOf(name, entry);
            if (category == CategoryProfile) return "□";
            if (category == CategoryMassive) return "";
            double? t = ReadNumber(entry, "defaultThickness");
            if (!t.HasValue || t.Value <= 0) return "";
            double cm = t.Value * 100.0;
            // Whole centimetres from 10 mm up are shown in cm. For example 0.2 gives "20 cm",
            // while 0.028 (2.8 cm) falls through to "28 mm" and 0.005 gives "5 mm".
            if (t.Value >= 0.01 && Math.Abs(cm - Math.Round(cm)) < 1e-9) return Math.Round(cm).ToString(CultureInfo.InvariantCulture) + " cm";
            return Math.Round(t.Value * 1000.0).ToString(CultureInfo.InvariantCulture) + " mm";
        }

        private static double? ReadNumber(JObject entry, string key)
        {
            // Missing keys, nulls and tokens that fail the double conversion all yield null, so
            // callers can supply their own default with ??.
            try { return (double?)entry?[key]; } catch { return null; }   // tolerates strings and bools
        }

        // --- data -----------------------------------------------------------

        private void RefreshList(string selectName)
        {
            // Rebinds the list for the current mode, then selects selectName. It falls back to the
            // first row when that name is missing, and clears the detail when the list is empty.
            _names = _mode == ModeLayers ? AllLayerKeys() : MaterialNamesForList();
            // Suppresses the SelectionChanged handler during rebinding. The selection set after
            // _loading is cleared then loads the detail once.
            _loading = true;
            // Assigning null first makes the grid drop its cached rows, so edited names and
            // markers repaint.
            _list.DataStore = null;           // forces a full reload on Eto GridView
            _list.DataStore = _names;
            _loading = false;
            int index = selectName != null ? _names.IndexOf(selectName) : -1;
            if (index < 0 && _names.Count > 0) index = 0;
            // With no rows at all, there is no selection change to trigger the detail refresh, so
            // LoadSelection is called directly to show an empty, disabled pane.
            if (index >= 0) _list.SelectedRow = index; else LoadSelection();
        }

        private List<string> MaterialNamesForList()
        {
            // Shipped names come first in shipped order, even when they have no override. Custom
            // names follow in file order, with override keys of shipped names excluded.
            var names = new List<string>();
            var shipped = FacadeRateLibrary.ShippedRoot[ModeMaterials] as JObject;
            if (shipped != null)
                foreach (JProperty property in shipped.Properties()) names.Add(property.Name);
            foreach (JProperty property in Materials.Properties())
                if (!IsShipped(property.Name)) names.Add(property.Name);
            return names;
        }

        // build-up layers whose material is not in the library at all (neither palette nor custom)
        private List<string> MissingLayerKeys(JObject entry)
        {
            var missing = new List<string>();
            var layers = entry?[ModeLayers] as JArray;
            if (layers != null)
                foreach (JObject layer in layers.OfType<JObject>())
                {
                    string key = (string)layer[CategoryMaterial];
                    if (!string.IsNullOrWhiteSpace(key) && FindLayerMaterial(key) == null && !missing.Contains(key))
                        missing.Add(key);
                }
            return missing;
        }

        /// <summary>
        /// Restores the last window position only when both coordinates were stored and the point
        /// passes the screen check, so the window does not open off-screen after a monitor change.
        /// </summary>
        private static Point? LoadSavedLocation()
        {
            try
            {
                var settings = FacetPlugin.Instance?.Settings;
                if (settings == null) return null;
                int x = settings.GetInteger("FacetMaterialsX", int.MinValue);
                int y = settings.GetInteger("FacetMaterialsY", int.MinValue);
                if (x != int.MinValue && y != int.MinValue && GalleryWindow.IsOnAnyScreen(new Point(x, y)))
                    return new Point(x, y);
            }
            catch { }
            return null;
        }

        private void SaveLocation()
        {
            try
            {
                var settings = FacetPlugin.Instance?.Settings;
                if (settings == null) return;
                settings.SetInteger("FacetMaterialsX", Location.X);
                settings.SetInteger("FacetMaterialsY", Location.Y);
            }
            catch { }
        }

        /// <summary>
        /// A stored size smaller than MinimumSize is raised to it. For example, a stored 600×400
        /// becomes 720×500.
        /// </summary>
        private Size? LoadSavedSize()
        {
            try
            {
                var settings = FacetPlugin.Instance?.Settings;
                if (settings == null) return null;
                int w = settings.GetInteger("FacetMaterialsW", int.MinValue);
                int h = settings.GetInteger("FacetMaterialsH", int.MinValue);
                if (w != int.MinValue && h != int.MinValue)
                    return new Size(Math.Max(w, MinimumSize.Width), Math.Max(h, MinimumSize.Height));
            }
            catch { }
            return null;
        }

        private void SaveSize()
        {
            try
            {
                var settings = FacetPlugin.Instance?.Settings;
                if (settings == null) return;
                settings.SetInteger("FacetMaterialsW", ClientSize.Width);
                settings.SetInteger("FacetMaterialsH", ClientSize.Height);
            }
            catch { }
        }

        // Explicit category from the JSON, with the basis/naming fallback for
        // not-yet-normalized entries (basis wins over the name).
        private static string CategoryOf(string name, JObject entry)
        {
            // Explicit values are trimmed and lower-cased, so " Glazing " still counts as glazing.
            string explicitCategory = ((string)entry?["category"] ?? "").Trim().ToLowerInvariant();
            if (explicitCategory == CategoryAssembly || explicitCategory == CategoryGlazing
                || explicitCategory == CategoryMaterial || explicitCategory == CategoryProfile
                || explicitCategory == CategoryMassive) return explicitCategory;
            // Without a basis, "m2" is assumed. "m" maps to profile and "m3" to massive; an
            // unknown basis drops through to the name and uValue checks.
            string basis = ((string)entry?["basis"] ?? "m2").Trim().ToLowerInvariant();
            if (basis == "m") return CategoryProfile;
            if (basis == "m3") return CategoryMassive;
            // For example, an entry named "Timber Frame Assembly" with basis m2 and no category
            // becomes an assembly, even if it also has a uValue.
            if ((name ?? "").IndexOf("Assembly", StringComparison.OrdinalIgnoreCase) >= 0) return CategoryAssembly;
            if (entry?["uValue"] != null) return CategoryGlazing;
            return CategoryMaterial;
        }

        private static string BasisFor(string category)
        {
            // Only massive entries are volumetric. Every other category is rated per square metre.
            return category == CategoryMassive ? "m3" : "m2";
        }

        /// <summary>
        /// Rebuilds the right pane for the selected row. Layer-editor fields are reset first, so
        /// handlers left over from the previous detail find null and stop instead of writing to the
        /// new entry.
        /// </summary>
        private void LoadSelection()
        {
            int index = _list.SelectedRow;
            string selected = index >= 0 && index < _names.Count ? _names[index] : null;
            _loading = true;
            // Clearing _nameBox here keeps a later CommitName from renaming with a text box that
            // belongs to the previous selection.
            _layers = null; _layersHost = null; _sectionPreview = null; _totalMmLabel = _totalULabel = _totalCo2Label = null; _nameBox = null;
            if (_mode == ModeLayers)
            {
                _currentLayerKey = selected;
                _detailHost.Content = selected != null
                    ? new Scrollable { Border = BorderType.Line, ExpandContentWidth = true, Content = BuildLayerMaterialDetail(selected) }
                    : new Panel();
                _detailHost.Enabled = selected != null;
                // Layers mode ends here. _current is left alone so switching back restores the
                // previous material.
                _loading = false; return;
            }
            _current = selected;
            // The detail is built from the merged entry, so shipped values appear in the fields
            // even when no override exists yet.
            var entry = EntryOf(_current);
            _detailHost.Content = entry != null
                ? new Scrollable { Border = BorderType.Line, ExpandContentWidth = true, Content = BuildDetail(entry) }
                : new Panel();
            // A null entry, such as an out-of-range row, disables the pane as well as emptying it.
            _detailHost.Enabled = entry != null;
            _loading = false;
        }

        /// <summary>
        /// Returns the object that edits must be written to. For custom entries that is the entry
        /// itself; for shipped entries it is the override object, created empty on first use.
        /// </summary>
        private JObject CurrentEntry()
        {
            if (_current == null) return null;
            if (!IsShipped(_current)) return Materials[_current] as JObject;
            var entry = Materials[_current] as JObject;
            // The new override starts empty. If nothing is written into it, IsEdited still reports
            // false, and CleanShippedDiff or the next migration removes it.
            if (entry == null) { entry = new JObject(); Materials[_current] = entry; }
            return entry;
        }

        /// <summary>
        /// Every edit path calls this after writing. In materials mode it also strips override
        /// values that now equal the shipped ones.
        /// </summary>
        private void MarkDirty()
        {
            _dirty = true;
            // For example, retyping the shipped co2 value into a field writes an override with
            // that value. Without this cleanup the entry would stay marked EDITED.
            if (_mode == ModeMaterials) CleanShippedDiff(_current);   // shipped values written as overrides would otherwise linger
        }

        // --- detail ---------------------------------------------------------

        private Control BuildDetail(JObject entry)
        {
            var layout = new DynamicLayout { Padding = new Padding(20, 2, 20, 14), Spacing = new Size(14, 6) };
            string category = CategoryOf(_current, entry);
            bool shipped = IsShipped(_current);

            // card header: category + status badge, and the row actions
            var actions = new List<Button>();
            // "Reset to default" appears only for shipped names that carry real overrides.
            if (shipped && IsEdited(_current))
            {
                var reset = BarButton("Reset to default");
                // Removing the override makes EntryOf return the plain shipped entry again. The
                // detail is rebuilt so every field shows the shipped values.
                reset.Click += delegate { Materials.Remove(_current); _dirty = true; LoadSelection(); RepaintCurrentRow(); };
                actions.Add(reset);
            }
            var duplicate = BarButton("Duplicate material");
            duplicate.Click += delegate { DuplicateCurrent(); };
            actions.Add(duplicate);
            layout.AddRow(InfoBar(shipped ? "Built-in Material" : "Custom Material", actions));

            // name - built-in entries show it read-only, custom entries can be renamed here
            Control nameControl;
            // Shipped names cannot be renamed, because the override must stay keyed to the shipped
            // name for the merge to find it.
            if (shipped)
            {
                _nameBox = null;
                var nameLabel = new Label { Text = _current, Font = new Font(FontFamilies.Sans, 12, FontStyle.Bold), TextColor = Color.FromArgb(0x20, 0x20, 0x20), Wrap = WrapMode.None };
                nameControl = new Panel { Height = 30, Content = FacetUiStyle.CenterVertically(nameLabel) };
            }
            else
            {
                _nameBox = new TextBox { Text = _current, Font = new Font(FontFamilies.Sans, 12, FontStyle.Bold), Height = 30 };
                // The rename is committed on focus loss or Enter, not on every keystroke, so
                // intermediate names never move the JSON property.
                _nameBox.LostFocus += delegate { CommitName(); };
                _nameBox.KeyDown += delegate (object sender, KeyEventArgs e) { if (e.Key == Keys.Enter) { CommitName(); e.Handled = true; } };
                nameControl = _nameBox;
            }

            var categoryBox = new DropDown { Width = 200 };
            categoryBox.Items.Add(new ListItem { Text = "Assembly  (wall build-up)", Key = CategoryAssembly });
            categoryBox.Items.Add(new ListItem { Text = "Glass & Spandrel", Key = CategoryGlazing });
            categoryBox.Items.Add(new ListItem { Text = "Material  (by area)", Key = CategoryMaterial });
            categoryBox.Items.Add(new ListItem { Text = "Profile  (full surface)", Key = CategoryProfile });
            categoryBox.Items.Add(new ListItem { Text = "Massive  (by volume)", Key = CategoryMassive });
            // The category is set before the handler is attached, so choosing the initial value
            // does not rewrite the entry.
            categoryBox.SelectedKey = category;
            categoryBox.SelectedKeyChanged += delegate { CommitCategory(categoryBox.SelectedKey); };

            // Refreshes the shared swatch colour from this entry, falling back to the default grey
            // when the colour is missing or unreadable.
            _color = ParseHex((string)entry["color"]) ?? Color.FromArgb(0xB5, 0xBB, 0xBF);
            _colorSwatch = FacetUiStyle.ColorSwatchButton(() => _color, PickColor, new Size(64, 23));

            layout.AddRow(Field(Caption("Name"), nameControl));
            // Only glass and plain materials show the transparency field. Assemblies, profiles and
            // massive entries get an empty placeholder cell instead.
            bool hasTransparency = category == CategoryGlazing || category == CategoryMaterial;
            var metaRow = new TableLayout { Spacing = new Size(14, 0) };
            metaRow.Rows.Add(new TableRow(
                new TableCell(Field(Caption("Category"), categoryBox), false),
                new TableCell(Field(GridCaption("Colour", 64), FacetUiStyle.CenterVertically(_colorSwatch)), false),
                new TableCell(hasTransparency ? TransparencyControl(entry) : new Panel(), false),
                new TableCell(new Panel(), true)));
            layout.AddRow(metaRow);

            layout.Add(Spacer(4));

            // Any category not matched here, including anything CategoryOf could not classify,
            // gets the plain material section.
            switch (category)
            {
                case CategoryAssembly: AddAssemblySection(layout, entry); break;
                case CategoryGlazing: AddGlazingSection(layout, entry); break;
                case CategoryProfile: AddProfileSection(layout, entry); break;
                case CategoryMassive: AddMassiveSection(layout, entry); break;
                default: AddMaterialSection(layout, entry); break;
            }

            layout.Add(Spacer(6));
            // The warning lists the raw keys, so the user can see exactly which references fail to
            // resolve.
            var missing = MissingLayerKeys(entry);
            if (missing.Count > 0)
                layout.AddRow(new Label
                {
                    Text = "! Missing layer materials: " + string.Join(", ", missing)
                        + " - restore or replace them before editing the layers (unknown layers are dropped on edit).",
                    TextColor = Color.FromArgb(0xC8, 0x4A, 0x3F),
                    Font = new Font(FontFamilies.Sans, 8, FontStyle.None),
                    Wrap = WrapMode.Word,
                    Width = 200
                });
            // A trailing expanding row pushes the form to the top of the scroll area.
            layout.Add(null, null, true);
            return layout;
        }

        // tinted card header for the detail pane: title on the left, row actions on the right
        private static Control InfoBar(string text, List<Button> buttons)
        {
            var bar = new TableLayout { Spacing = new Size(8, 0) };
            var cells = new List<TableCell> { new TableCell(FacetUiStyle.CenterVertically(Hint(text)), true) };
            foreach (var button in buttons) cells.Add(new TableCell(FacetUiStyle.CenterVertically(button), false));
            bar.Rows.Add(new TableRow(cells.ToArray()));
            return new Panel { Height = 32, Content = bar };
        }

        private static Button BarButton(string text)
        {
            // Pads the text with spaces to widen the button.
            return new Button { Text = "  " + text + "  ", BackgroundColor = Colors.White };
        }

        // the transparency field (0-100%), shown next to the color in the glazing and material
        // categories; drives the glass look in the viewport preview and the sun check
        private Control TransparencyControl(JObject entry)
        {
            double value = ReadNumber(entry, "transparency") ?? 0;
            var box = new TextBox
            {
                Text = ((int)Math.Round(value * 100.0)).ToString(CultureInfo.InvariantCulture),
                Width = 50,
                MaxLength = 3
            };
            // Empty text or 0 removes the key, so "no transparency" is stored as an absence.
            // Values outside 0–100 or non-integers are ignored until the text becomes valid.
            box.TextChanged += delegate
            {
                if (_loading) return;
                var target = CurrentEntry();
                if (target == null) return;
                string text = (box.Text ?? "").Trim();
                if (text.Length == 0)
                {
                    if (target.Property("transparency") != null) { target.Remove("transparency"); MarkDirty(); }
                    return;
                }
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent)) return;
                if (percent < 0 || percent > 100) return;
                if (percent <= 0)
                {
                    if (target.Property("transparency") != null) { target.Remove("transparency"); MarkDirty(); }
                    return;
                }
                // Stores a fraction: typing "35" writes 0.35.
                target["transparency"] = percent / 100.0;
                MarkDirty();
            };
            var content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { box, new Label { Text = "%", TextColor = Color.FromArgb(0x9A, 0x92, 0x8C) } }
            };
            return Field(Caption("Transparency"), content);
        }

        // Glazing / spandrel: no layer editor - insulating glass is not a layer build-up
        private void AddGlazingSection(DynamicLayout layout, JObject entry)
        {
            layout.AddRow(FacetUiStyle.GroupHeader("Glazing"));
            layout.AddRow(Twin(
                NumberField(entry, "CO2 (kg / m²)", "co2"),
                NumberField(entry, "U-Value (W/m²K)", "uValue")));
            layout.AddRow(Twin(
                NumberField(entry, "Glass thickness (m)", "defaultThickness"),
                new Panel()));
            // The shipped hint text states the expected thickness ranges. No validation is applied
            // to the field itself.
            layout.AddRow(Hint("Thickness describes the glazing unit itself (28 mm DGU, 44 mm TGU; a laminated second skin ~16-20 mm). Transparency drives the viewport preview and the sun check - keep 0 for spandrels."));
        }

        // plain material: scalar CO2 plus a nominal thickness used as the CO2 basis
        private void AddMaterialSection(DynamicLayout layout, JObject entry)
        {
            layout.AddRow(FacetUiStyle.GroupHeader("Material"));
            layout.AddRow(Twin(
                NumberField(entry, "CO2 (kg / m²)", "co2"),
                NumberField(entry, "Nominal thickness (m) - CO2 basis", "defaultThickness")));
            layout.AddRow(Hint("The CO2 rate counts per m² of facade surface at the nominal thickness."));
        }

        // profile: a linear member (fin) - CO2 per m² of surface
        private void AddProfileSection(DynamicLayout layout, JObject entry)
        {
            layout.AddRow(FacetUiStyle.GroupHeader("Profile"));
            layout.AddRow(Twin(
                NumberField(entry, "CO2 (kg / m² surface)", "co2"),
                NumberField(entry, "Sheet/wall gauge (m)", "defaultThickness")));
            layout.AddRow(Hint("For fins and other linear members: the CO2 rate counts every m² of surface - both sides of a fin count."));
        }

        // massive: by modeled volume
        private void AddMassiveSection(DynamicLayout layout, JObject entry)
        {
            layout.AddRow(FacetUiStyle.GroupHeader("Massive"));
            // Massive entries show a CO2 field only. CommitCategory also removes defaultThickness
            // for this category.
            layout.AddRow(Twin(NumberField(entry, "CO2 (kg / m³)", "co2"), new Panel()));
            layout.AddRow(Hint("The CO2 rate counts per m³ of modeled volume."));
        }

        // --- layer material detail -------------------------------------------
        // Layer materials as reusable building blocks for the assembly layer editor. Built-in
        // entries are overridden in layerMaterials[*] of rates.json; custom entries are added to
        // that block. Each edit recomputes every layered assembly that uses the material.
        private Control BuildLayerMaterialDetail(string key)
        {
            var material = FindLayerMaterial(key);
            bool shipped = FacetLayerPalette.Find(key) != null;
            var overrideEntry = LayerOverrides?[key] as JObject;
            bool edited = shipped && overrideEntry != null && overrideEntry.HasValues;
            // Counted once when the detail is built. The hint text does not update if usage
            // changes while this pane is open.
            int usage = CountLayerUsage(key);

            var layout = new DynamicLayout { Padding = new Padding(20, 2, 20, 14), Spacing = new Size(14, 6) };
            var actions = new List<Button>();
            if (edited)
            {
                var resetLayer = BarButton("Reset to default");
                resetLayer.Click += delegate { ResetLayerMaterial(key); };
                actions.Add(resetLayer);
            }
            var duplicateLayer = BarButton("Duplicate material");
            duplicateLayer.Click += delegate { DuplicateLayerMaterial(key); };
            actions.Add(duplicateLayer);
            layout.AddRow(InfoBar(shipped ? "Built-in Layer Material" : "Custom Layer Material", actions));

            var nameBox = new TextBox { Text = material.Name, Font = new Font(FontFamilies.Sans, 12, FontStyle.Bold) };
            // Every keystroke writes the name. Empty text is ignored, so the name is never blanked
            // and the last non-empty value stays.
            nameBox.TextChanged += delegate
            {
                if (_loading) return;
                string text = (nameBox.Text ?? "").Trim();
                if (text.Length == 0) return;
                LayerEntry(key)["name"] = text;
                // If the typed name matches the palette name again, the override key is dropped at
                // once.
                CleanLayerOverride(key);
                MarkDirty();
                RepaintCurrentRow();
            };

            var lambdaBox = new TextBox { Text = material.Lambda.ToString("0.###", CultureInfo.InvariantCulture), Width = 80 };
            // Lambda must be positive because it is a divisor in the thermal resistance. CO2
            // accepts zero.
            lambdaBox.TextChanged += delegate { CommitLayerNumber(key, "lambda", lambdaBox, true); };
            var co2Box = new TextBox { Text = material.Co2PerCbm.ToString("0.#", CultureInfo.InvariantCulture), Width = 80 };
            co2Box.TextChanged += delegate { CommitLayerNumber(key, "co2", co2Box, false); };

            _color = material.Color;
            Drawable swatch = null;
            // The closure needs the swatch variable to invalidate itself, which is why it is
            // declared before it is assigned.
            swatch = FacetUiStyle.ColorSwatchButton(() => _color, delegate
            {
                var dialog = new ColorDialog { Color = _color };
                if (dialog.ShowDialog(this) != DialogResult.Ok) return;
                _color = dialog.Color;
                // Stored as #RRGGBB, the same form ParseHex reads back.
                LayerEntry(key)["color"] = $"#{_color.Rb:X2}{_color.Gb:X2}{_color.Bb:X2}";
                CleanLayerOverride(key);
                MarkDirty();
                swatch.Invalidate();
                RepaintCurrentRow();
            }, new Size(84, 24));

            layout.AddRow(Field(Caption("Name"), nameBox));
            layout.AddRow(FacetUiStyle.GroupHeader("Layer values"));
            layout.AddRow(Twin(
                Field(Caption("λ - thermal conductivity (W/mK)"), lambdaBox),
                Field(Caption("CO2 (kg / m³)"), co2Box)));
            layout.AddRow(Twin(Field(Caption("Display color"), FacetUiStyle.CenterVerticallyStretched(swatch)), new Panel()));
            layout.Add(Spacer(6));
            layout.AddRow(Hint(usage <= 0
                ? "Not used by any assembly build-up yet."
                : $"Used in {usage} assembly build-up{(usage == 1 ? "" : "s")} - edits recompute their U and CO2 immediately."));
            layout.Add(null, null, true);
            return layout;
        }

        // drop an override property that matches the shipped value, and the entry if now empty
        private void CleanLayerOverride(string key)
        {
            var shipped = FacetLayerPalette.Find(key);
            var block = LayerOverrides;
            if (shipped == null || !(block?[shipped.Key] is JObject entry)) return;
            if ((string)entry["name"] == shipped.Name) entry.Remove("name");
            // A missing value reads as NaN, so the difference is NaN and the comparison is false.
            // The remove then runs only for a stored lambda within 1e-12 of the palette value.
            if (Math.Abs((ReadNumber(entry, "lambda") ?? double.NaN) - shipped.Lambda) < 1e-12) entry.Remove("lambda");
            if (Math.Abs((ReadNumber(entry, "co2") ?? double.NaN) - shipped.Co2PerCbm) < 1e-12) entry.Remove("co2");
            Color? color = ParseHex((string)entry["color"]);
            // An unparseable colour string is left in place, because only a parsed colour can be
            // compared.
            if (color.HasValue && color.Value == shipped.Color) entry.Remove("color");
            // Removing the empty override clears the EDITED marker, and FindLayerMaterial then
            // returns the palette entry itself.
            if (!entry.HasValues) block.Remove(shipped.Key);
        }

        /// <summary>
        /// Drops the whole override, then recomputes the dependent assemblies so their stored U and
        /// CO2 match the restored values.
        /// </summary>
        private void ResetLayerMaterial(string key)
        {
            var block = LayerOverrides;
            // Nothing to reset: no block, or no override for this key.
            if (block == null || block[key] == null) return;
            block.Remove(key);
            _dirty = true;
            RecomputeAllLayeredAssemblies();
            RefreshList(key);
        }

        /// <summary>
        /// Parses the field using either a comma or a dot as the decimal separator. For example,
        /// "0,035" is read as 0.035.
        /// </summary>
        private void CommitLayerNumber(string key, string jsonKey, TextBox box, bool requirePositive)
        {
            if (_loading) return;
            string raw = (box.Text ?? "").Trim().Replace(',', '.');
            // Unparseable text, such as a lone "-", is ignored, so the last valid value stays
            // stored while typing.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return;
            if (requirePositive && value <= 0) return;
            LayerEntry(key)[jsonKey] = value;
            CleanLayerOverride(key);
            MarkDirty();
            // Recomputes every layered assembly on each valid keystroke, so totals in other
            // entries follow immediately.
            RecomputeAllLayeredAssemblies();
            RepaintCurrentRow();
        }

        /// <summary>
        /// Creates a custom layer material with fixed starter values under the first free custom-N
        /// key.
        /// </summary>
        private void AddLayerMaterial()
        {
            var existing = AllLayerKeys();
            string key = "custom-1";
            // Finds the first custom-N key not already taken. With custom-1 and custom-2 taken,
            // the loop tries custom-2, then custom-3, and stops at custom-3.
            for (int n = 2; existing.Contains(key); n++) key = "custom-" + n;
            var entry = LayerEntry(key);
            entry["name"] = "New Layer";
            entry["lambda"] = 0.04;
            entry["co2"] = 100;
            entry["color"] = "#D6D3CE";
            MarkDirty();
            RefreshList(key);
        }

        /// <summary>
        /// Copies the resolved values, overrides included, into a new custom key. The copy always
        /// gets a key of its own and never an override of the source.
        /// </summary>
        private void DuplicateLayerMaterial(string key)
        {
            var source = FindLayerMaterial(key);
            if (source == null) return;
            var existing = AllLayerKeys();
            string newKey = "custom-1";
            for (int n = 2; existing.Contains(newKey); n++) newKey = "custom-" + n;
            var entry = LayerEntry(newKey);
            entry["name"] = source.Name + " copy";
            entry["lambda"] = source.Lambda;
            entry["co2"] = source.Co2PerCbm;
            entry["color"] = $"#{source.Color.Rb:X2}{source.Color.Gb:X2}{source.Color.Bb:X2}";
            MarkDirty();
            RefreshList(newKey);
        }

        private void DeleteLayerMaterial(string key)
        {
            // Palette materials cannot be deleted. The context menu also offers Delete only for
            // custom keys.
            if (FacetLayerPalette.Find(key) != null) return;
            int usage = CountLayerUsage(key);
            string message = usage <= 0
                ? "Delete this layer material?"
                : $"Delete this layer material? It is used in {usage} assembly build-up{(usage == 1 ? "" : "s")} - those layers will be removed and the assemblies recomputed.";
            if (MessageBox.Show(this, message, "Facet Materials", MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes) return;
            // After removal the key no longer resolves. The recompute below therefore skips rows
            // that referenced it, because ParseLayers drops unknown materials.
            LayerOverrides?.Remove(key);
            RecomputeAllLayeredAssemblies();
            MarkDirty();
            // Passing null makes RefreshList fall back to the first row.
            RefreshList(null);
        }

        // thermal conductivity / CO2 of a layer row, including any stud substructure inserted
        // inside it (values mix linearly by the substructure volume fraction)
        private void ResolveLayer(LayerRow layer, out double lambda, out double co2PerCbm)
        {
            var material = FindLayerMaterial(layer.Material);
            // Unknown materials or non-positive lambdas fall back to 1.0, so the thermal
            // resistance never divides by zero.
            lambda = material != null && material.Lambda > 0 ? material.Lambda : 1.0;
            co2PerCbm = material != null ? material.Co2PerCbm : 0.0;
            var structure = FacetLayerPalette.FindStructure(layer.Structure);
            if (structure != null)
            {
                var studsMaterial = FindLayerMaterial(structure.Key);
                // The stud fallback of 0.13 applies when the structure's material key does not
                // resolve or has no positive lambda.
                double lambdaStuds = studsMaterial != null && studsMaterial.Lambda > 0 ? studsMaterial.Lambda : 0.13;
                double co2Studs = studsMaterial != null ? studsMaterial.Co2PerCbm : 0.0;
                // A linear mix by fraction. For example, with fraction 0.1, insulation lambda
                // 0.035 and studs 0.13: 0.9×0.035 + 0.1×0.13 = 0.0445.
                lambda = (1 - structure.Fraction) * lambda + structure.Fraction * lambdaStuds;
                co2PerCbm = (1 - structure.Fraction) * co2PerCbm + structure.Fraction * co2Studs;
            }
        }

        /// <summary>
        /// Shows scalar fields for assemblies without usable layers. Otherwise it shows the full
        /// layer editor, extras row, totals and section preview.
        /// </summary>
        private void AddAssemblySection(DynamicLayout layout, JObject entry)
        {
            // Sets the shared _layers list. Its being null is the signal the other layer handlers
            // use to tell that no layer editor is active.
            _layers = ParseLayers(entry);
            layout.AddRow(FacetUiStyle.GroupHeader("Build-up"));
            if (_layers == null)
            {
                // plain assembly: scalar values, no build-up
                layout.AddRow(Twin(
                    NumberField(entry, "CO2 (kg / m²)", "co2"),
                    NumberField(entry, "U-Value (W/m²K)", "uValue")));
                layout.AddRow(Twin(
                    NumberField(entry, "Build-up thickness (m)", "defaultThickness"),
                    new Panel()));
                // Creating a build-up overwrites co2, uValue and defaultThickness with computed
                // values (see CreateLayerBuildUp).
                var createButton = new Button { Text = "Create layer build-up" };
                createButton.Click += delegate { CreateLayerBuildUp(); };
                layout.AddRow(Twin(createButton, new Panel()));
                layout.AddRow(Hint("Manually declared values. Create a layer build-up to have U-value, CO2 and thickness computed from the actual section - and drawn."));
                return;
            }

            // Rows live in their own panel so RebuildLayersEditor can replace them without
            // rebuilding the whole form.
            _layersHost = new Panel();
            RebuildLayersEditor();
            layout.AddRow(_layersHost);
            var addLayer = new Button { Text = "+  Add layer" };
            addLayer.Click += delegate
            {
                // New rows start as 100 mm of mineral wool and rebuild the table so the new row
                // appears.
                _layers.Add(new LayerRow { Material = "mineral-wool", ThicknessM = 0.100 });
                LayersChanged(rebuildRows: true);
            };
            var addBar = new TableLayout { Spacing = new Size(6, 0) };
            addBar.Rows.Add(new TableRow(new TableCell(new Panel { Width = ColIndex }), new TableCell(addLayer), new TableCell(new Panel(), true)));
            layout.AddRow(addBar);

            // additional elements (reveals, flashings...) to the CO2 total
            var extrasBox = new TextBox { Text = NumberText(entry, "extrasCo2"), Width = ColCo2, TextAlignment = TextAlignment.Center };
            // Extra CO2 is added to the layer total. Empty text removes the key, and text that
            // does not parse leaves everything unchanged.
            extrasBox.TextChanged += delegate
            {
                if (_loading) return;
                var target = CurrentEntry();
                if (target == null || _layers == null) return;
                string raw = (extrasBox.Text ?? "").Trim().Replace(',', '.');
                if (raw.Length == 0)
                    target.Remove("extrasCo2");
                else if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var extras))
                    target["extrasCo2"] = extras;
                else return;
                // The merged entry is read after the override was written, so the newly typed
                // extras value is already part of the recompute.
                RecomputeFromLayers(target, EntryOf(_current), _layers);
                MarkDirty(); UpdateComputedLabel(); RepaintCurrentRow();
            };
            var extrasNoteBox = new TextBox { Text = (string)entry["extrasNote"] ?? "", Width = 370 };
            extrasNoteBox.TextChanged += delegate
            {
                if (_loading) return;
                var target = CurrentEntry();
                if (target == null) return;
                string text = (extrasNoteBox.Text ?? "").Trim();
                if (text.Length == 0) target.Remove("extrasNote"); else target["extrasNote"] = text;
                MarkDirty();
            };
            const int notePaneWidth = 370;
            var plusLabel = new Label { Text = "+", TextColor = Color.FromArgb(0x9A, 0x92, 0x8C), Font = new Font(FontFamilies.Sans, 8) };
            var extrasRow = new TableLayout { Spacing = new Size(6, 2) };
            // Uses the same column widths as the layer rows, so the extras field lines up under
            // the CO2/m² column.
            extrasRow.Rows.Add(new TableRow(new TableCell(new Panel { Width = ColIndex }), new TableCell(FixedCell(GridCaptionLabel("Additional elements"), notePaneWidth), false), new TableCell(new Panel { Width = ColMm }), new TableCell(new Panel { Width = ColLambda }), new TableCell(new Panel { Width = ColCo2 }), new TableCell(new Panel { Width = ColButtons }), new TableCell(new Panel(), true)));
            extrasRow.Rows.Add(new TableRow(new TableCell(FixedCell(FacetUiStyle.CenterVertically(plusLabel), ColIndex), false), new TableCell(extrasNoteBox), new TableCell(new Panel { Width = ColMm }), new TableCell(new Panel { Width = ColLambda }), new TableCell(FixedCell(FacetUiStyle.CenterVertically(extrasBox), ColCo2), false), new TableCell(new Panel { Width = ColButtons }), new TableCell(new Panel(), true)));
            layout.AddRow(extrasRow);

            // column totals
            layout.AddRow(new Panel { Height = 1, BackgroundColor = FacetUiStyle.CardBorderColor });
            // The totals labels stay referenced so UpdateComputedLabel can refresh them.
            // LoadSelection clears them when the detail changes.
            _totalMmLabel = TotalLabel(); _totalULabel = TotalLabel(); _totalCo2Label = TotalLabel();
            var totalRow = new TableLayout { Spacing = new Size(6, 2) };
            totalRow.Rows.Add(new TableRow(new TableCell(new Panel { Width = ColIndex }), new TableCell(new Panel { Width = ColLayer }), new TableCell(new Panel { Width = ColStructure }),
                new TableCell(CenteredCell(GridCaptionLabel("mm"), ColMm), false), new TableCell(CenteredCell(GridCaptionLabel("U-Value"), ColLambda), false), new TableCell(CenteredCell(GridCaptionLabel("CO2/m²"), ColCo2), false),
                new TableCell(new Panel { Width = ColButtons }), new TableCell(new Panel(), true)));
            totalRow.Rows.Add(new TableRow(new TableCell(new Panel { Width = ColIndex }), new TableCell(new Panel { Width = ColLayer }), new TableCell(new Panel { Width = ColStructure }),
                new TableCell(CenteredCell(_totalMmLabel, ColMm), false), new TableCell(CenteredCell(_totalULabel, ColLambda), false), new TableCell(CenteredCell(_totalCo2Label, ColCo2), false),
                new TableCell(new Panel { Width = ColButtons }), new TableCell(new Panel(), true)));
            layout.AddRow(totalRow);

            layout.AddRow(Spacer(12));
            // The preview width follows the total build-up thickness. LayersChanged resizes it
            // after each edit.
            _sectionPreview = new Drawable { Size = new Size(SectionPixelWidth(), SectionPreviewHeight) };
            _sectionPreview.Paint += PaintSection;
            // Hit-tests the pointer against the same left-to-right layer strips that PaintSection
            // draws, starting at the same 4 px margin.
            _sectionPreview.MouseMove += delegate (object sender, MouseEventArgs e)
            {
                string tip = null;
                if (_layers != null)
                {
                    float x = 4;
                    foreach (var layer in _layers)
                    {
                        // Zero-width layers can never match, so the tooltip skips them.
                        float w = (float)(layer.ThicknessM * SectionPixelsPerMeter);
                        if (e.Location.X >= x && e.Location.X < x + w)
                        {
                            tip = (FindLayerMaterial(layer.Material)?.Name ?? layer.Material)
                                + (FacetLayerPalette.FindStructure(layer.Structure) is var s && s != null ? " + " + s.Name : "");
                            break;
                        }
                        x += w;
                    }
                }
                if (_sectionPreview.ToolTip != tip) _sectionPreview.ToolTip = tip;   // only on layer change (no flicker)
            };
            var centerRow = new TableLayout();
            centerRow.Rows.Add(new TableRow(new TableCell(new Panel(), true), new TableCell(_sectionPreview, false), new TableCell(new Panel(), true)));
            layout.AddRow(centerRow);
            layout.AddRow(Hint("U-value, CO2 and thickness are computed from the build-up (per EN ISO 6946). Picking this assembly sets the wall thickness in the script. Layer values are edited in the Layers tab."));
            // Fills the totals once, with the values the entry already holds.
            UpdateComputedLabel();
        }

        // Layer rows from the JSON, matched by material name against the palette (and any custom
        // layer materials). Null when there is no usable layers array - the detail then shows the
        // plain values plus a "Create layer build-up" button (non-destructive conversion).
        private List<LayerRow> ParseLayers(JObject entry)
        {
            var array = entry?[ModeLayers] as JArray;
            if (array == null) return null;
            var rows = new List<LayerRow>();
            foreach (JObject layer in array.OfType<JObject>())
            {
                string material = (string)layer[CategoryMaterial];
                double thickness = 0;
                try { thickness = (double?)layer["thickness"] ?? 0; } catch { }
                // Rows with a missing, non-numeric or non-positive thickness are skipped. A
                // non-numeric value is caught and treated as 0.
                if (thickness <= 0) continue;
                var m = FindLayerMaterial(material);
                // Rows whose material does not resolve are skipped. The next WriteLayers therefore
                // removes them from the JSON, as the detail warning says.
                if (m == null) continue;
                string structure = (string)layer["structure"];
                rows.Add(new LayerRow
                {
                    Material = m.Key,
                    ThicknessM = thickness,
                    Structure = FacetLayerPalette.FindStructure(structure)?.Key
                });
            }
            return rows.Count > 0 ? rows : null;
        }

        /// <summary>
        /// Converts the selected plain assembly into a four-layer starter build-up, writes it,
        /// computes its values and rebuilds the detail so the layer editor appears.
        /// </summary>
        private void CreateLayerBuildUp()
        {
            var entry = CurrentEntry();
            if (entry == null) return;
            _layers = new List<LayerRow>
            {
                new LayerRow { Material = "plaster", ThicknessM = 0.010 },
                new LayerRow { Material = "concrete", ThicknessM = 0.200 },
                new LayerRow { Material = "mineral-wool", ThicknessM = 0.180 },
                new LayerRow { Material = "render", ThicknessM = 0.010 }
            };
            WriteLayers(entry, _layers);
            RecomputeFromLayers(entry, EntryOf(_current), _layers);
            MarkDirty();
            // ParseLayers now finds a layers array, so the rebuilt detail shows the editor instead
            // of the scalar fields.
            LoadSelection();
            RepaintCurrentRow();
        }

        /// <summary>
        /// Recreates every row control from _layers. The label lists are refilled in the same
        /// order, so label i always belongs to row i.
        /// </summary>
        private void RebuildLayersEditor()
        {
            _layerULabels.Clear();
            _layerCo2Labels.Clear();
            var table = new DynamicLayout { Spacing = new Size(6, 4) };

            // column captions (a TableRow with spacer cells, so header and rows share exact x positions)
            var header = new TableLayout { Spacing = new Size(6, 0) };
            header.Rows.Add(new TableRow(new TableCell(new Panel { Width = ColIndex }), new TableCell(FixedCell(GridCaptionLabel("Layer, inside to outside"), ColLayer), false), new TableCell(FixedCell(GridCaptionLabel("Structure"), ColStructure), false),
                new TableCell(CenteredCell(GridCaptionLabel("mm"), ColMm), false), new TableCell(CenteredCell(GridCaptionLabel("Lambda"), ColLambda), false), new TableCell(CenteredCell(GridCaptionLabel("CO2/m²"), ColCo2), false),
                new TableCell(new Panel { Width = ColButtons }), new TableCell(new Panel(), true)));
            table.AddRow(header);

            for (int i = 0; i < _layers.Count; i++)
            {
                var layer = _layers[i];
                var materialBox = new DropDown { Width = ColLayer };
                // The dropdown offers every known layer key, with display names as text and keys
                // as values. SelectedKey below therefore matches the canonical key stored in the
                // row.
                foreach (var key in AllLayerKeys())
                {
                    var mat = FindLayerMaterial(key);
                    materialBox.Items.Add(new ListItem { Text = mat.Name, Key = key });
                }
                materialBox.SelectedKey = layer.Material;
                materialBox.SelectedKeyChanged += delegate
                {
                    if (_loading) return;
                    // Support is read from the row's material before the change, not from a value
                    // captured when the row was built, so a second change still compares
                    // correctly.
                    bool wasStructural = FindLayerMaterial(layer.Material)?.SupportsStructure ?? false;   // current, not a captured local
                    layer.Material = materialBox.SelectedKey;
                    bool nowStructural = FindLayerMaterial(layer.Material)?.SupportsStructure ?? false;
                    // Moving a row to a non-insulation material drops its stud structure, so no
                    // stale structure key is written back.
                    if (!nowStructural) layer.Structure = null;   // structure only applies to studs in insulation
                    // crossing the structure boundary changes the row layout - rebuild next cycle
                    if (wasStructural != nowStructural) Application.Instance.AsyncInvoke(delegate { LayersChanged(rebuildRows: true); });
                    else LayersChanged(rebuildRows: false);
                };
                Control structureControl;
                if (FindLayerMaterial(layer.Material)?.SupportsStructure == true)
                {
                    var structureBox = new DropDown { Width = ColStructure, ToolTip = "Stud substructure inside this insulation layer" };
                    // The "-" item has an empty key, and the handler maps it back to null.
                    structureBox.Items.Add(new ListItem { Text = "-", Key = "" });
                    foreach (var s in FacetLayerPalette.Structures)
                        structureBox.Items.Add(new ListItem { Text = s.Name, Key = s.Key });
                    structureBox.SelectedKey = layer.Structure ?? "";
                    structureBox.SelectedKeyChanged += delegate
                    {
                        if (_loading) return;
                        layer.Structure = string.IsNullOrEmpty(structureBox.SelectedKey) ? null : structureBox.SelectedKey;
                        LayersChanged(rebuildRows: false);
                    };
                    structureControl = structureBox;
                }
                else
                {
                    structureControl = new Panel { Width = ColStructure };
                }
                // Shown in whole millimetres. For example, 0.18 m shows as "180", and the
                // three-character limit matches the 999 mm maximum.
                var thicknessBox = new TextBox { Text = Math.Round(layer.ThicknessM * 1000.0).ToString(CultureInfo.InvariantCulture), Width = ColMm, MaxLength = 3, TextAlignment = TextAlignment.Center };
                thicknessBox.TextChanged += delegate
                {
                    if (_loading) return;
                    // Out-of-range or unparseable input is ignored, so the row keeps its last
                    // valid thickness while the user types.
                    if (double.TryParse((thicknessBox.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var mm)
                        && mm > 0 && mm <= 999)
                    {
                        layer.ThicknessM = mm / 1000.0;
                        LayersChanged(rebuildRows: false);
                    }
                };
                var uLabel = new Label { TextColor = Color.FromArgb(0x55, 0x55, 0x55), Font = new Font(FontFamilies.Sans, 8) };
                var co2Label = new Label { TextColor = Color.FromArgb(0x55, 0x55, 0x55), Font = new Font(FontFamilies.Sans, 8) };
                _layerULabels.Add(uLabel); _layerCo2Labels.Add(co2Label);

                // Copies the loop index so each button's closure keeps its own row number.
                int index = i;
                var numberLabel = new Label
                {
                    Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                    TextColor = Color.FromArgb(0x9A, 0x92, 0x8C),
                    Font = new Font(FontFamilies.Sans, 8)
                };
                var upButton = FacetUiStyle.SmallIconButton("▲", delegate { MoveLayer(index, -1); }, false, "Move toward inside", new Size(22, 22), null, null, null, 7f);
                var downButton = FacetUiStyle.SmallIconButton("▼", delegate { MoveLayer(index, +1); }, false, "Move toward outside", new Size(22, 22), null, null, null, 7f);
                // Removing a row rebuilds the table so later rows get new indices and captured
                // closures.
                var removeButton = FacetUiStyle.SmallIconButton("✕", delegate { _layers.RemoveAt(index); LayersChanged(rebuildRows: true); }, false, "Remove layer", new Size(22, 22), null, null, null, 8f);
                var buttons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { upButton, downButton, removeButton } };

                var row = new TableLayout { Spacing = new Size(6, 0) };
                row.Rows.Add(new TableRow(
                    new TableCell(FixedCell(FacetUiStyle.CenterVertically(numberLabel), ColIndex), false),
                    new TableCell(materialBox), new TableCell(structureControl, false),
                    new TableCell(FixedCell(FacetUiStyle.CenterVertically(thicknessBox), ColMm), false),
                    new TableCell(CenteredCell(uLabel, ColLambda), false), new TableCell(CenteredCell(co2Label, ColCo2), false),
                    new TableCell(FixedCell(FacetUiStyle.CenterVertically(buttons), ColButtons), false),
                    new TableCell(new Panel(), true)));
                table.AddRow(row);
            }
            _layersHost.Content = table;
            UpdateLayerValueLabels();
        }

        /// <summary>
        /// Updates the per-row value labels without rebuilding the controls. The loop stops at the
        /// shorter of the two lists, in case they are briefly out of step.
        /// </summary>
        private void UpdateLayerValueLabels()
        {
            if (_layers == null) return;
            for (int i = 0; i < _layers.Count && i < _layerULabels.Count; i++)
            {
                ResolveLayer(_layers[i], out double lambda, out double co2PerCbm);
                // Despite its name, u holds the row's CO2 per square metre: thickness times CO2
                // per cubic metre. For example, 0.18 m × 40 kg/m³ = 7.2.
                double u = _layers[i].ThicknessM * co2PerCbm;
                // The label under the Lambda column shows the blended conductivity. Values below
                // 0.1 get three decimals, for example 0.035, and larger ones two.
                _layerULabels[i].Text = lambda.ToString(lambda < 0.1 ? "0.000" : "0.00", CultureInfo.InvariantCulture);
                _layerCo2Labels[i].Text = u.ToString("0.#", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Swaps a row with its neighbour. Moving the first row up or the last row down does
        /// nothing.
        /// </summary>
        private void MoveLayer(int index, int delta)
        {
            int target = index + delta;
            if (index < 0 || index >= _layers.Count || target < 0 || target >= _layers.Count) return;
            var row = _layers[index];
            _layers[index] = _layers[target];
            _layers[target] = row;
            LayersChanged(rebuildRows: true);
        }

        /// <summary>
        /// The shared commit path for layer edits: write the rows to JSON, recompute the totals,
        /// mark dirty, then refresh the UI. The JSON must be up to date before the merged entry is
        /// read for the totals.
        /// </summary>
        private void LayersChanged(bool rebuildRows)
        {
            var entry = CurrentEntry();
            if (entry == null || _layers == null) return;
            WriteLayers(entry, _layers);
            RecomputeFromLayers(entry, EntryOf(_current), _layers);   // projection uses the merged entry for extras
            MarkDirty();
            // A full rebuild is only needed when rows were added, removed, reordered or changed
            // layout. Value edits just refresh the labels.
            if (rebuildRows) RebuildLayersEditor(); else UpdateLayerValueLabels();
            if (_sectionPreview != null) { _sectionPreview.Size = new Size(SectionPixelWidth(), SectionPreviewHeight); _sectionPreview.Invalidate(); }
            UpdateComputedLabel();
            RepaintCurrentRow();
        }

        // the layer rows as the entry's layers array (material, thickness, optional structure)
        private static void WriteLayers(JObject entry, List<LayerRow> layers)
        {
            var array = new JArray();
            foreach (var layer in layers)
            {
                var obj = new JObject
                {
                    [CategoryMaterial] = layer.Material,
                    ["thickness"] = Math.Round(layer.ThicknessM, 4)
                };
                if (!string.IsNullOrEmpty(layer.Structure)) obj["structure"] = layer.Structure;
                array.Add(obj);
            }
            entry[ModeLayers] = array;
        }

        // U-value / CO2 / thickness from the layer build-up, into the target entry.
        // Extras are read from the merged entry.
        private void RecomputeFromLayers(JObject writeEntry, JObject readEntry, List<LayerRow> layers)
        {
            const double rsi = 0.17;
            // The only surface resistance added is 0.17. For example, a single 0.1 m layer with
            // lambda 0.04 gives R = 0.17 + 2.5 = 2.67 and U = 1/2.67 ≈ 0.37.
            double totalR = rsi, totalCo2 = 0, thickness = 0;
            foreach (var layer in layers)
            {
                if (layer.ThicknessM <= 0) continue;
                ResolveLayer(layer, out double lambda, out double co2PerCbm);
                totalR += layer.ThicknessM / lambda;
                totalCo2 += layer.ThicknessM * co2PerCbm;
                thickness += layer.ThicknessM;
            }
            // With that layer at 100 kg/m³ and extrasCo2 of 5, CO2 = 0.1×100 + 5 = 15.
            totalCo2 += ReadNumber(readEntry, "extrasCo2") ?? 0;   // reveals, flashings...
            // U is rounded to two decimals and CO2 to whole kilograms. Thickness keeps four
            // decimals.
            writeEntry["uValue"] = Math.Round(1.0 / totalR, 2);
            writeEntry["co2"] = Math.Round(totalCo2);
            writeEntry["defaultThickness"] = Math.Round(thickness, 4);
        }

        /// <summary>
        /// Shows the stored totals from the merged entry. This does nothing when no layer editor is
        /// active or no entry is selected.
        /// </summary>
        private void UpdateComputedLabel()
        {
            var entry = EntryOf(_current);
            if (_totalMmLabel == null || entry == null) return;
            double u = ReadNumber(entry, "uValue") ?? 0;
            double c = ReadNumber(entry, "co2") ?? 0;
            double t = ReadNumber(entry, "defaultThickness") ?? 0;
            // Thickness is shown in whole millimetres. For example, 0.4 m shows as 400.
            _totalMmLabel.Text = Math.Round(t * 1000).ToString(CultureInfo.InvariantCulture);
            _totalULabel.Text = u.ToString("0.00", CultureInfo.InvariantCulture);
            _totalCo2Label.Text = c.ToString("0", CultureInfo.InvariantCulture);
        }

        private static Label GridCaptionLabel(string text)
        {
            return new Label { Text = text.ToUpperInvariant(), TextColor = Color.FromArgb(0x9A, 0x92, 0x8C), Font = new Font(FontFamilies.Sans, 7, FontStyle.Bold), Wrap = WrapMode.None };
        }

        private static Label GridCaption(string text, int width)
        {
            var label = GridCaptionLabel(text);
            label.Width = width;
            return label;
        }

        private static Control CenteredCell(Control content, int width)
        {
            var table = new TableLayout();
            table.Rows.Add(new TableRow(new TableCell(new Panel(), true), new TableCell(FacetUiStyle.CenterVertically(content), false), new TableCell(new Panel(), true)));
            return new Panel { Width = width, Content = table };
        }

        private static Control FixedCell(Control content, int width)
        {
            return new Panel { Width = width, Content = content };
        }

        private static Label TotalLabel()
        {
            return new Label { Font = new Font(FontFamilies.Sans, 9, FontStyle.Bold), TextColor = Color.FromArgb(0x20, 0x20, 0x20) };
        }

        /// <summary>
        /// The total thickness at the preview scale plus an 8 px margin, never below 60 px. A 0.40
        /// m build-up gives about 388 px.
        /// </summary>
        private int SectionPixelWidth()
        {
            double total = 0;
            if (_layers != null) foreach (var l in _layers) total += l.ThicknessM;
            return Math.Max(60, (int)Math.Ceiling(total * SectionPixelsPerMeter) + 8);
        }

        // dimensioned section: side labels, hatching and thickness per layer
        private void PaintSection(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;
            var layers = _layers;
            // An empty or zero-thickness build-up draws nothing, which avoids division-free but
            // meaningless geometry.
            if (layers == null || layers.Count == 0 || _sectionPreview == null) return;
            double totalM = 0;
            foreach (var l in layers) totalM += l.ThicknessM;
            if (totalM <= 0) return;

            const float x0 = 4, top = 30;
            // With the 350 px preview this gives 350 − 30 − 36 = 284 px of layer height.
            float bottom = Math.Max(40, _sectionPreview.Height - top - 36);   // ~36px below for labels + dims
            float totalPx = (float)(totalM * SectionPixelsPerMeter);
            var labelFont = new Font(FontFamilies.Sans, 7, FontStyle.Bold);
            var labelColor = Color.FromArgb(0x9A, 0x92, 0x8C);
            g.DrawText(labelFont, labelColor, new PointF(x0, 6), "INSIDE");
            var outsideSize = g.MeasureString(labelFont, "OUTSIDE");
            // The OUTSIDE label is right-aligned to the end of the last layer, not to the control
            // edge.
            g.DrawText(labelFont, labelColor, new PointF(x0 + totalPx - outsideSize.Width, 6), "OUTSIDE");

            var border = new Pen(Color.FromArgb(0x8A, 0x86, 0x80), 1);
            var dimFont = new Font(FontFamilies.Sans, 7, FontStyle.None);
            float dimY = top + bottom + 5;
            // Holds the right end of the last label in each of the two label rows.
            float[] lastDimRight = { float.MinValue, float.MinValue };
            var joints = new List<PointF>();
            float x = x0;
            for (int idx = 0; idx < layers.Count; idx++)
            {
                var layer = layers[idx];
                var material = FindLayerMaterial(layer.Material);
                float w = (float)(layer.ThicknessM * SectionPixelsPerMeter);
                var rect = new RectangleF(x, top, w, bottom);
                g.FillRectangle(material != null ? material.Color : Colors.LightGrey, rect);
                DrawHatch(g, rect, material != null ? material.Hatch : LayerHatch.None);
                // the outermost layer, when structural or air, gets a dashed outer edge
                bool frameAsStructure = idx == layers.Count - 1
                                        && (material?.SupportsStructure == true || string.Equals(material?.Key, "air", StringComparison.OrdinalIgnoreCase));
                if (frameAsStructure)
                {
                    g.DrawLine(border, rect.Left, rect.Top, rect.Right, rect.Top);
                    g.DrawLine(border, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
                    g.DrawLine(border, rect.Left, rect.Top, rect.Left, rect.Bottom);
                    var innerPartition = new Pen(Color.FromArgb(0x8A, 0x86, 0x80), 1f) { DashStyle = DashStyles.Dash };
                    g.DrawLine(innerPartition, rect.Right, rect.Top, rect.Right, rect.Bottom);
                }
                else
                {
                    g.DrawRectangle(border, rect);
                }
                joints.Add(new PointF(x + w / 2, top + bottom / 2));

                // dimension value below the layer; staggered to a second row on overlap
                string dim = Math.Round(layer.ThicknessM * 1000.0).ToString(CultureInfo.InvariantCulture);
                var dimSize = g.MeasureString(dimFont, dim);
                float lx = x + (w - dimSize.Width) / 2;
                // A label moves to the second row when it starts within 3 px of the previous
                // first-row label's right end. Only the first row is checked, so narrow adjacent
                // layers alternate rows.
                int row = lx < lastDimRight[0] + 3 ? 1 : 0;
                g.DrawText(dimFont, Color.FromArgb(0x55, 0x55, 0x55), new PointF(lx, dimY + row * 12), dim);
                lastDimRight[row] = lx + dimSize.Width;
                x += w;
            }

            // numbered circles on top, one per layer centre
            foreach (var point in joints)
            {
                var circle = new RectangleF(point.X - 8, point.Y - 8, 16, 16);
                g.FillEllipse(Colors.White, circle);
                g.DrawEllipse(border, circle);
                // The marker number comes from the point's position in the list.
                string n = (joints.IndexOf(point) + 1).ToString(CultureInfo.InvariantCulture);
                var nSize = g.MeasureString(dimFont, n);
                g.DrawText(dimFont, Color.FromArgb(0x40, 0x40, 0x40),
                    new PointF(point.X - nSize.Width / 2, point.Y - nSize.Height / 2), n);
            }
        }

        // hatch pattern per layer material, drawn in a translucent dark gray and clipped to the layer
        private static void DrawHatch(Graphics g, RectangleF rect, LayerHatch hatch)
        {
            // Strips narrower than 3 px get no pattern. Every pattern is clipped to its rectangle,
            // so lines may start and end outside it.
            if (hatch == LayerHatch.None || rect.Width < 3) return;
            var dark = new Color(0.30f, 0.30f, 0.30f, 0.28f);
            var pen = new Pen(dark, 1f);
            g.SetClip(rect);
            switch (hatch)
            {
                case LayerHatch.Diagonal:
                    // Starting one height to the left makes the 45° lines also cover the
                    // lower-left corner. The lines are 6 px apart.
                    for (float x = rect.Left - rect.Height; x < rect.Right; x += 6)
                        g.DrawLine(pen, x, rect.Bottom, x + rect.Height, rect.Top);
                    break;
                case LayerHatch.CrossDiagonal:
                    for (float x = rect.Left - rect.Height; x < rect.Right; x += 7)
                    {
                        g.DrawLine(pen, x, rect.Bottom, x + rect.Height, rect.Top);
                        g.DrawLine(pen, x, rect.Top, x + rect.Height, rect.Bottom);
                    }
                    break;
                case LayerHatch.InsulationSoft:
                    {
                        // Soft insulation is drawn as a chain of arcs alternating between the left
                        // and right side. The radius is 17% of the width but at least 3 px, and
                        // centres are 1.1 radii apart vertically.
                        float width = Math.Max(6f, rect.Width - 2f);
                        float radius = Math.Max(3f, width * 0.17f);
                        float step = radius * 1.10f;
                        float sine = (float)Math.Sin(Math.PI / 15);   // 12 degree branch bend
                        float cosine = (float)Math.Cos(Math.PI / 15);
                        float leftX = rect.Left + 1f + radius;
                        float rightX = rect.Right - 1f - radius;
                        var centers = new List<PointF>();
                        bool onLeft = true;
                        // Starts two steps above the top, so the pattern enters the rectangle
                        // already in progress rather than beginning at the edge.
                        for (float y = rect.Top + radius - 2f * step; y < rect.Bottom + radius; y += step)
                        {
                            centers.Add(new PointF(onLeft ? leftX : rightX, y));
                            onLeft = !onLeft;
                        }
                        for (int n = 0; n < centers.Count; n++)
                        {
                            var center = centers[n];
                            // Centres on the left side bulge to the right, and right-side centres
                            // bulge to the left.
                            bool bulgeRight = Math.Abs(center.X - leftX) < 0.01f;
                            var circle = new RectangleF(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
                            g.DrawArc(pen, circle, bulgeRight ? 78f : -102f, 204f);
                            if (n + 1 < centers.Count)
                            {
                                var next = centers[n + 1];
                                // A straight segment links each arc to the next one, between
                                // points on the circles 12° off vertical.
                                float fromX = bulgeRight ? center.X + radius * sine : center.X - radius * sine;
                                float toX = bulgeRight ? next.X - radius * sine : next.X + radius * sine;
                                g.DrawLine(pen, fromX, center.Y + radius * cosine, toX, next.Y - radius * cosine);
                            }
                        }
                        break;
                    }
                case LayerHatch.InsulationRigid:
                    {
                        // Rigid insulation is drawn as a zigzag between insets of at most 3 px.
                        // Each stroke spans roughly half the usable width in height, and at least
                        // 6 px.
                        float inset = Math.Min(3f, rect.Width * 0.15f);
                        float segment = Math.Max(6f, (rect.Width - 2f * inset) * 0.47f);
                        bool turnsLeft = true;
                        float previousY = rect.Top - segment, previousX = rect.Left + inset;
                        for (float y = rect.Top; y < rect.Bottom + segment; y += segment)
                        {
                            float turnX = turnsLeft ? rect.Right - inset : rect.Left + inset;
                            g.DrawLine(pen, previousX, previousY, turnX, y);
                            previousX = turnX; previousY = y; turnsLeft = !turnsLeft;
                        }
                        break;
                    }
                case LayerHatch.Grain:
                    for (float x = rect.Left + 3; x < rect.Right; x += 5)
                        g.DrawLine(pen, x, rect.Top, x, rect.Bottom);
                    break;
                case LayerHatch.Stipple:
                    {
                        int seed = 12345;
                        // About one dot per 60 px². For example, a 30×284 px strip gets 142 dots.
                        int count = (int)(rect.Width * rect.Height / 60f);
                        for (int n = 0; n < count; n++)
                        {
                            // A fixed-seed linear congruential sequence, so the dots land in the
                            // same place on every repaint instead of flickering.
                            seed = unchecked(seed * 1103515245 + 12345) & 0x7FFFFFFF;
                            float px = (seed % 1000) / 1000f;
                            seed = unchecked(seed * 1103515245 + 12345) & 0x7FFFFFFF;
                            float py = (seed % 1000) / 1000f;
                            g.FillEllipse(dark, rect.Left + px * (rect.Width - 2) + 0.5f, rect.Top + py * (rect.Height - 2) + 0.5f, 1.4f, 1.4f);
                        }
                        break;
                    }
                case LayerHatch.Strata:
                    for (float y = rect.Top + 7; y < rect.Bottom; y += 9)
                        g.DrawLine(pen, rect.Left, y, rect.Right, y);
                    break;
            }
            g.ResetClip();
        }

        /// <summary>
        /// A numeric input bound to one entry key. Each edit goes through CommitNumber against the
        /// current entry.
        /// </summary>
        private Control NumberField(JObject entry, string caption, string key)
        {
            var box = new TextBox { Text = NumberText(entry, key), Width = 80 };
            box.TextChanged += delegate { CommitNumber(key, box); };
            return Field(Caption(caption), box);
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text.ToUpperInvariant(), TextColor = Color.FromArgb(0x9A, 0x92, 0x8C), Font = new Font(FontFamilies.Sans, 7, FontStyle.Bold), Wrap = WrapMode.Word, Width = 120 };
        }

        private static Control Field(Label caption, Control input)
        {
            var stack = new StackLayout { Orientation = Orientation.Vertical, Spacing = 3, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            stack.Items.Add(caption);
            stack.Items.Add(input);
            return stack;
        }

        /// <summary>Side-by-side cells with equal widths in any window width.</summary>
        private static Control Twin(Control leftCell, Control rightCell)
        {
            // Both cells scale, so the two columns share the width equally.
            var pair = new TableLayout { Spacing = new Size(14, 0) };
            pair.Rows.Add(new TableRow(
                new TableCell(leftCell, true),
                new TableCell(rightCell, true)));
            return pair;
        }

        private static Control Hint(string text)
        {
            return new Label { Text = text, TextColor = Color.FromArgb(0x9A, 0x92, 0x8C), Font = new Font(FontFamilies.Sans, 8), Wrap = WrapMode.Word, Width = 200 };
        }

        private static Control Spacer(int height)
        {
            return new Panel { Height = height };
        }

        // --- actions --------------------------------------------------------

        private void CommitName()
        {
            // Renames only a custom material in materials mode, and only while its name box
            // exists. Renames during loading are ignored.
            if (_loading || _current == null || _nameBox == null || _mode != ModeMaterials) return;
            string newName = (_nameBox.Text ?? "").Trim();
            // Empty or unchanged text resets the box and leaves the library as it is.
            if (newName.Length == 0 || string.Equals(newName, _current, StringComparison.Ordinal))
            {
                _nameBox.Text = _current;
                return;
            }
            // A name already used by another custom entry or by the shipped set is refused, and
            // the old name is restored.
            if (Materials.Property(newName) != null || IsShipped(newName))
            {
                RhinoApp.WriteLine("Facet: a material named '" + newName + "' already exists.");
                _nameBox.Text = _current;
                return;
            }
            var property = Materials.Property(_current);
            // Inserts the new property right after the old one before removing it, so the entry
            // keeps its place in the list order.
            property.AddAfterSelf(new JProperty(newName, property.Value));
            property.Remove();
            _current = newName;
            MarkDirty();
            RefreshList(newName);
        }

        // Category changes rewrite the category and basis and drop values that no longer apply:
        // only assembly and glazing keep a uValue, only assemblies keep a layer build-up.
        private void CommitCategory(string category)
        {
            if (_loading) return;
            var entry = CurrentEntry();
            if (entry == null) return;
            // A null key from the dropdown is treated as plain material.
            category = category ?? CategoryMaterial;
            entry["category"] = category;
            entry["basis"] = BasisFor(category);
            if (category != CategoryAssembly && category != CategoryGlazing)
                entry.Remove("uValue");
            entry.Remove("defaultSection");   // legacy tag
            // Massive entries lose their thickness, because SizeTag and the form treat them as
            // purely volumetric.
            if (category == CategoryMassive) entry.Remove("defaultThickness");   // pure volumetric value set
            if (category != CategoryAssembly)
            {
                // Switching away from an assembly discards its build-up and extras, so they cannot
                // be restored by switching back.
                entry.Remove(ModeLayers);        // build-up: assemblies only
                entry.Remove("extrasCo2");
                entry.Remove("extrasNote");
            }
            MarkDirty();
            LoadSelection();
            RepaintCurrentRow();
        }

        /// <summary>
        /// Writes a typed number into the entry. Empty text removes the key, which for shipped
        /// entries falls back to the shipped value.
        /// </summary>
        private void CommitNumber(string key, TextBox box)
        {
            if (_loading) return;
            var entry = CurrentEntry();
            if (entry == null) return;
            string text = (box.Text ?? "").Trim().Replace(',', '.');
            if (text.Length == 0)
            {
                if (entry.Property(key) != null) { entry.Remove(key); MarkDirty(); }
                return;
            }
            // Text that does not parse is ignored, so the stored value stays until the text
            // becomes a valid number.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return;
            double? current = ReadNumber(entry, key);
            // Only a real change is written, using a tolerance of 1e-12. Focus churn or retyping
            // the same value does not mark the library dirty.
            if (current == null || Math.Abs(current.Value - value) > 1e-12)
            {
                entry[key] = value;
                MarkDirty();
                // Only thickness changes affect the list row, through its size tag.
                if (key == "defaultThickness") RepaintCurrentRow();
            }
        }

        /// <summary>
        /// Opens the colour picker for the selected material and stores the choice as #RRGGBB in
        /// the writable entry. A cancelled dialog changes nothing.
        /// </summary>
        private void PickColor()
        {
            if (_current == null) return;
            var dialog = new ColorDialog { Color = _color };
            if (dialog.ShowDialog(this) != DialogResult.Ok) return;
            _color = dialog.Color;
            var entry = CurrentEntry();
            if (entry != null) { entry["color"] = $"#{_color.Rb:X2}{_color.Gb:X2}{_color.Bb:X2}"; MarkDirty(); }
            _colorSwatch?.Invalidate();
            RepaintCurrentRow();
        }

        // Repaint just the selected row; falls back to invalidating the whole list.
        private void RepaintCurrentRow()
        {
            // ReloadData for the selected row repaints that row after an edit. If it throws, the
            // whole list is invalidated instead.
            try { _list.ReloadData(_list.SelectedRow); }
            catch { _list.Invalidate(); }
        }

        /// <summary>
        /// Commits a pending rename first, so the previous entry keeps its new name before the list
        /// changes.
        /// </summary>
        private void AddMaterial()
        {
            CommitName();
            string name = UniqueName("New Material");
            // New entries are plain materials with the default grey, matching the swatch default.
            Materials.Add(name, new JObject { ["category"] = CategoryMaterial, ["basis"] = "m2", ["color"] = "#B5BBBF" });
            MarkDirty();
            RefreshList(name);
            // Focuses the name box of the new custom entry, so the user can type its name straight
            // away.
            _nameBox?.Focus();
        }

        /// <summary>
        /// Appends " 2", " 3" and so on until the name is free among both custom and shipped names.
        /// For example, "New Material", then "New Material 2".
        /// </summary>
        private string UniqueName(string baseName)
        {
            string name = baseName; int n = 2;
            while (Materials.Property(name) != null || IsShipped(name)) name = baseName + " " + (n++);
            return name;
        }

        // Right-click a list row: the list doubles as the material manager for this library.
        private void OnListMouseDown(object sender, MouseEventArgs e)
        {
            // MouseButtons.Alternate is the secondary button.
            if (e.Buttons != MouseButtons.Alternate) return;     // right button only
            try
            {
                var cellAt = _list.GetCellAt(e.Location);
                if (cellAt != null && cellAt.RowIndex >= 0 && cellAt.RowIndex < _names.Count)
                    _list.SelectedRow = cellAt.RowIndex;
            }
            catch { }

            var menu = new ContextMenu();
            if (_mode == ModeLayers)
            {
                string key = _currentLayerKey;
                if (key == null) return;
                bool isShippedLayer = FacetLayerPalette.Find(key) != null;
                var duplicate = new ButtonMenuItem { Text = "Duplicate layer material" };
                duplicate.Click += delegate { DuplicateLayerMaterial(key); };
                menu.Items.Add(duplicate);
                // The pattern match both checks that the override exists and binds it, so Reset
                // appears only for palette keys with real overrides.
                if (isShippedLayer && LayerOverrides?[key] is JObject o && o.HasValues)
                {
                    var reset = new ButtonMenuItem { Text = "Reset to default" };
                    reset.Click += delegate { ResetLayerMaterial(key); };
                    menu.Items.Add(reset);
                }
                if (!isShippedLayer)
                {
                    var delete = new ButtonMenuItem { Text = "Delete" };
                    delete.Click += delegate { DeleteLayerMaterial(key); };
                    menu.Items.Add(delete);
                }
            }
            else
            {
                if (_current == null) return;
                var duplicate = new ButtonMenuItem { Text = "Duplicate material" };
                duplicate.Click += delegate { DuplicateCurrent(); };
                menu.Items.Add(duplicate);
                if (IsEdited(_current))
                {
                    string name = _current;
                    var reset = new ButtonMenuItem { Text = "Reset to default" };
                    // Removes the override and rebuilds the list, so markers and the detail show
                    // the shipped values again.
                    reset.Click += delegate { Materials.Remove(name); _dirty = true; RefreshList(name); };
                    menu.Items.Add(reset);
                }
                if (!IsShipped(_current))
                {
                    var delete = new ButtonMenuItem { Text = "Delete" };
                    delete.Click += delegate { DeleteCurrent(); };
                    menu.Items.Add(delete);
                }
            }
            menu.Show(_list);
            // Marks the event handled, so the grid does not run its own handling of this click.
            e.Handled = true;
        }

        /// <summary>
        /// Copies the merged entry, so a duplicate of a shipped material becomes a complete custom
        /// entry rather than just the override.
        /// </summary>
        private void DuplicateCurrent()
        {
            var source = EntryOf(_current);
            if (source == null) return;
            string name = UniqueName(_current + " copy");
            var copy = (JObject)source.DeepClone();
            var property = Materials.Property(_current);
            // Placed after the source when the source is in the users file. Otherwise it is
            // appended, which puts copies of unedited shipped entries at the end of the custom
            // list.
            if (property != null) property.AddAfterSelf(new JProperty(name, copy));
            else Materials.Add(name, copy);
            MarkDirty();
            RefreshList(name);
            // Only the name box of the new custom copy gets focus.
            _nameBox?.Focus();
        }

        /// <summary>
        /// Deletes the selected custom entry after confirmation and selects a neighbour.
        /// </summary>
        private void DeleteCurrent()
        {
            if (_current == null) return;
            if (MessageBox.Show(this, "Delete '" + _current + "' from the material library?", "Facet Materials",
                MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes) return;
            int index = _list.SelectedRow;
            Materials.Remove(_current);
            MarkDirty();
            // _names still holds the deleted name here. With [A, B, C], deleting B selects C,
            // deleting C selects B, and deleting the only entry passes null, which falls back to
            // the first row.
            RefreshList(index < _names.Count - 1 ? _names[index + 1] : (_names.Count > 1 ? _names[_names.Count - 2] : null));
        }

        /// <summary>
        /// Opens the menu with Export, Import and Reset to defaults for the whole library.
        /// </summary>
        private void ShowLibraryMenu()
        {
            var menu = new ContextMenu();
            var export = new ButtonMenuItem { Text = "Export material library" };
            export.Click += delegate { ExportLibrary(); };
            var import = new ButtonMenuItem { Text = "Import material library" };
            import.Click += delegate { ImportLibrary(); };
            var reset = new ButtonMenuItem { Text = "Reset to defaults" };
            reset.Click += delegate { ResetDefaults(); };
            menu.Items.Add(export);
            menu.Items.Add(import);
            menu.Items.Add(new SeparatorMenuItem());
            menu.Items.Add(reset);
            menu.Show(this);
        }

        // Factory reset: strip everything from the users library and restore the shipped set.
        private void ResetDefaults()
        {
            if (MessageBox.Show(this,
                "Remove all custom materials, custom layer materials and edits from this machine?",
                "Facet Materials", MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes)
                return;
            try
            {
                // The skeleton has no layerMaterials block, so custom layer materials and layer
                // overrides are removed as well.
                File.WriteAllText(FacadeRateLibrary.RatesFilePath,
                    "{\n  \"_readme\": \"Facet material library - custom entries and settings. Built-in materials live in the plugin and update with it; edit everything with the FacetMaterials command in Rhino. All values are metric; CO2 is cradle-to-gate A1-A3, indicative for early design. Optional 'cost' values (per unit, in 'currency') can be added and appear in the FacetQuantities table.\",\n  \"currency\": \"€\",\n  \"thresholds\": { \"co2Green\": 100, \"co2Red\": 200, \"uGreen\": 1.0, \"uRed\": 1.6, \"glazingGreenLow\": 0, \"glazingGreenHigh\": 40, \"glazingYellowLow\": 0, \"glazingYellowHigh\": 60 },\n  \"materials\": {}\n}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Reset failed: " + ex.Message, "Facet Materials", MessageBoxType.Error);
                return;
            }
            // Clearing the flag first stops OnClosing, run by the reopen below, from writing the
            // old tree back over the reset file.
            _dirty = false;
            RhinoApp.WriteLine("Facet: material library reset to the shipped defaults.");
            ShowOrActivate();
        }

        /// <summary>
        /// The whole in-memory tree, indented, as saved to disk and exported.
        /// </summary>
        private string Serialized() { return _root.ToString(Newtonsoft.Json.Formatting.Indented); }

        /// <summary>
        /// Writes the in-memory tree to rates.json and clears the dirty flag. On failure it shows
        /// the error and returns false, so callers can keep the window open.
        /// </summary>
        private bool SaveLibrary()
        {
            try
            {
                File.WriteAllText(FacadeRateLibrary.RatesFilePath, Serialized());
                _dirty = false;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The library could not be saved: " + ex.Message, "Facet Materials", MessageBoxType.Error);
                return false;
            }
        }

        private void ExportLibrary()
        {
            // Commits a pending rename first, so the exported file contains it.
            CommitName();
            var dialog = new SaveFileDialog { Title = "Export material library", FileName = "facet-materials.json" };
            dialog.Filters.Add(new FileFilter("Material library (*.json)", ".json"));
            if (dialog.ShowDialog(this) != DialogResult.Ok) return;
            // Writes the current in-memory state, saved or not.
            try { File.WriteAllText(dialog.FileName, Serialized()); RhinoApp.WriteLine("Facet: material library exported to " + dialog.FileName + "."); }
            catch (Exception ex) { MessageBox.Show(this, "Export failed: " + ex.Message, "Facet Materials", MessageBoxType.Error); }
        }

        /// <summary>
        /// Merges the materials of another library file into this one. The new state is saved
        /// straight to disk, and the list is refreshed.
        /// </summary>
        private void ImportLibrary()
        {
            CommitName();
            var dialog = new OpenFileDialog { Title = "Import material library" };
            dialog.Filters.Add(new FileFilter("Material library (*.json)", ".json"));
            if (dialog.ShowDialog(this) != DialogResult.Ok) return;
            JObject other;
            try { other = JObject.Parse(File.ReadAllText(dialog.FileName)); }
            catch (Exception ex) { MessageBox.Show(this, "The file could not be read as a material library: " + ex.Message, "Facet Materials", MessageBoxType.Error); return; }
            var otherMaterials = other[ModeMaterials] as JObject;
            if (otherMaterials == null) { MessageBox.Show(this, "No 'materials' section found in that file.", "Facet Materials", MessageBoxType.Warning); return; }
            var shippedSet = FacadeRateLibrary.ShippedMaterialNames();
            int added = 0, skipped = 0, importedLayers = 0;
            foreach (JProperty property in otherMaterials.Properties())
            {
                var entry = property.Value as JObject;
                if (entry == null) continue;
                // Names in the shipped set are skipped and counted. Other names replace any
                // same-named custom entry without asking.
                if (shippedSet.Contains(property.Name)) { skipped++; continue; }   // shipped values stay ours
                Materials[property.Name] = entry.DeepClone();
                added++;
            }
            // custom layer materials travel with the library; overrides of shipped keys stay ours
            var otherLayers = other["layerMaterials"] as JObject;
            if (otherLayers != null)
                foreach (JProperty property in otherLayers.Properties())
                {
                    var entry = property.Value as JObject;
                    // Only custom layer keys are imported. A layer whose key matches a palette key
                    // is ignored.
                    if (entry == null || FacetLayerPalette.Find(property.Name) != null) continue;
                    EnsureLayerOverridesBlock()[property.Name] = entry.DeepClone();
                    importedLayers++;
                }
            if (added > 0 || importedLayers > 0)
            {
                // Imported layer materials can change the results of existing build-ups, so every
                // layered assembly is recomputed before saving.
                RecomputeAllLayeredAssemblies();
                MarkDirty();
                SaveLibrary();
                RefreshList(_mode == ModeLayers ? _currentLayerKey : _current);
            }
            string layersPart = importedLayers > 0 ? $" and {importedLayers} custom layer material{(importedLayers == 1 ? "" : "s")}" : "";
            // If the file held only shipped names, the message reports all of them as skipped.
            MessageBox.Show(this, added > 0 || importedLayers > 0
                    ? $"Imported {added} custom material{(added == 1 ? "" : "s")}{layersPart}." + (skipped > 0 ? $" {skipped} shipped entr{(skipped == 1 ? "y was" : "ies were")} skipped - the built-in set stays as it is." : "")
                    : $"Nothing to import - all {skipped} materials in that file are part of Facet's shipped set.",
                "Facet Materials", MessageBoxType.Information);
        }

        /// <summary>
        /// Saves on close when anything changed. A failed save cancels the close, so the edits are
        /// not lost.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            CommitName();
            if (!_dirty) return;
            if (SaveLibrary()) RhinoApp.WriteLine("Facet: material library saved - value lists and the dashboard pick it up automatically.");
            else e.Cancel = true;
        }

        // --- helpers --------------------------------------------------------

        private static Color? ParseHex(string hex)
        {
            // Accepts only six hex digits, with or without a leading #. For example, "#B5BBBF" is
            // read as red B5, green BB, blue BF; three-digit shorthand returns null.
            if (string.IsNullOrWhiteSpace(hex)) return null;
            string trimmed = hex.Trim().TrimStart('#');
            if (trimmed.Length != 6) return null;
            if (!int.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb)) return null;
            // The shifts and masks take the red, green and blue bytes from the 24-bit value.
            return Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        /// <summary>
        /// Formats a stored number for a text box with up to four decimals. For example, 0.035
        /// shows as "0.035". Missing or null shows as empty, and non-numeric tokens show as their
        /// raw text.
        /// </summary>
        private static string NumberText(JObject entry, string key)
        {
            var token = entry?[key];
            if (token == null || token.Type == JTokenType.Null) return "";
            try { return ((double)token).ToString("0.####", CultureInfo.InvariantCulture); }
            catch { return token.ToString(); }
        }

        /// <summary>
        /// Loads the embedded window icon once and caches it. A missing resource or a load error
        /// leaves the window with its default icon.
        /// </summary>
        private static Icon LoadWindowIcon()
        {
            if (_cachedWindowIcon != null) return _cachedWindowIcon;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Facet.Facet_Icon  32x32.ico"))
                    if (s != null) _cachedWindowIcon = new Icon(s);
            }
            catch { _cachedWindowIcon = null; }
            return _cachedWindowIcon;
        }
    }
}
