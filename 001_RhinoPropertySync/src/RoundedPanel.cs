/*
 * Paints a static rounded rectangle on an Eto Drawable. It fills the whole control with FillColor
 * and, when BorderColor is set, strokes a border inset so the stroke stays inside the bounds. It
 * repaints whenever its size changes and draws nothing while it has no area.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPropertySync
{
    /// <summary>
    /// Static rounded panel drawable rendered by Eto.Forms.
    /// </summary>
    internal class RoundedPanel : Drawable
    {
        public Color? BorderColor { get; set; } = null;
        public Color FillColor { get; set; } = Colors.White;
        public float BorderWidth { get; set; } = 1f;
        public float CornerRadius { get; set; } = 6f;

        public RoundedPanel()
        {
            Paint += OnPaint;
            SizeChanged += (s, e) => Invalidate();
        }

        private void OnPaint(object sender, PaintEventArgs e)
        {
            var rect = new RectangleF(0, 0, Width, Height);
            if (rect.Width <= 0 || rect.Height <= 0)
                return;

            e.Graphics.AntiAlias = true;

            // Fill rounded background
            var path = GraphicsPath.GetRoundRect(rect, CornerRadius);
            e.Graphics.FillPath(FillColor, path);

            // Optional border for visual separation
            if (BorderColor.HasValue)
            {
                // A stroke is centered on its path, so the border rectangle is moved in by half
                // the width on each side and shrunk by the full width. The corner radius shrinks
                // by the same half, floored at zero. Example: width 2 with radius 6 gives a 1-unit
                // inset and radius 5.
                float half = BorderWidth / 2f;
                var borderPath = GraphicsPath.GetRoundRect(
                    new RectangleF(
                        rect.X + half,
                        rect.Y + half,
                        rect.Width - BorderWidth,
                        rect.Height - BorderWidth),
                    Math.Max(0, CornerRadius - half));

                var pen = new Pen(BorderColor.Value, BorderWidth);
                e.Graphics.DrawPath(pen, borderPath);
            }
        }
    }
}
