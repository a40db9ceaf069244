/*
 * Draws one swatch row per entry of the owner's DisplayColors below the normal component body, and
 * turns a left click on a row into a color-dialog edit of that entry. Layout enlarges the
 * component bounds and records the row area in _stackBounds. Render and the mouse handler both use
 * that area to place and hit-test rows. A picked color goes to the owner's SetOverride, which
 * re-solves the component, and the refreshed DisplayColors drive the next layout and render.
 */
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.UI;

namespace RhinoPropertySync
{
    // Stacked color swatches under a color-set component, each clickable to tweak that entry
    // with the Rhino color dialog.
    public class ColorPaletteAttributes : GH_ComponentAttributes
    {
        const float Margin = 2f;
        const float RowHeight = 16f;
        /// <summary>
        /// Canvas rectangle of the swatch rows, set by each Layout and read by Render and
        /// RespondToMouseDown; its height is zero when there are no colors.
        /// </summary>
        RectangleF _stackBounds;

        public ColorPaletteAttributes(ColorPaletteComponentBase owner) : base(owner) { }

        protected override void Layout()
        {
            base.Layout();
            RectangleF b = Bounds;
            // The row count follows DisplayColors as the last solve left it, so a change in color
            // count changes the component's size at the next layout.
            int count = System.Math.Max(((ColorPaletteComponentBase)Owner).DisplayColors.Count, 0);
            // With three colors the body grows by 3 * 16 + 2 * 2 = 52: the rows start 2 below the
            // old bottom and leave 2 beneath them; with no colors nothing is added.
            float extra = count > 0 ? count * RowHeight + 2 * Margin : 0f;
            _stackBounds = new RectangleF(b.X + Margin, b.Bottom + Margin, b.Width - 2 * Margin,
                                          count * RowHeight);
            Bounds = new RectangleF(b.X, b.Y, b.Width, b.Height + extra);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects)
                return;

            var cps = (ColorPaletteComponentBase)Owner;
            var colors = cps.DisplayColors;
            if (colors.Count == 0)
                return;

            // Stacked swatch rows with RGB labels; a white dot marks tweaked entries.
            using (var outline = new Pen(Color.Black))
            using (var dotFill = new SolidBrush(Color.White))
            using (var ring = new Pen(Color.FromArgb(70, 70, 70)))
            using (var dark = new SolidBrush(Color.FromArgb(120, 120, 120)))
            using (var light = new SolidBrush(Color.FromArgb(205, 205, 205)))
            using (var format = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
            })
            {
                for (int i = 0; i < colors.Count; i++)
                {
                    var rect = new RectangleF(_stackBounds.X, _stackBounds.Y + i * RowHeight,
                                              _stackBounds.Width, RowHeight);
                    using (var fill = new SolidBrush(colors[i]))
                        graphics.FillRectangle(fill, rect);
                    graphics.DrawRectangle(outline, rect.X, rect.Y, rect.Width, rect.Height);

                    Color c = colors[i];
                    // Perceived brightness picks the label brush: for (70, 110, 220) luma is about
                    // 110.6 / 255 = 0.43, so the light grey text is used.
                    double luma = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
                    var labelRect = new RectangleF(rect.X + 4, rect.Y, rect.Width - 12, rect.Height);
                    graphics.DrawString($"{c.R}, {c.G}, {c.B}", GH_FontServer.Small,
                                        luma > 0.5 ? dark : light, labelRect, format);

                    if (cps.IsOverridden(i))
                    {
                        var dot = new RectangleF(rect.Right - 7, rect.Y + 3, 4, 4);
                        graphics.FillEllipse(dotFill, dot);
                        graphics.DrawEllipse(ring, dot);
                    }
                }
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Only the left button picks a color; the button is compared by name.
            var button = e.GetType().GetProperty("Button")?.GetValue(e, null);
            if (button != null && button.ToString() != "Left")
                return base.RespondToMouseDown(sender, e);

            var cps = (ColorPaletteComponentBase)Owner;
            if (cps.DisplayColors.Count > 0 && _stackBounds.Contains(e.CanvasLocation))
            {
                // The row is the vertical offset divided by the row height, truncated: a click 37
                // units below the top of the rows gives index 2.
                int index = (int)((e.CanvasLocation.Y - _stackBounds.Y) / RowHeight);
                if (index >= 0 && index < cps.DisplayColors.Count)
                {
                    Color current = cps.DisplayColors[index];
                    // The dialog edits a copy of the shown color; cancelling changes nothing, but
                    // the click is still reported as handled.
                    if (Dialogs.ShowColorDialog(ref current))
                        cps.SetOverride(index, current);   // persists with the file (Read/Write)
                    return GH_ObjectResponse.Handled;
                }
            }
            return base.RespondToMouseDown(sender, e);
        }
    }
}
