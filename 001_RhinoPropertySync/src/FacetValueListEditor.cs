using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPropertySync
{
    /// <summary>
    /// Value-list editor. Renders a vertical column of editable rows (one per list value)
    /// with an inline "+ add" row at the bottom and per-row "×" remove. Edits are buffered
    /// in a draft until Apply is clicked, which recombines the rows into a newline-separated
    /// value string and hands it to the apply callback. Cancel discards the draft. A row
    /// holding a non-numeric value renders in the shared invalid color and Apply does
    /// nothing until every row is valid.
    /// </summary>
    internal sealed class FacetValueListEditor
    {
        public Control Control { get; }

        private readonly string _unit;
        private readonly string _addLabel;
        private readonly Func<string> _readText;
        private readonly Action<string> _applyText;
        private readonly Action _onBeforeInteract;
        private readonly Panel _rowsHost = new Panel();
        private readonly Panel _bottomBar;
        private readonly Button _focusSink = new Button { Size = new Size(1, 1), TabIndex = -1 };
        private readonly List<TextBox> _rowBoxes = new List<TextBox>();
        private List<string> _draft = new List<string>();
        private bool _dirty;
        private bool _isLoading;
        /// <summary>The exact text last loaded from / applied to the component. Compared against incoming text in <see cref="SyncFromText"/> to detect external changes.</summary>
        private string _lastLoadedRaw = "";

        /// <param name="unit">Suffix shown next to each numeric value, e.g. "m".</param>
        /// <param name="addLabel">Text of the trailing add-row, e.g. "＋ Add value".</param>
        /// <param name="readText">Returns the component's current value text fresh.</param>
        /// <param name="applyText">Applies a new combined value string to the component.</param>
        /// <param name="onBeforeInteract">Runs at the top of every row interaction (add / remove / apply / cancel).</param>
        public FacetValueListEditor(string unit, string addLabel, Func<string> readText, Action<string> applyText,
                                    Action onBeforeInteract = null)
        {
            _unit = unit;
            _addLabel = addLabel;
            _readText = readText;
            _applyText = applyText;
            _onBeforeInteract = onBeforeInteract;

            var applyBtn = new RoundedButton
            {
                Text = "Apply", FillColor = FacetUiStyle.BrandColor, TextColor = Colors.White,
                CornerRadius = 4f, Size = new Size(84, 26)
            };
            var cancelBtn = new RoundedButton
            {
                Text = "Cancel", FillColor = Color.FromArgb(227, 227, 227), TextColor = Colors.Black,
                CornerRadius = 4f, Size = new Size(74, 26)
            };
            applyBtn.Click += delegate { _onBeforeInteract?.Invoke(); Apply(); };
            cancelBtn.Click += delegate { _onBeforeInteract?.Invoke(); Reload(); };

            var sep = new Panel { BackgroundColor = Color.FromArgb(224, 224, 224), Height = 1 };
            var barButtons = new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Padding = new Padding(0, 6, 0, 0)
            };
            barButtons.Items.Add(applyBtn);
            barButtons.Items.Add(cancelBtn);
            var barContent = new DynamicLayout { Padding = new Padding(0, 6, 0, 0) };
            barContent.AddRow(sep);
            barContent.AddRow(barButtons);
            _bottomBar = new Panel { Content = barContent, Visible = false };

            var column = new DynamicLayout();
            column.AddRow(_rowsHost);
            column.AddRow(_bottomBar);
            Control = new Panel { Content = column };
            Reload();
        }

        /// <summary>True when the (already resolved) value text is a valid number list - each ';'/newline-separated token parses as a float.</summary>
        public static bool IsNumberListText(string text)
        {
            // Empty or whitespace text counts as a valid, empty list.
            if (string.IsNullOrWhiteSpace(text)) return true;
            foreach (string token in ParseNumbersComponent.Tokenize(text))
                if (!IsValidNumber(NormalizeDecimal(token))) return false;
            return true;
        }

        /// <summary>Called by the host when the component's value text may have changed. Reload-when-not-dirty.</summary>
        public void SyncFromText(string text)
        {
            // A draft with pending edits is never overwritten by incoming text; it only reloads
            // after Apply or Cancel.
            if (_dirty) return;
            // Compare against the text last loaded; unchanged text needs no reload.
            if ((text ?? "") == _lastLoadedRaw) return;
            Reload();
        }

        private void Reload()
        {
            // _isLoading stops TextChanged handlers from marking the fresh rows dirty while they
            // are rebuilt.
            _isLoading = true;
            _lastLoadedRaw = _readText?.Invoke() ?? "";
            _draft = ParseNumbersComponent.Tokenize(_lastLoadedRaw).Select(FormatDisplay).ToList();
            // At least one (blank) row always exists so the user has a field to type into.
            if (_draft.Count == 0) _draft.Add("");
            SetDirty(false);
            Rebuild();
            _isLoading = false;
        }

        private void Apply()
        {
            // Any invalid row, including a blank one beside other values, blocks the whole apply
            // without feedback beyond the row color. Only blank rows apply as an empty list.
            if (_draft.Count == 0) return;
            bool allBlank = _draft.All(string.IsNullOrWhiteSpace);
            foreach (string s in _draft)
                if (!allBlank && !IsValidNumber(NormalizeDecimal(s))) return;
            // Normalize "2,1" to "2.1" so European-locale decimal separators round-trip cleanly.
            string combined = allBlank ? "" : string.Join("\n", _draft.Select(NormalizeDecimal));
            _applyText?.Invoke(combined);
            // After the apply, re-read the component's actual value rather than assuming
            // `combined` is what landed.
            _lastLoadedRaw = _readText?.Invoke() ?? combined;
            // The draft is reformatted for display after the raw values were sent, so e.g. "2,1"
            // applies as "2.1" and then shows as "2.10".
            _draft = _draft.Select(FormatDisplay).ToList();
            SetDirty(false);
            Rebuild();
        }

        private void SetDirty(bool dirty)
        {
            _dirty = dirty;
            _bottomBar.Visible = dirty;
        }

        private void Rebuild()
        {
            _rowBoxes.Clear();
            var rows = new DynamicLayout { Spacing = new Size(0, 4) };
            for (int i = 0; i < _draft.Count; i++)
            {
                // idx is copied per iteration so each row's handlers capture their own index
                // rather than the loop variable's final value.
                int idx = i;
                var tb = new TextBox { Text = _draft[idx], Width = 78 };
                _rowBoxes.Add(tb);
                ApplyRowColor(tb);
                tb.TextChanged += delegate
                {
                    if (_isLoading) return;
                    // Edits write straight into the draft by index; Rebuild after every add or
                    // remove keeps those indexes in step with the list.
                    _draft[idx] = tb.Text;
                    ApplyRowColor(tb);
                    SetDirty(true);
                };
                tb.KeyDown += (s, e) =>
                {
                    if (e.Key == Keys.Enter)
                    {
                        // Swallow Enter so it never reaches Rhino and invokes the active
                        // command; move focus off the row.
                        e.Handled = true;
                        _focusSink.Focus();
                    }
                    else if (e.Key == Keys.Delete && string.IsNullOrEmpty(tb.Text))
                    {
                        e.Handled = true;
                        _onBeforeInteract?.Invoke();
                        RemoveRow(idx);
                    }
                };
                var unitLabel = new Label
                {
                    Text = _unit, TextColor = Colors.Gray,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var removeLabel = new Label
                {
                    Text = "×", TextColor = FacetUiStyle.BrandColor,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Pointer,
                };
                removeLabel.MouseDown += delegate
                {
                    _onBeforeInteract?.Invoke();
                    RemoveRow(idx);
                };
                var rowLayout = new TableLayout { Spacing = new Size(8, 0) };
                rowLayout.Rows.Add(new TableRow(
                    new TableCell(tb, false),
                    new TableCell(removeLabel, false),
                    new TableCell(new Panel(), true),
                    new TableCell(unitLabel, false)));
                rows.AddRow(rowLayout);
            }
            var addLabel = new Label
            {
                Text = _addLabel,
                TextColor = FacetUiStyle.BrandColor,
                Cursor = Cursors.Pointer,
            };
            addLabel.MouseDown += delegate
            {
                _onBeforeInteract?.Invoke();
                // The new row starts blank, which Apply rejects until a number is entered.
                _draft.Add("");
                SetDirty(true);
                Rebuild();
                // Focus moves to the new last row after the rebuild has created its box.
                if (_rowBoxes.Count > 0) _rowBoxes[_rowBoxes.Count - 1].Focus();
            };
            rows.AddRow(addLabel);
            // Invisible 1px focus sink inside the rows panel.
            rows.AddRow(new StackLayout { Items = { _focusSink } });
            _rowsHost.Content = rows;
        }

        private void RemoveRow(int idx)
        {
            _draft.RemoveAt(idx);
            // Removing the last row leaves one blank row, matching Reload.
            if (_draft.Count == 0) _draft.Add("");
            SetDirty(true);
            Rebuild();
            // Focus moves to the sink because the box that had focus was just discarded by
            // Rebuild.
            _focusSink.Focus();
        }

        // Rows holding a non-numeric token render in the shared invalid color.
        private static readonly Color InvalidFieldColor = Color.FromArgb(252, 221, 221);

        private void ApplyRowColor(TextBox tb)
        {
            string s = NormalizeDecimal(tb.Text);
            // Blank rows are shown white even though Apply refuses them beside other values.
            tb.BackgroundColor = string.IsNullOrWhiteSpace(s) || IsValidNumber(s)
                ? Colors.White : InvalidFieldColor;
        }

        // Shows numbers with at least two and at most six decimals. Tokens that don't parse
        // as numbers are returned as typed.
        private static string FormatDisplay(string token)
        {
            string normalized = NormalizeDecimal(token);
            if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return token;
            // Decimals follow what was typed, clamped to 2..6: "3" shows "3.00", "1.2345" stays
            // "1.2345", "0.12345678" shows "0.123457".
            int decimals = 2;
            int dot = normalized.IndexOf('.');
            if (dot >= 0) decimals = Math.Max(2, Math.Min(6, normalized.Length - dot - 1));
            return v.ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        // Accept both '.' and ',' as decimal separator. Invariant culture's Parse rejects
        // ',' regardless of the operating system locale, so the user can't type a comma
        // decimal separator without this normalisation step. Rare but real for European
        // users on non-EN systems - silently breaks parsing otherwise.
        private static string NormalizeDecimal(string s) => (s ?? "").Trim().Replace(',', '.');

        /// <summary>
        /// NaN and infinity parse successfully but are rejected as list values.
        /// </summary>
        private static bool IsValidNumber(string normalized) =>
            double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            && !double.IsNaN(v) && !double.IsInfinity(v);
    }
}
