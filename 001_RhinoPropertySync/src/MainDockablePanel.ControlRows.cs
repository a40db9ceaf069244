/*
 * Builds the Eto rows that let the panel edit Grasshopper objects directly: bake-layer rows,
 * labelled element rows, profile-editor buttons and boolean check boxes. Bake layers are grouped
 * by trimmed name, ignoring case, and each group gets one row whose name box, material picker and
 * colour swatch write to every distinct panel, value list or swatch in that group. Edited controls
 * are stored in _controlMap under the instance GUID of the object they edit. Material changes pass
 * through SetValueListSelection, which raises _isUpdatingValues while it selects an item and
 * copies the chosen name to sibling lists through SetMaterialByName. The three editor controls
 * share one Edit/Confirm/Cancel pattern, and each button calls SyncWithGrasshopper after changing
 * the component's edit state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Rhino;
using Rhino.UI;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        #region Bake rows

        /// <summary>
        /// One row per bake-layer name: a name box, a material picker and a colour swatch. Layers that share
        /// a name are edited together; when their values differ, a dot marks the row.
        /// </summary>
        private void AddBakeLayerRows(
            DynamicLayout body,
            List<BakeLayer> bakeLayers)
        {
            // Builds the small uppercase caption used for each of the three column headers.
            Label ColumnCaption(string text) => new Label
            {
                Text = text.ToUpperInvariant(),
                TextColor = Color.FromArgb(154, 146, 140, 255),
                Font = new Font(FontFamilies.Sans, 7, FontStyle.Bold, FontDecoration.None),
                Wrap = WrapMode.None
            };

            // The header widths of 120 and 64 line up with the name cell and the swatch cell of
            // the rows below, and the middle column stretches like the material cell.
            var headerRow = new TableLayout { Spacing = new Size(8, 0) };
            headerRow.Rows.Add(new TableRow(
                new TableCell(new Panel { Width = 120, Content = ColumnCaption("Sub Layers") }),
                new TableCell(ColumnCaption("Material"), true),
                new TableCell(new Panel { Width = 64, Content = ColumnCaption("Colour") })));
            body.AddRow(headerRow);

            // The grouping key treats a null name as empty, trims it and ignores case, so "Glass "
            // and "glass" share one row.
            foreach (var layerGroup in bakeLayers.GroupBy(l => (l.NamePanel.UserText ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
            {
                // The first layer of the group stands for the row: its name, cluster and text fill
                // the controls.
                var group = layerGroup.ToList();
                var rep = group[0];
                // Nulls are dropped and duplicates collapsed by InstanceGuid, so an object
                // referenced by several bake layers is written only once per edit.
                var namePanels = group.Select(l => l.NamePanel).Where(p => p != null)
                    .GroupBy(p => p.InstanceGuid).Select(g => g.First()).ToList();
                var swatches = group.Select(l => l.ColorSwatch).Where(s => s != null)
                    .GroupBy(s => s.InstanceGuid).Select(g => g.First()).ToList();
                var materials = group.Select(l => l.MaterialList).Where(m => m != null)
                    .GroupBy(m => m.InstanceGuid).Select(g => g.First()).ToList();

                // A clash needs both a shared name and differing values. For example, two "Glass"
                // layers with materials "Clear" and "clear" and equal ARGB colours are not a
                // clash, but the same layers with two different colours are.
                bool sharedName = group.Count > 1;
                bool valueClash = materials.Select(SelectedMaterialName).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1
                    || swatches.Select(s => s.SwatchColour.ToArgb()).Distinct().Count() > 1;
                bool nameClash = sharedName && valueClash;

                var namePanel = rep.NamePanel;
                // A clashing row's box is 106 wide so that the 12-pixel dot plus 2 pixels of
                // spacing keeps the cell at 120, aligned with the header.
                var nameBox = new TextBox { Text = namePanel.UserText, Width = nameClash ? 106 : 120 };
                // The element is found by matching the representative layer's cluster GUID against
                // each current section's bake clusters. The tooltip shows its path segments joined
                // with " · " when there is more than one, and otherwise its title.
                var elementSection = _currentSections.FirstOrDefault(s =>
                    s.BakeClusters.Any(c => c.InstanceGuid == rep.Cluster.InstanceGuid));

                string tooltip = elementSection != null
                    ? "Element: " + (elementSection.PathSegments.Length > 1 ? string.Join(" · ", elementSection.PathSegments) : elementSection.Title)
                    : null;
                // The shared-name note is appended below any element line, so the tooltip can hold
                // both.
                if (sharedName)
                {
                    var shared = $"{group.Count} bake layers share this name - edits apply to all."
                        + (nameClash ? " They differ now; editing unifies them." : "");
                    tooltip = tooltip == null ? shared : tooltip + "\n" + shared;
                }
                if (tooltip != null)
                    nameBox.ToolTip = tooltip;

                // The first delegate writes the box text to every distinct name panel in the
                // group. The second supplies the representative panel's current text.
                WireCommitOnBlurRevertOnEscape(nameBox, () =>
                {
                    foreach (var panel in namePanels)
                    {
                        // Only panels whose text actually differs record an undo event and expire
                        // with a solve, so an unchanged commit leaves the document untouched.
                        if (panel.UserText != nameBox.Text)
                        {
                            panel.RecordUndoEvent("Panel Layer Name Change");
                            panel.UserText = nameBox.Text;
                            panel.ExpireSolution(true);
                        }
                    }
                }, () => namePanel.UserText);

                // The first swatch drives the control, and the others are passed as siblings that
                // receive the same colour.
                var swatch = ColorSwatchControl(swatches[0], swatches.Skip(1).ToList());
                // Only the representative panel's GUID is mapped here, while the other panels of
                // the group stay reachable through the commit delegate.
                _controlMap[namePanel.InstanceGuid] = nameBox;

                // When the group has no material list, an empty panel fills the cell so the row
                // keeps its three columns.
                var materialControl = materials.Count > 0
                    ? FacetUiStyle.CenterVerticallyStretched(MaterialPickerButton(materials[0], materials.Skip(1).ToList()))
                    : (Control)new Panel();
                var nameControl = FacetUiStyle.CenterVerticallyStretched(nameBox);

                // The clash dot sits in a narrow fixed cell to the left of the name box, and the
                // name box still stretches.
                if (nameClash)
                {
                    var clash = new Label { Text = "●", TextColor = Color.FromArgb(200, 138, 42, 255) };
                    clash.Width = 12;
                    clash.VerticalAlignment = VerticalAlignment.Center;
                    clash.ToolTip = "Values differ across the layers with this name - editing unifies them.";
                    nameControl = new TableLayout { Spacing = new Size(2, 0), Rows = { new TableRow(new TableCell(clash), new TableCell(nameControl, true)) } };
                }

                var row = new TableLayout { Spacing = new Size(8, 0) };
                row.Rows.Add(new TableRow(
                    new TableCell(nameControl),
                    new TableCell(materialControl, true),
                    new TableCell(swatch)));
                body.AddRow(row);
            }
        }

        /// <summary>
        /// Returns the first selected item's name. With nothing selected it falls back to the first
        /// item, and a null or empty list gives "".
        /// </summary>
        private static string SelectedMaterialName(GH_ValueList valueList)
        {
            if (valueList is null)
                return "";

            foreach (var item in valueList.ListItems)
            {
                if (item.Selected)
                    return item.Name ?? "";
            }

            return valueList.ListItems.Count > 0 ? valueList.ListItems[0].Name ?? "" : "";
        }

        private void SetMaterialByName(GH_ValueList valueList, string name)
        {
            if (valueList is null)
                return;

            // The name is matched ignoring case. A list without that name is left as it is.
            var targetIndex = valueList.ListItems.FindIndex(it => string.Equals(it.Name, name, StringComparison.OrdinalIgnoreCase));
            if (targetIndex < 0)
                return;

            // Selection changes and a solve happen only when the target is not already selected.
            // The material is reapplied in either case.
            if (!valueList.ListItems[targetIndex].Selected)
            {
                valueList.ListItems.ForEach(it => it.Selected = false);
                valueList.ListItems[targetIndex].Selected = true;
                valueList.ExpireSolution(true);
            }
            FacetValueListHelper.ReapplyMaterial(valueList);
        }

        /// <summary>
        /// Selects one item of a material list and gives its siblings the same name. Siblings
        /// receive the chosen name rather than the index, since their item order may differ; a
        /// sibling without that name keeps its selection. The list itself is expired without
        /// solving: the caller recomputes once at the end.
        /// </summary>
        private void SetValueListSelection(GH_ValueList valueList, int index, IReadOnlyList<GH_ValueList> siblings, bool preserveSelectionOnMismatch)
        {
            // The flag stays raised for the whole selection change, including the updates to the
            // siblings.
            _isUpdatingValues = true;
            // The name is captured before the loop so siblings can be matched by name, since their
            // item order may differ from this list's.
            var selectedName = valueList.ListItems[index].Name;
            // Every item is deselected first so the list holds exactly one selection.
            valueList.ListItems.ForEach(item => item.Selected = false);
            valueList.ListItems[index].Selected = true;
            valueList.ExpireSolution(false);
            // Null siblings are treated as an empty list.
            foreach (var sync in siblings ?? Array.Empty<GH_ValueList>())
                SetMaterialByName(sync, selectedName);
            _isUpdatingValues = false;
        }

        /// <summary>
        /// A sibling list left with no selection is seeded with its first item, the item the
        /// panel already reads for it (see SelectedMaterialName).
        /// </summary>
        private void ReseedMissingSiblingSelections(IReadOnlyList<GH_ValueList> siblings)
        {
            foreach (var sync in siblings ?? Array.Empty<GH_ValueList>())
            {
                // Lists that are empty or already have a selection are skipped, so only lists left
                // with no selection are changed.
                if (sync.ListItems.Count == 0 || sync.ListItems.Any(item => item.Selected)) continue;
                // Selecting item 0 makes the stored state match what SelectedMaterialName already
                // reports for such a list.
                sync.ListItems[0].Selected = true;
                sync.ExpireSolution(false);
                FacetValueListHelper.ReapplyMaterial(sync);
            }
        }

        private Drawable ColorSwatchControl(GH_ColourSwatch colorSwatch, IReadOnlyList<GH_ColourSwatch> siblings = null)
        {
            // The variable is declared before the call so the click lambda captures it and sees
            // the control assigned on the next line.
            Drawable swatch = null;
            swatch = FacetUiStyle.ColorSwatchButton(
                () => Color.FromArgb(colorSwatch.SwatchColour.ToArgb()),
                () => ShowColorPicker(colorSwatch, swatch, siblings),
                null,
                CommitPendingField);
            // The tag holds the colour the swatch had when the control was built, converted
            // through ARGB.
            swatch.Tag = Color.FromArgb(colorSwatch.SwatchColour.ToArgb());
            // Maps the swatch component's GUID to this drawable. Siblings get no entry here.
            _controlMap[colorSwatch.InstanceGuid] = swatch;

            return swatch;
        }

        // The swatch closure previews the pick on the control and applies it to the swatch and its siblings.
        private void ShowColorPicker(GH_ColourSwatch colorSwatch, Drawable swatch, IReadOnlyList<GH_ColourSwatch> siblings) =>
            new SwatchClosure { panel = this, colorSwatch = colorSwatch, siblings = siblings, swatch = swatch }.PickColor();

        #endregion

        #region Element controls

        /// <summary>
        /// The title label is fixed at 120 wide and wraps by word, so long titles grow the row's
        /// height instead of pushing the control aside.
        /// </summary>
        private void AddControlRow(DynamicLayout body, string title, Control control)
        {
            var nameRow = new Label
            {
                Text = title,
                TextColor = Color.FromArgb(85, 85, 85, 255),
                VerticalAlignment = VerticalAlignment.Center,
                Wrap = WrapMode.Word,
                Width = 120,
            };

            // The control's cell is the stretched one, so it takes all the width the fixed label
            // leaves.
            var controlRow = new TableLayout { Spacing = new Size(12, 0) };
            controlRow.Rows.Add(new TableRow(
                new TableCell(FacetUiStyle.CenterVerticallyStretched(nameRow)),
                new TableCell(FacetUiStyle.CenterVerticallyStretched(control), true)));

            body.AddRow(controlRow);
        }

        /// <summary>Edit/Confirm/Cancel control for a profile-editor component, in the same stacked
        /// style as the other element controls. Only one profile can be in edit mode at a time,
        /// so "Edit" is disabled while another instance holds it.</summary>
        private Control ProfileEditControl(FacetProfileComponent component)
        {
            // While this component is editing, only Confirm and Cancel appear. Each calls
            // SyncWithGrasshopper after the component changes state, and each passes
            // CommitPendingField as a further callback.
            if (component.IsEditing)
            {
                var confirm = FacetUiStyle.ActionButton("✓", "Confirm", () =>
                {
                    component.ConfirmEdit();
                    SyncWithGrasshopper();
                }, "Capture the drawn profile and close the editor", CommitPendingField);
                var cancel = FacetUiStyle.ActionButton("✕", "Cancel", () =>
                {
                    component.CancelEdit();
                    SyncWithGrasshopper();
                }, "Discard the edit and close the editor", CommitPendingField);

                return new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { new StackLayoutItem(confirm), new StackLayoutItem(cancel) }
                };
            }

            // Scans every ProfileEditControl-type component in the document, leaving out this one
            // by reference. With no current document, nothing counts as editing elsewhere.
            var otherEditing = _currentGhDoc is not null &&
                               _currentGhDoc.Objects.OfType<FacetProfileComponent>().Any(c => !ReferenceEquals(c, component) && c.IsEditing);

            // The label is "Draw…" until the component has a profile. The final argument,
            // !otherEditing, is the flag that disables the button while another instance is
            // editing.
            var edit = FacetUiStyle.ActionButton(
                "✎",
                component.HasProfile ? "Edit…" : "Draw…",
                () =>
                {
                    component.BeginEdit();
                    SyncWithGrasshopper();
                },
                otherEditing
                    ? "Another profile is being edited - Confirm or Cancel it first"
                    : component.HasProfile ? "Open the profile editor on this profile" : "Open the profile editor and draw this profile",
                CommitPendingField, !otherEditing);

            return new StackLayout { Orientation = Orientation.Horizontal, Items = { new StackLayoutItem(edit) } };
        }

        /// <summary>Edit/Confirm/Cancel control for a fin-profile editor component - the same shape as
        /// <see cref="ProfileEditControl"/>. Only one profile can be in edit mode at a time, so "Edit"
        /// is disabled while another instance holds it.</summary>
        private Control FinProfileEditControl(ProfileFinComponent component)
        {
            // Same pattern as the profile control, with captions and tooltips that refer to fin
            // profiles.
            if (component.IsEditing)
            {
                var confirm = FacetUiStyle.ActionButton("✓", "Confirm", () =>
                {
                    component.ConfirmEdit();
                    SyncWithGrasshopper();
                }, "Capture the drawn fin profile and close the editor", CommitPendingField);
                var cancel = FacetUiStyle.ActionButton("✕", "Cancel", () =>
                {
                    component.CancelEdit();
                    SyncWithGrasshopper();
                }, "Discard the edit and close the editor", CommitPendingField);

                return new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { new StackLayoutItem(confirm), new StackLayoutItem(cancel) }
                };
            }

            // Only other ProfileFinComponent instances are counted, so an outer-profile or frame
            // edit in progress does not disable this button.
            var otherEditing = _currentGhDoc is not null &&
                               _currentGhDoc.Objects.OfType<ProfileFinComponent>().Any(c => !ReferenceEquals(c, component) && c.IsEditing);

            var edit = FacetUiStyle.ActionButton(
                "✎",
                component.HasProfile ? "Edit…" : "Draw…",
                () =>
                {
                    component.BeginEdit();
                    SyncWithGrasshopper();
                },
                otherEditing
                    ? "Another fin profile is being edited - Confirm or Cancel it first"
                    : component.HasProfile ? "Open the profile editor on this fin profile" : "Open the profile editor and draw this fin profile",
                CommitPendingField, !otherEditing);

            return new StackLayout { Orientation = Orientation.Horizontal, Items = { new StackLayoutItem(edit) } };
        }

        private Control FrameEditControl(FrameSweepComponent component)
        {
            // Same pattern as the profile controls, except the Edit/Draw choice depends on
            // HasSection.
            if (component.IsEditing)
            {
                var confirm = FacetUiStyle.ActionButton("✓", "Confirm", () =>
                {
                    component.ConfirmEdit();
                    SyncWithGrasshopper();
                }, "Capture the drawn profile and close the editor", CommitPendingField);
                var cancel = FacetUiStyle.ActionButton("✕", "Cancel", () =>
                {
                    component.CancelEdit();
                    SyncWithGrasshopper();
                }, "Discard the edit and close the editor", CommitPendingField);

                return new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { new StackLayoutItem(confirm), new StackLayoutItem(cancel) }
                };
            }

            // The busy check covers only other FrameSweepComponent instances.
            var otherEditing = _currentGhDoc is not null &&
                               _currentGhDoc.Objects.OfType<FrameSweepComponent>().Any(c => !ReferenceEquals(c, component) && c.IsEditing);

            var edit = FacetUiStyle.ActionButton(
                "✎",
                component.HasSection ? "Edit…" : "Draw…",
                () =>
                {
                    component.BeginEdit();
                    SyncWithGrasshopper();
                },
                otherEditing
                    ? "Another profile is being edited - Confirm or Cancel it first"
                    : component.HasSection ? "Open the section editor on this frame profile" : "Open the section editor and draw this frame profile",
                CommitPendingField, !otherEditing);

            return new StackLayout { Orientation = Orientation.Horizontal, Items = { new StackLayoutItem(edit) } };
        }

        /// <summary>
        /// True when any recipient's top-level owner is an ApplyGradientComponent. Recipients with
        /// null attributes or null top-level objects are skipped by the null-conditional chain.
        /// </summary>
        private static bool FeedsGradientCluster(IGH_Param param)
        {
            foreach (var recipient in param.Recipients)
            {
                if (recipient?.Attributes?.GetTopLevel?.DocObject is ApplyGradientComponent)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Same test against ColorPaletteComponentBase, so recipients of any derived palette type
        /// also match.
        /// </summary>
        private static bool FeedsPaletteCluster(IGH_Param param)
        {
            foreach (var recipient in param.Recipients)
            {
                if (recipient?.Attributes?.GetTopLevel?.DocObject is ColorPaletteComponentBase)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Generic form of the two checks above, so it covers any owner type given as T.
        /// </summary>
        private static bool FeedsCluster<T>(IGH_Param param)
        {
            foreach (var recipient in param.Recipients)
            {
                if (recipient?.Attributes?.GetTopLevel?.DocObject is T)
                    return true;
            }

            return false;
        }

        /// <summary>Check box bound to a boolean input. A wired toggle is edited directly; without one
        /// the box mirrors the input's current value read-only.</summary>
        private Control ComponentBoolField(IGH_Param input)
        {
            // Only the first source whose top-level owner is a boolean toggle is bound. Any later
            // toggles are ignored.
            foreach (var source in input.Sources)
            {
                if (source?.Attributes?.GetTopLevel?.DocObject is GH_BooleanToggle toggle)
                {
                    var wired = new CheckBox { Checked = toggle.Value };
                    wired.CheckedChanged += (_, _) =>
                    {
                        // The guard skips the write when the box already matches the toggle, so no
                        // undo event or solve is produced.
                        if (wired.Checked != toggle.Value)
                        {
                            toggle.RecordUndoEvent("Facet Display Change");
                            // An indeterminate (null) check state is stored as false.
                            toggle.Value = wired.Checked ?? false;
                            // The solution is expired with true here, like the name and
                            // material edits.
                            toggle.ExpireSolution(true);
                        }
                    };
                    // Mapped under the toggle's GUID, since the toggle is the object this box
                    // edits.
                    _controlMap[toggle.InstanceGuid] = wired;
                    return wired;
                }
            }

            // Reads the first GH_Boolean across all branches of the input's volatile data, and
            // defaults to false when there is none.
            bool CurrentValue() => input.VolatileData.AllData(true).OfType<GH_Boolean>().FirstOrDefault()?.Value ?? false;

            var cb = new CheckBox { Checked = CurrentValue() };
            // Without a wired toggle, any click is undone by resetting the box to the current
            // value. That reset raises the event again, but the values then match, so it stops.
            cb.CheckedChanged += (_, _) =>
            {
                if (cb.Checked != CurrentValue())
                    cb.Checked = CurrentValue();
            };
            return cb;
        }
        #endregion
    }
}
