/*
 * Builds an Eto panel that edits facade parameters stored as user strings on the selected Rhino
 * objects. When an object stores no value, the panel falls back to matching objects in the active
 * Grasshopper document. UpdateUiFromObjects hands the selection to every field: one value shared
 * by all objects shows as custom, differing values show as mixed, and an empty value shows the
 * matching Grasshopper global in grey. Edits flow back through CommitField, which writes the key
 * to each selected object whose value differs. Single-value fields commit on Enter or focus loss,
 * while the two list sections hold a draft until Apply.
 */
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace RhinoPropertySync
{
    public class CustomPropertiesPanelControl : Panel
    {
        /// <summary>
        /// The selection every commit writes to. It is replaced on each load and never set to null,
        /// so Length checks are enough.
        /// </summary>
        private RhinoObject[] _currentObjects = Array.Empty<RhinoObject>();
        /// <summary>
        /// Set while LoadFromObjects pushes values into the checkbox. Without it, CheckedChanged
        /// would commit the loaded value straight back to the objects.
        /// </summary>
        private bool _isLoading;
        private static readonly Color BrandColor = Color.FromArgb(192, 62, 26);
        private static readonly Color CardBorder = Color.FromArgb(213, 213, 213);
        private static readonly Color InvalidFieldColor = Color.FromArgb(252, 221, 221);
        private static readonly Color GlobalFieldColor = Color.FromArgb(246, 246, 246);
        private static readonly Color UsingGlobalTextColor = Color.FromArgb(96, 96, 96);
        private const float CardCornerRadius = 4f;
        private const int LabelWidth = 100;
        private const int RowFieldWidth = 78;
        /// <summary>
        /// Starts three-state so it can show an indeterminate mark when the selected objects
        /// disagree.
        /// </summary>
        private readonly CheckBox _chkFlipDirection;
        private readonly GlobalAwareField _headerHeight;
        private readonly GlobalAwareField _parapetHeight;
        /// <summary>
        /// A 1x1 focusable control. Moving focus here makes the active text box raise LostFocus,
        /// which is how single-value fields commit when the user clicks away.
        /// </summary>
        private readonly Drawable _focusSink;
        private readonly StackSection _floorStackSection;
        private readonly StackSection _spacingSection;

        public CustomPropertiesPanelControl()
        {
            _chkFlipDirection = new CheckBox { ThreeState = true };
            _focusSink = new Drawable { CanFocus = true, Size = new Size(1, 1) };
            // The first argument is the user-string key on the objects; the lambda looks up the
            // Grasshopper global with the same name.
            _headerHeight = new GlobalAwareField(
                "Header Height",
                BlurActiveField,
                () => TryGetGlobalSingleValue("Header Height"));
            _parapetHeight = new GlobalAwareField(
                "Parapet/Sill Height",
                BlurActiveField,
                () => TryGetGlobalSingleValue("Parapet/Sill Height"));
            // Floor stack rows must be positive. With no stored value, its global is the single
            // "Default FloorHeight" value wrapped as a one-row list, or null when absent so the
            // section knows there is no global.
            _floorStackSection = new StackSection(
                "F", showPlusOnLastRow: true, "+ Add floor", "FloorStack", requirePositive: true,
                value => CommitField("FloorStack", value), BlurActiveField,
                fetchGlobalRows: () =>
                {
                    var global = TryGetGlobalSingleValue("Default FloorHeight");
                    return global == null ? null : new List<string> { global };
                });
            // Spacing rows fall back to a series of Grasshopper globals named Spacing_..., one row
            // per value found.
            _spacingSection = new StackSection(
                "S", showPlusOnLastRow: false, "+ Add spacing", "Spacing", requirePositive: true,
                value => CommitField("Spacing", value), BlurActiveField,
                fetchGlobalRows: () => TryGetGlobalSeriesValues("Spacing"));

            // The fields must exist before InitLayout places their views and before BindEvents
            // hooks their callbacks.
            InitLayout();
            BindEvents();
        }

        /// <summary>
        /// Exceptions from Focus are swallowed, so a failed blur never breaks the click or key
        /// handler that triggered it.
        /// </summary>
        private void BlurActiveField()
        {
            try { _focusSink.Focus(); } catch { }
        }

        private void InitLayout()
        {
            var layout = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(6, 14)
            };

            var titleLabel = new Label
            {
                Text = "Facade Properties",
                Font = new Font(FontFamilies.Sans, 10.5f, FontStyle.None)
            };
            // The empty expanding middle cell pushes the help badge to the right edge.
            var header = new TableLayout { Spacing = new Size(8, 0) };
            header.Rows.Add(new TableRow(
                new TableCell(titleLabel, false),
                new TableCell(null, true),
                new TableCell(CenterVertically(DocumentationBadge()), false)));
            layout.AddRow(header);
            layout.AddRow(new Panel { BackgroundColor = Color.FromArgb(216, 216, 216), Height = 1 });

            layout.AddRow(GroupHeader("Vertical"));
            var verticalGrid = new TableLayout { Spacing = new Size(14, 10) };
            // PinToTop keeps the section title level with the first row when the stack card grows
            // taller than the label.
            verticalGrid.Rows.Add(new TableRow(new TableCell(PinToTop(SectionTitleGroup("FloorStack")), false), new TableCell(_floorStackSection.View, true)));
            // Row captions differ from the stored keys; the parapet row writes the "Parapet/Sill
            // Height" key.
            verticalGrid.Rows.Add(_headerHeight.BuildRow("Header Height"));
            verticalGrid.Rows.Add(_parapetHeight.BuildRow("Parapet Height"));
            layout.AddRow(verticalGrid);

            layout.AddRow(GroupHeader("Horizontal"));
            var horizontalGrid = new TableLayout { Spacing = new Size(14, 10) };
            horizontalGrid.Rows.Add(new TableRow(new TableCell(PinToTop(SectionTitleGroup("Spacing")), false), new TableCell(_spacingSection.View, true)));
            horizontalGrid.Rows.Add(new TableRow(new TableCell(FixedLabel("Flip Direction"), false), new TableCell(_chkFlipDirection, false)));
            layout.AddRow(horizontalGrid);

            // The focus sink must sit in the layout to be able to take focus.
            layout.AddRow(_focusSink);
            // The null item takes the remaining height, so the rows stay at the top.
            layout.Add(null);
            Content = layout;

            // Clicking empty panel space blurs the focused field, which commits its edit.
            MouseDown += (s, e) => BlurActiveField();
        }

        private static Label FixedLabel(string text)
        {
            return new Label { Text = text, Width = LabelWidth, VerticalAlignment = VerticalAlignment.Center };
        }

        private static Control SectionTitleGroup(string title)
        {
            return new Label { Text = title, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// Builds an uppercase label in the brand color, followed by a 1px rule that expands to
        /// fill the rest of the row.
        /// </summary>
        private static Control GroupHeader(string text)
        {
            var label = new Label
            {
                Text = text.ToUpperInvariant(),
                TextColor = BrandColor,
                Font = new Font(FontFamilies.Sans, 9f, FontStyle.Bold),
                VerticalAlignment = VerticalAlignment.Center
            };
            var rule = new Panel { BackgroundColor = BrandColor, Height = 1 };
            var layout = new TableLayout { Spacing = new Size(8, 0) };
            layout.Rows.Add(new TableRow(new TableCell(label, false), new TableCell(CenterVertically(rule), true)));
            return layout;
        }

        /// <summary>
        /// An expanding spacer below the content takes any extra height, so the content sits at the
        /// top of its cell.
        /// </summary>
        private static Control PinToTop(Control content)
        {
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Padding = new Padding(0),
                Items =
                {
                    new StackLayoutItem(content, expand: false),
                    new StackLayoutItem(null, expand: true)
                }
            };
        }

        /// <summary>
        /// Equal expanding spacers above and below center the content.
        /// </summary>
        private static Control CenterVertically(Control content)
        {
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Padding = new Padding(0),
                Items =
                {
                    new StackLayoutItem(null, expand: true),
                    new StackLayoutItem(content, expand: false),
                    new StackLayoutItem(null, expand: true)
                }
            };
        }

        private static Control DocumentationBadge()
        {
            var label = new Label
            {
                Text = "?",
                Font = new Font(FontFamilies.Sans, 7.5f, FontStyle.None),
                TextColor = Color.FromArgb(236, 236, 236),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Pointer
            };
            label.MouseDown += (s, e) => OpenDocumentationLink();

            var badge = new RoundedPanel
            {
                FillColor = Color.FromArgb(174, 174, 174),
                CornerRadius = 6.5f,
                Size = new Size(13, 13),
                Content = label,
                Cursor = Cursors.Pointer
            };

            return badge;
        }

        /// <summary>
        /// Opens the documentation page in the default browser. On macOS it runs the open command
        /// with the address; elsewhere the address is shell-executed so the system URL handler
        /// picks it up. Any failure to launch is ignored.
        /// </summary>
        private static void OpenDocumentationLink()
        {
            try
            {
                const string url = "https://vendor.example/documentation/using-custom-parameters/";
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", url);
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void BindEvents()
        {
            // Writes only user-driven changes: loads are filtered by _isLoading, and the
            // indeterminate state is never written because it has no single value.
            _chkFlipDirection.CheckedChanged += (s, e) =>
            {
                if (_isLoading || _currentObjects.Length == 0) return;
                if (_chkFlipDirection.Checked == null)
                    return;

                // Stored as the strings "True" and "False", which ParseBool reads back.
                CommitField("FlipDirection", _chkFlipDirection.Checked == true ? "True" : "False");
                // After a definite choice every object agrees, so the indeterminate state is
                // dropped and later clicks only toggle between true and false.
                _chkFlipDirection.ThreeState = false;
            };
            // The stack sections got their commit callbacks in the constructor; the single-value
            // fields take theirs here.
            _headerHeight.Commit = value => CommitField("Header Height", value);
            _parapetHeight.Commit = value => CommitField("Parapet/Sill Height", value);
        }

        /// <summary>
        /// A missing key counts as "", so writing "" to an object without the key is skipped. Only
        /// objects whose value actually changes get a duplicated attribute set with the key
        /// replaced, applied quietly. Example: with stored values "3", "3.5" and none, committing
        /// "3.5" modifies the first and third objects only. With no selection it does nothing.
        /// </summary>
        private void CommitField(string key, string value)
        {
            if (_currentObjects.Length == 0) return;

            var doc = RhinoDoc.ActiveDoc;
            foreach (var obj in _currentObjects)
            {
                string old = obj.Attributes.GetUserStrings().Get(key) ?? "";
                if (value == old) continue;

                var attrs = obj.Attributes.Duplicate();
                attrs.SetUserString(key, value);
                doc.Objects.ModifyAttributes(obj.Id, attrs, quiet: true);
            }
        }

        /// <summary>
        /// Public entry point for a new selection; null is treated as an empty selection.
        /// </summary>
        public void UpdateUiFromObjects(RhinoObject[] objects) => LoadFromObjects(objects);

        private void LoadFromObjects(RhinoObject[] objects)
        {
            _currentObjects = objects ?? Array.Empty<RhinoObject>();
            _isLoading = true;

            bool any = _currentObjects.Length > 0;
            // With nothing selected the whole panel is disabled, and the fields below still load
            // their blank states.
            Enabled = any;

            if (any)
            {
                // ParseBool maps a missing key to false, so an object without the key and one
                // holding "False" count as agreeing.
                var flips = _currentObjects
                    .Select(o => ParseBool(o.Attributes.GetUserStrings().Get("FlipDirection")))
                    .Distinct()
                    .ToList();

                // Only true and false can appear, so two distinct values mean the selection
                // disagrees.
                if (flips.Count > 1)
                {
                    _chkFlipDirection.ThreeState = true;
                    _chkFlipDirection.Checked = null;
                }
                else
                {
                    _chkFlipDirection.ThreeState = false;
                    _chkFlipDirection.Checked = flips[0];
                }
            }
            else
            {
                _chkFlipDirection.ThreeState = false;
                _chkFlipDirection.Checked = false;
            }

            // Each field re-reads the same selection and keeps it for its own reset or revert.
            _headerHeight.Load(_currentObjects);
            _parapetHeight.Load(_currentObjects);
            _floorStackSection.Load(_currentObjects);
            _spacingSection.Load(_currentObjects);

            // Cleared only after every field has loaded; the fields guard their own handlers with
            // their own flags.
            _isLoading = false;
        }

        /// <summary>
        /// Global: nothing is stored on the objects and a Grasshopper value is shown. Custom: all
        /// objects share one stored value, or they store nothing and no global exists. Mixed: the
        /// objects store different values.
        /// </summary>
        private enum FieldGlobalState { Global, Custom, Mixed }

        /// <summary>
        /// One single-value facade parameter with three states
        /// (Mixed / Custom (empty-override or typed) / Global).
        /// </summary>
        private sealed class GlobalAwareField
        {
            private readonly string _userTextKey;
            private readonly Action _blurActiveField;
            private readonly Func<string> _fetchGlobalValue;
            private readonly TextBox _tb;
            private readonly Label _stateLabel;
            private FieldGlobalState _state = FieldGlobalState.Custom;
            /// <summary>
            /// The selection from the last Load, reused by ResetToGlobal to reload after clearing
            /// the value.
            /// </summary>
            private RhinoObject[] _lastObjects = Array.Empty<RhinoObject>();
            /// <summary>
            /// Guards TextChanged and TryCommit while Load sets the text box.
            /// </summary>
            private bool _isLoading;

            public Action<string> Commit { get; set; }

            public GlobalAwareField(string userTextKey, Action blurActiveField, Func<string> fetchGlobalValue)
            {
                _userTextKey = userTextKey;
                _blurActiveField = blurActiveField;
                _fetchGlobalValue = fetchGlobalValue;

                _tb = new TextBox { Width = RowFieldWidth };
                _stateLabel = new Label { VerticalAlignment = VerticalAlignment.Center };
                // Clicking the state label resets the field to global. In Global there is nothing
                // to reset, and in Custom with an empty box the label is blank.
                _stateLabel.MouseDown += (s, e) =>
                {
                    if (_state == FieldGlobalState.Global) return;
                    ResetToGlobal();
                };

                // Any user edit turns a global or mixed field into a custom one so the typed text
                // can be committed; the color is rechecked on every keystroke.
                _tb.TextChanged += (s, e) =>
                {
                    if (_isLoading) return;
                    if (_state != FieldGlobalState.Custom) SetState(FieldGlobalState.Custom);
                    UpdateValidityColor();
                };

                // Enter commits and then blurs. The blur's LostFocus calls TryCommit again, but
                // CommitField skips objects that already hold the value. Setting Handled stops the
                // key from going further.
                _tb.KeyDown += (s, e) =>
                {
                    if (e.Key == Keys.Enter)
                    {
                        TryCommit();
                        _blurActiveField?.Invoke();
                        e.Handled = true;
                    }
                };
                _tb.LostFocus += (s, e) => TryCommit();
            }

            public TableRow BuildRow(string labelText)
            {
                var label = new Label
                {
                    Text = labelText,
                    Width = LabelWidth,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var controlGroup = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Spacing = 6,
                    Items = { _tb, _stateLabel }
                };
                return new TableRow(new TableCell(label, false), new TableCell(controlGroup, false));
            }

            /// <summary>
            /// Resolves the field's display from the selection in four cases. For key "Header
            /// Height": "2.4" and "2.4" show 2.4 as custom; "2.4" and "" show an empty box with a
            /// "(varies)" placeholder as mixed. "" and "" with a Grasshopper panel named ".Header
            /// Height" holding 2.7 show 2.7 in grey as global, and without such a panel the box is
            /// empty and custom. Text is always set before SetState because the state label reads
            /// it.
            /// </summary>
            public void Load(RhinoObject[] objects)
            {
                _lastObjects = objects ?? Array.Empty<RhinoObject>();
                _isLoading = true;

                if (_lastObjects.Length == 0)
                {
                    _tb.Text = "";
                    _tb.PlaceholderText = "";
                    SetState(FieldGlobalState.Custom);
                    UpdateValidityColor();
                    _isLoading = false;
                    return;
                }

                // A missing key reads as "", so objects without the key agree with objects holding
                // an empty string.
                var distinct = _lastObjects
                    .Select(o => o.Attributes.GetUserStrings().Get(_userTextKey) ?? "")
                    .Distinct()
                    .ToList();

                if (distinct.Count > 1)
                {
                    _tb.Text = "";
                    _tb.PlaceholderText = "(varies)";
                    SetState(FieldGlobalState.Mixed);
                    UpdateValidityColor();
                    _isLoading = false;
                    return;
                }

                _tb.PlaceholderText = "";
                var raw = distinct[0];

                // A whitespace-only stored value falls through to the global lookup, like an empty
                // one.
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    _tb.Text = raw;
                    SetState(FieldGlobalState.Custom);
                    UpdateValidityColor();
                    _isLoading = false;
                    return;
                }

                var global = _fetchGlobalValue?.Invoke();
                if (global != null)
                {
                    _tb.Text = global;
                    SetState(FieldGlobalState.Global);
                    UpdateValidityColor();
                    _isLoading = false;
                    return;
                }

                _tb.Text = "";
                SetState(FieldGlobalState.Custom);
                UpdateValidityColor();
                _isLoading = false;
            }

            /// <summary>
            /// The reset glyph depends on the current text, so callers must set the text first.
            /// </summary>
            private void SetState(FieldGlobalState state)
            {
                _state = state;
                SetGlobalStateLabel(_stateLabel, state, !string.IsNullOrWhiteSpace(_tb.Text));
            }

            /// <summary>
            /// Writing "" clears the custom value on the objects; the reload then shows the global,
            /// or an empty custom field if there is none.
            /// </summary>
            private void ResetToGlobal()
            {
                Commit?.Invoke("");
                Load(_lastObjects);
            }

            /// <summary>
            /// Returns during loads and in every state but Custom, so focus leaving an untouched
            /// global or mixed field never copies the shown value onto the objects. Text is
            /// normalized first: "2,5" commits as "2.5", while the box keeps what was typed. An
            /// empty box commits "", which clears the custom value without reloading the global.
            /// </summary>
            private void TryCommit()
            {
                if (_isLoading || _state != FieldGlobalState.Custom) return;

                var normalized = NormalizeDecimal(_tb.Text);
                bool isEmpty = string.IsNullOrWhiteSpace(normalized);
                if (!isEmpty && !IsValidNumber(normalized))
                {
                    // Don't commit invalid input; leave the field as the user typed it so they
                    // can keep editing rather than spend their typing effort on a revert.
                    return;
                }

                Commit?.Invoke(normalized);
                // Updates the reset glyph without reloading, since the state stays Custom.
                SetGlobalStateLabel(_stateLabel, FieldGlobalState.Custom, !isEmpty);
            }

            /// <summary>
            /// A global field is always grey; otherwise an empty box counts as valid and only
            /// unparsable text turns red.
            /// </summary>
            private void UpdateValidityColor()
            {
                if (_state == FieldGlobalState.Global)
                {
                    _tb.BackgroundColor = GlobalFieldColor;
                    return;
                }
                var raw = NormalizeDecimal(_tb.Text);
                bool valid = string.IsNullOrWhiteSpace(raw) || IsValidNumber(raw);
                _tb.BackgroundColor = valid ? Colors.White : InvalidFieldColor;
            }
        }

        /// <summary>
        /// A stack-list facade parameter (floor heights / spacings) with a draft/applied split:
        /// the user edits rows freely without writing anything until they hit Apply.
        /// </summary>
        private sealed class StackSection
        {
            private readonly string _rowPrefix;
            private readonly bool _showPlusOnLastRow;
            private readonly string _addLabel;
            private readonly string _userTextKey;
            private readonly bool _requirePositive;
            private readonly Action<string> _onApplied;
            private readonly Action _blurActiveField;
            private readonly Func<List<string>> _fetchGlobalRows;
            /// <summary>
            /// Rebuild replaces this host's content on every redraw of the rows.
            /// </summary>
            private readonly Panel _rowsHost = new();
            private readonly RoundedButton _btnRevert;
            private readonly RoundedButton _btnApply;
            /// <summary>
            /// Holds Revert and Apply; shown only while the draft differs from what was loaded.
            /// </summary>
            private readonly Panel _bottomBar;
            private readonly RoundedPanel _card;
            private readonly Label _stateIndicator;
            private readonly Label _globalCaption;
            /// <summary>
            /// The editable row strings; nothing is written to the objects until Apply.
            /// </summary>
            private List<string> _draft = new();
            private string _lastLoadedRaw = "";
            private RhinoObject[] _lastObjects = Array.Empty<RhinoObject>();
            private FieldGlobalState _state = FieldGlobalState.Custom;
            private bool _isLoading;

            public Control View { get; }

            public StackSection(
                string rowPrefix,
                bool showPlusOnLastRow,
                string addLabel,
                string userTextKey,
                bool requirePositive,
                Action<string> onApplied,
                Action blurActiveField,
                Func<List<string>> fetchGlobalRows)
            {
                _rowPrefix = rowPrefix;
                _showPlusOnLastRow = showPlusOnLastRow;
                _addLabel = addLabel;
                _userTextKey = userTextKey;
                _requirePositive = requirePositive;
                _onApplied = onApplied;
                _blurActiveField = blurActiveField;
                _fetchGlobalRows = fetchGlobalRows;

                _stateIndicator = new Label
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                // Reset is offered only when the section is not already showing the global.
                _stateIndicator.MouseDown += (s, e) =>
                {
                    if (_state == FieldGlobalState.Global) return;
                    ResetToGlobal();
                };

                _btnRevert = new RoundedButton
                {
                    Text = "Revert",
                    FillColor = Color.FromArgb(227, 227, 227),
                    TextColor = Colors.Black,
                    CornerRadius = 4f,
                    Size = new Size(74, 26)
                };
                _btnApply = new RoundedButton
                {
                    Text = "Apply",
                    FillColor = BrandColor,
                    TextColor = Colors.White,
                    CornerRadius = 4f,
                    Size = new Size(84, 26)
                };
                // Revert discards the draft by reloading from the objects last loaded.
                _btnRevert.Click += (s, e) => Load(_lastObjects);
                _btnApply.Click += (s, e) => Apply();

                var barDivider = new Panel { BackgroundColor = Color.FromArgb(216, 216, 216), Height = 1 };
                var barRow = new TableLayout { Spacing = new Size(8, 0), Padding = new Padding(0, 6, 0, 0) };
                barRow.Rows.Add(new TableRow(
                    new TableCell(null, true),
                    new TableCell(_btnRevert, false),
                    new TableCell(_btnApply, false)));

                var barContent = new DynamicLayout
                {
                    Padding = new Padding(12, 2, 12, 8),
                    Spacing = new Size(0, 0)
                };
                barContent.AddRow(barDivider);
                barContent.AddRow(barRow);
                // Hidden until an edit marks the draft dirty.
                _bottomBar = new Panel { Content = barContent, Visible = false };

                var content = new DynamicLayout { Spacing = new Size(0, 0) };
                content.AddRow(_rowsHost);
                content.AddRow(_bottomBar);

                _card = new RoundedPanel
                {
                    FillColor = Colors.White,
                    BorderColor = CardBorder,
                    BorderWidth = 1f,
                    CornerRadius = CardCornerRadius,
                    Content = content
                };
                // Clicks on the card background blur the active row box.
                _card.MouseDown += (s, e) => _blurActiveField?.Invoke();

                var indicatorSlot = new Panel { Width = 28, Content = _stateIndicator };
                var topRow = new TableLayout { Spacing = new Size(6, 0) };
                topRow.Rows.Add(new TableRow(
                    new TableCell(_card, true),
                    new TableCell(PinToTop(indicatorSlot), false)));

                _globalCaption = new Label
                {
                    Text = "using global",
                    TextColor = UsingGlobalTextColor,
                    Font = new Font(FontFamilies.Sans, 8f, FontStyle.Italic),
                    Visible = false
                };

                View = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 4,
                    Padding = new Padding(0),
                    Items =
                    {
                        new StackLayoutItem(topRow, expand: false),
                        new StackLayoutItem(_globalCaption, expand: false)
                    }
                };

                // Builds the empty card with only the add link before any Load.
                Rebuild();
            }

            /// <summary>
            /// Uses the same rules as the single-value field, but the result is a list of rows.
            /// Stored "3.5,3,3" gives three custom rows. An empty stored value with globals present
            /// gives the global rows in grey as Global, and differing values give no rows plus a
            /// "(varies)" line. The state is set before Rebuild so row colors match it. The bar is
            /// hidden afterwards because SetDirty is blocked while loading.
            /// </summary>
            public void Load(RhinoObject[] objects)
            {
                _lastObjects = objects ?? Array.Empty<RhinoObject>();
                _isLoading = true;

                if (_lastObjects.Length == 0)
                {
                    _draft = new List<string>();
                    SetState(FieldGlobalState.Custom);
                }
                else
                {
                    var distinct = _lastObjects
                        .Select(o => o.Attributes.GetUserStrings().Get(_userTextKey) ?? "")
                        .Distinct()
                        .ToList();
                    if (distinct.Count > 1)
                    {
                        _draft = new List<string>();
                        _lastLoadedRaw = "";
                        SetState(FieldGlobalState.Mixed);
                    }
                    else
                    {
                        var raw = distinct[0];
                        _lastLoadedRaw = raw;
                        if (!string.IsNullOrWhiteSpace(raw))
                        {
                            _draft = ParseRows(raw);
                            SetState(FieldGlobalState.Custom);
                        }
                        else
                        {
                            var global = _fetchGlobalRows?.Invoke();
                            // An empty global list is treated the same as having no global.
                            if (global != null && global.Count > 0)
                            {
                                _draft = new List<string>(global);
                                SetState(FieldGlobalState.Global);
                            }
                            else
                            {
                                _draft = new List<string>();
                                SetState(FieldGlobalState.Custom);
                            }
                        }
                    }
                }

                Rebuild();
                _bottomBar.Visible = false;
                _isLoading = false;
            }

            /// <summary>
            /// The reset glyph shows when objects differ or when custom rows exist; a custom
            /// section with no rows has nothing to reset. In Global the card turns grey and the
            /// caption appears under it. Invalidate repaints the changed fill.
            /// </summary>
            private void SetState(FieldGlobalState state)
            {
                _state = state;
                bool resetAvailable = state == FieldGlobalState.Mixed
                    || (state == FieldGlobalState.Custom && _draft.Count > 0);
                SetResetOnlyIndicator(_stateIndicator, resetAvailable);

                bool isGlobal = state == FieldGlobalState.Global;
                _card.FillColor = isGlobal ? GlobalFieldColor : Colors.White;
                _card.Invalidate();
                _globalCaption.Visible = isGlobal;
            }

            /// <summary>
            /// Called before each row edit, so editing rows shown from a global or mixed state
            /// turns them into a custom draft.
            /// </summary>
            private void PromoteToCustomIfNeeded()
            {
                if (_state == FieldGlobalState.Custom) return;
                SetState(FieldGlobalState.Custom);
            }

            private void ResetToGlobal()
            {
                _onApplied?.Invoke("");
                Load(_lastObjects);
            }

            /// <summary>
            /// Ignored during loads, so rebuilding rows can never show the bar.
            /// </summary>
            private void SetDirty(bool dirty)
            {
                if (_isLoading) return;
                _bottomBar.Visible = dirty;
            }

            /// <summary>
            /// With requirePositive, "0" and "-2" fail; an empty row fails too because "" does not
            /// parse.
            /// </summary>
            private bool IsRowValid(string raw)
            {
                var normalized = NormalizeDecimal(raw);
                return _requirePositive ? IsValidPositiveNumber(normalized) : IsValidNumber(normalized);
            }

            private bool AllValid() => _draft.All(IsRowValid);

            /// <summary>
            /// Returns without writing if any row is invalid, including an empty one. Rows are
            /// normalized and joined with commas: ["3,5", " 4 "] becomes "3.5,4". With no rows it
            /// writes "", which the reload shows as global when one exists. The reload replaces the
            /// draft with what the objects now hold and hides the bar.
            /// </summary>
            private void Apply()
            {
                if (!AllValid()) return;
                var joined = string.Join(",", _draft.Select(NormalizeDecimal));
                _onApplied?.Invoke(joined);
                Load(_lastObjects);
            }

            /// <summary>
            /// Recreates every row control from _draft. Each row's closures capture idx, a
            /// per-iteration copy of i, and removals rebuild so each idx and gutter label match the
            /// new positions. Typing changes _draft in place without a rebuild, so the box keeps
            /// focus.
            /// </summary>
            private void Rebuild()
            {
                var layout = new DynamicLayout
                {
                    Spacing = new Size(0, 4),
                    Padding = new Padding(12, 12, 12, 6)
                };

                // A mixed selection shows a "(varies)" line instead of rows, since its draft is
                // empty.
                if (_state == FieldGlobalState.Mixed)
                {
                    var variesGutter = new Panel { Width = 30 };
                    var variesLabel = new Label
                    {
                        Text = "(varies)",
                        TextColor = Colors.Gray,
                        Font = new Font(FontFamilies.Sans, 9f, FontStyle.Italic),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var variesRow = new TableLayout { Spacing = new Size(10, 0) };
                    variesRow.Rows.Add(new TableRow(
                        new TableCell(variesGutter, false),
                        new TableCell(variesLabel, false),
                        new TableCell(null, false),
                        new TableCell(null, true)));
                    layout.AddRow(variesRow);
                    layout.AddRow(RowDivider());
                }

                for (int i = 0; i < _draft.Count; i++)
                {
                    int idx = i;
                    bool isLast = (i == _draft.Count - 1);
                    // With prefix "F" and three floor rows the gutters read F1, F2, F3+; spacing
                    // rows read S1, S2 with no plus.
                    string suffix = _showPlusOnLastRow && isLast ? "+" : "";

                    var gutter = new Label
                    {
                        Text = $"{_rowPrefix}{i + 1}{suffix}",
                        Width = 30,
                        TextColor = Colors.Gray,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var tb = new TextBox { Text = _draft[i], Width = RowFieldWidth };
                    // TextChanged is attached after Text is set in the initializer, so creating a
                    // row does not mark the draft dirty.
                    ApplyRowColor(tb);
                    tb.TextChanged += (s, e) =>
                    {
                        if (_isLoading) return;
                        PromoteToCustomIfNeeded();
                        _draft[idx] = tb.Text;
                        ApplyRowColor(tb);
                        SetDirty(true);
                    };
                    // Enter only blurs; rows are written only through Apply.
                    tb.KeyDown += (s, e) =>
                    {
                        if (e.Key == Keys.Enter)
                        {
                            _blurActiveField?.Invoke();
                            e.Handled = true;
                        }
                    };

                    // × belongs to every row, including the last.
                    var removeBtn = new Label
                    {
                        Text = "×",
                        TextColor = BrandColor,
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = Cursors.Pointer
                    };
                    // Removing a row rebuilds immediately so the remaining rows renumber and
                    // rebind their indexes.
                    removeBtn.MouseDown += (s, e) =>
                    {
                        PromoteToCustomIfNeeded();
                        _draft.RemoveAt(idx);
                        SetDirty(true);
                        Rebuild();
                    };

                    var rowContent = new TableLayout { Spacing = new Size(10, 0) };
                    rowContent.Rows.Add(new TableRow(
                        new TableCell(gutter, false),
                        new TableCell(tb, false),
                        new TableCell(removeBtn, false),
                        new TableCell(null, true)));
                    layout.AddRow(rowContent);
                    layout.AddRow(RowDivider());
                }

                var addLink = new Label
                {
                    Text = _addLabel,
                    TextColor = BrandColor,
                    Cursor = Cursors.Pointer
                };
                // The new empty row marks the draft dirty, and Apply stays blocked until it holds
                // a valid number.
                addLink.MouseDown += (s, e) =>
                {
                    PromoteToCustomIfNeeded();
                    _draft.Add("");
                    SetDirty(true);
                    Rebuild();
                };
                var addRow = new TableLayout { Spacing = new Size(10, 0) };
                addRow.Rows.Add(new TableRow(
                    new TableCell(new Panel { Width = 30 }, false),
                    new TableCell(addLink, false),
                    new TableCell(null, false),
                    new TableCell(null, true)));
                layout.AddRow(addRow);

                _rowsHost.Content = layout;
            }

            private static Control RowDivider()
            {
                return new Panel { BackgroundColor = Color.FromArgb(224, 224, 224), Height = 1 };
            }

            /// <summary>
            /// Global rows are grey. A blank row stays white even though Apply rejects it, and
            /// other text turns red when invalid. IsRowValid normalizes the raw text itself.
            /// </summary>
            private void ApplyRowColor(TextBox tb)
            {
                if (_state == FieldGlobalState.Global)
                {
                    tb.BackgroundColor = GlobalFieldColor;
                    return;
                }
                var raw = tb.Text;
                if (string.IsNullOrWhiteSpace(NormalizeDecimal(raw)))
                {
                    tb.BackgroundColor = Colors.White;
                    return;
                }
                tb.BackgroundColor = IsRowValid(raw) ? Colors.White : InvalidFieldColor;
            }
        }

        /// <summary>
        /// NumberStyles.Float with the invariant culture accepts a sign, a dot decimal point, an
        /// exponent and surrounding whitespace, but no group separators. So "1e3" and "-2" pass
        /// while "1,5" fails, which is why callers normalize first.
        /// </summary>
        private static bool IsValidNumber(string normalized)
        {
            return double.TryParse(normalized,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out _);
        }

        /// <summary>
        /// Same parse as IsValidNumber, but also requires value &gt; 0: "0" and "-1" fail.
        /// </summary>
        private static bool IsValidPositiveNumber(string normalized)
        {
            return double.TryParse(normalized,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value)
                && value > 0;
        }

        /// <summary>
        /// Splits a stored list on commas and trims each entry. Empty entries are kept, so "3,,4"
        /// gives three rows with an empty middle one.
        /// </summary>
        private static List<string> ParseRows(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
            return raw.Split(',').Select(s => s.Trim()).ToList();
        }

        private void CommitFloorStack(string value)
        {
            CommitField("FloorStack", value);
        }

        private void CommitSpacing(string value)
        {
            CommitField("Spacing", value);
        }

        /// <summary>
        /// Null becomes "", then the text is trimmed and every comma becomes a dot: " 2,5 " gives
        /// "2.5".
        /// </summary>
        private static string NormalizeDecimal(string s) => (s ?? "").Trim().Replace(',', '.');

        /// <summary>
        /// Blank reads as false. bool.TryParse accepts "true" and "false" in any case, "1" is true,
        /// "0" is false, "yes" in any case is true, and anything else is false.
        /// </summary>
        private static bool ParseBool(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (bool.TryParse(s, out var b)) return b;
            if (s == "1") return true;
            if (s == "0") return false;
            return s.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Grasshopper objects whose nickname starts with "." or "#" are the candidates for
        /// globals.
        /// </summary>
        private static IEnumerable<IGH_DocumentObject> GlobalCandidates(GH_Document ghDoc) =>
            ghDoc.Objects.Where(o => o.NickName != null &&
                (o.NickName.StartsWith(".") || o.NickName.StartsWith("#")));

        /// <summary>
        /// A panel yields its text and a number slider its current value as a string; other object
        /// types yield null.
        /// </summary>
        private static string ExtractDisplayValue(IGH_DocumentObject obj) => obj switch
        {
            GH_Panel p => p.UserText,
            GH_NumberSlider s => s.CurrentValue.ToString(),
            _ => null
        };

        /// <summary>
        /// Strips leading dots, hashes and whitespace and compares case-insensitively, so "#header
        /// height" matches "Header Height". The first matching candidate wins even if its type
        /// yields null. Returns null when no Grasshopper document is active.
        /// </summary>
        private static string TryGetGlobalSingleValue(string cleanName)
        {
            var ghDoc = Grasshopper.Instances.ActiveDocument;
            if (ghDoc == null) return null;

            var match = GlobalCandidates(ghDoc)
                .FirstOrDefault(o => o.NickName
                    .TrimStart(new char[] { '.', '#' })
                    .Trim()
                    .Equals(cleanName, StringComparison.OrdinalIgnoreCase));
            if (match == null) return null;

            return ExtractDisplayValue(match);
        }

        /// <summary>
        /// Collects every candidate whose cleaned nickname starts with the prefix plus "_"; for
        /// "Spacing", ".Spacing_1" and "#spacing_b" both match. Values are ordered by ascending
        /// canvas pivot Y, so row order follows vertical placement. Returns null, not an empty
        /// list, when there is no document or no values, which callers read as no global.
        /// </summary>
        private static List<string> TryGetGlobalSeriesValues(string prefix)
        {
            var ghDoc = Grasshopper.Instances.ActiveDocument;
            if (ghDoc == null) return null;

            string withUnderscore = prefix + "_";
            var values = GlobalCandidates(ghDoc)
                .Where(o => o.NickName
                    .TrimStart(new char[] { '.', '#' })
                    .Trim()
                    .StartsWith(withUnderscore, StringComparison.OrdinalIgnoreCase))
                .OrderBy(o => o.Attributes.Pivot.Y)
                .Select(ExtractDisplayValue)
                .Where(v => v != null)
                .ToList();

            return values.Count > 0 ? values : null;
        }

        /// <summary>
        /// Sets the state indicator label for the given field state. `hasCustomValue` only
        /// matters for the Custom state: when true, a ↺ reset button is shown; when false,
        /// the field is already at its reset state and the indicator stays empty.
        /// </summary>
        private static void SetGlobalStateLabel(Label label, FieldGlobalState state, bool hasCustomValue)
        {
            // Mixed always offers reset because the objects hold values. Global has no click
            // action, so its cursor and tooltip are cleared.
            switch (state)
            {
                case FieldGlobalState.Global:
                    label.Text = "using global";
                    label.TextColor = UsingGlobalTextColor;
                    label.Font = new Font(FontFamilies.Sans, 8f, FontStyle.Italic);
                    label.Cursor = Cursors.Default;
                    label.ToolTip = "";
                    break;
                case FieldGlobalState.Mixed:
                    label.Text = "↺";
                    label.TextColor = BrandColor;
                    label.Font = Fonts.Sans(12f);
                    label.Cursor = Cursors.Pointer;
                    label.ToolTip = "Reset to global";
                    break;
                case FieldGlobalState.Custom:
                    if (hasCustomValue)
                    {
                        label.Text = "↺";
                        label.TextColor = BrandColor;
                        label.Font = Fonts.Sans(12f);
                        label.Cursor = Cursors.Pointer;
                        label.ToolTip = "Reset to global";
                    }
                    else
                    {
                        label.Text = "";
                        label.Cursor = Cursors.Default;
                        label.ToolTip = "";
                    }
                    break;
            }
        }

        /// <summary>
        /// Used by the stack sections, whose "using global" text is a separate caption, so this
        /// label only ever shows the reset glyph or nothing.
        /// </summary>
        private static void SetResetOnlyIndicator(Label label, bool showReset)
        {
            if (showReset)
            {
                label.Text = "↺";
                label.TextColor = BrandColor;
                label.Font = Fonts.Sans(12f);
                label.Cursor = Cursors.Pointer;
                label.ToolTip = "Reset to global";
            }
            else
            {
                label.Text = "";
                label.Cursor = Cursors.Default;
                label.ToolTip = "";
            }
        }
    }
}
