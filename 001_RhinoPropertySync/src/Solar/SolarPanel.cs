/*
 * Hosts a dockable Rhino panel that runs a solar irradiation analysis on the glazing of the active
 * model and shows the results. RunAnalysis first checks the inputs and builds the scene on the UI
 * thread. It then runs the sky and ray work on a background task under a fresh cancellation token,
 * and its continuation hands the result back to the UI thread. ShowPeriod reads the shared state
 * (_result, _scene, _currentPeriod, _currentPeriodDays) to fill the table and the viewport
 * conduit, and it runs again whenever solar settings change. Hiding or closing the panel cancels
 * the run, unsubscribes and clears the display.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Facet.Solar;
using Facet.Solar.Analysis;
using Facet.Solar.Sky;
using Facet.Solar.Weather;
using Rhino;
using Rhino.UI;
using Rhino.UI.Controls;
using Grasshopper;
using Grasshopper.Kernel;

namespace RhinoPropertySync.Solar
{
    [Guid("B7E2D4A9-6C31-4F58-9A0E-2D7C5E3B1A64")]
    public class SolarPanel : Panel, IPanel
    {
        /// <summary>
        /// One static scheme instance is shared by every run, so the cached full sky and the
        /// single-day vector are built on the same sky subdivision.
        /// </summary>
        static readonly TregenzaScheme Scheme = new TregenzaScheme();

        readonly TextBox _epwBox = new TextBox();
        /// <summary>
        /// The value becomes AnalysisSettings.GridSize, which is used both to mesh the scene and by
        /// the analysis.
        /// </summary>
        readonly NumericStepper _gridSize = new NumericStepper { MinValue = 0.1, MaxValue = 10, DecimalPlaces = 2, Value = 0.75, Width = 70 };
        /// <summary>
        /// Passed unchanged as the north rotation in degrees, within -180 to 180.
        /// </summary>
        readonly NumericStepper _north = new NumericStepper { MinValue = -180, MaxValue = 180, DecimalPlaces = 1, Value = 0, Width = 70 };
        readonly DropDown _period = new DropDown { Width = 110 };
        /// <summary>
        /// Shown only while the Custom period (index 1) is selected.
        /// </summary>
        readonly MonthPicker _monthPicker = new MonthPicker { Visible = false };
        /// <summary>
        /// The default of June 21 in the current year is also the fallback used when the picker has
        /// no value.
        /// </summary>
        readonly DateTimePicker _datePicker = new DateTimePicker
        {
            Mode = DateTimePickerMode.Date,
            Width = 120,
            Value = new DateTime(DateTime.Now.Year, 6, 21),
        };
        /// <summary>
        /// Assigned later in the constructor, after the selection handler that toggles it is
        /// attached.
        /// </summary>
        StackLayout _dateRow;
        /// <summary>
        /// Kept when no weather file can be read; a value of zero or above counts as the northern
        /// hemisphere for the date presets.
        /// </summary>
        double _epwLatitude = 45;

        string _currentPeriod = "Annual";   // period on screen
        int _currentPeriodDays = 365;       // day count of the period on screen (unit conversion)
        string _dateLabel = "";             // "Jun 21" for Date periods; legend fallback is the period name
        readonly Button _run = new Button { Text = "Run analysis" };
        readonly Button _stop = new Button { Text = "Stop", Enabled = false };
        readonly Button _settings = new Button { Text = "⚙", Width = 30, ToolTip = "Solar analysis settings" };
        readonly ThinBar _progress = new ThinBar();
        readonly Label _status = new Label { Text = "Pick a weather file and run." };
        readonly GridView _grid = new GridView { Height = 220 };
        readonly ObservableCollection<SurfaceRow> _rows = new ObservableCollection<SurfaceRow>();
        readonly SolarResultConduit _conduit = new SolarResultConduit();

        /// <summary>
        /// Replaced on each run; Stop and Shutdown only request cancellation through it.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// _result and _scene are both written on the UI thread, and ShowPeriod does nothing until
        /// both are set.
        /// </summary>
        SolarAnalysisResult _result;
        SolarScene _scene;

        public static Guid PanelId => typeof(SolarPanel).GUID;

        public SolarPanel()
        {
            // Restores the last used weather path and reads its latitude, so the solstice presets
            // pick the right hemisphere straight away.
            _epwBox.Text = FacetSettings.LastEpwPath ?? "";
            UpdateEpwLatitude();

            _period.Items.Add("Annual");
            _period.Items.Add("Custom");
            _period.Items.Add("Single date");
            _period.SelectedIndex = 0;
            // Item order 0 Annual, 1 Custom, 2 Single date must match the index checks in
            // RunAnalysis. The initial index is set before this handler is attached, so the
            // handler never runs while _dateRow is still null.
            _period.SelectedIndexChanged += (s, e) => { _monthPicker.Visible = _period.SelectedIndex == 1; _dateRow.Visible = _period.SelectedIndex == 2; };

            // Only requests cancellation; the buttons are reset by the task continuation once the
            // run actually ends.
            _stop.Click += (s, e) => { _cts?.Cancel(); _status.Text = "Stopping…"; };

            // The kind codes 0 summer solstice, 1 winter solstice and 2 equinox are the cases
            // handled in SetPresetDate.
            Button preset(string text, int kind) { var b = new Button { Text = text }; b.Click += (s, e) => SetPresetDate(kind); return b; }
            _dateRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Visible = false,
                Items =
                {
                    _datePicker,
                    preset("Summer solstice", 0),
                    preset("Winter solstice", 1),
                    preset("Equinox", 2),
                }
            };

            _settings.Click += (s, e) => FacetSettingsWindow.ShowOrActivate("Solar Analysis");
            // The constructor subscribes as well, and PanelShown removes before adding so the
            // handler is never attached twice.
            FacetSettings.SolarSettingsChanged += OnSolarSettingsChanged;

            var browse = new Button { Text = "…", Width = 32 };
            browse.Click += (s, e) =>
            {
                var dlg = new OpenFileDialog { Title = "Weather file (.epw)" };
                dlg.Filters.Add(new FileFilter("EnergyPlus Weather", ".epw"));
                // Opens the dialog in the folder of the current path whenever that folder exists.
                if (Directory.Exists(Path.GetDirectoryName(_epwBox.Text ?? ""))) dlg.Directory = new Uri(Path.GetDirectoryName(_epwBox.Text));
                if (dlg.ShowDialog(this) == DialogResult.Ok) { _epwBox.Text = dlg.FileName; UpdateEpwLatitude(); }
            };

            _run.Click += (s, e) => RunAnalysis();

            // Because the grid is bound to the observable collection, ShowPeriod refreshes the
            // table just by clearing and refilling _rows.
            _grid.DataStore = _rows;
            // Every column shows strings that SurfaceRow already holds preformatted.
            _grid.Columns.Add(Col("Surface", r => r.Id, 150));
            _grid.Columns.Add(Col("Area m²", r => r.Area, 70));
            _grid.Columns.Add(Col("Mean kWh/m²", r => r.Mean, 95));
            _grid.Columns.Add(Col("kWh/m²·day", r => r.Daily, 90));
            _grid.Columns.Add(Col("Incident kWh", r => r.Incident, 95));
            _grid.Columns.Add(Col("Exposure", r => r.Exposure, 70));

            var weatherRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, VerticalContentAlignment = VerticalAlignment.Center };
            weatherRow.Items.Add(new Label { Text = "Weather (.epw)", VerticalAlignment = VerticalAlignment.Center });
            weatherRow.Items.Add(new StackLayoutItem(_epwBox, expand: true));
            weatherRow.Items.Add(browse);

            var layout = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(6, 6) };
            layout.Add(weatherRow, xscale: true);
            layout.Add(Row(
                new Label { Text = "Grid size (m)", VerticalAlignment = VerticalAlignment.Center }, _gridSize,
                new Label { Text = "North°", VerticalAlignment = VerticalAlignment.Center }, _north,
                new Label { Text = "Period", VerticalAlignment = VerticalAlignment.Center }, _period));
            layout.Add(_monthPicker, xscale: true);
            layout.Add(_dateRow, xscale: true);
            layout.Add(Row(_run, _stop, _settings));
            layout.Add(_progress, xscale: true);
            layout.Add(_status);
            // Only the grid scales vertically, so it takes whatever height is left.
            layout.Add(_grid, yscale: true, xscale: true);
            Content = layout;
        }

        static GridColumn Col(string header, Func<SurfaceRow, string> get, int width)
            => new GridColumn { HeaderText = header, Width = width, DataCell = new TextBoxCell { Binding = Binding.Delegate(get) } };
        static StackLayout Row(params Control[] items)
        { var s = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, VerticalContentAlignment = VerticalAlignment.Center }; foreach (var it in items) s.Items.Add(it); return s; }

        /// <summary>
        /// Strips whitespace and surrounding quotes, as in a pasted path, then reads the file only
        /// up to its first LOCATION line and takes comma field index 6 as the latitude. For
        /// example, "LOCATION,a,b,c,d,e,51.5,..." gives 51.5. A missing file, a short line, a
        /// failed parse or an IO exception all leave the previous latitude in place.
        /// </summary>
        void UpdateEpwLatitude()
        {
            try
            {
                var path = (_epwBox.Text ?? "").Trim().Trim('"');
                if (!File.Exists(path))
                {
                    return;
                }

                foreach (var line in File.ReadLines(path))
                {
                    if (line.StartsWith("LOCATION", StringComparison.OrdinalIgnoreCase))
                    {
                        var fields = line.Split(',');
                        if (fields.Length > 6 && double.TryParse(fields[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
                            _epwLatitude = lat;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-reads the latitude so the presets follow the path currently in the box. Summer means
        /// June 21 in the north and December 21 in the south, and winter is the reverse, so a
        /// latitude of -33.9 with kind 0 gives December 21. The equinox preset is always March 20.
        /// </summary>
        void SetPresetDate(int kind)
        {
            UpdateEpwLatitude();
            bool north = _epwLatitude >= 0;
            int month, day;
            if (kind == 2) { month = 3; day = 20; }
            else if (kind == 0) { month = north ? 6 : 12; day = 21; }
            else { month = north ? 12 : 6; day = 21; }
            _datePicker.Value = new DateTime(DateTime.Now.Year, month, day);
        }

        /// <summary>
        /// Checks the inputs and builds the scene synchronously, then launches the background
        /// analysis. Any early return leaves the previous result and display untouched.
        /// </summary>
        void RunAnalysis()
        {
            string epw = (_epwBox.Text ?? "").Trim().Trim('"');
            if (!File.Exists(epw)) { _status.Text = "Weather file not found."; return; }
            // The path is remembered only once the file is known to exist.
            FacetSettings.LastEpwPath = epw;

            var rhinoDoc = RhinoDoc.ActiveDoc;
            var ghDoc = Instances.ActiveDocument;
            // Only the Rhino document is required here; the Grasshopper document is passed on to
            // BuildScene as it is.
            if (rhinoDoc == null) { _status.Text = "No active Rhino document."; return; }

            var settings = new AnalysisSettings { GridSize = _gridSize.Value, Albedo = FacetSettings.SolarAlbedo };
            double northDeg = _north.Value;
            // The internal name "Date" differs from the list text "Single date". This name is also
            // the key used to look up the period in the result.
            string periodName = _period.SelectedIndex == 1 ? "Custom" : _period.SelectedIndex == 2 ? "Date" : "Annual";
            // Month indices are zero-based, 0 to 11, as MonthPicker returns them.
            int[] customMonths = periodName == "Custom" ? _monthPicker.SelectedMonths : null;
            if (periodName == "Custom" && (customMonths == null || customMonths.Length == 0)) { _status.Text = "Select at least one month."; return; }
            int dateMonth = 6, dateDay = 21;
            if (periodName == "Date")
            {
                var dv = _datePicker.Value ?? new DateTime(DateTime.Now.Year, 6, 21);
                dateMonth = dv.Month; dateDay = dv.Day;
                // Set only for Date runs; other periods use their own name in the legend.
                _dateLabel = dv.ToString("MMM d", CultureInfo.InvariantCulture);
            }
            // The day count divides the mean to give the per-day column and scales the colour
            // range: 1 for a single date, the summed month lengths for Custom, and 365 for Annual.
            int periodDays = periodName == "Date" ? 1 : periodName == "Custom" ? SkyVectorSet.DaysIn(customMonths) : 365;

            // Build geometry on the UI thread (RhinoCommon not thread-safe).
            var warnings = new List<AnalysisWarning>();
            var scene = SolarGeometryBridge.BuildScene(ghDoc, rhinoDoc, settings.GridSize, warnings);
            // Scene warnings go to the Rhino command line and do not stop the run.
            foreach (var w in warnings) RhinoApp.WriteLine("FacetSolar: " + w.Message);
            if (!scene.HasGlass) { _status.Text = "No glazing surfaces found on the active facade."; return; }
            _scene = scene;

            // Cancels any run still in progress before its token source is replaced.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _run.Enabled = false; _stop.Enabled = true;
            _progress.SetValue(0);
            _status.Text = "Running…";

            // Progress is reported from the worker thread, so each value is marshalled to the UI
            // thread before it touches the bar.
            var progress = new ActionProgress(f => RhinoApp.InvokeOnUiThread(() => { _progress.SetValue(f); }));

            // Passing the token lets a run cancelled before it starts end as Canceled, and the
            // continuation checks for that status.
            Task.Run(() =>
            {
                // Sky cache build is CPU-heavy; do it off the UI thread too.
                string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Facet", "skycache");
                var full = Facet.Solar.Weather.EpwSkyCache.GetOrBuild(epw, Scheme, cacheDir);
                // A day vector is built only for a single date; other periods pass null.
                PeriodVector dayVec = null;
                if (periodName == "Date")
                {
                    var weather = EpwParser.ParseFile(epw);
                    dayVec = Facet.Solar.Sky.SkyVectorBuilder.BuildDay(weather, Scheme, dateMonth, dateDay);
                }

                // The request names exactly one period, and customMonths is null unless the period
                // is Custom.
                var request = new SolarAnalysisRequest(scene.Surfaces, scene.Occluders, full, Scheme, northDeg, settings,
                    new[] { periodName }, customMonths, dayVec);
                var rays = new RhinoMeshRayEngine();
                // Cancellation inside the run can come back as a result with Canceled set rather
                // than as a cancelled task, so the continuation checks both.
                return SolarAnalysis.Run(request, rays, progress, token);
            }, token).ContinueWith(t =>
            {
                // The continuation runs whatever the outcome and moves all control and state
                // updates to the UI thread.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    _run.Enabled = true; _stop.Enabled = false; _progress.SetValue(0);
                    // Fault and cancellation are tested before t.Result is read, and the ||
                    // short-circuits, because reading Result on a faulted or cancelled task
                    // throws.
                    if (t.IsFaulted) { _status.Text = "Failed: " + (t.Exception?.GetBaseException().Message ?? "error"); return; }
                    if (t.Status == TaskStatus.Canceled || t.Result.Canceled) { _status.Text = "Stopped."; return; }

                    // Panel state changes only on success, so a failed or stopped run keeps the
                    // previous table and display.
                    _result = t.Result;
                    _currentPeriod = periodName;
                    _currentPeriodDays = periodDays;
                    ShowPeriod();
                    int n = _result.Get(periodName)?.Surfaces.Count ?? 0;
                    _status.Text = $"{n} pane(s), {_result.Grid.Count} sensors in {_result.Timings.TotalMs:0} ms"
                                   + (_result.Warnings.Count > 0 ? $" — {_result.Warnings.Count} warning(s)" : "");
                });
            });
        }

        /// <summary>
        /// Builds the table and the viewport display from the stored result for the current period,
        /// and returns quietly when that period is absent.
        /// </summary>
        void ShowPeriod()
        {
            if (_result == null || _scene == null) return;
            string name = _currentPeriod;
            var pr = _result.Get(name);
            if (pr == null) return;

            // Clamped to at least 1 so the per-day division never divides by zero.
            double days = Math.Max(1, _currentPeriodDays);
            _rows.Clear();
            // Rows are sorted by descending mean. The conduit arrays below stay in result order.
            foreach (var s in pr.Surfaces.OrderByDescending(s => s.MeanIrradiation))
                _rows.Add(new SurfaceRow
                {
                    Id = s.SurfaceId,
                    Area = s.AreaSqm.ToString("0.00", CultureInfo.InvariantCulture),
                    Mean = s.MeanIrradiation.ToString("0", CultureInfo.InvariantCulture),
                    Daily = (s.MeanIrradiation / days).ToString("0.0", CultureInfo.InvariantCulture),
                    Incident = s.IncidentEnergy.ToString("0", CultureInfo.InvariantCulture),
                    Exposure = s.ExposureFactor.ToString("0.00", CultureInfo.InvariantCulture),
                });

            var grid = _result.Grid;
            int n = pr.Surfaces.Count;
            var perSurface = new double[n];
            // The colour range is scaled from 1000 per year by the period length. Annual gives
            // 1000, a 31-day Custom period about 84.9, and a single date about 2.74. Anything
            // below 100 gets one decimal in the labels.
            double canvasMax = 1000.0 * days / 365.0;
            string labelFmt = canvasMax < 100 ? "0.0" : "0";   // below 100: show decimals
            var labels = new string[n];
            for (int i = 0; i < n; i++) { perSurface[i] = pr.Surfaces[i].MeanIrradiation; labels[i] = perSurface[i].ToString(labelFmt, CultureInfo.InvariantCulture); }
            // Read on every call, so toggling the setting takes effect through the
            // settings-changed refresh.
            bool localView = FacetSettings.SolarColorLocal;
            // For example "Jun 21 irradiation" for a date run, or "Annual irradiation".
            string legendTitle = (name == "Date" ? _dateLabel : name) + " irradiation";
            _conduit.SetResult(_scene.DisplayMeshes, grid, pr.SensorValues, perSurface, localView, _scene.UnitsToMeters,
                legendTitle, _scene.LabelAnchors, labels, _scene.OccluderMesh, canvasMax);
            _conduit.Enabled = true;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Refreshes on the UI thread: it redraws with the stored result if one exists, otherwise
        /// it just redraws the views.
        /// </summary>
        void OnSolarSettingsChanged() => RhinoApp.InvokeOnUiThread(() =>
        {
            if (_result != null) ShowPeriod();
            else RhinoDoc.ActiveDoc?.Views.Redraw();
        });

        /// <summary>
        /// Shown again after a hide or close, the panel subscribes again; the removal first keeps
        /// it subscribed once.
        /// </summary>
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            FacetSettings.SolarSettingsChanged -= OnSolarSettingsChanged;
            FacetSettings.SolarSettingsChanged += OnSolarSettingsChanged;
        }
        /// <summary>
        /// Hiding and closing share one teardown.
        /// </summary>
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) => Shutdown();
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument) => Shutdown();

        /// <summary>
        /// Cancels the run and clears the display but keeps _result and _scene, so the next
        /// ShowPeriod call can restore the display without a rerun.
        /// </summary>
        void Shutdown()
        {
            FacetSettings.SolarSettingsChanged -= OnSolarSettingsChanged;
            _cts?.Cancel();
            _conduit.Enabled = false;
            _conduit.Clear();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Holds one table row, with every value stored as an invariant-culture string ready to
        /// show.
        /// </summary>
        sealed class SurfaceRow
        {
            public string Id { get; set; }
            public string Area { get; set; }
            public string Daily { get; set; }
            public string Mean { get; set; }
            public string Incident { get; set; }
            public string Exposure { get; set; }
        }

        /// <summary>Sky-period picker: J F M A M J J A S O N D — all selected by default, click to toggle.</summary>
        sealed class MonthPicker : Drawable
        {
            const string Letters = "JFMAMJJASOND";
            /// <summary>
            /// Indexed by zero-based month; all twelve start selected.
            /// </summary>
            readonly bool[] _sel = new bool[12];

            public MonthPicker()
            {
                Height = 42;
                for (int i = 0; i < 12; i++) _sel[i] = true;
            }

            /// <summary>
            /// Returns the selected indices in ascending order, or an empty array when none are
            /// selected, which RunAnalysis rejects.
            /// </summary>
            public int[] SelectedMonths
            {
                get { var l = new List<int>(); for (int i = 0; i < 12; i++) if (_sel[i]) l.Add(i); return l.ToArray(); }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                float w = Width;
                if (w <= 0) return;
                // Each month gets a twelfth of the width. Its box side is the cell width minus 6,
                // capped at 16, so a width of 240 gives 20-pixel cells with 14-pixel boxes under
                // the letters.
                float cell = w / 12f;
                float sz = Math.Min(cell - 6, 16);
                float y = 18;
                var pen = new Pen(Color.FromArgb(120, 120, 120, 255), 1);
                var fill = new SolidBrush(Color.FromArgb(200, 60, 50, 255));
                var labelColor = Color.FromArgb(90, 90, 90, 255);
                var font = new Font(FontFamilies.Sans, 8);
                for (int i = 0; i < 12; i++)
                {
                    float cx = i * cell + cell / 2;
                    string lab = Letters[i].ToString();
                    var size = e.Graphics.MeasureString(font, lab);
                    e.Graphics.DrawText(font, labelColor, cx - size.Width / 2, 2, lab);
                    var r = new RectangleF(cx - sz / 2, y, sz, sz);
                    if (_sel[i]) e.Graphics.FillRectangle(fill, r);
                    e.Graphics.DrawRectangle(pen, r);
                }
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                float cell = Width / 12f;
                if (cell > 0)
                {
                    // The column comes from X divided by the cell width, so with a width of 240 a
                    // click at x = 45 toggles index 2, March.
                    int i = (int)(e.Location.X / cell);
                    if (i >= 0 && i < 12) { _sel[i] = !_sel[i]; Invalidate(); }
                }
                base.OnMouseDown(e);
            }
        }

        /// <summary>Thin determinate progress bar.</summary>
        sealed class ThinBar : Drawable
        {
            double _v;

            public ThinBar() { Height = 4; }

            /// <summary>
            /// Clamps to the range 0 to 1, so 1.3 draws as full and a negative value as empty.
            /// </summary>
            public void SetValue(double v) { _v = v < 0 ? 0 : v > 1 ? 1 : v; Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                float w = Width, h = Height;
                e.Graphics.FillRectangle(Color.FromArgb(210, 210, 210, 255), 0, 0, w, h);
                // The filled part is the width times the fraction, drawn over a grey track.
                if (_v > 0)
                    e.Graphics.FillRectangle(Color.FromArgb(70, 130, 180, 255), 0, 0, w * (float)_v, h);
            }
        }

        /// <summary>
        /// Calls the delegate synchronously on the reporting thread, unlike Progress&lt;T&gt;,
        /// which posts through a captured synchronization context.
        /// </summary>
        sealed class ActionProgress : IProgress<double>
        {
            readonly Action<double> _action;
            public ActionProgress(Action<double> action) { _action = action; }
            public void Report(double value) => _action(value);
        }
    }
}
