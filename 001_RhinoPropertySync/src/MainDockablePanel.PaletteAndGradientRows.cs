using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        /// <summary>
        /// The body rows for a Horizontal Division set: inputs, the sets they produce, and the
        /// resulting coverage. The computed sets are read (not edited), so they live in a label
        /// block rather than fields.
        /// </summary>
        private void AddHorizontalDivisionRows(DynamicLayout body, HorizontalDivisionSetsComponent rcd)
        {
            AddControlRow(body, "Grid Size", AppendUnitSuffix(PaletteNumberField(rcd.Params.Input[3], false)));
            AddControlRow(body, "Solid Coverage", PaletteNumberField(rcd.Params.Input[5], false));
            AddControlRow(body, "Variance", PaletteNumberField(rcd.Params.Input[6], false));
            AddControlRow(body, "Variance Strength", PaletteNumberField(rcd.Params.Input[7], false));
            AddControlRow(body, "Min Panel Width", AppendUnitSuffix(PaletteNumberField(rcd.Params.Input[4], false)));
            AddControlRow(body, "Count", PaletteNumberField(rcd.Params.Input[8], true));
            AddControlRow(body, "Precision", AppendUnitSuffix(PaletteNumberField(rcd.Params.Input[9], false)));
            AddControlRow(body, "Randomize Each Floor", ComponentBoolField(rcd.Params.Input[12]));

            var solid = rcd.LastSolidSet;
            var glass = rcd.LastGlassSet;
            // The results block appears only after the component has produced at least one set.
            if (solid.Count > 0 || glass.Count > 0)
            {
                var header = Color.FromArgb(119, 112, 106, 255);
                var value = Color.FromArgb(51, 51, 51, 255);
                Label Head(string s) => new Label { Text = s, TextColor = header, Font = new Font(FontFamilies.Sans, 8, FontStyle.Bold) };
                Label Cell(string s) => new Label { Text = s, TextColor = value, Font = new Font(FontFamilies.Sans, 8) };

                var table = new TableLayout { Spacing = new Size(20, 3) };
                table.Rows.Add(new TableRow(new TableCell(Head("Panel Set")), new TableCell(Head("Glass Set"))));
                // The columns can differ in length. The shorter one is padded with empty cells so
                // rows stay aligned.
                int maxRows = Math.Max(solid.Count, glass.Count);
                for (int i = 0; i < maxRows; i++)
                {
                    table.Rows.Add(new TableRow(
                        new TableCell(Cell(i < solid.Count ? solid[i].ToString("0.00") : ""), false),
                        new TableCell(Cell(i < glass.Count ? glass[i].ToString("0.00") : ""), false)));
                }

                var coverage = new Label
                {
                    Text = $"Coverage {rcd.LastCoverage * 100.0:0}%",
                    TextColor = Colors.Gray,
                    Font = new Font(FontFamilies.Sans, 8),
                };

                var block = new DynamicLayout { Spacing = new Size(0, 6), Padding = new Padding(0, 8, 0, 0) };
                block.AddRow(table);
                block.AddRow(coverage);
                AddControlRow(body, "", block);
            }
        }

        // ------------------------------------------------------------------
        // Editing: every control is a native Eto.Forms control. Text and numbers type straight into
        // plain fields (no popup windows).
        //   * A linked parameter is edited at its source slider.
        //   * A float input is edited right in the panel.
        // ------------------------------------------------------------------

        /// <summary>
        /// Sets a palette's colour count: at the first slider driving the count input, otherwise in
        /// the input's own persistent data.
        /// </summary>
        private void SetPaletteCount(ColorPaletteComponentBase palette, int count)
        {
            var target = palette.Params.Input[1];
            // This flag is raised around the write, so the change handlers ignore the solve events
            // that this edit causes.
            _isUpdatingValues = true;
            bool done = false;
            // Only the first slider source is written. Once one is found, the loop stops and the
            // persistent data is left untouched.
            foreach (var src in target.Sources)
            {
                if (src?.Attributes?.GetTopLevel?.DocObject is GH_NumberSlider slider)
                {
                    // Count is clamped into the slider's range before it is set. For example,
                    // asking for 3 on a slider with a maximum of 2 sets 2.
                    decimal v = Math.Max(slider.Slider.Minimum, Math.Min(slider.Slider.Maximum, count));
                    slider.RecordUndoEvent("Panel Color Count");
                    slider.SetSliderValue(v);
                    slider.ExpireSolution(true);
                    done = true;
                    break;
                }
            }
            // With no driving slider, the count goes into the input's persistent data. This
            // happens only when the input is an integer parameter.
            if (!done && target is Param_Integer iv)
            {
                iv.RecordUndoEvent("Panel Color Count");
                iv.PersistentData.Clear();
                iv.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Integer(count));
                iv.ExpireSolution(true);
            }
            _isUpdatingValues = false;
        }

        /// <summary>
        /// A float input wired to something other than a slider gets no field; otherwise it is an
        /// editable field right in the panel (the slider's own field when a slider drives it).
        /// </summary>
        private Control SyncEditableNumberField(IGH_Param input)
        {
            // A float input driven by anything other than a slider has a computed value. It
            // returns null here, so no field is shown.
            bool hasSlider = input.Sources.Any(s => s?.Attributes?.GetTopLevel?.DocObject is GH_NumberSlider);
            if (!hasSlider && input.SourceCount > 0) return null;
            return PaletteNumberField(input, false);
        }

        /// <summary>
        /// A number field for any recognized input: an integer parameter (point count etc.) or a
        /// float input (the color count on a color set). Sliders hosting either one are
        /// detected and edited at the source instead.
        /// </summary>
        private Control PaletteNumberField(IGH_Param input, bool integer)
        {
            // If a slider drives the input, the slider itself is edited. Writing persistent data
            // behind a wired source would have no effect.
            foreach (var src in input.Sources)
                if (src?.Attributes?.GetTopLevel?.DocObject is GH_NumberSlider slider)
                    return SliderField(slider);

            string CurrentText()
            {
                if (integer)
                    return (input as Param_Integer)?.PersistentData.AllData(true).FirstOrDefault() is Grasshopper.Kernel.Types.GH_Integer n ? n.Value.ToString() : "0";
                // Floats show up to two decimals. For example, 1.5 shows as "1.5" and 2.0 shows as
                // "2".
                return (input as Param_Number)?.PersistentData.AllData(true).FirstOrDefault() is Grasshopper.Kernel.Types.GH_Number n2 ? n2.Value.ToString("0.##") : "0";
            }

            var tb = new TextBox { Text = CurrentText(), Width = 40 };
            WireCommitOnBlurRevertOnEscape(tb, () =>
                {
                    if (integer && input is Param_Integer intParam)
                    {
                        if (int.TryParse(tb.Text, out int v))
                        {
                            // Typing the current value again records no undo step and triggers no
                            // re-solve.
                            if (!(intParam.PersistentData.AllData(true).FirstOrDefault() is Grasshopper.Kernel.Types.GH_Integer current && v == current.Value))
                            {
                                _isUpdatingValues = true;
                                intParam.RecordUndoEvent("Panel Integer");
                                intParam.PersistentData.Clear();
                                intParam.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Integer(v));
                                intParam.ExpireSolution(true);
                                _isUpdatingValues = false;
                            }
                        }
                        else
                            tb.Text = CurrentText();
                    }
                    else if (!integer && input is Param_Number numberParam)
                    {
                        if (double.TryParse(tb.Text, out double v))
                        {
                            if (!(numberParam.PersistentData.AllData(true).FirstOrDefault() is Grasshopper.Kernel.Types.GH_Number current2 && v == current2.Value))
                            {
                                numberParam.RecordUndoEvent("Panel Number");
                                numberParam.PersistentData.Clear();
                                numberParam.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Number(v));
                                numberParam.ExpireSolution(true);
                            }
                        }
                        else
                            tb.Text = CurrentText();
                    }
                },
                () => CurrentText());
            return tb;
        }

        /// <summary>
        /// The base-color control: if a ColorSwatch hosts the parameter, its own control is
        /// mirrored; otherwise a colour swatch button (#909).
        /// </summary>
        private Control PaletteSeedControl(IGH_Param seedInput)
        {
            foreach (var src in seedInput.Sources)
                if (src?.Attributes?.GetTopLevel?.DocObject is GH_ColourSwatch swatch)
                    return ColorSwatchControl(swatch);

            // The button is declared before it is assigned, so the click callback can pass the
            // button itself to the colour setter.
            Control button = null;
            button = FacetUiStyle.ColorSwatchButton(() => GetBaseColor(seedInput),
                () =>
                    {
                        _isUpdatingValues = true;
                        SetPaletteButtonColor(seedInput, button);
                        _isUpdatingValues = false;
                    },
                null, CommitPendingField);
            // The tag holds the link key for the seed input, so linking logic can identify this
            // control.
            button.Tag = LinkCandidateKey(seedInput);
            return button;
        }

        // The seed input's colour, read as the seed closure reads it.
        private static Color GetBaseColor(IGH_Param seedInput) => new SeedColourClosure { seedInput = seedInput }.GetSeedColor();

        /// <summary>
        /// Picks a new seed colour and writes it as the input's only persistent value. A confirmed
        /// pick on an input that is not a Param_Colour is treated like a cancel.
        /// </summary>
        private void SetPaletteButtonColor(IGH_Param seedInput, Control button)
        {
            var dialog = new ColorDialog { Color = GetBaseColor(seedInput) };
            if (dialog.ShowDialog(this) == DialogResult.Ok && seedInput is Param_Colour p)
            {
                p.RecordUndoEvent("Panel Palette Seed");
                p.PersistentData.Clear();
                p.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Colour(System.Drawing.Color.FromArgb(dialog.Color.ToArgb())));
                p.ExpireSolution(true);
            }
            button.Invalidate();
        }

        // The seed input's link key: its instance id, which names the input across rebuilds.
        private static string LinkCandidateKey(IGH_Param param) => param.InstanceGuid.ToString();

        /// <summary>
        /// The colour-set rows: the base colour with a single/multiple toggle, then - with more than
        /// one colour - the count, a Color Set's style (with its hue, saturation and brightness
        /// variation for the custom style), and the resulting colours.
        /// </summary>
        private void AddColorPaletteRows(DynamicLayout body, ColorPaletteComponentBase palette)
        {
            // More than one displayed colour means multiple-colour mode. The toggle then switches
            // to 1 colour, or otherwise to 3.
            bool expanded = palette.DisplayColors.Count > 1;
            string pname = CleanDotName(palette.NickName);
            // Default or empty names are replaced by "Colour", so the single-colour row has a
            // readable label.
            if (string.IsNullOrEmpty(pname) || pname.Equals("Color", StringComparison.OrdinalIgnoreCase) || pname.Equals("Color Set", StringComparison.OrdinalIgnoreCase)) pname = "Colour";

            var modeToggle = FacetUiStyle.PreviewIconButton(expanded ? FacetUiStyle.DrawSingleBucketIcon : FacetUiStyle.DrawPaletteIcon, () => SetPaletteCount(palette, expanded ? 1 : 3), tooltip: expanded ? "Use Single Color" : "Apply Multiple Colors", onBeforeClick: CommitPendingField);

            var baseRow = new TableLayout { Spacing = new Size(6, 0) };
            baseRow.Rows.Add(new TableRow(
                new TableCell(FacetUiStyle.CenterVerticallyStretched(PaletteSeedControl(palette.Params.Input[0])), scaleWidth: true),
                new TableCell(FacetUiStyle.CenterVertically(modeToggle))));
            AddControlRow(body, expanded ? "Base Colour" : pname, baseRow);

            if (!expanded)
                return;
            AddControlRow(body, "Number of Colors", PaletteNumberField(palette.Params.Input[1], true));
            if (palette is ColorSetComponent colorSet)
            {
                var style = new DropDown();
                foreach (var styleName in ColorSetComponent.StyleNames)
                    style.Items.Add(styleName);
                // The stored style index is capped at the last known style, so an out-of-range
                // value cannot throw.
                style.SelectedIndex = Math.Min(colorSet.LastStyle, ColorSetComponent.StyleNames.Length - 1);
                style.SelectedIndexChanged += (s, e) =>
                {
                    // Ignores selection changes made while values are being set by code, and
                    // ignores a cleared selection.
                    if (_isUpdatingValues || style.SelectedIndex < 0)
                        return;
                    colorSet.SetStyle(style.SelectedIndex);
                    RenderShell();
                };
                AddControlRow(body, "Style", style);
                // The variation rows need inputs 2 to 4. They show only for the custom style and
                // only when those inputs exist.
                if (colorSet.LastStyle == ColorSetComponent.CustomStyle && colorSet.Params.Input.Count > 4)
                {
                    AddControlRow(body, "Vary Hue", PaletteNumberField(colorSet.Params.Input[2], false));
                    AddControlRow(body, "Vary Saturation", PaletteNumberField(colorSet.Params.Input[3], false));
                    AddControlRow(body, "Vary Brightness", PaletteNumberField(colorSet.Params.Input[4], false));
                }
            }
            if (palette.DisplayColors.Count > 0)
                AddControlRow(body, "", PaletteStackControl(palette));
        }

        /// <summary>
        /// The resulting colours as a vertical strip of color fields (#1017): each row shows the
        /// swatch as the field fill with its RGB value, and clicking a row opens the colour
        /// picker to tweak THAT one color - the override lives on the component and is saved with
        /// the gh file. Painted so the RGB text stays readable over light and dark swatches.
        /// </summary>
        private Control PaletteStackControl(ColorPaletteComponentBase palette)
        {
            var stack = new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Vertical,
                Spacing = 1,
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
            };
            for (int i = 0; i < palette.DisplayColors.Count; i++)
            {
                // The index is copied per iteration so each click handler keeps its own row, not
                // the loop's final value.
                int index = i;
                var color = palette.DisplayColors[i];
                var swatch = Eto.Drawing.Color.FromArgb(color.ToArgb());
                // Rec. 601 luma weights scaled to 0..1. White gives 1.0 and gets grey-dark text.
                // Pure red gives about 0.30 and gets light text.
                double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
                var text = luminance > 0.5 ? Eto.Drawing.Color.FromArgb(unchecked((int)0xFF787878)) : Eto.Drawing.Color.FromArgb(unchecked((int)0xFFCDCDCD));
                bool overridden = palette.IsOverridden(i);

                var row = new Eto.Forms.Drawable { Height = 21, Cursor = Eto.Forms.Cursors.Pointer, ToolTip = "Click to tweak this color (saved with the file)" };
                row.Paint += (sender, e) =>
                {
                    var g = e.Graphics;
                    var bounds = new Eto.Drawing.RectangleF(0, 0, row.ClientSize.Width, row.ClientSize.Height);
                    g.FillRectangle(swatch, bounds);
                    // The half-pixel offset aligns the 1-pixel outline to pixel centres so it
                    // draws crisp.
                    g.DrawRectangle(new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(unchecked((int)0xFF303030)), 1), new Eto.Drawing.RectangleF(0.5f, 0.5f, bounds.Width - 1, bounds.Height - 1));
                    g.DrawText(new Eto.Drawing.Font(Eto.Drawing.FontFamilies.Sans, 7.5f), text, new Eto.Drawing.PointF(5, 4.5f), $"{color.R}, {color.G}, {color.B}");
                    if (overridden)
                    {
                        var dot = new Eto.Drawing.RectangleF(bounds.Width - 9, 4, 4.5f, 4.5f);
                        g.FillEllipse(Eto.Drawing.Colors.White, dot);
                        g.DrawEllipse(new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(unchecked((int)0xFF464646)), 1), dot);
                    }
                };
                row.MouseDown += (sender, e) =>
                {
                    // Only the primary button opens the picker. Other buttons leave the row alone.
                    if (e.Buttons != Eto.Forms.MouseButtons.Primary)
                        return;
                    e.Handled = true;
                    // A field that is being edited is committed first, so its value is not lost
                    // when the modal picker opens.
                    CommitPendingField();
                    var dialog = new Eto.Forms.ColorDialog { Color = swatch };
                    if (dialog.ShowDialog(this) == Eto.Forms.DialogResult.Ok)
                        palette.SetOverride(index, System.Drawing.Color.FromArgb(dialog.Color.ToArgb()));
                };
                stack.Items.Add(new Eto.Forms.StackLayoutItem(row, Eto.Forms.HorizontalAlignment.Stretch));
            }
            return stack;
        }

        /// <summary>
        /// An editable number field bound to a slider: typing a number and pressing Enter (or clicking away)
        /// drives the slider readout and re-solves the Grasshopper canvas.
        /// </summary>
        private TextBox SliderField(GH_NumberSlider slider)
        {
            var tb = new TextBox { Text = slider.CurrentValue.ToString(), Width = 40 };
            WireCommitOnBlurRevertOnEscape(tb, () =>
            {
                if (decimal.TryParse(tb.Text, out decimal d))
                {
                    // Out-of-range input is clamped to the slider's limits. The box is then
                    // rewritten to show the value that was actually applied.
                    if (d < slider.Slider.Minimum) d = slider.Slider.Minimum;
                    if (d > slider.Slider.Maximum) d = slider.Slider.Maximum;
                    string formatted = d.ToString();
                    if (tb.Text != formatted) tb.Text = formatted;
                    // Nothing happens unless the clamped value differs, so a no-op commit adds no
                    // undo entry.
                    if (d != slider.CurrentValue)
                    {
                        _isUpdatingValues = true;
                        slider.RecordUndoEvent("Panel Keyboard Change");
                        slider.SetSliderValue(d);
                        slider.ExpireSolution(true);
                        _isUpdatingValues = false;
                    }
                }
                else tb.Text = slider.CurrentValue.ToString();
            }, () => slider.CurrentValue.ToString());
            // Registers the box under the slider's ID so later slider changes can find and refresh
            // this field.
            _controlMap[slider.InstanceGuid] = tb;
            return tb;
        }

        /// <summary>
        /// The Apply Gradient body (#594): the driven value with its gradient toggle, and with the
        /// gradient on, the driving mode (geometry attractors / ramp planes / image), the min and max
        /// values, the threshold or the image settings, and the editor button.
        /// </summary>
        private void AddGradientRows(DynamicLayout body, ApplyGradientComponent gradient)
        {
            // Returns the first slider feeding the input at this index. It returns null when the
            // input is missing, so components with fewer inputs still display.
            GH_NumberSlider SliderAt(int index)
            {
                if (index >= gradient.Params.Input.Count) return null;
                foreach (var src in gradient.Params.Input[index].Sources)
                    if (src?.Attributes?.GetTopLevel?.DocObject is GH_NumberSlider slider)
                        return slider;
                return null;
            }

            var minSlider = SliderAt(3);
            var maxSlider = SliderAt(4);
            var thresholdSlider = SliderAt(5);
            var imageSizeSlider = SliderAt(6);
            string gradientName = minSlider != null ? CleanDotName(minSlider.NickName) : CleanDotName(gradient.NickName);
            // The min slider's name, without its "min" word, names the rows.
            gradientName = System.Text.RegularExpressions.Regex.Replace(gradientName, @"\s*\bmin\b\s*", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            // Removing the word can leave a double space, for example "Floor min Height" becomes
            // "Floor  Height". This collapses it to one space.
            gradientName = System.Text.RegularExpressions.Regex.Replace(gradientName, @"\s{2,}", " ");
            string? unitOverride = null;
            // A final bracket of 1 to 3 characters is taken as the unit. "Height (m)" gives the
            // name "Height" and the unit "m". "Height (metre)" is kept whole.
            var unitInNameMatch = System.Text.RegularExpressions.Regex.Match(gradientName, @"^(.*?)\s*\(([^()]{1,3})\)$");
            if (unitInNameMatch.Success)
            {
                gradientName = unitInNameMatch.Groups[1].Value.Trim();
                unitOverride = unitInNameMatch.Groups[2].Value.Trim();
            }
            // An empty or default component name falls back to "Gradient", so the rows always have
            // a label.
            if (string.IsNullOrEmpty(gradientName) || gradientName.Equals("ApplyGradient", StringComparison.OrdinalIgnoreCase) || gradientName.Equals("Apply Gradient", StringComparison.OrdinalIgnoreCase)) gradientName = "Gradient";

            // This is a local function because the same field is built twice, once for the
            // collapsed row and once for the "min" row. Each call makes a new control.
            Control MinField() => AppendUnitSuffix(minSlider != null ? (Control)SliderField(minSlider) : PaletteNumberField(gradient.Params.Input[3], false), unitOverride);

            var gradientToggle = FacetUiStyle.PreviewIconButton(
                gradient.GradientEnabled ? FacetUiStyle.DrawNumberIcon : FacetUiStyle.DrawGradientIcon,
                () => { gradient.SetGradientEnabled(!gradient.GradientEnabled); RenderShell(); },
                tooltip: gradient.GradientEnabled ? "Back to a single uniform value (gradient off)" : "Drive this value with a gradient",
                onBeforeClick: CommitPendingField);

            if (!gradient.GradientEnabled)
            {
                var toggleRow = new TableLayout { Spacing = new Size(6, 0) };
                toggleRow.Rows.Add(new TableRow(
                    new TableCell(FacetUiStyle.CenterVerticallyStretched(MinField()), scaleWidth: true),
                    new TableCell(FacetUiStyle.CenterVertically(gradientToggle))));
                AddControlRow(body, gradientName, toggleRow);

                return;
            }

            var mode = new DropDown();
            mode.Items.Add("by Geometry attractors");
            mode.Items.Add("by Ramp plane(s)");
            mode.Items.Add("by Image");
            // The drop-down indices follow GradientMode's numeric values. Adding items in a
            // different order would select the wrong mode.
            mode.SelectedIndex = (int)gradient.Mode;
            mode.SelectedIndexChanged += (s, e) => { gradient.SetMode((ApplyGradientComponent.GradientMode)mode.SelectedIndex); RenderShell(); };
            var modeRow = new TableLayout { Spacing = new Size(6, 0) };
            modeRow.Rows.Add(new TableRow(
                new TableCell(FacetUiStyle.CenterVerticallyStretched(mode), scaleWidth: true),
                new TableCell(FacetUiStyle.CenterVertically(gradientToggle))));
            AddControlRow(body, gradientName, modeRow);

            AddControlRow(body, gradientName + " min", MinField());
            if (maxSlider != null)
                AddControlRow(body, gradientName + " max", AppendUnitSuffix(SliderField(maxSlider), unitOverride));

            bool imageMode = gradient.Mode == ApplyGradientComponent.GradientMode.Image;
            if (!imageMode && thresholdSlider != null)
                AddControlRow(body, "Threshold", AppendUnitSuffix(SliderField(thresholdSlider)));
            if (imageMode)
            {
                string leaf = gradient.HasImage ? gradient.ImageName : "Browse";
                // Long names are cut to 15 characters plus an ellipsis. A 20-character name
                // therefore shows as 16 characters.
                if (leaf.Length > 18) leaf = leaf.Substring(0, 15) + "…";
                var browse = FacetUiStyle.ActionButton("…", leaf, () => BrowseGradientImage(gradient), (gradient.HasImage ? gradient.ImageName + " - click to choose another image. " : "Choose a black-and-white gradient image. ") + "The dialog opens in the Facet template folder; drop your own images there to extend it.", onBeforeClick: CommitPendingField);
                AddControlRow(body, "Image", new StackLayout { Orientation = Orientation.Horizontal, Items = { browse } });
                var mapping = new DropDown();
                mapping.Items.Add("Stretch (span the surface)");
                mapping.Items.Add("Repeat (tile by Image Size)");
                // The same rule applies here: item order must match ImageMapping's values.
                mapping.SelectedIndex = (int)gradient.Mapping;
                mapping.SelectedIndexChanged += (s, e) => { gradient.SetImageMapping((ApplyGradientComponent.ImageMapping)mapping.SelectedIndex); RenderShell(); };
                AddControlRow(body, "Mapping", mapping);
                if (imageSizeSlider != null)
                    AddControlRow(body, "Image Size", AppendUnitSuffix(SliderField(imageSizeSlider)));
            }

            var preview = gradient.PreviewOn
                ? FacetUiStyle.ActionButton("✓", "Apply", () => { gradient.TogglePreview(); RenderShell(); }, "Apply the gradient and close the editor - the script recomputes now", onBeforeClick: CommitPendingField, accent: Color.FromArgb(30, 110, 60, 255))
                : FacetUiStyle.ActionButton("✎", "Edit Gradient", () => { gradient.TogglePreview(); RenderShell(); }, "Open the gradient editor: influence shows as live colored dots while the script waits. In the attractor modes the attractors highlight and stay editable, everything else locks, and any geometry you draw becomes an attractor.", onBeforeClick: CommitPendingField);
            AddControlRow(body, "", new StackLayout { Orientation = Orientation.Horizontal, Items = { preview } });
        }

        private void BrowseGradientImage(ApplyGradientComponent gradient)
        {
            try
            {
                var dialog = new Eto.Forms.OpenFileDialog { Title = "Choose a gradient image (black and white)" };
                dialog.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".bmp", ".gif"));
                // If the template folder is missing or not a valid URI, the dialog still opens in
                // its default folder.
                try { dialog.Directory = new Uri(ApplyGradientComponent.GradientImageFolder()); } catch { }
                if (dialog.ShowDialog(this) == Eto.Forms.DialogResult.Ok)
                {
                    gradient.LoadImage(dialog.FileName);
                    RenderShell();
                }
            }
            catch (Exception ex) { RhinoApp.WriteLine("Facet: could not open the image browser - " + ex.Message); }
        }

        /// <summary>Strips a parameter's leading dots and hashes and any trailing (first)/(last) order
        /// rank from its name (#594, #787).</summary>
        private static string CleanDotName(string nickName)
        {
            // A first()/last() order rank is display-only (#931) - it decides where a value lands in the panel, not what the value is called.
            return System.Text.RegularExpressions.Regex.Replace((nickName ?? "").Trim().TrimStart('.', '#').Trim(), @"\s*\((first|last)\)\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// How hard a name pulls toward its column's end: (first) gives -1, (last) gives 1, and any
        /// other name 0.
        /// </summary>
        private static int OrderRankOf(string nickName)
        {
            // Only a rank at the very end of the name counts. "(first) Width" gives 0.
            var m = System.Text.RegularExpressions.Regex.Match(nickName ?? "", @"\((first|last)\)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return 0;
            return m.Groups[1].Value.Equals("first", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
        }

        /// <summary>
        /// Orders a section's members: each plain member in its own order, directly followed by the
        /// members whose names extend its name, then the colour sets, then the colour swatches.
        /// </summary>
        private static List<IGH_DocumentObject> OrderSectionMembers(List<IGH_DocumentObject> members)
        {
            // A sub-parameter extends its parent's name with "<parent> <instance>": the pair stays
            // together, parent leading.
            string BaseName(IGH_DocumentObject o)
            {
                var stripped = CleanDotName(o.NickName);
                // Cuts at the first " (", so a unit suffix does not affect matching. For example,
                // "Height (m)" and "Height (ft) Top" both have the base name "Height"…
                int split = stripped.IndexOf(" (", StringComparison.Ordinal);
                // …but only when something comes before the bracket. A name that starts with " ("
                // keeps its full text.
                return (split > 0 ? stripped.Substring(0, split) : stripped).Trim();
            }
            var plain = members.Where(m => !(m is GH_ColourSwatch) && !(m is ColorPaletteComponentBase)).ToList();
            bool IsExtension(IGH_DocumentObject candidate)
            {
                var candidateBase = BaseName(candidate);
                foreach (var parent in plain)
                {
                    if (ReferenceEquals(parent, candidate))
                        continue;
                    var parentBase = BaseName(parent);
                    // The trailing space requires a whole-word prefix. "Width Top" extends
                    // "Width", but "Widths" does not. A parent whose base name is empty never
                    // claims anything.
                    if (parentBase.Length > 0 && candidateBase.StartsWith(parentBase + " ", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }

            var ordered = new List<IGH_DocumentObject>();
            var emitted = new HashSet<IGH_DocumentObject>();
            foreach (var member in plain)
            {
                // Extensions are skipped here so they appear only after their parent, not in their
                // own slot. The emitted set stops a member from being added twice.
                if (emitted.Contains(member) || IsExtension(member))
                    continue;
                ordered.Add(member);
                emitted.Add(member);
                var ownBase = BaseName(member);
                if (ownBase.Length == 0)
                    continue;
                // Each extension follows its parent directly, in the parent's place. For example,
                // with members "Width", "Depth" and "Width Top", the order is Width, Width Top,
                // Depth.
                foreach (var extension in plain)
                    if (!emitted.Contains(extension) && BaseName(extension).StartsWith(ownBase + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        ordered.Add(extension);
                        emitted.Add(extension);
                    }
            }
            // Any oddball the walk missed keeps its place rather than vanishing.
            foreach (var member in plain)
                if (!emitted.Contains(member))
                    ordered.Add(member);
            // Colour sets and then swatches always come after every plain member, in their
            // original relative order.
            ordered.AddRange(members.Where(m => m is ColorPaletteComponentBase));
            ordered.AddRange(members.Where(m => m is GH_ColourSwatch));
            return ordered;
        }

        /// <summary>
        /// Removes only spaces and lowercases, so "Grid Size" and "gridsize" give the same key.
        /// </summary>
        private static string NormalizeKey(string s) => (s ?? "").Replace(" ", "").ToLowerInvariant();
    }
}
