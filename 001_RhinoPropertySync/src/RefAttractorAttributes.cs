/*
 * Adds an Add button and a fixed-width Remove button below the component body. They are laid out,
 * drawn and hit-tested the same way as the profile buttons. Add calls the owner's TagAttractors,
 * which runs an interactive Rhino pick and names the picked objects with the component's current
 * tag. Remove calls UntagAttractors, which clears that name from picked objects carrying it. Only
 * Add has a pressed look, tracked by _pressed and cleared on mouse up.
 */
using System.Drawing;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace RhinoPropertySync;

/// <summary>
/// Draws inline Add and Remove buttons on the component body in the canvas - the point-and-click path for tagging
/// attractors without going through Rhino's object properties.
/// </summary>
public class RefAttractorAttributes : GH_ComponentAttributes
{
    private const float Margin = 2f;
    private const float ButtonHeight = 20f;
    private const float ClearWidth = 56f;

    private RectangleF _addBounds;
    private RectangleF _clearBounds;
    private bool _pressed;

    public RefAttractorAttributes(RefAttractorComponent owner) : base(owner)
    {
    }

    protected override void Layout()
    {
        base.Layout();
        RectangleF body = Bounds;
        float y = body.Bottom + Margin;
        // Add fills the width left after Remove and three margins. For a body 100 wide that is 100
        // - 4 - 56 - 2 = 38, and Remove then runs from X+42 to X+98.
        _addBounds = new RectangleF(body.X + Margin, y, body.Width - Margin * 2 - ClearWidth - Margin, ButtonHeight);
        _clearBounds = new RectangleF(_addBounds.Right + Margin, y, ClearWidth, ButtonHeight);
        // Bounds grows by the 20-unit strip plus two margins, after the button rectangles have
        // been placed from the original body.
        Bounds = new RectangleF(body.X, body.Y, body.Width, body.Height + ButtonHeight + Margin * 2);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);
        if (channel != GH_CanvasChannel.Objects)
        {
            return;
        }

        // Only Add changes colour when pressed; Remove is always drawn dark with light text.
        Color fill = _pressed ? Color.FromArgb(225, 225, 225) : Color.FromArgb(52, 52, 52);
        Color text = _pressed ? Color.Black : Color.WhiteSmoke;
        using SolidBrush fillBrush = new(fill);
        using SolidBrush clearFillBrush = new(Color.FromArgb(52, 52, 52));
        using Pen border = new(Color.Black, 1f);
        using SolidBrush textBrush = new(text);
        using SolidBrush clearTextBrush = new(Color.WhiteSmoke);
        using StringFormat format = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.FillRectangle(fillBrush, _addBounds);
        graphics.DrawRectangle(border, _addBounds.X, _addBounds.Y, _addBounds.Width, _addBounds.Height);
        graphics.FillRectangle(clearFillBrush, _clearBounds);
        graphics.DrawRectangle(border, _clearBounds.X, _clearBounds.Y, _clearBounds.Width, _clearBounds.Height);
        graphics.DrawString("Add", GH_FontServer.Standard, textBrush, _addBounds, format);
        graphics.DrawString("Remove", GH_FontServer.Standard, clearTextBrush, _clearBounds, format);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Same button filter as the profile buttons: when Button is absent, the click is treated
        // as left.
        object? mouseButton = e.GetType().GetProperty("Button")?.GetValue(e);
        if (mouseButton is not null && !string.Equals(mouseButton.ToString(), "Left", System.StringComparison.Ordinal))
        {
            return base.RespondToMouseDown(sender, e);
        }

        RefAttractorComponent owner = (RefAttractorComponent)Owner;
        if (_addBounds.Contains(e.CanvasLocation))
        {
            _pressed = true;
            // The redraw comes before TagAttractors so the pressed colour is visible while the
            // Rhino object pick waits for the user.
            Instances.RedrawCanvas();
            owner.TagAttractors();
            return GH_ObjectResponse.Handled;
        }

        if (_clearBounds.Contains(e.CanvasLocation))
        {
            // No redraw here. The renames made by UntagAttractors reach the component through its
            // attribute-change handler, which schedules the re-pull.
            owner.UntagAttractors();
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDown(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Releases the pressed look set by Add. The event is always passed on to the base handler.
        if (_pressed)
        {
            _pressed = false;
            Instances.RedrawCanvas();
        }

        return base.RespondToMouseUp(sender, e);
    }
}
