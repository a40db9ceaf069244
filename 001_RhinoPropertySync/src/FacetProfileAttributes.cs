/*
 * Adds a row of three buttons below a Grasshopper component's body and forwards clicks on them to
 * the owning FacetProfileComponent. Layout computes the three rectangles and enlarges Bounds, and
 * Render and the mouse handlers read those stored rectangles, so Layout must run before either.
 * Mouse-down on a button calls the owner (begin or confirm the edit, toggle mirror, cancel the
 * edit or clear) and asks for a canvas redraw. The _pressed flag set on mouse-down is cleared on
 * the next mouse-up, so the edit button looks inverted only while it is held.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI.Gumball;
using Guid = System.Guid;

namespace RhinoPropertySync
{
    /// <summary>
    /// On-canvas buttons below the component: "Edit Profile" begins editing the profile
    /// ("Confirm" while editing); "M" toggles mirror; "x" clears the profile
    /// (while editing: cancels the edit).
    /// </summary>
    public class FacetProfileAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Sizes in canvas units; with a body 100 wide the edit button gets 100 - 4 - 22 - 2 - 22 -
        /// 2 = 48, mirror follows at +52 and clear at +76, leaving a 2-unit right margin.
        /// </summary>
        private const float Margin = 2f, ButtonHeight = 20f, ClearWidth = 22f, MirrorWidth = 22f;

        /// <summary>
        /// Canvas-space rectangles rebuilt on every Layout and used both for drawing and for
        /// hit-testing.
        /// </summary>
        private RectangleF _setBounds, _mirrorBounds, _clearBounds;
        /// <summary>
        /// True from a mouse-down on the edit button until the next mouse-up anywhere on this
        /// object.
        /// </summary>
        private bool _pressed;

        public FacetProfileAttributes(FacetProfileComponent owner) : base(owner) { }

        protected override void Layout()
        {
            base.Layout();
            // The body is captured before Bounds is enlarged below, so the buttons are placed from
            // the original body rather than from the grown rectangle.
            var body = Bounds;
            float top = body.Bottom + Margin;
            _setBounds = new RectangleF(
                body.X + Margin, top,
                body.Width - 2f * Margin - ClearWidth - Margin - MirrorWidth - Margin, ButtonHeight);
            _mirrorBounds = new RectangleF(_setBounds.Right + Margin, top, MirrorWidth, ButtonHeight);
            _clearBounds = new RectangleF(_mirrorBounds.Right + Margin, top, ClearWidth, ButtonHeight);
            // Grows Bounds by the button height plus a margin above and below, so the enlarged
            // Bounds encloses the button row.
            Bounds = new RectangleF(body.X, body.Y, body.Width, body.Height + ButtonHeight + Margin * 2f);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            // Buttons are drawn only on the Objects channel, once per render pass, after the base
            // component has been drawn.
            if (channel != GH_CanvasChannel.Objects) return;

            var owner = (FacetProfileComponent)Owner;
            // When neither editing nor overridden, the clear button is drawn greyed out.
            bool active = owner.IsEditing || owner.HasOverride; // highlight while editing or overridden

            // The pressed look takes priority over the green editing look.
            var setFill = _pressed ? Color.FromArgb(225, 225, 225)
                : owner.IsEditing ? Color.FromArgb(30, 110, 60) : Color.FromArgb(52, 52, 52);
            var setInk = _pressed ? Color.Black : Color.WhiteSmoke;
            var clearFill = active ? Color.FromArgb(52, 52, 52) : Color.FromArgb(210, 210, 210);
            var clearInk = active ? Color.WhiteSmoke : Color.FromArgb(150, 150, 150);

            using (var fill = new SolidBrush(setFill))
            using (var clr = new SolidBrush(clearFill))
            using (var border = new Pen(Color.Black, 1f))
            using (var ink = new SolidBrush(setInk))
            using (var inkClr = new SolidBrush(clearInk))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // active mirror = lit green (like the Edit Profile state)
                var mirrorFill = owner.MirrorOn ? Color.FromArgb(30, 110, 60) : Color.FromArgb(210, 210, 210);
                var mirrorInk = owner.MirrorOn ? Color.WhiteSmoke : Color.FromArgb(120, 120, 120);
                using (var mirrorFillBrush = new SolidBrush(mirrorFill))
                using (var mirrorInkBrush = new SolidBrush(mirrorInk))
                {
                    graphics.FillRectangle(fill, _setBounds);
                    graphics.DrawRectangle(border, _setBounds.X, _setBounds.Y, _setBounds.Width, _setBounds.Height);
                    graphics.FillRectangle(mirrorFillBrush, _mirrorBounds);
                    graphics.DrawRectangle(border, _mirrorBounds.X, _mirrorBounds.Y, _mirrorBounds.Width, _mirrorBounds.Height);
                    graphics.FillRectangle(clr, _clearBounds);
                    graphics.DrawRectangle(border, _clearBounds.X, _clearBounds.Y, _clearBounds.Width, _clearBounds.Height);
                    graphics.DrawString(owner.IsEditing ? "Confirm" : "Edit Profile", GH_FontServer.Standard, ink, _setBounds, format);
                    graphics.DrawString("M", GH_FontServer.Standard, mirrorInkBrush, _mirrorBounds, format);
                    graphics.DrawString("x", GH_FontServer.Standard, inkClr, _clearBounds, format);
                }
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // left-click only (Button is read by reflection across SDK versions)
            var button = e.GetType().GetProperty("Button")?.GetValue(e, null);
            // If the event has no Button property the click is treated as a left click; any other
            // button falls through to the default handling.
            if (button != null && button.ToString() != "Left") return base.RespondToMouseDown(sender, e);
            var owner = (FacetProfileComponent)Owner;
            if (_setBounds.Contains(e.CanvasLocation))
            {
                // The redraw is requested before the owner is called so the inverted pressed state
                // shows immediately.
                _pressed = true;
                Instances.RedrawCanvas();
                if (owner.IsEditing) owner.ConfirmEdit();
                else owner.BeginEdit();
                return GH_ObjectResponse.Handled;
            }
            if (_mirrorBounds.Contains(e.CanvasLocation))
            {
                owner.ToggleMirror();
                Instances.RedrawCanvas();
                return GH_ObjectResponse.Handled;
            }
            if (_clearBounds.Contains(e.CanvasLocation))
            {
                // The same button cancels an edit in progress but clears the profile otherwise.
                if (owner.IsEditing) owner.CancelEdit();
                else owner.ClearProfile();
                Instances.RedrawCanvas();
                return GH_ObjectResponse.Handled;
            }
            // Clicks outside the three buttons keep the default component behaviour.
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A redraw is requested only when the pressed state actually changes.
            if (_pressed)
            {
                _pressed = false;
                Instances.RedrawCanvas();
            }
            return base.RespondToMouseUp(sender, e);
        }
    }
}
