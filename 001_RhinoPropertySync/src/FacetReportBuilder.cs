using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace RhinoPropertySync
{
    // The facade thermal sheet: one A4 table of the evaluated elements with their area, U-value and
    // heat loss (U·A), then the envelope totals - mean U, glass area and glazing share.
    internal sealed class FacetReportBuilder
    {
        private const double Margin = 40;
        private const double RowHeight = 16;
        // Column left edges (points) and headers; numbers are right-aligned to the next edge.
        private static readonly double[] ColumnX = { Margin, 180, 330, 400, 440, 495, 555 };
        private static readonly string[] Headers = { "Element", "Material", "Quantity", "Unit", "U (W/m²K)", "U·A (W/K)" };

        private readonly FacadeDataModel _model;
        private readonly string _title;

        public FacetReportBuilder(FacadeDataModel model, string title)
        {
            _model = model;
            _title = title;
        }

        public void Generate(string pdfPath)
        {
            // Windows fonts where Rhino runs on Windows; PDFsharp's own fallback fonts elsewhere.
            if (GlobalFontSettings.FontResolver == null && GlobalFontSettings.FallbackFontResolver == null)
            {
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            }
            var titleFont = new XFont("Arial", 16, XFontStyleEx.Bold);
            var bold = new XFont("Arial", 8.5, XFontStyleEx.Bold);
            var regular = new XFont("Arial", 8.5, XFontStyleEx.Regular);

            var document = new PdfDocument();
            document.Info.Title = "Facet Thermal Sheet - " + _title;
            PdfPage page = null;
            XGraphics g = null;
            double y = 0;

            void NewPage()
            {
                g?.Dispose();
                page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                g = XGraphics.FromPdfPage(page);
                y = Margin;
                if (document.PageCount == 1)
                {
                    g.DrawString("Facet Thermal Sheet - " + _title, titleFont, XBrushes.Black, Margin, y + 16);
                    g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm"), regular, XBrushes.Gray, Margin, y + 32);
                    y += 48;
                }
                DrawRow(Headers, bold);
                g.DrawLine(XPens.Black, Margin, y - 4, page.Width.Point - Margin, y - 4);
            }

            void DrawRow(string[] cells, XFont font)
            {
                if (g != null && y + RowHeight > page.Height.Point - Margin) NewPage();
                for (int c = 0; c < cells.Length; c++)
                {
                    // Element, material and unit are left-aligned text; the rest are numbers.
                    bool text = c < 2 || c == 3;
                    var box = new XRect(ColumnX[c] + (text ? 0 : -4), y, ColumnX[c + 1] - ColumnX[c] - 4, RowHeight);
                    g.DrawString(Fit(cells[c] ?? "", font, box.Width), font, XBrushes.Black, box,
                                 text ? XStringFormats.CenterLeft : XStringFormats.CenterRight);
                }
                y += RowHeight;
            }

            string Fit(string s, XFont font, double width)
            {
                // Cells too long for their column are cut with an ellipsis.
                if (g.MeasureString(s, font).Width <= width) return s;
                while (s.Length > 1 && g.MeasureString(s + "…", font).Width > width) s = s.Substring(0, s.Length - 1);
                return s + "…";
            }

            NewPage();
            double thermalArea = 0, heatLoss = 0;
            foreach (var e in _model.Evaluate())
            {
                // U·A counts only where both the U-value and the area are known.
                double? ua = e.UValue.HasValue && e.Quantity.HasValue ? e.UValue * e.Quantity : null;
                if (ua.HasValue) { thermalArea += e.Quantity.Value; heatLoss += ua.Value; }
                DrawRow(new[]
                {
                    e.Element.Name, e.Element.Material ?? "",
                    e.Quantity?.ToString("#,0.#") ?? "—", e.Quantity.HasValue ? FacadeQuantitiesWindow.UnitOf(e.Basis) : "",
                    e.UValue?.ToString("0.00") ?? "—", ua?.ToString("#,0.#") ?? "—",
                }, regular);
            }

            g.DrawLine(XPens.Black, Margin, y + 2, page.Width.Point - Margin, y + 2);
            y += 6;
            var totals = new List<string[]>
            {
                new[] { "TOTAL (U known)", "", thermalArea.ToString("#,0.#"), "m²", "", heatLoss.ToString("#,0.#") },
            };
            if (_model.TryGetUValue(out double meanU))
                totals.Add(new[] { "Mean U-value", "", "", "", meanU.ToString("0.00"), "" });
            if (_model.Quantities.TryGetValue("ReferenceArea", out double facadeArea))
                totals.Add(new[] { FacadeDataModel.DisplayQuantityName("ReferenceArea"), "", facadeArea.ToString("#,0.#"), "m²", "", "" });
            if (_model.TryGetGlassArea(out double glassArea, out _))
                totals.Add(new[] { FacadeDataModel.DisplayQuantityName("GlassArea"), "", glassArea.ToString("#,0.#"), "m²", "", "" });
            if (_model.TryGetGlazingPercent(out double glazing))
                totals.Add(new[] { "Glazing", "", glazing.ToString("0.#"), "%", "", "" });
            foreach (var row in totals) DrawRow(row, bold);

            g.Dispose();
            document.Save(pdfPath);
        }
    }
}
