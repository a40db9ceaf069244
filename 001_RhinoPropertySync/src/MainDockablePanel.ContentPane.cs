/*
 * Builds the editing area of the dockable panel in Eto. It produces the content pane for one
 * section, the row of preview-mode icons, and the insights bar with its stat tiles and action
 * buttons. It also holds helpers for text fields, unit suffixes and the assembly-thickness
 * warning. Most clickable surfaces call CommitPendingField on mouse down, so a text field whose
 * commit is stored in _pendingFieldCommit is applied before the next action runs.
 * WireCommitOnBlurRevertOnEscape sets and clears that pending commit. The preview and HUD buttons
 * change state and then call RenderShell so the rebuilt UI shows the new state.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.UI;

namespace RhinoPropertySync
{
    /// <summary>
    /// MainDockablePanel - A dockable panel for selecting and editing Grasshopper component parameters.
    /// </summary>
    public partial class MainDockablePanel : Panel, IPanel
    {
        // ---------- Layered editor UI ----------

        private Control BuildContentPane(PanelSection section)
        {
            // An empty stretching panel in the first cell pushes the preview icons to the right
            // edge of the header row.
            var header = new TableLayout { Padding = new Padding(0), Spacing = new Size(0, 0) };
            header.Rows.Add(new TableRow(new TableCell(new Panel(), true), new TableCell(BuildPreviewModeIcons(), false)));

            // Only non-bake sections have their title renamed, and the match ignores case, so
            // "main" becomes "Main Parameters" while a bake section titled "Main" keeps its title.
            string title = !section.IsBakeLayers && section.Title.Equals("Main", StringComparison.OrdinalIgnoreCase)
                ? "Main Parameters"
                : section.Title;
            var titleLabel = new Label
            {
                Text = title,
                Font = new Font(FontFamilies.Sans, 15f, FontStyle.Bold, FontDecoration.None),
            };
            // Press-and-hold highlighting is wired only when the section has bake clusters or
            // preview groups to show.
            if (section.BakeClusters.Count > 0 || section.PreviewGroups.Count > 0)
            {
                titleLabel.ToolTip = "Press and hold to highlight the affected geometry in the viewport";
                titleLabel.Cursor = Cursors.Pointer;
                titleLabel.MouseDown += (s, e) =>
                {
                    // The pending field is committed first, so the highlight reflects the value
                    // just typed.
                    CommitPendingField();
                    StartHighlight(section);
                };
                titleLabel.MouseUp += (s, e) => StopHighlight();
                // Leaving the label also stops the highlight, so dragging off while the button is
                // held does not leave geometry highlighted.
                titleLabel.MouseLeave += (s, e) => StopHighlight();
            }

            var layout = new TableLayout { Padding = new Padding(24, 8, 24, 0), Spacing = new Size(0, 6) };
            layout.Rows.Add(new TableRow(new TableCell(header, true)));
            layout.Rows.Add(new TableRow(new TableCell(titleLabel, true)));
            if (!string.IsNullOrWhiteSpace(section.Description))
            {
                layout.Rows.Add(new TableRow(new TableCell(new Label { Text = section.Description, TextColor = Colors.Gray }, true)));
            }

            var body = new DynamicLayout { Spacing = new Size(12, 16), Padding = new Padding(0, 12, 0, 20) };
            if (section.IsBakeLayers)
            {
                AddBakeLayersContent(body, section.MainLayerPanel, section.BakeLayerRows);
            }
            else
            {
                // Colour palette components and swatches are split out so they render after the
                // other parameters and after the material picker, with each group keeping the
                // order from OrderSectionMembers.
                List<IGH_DocumentObject> ordered = OrderSectionMembers(section.Members);
                List<IGH_DocumentObject> colorMembers = ordered
                    .Where(m => m is ColorPaletteComponentBase || m is GH_ColourSwatch)
                    .ToList();
                foreach (var member in ordered)
                {
                    if (!colorMembers.Contains(member))
                        AddParamRow(body, member, section);
                }
                // When a material list exists, the Material row sits between the ordinary
                // parameters and the colour parameters.
                if (section.MaterialList != null)
                {
                    AddControlRow(body, "Material", MaterialPickerButton(section.MaterialList, null));
                }
                foreach (var member in colorMembers)
                {
                    AddParamRow(body, member, section);
                }
                if (section.SectionColorSwatch != null)
                {
                    AddControlRow(body, "Color", ColorSwatchControl(section.SectionColorSwatch, null));
                }
            }
            // A null entry in the DynamicLayout acts as filler that takes the leftover height, so
            // the rows stay packed at the top.
            body.Add(null);
            // The commit hook is attached at every container level, so a click on empty space
            // anywhere in the pane commits the active field.
            body.MouseDown += (s, e) => CommitPendingField();

            // Width follows the viewport but height does not, so a tall body scrolls vertically
            // instead of being squeezed.
            var scroll = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Content = body,
            };
            scroll.MouseDown += (s, e) => CommitPendingField();
            // ScaleHeight lets the scroll row take all remaining height under the title and
            // description.
            layout.Rows.Add(new TableRow(new TableCell(scroll, true)) { ScaleHeight = true });
            layout.MouseDown += (s, e) => CommitPendingField();

            var container = new Panel { BackgroundColor = Colors.White, Content = layout };
            container.MouseDown += (s, e) => CommitPendingField();
            return container;
        }

        private Control BuildPreviewModeIcons()
        {
            // With no Grasshopper document, wireframe is shown as the active icon.
            GH_PreviewMode mode = _currentGhDoc?.PreviewMode ?? GH_PreviewMode.Wireframe;
            var noneButton = FacetUiStyle.PreviewIconButton(FacetUiStyle.DrawPreviewNoneIcon,
                () => SetPreviewMode(GH_PreviewMode.Disabled),
                mode == GH_PreviewMode.Disabled, "Disable preview", CommitPendingField, null, 5f);
            var wireButton = FacetUiStyle.PreviewIconButton(FacetUiStyle.DrawPreviewWireframeIcon,
                () => SetPreviewMode(GH_PreviewMode.Wireframe),
                mode == GH_PreviewMode.Wireframe, "Wireframe preview", CommitPendingField, null, 5f);
            var shadedButton = FacetUiStyle.PreviewIconButton(FacetUiStyle.DrawPreviewShadedIcon,
                () => SetPreviewMode(GH_PreviewMode.Shaded),
                mode == GH_PreviewMode.Shaded, "Shaded preview", CommitPendingField, null, 5f);
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                Items = { noneButton, wireButton, shadedButton },
            };
        }

        /// <summary>
        /// Does nothing without a document; otherwise it redraws the Grasshopper canvas and the
        /// Rhino views, then calls RenderShell so the icons are rebuilt with the new mode
        /// highlighted.
        /// </summary>
        private void SetPreviewMode(GH_PreviewMode mode)
        {
            if (_currentGhDoc == null)
                return;
            _currentGhDoc.PreviewMode = mode;
            Instances.RedrawCanvas();
            RhinoDoc.ActiveDoc.Views.Redraw();
            RenderShell();
        }

        private Control BuildInsightsBar()
        {
            // Whether the solar button appears active is read once at build time from the solar
            // panel's visibility.
            var solarButton = FacetUiStyle.PreviewIconButton(
                (g, r) => FacetUiStyle.DrawSunIcon(g, r, null),
                OpenSolarPanel,
                Panels.IsPanelVisible(Solar.SolarPanel.PanelId),
                "Solar radiation analysis (opens the Facet Solar panel)",
                CommitPendingField, new Size(30, 30), 5f);
            var contextButton = FacetUiStyle.SmallIconButton("⌂", AddSunContext, false,
                "Add context: select neighboring buildings (rough massing) to include as occluders in the solar analysis",
                null, CommitPendingField, null, null, 17.5f, null);
            var actions = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Items = { solarButton, contextButton },
            };

            // Each tile starts with "—" and hands back its value, unit and dot labels through out
            // fields, which UpdateInsightTiles writes later.
            _glazingTile = FacetUiStyle.StatTile("Glazing", "—", out _glazingValueLabel, out _glazingUnitLabel, out _glazingDotLabel);
            _co2Tile = FacetUiStyle.StatTile("CO2", "—", out _co2ValueLabel, out _co2UnitLabel, out _co2DotLabel);
            _uValueTile = FacetUiStyle.StatTile("U-Value", "—", out _uValueLabel, out _uValueUnitLabel, out _uValueDotLabel);
            FacetUiStyle.AttachHoverPopup(_glazingTile, BuildGlazingPopup);
            FacetUiStyle.AttachHoverPopup(_co2Tile, BuildCo2Popup);
            FacetUiStyle.AttachHoverPopup(_uValueTile, BuildUValuePopup);

            var tiles = new TableLayout { Spacing = new Size(10, 0) };
            tiles.Rows.Add(new TableRow(
                new TableCell(_glazingTile, true),
                new TableCell(_co2Tile, true),
                new TableCell(_uValueTile, true),
                new TableCell(FacetUiStyle.CenterVertically(actions), false)));
            // Must run after the three tiles exist, because it fills their stored labels.
            UpdateInsightTiles();

            var hudButton = FacetUiStyle.PreviewIconButton(FacetUiStyle.DrawHudIcon,
                () =>
                {
                    // Toggling alone does not refresh the button's active look; RenderShell
                    // rebuilds the bar with the new FacetHud.Enabled state.
                    FacetHud.Toggle();
                    RenderShell();
                },
                FacetHud.Enabled,
                "Show the facade data card in the viewport (survives view captures)",
                CommitPendingField, null, 5f);
            var header = new TableLayout();
            header.Rows.Add(new TableRow(new TableCell(FacetUiStyle.RailSectionLabel("Insights"), true), new TableCell(hudButton, false)));

            var insights = new DynamicLayout { Padding = new Padding(20, 14, 20, 8), Spacing = new Size(0, 8) };
            insights.AddRow(header);
            insights.AddRow(tiles);
            insights.MouseDown += (s, e) => CommitPendingField();

            var bar = new Panel { BackgroundColor = FacetUiStyle.InsightsBackgroundColor, Content = insights };
            bar.MouseDown += (s, e) => CommitPendingField();
            return bar;
        }

        /// <summary>
        /// Focus registers commit as the pending action, and blur runs it. Enter commits without
        /// leaving the field, and Escape restores currentCommittedText without committing. One edit
        /// can therefore commit more than once, for example Enter and then blur.
        /// </summary>
        private void WireCommitOnBlurRevertOnEscape(TextBox tb, Action commit, Func<string> currentCommittedText)
        {
            tb.GotFocus += (s, e) => _pendingFieldCommit = commit;
            tb.LostFocus += (s, e) =>
            {
                commit();
                // The pending commit is cleared only if it is still this field's, because another
                // field's GotFocus may already have replaced it.
                if (_pendingFieldCommit == commit)
                    _pendingFieldCommit = null;
            };
            tb.KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    commit();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Keys.Escape)
                {
                    tb.Text = currentCommittedText();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// A non-null unitOverride wins, and otherwise the active model's unit name is used. A null
        /// or empty result returns the field unchanged, with no wrapper layout.
        /// </summary>
        private static Control AppendUnitSuffix(Control field, string? unitOverride = null)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            string? unit = unitOverride ?? (doc != null ? Localization.UnitSystemName(doc.ModelUnitSystem, false, true, true) : null);
            if (string.IsNullOrEmpty(unit))
                return field;

            var unitLabel = new Label { Text = unit, TextColor = Colors.Gray };
            var row = new TableLayout { Spacing = new Size(6, 0) };
            row.Rows.Add(new TableRow(new TableCell(field, true), new TableCell(FacetUiStyle.CenterVertically(unitLabel), false)));
            return row;
        }

        private static void UpdateThicknessWarning(ThicknessWatch watch)
        {
            bool mismatch = false;
            try
            {
                // Only the selected item whose name contains "Assembly" (any case) gets a library
                // thickness; any other selection, or none, leaves thickness null and clears the
                // warning.
                string? name = watch.Materials.ListItems.FirstOrDefault(i => i.Selected)?.Name?.Trim();
                double? thickness = name == null || name.IndexOf("Assembly", StringComparison.OrdinalIgnoreCase) < 0
                    ? null
                    : FacadeRateLibrary.ThicknessOf(name);
                if (thickness.HasValue && thickness.Value > 0)
                {
                    // The scale converts the slider's model units to meters. Example: millimeters
                    // give 0.001, so a slider value of 250 becomes 0.25; against a 0.3 assembly
                    // the gap of 0.05 exceeds the 0.0005 tolerance, and the tooltip shows 0.3 /
                    // 0.001 = 300.
                    double scale = RhinoMath.UnitScale(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters, UnitSystem.Meters);
                    // A non-positive scale falls back to 1, treating the slider value as already
                    // in meters.
                    if (scale <= 0)
                        scale = 1;
                    mismatch = Math.Abs((double)watch.Slider.CurrentValue * scale - thickness.Value) > 0.0005;
                    if (mismatch)
                    {
                        watch.Warn.ToolTip = $"Design thickness doesn't match the assembly's ({thickness.Value / scale:0.###}). "
                            + "For a precise U-value, edit the assembly in the Materials library - or re-pick the assembly to snap back to its thickness.";
                    }
                }
            }
            catch
            {
                // Any failure while reading the material, the library or the slider hides the
                // warning.
                mismatch = false;
            }
            // Visible is assigned only when the state actually differs.
            if (watch.Warn.Visible != mismatch)
                watch.Warn.Visible = mismatch;
        }
    }
}
