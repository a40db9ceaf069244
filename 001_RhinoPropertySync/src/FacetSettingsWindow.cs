/*
 * Builds a single non-resizable settings window with a tab rail on the left and a content area on
 * the right that swaps between four panes built once in the constructor. The General and Solar
 * Analysis panes write straight into FacetSettings as their controls change. The License pane
 * fetches license details on a worker thread and posts the result back to the UI thread. The Goals
 * pane edits threshold values held in the parsed rates file; those are read once when the window
 * is built and written back only from the Closing handler, and only when a parsed value differs
 * from the stored one. A static field keeps at most one window, and opening again closes the
 * current one first, which also saves its thresholds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino.UI;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Single Facet settings window: a small tab list (General / Solar Analysis / Goals / License)
    /// and the selected pane on the right.
    /// </summary>
    public class FacetSettingsWindow : Form
    {
        /// <summary>
        /// Holds the one window that ShowOrActivate manages; the Closed handler clears it only if
        /// it still points at the window being closed, so a replacement window is not lost.
        /// </summary>
        private static FacetSettingsWindow _instance;

        // Goal thresholds on the Goals tab.
        private JObject _ratesRoot;
        /// <summary>
        /// Null until BuildGoalsPane creates them, and they stay null when the rates file failed to
        /// load; SaveThresholds relies on that to skip.
        /// </summary>
        private TextBox _glazingGreenLow, _glazingGreenHigh, _glazingYellowLow, _glazingYellowHigh;
        private TextBox _co2Green, _co2Red, _uGreen, _uRed;
        private Label _co2YellowLabel, _uYellowLabel;      // derived yellow range, recomputed on edit

        /// <summary>
        /// Dot colours for the three status bands shown above each metric on the Goals tab.
        /// </summary>
        private static readonly Color StatusGreen  = Color.FromArgb(0x5F, 0xA8, 0x6A);
        private static readonly Color StatusYellow = Color.FromArgb(0xD9, 0xB4, 0x4A);
        private static readonly Color StatusRed    = Color.FromArgb(0xC8, 0x4A, 0x3F);

        internal static void ShowOrActivate() => ShowOrActivate(tab: "General");

        internal static void ShowOrActivate(string tab)
        {
            // Closing the existing window runs its Closing handler, so its pending threshold edits
            // are saved before the new window reads the rates file again.
            if (_instance != null)
            {
                try { _instance.Close(); } catch { }
                _instance = null;               // any other open tab's window replaces the old one
            }
            _instance = new FacetSettingsWindow();
            _instance.Show();
            _instance.BringToFront();
            // The constructor already selected General; this switches to the requested tab once
            // the window is shown. A name that matches no tab shows the General pane with no rail
            // row marked as selected.
            _instance.SelectTab(tab);
        }

        /// <summary>
        /// The rail host is rebuilt on each tab change; the content host only swaps between the
        /// prebuilt panes.
        /// </summary>
        private readonly Panel _railHost, _contentHost;
        private string _selectedTab = "General";
        /// <summary>
        /// Built once in the constructor and reused, so unsaved edits in a pane survive switching
        /// tabs.
        /// </summary>
        private Control _generalPane, _solarPane, _goalsPane, _licensePane;

        // License pane state
        private Panel _licInfoHost;       // holds either an error label or the key/value grid
        private Button _billingButton;    // "Manage Billing…" — revealed for a non-trial license

        private FacetSettingsWindow()
        {
            Title = "Facet Settings";
            ClientSize = new Size(640, 420);
            Resizable = false;
            Owner = RhinoEtoApp.MainWindow;
            this.UseRhinoStyle();
            BackgroundColor = Colors.White;

            Icon winIcon = LoadWindowIcon();
            if (winIcon != null) Icon = winIcon;

            // Touch the shared rate library before reading its file.
            var rateManager = FacadeRateLibrary.LibraryStamp;
            // Any read or parse failure leaves _ratesRoot null; the Goals pane then shows a hint
            // instead of editors, and SaveThresholds does nothing.
            try { _ratesRoot = JObject.Parse(File.ReadAllText(FacadeRateLibrary.RatesFilePath)); } catch { _ratesRoot = null; }

            // Panes are built before the hosts exist; BuildLicensePane already starts a license
            // refresh here, which needs only its own _licInfoHost and _billingButton.
            _generalPane = BuildGeneralPane();
            _solarPane = BuildSolarPane();
            _goalsPane = BuildGoalsPane();
            _licensePane = BuildLicensePane();

            _railHost = new Panel { BackgroundColor = FacetUiStyle.RailBackgroundColor, Width = 160 };
            _contentHost = new Panel { BackgroundColor = Colors.White };

            var root = new TableLayout();
            root.Rows.Add(new TableRow(
                new TableCell(_railHost, false),
                new TableCell(_contentHost, true)));
            Content = root;

            // Needs both hosts assigned first, since SelectTab fills their Content.
            SelectTab("General");

            CenterOnScreen();            // dialog opens centred on the primary screen
            Closing += (s, e) => SaveThresholds();   // pick up edits even on a hard window close
            // Clears the static slot only when it still refers to this window, so an old window
            // closing after a replacement was stored leaves the replacement registered.
            Closed += (s, e) => { if (ReferenceEquals(_instance, this)) _instance = null; };
        }

        private void CenterOnScreen()
        {
            try
            {
                // A null PrimaryScreen gives no work area and the window keeps its default
                // position; any exception is swallowed with the same result.
                RectangleF? area = Screen.PrimaryScreen?.WorkingArea;
                if (!area.HasValue) return;
                RectangleF workArea = area.Value;
                // Centres the client size in the work area: a 1920×1040 area at the origin with
                // the 640×420 client gives a location of (640, 310).
                Location = new Point(
                    (int)(workArea.X + (workArea.Width - ClientSize.Width) / 2f),
                    (int)(workArea.Y + (workArea.Height - ClientSize.Height) / 2f));
            }
            catch { }
        }

        // ---------- tab list ----------

        private void SelectTab(string name)
        {
            // The rail is recreated on every call so that only the current TabRow is drawn as
            // selected; each row's callback calls back into this method.
            _selectedTab = name;

            var rail = new DynamicLayout { Padding = new Padding(0, 14, 0, 14), Spacing = new Size(0, 2) };
            rail.AddRow(FacetUiStyle.TabRow("General",        _selectedTab == "General",        () => SelectTab("General")));
            rail.AddRow(FacetUiStyle.TabRow("Solar Analysis", _selectedTab == "Solar Analysis", () => SelectTab("Solar Analysis")));
            rail.AddRow(FacetUiStyle.TabRow("Goals",          _selectedTab == "Goals",          () => SelectTab("Goals")));
            rail.AddRow(FacetUiStyle.TabRow("License",        _selectedTab == "License",        () => SelectTab("License")));
            rail.Add(null, true);
            _railHost.Content = rail;

            // Unknown names fall through to the General pane.
            _contentHost.Content = _selectedTab == "Solar Analysis" ? _solarPane
                : _selectedTab == "Goals" ? _goalsPane
                : _selectedTab == "License" ? _licensePane
                : _generalPane;
        }

        // ---------- panes ----------

        private static Label SectionHeader(string text)
        {
            return new Label
            {
                Text = text,
                TextColor = Color.FromArgb(0x20, 0x20, 0x20),
                Font = new Font(FontFamilies.Sans, 10f, FontStyle.Bold),
            };
        }

        private static DynamicLayout Pane()
        {
            // Shared padding and spacing for every pane layout.
            return new DynamicLayout { Padding = new Padding(24, 18, 24, 18), Spacing = new Size(10, 10) };
        }

        private Control BuildGeneralPane()
        {
            var p = Pane();
            p.AddRow(SectionHeader("General"));

            var colorCheck = new CheckBox
            {
                Text = "Apply the material's default color when an element's material changes",
                Checked = FacetSettings.ApplyMaterialColor,
            };
            // An indeterminate (null) checkbox state is stored as true.
            colorCheck.CheckedChanged += (s, e) => FacetSettings.ApplyMaterialColor = colorCheck.Checked ?? true;
            p.AddRow(colorCheck);

            p.AddRow(new Panel { Height = 12 });
            p.AddRow(Caption("Facet toolbar"));
            var restoreButton = new Button { Text = "Restore Facet Toolbar", MinimumSize = new Size(170, 0) };
            restoreButton.Click += (s, e) => { FacetToolbar.Restore(true); };
            p.AddRow(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Items = { restoreButton },
            });
            p.AddRow(Hint("Reopens the Facet toolbar if it was closed or is missing. Your own button edits are kept."));

            p.Add(null, true);
            return p;
        }

        private Control BuildSolarPane()
        {
            var p = Pane();
            p.AddRow(SectionHeader("Solar Analysis"));

            p.AddRow(Caption("Colour mode"));
            var colorMode = new DropDown { Width = 200 };
            colorMode.Items.Add("Local (per sample)");
            colorMode.Items.Add("Average (per surface)");
            // Index 0 maps to SolarColorLocal true; any other index, including -1 for no
            // selection, maps to false.
            colorMode.SelectedIndex = FacetSettings.SolarColorLocal ? 0 : 1;
            colorMode.SelectedIndexChanged += (s, e) => FacetSettings.SolarColorLocal = colorMode.SelectedIndex == 0;
            p.AddRow(colorMode);
            p.AddRow(Hint("Local shows within-surface shading gradients; Average fills each surface with its mean."));

            p.AddRow(Caption("Ground albedo"));
            // Stepper limits keep the stored albedo within 0-1 in steps of 0.05, shown with two
            // decimals.
            var albedo = new NumericStepper
            {
                MinValue = 0, MaxValue = 1, DecimalPlaces = 2, Increment = 0.05,
                Value = FacetSettings.SolarAlbedo,
                Width = 80,
            };
            albedo.ValueChanged += (s, e) => FacetSettings.SolarAlbedo = albedo.Value;
            p.AddRow(albedo);
            p.AddRow(Hint("Ground reflectance 0-1: ~0.2 typical, ~0.6 snow, ~0.1 dark asphalt."));

            var points = new CheckBox { Text = "Show sample points and mesh", Checked = FacetSettings.SolarSamplePoints };
            // Unlike the other checkboxes here, a null state is stored as false.
            points.CheckedChanged += (s, e) => FacetSettings.SolarSamplePoints = points.Checked == true;
            p.AddRow(points);

            var labels = new CheckBox { Text = "Show per-surface value labels", Checked = FacetSettings.SolarLabels };
            // A null state is stored as true, as for the occlusion option below.
            labels.CheckedChanged += (s, e) => FacetSettings.SolarLabels = labels.Checked ?? true;
            p.AddRow(labels);

            var labelsOccluded = new CheckBox { Text = "Hide labels behind geometry", Checked = FacetSettings.SolarLabelsOccluded };
            labelsOccluded.CheckedChanged += (s, e) => FacetSettings.SolarLabelsOccluded = labelsOccluded.Checked ?? true;
            p.AddRow(labelsOccluded);
            p.AddRow(Hint("On: a label only shows when its surface is visible from the camera. Off: labels always draw on top."));

            p.Add(null, true);
            return p;
        }

        /// <summary>Judgement thresholds on the Goals tab. Values live in the "thresholds" object
        /// of the material library's rates file and are read/written here. Changes are committed
        /// when this window closes.</summary>
        private Control BuildGoalsPane()
        {
            var p = Pane();
            p.AddRow(SectionHeader("Goals"));

            // Without a parsed rates file the threshold boxes are never created, so SaveThresholds
            // returns early for this window.
            if (_ratesRoot == null)
            {
                p.AddRow(Hint("rates.json could not be read - fix or reset the material library to edit the goal ranges."));
                p.Add(null, true);
                return p;
            }

            // A missing or non-object thresholds entry gives null, and every NumberBox then shows
            // its fallback value.
            var t = _ratesRoot["thresholds"] as JObject;
            _glazingGreenLow = NumberBox(t, "glazingGreenLow", 0);
            _glazingGreenHigh = NumberBox(t, "glazingGreenHigh", 40);
            _glazingYellowLow = NumberBox(t, "glazingYellowLow", 0);
            _glazingYellowHigh = NumberBox(t, "glazingYellowHigh", 60);
            _co2Green = NumberBox(t, "co2Green", 100);
            _co2Red = NumberBox(t, "co2Red", 200);
            _uGreen = NumberBox(t, "uGreen", 1.0);
            _uRed = NumberBox(t, "uRed", 1.6);

            // CO2 and U-value have only two stored cut points; the yellow band is whatever lies
            // between them, shown read-only and kept in step with the two boxes.
            _co2YellowLabel = DerivedRangeLabel(_co2Green, _co2Red);
            _uYellowLabel = DerivedRangeLabel(_uGreen, _uRed);

            p.AddRow(MetricBlock("CO2 (kg/m²)",
                Inline(Word("below"), _co2Green),            // green below the green band
                _co2YellowLabel,
                Inline(Word("above"), _co2Red)));             // red above the red cut
            p.AddRow(MetricBlock("U-Value (W/m²K)",
                Inline(Word("below"), _uGreen), _uYellowLabel, Inline(Word("above"), _uRed)));
            // Glazing stores all four band edges, so both the green and the yellow ranges are
            // editable.
            p.AddRow(MetricBlock("Glazing (%)",
                Inline(_glazingGreenLow, Word("–"), _glazingGreenHigh),
                Inline(_glazingYellowLow, Word("–"), _glazingYellowHigh),
                Word("outside yellow")));                     // glazing's red is whatever's left

            p.AddRow(Hint("Glazing is a target range: green inside the green band, yellow inside the wider yellow band, red outside it. Stored with the material library (rates.json), so an exported library shares office goals. Saved when this window closes."));
            p.Add(null, true);
            return p;
        }

        private Control BuildLicensePane()
        {
            var p = Pane();

            // Header row with the refresh button.
            var refresh = new LinkButton
            {
                Text = "⟳",
                Font = new Font(FontFamilies.Sans, 12f, FontStyle.None),
                ToolTip = "Refresh license info",
            };
            // Re-queries the server on demand; each click starts a new background request.
            refresh.Click += (s, e) => RefreshLicensePane();

            var headerRow = new TableLayout();
            headerRow.Rows.Add(new TableRow(
                new TableCell(SectionHeader("License"), true),
                new TableCell(refresh, false)));
            p.AddRow(headerRow);

            _licInfoHost = new Panel();
            p.AddRow(_licInfoHost);

            // Hidden by default; RefreshLicensePane shows it only after a server reply for a
            // license whose source is not the in-app trial.
            _billingButton = new Button { Text = "Manage Billing…", MinimumSize = new Size(150, 0), Visible = false };
            _billingButton.Click += (s, e) =>
            {
                // Reads the key at click time, so a key entered after the pane was built is used;
                // with no key nothing opens.
                string currentKey = LicenseManager.Instance.CurrentOrCachedKey;
                if (string.IsNullOrEmpty(currentKey)) return;
                GalleryWindow.OpenInSystemBrowser(new Uri(FacetGalleryConfig.BillingPortalUrl(currentKey)));
            };

            var enterKey = new Button { Text = "Enter Different Key…", MinimumSize = new Size(170, 0) };
            enterKey.Click += (s, e) =>
            {
                // Errors from the license prompt are swallowed, and the pane is refreshed either
                // way to show whichever key is now current.
                try { LicenseManager.Instance.PromptForNewLicense(); }
                catch { }
                RefreshLicensePane();
            };

            p.AddRow(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items = { _billingButton, enterKey },
            });

            p.Add(null, true);

            // Runs while the pane is still being built, before the window is shown; the network
            // result arrives later through AsyncInvoke.
            RefreshLicensePane();   // populate from the license server
            return p;
        }

        // Two-column key/value grid for the license info.
        private Control LicenseInfoGrid(params (string key, string value)[] rows)
        {
            // Each row puts a caption-styled key in a fixed-width column and the value in a column
            // that takes the remaining width.
            var grid = new TableLayout { Spacing = new Size(18, 6) };
            foreach (var (key, val) in rows)
            {
                grid.Rows.Add(new TableRow(
                    new TableCell(Caption(key), false),
                    new TableCell(new Label { Text = val, TextColor = Color.FromArgb(0x20, 0x20, 0x20) }, true)));
            }
            return grid;
        }

        // Loads license info over the network off the UI thread and fills the pane;
        // reveals the Manage Billing button for a non-trial license.
        private void RefreshLicensePane()
        {
            // Guards calls made before BuildLicensePane created the host.
            if (_licInfoHost == null) return;

            string key = null;
            // A failure while reading the key is treated as having no key.
            try { key = LicenseManager.Instance.CurrentOrCachedKey; } catch { }

            if (string.IsNullOrEmpty(key))
            {
                _billingButton.Visible = false;
                _licInfoHost.Content = LicenseInfoGrid(
                    ("Status", "No license on this machine"),
                    ("License key", "—  (start a free trial from the gallery, or enter a key)"));
                return;
            }

            // Hidden while loading so that state from an earlier refresh is not shown.
            _billingButton.Visible = false;   // resolved once the server tells us
            _licInfoHost.Content = new Label { Text = "Loading…", TextColor = Color.FromArgb(0x9A, 0x92, 0x8C) };

            var client = new KeygenClient();
            // The request runs on a thread-pool thread so the UI stays responsive;
            // ConfigureAwait(false) keeps the continuation off the UI context.
            System.Threading.Tasks.Task.Run(async () =>
            {
                KeygenClient.LicenseInfo info;
                try { info = await client.GetLicenseInfoAsync(key).ConfigureAwait(false); }
                catch { info = new KeygenClient.LicenseInfo(); }

                // Eto controls must be changed on the UI thread, so results are posted back here.
                // When several refreshes overlap, whichever finishes last sets the pane.
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    if (_licInfoHost == null) return;

                    if (!info.ConnectionOk)
                    {
                        _licInfoHost.Content = LicenseInfoGrid(
                            ("Status", "Could not reach the license server"),
                            ("License key", MaskKey(key)));
                        return;
                    }

                    // The source decides the trial wording, the trial fallbacks and whether
                    // billing is offered; the comparison ignores case.
                    bool isTrial = string.Equals(info.Source, "in-app-trial", StringComparison.OrdinalIgnoreCase);
                    // Status reads Active when the license is valid; otherwise an EXPIRED code
                    // gives Trial expired or Expired, and any other code is shown in brackets
                    // after Not valid.
                    var rows = new List<(string, string)>
                    {
                        ("Status", info.Valid
                            ? "Active"
                            : (info.Code == "EXPIRED" ? (isTrial ? "Trial expired" : "Expired") : "Not valid (" + info.Code + ")")),
                        ("Plan", !string.IsNullOrEmpty(info.Product) ? info.Product : (isTrial ? "Free trial" : "—")),
                        ("Seats", !string.IsNullOrEmpty(info.Seats) ? info.Seats : (isTrial ? "1" : "—")),
                        ("Licensed to", !string.IsNullOrEmpty(info.Email) ? info.Email : "—"),
                    };
                    if (info.ExpiryUtc.HasValue)
                    {
                        // Fractional days remaining are rounded up: 1.5 days shows "2 days left",
                        // and 0.4 days shows "1 day left" because the plural needs more than one
                        // day. Zero or less shows expired. The date uses the current culture's
                        // month names.
                        double days = (info.ExpiryUtc.Value - DateTime.UtcNow).TotalDays;
                        rows.Add((isTrial ? "Trial ends" : "Expires", days > 0
                            ? info.ExpiryUtc.Value.ToString("d MMM yyyy") + $"  ({Math.Ceiling(days):0} day{(days > 1.0 ? "s" : "")} left)"
                            : info.ExpiryUtc.Value.ToString("d MMM yyyy") + "  (expired)"));
                    }
                    rows.Add(("License key", MaskKey(key)));

                    _licInfoHost.Content = LicenseInfoGrid(rows.ToArray());
                    // Billing is shown for any non-trial source once the server was reached,
                    // whether or not the license is valid.
                    _billingButton.Visible = !isTrial;
                });
            });
        }

        // Shows the first 6 and last 4 chars of a key: enough to identify it on this machine
        // without exposing the whole secret when a support screenshot is shared.
        private static string MaskKey(string key)
        {
            // A null or empty key shows as a dash.
            if (string.IsNullOrEmpty(key)) return "—";
            // Keys longer than 12 characters keep 6 leading and 4 trailing characters around an
            // ellipsis, so a 20-character key shows 10 of them; keys of 12 or fewer appear in
            // full.
            return key.Length > 12 ? key.Substring(0, 6) + "…" + key.Substring(key.Length - 4) : key;
        }

        /// <summary>Band flow: caption row above one row holding the three bands side by side
        /// (green / yellow / red, small status dots), with each band's range directly under its
        /// dot.</summary>
        private static Control MetricBlock(string title, Control green, Control yellow, Control red)
        {
            // The fourth, scaling empty cell in each row absorbs extra width, so the three band
            // columns stay packed to the left and line up between the dot row and the range row.
            var bands = new TableLayout { Spacing = new Size(26, 5) };
            bands.Rows.Add(new TableRow(                      // status dots + band names
                new TableCell(DotHeader(StatusGreen, "Green")),
                new TableCell(DotHeader(StatusYellow, "Yellow")),
                new TableCell(DotHeader(StatusRed, "Red")),
                new TableCell(new Panel(), true)));
            bands.Rows.Add(new TableRow(                      // the editable ranges under them
                new TableCell(green),
                new TableCell(yellow),
                new TableCell(red),
                new TableCell(new Panel(), true)));

            var block = new DynamicLayout { Spacing = new Size(0, 5) };
            block.AddRow(new Label { Text = title, TextColor = Color.FromArgb(0x55, 0x55, 0x55), Font = new Font(FontFamilies.Sans, 9f, FontStyle.Bold) });
            block.AddRow(bands);
            return block;
        }

        /// <summary>
        /// A small coloured bullet followed by the band name in capitals.
        /// </summary>
        private static Control DotHeader(Color color, string text) => new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new Label { Text = "●", TextColor = color, Font = new Font(FontFamilies.Sans, 8f, FontStyle.None) },
                new Label { Text = text.ToUpperInvariant(), TextColor = Color.FromArgb(0x9A, 0x92, 0x8C),
                            Font = new Font(FontFamilies.Sans, 7f, FontStyle.Bold) },
            }
        };

        /// <summary>Read-only "X – Y" readout for the derived yellow band, refreshed from the two
        /// boundary boxes' live text.</summary>
        private static Label DerivedRangeLabel(TextBox green, TextBox red)
        {
            Label lbl = new Label
            {
                TextColor = Color.FromArgb(64, 64, 64),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Joins the trimmed text of both boxes, so green 100 and red 200 read "100 – 200"; the
            // text is shown as typed, not parsed or validated.
            void Refresh() { lbl.Text = (green.Text ?? "").Trim() + " – " + (red.Text ?? "").Trim(); }
            green.TextChanged += (s, e) => Refresh();
            red.TextChanged += (s, e) => Refresh();
            // Runs once so the label is filled before either box is edited.
            Refresh();
            return lbl;
        }

        private static Control Inline(params Control[] items)
        {
            var stack = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5, VerticalContentAlignment = VerticalAlignment.Center };
            foreach (var i in items) stack.Items.Add(i);
            return stack;
        }

        private static Label Word(string text) => new Label
        {
            Text = text,
            TextColor = Color.FromArgb(64, 64, 64),
            VerticalAlignment = VerticalAlignment.Center,
        };

        private static TextBox NumberBox(JObject thresholds, string key, double fallback)
        {
            double v = fallback;
            // The cast throws for a token that is not numeric, and v then keeps the fallback; a
            // missing key or a null thresholds object also yields the fallback.
            try { v = (double?)thresholds?[key] ?? fallback; } catch { }
            // Invariant culture with up to three decimals: 1.6 shows as "1.6", 100 as "100" and
            // 0.12345 as "0.123".
            return new TextBox { Text = v.ToString("0.###", CultureInfo.InvariantCulture), Width = 52 };
        }

        /// <summary>Writes the three goal ranges back into rates.json. No-op when unchanged.</summary>
        private void SaveThresholds()
        {
            // Nothing to save when the rates file was unreadable or the Goals boxes were never
            // created.
            if (_ratesRoot == null || _co2Green == null) return;
            // A missing or non-object thresholds entry is replaced with a new empty object before
            // values are written.
            if (!(_ratesRoot["thresholds"] is JObject t))
            {
                t = new JObject();
                _ratesRoot["thresholds"] = t;
            }

            bool dirty = false;
            void Commit(string key, TextBox box)
            {
                if (box == null) return;
                // Commas become dots before an invariant parse, so "1,5" is read as 1.5; text that
                // still fails to parse, including an empty box, leaves the stored value untouched.
                var raw = (box.Text ?? "").Trim().Replace(',', '.');
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return;
                double? cur = null;
                // A missing or non-numeric stored value leaves cur null, which counts as a change.
                try { cur = (double?)t[key]; } catch { }
                // Differences up to 1e-9 are treated as equal, so a value left unchanged does not
                // trigger a rewrite.
                if (!cur.HasValue || Math.Abs(cur.Value - v) > 1e-9)
                {
                    t[key] = v;
                    dirty = true;
                }
            }
            Commit("glazingGreenLow", _glazingGreenLow);
            Commit("glazingGreenHigh", _glazingGreenHigh);
            Commit("glazingYellowLow", _glazingYellowLow);
            Commit("glazingYellowHigh", _glazingYellowHigh);
            Commit("co2Green", _co2Green);
            Commit("co2Red", _co2Red);
            Commit("uGreen", _uGreen);
            Commit("uRed", _uRed);
            // The file is rewritten only when at least one threshold changed.
            if (!dirty) return;

            try
            {
                // Writes back the whole document as read when the window opened, with the updated
                // thresholds; a write failure is reported on the command line and not rethrown.
                File.WriteAllText(FacadeRateLibrary.RatesFilePath, _ratesRoot.ToString(Newtonsoft.Json.Formatting.Indented));
                Rhino.RhinoApp.WriteLine("Facet: goal ranges saved - the dashboard dots update automatically.");
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Facet: the goal ranges could not be saved (" + ex.Message + ").");
            }
        }

        private static Label Caption(string text)
        {
            // Small bold grey capitals, used for field captions and for the keys in the license
            // grid.
            return new Label
            {
                Text = text.ToUpperInvariant(),
                TextColor = Color.FromArgb(0x9A, 0x92, 0x8C),
                Font = new Font(FontFamilies.Sans, 7f, FontStyle.Bold),
            };
        }

        private static Control Hint(string text)
        {
            // Word-wrapped grey text for explanations under controls.
            return new Label
            {
                Text = text,
                TextColor = Color.FromArgb(0x9A, 0x92, 0x8C),
                Font = new Font(FontFamilies.Sans, 8f, FontStyle.None),
                Wrap = WrapMode.Word,
            };
        }

        // Loads the Facet icon from the embedded ico resource once per session.
        private static Icon LoadWindowIcon()
        {
            // A cached icon is returned directly; a missing resource leaves the cache null, so
            // later calls try the lookup again.
            if (_cachedWindowIcon != null) return _cachedWindowIcon;
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream("Facet.Facet_Icon  32x32.ico"))
                {
                    if (stream != null) _cachedWindowIcon = new Icon(stream);
                }
            }
            catch
            {
                _cachedWindowIcon = null;
            }
            return _cachedWindowIcon;
        }

        /// <summary>
        /// Shared by every window created in the session.
        /// </summary>
        private static Icon _cachedWindowIcon;
    }
}
