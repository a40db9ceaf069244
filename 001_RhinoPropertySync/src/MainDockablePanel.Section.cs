/*
 * Keeps a dockable panel's section controls in step with the Grasshopper document. It assigns
 * canvas objects to section groups by where their centers fall. It finds unlocked "Bake Preview"
 * clusters and the panels, colour swatches and value lists wired into their inputs. It then copies
 * current values from those document objects into the Eto controls registered under their instance
 * guids in _controlMap, for whichever section in _currentSections matches _selectedSectionKey.
 * When there is nothing to classify, all per-section state is cleared and the panel content is
 * replaced by a launcher with the gallery, an open command and recent scripts.
 */
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Color = Eto.Drawing.Color;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        // Per-section "rect claiming": each object is assigned to the smallest section group whose
        // bounds contain the object's center, so groups don't double-claim.
        // Returns group instance guid → the objects whose rect center is inside that group.
        private static Dictionary<Guid, List<IGH_DocumentObject>> ClaimObjectsByGroupRect(
            List<IGH_DocumentObject> objects, List<GH_Group> sectionGroups)
        {
            var claimed = new Dictionary<Guid, List<IGH_DocumentObject>>();

            // Groups whose Bounds throw, or whose width or height is zero or less, never enter
            // this list, so they can never claim an object.
            var rects = new List<KeyValuePair<GH_Group, RectangleF>>();
            foreach (var g in sectionGroups)
            {
                RectangleF rr;
                try { rr = g.Attributes.Bounds; }
                catch { continue; }
                if (rr.Width > 0 && rr.Height > 0)
                    rects.Add(new KeyValuePair<GH_Group, RectangleF>(g, rr));
            }

            foreach (var obj in objects)
            {
                RectangleF r;
                // An object whose Bounds throw is skipped and appears under no group in the
                // result.
                try { r = obj.Attributes.Bounds; }
                catch { continue; }

                // The object's rectangle is reduced to its center point, e.g. X=10, Y=20, W=100,
                // H=40 gives (60, 40), so an object straddling a group edge belongs to at most one
                // group.
                var center = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
                GH_Group best = null;
                float bestArea = float.MaxValue;
                // Nested groups are resolved by area: an outer 200x200 group (40000) and an inner
                // 50x50 group (2500) both containing the center leaves the inner one; the strict
                // less-than keeps the earlier group in sectionGroups on an exact tie.
                foreach (var kv in rects)
                {
                    if (!kv.Value.Contains(center)) continue;
                    float area = kv.Value.Width * kv.Value.Height;
                    if (area < bestArea) { bestArea = area; best = kv.Key; }
                }
                // Objects outside every group are dropped, and groups that claim nothing get no
                // key at all, so lookups in the result must allow for missing entries.
                if (best == null) continue;

                if (!claimed.TryGetValue(best.InstanceGuid, out var list))
                {
                    list = new List<IGH_DocumentObject>();
                    claimed[best.InstanceGuid] = list;
                }
                list.Add(obj);
            }

            return claimed;
        }

        /// <summary>
        /// Matches unlocked clusters nicknamed "Bake Preview" (trimmed, case-insensitive) and
        /// orders them by ascending pivot Y. Each cluster becomes one BakeLayer row built from its
        /// wired inputs.
        /// </summary>
        private List<BakeLayer> GetBakeLayers(GH_Document ghDoc)
        {
            return ghDoc.Objects.OfType<GH_Cluster>()
                .Where((GH_Cluster c) => c.NickName != null
                                         && c.NickName.Trim().Equals("Bake Preview", StringComparison.OrdinalIgnoreCase)
                                         && !c.Locked)
                .OrderBy((GH_Cluster c) => c.Attributes.Pivot.Y)
                .Select(delegate (GH_Cluster c)
                {
                    var bakeLayer = new BakeLayer { Cluster = c };

                    // Each lookup takes the first source of the first input with the given
                    // nickname. A missing input, an input with no sources, or a source of another
                    // type all yield null.
                    bakeLayer.NamePanel = c.Params.Input
                        .FirstOrDefault((IGH_Param p) => p.NickName != null
                                                          && p.NickName.Trim().Equals("SubLayer", StringComparison.OrdinalIgnoreCase))
                        ?.Sources.FirstOrDefault() as GH_Panel;

                    bakeLayer.ColorSwatch = c.Params.Input
                        .FirstOrDefault((IGH_Param p) => p.NickName != null
                                                          && p.NickName.Trim().Equals("ObjectColor", StringComparison.OrdinalIgnoreCase))
                        ?.Sources.FirstOrDefault() as GH_ColourSwatch;

                    bakeLayer.MaterialList = c.Params.Input
                        .FirstOrDefault((IGH_Param p) => p.NickName != null
                                                          && p.NickName.Trim().Equals("Material", StringComparison.OrdinalIgnoreCase))
                        ?.Sources.FirstOrDefault() as GH_ValueList;

                    // Rows lacking a name panel or a colour swatch are filtered out below, so
                    // later code can rely on both being set; MaterialList stays optional.
                    return bakeLayer;
                })
                .Where((BakeLayer l) => l.NamePanel != null && l.ColorSwatch != null)
                .ToList();
        }

        /// <summary>
        /// Searches the claimed clusters in order and takes the "Material" value list and an
        /// "ObjectColor" or "Color" swatch from their inputs.
        /// </summary>
        private static void FindSectionMaterialControls(
            IEnumerable<IGH_DocumentObject> claimedObjects,
            out GH_ValueList materialList, out GH_ColourSwatch colorSwatch)
        {
            materialList = null;
            colorSwatch = null;
            try
            {
                foreach (var cluster in claimedObjects.OfType<GH_Cluster>())
                {
                    foreach (var input in cluster.Params.Input)
                    {
                        // A null nickname becomes an empty string so it matches nothing instead of
                        // throwing.
                        string nick = (input.NickName ?? "").Trim();
                        if (materialList == null && nick.Equals("Material", StringComparison.OrdinalIgnoreCase))
                        {
                            materialList = input.Sources.FirstOrDefault() as GH_ValueList;
                            // An input already identified as Material is never also tested as a
                            // colour input.
                            continue;
                        }
                        if (colorSwatch != null) continue;
                        if (nick.Equals("ObjectColor", StringComparison.OrdinalIgnoreCase)
                            || nick.Equals("Color", StringComparison.OrdinalIgnoreCase))
                            colorSwatch = input.Sources.FirstOrDefault() as GH_ColourSwatch;
                    }
                    // The search ends after the first cluster that supplies either control. A
                    // cluster with only a material therefore leaves colorSwatch null even if a
                    // later cluster has one.
                    if (materialList != null || colorSwatch != null) return;
                }
            }
            catch { }
        }

        // The overall "Layer" panel feeding an unlocked "Bake Preview" cluster.
        private GH_Panel FindMainLayerPanel(GH_Document ghDoc)
        {
            // Uses the same cluster filter as GetBakeLayers but no ordering. It returns the first
            // cluster in document order whose "Layer" input is fed by a GH_Panel, or null when
            // none is.
            return ghDoc.Objects.OfType<GH_Cluster>()
                .Where((GH_Cluster c) => c.NickName != null
                                         && c.NickName.Trim().Equals("Bake Preview", StringComparison.OrdinalIgnoreCase)
                                         && !c.Locked)
                .Select(delegate (GH_Cluster c)
                {
                    var param = c.Params.Input
                        .FirstOrDefault((IGH_Param p) => p.NickName != null
                                                          && p.NickName.Trim().Equals("Layer", StringComparison.OrdinalIgnoreCase));
                    return param?.Sources.FirstOrDefault() as GH_Panel;
                })
                .FirstOrDefault((GH_Panel p) => p != null);
        }

        private void RefreshSelectedSectionValues()
        {
            // If no section has the selected key, nothing is refreshed.
            var section = _currentSections.FirstOrDefault((PanelSection s) => s.Key == _selectedSectionKey);
            if (section == null) return;

            // Bake-layer sections only refresh their rows and the main layer text box, and return
            // before the thickness warnings are re-evaluated.
            if (section.IsBakeLayers)
            {
                RefreshBakeLayerValues(section.BakeLayerRows);
                RefreshMainLayerValue(section.MainLayerPanel);
                return;
            }

            RefreshControlValues(section.Members);
            RefreshSectionMaterialControls(section);

            // Every entry in _thicknessWatches is re-evaluated, not only those belonging to this
            // section.
            foreach (ThicknessWatch item in _thicknessWatches)
                UpdateThicknessWarning(item);
        }

        private void RefreshSectionMaterialControls(PanelSection section)
        {
            // The material control is a Drawable whose Tag holds the selected item name. It is
            // redrawn only when that name changes, and left as is when no item is selected.
            if (section.MaterialList != null && _controlMap.TryGetValue(section.MaterialList.InstanceGuid, out var matControl)
                && matControl is Drawable matDrawable)
            {
                GH_ValueListItem selected = section.MaterialList.ListItems.Find((GH_ValueListItem item) => item.Selected);
                if (selected != null && !string.Equals(matDrawable.Tag as string, selected.Name))
                {
                    matDrawable.Tag = selected.Name;
                    matDrawable.ToolTip = selected.Name;
                    matDrawable.Invalidate();
                }
            }

            if (section.SectionColorSwatch != null && _controlMap.TryGetValue(section.SectionColorSwatch.InstanceGuid, out var colControl)
                && colControl is Drawable colDrawable)
            {
                var c = section.SectionColorSwatch.SwatchColour;
                // The System.Drawing colour is carried into Eto through its packed ARGB value.
                // Comparing with the colour stored in Tag means Invalidate runs only on a real
                // change or when Tag does not yet hold a Color.
                Color newColor = Color.FromArgb(c.ToArgb());
                if (!(colDrawable.Tag is Color tag) || tag != newColor)
                {
                    colDrawable.Tag = newColor;
                    colDrawable.Invalidate();
                }
            }
        }

        /// <summary>
        /// Each pairing of document object type and control type gets its own sync rule, and
        /// objects without a registered control are skipped. Branch order matters: a GH_ValueList
        /// is tried as a DropDown before a Drawable, and a GH_Panel whose control carries a
        /// FacetValueListEditor in Tag goes to the editor before the plain TextBox branch.
        /// </summary>
        private void RefreshControlValues(List<IGH_DocumentObject> activeObjects)
        {
            foreach (var doc in activeObjects)
            {
                if (!_controlMap.TryGetValue(doc.InstanceGuid, out var ef))
                {
                    continue;
                }
                if (doc is GH_NumberSlider slider && ef is TextBox tb0)
                {
                    // A focused text box is left alone so a refresh cannot overwrite what the user
                    // is typing.
                    if (tb0.HasFocus)
                    {
                        continue;
                    }

                    // decimal.ToString keeps the value's scale, so 2.50 is written as "2.50", not
                    // "2.5".
                    decimal decVal = slider.CurrentValue;
                    string text = decVal.ToString();
                    if (tb0.Text != text)
                    {
                        tb0.Text = text;
                    }
                }
                else if (doc is GH_BooleanToggle toggle && ef is CheckBox cb)
                {
                    bool? isChecked = cb.Checked;
                    bool value = toggle.Value;
                    // The value is rewritten when the check box is indeterminate (null) or
                    // differs. For example, Checked null with value false gives false==false but
                    // HasValue false, so the assignment runs.
                    if (!(isChecked.GetValueOrDefault() == value & isChecked.HasValue))
                    {
                        // _isUpdatingValues is held true only around the programmatic assignment
                        // and reset immediately after it.
                        _isUpdatingValues = true;
                        cb.Checked = toggle.Value;
                        _isUpdatingValues = false;
                    }
                }
                else if (doc is GH_ValueList vl && ef is DropDown dd)
                {
                    // FindIndex returns -1 when nothing is selected, and the dropdown then keeps
                    // its current index. Otherwise the list position is applied directly as the
                    // dropdown index.
                    int selectedIndex = vl.ListItems.FindIndex((GH_ValueListItem item) => item.Selected);
                    if (selectedIndex >= 0 && dd.SelectedIndex != selectedIndex)
                    {
                        _isUpdatingValues = true;
                        dd.SelectedIndex = selectedIndex;
                        _isUpdatingValues = false;
                    }
                }
                else if (doc is GH_ValueList vlSw && ef is Drawable swDrawable)
                {
                    GH_ValueListItem selected = vlSw.ListItems.Find((GH_ValueListItem item) => item.Selected);
                    if (selected != null && !string.Equals(swDrawable.Tag as string, selected.Name))
                    {
                        swDrawable.Tag = selected.Name;
                        swDrawable.ToolTip = selected.Name;
                        swDrawable.Invalidate();
                    }
                }
                else if (doc is PanelOpeningComponent opc && ef is Label lbl)
                {
                    if (lbl.Text != opc.OpeningSizeSummary)
                    {
                        lbl.Text = opc.OpeningSizeSummary;
                    }
                }
                else if (doc is PanelZoneComponent zone && ef is DropDown zoneDrop)
                {
                    // FromBottom maps to dropdown index 1 and otherwise to index 0.
                    int targetIndex = zone.FromBottom ? 1 : 0;
                    if (zoneDrop.SelectedIndex != targetIndex)
                    {
                        _isUpdatingValues = true;
                        zoneDrop.SelectedIndex = targetIndex;
                        _isUpdatingValues = false;
                    }
                }
                else if (doc is GH_Panel panel && ef is Control parent && parent.Tag is FacetValueListEditor listEditor)
                {
                    // The panel's whole UserText is handed to the editor attached in the control's
                    // Tag.
                    listEditor.SyncFromText(panel.UserText);
                }
                else if (doc is GH_Panel p2 && ef is TextBox tb1)
                {
                    if (!tb1.HasFocus && tb1.Text != p2.UserText)
                    {
                        tb1.Text = p2.UserText;
                    }
                }
                else if (doc is GH_ColourSwatch swatch && ef is Drawable drawable)
                {
                    var c = swatch.SwatchColour;
                    Color newColor = Color.FromArgb(c.ToArgb());
                    if (!(drawable.Tag is Color tag) || tag != newColor)
                    {
                        drawable.Tag = newColor;
                        drawable.Invalidate();
                    }
                }
            }
        }

        private void RefreshBakeLayerValues(List<BakeLayer> bakeLayers)
        {
            foreach (BakeLayer layer in bakeLayers)
            {
                // NamePanel and ColorSwatch are non-null here because GetBakeLayers drops rows
                // without them; the name box is skipped while it has focus.
                if (_controlMap.TryGetValue(layer.NamePanel.InstanceGuid, out var nameEf) && nameEf is TextBox tbName
                    && !tbName.HasFocus && tbName.Text != layer.NamePanel.UserText)
                {
                    tbName.Text = layer.NamePanel.UserText;
                }
                if (_controlMap.TryGetValue(layer.ColorSwatch.InstanceGuid, out var colorEf) && colorEf is Drawable colorDrawable)
                {
                    var c = layer.ColorSwatch.SwatchColour;
                    Color newColor = Color.FromArgb(c.ToArgb());
                    if (!(colorDrawable.Tag is Color tag) || tag != newColor)
                    {
                        colorDrawable.Tag = newColor;
                        colorDrawable.Invalidate();
                    }
                }
                // MaterialList is the one optional part of a row, so it is null-checked before the
                // lookup.
                if (layer.MaterialList != null && _controlMap.TryGetValue(layer.MaterialList.InstanceGuid, out var matEf) && matEf is Drawable matDrawable)
                {
                    GH_ValueListItem selected = layer.MaterialList.ListItems.Find((GH_ValueListItem item) => item.Selected);
                    if (selected != null && !string.Equals(matDrawable.Tag as string, selected.Name))
                    {
                        matDrawable.Tag = selected.Name;
                        matDrawable.ToolTip = selected.Name;
                        matDrawable.Invalidate();
                    }
                }
            }
        }

        private void RefreshMainLayerValue(GH_Panel mainLayerPanel)
        {
            // The panel is null when no "Bake Preview" cluster has a "Layer" input fed by a
            // GH_Panel.
            if (mainLayerPanel == null) return;
            if (_controlMap.TryGetValue(mainLayerPanel.InstanceGuid, out var ef) && ef is TextBox tb
                && !tb.HasFocus && tb.Text != mainLayerPanel.UserText)
            {
                tb.Text = mainLayerPanel.UserText;
            }
        }

        // No-classification state: same panel, same container — clears the per-section state and
        // swaps the section content out for the minimal launcher.
        private void RenderLauncherShell(string message)
        {
            // Runs before _controlMap and the section lists are cleared, while the current
            // controls still exist.
            CommitPendingField();

            _controlMap.Clear();
            _thicknessWatches.Clear();
            _currentSections.Clear();
            // The chained assignment nulls all nine indicator label references in one expression.
            _glazingValueLabel = (_glazingUnitLabel = (_glazingDotLabel = (_co2ValueLabel = (_co2UnitLabel = (_co2DotLabel = (_uValueLabel = (_uValueUnitLabel = (_uValueDotLabel = null))))))));
            _glazingTile = (_co2Tile = (_uValueTile = null));
            _facadeData = null;
            // The raw facade text is reset to an empty string rather than null.
            _facadeDataRaw = "";
            StopHighlight();

            // Replacing Content discards the previous section controls entirely.
            base.Content = BuildLauncherShell(message);
        }

        // Top-to-bottom: menu stripe, a hairline, then the topbar (only while a graph is loaded),
        // and below that the "Select Framework" call-to-action + "Open Document…".
        private Control BuildLauncherShell(string message)
        {
            // The hero column holds the gallery card, the open row, an optional message and the
            // recent scripts.
            var stack = NewHeroColumn();

            var cta = HeroCard(HeroGlyph.GalleryGrid, "Select Framework", "Browse the gallery ↗",
                () => GalleryWindow.ShowOrActivate());
            stack.Items.Add(cta);

            stack.Items.Add(new Panel { Height = 18 });
            // After the open dialog returns, SyncWithGrasshopper is called whether or not a file
            // was chosen.
            stack.Items.Add(HeroRow("Open Document…", HeroTitleColor, 10f, null, true, delegate
            {
                FacetScriptManager.OpenWithDialog(this);
                SyncWithGrasshopper();
            }, null));

            // A null message adds no caption and no spacer.
            if (message != null)
            {
                stack.Items.Add(new Panel { Height = 16 });
                stack.Items.Add(HeroCaption(message));
            }

            // Recent scripts: filename, click to reopen directly.
            var recents = FacetSettings.RecentScripts;
            // Up to five recent paths are listed, in the order RecentScripts returns them. Each
            // row shows the file name without extension and RelativeAge of the path, and reopens
            // that path on click.
            if (recents.Count > 0)
            {
                stack.Items.Add(new Panel { Height = 22 });
                stack.Items.Add(FacetUiStyle.RailSectionLabel("Recent"));
                stack.Items.Add(new Panel { Height = 4 });
                foreach (string path in recents.Take(5))
                {
                    string captured = path;
                    stack.Items.Add(HeroRow(
                        System.IO.Path.GetFileNameWithoutExtension(path), HeroCopper, 10f,
                        RelativeAge(path), false,
                        () => { FacetScriptManager.OpenPath(captured); SyncWithGrasshopper(); },
                        path));
                }
            }

            var glazingStrip = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(0, 0),
                Padding = new Eto.Drawing.Padding(0),
                Rows =
                {
                    new TableRow(new TableCell(BuildMenuStripe(), scaleWidth: true)),
                    new TableRow(new TableCell(new Rhino.UI.Controls.Divider { Height = 1 }, scaleWidth: true))
                }
            };
            // The top bar and its divider are added only while _currentGhDoc is set.
            if (_currentGhDoc != null)
            {
                glazingStrip.Rows.Add(new TableRow(new TableCell(BuildTopBar(true), scaleWidth: true)));
                glazingStrip.Rows.Add(new TableRow(new TableCell(new Rhino.UI.Controls.Divider { Height = 1 }, scaleWidth: true)));
            }

            // ScaleHeight lets this last row absorb the remaining height, with the hero column
            // centred inside it.
            glazingStrip.Rows.Add(new TableRow(new TableCell(CenterInPage(stack), scaleWidth: true)) { ScaleHeight = true });
            return glazingStrip;
        }
    }
}
