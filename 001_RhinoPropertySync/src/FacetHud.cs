/*
 * Draws a small card in the top-right corner of the active Rhino viewport that shows a facade name
 * and three values (glazing, CO₂, U-value), each with an optional coloured status dot, and hides
 * the card when its close glyph is clicked. Refresh reads the active Grasshopper document, parses
 * its facade data and caches display strings and status codes in static fields. The conduit only
 * reads those fields while drawing. Enable refreshes before switching on the conduit and the mouse
 * callback. The draw pass records the close-button rectangle that the mouse callback then
 * hit-tests.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using GH = Grasshopper;

namespace RhinoPropertySync
{
    internal static class FacetHud
    {
        /// <summary>
        /// Layout sizes in logical pixels; each is multiplied by the viewport scale before use.
        /// </summary>
        private const int CardWidth = 240;
        private const int Pad = 14;
        private const int RowHeight = 26;
        private const int TitleHeight = 38;
        private const string FontFace = "Segoe UI";
        private const string ValueDash = "—";

        /// <summary>
        /// Paints the card from FacetHud's static fields and keeps no state of its own.
        /// </summary>
        private sealed class HudConduit : DisplayConduit
        {
            protected override void DrawForeground(DrawEventArgs e)
            {
                // Exceptions are caught and ignored, so a drawing failure does not propagate out
                // of the draw pass.
                try
                {
                    var vp = e.RhinoDoc?.Views.ActiveView?.ActiveViewport;
                    // Only the active view's viewport gets the card; every other viewport returns
                    // here.
                    if (vp == null || e.Viewport.Id != vp.Id) return;

                    var b = e.Viewport.Bounds;
                    double vw = vp.Size.Width;
                    // Ratio of pipeline pixel width to viewport width, clamped to at least 1. For
                    // example, bounds 2400 wide over a 1200-wide viewport gives 2.0. wantGeom is
                    // true only near 1.0, which is ordinary screen drawing.
                    double scale = vw > 0 ? (double)b.Width / vw : 1.0;
                    if (scale < 1.0) scale = 1.0;
                    bool wantGeom = scale <= 1.01;

                    int S(double v) => (int)Math.Round(v * scale);
                    int cardW = S(CardWidth);

                    int pad = S(Pad), row = S(RowHeight), titleH = S(TitleHeight);
                    // At scale 1 this is 38 + 3·26 + 10 = 126 pixels tall.
                    int cardH = titleH + 3 * row + S(10);
                    // 16-pixel margin from the right and top; with bounds.Right 1000 at scale 1,
                    // x0 = 1000 − 240 − 16 = 744.
                    int x0 = b.Right - cardW - S(16);
                    int y0 = b.Top + S(16);

                    // The rounded rectangle is placed by its centre, hence the half-width and
                    // half-height offsets.
                    e.Display.DrawRoundedRectangle(
                        new PointF(x0 + cardW / 2f, y0 + cardH / 2f),
                        cardW, cardH, S(6), CardBorder, Math.Max(1f, (float)scale), CardFill);

                    // Names longer than 20 characters keep their first 19 characters, trimmed,
                    // plus an ellipsis.
                    string title = _name.Length > 20 ? _name.Substring(0, 19).TrimEnd() + "…" : _name;
                    e.Display.Draw2dText(title, TextDark,
                        new Point2d(x0 + pad, y0 + S(11)), false, S(15), "Segoe UI Semibold");

                    int closeX = x0 + cardW - pad - S(10);
                    e.Display.Draw2dText("✕", TextMuted,
                        new Point2d(closeX, y0 + S(11)), false, S(12), FontFace);

                    if (wantGeom)
                    {
                        // Updated only at screen scale, where drawing pixels equal the mouse's
                        // viewport coordinates, so the unscaled 28×28 box around the glyph matches
                        // clicks.
                        _closeRect = new Rectangle(closeX - 8, y0 + 3, 28, 28);
                    }

                    e.Display.Draw2dLine(
                        new PointF(x0 + pad, y0 + titleH),
                        new PointF(x0 + cardW - pad, y0 + titleH),
                        CardBorder, Math.Max(1, (int)Math.Round(scale)));

                    // Rows start 6 pixels below the divider line, each one row height lower than
                    // the last.
                    Row(e, x0, y0 + titleH + S(6), row, pad, cardW, scale, "Glazing", _glazing, _glazingStatus);
                    Row(e, x0, y0 + titleH + S(6) + row, row, pad, cardW, scale, "CO₂", _co2, _co2Status);
                    Row(e, x0, y0 + titleH + S(6) + 2 * row, row, pad, cardW, scale, "U-Value", _u, _uStatus);
                }
                catch { }
            }

            /// <summary>
            /// Draws the label left-aligned and the value right-aligned. Status −1 draws no dot, 0
            /// is green, 1 is yellow and any other value is red. A dot takes 16 scaled pixels,
            /// which pushes the value left.
            /// </summary>
            private static void Row(DrawEventArgs e, int x0, int y, int rowH, int pad,
                int cardW, double scale, string label, string value, int status)
            {
                int S(double v) => (int)Math.Round(v * scale);
                e.Display.Draw2dText(label, TextMuted,
                    new Point2d(x0 + pad, y + S(4)), false, S(12), FontFace);

                int rightX = x0 + cardW - pad;
                if (status >= 0)
                {
                    var dot = status == 0 ? StatusGreen : status == 1 ? StatusYellow : StatusRed;
                    e.Display.Draw2dText("●", dot,
                        new Point2d(rightX - S(8), y + S(6)), false, S(9), FontFace);
                    rightX -= S(16);
                }
                // The value is right-aligned by starting it its measured width left of rightX.
                double w = MeasureWidth(e.Display, value, S(13));
                e.Display.Draw2dText(value, TextDark,
                    new Point2d(rightX - w, y + S(3)), false, S(13), "Segoe UI Semibold");
            }

            /// <summary>
            /// If measuring throws, width is estimated as length × height × 0.55; for example, 5
            /// characters at height 13 gives 35.75.
            /// </summary>
            private static double MeasureWidth(DisplayPipeline display, string text, int height)
            {
                try
                {
                    var bounds = display.Measure2dText(text, new Point2d(0, 0), false, 0, height, FacetHud.FontFace);
                    return Math.Abs(bounds.Width);
                }
                catch
                {
                    return text.Length * height * 0.55;
                }
            }
        }

        /// <summary>
        /// This single conduit is shared by Enable, Disable and the mouse callback.
        /// </summary>
        private static readonly HudConduit Conduit = new HudConduit();

        /// <summary>
        /// A click inside _closeRect in the active viewport marks the event cancelled and disables
        /// the HUD.
        /// </summary>
        private sealed class HudMouse : Rhino.UI.MouseCallback
        {
            protected override void OnMouseDown(Rhino.UI.MouseCallbackEventArgs e)
            {
                try
                {
                    // Ignores clicks while the card is hidden, and before any screen-scale draw
                    // has stored the close rectangle.
                    if (!Conduit.Enabled || _closeRect.IsEmpty) return;

                    if (e.View?.ActiveViewport == null) return;
                    if (e.View.Document?.Views.ActiveView?.ActiveViewport.Id != e.View.ActiveViewport.Id)
                        return;

                    if (_closeRect.Contains(e.ViewportPoint))
                    {
                        e.Cancel = true;
                        Disable();
                    }
                }
                catch { }
            }
        }

        private static readonly HudMouse Mouse = new HudMouse();

        public static bool Enabled => Conduit.Enabled;

        public static void Toggle()
        {
            if (Conduit.Enabled) Disable();
            else Enable();
        }

        /// <summary>
        /// Refreshes first so the first frame shows current data, then redraws so the card appears
        /// at once.
        /// </summary>
        public static void Enable()
        {
            Refresh();
            Conduit.Enabled = true;
            Mouse.Enabled = true;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public static void Disable()
        {
            Conduit.Enabled = false;
            Mouse.Enabled = false;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Does nothing while hidden, because Enable refreshes anyway.
        /// </summary>
        public static void OnFacadeDataChanged()
        {
            if (!Conduit.Enabled) return;
            Refresh();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Resets every field first, so an early return or exception leaves placeholders and status
        /// −1 rather than stale values.
        /// </summary>
        private static void Refresh()
        {
            _name = "Facade";
            _glazing = ValueDash;
            _co2 = ValueDash;
            _u = ValueDash;
            _glazingStatus = _co2Status = _uStatus = -1;

            try
            {
                GH.Kernel.GH_Document doc = null;
                try { doc = GH.Instances.ActiveDocument; } catch { }
                if (doc == null) return;

                // An optional leading "Facet - " is stripped, ignoring case; an empty result keeps
                // "Facade".
                string desc = (doc.Properties?.Description ?? "").Trim();
                const string prefix = "Facet - ";
                if (desc.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    desc = desc.Substring(prefix.Length).Trim();
                if (desc.Length > 0) _name = desc;

                var sb = new System.Text.StringBuilder();
                // The builder's text is what gets parsed below.
                MainDockablePanel.CollectFacadeData(doc, sb, 0);

                // Factor from model units to metres, for example 0.001 for millimetres; with no
                // active document, metres are assumed. A non-positive result falls back to 1.
                double unitScale = RhinoMath.UnitScale(
                    RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.Meters,
                    Rhino.UnitSystem.Meters);
                if (unitScale <= 0) unitScale = 1.0;

                var data = FacadeDataModel.Parse(sb.ToString(), unitScale);
                FacadeRateLibrary.ApplyTo(data);
                var th = FacadeRateLibrary.Thresholds;

                if (data.TryGetGlazingPercent(out double g))
                {
                    _glazing = g.ToString("0") + " %";
                    // The green band is checked first, then the yellow band; anything outside both
                    // is red (2).
                    _glazingStatus = g >= th.GlazingGreenLow && g <= th.GlazingGreenHigh ? 0
                                   : g >= th.GlazingYellowLow && g <= th.GlazingYellowHigh ? 1 : 2;
                }
                if (data.TryGetCo2(out double co2, out bool perArea))
                {
                    _co2 = co2.ToString("#,0") + (perArea ? " kg/m²" : " kg");
                    // Only per-area CO₂ gets a status; absolute totals keep −1 and show no dot. A
                    // value at or below Co2Green is green, at or above Co2Red is red, and in
                    // between is yellow.
                    if (perArea)
                        _co2Status = co2 <= th.Co2Green ? 0
                                   : co2 >= th.Co2Red ? 2 : 1;
                }
                if (data.TryGetUValue(out double u))
                {
                    _u = u.ToString("0.00") + " W/m²K";
                    _uStatus = u <= th.UGreen ? 0 : u >= th.URed ? 2 : 1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Written by Refresh and read by the conduit on every frame.
        /// </summary>
        private static string _name = "Facade";
        private static string _glazing = ValueDash;
        private static string _co2 = ValueDash;
        private static string _u = ValueDash;
        /// <summary>
        /// Status codes: −1 none, 0 green, 1 yellow, 2 red.
        /// </summary>
        private static int _glazingStatus = -1, _co2Status = -1, _uStatus = -1;

        private static readonly Color CardFill = Color.White;
        private static readonly Color CardBorder = Color.FromArgb(213, 213, 213);
        private static readonly Color TextDark = Color.FromArgb(32, 32, 32);
        private static readonly Color TextMuted = Color.FromArgb(138, 134, 128);
        private static readonly Color StatusGreen = Color.FromArgb(95, 168, 106);
        private static readonly Color StatusYellow = Color.FromArgb(217, 180, 74);
        private static readonly Color StatusRed = Color.FromArgb(200, 74, 63);

        /// <summary>
        /// In viewport pixel coordinates; empty until the first draw at screen scale.
        /// </summary>
        private static Rectangle _closeRect = Rectangle.Empty;
    }
}
