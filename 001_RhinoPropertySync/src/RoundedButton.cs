/*
 * Draws a clickable rounded button on an Eto Drawable, tracking hover and press state from mouse
 * events and repainting after every change. OnPaint fills a flat pale gray when the button is
 * disabled. When it is enabled, it fills FillColor darkened 20% while pressed, or lightened 25%
 * while hovered, and DrawCenteredText places Text in the middle. Click is raised only on a
 * mouse-up that follows a press on this control, while the pointer is still over it and the
 * control is enabled.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPropertySync
{
    /// <summary>
    /// Simple rounded custom button drawn by Eto.Forms Drawable.
    /// </summary>
    internal class RoundedButton : Drawable
    {
        public event EventHandler Click;

        public string Text { get; set; } = "";
        public Color FillColor { get; set; } = Colors.LightGrey;
        public Color TextColor { get; set; } = Colors.Black;
        public float CornerRadius { get; set; } = 6f;
        public float FontSize { get; set; } = 9.0f;
        public bool Bold { get; set; } = false;

        /// <summary>
        /// These flags drive OnPaint's shading and decide in MouseUp whether a press counts as a
        /// click.
        /// </summary>
        private bool _hover = false;
        private bool _pressed = false;

        public RoundedButton()
        {
            Cursor = Cursors.Pointer;

            Paint += OnPaint;
            SizeChanged += (s, e) => Invalidate();

            MouseEnter += (s, e) =>
            {
                // A disabled button ignores hover, so it never shows the lighter hover shade.
                if (!Enabled) return;
                _hover = true;
                Invalidate();
            };
            MouseLeave += (s, e) =>
            {
                _hover = false;
                // Leaving clears the press as well, so pressing, dragging out and releasing
                // elsewhere never raises Click, even after coming back in.
                _pressed = false;
                Invalidate();
            };
            MouseDown += (s, e) =>
            {
                // Marked handled before the Enabled check, so a press on a disabled button is
                // consumed here too.
                e.Handled = true;
                if (!Enabled) return;
                _pressed = true;
                Invalidate();
            };
            MouseUp += (s, e) =>
            {
                // The flag is read before it is cleared: the repaint must show the released state
                // whatever happens, and Click still needs to know that a press started on this
                // control.
                bool wasPressed = _pressed;
                _pressed = false;
                Invalidate();

                if (wasPressed && _hover && Enabled)
                {
                    Click?.Invoke(this, EventArgs.Empty);
                }
            };
        }

        private void OnPaint(object sender, PaintEventArgs e)
        {
            var rect = new RectangleF(0, 0, Width, Height);
            // Nothing is painted while the control has no area, for example before layout gives it
            // a size.
            if (rect.Width <= 0 || rect.Height <= 0)
                return;

            e.Graphics.AntiAlias = true;

            if (!Enabled)
            {
                // Disabled: flat pale gray
                var bgPath = GraphicsPath.GetRoundRect(rect, CornerRadius);
                e.Graphics.FillPath(Color.FromArgb(216, 216, 216, 255), bgPath);
                DrawCenteredText(e, rect, Color.FromArgb(154, 154, 154, 255));
                return;
            }

            // Enabled: brand-color fill + state shading
            Color fill = _pressed
                ? Color.Blend(FillColor, Colors.Black, 0.20f)
                : _hover
                    ? Color.Blend(FillColor, Colors.White, 0.25f)
                    : FillColor;

            var path = GraphicsPath.GetRoundRect(rect, CornerRadius);
            e.Graphics.FillPath(fill, path);

            DrawCenteredText(e, rect, TextColor);
        }

        private void DrawCenteredText(PaintEventArgs e, RectangleF rect, Color color)
        {
            var font = Fonts.Sans(FontSize, Bold ? FontStyle.Bold : FontStyle.None);
            // Centering example: in a 100x30 button, text measuring 40x12 is drawn at (30, 9).
            // Text wider than the button gets a negative X and overflows both edges equally.
            var size = e.Graphics.MeasureString(font, Text);
            var pt = new PointF(
                (rect.Width - size.Width) / 2f,
                (rect.Height - size.Height) / 2f);
            e.Graphics.DrawText(font, color, pt, Text);
        }
    }
}
