/*
 * Binds Eto controls in a dockable panel to Grasshopper canvas objects: toggles, value lists, text
 * panels, colour swatches, boolean, number and colour parameters, and a gradient component. It
 * also defines four Rhino commands that open the controller window or panel, unlink surfaces, and
 * restore the toolbar. Each nested closure holds what one UI handler needs and reaches the owning
 * panel, either directly or through a chain of closures. Handlers share the panel's
 * _isUpdatingValues flag: they set it while writing to Grasshopper and clear it afterwards, and
 * most return early when it is already set. A write usually records an undo event, replaces the
 * value, and calls ExpireSolution(true) so the definition recomputes. Section closures nest groups
 * by rectangle containment and find companion description or preview objects by normalized nick
 * names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;
using RhinoResult = Rhino.Commands.Result;
using GrasshopperRuntime = Grasshopper.Instances;
using RhinoApp = Rhino.RhinoApp;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        private enum HeroGlyph
        {
            GalleryGrid,
            SurfaceOutline
        }

        /// <summary>
        /// Holds the owning panel so that handler closures can reach its shared _isUpdatingValues
        /// flag.
        /// </summary>
        private sealed class PanelScope
        {
            public MainDockablePanel panel;
        }

        /// <summary>
        /// Pairs a Grasshopper toggle with the panel scope; later closures reach the panel by
        /// chaining through this object.
        /// </summary>
        private sealed class ToggleClosure
        {
            public Grasshopper.Kernel.Special.GH_BooleanToggle toggle; public MainDockablePanel.PanelScope scope;
        }

        private sealed class ToggleCheckBoxClosure
        {
            public Eto.Forms.CheckBox cb; public MainDockablePanel.ToggleClosure toggleClosure;
            /// <summary>
            /// An indeterminate checkbox (Checked null) is written as false through
            /// GetValueOrDefault; the flag stays set through ExpireSolution(true), so handlers
            /// fired during the recompute return early.
            /// </summary>
            internal void OnCheckedChanged(object s, System.EventArgs e) { if (toggleClosure.scope.panel._isUpdatingValues) return; toggleClosure.scope.panel._isUpdatingValues = true; toggleClosure.toggle.Value = cb.Checked.GetValueOrDefault(); toggleClosure.toggle.ExpireSolution(true); toggleClosure.scope.panel._isUpdatingValues = false; }
        }

        private sealed class ValueListClosure
        {
            public Grasshopper.Kernel.Special.GH_ValueList valueList; public MainDockablePanel.ToggleClosure toggleClosure;
        }

        private sealed class ValueListDropDownClosure
        {
            public Eto.Forms.DropDown dd; public MainDockablePanel.ValueListClosure valueListClosure;
            /// <summary>
            /// Clears every item and then selects only the one at the drop-down's index, so the
            /// drop-down entries must follow the same order as ListItems.
            /// </summary>
            internal void OnSelectedIndexChanged(object s, System.EventArgs e) { if (valueListClosure.toggleClosure.scope.panel._isUpdatingValues) return; valueListClosure.toggleClosure.scope.panel._isUpdatingValues = true; valueListClosure.valueList.ListItems.ForEach(item => item.Selected = false); valueListClosure.valueList.ListItems[dd.SelectedIndex].Selected = true; valueListClosure.valueList.ExpireSolution(true); valueListClosure.toggleClosure.scope.panel._isUpdatingValues = false; }
        }

        private sealed class ValuesPanelClosure
        {
            public Grasshopper.Kernel.Special.GH_Panel valuesPanel; public MainDockablePanel.ValueListClosure valueListClosure;
            /// <summary>
            /// Returns without any undo entry when the text already equals UserText; the undo event
            /// is recorded before the assignment so it captures the previous text.
            /// </summary>
            internal void SetValuesText(string text) { if (valueListClosure.toggleClosure.scope.panel._isUpdatingValues || text == valuesPanel.UserText) return; valueListClosure.toggleClosure.scope.panel._isUpdatingValues = true; valuesPanel.RecordUndoEvent("Facet Values Change"); valuesPanel.UserText = text; valuesPanel.ExpireSolution(true); valueListClosure.toggleClosure.scope.panel._isUpdatingValues = false; }
            /// <summary>
            /// Both accessors read the panel's current UserText directly.
            /// </summary>
            internal string GetValuesText() => valuesPanel.UserText; internal string GetCurrentValuesText() => valuesPanel.UserText;
        }

        private sealed class ValuesTextBoxClosure
        {
            public Eto.Forms.TextBox box; public MainDockablePanel.ValuesPanelClosure valuesPanelClosure;
            /// <summary>
            /// Pushes the whole text box content; SetValuesText drops the commit when the text is
            /// unchanged.
            /// </summary>
            internal void Commit() => valuesPanelClosure.SetValuesText(box.Text);
        }

        private sealed class MaterialMenuClosure
        {
            /// <summary>
            /// The siblings are other value lists that are kept on the same material name as this
            /// one.
            /// </summary>
            public Grasshopper.Kernel.Special.GH_ValueList valueList; public MainDockablePanel panel; public System.Collections.Generic.IReadOnlyList<Grasshopper.Kernel.Special.GH_ValueList> siblings;
            /// <summary>
            /// Returns the first selected item's name, falls back to the first item when none is
            /// selected, and returns an empty string for an empty list.
            /// </summary>
            internal string GetSelectedName() { foreach (var item in valueList.ListItems) if (item.Selected) return item.Name; return valueList.ListItems.Count > 0 ? valueList.ListItems[0].Name : ""; }
            internal void ShowMenu(Drawable anchor) => panel.ShowMaterialMenu(valueList, anchor, siblings);
        }

        private sealed class MaterialPickClosure
        {
            /// <summary>
            /// pickerRank starts null and is filled lazily by MaterialGroupClosure.GroupRank;
            /// headerRank and nameOf hold the ranking and label functions used for ordering.
            /// </summary>
            public MainDockablePanel panel; public Grasshopper.Kernel.Special.GH_ValueList valueList; public System.Collections.Generic.IReadOnlyList<Grasshopper.Kernel.Special.GH_ValueList> siblings; public Drawable anchor; public System.Func<int,int> pickerRank; public System.Func<int,int> headerRank; public System.Func<int,string> nameOf;
            internal void Pick(int index)
            {
                if (panel._isUpdatingValues) return;
                panel._isUpdatingValues = true;
                // The name is read before selection changes so the same name can be pushed to the
                // siblings and the anchor.
                var selectedName = valueList.ListItems[index].Name;
                valueList.ListItems.ForEach(item => item.Selected = false);
                valueList.ListItems[index].Selected = true;
                valueList.ExpireSolution(true);
                // Siblings are synced by name while the flag is still set, so their own handlers
                // cannot re-enter this pick.
                if (siblings != null)
                    foreach (var sync in siblings) panel.SetMaterialByName(sync, selectedName);
                panel._isUpdatingValues = false;
                // Anchor tooltip and tag are updated after the flag is cleared, and Invalidate
                // redraws the swatch with the new name.
                anchor.ToolTip = selectedName; anchor.Tag = selectedName; anchor.Invalidate();
                FacetValueListHelper.ReapplyMaterial(valueList);
            }
            /// <summary>
            /// Returns 1 when " - " occurs after at least one character, otherwise 0, so it can
            /// serve as a sort key. For example, "Glass - Clear" finds it at index 5 and returns 1,
            /// while " - x" finds it at 0 and returns 0. A null name counts as empty and returns 0.
            /// </summary>
            internal int HasHeader(int i) => (valueList.ListItems[i].Name ?? "").IndexOf(" - ", StringComparison.Ordinal) > 0 ? 1 : 0;
            internal string ItemName(int i) => valueList.ListItems[i].Name;
        }

        private sealed class MaterialGroupClosure
        {
            public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>> groups; public MainDockablePanel.MaterialPickClosure pickClosure;
            /// <summary>
            /// Ranks a group by the lowest PickerRank among its items. The ?? assigns pickerRank on
            /// first use and reuses it afterwards. An unknown key throws KeyNotFoundException, and
            /// an empty list makes Min throw.
            /// </summary>
            internal int GroupRank(string key) => groups[key].Min(pickClosure.pickerRank ?? (pickClosure.pickerRank = i => FacadeRateLibrary.PickerRank(pickClosure.valueList.ListItems[i].Name)));
        }

        private sealed class MaterialItemClosure
        {
            /// <summary>
            /// Fixes one item index per menu entry so each entry picks its own item.
            /// </summary>
            public int index; public MainDockablePanel.MaterialGroupClosure groupClosure;
            internal void Pick() => groupClosure.pickClosure.Pick(index);
        }

        private sealed class MaterialCapturedClosure
        {
            /// <summary>
            /// Same role as MaterialItemClosure: picks the index captured for one entry.
            /// </summary>
            public int captured; public MainDockablePanel.MaterialGroupClosure groupClosure;
            internal void Pick() => groupClosure.pickClosure.Pick(captured);
        }

        private sealed class SwatchClosure
        {
            public MainDockablePanel panel; public Grasshopper.Kernel.Special.GH_ColourSwatch colorSwatch; public System.Collections.Generic.IReadOnlyList<Grasshopper.Kernel.Special.GH_ColourSwatch> siblings; public Drawable swatch;
            internal void ApplyColor(Eto.Drawing.Color newColor)
            {
                if (panel._isUpdatingValues) return;
                panel._isUpdatingValues = true;
                // Converts through the packed ARGB integer, so alpha is carried over to the
                // System.Drawing colour.
                var color = System.Drawing.Color.FromArgb(newColor.ToArgb());
                colorSwatch.RecordUndoEvent("Panel Layer Color Change");
                colorSwatch.SwatchColour = color;
                colorSwatch.ExpireSolution(true);
                if (siblings != null)
                {
                    foreach (var sync in siblings)
                    {
                        // Siblings that already hold the colour are skipped, so no undo entry or
                        // recompute happens for them.
                        if (sync.SwatchColour.ToArgb() == color.ToArgb()) continue;
                        sync.RecordUndoEvent("Panel Layer Color Change");
                        sync.SwatchColour = color;
                        sync.ExpireSolution(true);
                    }
                }
                panel._isUpdatingValues = false;
            }
            /// <summary>
            /// swatch.Tag must hold an Eto Color; the unboxing cast throws for anything else.
            /// </summary>
            internal Eto.Drawing.Color GetSwatchColor() => (Eto.Drawing.Color)swatch.Tag;
            internal void PickColor()
            {
                var origin = (Eto.Drawing.Color)swatch.Tag;
                var dialog = new ColorDialog { Color = origin };
                // Live preview only updates the tag and redraws; Grasshopper is not touched until
                // the dialog is confirmed.
                dialog.ColorChanged += (s, e) => { swatch.Tag = dialog.Color; swatch.Invalidate(); };
                // OK applies the final colour through ApplyColor; cancel restores the colour saved
                // in origin. The swatch is redrawn in both cases.
                if (dialog.ShowDialog(panel) == DialogResult.Ok)
                {
                    swatch.Tag = dialog.Color;
                    ApplyColor(dialog.Color);
                }
                else { swatch.Tag = origin; }
                swatch.Invalidate();
            }
        }

        private sealed class BooleanInputClosure
        {
            public MainDockablePanel panel; public Grasshopper.Kernel.IGH_Param input; public Eto.Forms.CheckBox cb;
            /// <summary>
            /// Takes the first GH_Boolean across all branches of the volatile data; AllData(true)
            /// skips nulls. Returns false when there is none.
            /// </summary>
            internal bool GetValue() { foreach (var item in input.VolatileData.AllData(true)) if (item is Grasshopper.Kernel.Types.GH_Boolean b) return b.Value; return false; }
            /// <summary>
            /// Only Param_Boolean inputs are written; their persistent data is replaced by a single
            /// value from the checkbox.
            /// </summary>
            internal void OnCheckedChanged(object s, System.EventArgs e) { if (panel._isUpdatingValues || !(input is Grasshopper.Kernel.Parameters.Param_Boolean p)) return; panel._isUpdatingValues = true; p.RecordUndoEvent("Panel Toggle"); p.PersistentData.Clear(); p.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Boolean(cb.Checked.GetValueOrDefault())); p.ExpireSolution(true); panel._isUpdatingValues = false; }
        }

        private sealed class WiredToggleClosure
        {
            public Grasshopper.Kernel.Special.GH_BooleanToggle toggle; public Eto.Forms.CheckBox wired; public MainDockablePanel.BooleanInputClosure inputClosure;
            /// <summary>
            /// Drives the toggle from a second checkbox and uses the same flag guard as the other
            /// handlers.
            /// </summary>
            internal void OnCheckedChanged(object s, System.EventArgs e) { if (inputClosure.panel._isUpdatingValues) return; inputClosure.panel._isUpdatingValues = true; toggle.Value = wired.Checked.GetValueOrDefault(); toggle.ExpireSolution(true); inputClosure.panel._isUpdatingValues = false; }
        }

        private sealed class NumberInputClosure
        {
            public Grasshopper.Kernel.IGH_Param input; public Eto.Forms.TextBox tb; public MainDockablePanel panel; public bool integer;
            /// <summary>
            /// Returns the first GH_Number or GH_Integer found in the volatile data, or 0 when
            /// there is none.
            /// </summary>
            internal double GetValue() { foreach (var item in input.VolatileData.AllData(true)) { if (item is Grasshopper.Kernel.Types.GH_Number n) return n.Value; if (item is Grasshopper.Kernel.Types.GH_Integer i) return i.Value; } return 0; }
            internal void Commit()
            {
                // Uses the current culture to parse; unparseable text is replaced by the
                // parameter's current value and nothing is written.
                if (!double.TryParse(tb.Text, out double value)) { tb.Text = GetValue().ToString(); return; }
                // A difference below 1e-12 counts as unchanged, which avoids an undo entry and a
                // recompute.
                if (Math.Abs(value - GetValue()) < 1e-12) return;
                panel._isUpdatingValues = true;
                input.RecordUndoEvent("Panel Palette Change");
                // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. When
                // integer is set but the input is not Param_Integer, the Param_Number branch is
                // tried next. If neither matches, only the undo record and the recompute happen.
                if (integer && input is Grasshopper.Kernel.Parameters.Param_Integer pi) { pi.PersistentData.Clear(); pi.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Integer((int)Math.Round(value))); }
                else if (input is Grasshopper.Kernel.Parameters.Param_Number pn) { pn.PersistentData.Clear(); pn.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Number(value)); }
                input.ExpireSolution(true);
                panel._isUpdatingValues = false;
            }
            internal string GetText() => GetValue().ToString();
        }

        private sealed class SeedColourClosure
        {
            public Grasshopper.Kernel.IGH_Param seedInput; public Eto.Forms.Drawable button; public MainDockablePanel panel;
            internal Color GetSeedColor()
            {
                // Returns the first GH_Colour in the volatile data and falls back to gray when
                // none exists.
                foreach (var item in seedInput.VolatileData.AllData(true))
                    if (item is Grasshopper.Kernel.Types.GH_Colour col)
                    { var c = col.Value; return Color.FromArgb(c.ToArgb()); }
                return Colors.Gray;
            }
            internal Color GetButtonColor() => (Color)button.Tag;
            internal void PickColor()
            {
                var origin = (Color)button.Tag;
                var dialog = new ColorDialog { Color = origin };
                dialog.ColorChanged += (s, e) => { button.Tag = dialog.Color; button.Invalidate(); };
                // Writes only when the dialog is confirmed and the input is a Param_Colour; in
                // every other case the button reverts to its original colour.
                if (dialog.ShowDialog(panel) == DialogResult.Ok && seedInput is Grasshopper.Kernel.Parameters.Param_Colour p)
                {
                    button.Tag = dialog.Color;
                    panel._isUpdatingValues = true;
                    p.RecordUndoEvent("Panel Palette Seed");
                    p.PersistentData.Clear();
                    p.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Colour(System.Drawing.Color.FromArgb(dialog.Color.ToArgb())));
                    p.ExpireSolution(true);
                    panel._isUpdatingValues = false;
                }
                else { button.Tag = origin; }
                button.Invalidate();
            }
        }

        private sealed class GradientClosure
        {
            public ApplyGradientComponent gradient; public Grasshopper.Kernel.Special.GH_NumberSlider minSlider; public MainDockablePanel panel; public string unitOverride; public Eto.Forms.DropDown mode;
            /// <summary>
            /// Returns the first source wired to the given input whose top-level object is a number
            /// slider. The null-conditional chain skips sources without attributes, and the method
            /// returns null when no slider is found.
            /// </summary>
            internal Grasshopper.Kernel.Special.GH_NumberSlider FindSlider(int inputIndex)
            {
                foreach (var src in gradient.Params.Input[inputIndex].Sources)
                    if ((src?.Attributes?.GetTopLevel?.DocObject) is Grasshopper.Kernel.Special.GH_NumberSlider n) return n;
                return null;
            }
            internal Eto.Forms.Control BuildMinField()
            {
                // Without a wired slider, a gray hint label is shown instead of an editable field.
                if (minSlider == null)
                    return new Eto.Forms.Label { Text = "wire a Min slider", TextColor = Eto.Drawing.Colors.DarkGray };
                return MainDockablePanel.AppendUnitSuffix(panel.SliderField(minSlider), unitOverride);
            }
            internal void ToggleEnabled()
            {
                // Flips the component state and then rebuilds the whole panel shell.
                gradient.SetGradientEnabled(!gradient.GradientEnabled);
                panel.RenderShell();
            }
            internal void OnModeChanged(object s, System.EventArgs e)
            {
                if (panel._isUpdatingValues) return;
                // The drop-down index is cast straight to GradientMode, so the entry order must
                // match the enum order.
                gradient.SetMode((ApplyGradientComponent.GradientMode)mode.SelectedIndex);
                panel.RenderShell();
            }
            internal void BrowseImage() => panel.BrowseGradientImage(gradient);
            internal void TogglePreview()
            {
                // Flips the component's preview and rebuilds the shell so the controls show the
                // new state.
                gradient.TogglePreview();
                panel.RenderShell();
            }
            internal void TogglePreviewAgain()
            {
                // Same effect as TogglePreview: flips the preview and rebuilds the shell.
                gradient.TogglePreview();
                panel.RenderShell();
            }
        }

        private sealed class MappingClosure
        {
            public Eto.Forms.DropDown mapping; public MainDockablePanel.GradientClosure gradientClosure;
            /// <summary>
            /// The index is cast straight to ImageMapping, so the drop-down order must follow the
            /// enum; changes made during a guarded update are ignored.
            /// </summary>
            internal void OnMappingChanged(object s, System.EventArgs e) { if (!gradientClosure.panel._isUpdatingValues) gradientClosure.gradient.SetImageMapping((ApplyGradientComponent.ImageMapping)mapping.SelectedIndex); }
        }

        /// <summary>Resolves a group's section chain: walks up through
        /// groups that strictly contain it, at most eight levels, returning
        /// the top ancestor and the number of levels walked.</summary>

        private sealed class SectionChainClosure
        {
            /// <summary>
            /// chains caches results keyed by the starting group; rects holds each group's canvas
            /// bounds; groups is the list of candidate parents.
            /// </summary>
            public System.Collections.Generic.Dictionary<Grasshopper.Kernel.Special.GH_Group, System.Collections.Generic.KeyValuePair<Grasshopper.Kernel.Special.GH_Group,int>> chains; public System.Collections.Generic.Dictionary<Grasshopper.Kernel.Special.GH_Group, System.Drawing.RectangleF> rects; public System.Collections.Generic.List<Grasshopper.Kernel.Special.GH_Group> groups;
            internal System.Collections.Generic.KeyValuePair<Grasshopper.Kernel.Special.GH_Group,int> ResolveChain(Grasshopper.Kernel.Special.GH_Group group)
            {
                if (chains.TryGetValue(group, out var cached)) return cached;
                GH_Group current = group;
                int depth = 0;
                // Each step moves to the smallest group strictly larger than the current one whose
                // rectangle fully contains it. For example, A (10x10) inside B (20x20) inside C
                // (40x40) resolves to (C, 2), because B is chosen before C as the smaller
                // container. The walk stops after eight levels.
                while (depth < 8)
                {
                    Grasshopper.Kernel.Special.GH_Group parent = null;
                    float smallest = float.MaxValue;
                    // A group with no recorded rectangle gets no parent, so the walk ends there.
                    if (rects.TryGetValue(current, out var cr))
                    {
                        float area = cr.Width * cr.Height;
                        foreach (var other in groups)
                        {
                            if (ReferenceEquals(other, current) || !rects.TryGetValue(other, out var br))
                                continue;
                            float otherArea = br.Width * br.Height;
                            // Strictly larger groups only.
                            if (otherArea <= area) continue;
                            if (!br.Contains(cr)) continue;
                            if (otherArea < smallest)
                            {
                                smallest = otherArea;
                                parent = other;
                            }
                        }
                    }
                    if (parent == null) break;
                    current = parent;
                    depth++;
                }
                var result = new KeyValuePair<GH_Group, int>(current, depth);
                // Only the starting group is cached; the intermediate groups are resolved again
                // when they are asked for.
                chains[group] = result;
                return result;
            }
            /// <summary>
            /// Every group in one chain resolves to the same top ancestor, so they all share this
            /// centre.
            /// </summary>
            internal float ChainCenter(Grasshopper.Kernel.Special.GH_Group g) => MainDockablePanel.GroupCanvasCenter(ResolveChain(g).Key);
            /// <summary>0 = top-level section.</summary>
            internal int ChainDepth(Grasshopper.Kernel.Special.GH_Group g) => ResolveChain(g).Value;
        }

        private sealed class SectionClosure
        {
            /// <summary>
            /// resolvedPaths maps a group's guid to its section path segments; activePaths lists
            /// the paths checked for descendants. The claim dictionaries map a group's guid to the
            /// objects assigned to it.
            /// </summary>
            public System.Collections.Generic.List<Grasshopper.Kernel.Special.GH_Panel> descriptionPanels; public System.Collections.Generic.List<Grasshopper.Kernel.Special.GH_Group> previewGroups; public System.Collections.Generic.HashSet<System.Guid> previewMemberIds; public System.Collections.Generic.HashSet<System.Guid> claimedIds; public System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Grasshopper.Kernel.IGH_DocumentObject>> controlClaims; public System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Grasshopper.Kernel.IGH_DocumentObject>> toggleClaims; public System.Collections.Generic.Dictionary<System.Guid, string[]> resolvedPaths; public System.Collections.Generic.List<string[]> activePaths;
            public System.Func<Grasshopper.Kernel.IGH_DocumentObject, bool> unclaimedFilter; public System.Func<Grasshopper.Kernel.IGH_DocumentObject, bool> previewFilter;
            internal string FindDescription(System.Collections.Generic.IReadOnlyList<string> segments)
            {
                // Tries the companion keys in order and returns the trimmed text of the first
                // panel whose cleaned, normalized nick name matches. Returns null when no key
                // matches.
                foreach (var want in MainDockablePanel.CompanionKeys(segments, "description"))
                {
                    var panel = descriptionPanels.FirstOrDefault(p => MainDockablePanel.NormalizeKey(MainDockablePanel.CleanDotName(p.NickName)) == want);
                    if (panel != null) return panel.UserText?.Trim();
                }
                return null;
            }
            internal System.Collections.Generic.List<Grasshopper.Kernel.Special.GH_Group> FindPreviewGroups(System.Collections.Generic.IReadOnlyList<string> segments)
            {
                foreach (var want in MainDockablePanel.CompanionKeys(segments, "preview"))
                {
                    // Returns every preview group matching the first key that has any match, or an
                    // empty list when none match.
                    var found = previewGroups.Where(p => MainDockablePanel.NormalizeKey(MainDockablePanel.CleanDotName(p.NickName)) == want).ToList();
                    if (found.Count > 0) return found;
                }
                return new List<GH_Group>();
            }
            internal bool IsUnclaimed(Grasshopper.Kernel.IGH_DocumentObject o) => !previewMemberIds.Contains(o.InstanceGuid) && !claimedIds.Contains(o.InstanceGuid);
            internal bool HasControls(Grasshopper.Kernel.Special.GH_Group group)
            {
                // A group with no claim entry falls back to EmptyClaims; controls that belong to
                // preview groups are excluded.
                var controls = (controlClaims.TryGetValue(group.InstanceGuid, out var list) ? list : MainDockablePanel.EmptyClaims).Where(o => !previewMemberIds.Contains(o.InstanceGuid));
                var toggles = toggleClaims.TryGetValue(group.InstanceGuid, out var toggleList) ? toggleList : MainDockablePanel.EmptyClaims;
                MainDockablePanel.FindSectionMaterialControls(toggles, out var swL, out var swS);
                // A group counts as having controls when it has a non-preview control, any toggle
                // claim, or either section material control.
                return controls.Any() || toggles.Count > 0 || swL != null || swS != null;
            }
            internal bool IsRenderable(Grasshopper.Kernel.Special.GH_Group g) => resolvedPaths.ContainsKey(g.InstanceGuid) && HasControls(g);
            /// <summary>
            /// Throws KeyNotFoundException for a group with no resolved path; IsRenderable checks
            /// this first.
            /// </summary>
            internal string[] PathOf(Grasshopper.Kernel.Special.GH_Group g) => resolvedPaths[g.InstanceGuid];
            internal bool HasActiveChild(string[] path)
            {
                foreach (var a in activePaths)
                {
                    // Only strictly longer paths can be children. For example, ["Facade","North"]
                    // matches the active path ["facade","north","Glass"] because the comparison
                    // ignores case, but it does not match itself.
                    if (a.Length <= path.Length) continue;
                    bool prefix = true;
                    for (int i = 0; i < path.Length && prefix; i++)
                        if (!string.Equals(a[i], path[i], StringComparison.OrdinalIgnoreCase))
                            prefix = false;
                    if (prefix) return true;
                }
                return false;
            }
            /// <summary>
            /// Both filters apply the same test: the object is not a preview member.
            /// </summary>
            internal bool IsNotPreviewMember(Grasshopper.Kernel.IGH_DocumentObject o) => !previewMemberIds.Contains(o.InstanceGuid);
            internal bool IsNotPreviewToggle(Grasshopper.Kernel.IGH_DocumentObject o) => !previewMemberIds.Contains(o.InstanceGuid);
        }
    }
    public class OpenFacadeControllerCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Each construction stores itself in the static Instance.
        /// </summary>
        public OpenFacadeControllerCommand() => Instance = this;
        public static OpenFacadeControllerCommand Instance { get; private set; }
        public override string EnglishName => "FacadeController";
        protected override RhinoResult RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Opens or activates the floating controller window and always reports success.
            FacadeControllerWindow.ShowOrActivate();
            return RhinoResult.Success;
        }
    }
    public class OpenFacadeControllerDockableCommand : Rhino.Commands.Command
    {
        public OpenFacadeControllerDockableCommand() => Instance = this;
        public static OpenFacadeControllerDockableCommand Instance { get; private set; }
        public override string EnglishName => "FacadeControllerDockable";
        protected override RhinoResult RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Opens the dockable panel registered under MainDockablePanel.PanelId and always
            // reports success.
            Rhino.UI.Panels.OpenPanel(MainDockablePanel.PanelId);
            return RhinoResult.Success;
        }
    }
    public class RemoveSurfaceCommand : Rhino.Commands.Command
    {
        public RemoveSurfaceCommand() => Instance = this;
        public static RemoveSurfaceCommand Instance { get; private set; }
        public override string EnglishName => "FacetRemoveSurface";
        protected override RhinoResult RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Reports Success only when at least one surface was unlinked and Nothing otherwise,
            // so an empty selection is not an error.
            int removed = MainDockablePanel.UnlinkSelectedSurfaces(doc);
            return removed > 0 ? RhinoResult.Success : RhinoResult.Nothing;
        }
    }
    /// <summary>Scriptable re-creation of the Facet toolbar.</summary>
    [CommandStyle(Style.ScriptRunner)]
    public class RestoreToolbarCommand : Rhino.Commands.Command
    {
        public RestoreToolbarCommand() => Instance = this;
        public static RestoreToolbarCommand Instance { get; private set; }
        public override string EnglishName => "FacetRestoreToolbar";
        protected override RhinoResult RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Runs the restore with reporting enabled and maps its boolean result to Success or
            // Failure.
            return FacetToolbar.Restore(report: true) ? RhinoResult.Success : RhinoResult.Failure;
        }
    }
}
