/*
 * Builds the panel's editing rows for Grasshopper canvas objects and writes their edits back to
 * the canvas. AddParamRow picks an editor by object type: several custom components get dedicated
 * rows and return early, sliders, toggles, swatches and value lists that feed gradient, palette or
 * horizontal-division clusters are hidden, and any other object gets a label beside an editor in a
 * two-column table. Editors are stored in _controlMap under the object's InstanceGuid.
 * ComputeGuard and CommitPanel share the _isUpdatingValues flag around recomputes. Material value
 * lists get a picker that opens a grouped popup menu, and AddBakeLayersContent adds an optional
 * main-layer field before the bake layer rows.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        /// <summary>
        /// Adds one row, or nothing, for ghObj to body. The optional section is read only on the
        /// slider path, where a non-null MaterialList enables the thickness warning.
        /// </summary>
        private void AddParamRow(DynamicLayout body, IGH_DocumentObject ghObj, PanelSection section = null)
        {
            if (ghObj is FacetProfileComponent facetProfileComp)
            {
                // Leading '.' and '#' are stripped before surrounding whitespace, so "#.Profile A
                // " becomes "Profile A"; a null or empty result falls back to the default label.
                string pName = facetProfileComp.NickName?.TrimStart('.', '#').Trim();
                if (string.IsNullOrEmpty(pName)) pName = "Profile";
                AddControlRow(body, pName, ProfileEditControl(facetProfileComp));
                return;
            }
            if (ghObj is FrameSweepComponent frameSweepComp)
            {
                // A frame sweep in backfill mode gets no row at all.
                if (frameSweepComp.IsBackfillMode) return;
                string fName = frameSweepComp.NickName?.TrimStart('.', '#').Trim();
                if (string.IsNullOrEmpty(fName)) fName = "Frame";
                AddControlRow(body, fName, FrameEditControl(frameSweepComp));
                return;
            }
            else if (ghObj is ProfileFinComponent pfComp)
            {
                string fpName = pfComp.NickName?.TrimStart('.', '#').Trim();
                if (string.IsNullOrEmpty(fpName)) fpName = "Fin Profile";
                AddControlRow(body, fpName, FinProfileEditControl(pfComp));
                return;
            }
            else if (ghObj is ApplyGradientComponent gradientComp)
            {
                AddGradientRows(body, gradientComp);
                return;
            }
            else if (ghObj is ColorPaletteComponentBase paletteComp)
            {
                AddColorPaletteRows(body, paletteComp);
                return;
            }
            else if (ghObj is PanelOpeningComponent openComp)
            {
                string name = openComp.NickName?.TrimStart('.', '#').Trim();
                // The component's default nickname is replaced too, so the row reads "Opening
                // Size" unless the user renamed it.
                if (string.IsNullOrEmpty(name) || name.Equals("Panel Opening", StringComparison.OrdinalIgnoreCase))
                    name = "Opening Size";

                // Inputs 0 to 2 get no field here; the loop does nothing when there are three
                // inputs or fewer.
                for (int i = 3; i < openComp.Params.Input.Count; i++)
                {
                    var p = openComp.Params.Input[i];
                    var pControl = SyncEditableNumberField(p);
                    // An input for which SyncEditableNumberField returns null is left out without
                    // a row.
                    if (pControl != null)
                    {
                        string lbl;
                        switch (p.Name)
                        {
                            case "Sill": lbl = "Opening Sill"; break;
                            case "Alignment": lbl = "Opening Alignment"; break;
                            case "Side A": lbl = "Wall Side A"; break;
                            case "Side B": lbl = "Wall Side B"; break;
                            default: lbl = p.Name; break;
                        }
                        // Alignment is the only input shown without a unit suffix.
                        bool isAlign = p.Name.Equals("Alignment", StringComparison.OrdinalIgnoreCase);
                        AddControlRow(body, lbl, isAlign ? pControl : AppendUnitSuffix(pControl));
                    }
                }

                var calcLabel = new Label { Text = openComp.OpeningSizeSummary, TextColor = Color.FromArgb(85, 85, 85, 255), VerticalAlignment = VerticalAlignment.Center };
                calcLabel.ToolTip = "The resulting opening dimensions (width × height) - a range when panels differ. Read-only.";
                // The summary label, not an input field, is what _controlMap holds under the
                // component's InstanceGuid.
                _controlMap[openComp.InstanceGuid] = calcLabel;
                
                AddControlRow(body, name, AppendUnitSuffix(calcLabel));
                return;
            }
            else if (ghObj is HorizontalDivisionSetsComponent hDivComp)
            {
                AddHorizontalDivisionRows(body, hDivComp);
                return;
            }
            else if (ghObj is PanelZoneComponent zoneComponent)
            {
                string name = zoneComponent.NickName?.TrimStart('.', '#').Trim();
                // The default nickname "Panel Zone" is replaced by "Location" in the same way.
                if (string.IsNullOrEmpty(name) || name.Equals("Panel Zone", StringComparison.OrdinalIgnoreCase))
                    name = "Location";

                var dropLocation = new DropDown();
                dropLocation.Items.Add("Top");
                dropLocation.Items.Add("Bottom");
                // Index 1 is "Bottom", so a FromBottom component opens with "Bottom" selected.
                dropLocation.SelectedIndex = zoneComponent.FromBottom ? 1 : 0;

                // The handler writes FromBottom, then schedules a new solution. The new solution is
                // skipped while the document is already in the Process step.
                dropLocation.SelectedIndexChanged += (s, e) =>
                {
                    zoneComponent.SetFromBottom(dropLocation.SelectedIndex == 1);
                    GH_Document doc = zoneComponent.OnPingDocument();
                    if (doc != null && doc.SolutionState != GH_ProcessStep.Process)
                    {
                        RhinoApp.InvokeOnUiThread((Action)(() =>
                        {
                            doc.NewSolution(true, GH_SolutionMode.CommandLine);
                        }));
                    }
                };

                _controlMap[zoneComponent.InstanceGuid] = dropLocation;
                AddControlRow(body, name, dropLocation);
                return;
            }

            // Hide classic sliders, toggles, colors, and docked value lists driving
            // the gradient/palette builders - the main row and the Color section
            // stand in for them.
            if (ghObj is IGH_Param feedParam && (ghObj is GH_NumberSlider || ghObj is GH_BooleanToggle
                || ghObj is GH_ColourSwatch || ghObj is GH_ValueList))
            {
                // Only feeds of these clusters are hidden; the same kinds of object elsewhere fall
                // through to a normal row.
                if (FeedsGradientCluster(feedParam) || FeedsPaletteCluster(feedParam)
                    || FeedsCluster<HorizontalDivisionSetsComponent>(feedParam))
                    return;
            }

            string rawName = ghObj.NickName.TrimStart('.', '#').Trim();
            string unit = null;
            // A trailing bracketed unit of one to three characters is split off: "Depth (mm)"
            // gives rawName "Depth" and unit "mm", while "Depth (mmmm)" has four and is kept
            // whole.
            var unitMatch = Regex.Match(rawName, @"^(.*?)\s*\(([^()]{1,3})\)$");
            if (unitMatch.Success)
            {
                rawName = unitMatch.Groups[1].Value.Trim();
                unit = unitMatch.Groups[2].Value.Trim();
            }

            // The label column is a fixed 120px and wraps by word.
            var lblControl = new Label { Text = rawName, TextColor = Color.FromArgb(85, 85, 85, 255), VerticalAlignment = VerticalAlignment.Center, Wrap = WrapMode.Word, Width = 120 };
            // control is the editor stored in _controlMap; shownControl is what the row displays,
            // which may wrap control with a unit suffix.
            Control control;
            Control shownControl;
            // bodyControl starts as the plain label; the thickness path replaces it with a panel
            // holding the label and its warning.
            Control bodyControl = lblControl;
            // Set only for the number-list editor, and makes the label cell pin to the top with
            // 4px of top padding instead of centring vertically.
            bool topsWrap = false;

            if (ghObj is GH_NumberSlider slider)
            {
                // Thickness sliders in a section with a material list get an amber "!"
                // warning, tracked so it can be refreshed later.
                if (section?.MaterialList != null && rawName.EndsWith("Thickness", StringComparison.OrdinalIgnoreCase))
                {
                    var warn = new Label
                    {
                        Text = "!",
                        TextColor = StatusYellow,
                        Font = new Font(FontFamilies.Sans, 10f, FontStyle.Bold),
                        VerticalAlignment = VerticalAlignment.Center,
                        Visible = false
                    };
                    var thickWatch = new ThicknessWatch { Warn = warn, Slider = slider, Materials = section.MaterialList };
                    _thicknessWatches.Add(thickWatch);
                    // The warning starts hidden, so it is evaluated once here to match the current
                    // slider and materials.
                    UpdateThicknessWarning(thickWatch);

                    // Let the Label shrink to its text, then pin '!' to the right of the
                    // visible text: the panel is 120px wide with the label left-aligned,
                    // so appended '!' hide behind text wider than ~100px.
                    lblControl.Width = -1;
                    var inner = new TableLayout { Spacing = new Size(4, 0) };
                    inner.Rows.Add(new TableRow(
                        new TableCell(FacetUiStyle.CenterVerticallyStretched(lblControl), false),
                        new TableCell(FacetUiStyle.CenterVerticallyStretched(warn), false),
                        new TableCell(new Panel(), true)));
                    // The outer panel keeps the 120px column width while the inner table's last,
                    // stretched empty cell takes the spare space, keeping label and '!' together
                    // at the left.
                    bodyControl = new Panel { Width = 120, Content = inner };
                }

                // Text that isn't a number is refused and the slider's value restored; Escape
                // restores it too.
                var sliderBox = SliderField(slider);
                control = sliderBox;
                // unit is null when the nickname had no bracketed unit.
                shownControl = AppendUnitSuffix(sliderBox, unit);
            }
            else if (ghObj is GH_BooleanToggle toggle)
            {
                var cb = new CheckBox { Checked = toggle.Value };
                // Checked is a nullable bool; "== true" writes false for an indeterminate state as
                // well as an unchecked one.
                cb.CheckedChanged += (s, e) => ComputeGuard(toggle, () => toggle.Value = cb.Checked == true);

                control = cb;
                shownControl = cb;
            }
            else if (ghObj is GH_ValueList valueList)
            {
                // Value lists feeding a material input get the picker, which already registers
                // itself in _controlMap; the same control is stored again further down.
                if (FacetValueListHelper.FeedsMaterialInput(valueList))
                {
                    control = shownControl = MaterialPickerButton(valueList);
                }
                else
                {
                    var dd = new DropDown();
                    // Stays 0 when no item is selected; with several selected items the last one
                    // wins because the loop overwrites it.
                    int currentIndex = 0;
                    for (int j = 0; j < valueList.ListItems.Count; j++)
                    {
                        dd.Items.Add(valueList.ListItems[j].Name);
                        if (valueList.ListItems[j].Selected) currentIndex = j;
                    }
                    dd.SelectedIndex = currentIndex;

                    dd.SelectedIndexChanged += (s, e) => ComputeGuard(valueList, () =>
                    {
                        // SelectItem is called only when the dropdown differs from the list's
                        // first selected item.
                        if (valueList.FirstSelectedIndex != dd.SelectedIndex)
                            valueList.SelectItem(dd.SelectedIndex);
                    });

                    control = shownControl = dd;
                }
            }
            else if (ghObj is GH_ColourSwatch swatch)
            {
                control = shownControl = ColorSwatchControl(swatch);
            }
            else if (ghObj is GH_Panel valuesPanel)
            {
                // A panel whose text reads as a number list gets the list editor, using the
                // nickname's unit or "m" when it has none.
                if (FacetValueListEditor.IsNumberListText(valuesPanel.UserText))
                {
                    // The setter writes UserText before calling CommitPanel with the panel.
                    var editor = new FacetValueListEditor(
                        string.IsNullOrEmpty(unit) ? "m" : unit,
                        "+ Add Value",
                        () => valuesPanel.UserText,
                        t => { valuesPanel.UserText = t; CommitPanel(valuesPanel); },
                        CommitPendingField);
                    // Tag holds the editor so code holding only its control can reach it.
                    editor.Control.Tag = editor;
                    control = shownControl = editor.Control;
                    topsWrap = true;
                }
                else
                {
                    var panelBox = new TextBox { Text = valuesPanel.UserText };
                    // Commits on losing focus; the last argument supplies the text restored on
                    // Escape.
                    WireCommitOnBlurRevertOnEscape(panelBox,
                        () => CommitPanel(valuesPanel),
                        () => valuesPanel.UserText);
                    control = shownControl = panelBox;
                }
            }
            else
            {
                // Any other object type gets a grey placeholder, which is still registered in
                // _controlMap.
                var errLabel = new Label { Text = "Unsupported Type", TextColor = Colors.DarkGray };
                control = shownControl = errLabel;
            }

            // A later row for the same object replaces the earlier entry.
            _controlMap[ghObj.InstanceGuid] = control;

            // Label cell at natural width, editor cell stretched, with a 12px gap between them.
            var tableLayout = new TableLayout { Spacing = new Size(12, 0) };
            tableLayout.Rows.Add(new TableRow(topsWrap
                ? new TableCell(FacetUiStyle.PinToTop(new Panel { Padding = new Padding(0, 4, 0, 0), Content = bodyControl }), false)
                : new TableCell(FacetUiStyle.CenterVerticallyStretched(bodyControl), false),
                new TableCell(FacetUiStyle.CenterVerticallyStretched(shownControl), true)));
            body.AddRow(tableLayout);
        }

        /// <summary>
        /// Runs a control's write to its Grasshopper object and recomputes it. Writes that arrive
        /// while the panel refreshes its own controls are ignored, so a refresh never feeds back
        /// into the canvas; the flag is reset after the expire, or every later edit is ignored.
        /// </summary>
        private void ComputeGuard(IGH_DocumentObject target, Action write)
        {
            // A write whose own expire sets off another control handler returns here, so one edit
            // causes one recompute.
            if (_isUpdatingValues) return;
            _isUpdatingValues = true;
            try
            {
                write();
                // Expires only after the write, so the recompute sees the new value.
                target.ExpireSolution(true);
            }
            finally
            {
                _isUpdatingValues = false;
            }
        }

        /// <summary>
        /// Commits a values panel. The text box path commits the typed text from the panel's
        /// control in _controlMap through the values closures; the number-list editor has already
        /// written UserText, so only the recompute is left for it.
        /// </summary>
        private void CommitPanel(GH_Panel panel)
        {
            if (_controlMap.TryGetValue(panel.InstanceGuid, out var control) && control is TextBox box)
            {
                // Builds the chain of closure objects that ties the commit back to this panel,
                // then commits the typed text through them.
                var scope = new ValueListClosure { toggleClosure = new ToggleClosure { scope = new PanelScope { panel = this } } };
                new ValuesTextBoxClosure { box = box, valuesPanelClosure = new ValuesPanelClosure { valuesPanel = panel, valueListClosure = scope } }.Commit();
                return;
            }
            // The flag is set around the expire so controls refreshed by the recompute don't write
            // back into the panel.
            _isUpdatingValues = true;
            panel.ExpireSolution(true);
            _isUpdatingValues = false;
        }

        /// <summary>
        /// Compact material picker: a picker field showing the bound value list's
        /// current item name that opens a grouped popup menu when clicked. Returns the
        /// drawable shell - add it wherever a dropdown would go.
        /// </summary>
        private Control MaterialPickerButton(GH_ValueList valueList, IReadOnlyList<GH_ValueList> siblings = null)
        {
            Drawable picker = null;
            // The first delegate supplies the shown text, empty when nothing is selected; the
            // second opens the grouped menu at the clicked field, passing siblings on.
            picker = FacetUiStyle.PickerField(
                () => valueList.FirstSelectedItem?.Name ?? "",
                anchor => ShowMaterialMenu(valueList, anchor, siblings),
                CommitPendingField);
            picker.Width = 60;
            picker.ToolTip = valueList.FirstSelectedItem?.Name ?? "";
            // Tag and tooltip both hold the item name selected at build time.
            picker.Tag = valueList.FirstSelectedItem?.Name ?? "";
            _controlMap[valueList.InstanceGuid] = picker;
            return picker;
        }

        /// <summary>
        /// Groups material value list items by their base name (the text before " - "):
        /// single-item groups become top-level items, multi-item groups become submenus
        /// of their variants. The currently selected item is shown checked.
        /// </summary>
        private void ShowMaterialMenu(GH_ValueList valueList, Drawable anchor, IReadOnlyList<GH_ValueList> siblings = null)
        {
            // -1 when no item is selected, so then no menu entry shows a check.
            int current = valueList.ListItems.FindIndex(item => item.Selected);
            var seenOrder = new List<string>();
            // Keys ignore case, so "brick - Red" and "Brick - Grey" share one group under the
            // spelling seen first; seenOrder keeps first-seen order.
            var groups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < valueList.ListItems.Count; i++)
            {
                string name = valueList.ListItems[i].Name ?? "";
                int dash = name.IndexOf(" - ", StringComparison.Ordinal);
                // "Brick - Red" gives "Brick"; a name starting with " - " has dash 0 and keeps the
                // whole name as its key.
                string baseKey = dash > 0 ? name.Substring(0, dash) : name;
                if (!groups.TryGetValue(baseKey, out var members))
                {
                    members = new List<int>();
                    groups[baseKey] = members;
                    seenOrder.Add(baseKey);
                }
                members.Add(i);
            }

            // Groups are sorted by PickerRank and then by name ignoring case.
            var orderedGroupKeys = seenOrder
                .OrderBy(FacadeRateLibrary.PickerRank)
                .ThenBy(b => b, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Only names of rank 0 with a known thickness get a detail; a thickness of 0.125 shows
            // as "12.5 cm".
            static string ThicknessDetail(string name)
            {
                if (FacadeRateLibrary.PickerRank(name) != 0)
                    return null;
                var thickness = FacadeRateLibrary.ThicknessOf(name);
                return thickness.HasValue ? $"{thickness.Value * 100:0.#} cm" : null;
            }

            var menuItems = new List<FacetMenuPopup.Item>();
            foreach (var baseKey in orderedGroupKeys)
            {
                // Variants sort by FacadeRateLibrary's order key for their names, with
                // case-insensitive name order breaking ties.
                var members = groups[baseKey].OrderBy(i => i, FacadeRateLibrary.OrderKeyComparer(i => valueList.ListItems[i].Name))
                    .ThenBy(i => valueList.ListItems[i].Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A group of one becomes a top-level item with its full name instead of a
                // one-entry submenu.
                if (members.Count == 1)
                {
                    int idx = members[0];
                    menuItems.Add(new FacetMenuPopup.Item
                    {
                        Text = valueList.ListItems[idx].Name,
                        Detail = ThicknessDetail(valueList.ListItems[idx].Name),
                        Checked = idx == current,
                        OnClick = () =>
                        {
                            // The selection is set first, then the material reapplied, then
                            // siblings with no selection reseeded, and only then is an answer run
                            // for the cached document.
                            SetValueListSelection(valueList, idx, siblings, preserveSelectionOnMismatch: true);
                            FacetValueListHelper.ReapplyMaterial(valueList);
                            ReseedMissingSiblingSelections(siblings);
                            FcBridge.TriggerAnswerOnly(_cachedDocId);
                        }
                    });
                }
                else
                {
                    var subItems = new List<FacetMenuPopup.Item>();
                    foreach (int idx in members)
                    {
                        string name = valueList.ListItems[idx].Name ?? "";
                        int dash = name.IndexOf(" - ", StringComparison.Ordinal);
                        // The text after " - " names the variant: "Brick - Red" shows as "Red",
                        // and a name without a dash shows as "Standard".
                        string variant = dash > 0 ? name.Substring(dash + 3) : "Standard";
                        int captured = idx;
                        subItems.Add(new FacetMenuPopup.Item
                        {
                            Text = variant,
                            Detail = ThicknessDetail(name),
                            Checked = captured == current,
                            OnClick = () =>
                            {
                                SetValueListSelection(valueList, captured, siblings, preserveSelectionOnMismatch: true);
                                FacetValueListHelper.ReapplyMaterial(valueList);
                                ReseedMissingSiblingSelections(siblings);
                                FcBridge.TriggerAnswerOnly(_cachedDocId);
                            }
                        });
                    }
                    // The group entry is checked when any of its variants is the current item.
                    menuItems.Add(new FacetMenuPopup.Item
                    {
                        Text = baseKey,
                        Checked = members.Contains(current),
                        SubItems = subItems
                    });
                }
            }

            FacetMenuPopup.Show(anchor, menuItems);
        }

        /// <summary>
        /// Adds the main layer field when mainLayerPanel is given; bake layer rows are added either
        /// way.
        /// </summary>
        private void AddBakeLayersContent(DynamicLayout body, GH_Panel mainLayerPanel, List<BakeLayer> bakeLayers)
        {
            if (mainLayerPanel != null)
            {
                // Caption above the input, stretched input to fill the rail, same
                // commit/revert/escape wiring as AddParamRow's fields.
                body.AddRow(FacetUiStyle.RailSectionLabel("Main Layer"));
                var mainLayerBox = new TextBox { Text = mainLayerPanel.UserText };
                WireCommitOnBlurRevertOnEscape(mainLayerBox,
                    () =>
                    {
                        // Only a changed name records an undo step, writes UserText and
                        // recomputes, so leaving the field untouched adds no undo entry.
                        if (mainLayerBox.Text != mainLayerPanel.UserText)
                        {
                            mainLayerPanel.RecordUndoEvent("Panel Layer Name Change");
                            mainLayerPanel.UserText = mainLayerBox.Text;
                            mainLayerPanel.ExpireSolution(true);
                        }
                    }, () => mainLayerPanel.UserText);
                // Registered under the panel's InstanceGuid like the fields AddParamRow builds.
                _controlMap[mainLayerPanel.InstanceGuid] = mainLayerBox;
                // A single stretched cell with no spacing lets the box fill the whole width.
                var mainLayerTableLayout = new TableLayout { Spacing = new Size(0, 0) };
                mainLayerTableLayout.Rows.Add(new TableRow(
                    new TableCell(FacetUiStyle.CenterVerticallyStretched(mainLayerBox), true)));
                body.AddRow(mainLayerTableLayout);
            }

            AddBakeLayerRows(body, bakeLayers);
        }
    }
}
