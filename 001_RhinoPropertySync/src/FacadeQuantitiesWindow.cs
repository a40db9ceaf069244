/*
 * Builds and shows a single Eto window that lists the model's evaluated facade elements as a
 * grouped, read-only grid, with a button that copies the same rows to the clipboard as
 * tab-separated text. ShowOrActivate closes any window already open and creates a new one. The
 * constructor calls BuildRows once; that method walks model.Evaluate(), sorts each element into a
 * category list, then adds group headers, reference quantities and a total row. The grid's
 * DataStore and CopyForExcel read the same row list, so the grid and the clipboard carry identical
 * strings. Position and size come from plugin settings at construction and are written back
 * whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPropertySync
{
    /// <summary>
    /// Scrollable, closeable table of the facade's quantities — one row per evaluated element,
    /// grouped by category, with cost, embodied carbon and notes.
    /// "Copy for Excel" puts the same table on the clipboard as TSV.
    /// </summary>
    public class FacadeQuantitiesWindow : Form
    {
        /// <summary>
        /// Holds the window that is currently open. ShowOrActivate replaces it, and the Closed
        /// handler clears it only while it still points at the window being closed.
        /// </summary>
        private static FacadeQuantitiesWindow _instance;

        // Reference bar length for cut-length rounding.
        private const double StandardBarLengthM = 6.0;

        /// <summary>Close any open quantities window, then show a fresh one for this model.</summary>
        internal static void ShowOrActivate(FacadeDataModel model)
        {
            if (_instance != null)
            {
                // Errors from closing the old window are swallowed, so a broken previous window
                // cannot stop a new one from opening.
                try
                {
                    _instance.Close();
                }
                catch
                {
                }

                _instance = null;
            }

            // A new window is created rather than the old one being reactivated, so the rows are
            // always rebuilt from the model's current state.
            _instance = new FacadeQuantitiesWindow(model);
            _instance.Show();
            _instance.BringToFront();
        }

        /// <summary>
        /// Built once, in the constructor. The rows are plain strings, so later changes to the
        /// model show up only after ShowOrActivate is called again.
        /// </summary>
        private readonly List<Row> _rows;
        private readonly string _currency;

        private FacadeQuantitiesWindow(FacadeDataModel model)
        {
            Title = "Facade Quantities";
            ClientSize = new Size(1060, 460);
            MinimumSize = new Size(640, 320);
            Resizable = true;
            Owner = Rhino.UI.RhinoEtoApp.MainWindow;
            Rhino.UI.EtoExtensions.UseRhinoStyle(this);
            var qWinIcon = LoadWindowIcon();
            if (qWinIcon != null) Icon = qWinIcon;

            // This must be set before the columns are built, because the Cost header on the line
            // below it reads the currency.
            _currency = model.Currency;
            _rows = BuildRows(model);

            var grid = new GridView { DataStore = _rows, ShowHeader = true, GridLines = GridLines.Horizontal };
            grid.Columns.Add(Column("Element", 170, r => r.Element));
            grid.Columns.Add(Column("Material", 230, r => r.Material));
            grid.Columns.Add(Column("Quantity", 90, r => r.Quantity));
            grid.Columns.Add(Column("Unit", 50, r => r.Unit));
            grid.Columns.Add(Column("Count", 60, r => r.Count));
            grid.Columns.Add(Column("Cost (" + _currency + ")", 100, r => r.Cost));
            grid.Columns.Add(Column("CO2 (kg)", 90, r => r.Co2));
            grid.Columns.Add(Column("Notes", 230, r => r.Notes));

            // Group-header and total rows render in bold — pure presentation, the
            // TSV the Copy button puts on the clipboard still carries the plain label.
            var boldFont = new Font(FontFamilies.Sans, 8.5f, FontStyle.Bold);
            grid.CellFormatting += (s, e) =>
            {
                // Only group headers and the TOTAL row have Bold set.
                if (e.Item is Row rowItem && rowItem.Bold) e.Font = boldFont;
            };

            var copyButton = new Button { Text = "Copy for Excel", Width = 130 };
            copyButton.Click += (s, e) => CopyForExcel();

            var layout = new TableLayout
            {
                Padding = new Padding(12),
                Spacing = new Size(10, 0)
            };
            // The grid cell scales horizontally and the button cell does not. PinToTop keeps the
            // button at the top of its column instead of centring it.
            layout.Rows.Add(new TableRow(new TableCell(grid, true), new TableCell(copyButton.PinToTop(), false)));
            Content = layout;

            // Restore the last window position and size.
            var savedSize = LoadSavedSize();
            // The saved size overrides the 1060×460 default. LoadSavedSize clamps it to
            // MinimumSize, so MinimumSize has to be assigned before this call.
            if (savedSize.HasValue) ClientSize = savedSize.Value;
            var saved = LoadSavedLocation();
            // A saved location is used only if it lies on a connected screen. Otherwise the
            // default placement stays.
            if (saved.HasValue) Location = saved.Value;
            LocationChanged += (s, e) => SaveLocation();
            SizeChanged += (s, e) => SaveSize();
            Closed += (s, e) =>
            {
                SaveLocation();
                // The ReferenceEquals check stops a window that has already been replaced from
                // clearing the newer window's reference when it closes.
                if (ReferenceEquals(_instance, this)) _instance = null;
            };
        }

        /// <summary>
        /// Creates a non-editable text column whose cells read one string property of Row through
        /// the getter.
        /// </summary>
        private static GridColumn Column(string header, int width, Func<Row, string> getter)
        {
            return new GridColumn
            {
                HeaderText = header,
                Width = width,
                Editable = false,
                DataCell = new TextBoxCell { Binding = Binding.Delegate(getter) }
            };
        }

        /// <summary>
        /// Grouped table: ASSEMBLIES, GLAZING, CLADDING & MATERIALS, LINEAR MEMBERS (length and
        /// piece or bar count), MASSIVE, OTHER, and a REFERENCE group (the model's non-element
        /// quantities and the glazing percentage), then a total row when any cost or carbon is known.
        /// A missing cost shows "excluded" when the element carries a warning.
        /// </summary>
        private static List<Row> BuildRows(FacadeDataModel model)
        {
            var assemblies = new List<Row>();
            var glazing = new List<Row>();
            var material = new List<Row>();
            var linear = new List<Row>();
            var massive = new List<Row>();
            var other = new List<Row>();

            double totalCost = 0;
            double totalCo2 = 0;
            bool anyCost = false;
            bool anyCo2 = false;

            foreach (var e in model.Evaluate())
            {
                // A known cost is rounded to whole units with thousands separators, so 12345.6
                // becomes "12,346". A missing cost shows "excluded" if the element has a warning
                // and is blank otherwise.
                string costText = e.Cost.HasValue ? e.Cost.Value.ToString("#,0") : (e.Warning != null ? "excluded" : "");
                string co2Text = e.Co2.HasValue ? e.Co2.Value.ToString("#,0") : "";
                // Only known values are summed. anyCost and anyCo2 let the total row show a blank
                // instead of a misleading 0.
                if (e.Cost.HasValue) { totalCost += e.Cost.Value; anyCost = true; }
                if (e.Co2.HasValue) { totalCo2 += e.Co2.Value; anyCo2 = true; }

                // Is null when the element has no material, and such elements fall through to the
                // OTHER group.
                string cat = e.Material?.ResolvedCategory();
                var r = new Row
                {
                    Element = e.Element.Name,
                    Material = e.Element.Material ?? "",
                    Cost = costText,
                    Co2 = co2Text,
                    Count = "",
                    Notes = ""
                };

                if (cat == "profile")
                {
                    // One length per element; falls back to the box-derived length only when
                    // there's no measured member length.
                    r.Quantity = e.Element.LengthM?.ToString("#,0.#") ?? e.Element.BoxLengthM?.ToString("#,0.#") ?? "—";
                    r.Unit = (e.Element.LengthM ?? e.Element.BoxLengthM).HasValue ? "m" : "";
                    var cuts = new List<string>();
                    bool approximate = e.Element.LengthM == null;
                    if (approximate && (e.Element.LengthM ?? e.Element.BoxLengthM).HasValue) cuts.Add("length approximate");
                    // Count = modelled pieces, or the number of standard bars when a piece is
                    // longer than one bar.
                    int pieces = e.Element.Count;
                    const double bar = StandardBarLengthM;
                    // Bar counting applies only when the average piece is longer than one bar. For
                    // example, 14 m over 2 pieces gives 7 m per piece, which is more than 6, so
                    // Count = ceil(14/6) = 3 with the note "counted as 6 m bars (2 modeled
                    // pieces)". For 10 m over 2 pieces, Count is "2". When pieces is 0, the branch
                    // is skipped and Count is "0".
                    if ((e.Element.LengthM ?? e.Element.BoxLengthM) is double len && pieces > 0 && len / pieces > bar)
                    {
                        // The 1e-9 keeps an exact multiple such as 12/6 from rounding up to 3
                        // because of floating-point error.
                        r.Count = ((int)Math.Ceiling(len / bar - 1e-9)).ToString();
                        cuts.Add($"counted as {bar:0} m bars ({pieces} modeled piece{(pieces == 1 ? "" : "s")})");
                    }
                    else
                    {
                        r.Count = pieces.ToString();
                    }
                    // Joined with a middle dot. Notes are empty when no notes were collected.
                    r.Notes = string.Join(" · ", cuts);
                    linear.Add(r);
                    // Skips the area/volume handling below, which applies only to non-profile
                    // categories.
                    continue;
                }

                r.Quantity = e.Quantity?.ToString("#,0.#") ?? "—";
                // The unit is m³ for massive and m² for the other named categories. The default
                // branch replaces it with the unit from the element's basis.
                r.Unit = e.Quantity != null ? (cat == "massive" ? "m³" : "m²") : "";
                switch (cat)
                {
                    case "assembly": assemblies.Add(r); continue;
                    case "glazing": glazing.Add(r); continue;
                    case "material": material.Add(r); continue;
                    case "massive": massive.Add(r); continue;        // taken separately
                    default: r.Unit = e.Quantity != null ? UnitOf(e.Basis) : ""; other.Add(r); continue;
                }
            }

            var rows = new List<Row>();
            // Adds a bold header row and then the group's rows. An empty group is left out
            // entirely, header included.
            void AddGroup(string title, List<Row> group)
            {
                if (group.Count == 0) return;
                rows.Add(new Row { Element = title, Material = "", Quantity = "", Unit = "", Count = "", Cost = "", Co2 = "", Notes = "", Bold = true });
                rows.AddRange(group);
            }
            // This sequence fixes the order of the groups in the grid and in the clipboard text.
            AddGroup("ASSEMBLIES", assemblies);
            AddGroup("GLAZING", glazing);
            AddGroup("CLADDING & MATERIALS", material);
            AddGroup("LINEAR MEMBERS", linear);
            AddGroup("MASSIVE", massive);
            AddGroup("OTHER", other);

            // Non-element quantities from the model, plus the glazing percentage.
            var refRows = new List<Row>();
            foreach (var kv in model.Quantities)
                refRows.Add(new Row { Element = FacadeDataModel.DisplayQuantityName(kv.Key), Material = "",
                    Quantity = kv.Value.ToString("#,0.#"),
                    Unit = kv.Key.EndsWith("area", StringComparison.OrdinalIgnoreCase) ? "m²" : kv.Key.EndsWith("volume", StringComparison.OrdinalIgnoreCase) ? "m³" : "",
                    Count = "", Cost = "", Co2 = "" });
            if (model.TryGetGlazingPercent(out double gPct))
                refRows.Add(new Row { Element = "Glazing", Material = "", Quantity = gPct.ToString("0.#"), Unit = "%", Count = "", Cost = "", Co2 = "" });
            // REFERENCE comes after all element groups and does not count toward the total row.
            AddGroup("REFERENCE", refRows);

            // The total row goes last, outside any group. It is added only when at least one cost
            // or carbon value was known.
            if (anyCost || anyCo2)
            {
                rows.Add(new Row
                {
                    Element = "TOTAL",
                    Material = "",
                    Quantity = "",
                    Unit = "",
                    Count = "",
                    Cost = anyCost ? totalCost.ToString("#,0") : "",
                    Co2 = anyCo2 ? totalCo2.ToString("#,0") : "",
                    Bold = true
                });
            }
            return rows;
        }

        /// <summary>
        /// Maps "m" to m and "m3" to m³. Any other basis, including null, gets m².
        /// </summary>
        internal static string UnitOf(string basis)
        {
            switch (basis)
            {
                case "m": return "m";
                case "m3": return "m³";
                default: return "m²";
            }
        }

        private void CopyForExcel()
        {
            var sb = new StringBuilder();
            // The header repeats the grid's column titles in the same order, so pasted columns
            // line up.
            sb.AppendLine(string.Join("\t", new[] { "Element", "Material", "Quantity", "Unit", "Count", "Cost (" + _currency + ")", "CO2 (kg)", "Notes" }));
            foreach (var r in _rows)
                sb.AppendLine(string.Join("\t", new[] { r.Element, r.Material, r.Quantity, r.Unit, r.Count, r.Cost, r.Co2, r.Notes }));
            var clip = new Clipboard();
            clip.Text = sb.ToString();
        }

        private static Point? LoadSavedLocation()
        {
            try
            {
                var settings = Facet.FacetPlugin.Instance?.Settings;
                if (settings == null) return null;
                // int.MinValue serves as the "never saved" sentinel. A point that was saved but is
                // now off every screen is discarded.
                int x = settings.GetInteger("FacetQuantitiesX", int.MinValue);
                int y = settings.GetInteger("FacetQuantitiesY", int.MinValue);
                if (x != int.MinValue && y != int.MinValue && GalleryWindow.IsOnAnyScreen(new Point(x, y)))
                    return new Point(x, y);
            }
            catch
            {
            }

            return null;
        }

        private void SaveLocation()
        {
            try
            {
                var settings = Facet.FacetPlugin.Instance?.Settings;
                if (settings == null) return;
                // Runs on every LocationChanged event and once more on close, so the last position
                // is kept even if close-time events differ.
                settings.SetInteger("FacetQuantitiesX", Location.X);
                settings.SetInteger("FacetQuantitiesY", Location.Y);
            }
            catch
            {
            }
        }

        private Size? LoadSavedSize()
        {
            try
            {
                var settings = Facet.FacetPlugin.Instance?.Settings;
                if (settings == null) return null;
                int w = settings.GetInteger("FacetQuantitiesW", int.MinValue);
                int h = settings.GetInteger("FacetQuantitiesH", int.MinValue);
                // Clamped up to the minimum, so a saved 500×200 is restored as 640×320.
                if (w != int.MinValue && h != int.MinValue)
                    return new Size(Math.Max(w, MinimumSize.Width), Math.Max(h, MinimumSize.Height));
            }
            catch
            {
            }

            return null;
        }

        private void SaveSize()
        {
            try
            {
                var settings = Facet.FacetPlugin.Instance?.Settings;
                if (settings == null) return;
                // Saves ClientSize rather than the outer size, matching the ClientSize that
                // LoadSavedSize restores.
                settings.SetInteger("FacetQuantitiesW", ClientSize.Width);
                settings.SetInteger("FacetQuantitiesH", ClientSize.Height);
            }
            catch
            {
            }
        }

        private static Icon _cachedWindowIcon;
        private static Icon LoadWindowIcon()
        {
            // The icon is cached across windows. If the resource is missing, the cache stays null
            // and each new window looks it up again.
            if (_cachedWindowIcon != null) return _cachedWindowIcon;
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream("Facet.Facet_Icon  32x32.ico"))
                {
                    if (s != null) _cachedWindowIcon = new Icon(s);
                }
            }
            catch
            {
                _cachedWindowIcon = null;
            }
            return _cachedWindowIcon;
        }

        /// <summary>
        /// Holds the display strings for one grid line. Bold marks group-header and total rows, and
        /// it affects only the grid's font, not the copied text.
        /// </summary>
        private sealed class Row
        {
            public string Element { get; set; }
            public string Material { get; set; }
            public string Quantity { get; set; }
            public string Unit { get; set; }
            public string Count { get; set; }
            public string Cost { get; set; }
            public string Co2 { get; set; }
            public string Notes { get; set; }
            public bool Bold { get; set; }
        }
    }
}
