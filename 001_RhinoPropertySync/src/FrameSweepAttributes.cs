/*
 * Adds a button strip under a FrameSweepComponent on the Grasshopper canvas and turns clicks on it
 * into calls on that component. Layout places a wide edit button and a square clear button in a
 * 22-unit band below the normal body and grows Bounds to cover it. Render colours and labels both
 * buttons from the owner's IsEditing and HasSection flags. Mouse-down routes edit-button clicks to
 * BeginEdit or ConfirmEdit and clear-button clicks to CancelEdit or ClearSection, and mouse-up
 * ends the pressed highlight. In backfill mode the strip takes no space and is neither drawn nor
 * clickable.
 */
using System;
using System.Drawing;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace RhinoPropertySync
{
    public class FrameSweepAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Canvas-space hit and draw rectangles, recomputed on every Layout; set to Empty in
        /// backfill mode, where Contains never matches.
        /// </summary>
        private System.Drawing.RectangleF _editBounds;
        private System.Drawing.RectangleF _clearBounds;
        /// <summary>
        /// Set on mouse-down over the edit button and cleared on the next mouse-up; it changes only
        /// the button colours.
        /// </summary>
        private bool _pressed;

        public FrameSweepAttributes(FrameSweepComponent owner) : base(owner) { }

        protected override void Layout()
        {
            // base.Layout sets Bounds for the normal body, and the strip is placed from that
            // bottom edge; e.g. a 120-wide body gives a 98×22 edit button and a 22×22 clear button
            // at its right.
            base.Layout();
            var b = Bounds;

            // Backfill strip isn't parameterised by a section, so the button would have nothing
            // to drive - reserve no space, draw nothing, leave hit-test bounds empty.
            if (((FrameSweepComponent)Owner).IsBackfillMode)
            {
                _editBounds = System.Drawing.RectangleF.Empty;
                _clearBounds = System.Drawing.RectangleF.Empty;
                return;
            }

            _editBounds = new System.Drawing.RectangleF(b.X, b.Bottom, b.Width - 22f, 22f);
            _clearBounds = new System.Drawing.RectangleF(b.Right - 22f, b.Bottom, 22f, 22f);
            // Growing Bounds after both rectangles are taken from the old bottom lets the canvas
            // treat the strip as part of the component when it selects, drags and hit-tests.
            Bounds = new System.Drawing.RectangleF(b.X, b.Y, b.Width, b.Height + 22f);
        }

        protected override void Render(GH_Canvas canvas, System.Drawing.Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            // Buttons are drawn on the Objects channel only, so they are painted once per redraw.
            if (channel != GH_CanvasChannel.Objects) return;

            var owner = (FrameSweepComponent)Owner;
            if (owner.IsBackfillMode) return; // No button at all - see Layout().
            bool isEditing = owner.IsEditing;
            bool hasSection = owner.HasSection;
            // The clear button is shown as active only when it would cancel an edit or clear an
            // existing section; otherwise it is greyed.
            bool active = isEditing || hasSection;

            // The pressed state overrides everything; otherwise the button is green while editing
            // and dark grey when idle.
            Color buttonFill = _pressed
                ? Color.FromArgb(225, 225, 225)
                : isEditing ? Color.FromArgb(30, 110, 60) : Color.FromArgb(52, 52, 52);
            Color buttonText = _pressed ? Color.Black : Color.WhiteSmoke;
            Color clearFill = active ? Color.FromArgb(52, 52, 52) : Color.FromArgb(210, 210, 210);
            Color clearText = active ? Color.WhiteSmoke : Color.FromArgb(150, 150, 150);

            using (var fillBrush = new SolidBrush(buttonFill))
            using (var textBrush = new SolidBrush(buttonText))
            using (var clearFillBrush = new SolidBrush(clearFill))
            using (var clearTextBrush = new SolidBrush(clearText))
            using (var dark = new Pen(Color.Black, 1f))
            {
                var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

                graphics.FillRectangle(fillBrush, _editBounds);
                graphics.DrawRectangle(dark, _editBounds.X, _editBounds.Y, _editBounds.Width, _editBounds.Height);
                graphics.FillRectangle(clearFillBrush, _clearBounds);
                graphics.DrawRectangle(dark, _clearBounds.X, _clearBounds.Y, _clearBounds.Width, _clearBounds.Height);

                string editLabel = isEditing ? "Confirm" : (hasSection ? "Edit Profile" : "Draw Profile");
                graphics.DrawString(editLabel, GH_FontServer.Standard, textBrush, _editBounds, fmt);
                graphics.DrawString("x", GH_FontServer.Standard, clearTextBrush, _clearBounds, fmt);
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // The mouse button is read by reflection; if the event has no Button property, btn is
            // null and the click counts as a left click.
            object btn = e.GetType().GetProperty("Button")?.GetValue(e, null);
            if (btn != null && btn.ToString() != "Left") return base.RespondToMouseDown(sender, e);

            var owner = (FrameSweepComponent)Owner;

            if (_editBounds.Contains(e.CanvasLocation))
            {
                _pressed = true;
                Instances.RedrawCanvas();
                // One button toggles the edit: it confirms while editing and starts an edit
                // otherwise.
                if (owner.IsEditing) owner.ConfirmEdit();
                else owner.BeginEdit();
                return GH_ObjectResponse.Handled;
            }

            if (_clearBounds.Contains(e.CanvasLocation))
            {
                // While editing, the clear button discards the edit in progress; otherwise it
                // clears the section, even when it is drawn greyed.
                if (owner.IsEditing) owner.CancelEdit();
                else owner.ClearSection();
                Instances.RedrawCanvas();
                return GH_ObjectResponse.Handled;
            }

            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Redraws only when a press highlight was actually showing.
            if (_pressed)
            {
                _pressed = false;
                Instances.RedrawCanvas();
            }
            return base.RespondToMouseUp(sender, e);
        }
    }
}
