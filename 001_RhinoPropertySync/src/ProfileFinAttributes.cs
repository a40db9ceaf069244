/*
 * Adds a strip of three buttons below the Grasshopper component body: a wide edit button, an M
 * toggle and an x button. Layout computes the three rectangles and enlarges Bounds to cover the
 * strip. Render paints them from the owner's IsEditing, HasProfile and MirrorOn state.
 * RespondToMouseDown hit-tests the same rectangles and calls the owner's edit, mirror and clear
 * methods. The _pressed flag is set on mouse down over the wide button and cleared on mouse up,
 * and it gives that button its light pressed look.
 */
using System.Drawing;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace RhinoPropertySync;

/// <summary>
/// Draws an inline Edit Profile button on the component body in the canvas, alongside the M mirror and x clear buttons.
/// </summary>
public class ProfileFinAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// Layout sizes in canvas units; the strip is ButtonHeight tall with Margin above, below and
    /// between the buttons.
    /// </summary>
    private const float Margin = 2f;
    private const float ButtonHeight = 20f;
    private const float ClearWidth = 22f;
    private const float MirrorWidth = 22f;

    private RectangleF _setBounds;
    private RectangleF _mirrorBounds;
    private RectangleF _clearBounds;
    private bool _pressed;

    public ProfileFinAttributes(ProfileFinComponent owner) : base(owner)
    {
    }

    protected override void Layout()
    {
        base.Layout();
        RectangleF body = Bounds;
        float y = body.Bottom + Margin;
        // The wide button takes whatever width the two fixed buttons and four margins leave. For a
        // body 100 wide that is 100 - 4 - 22 - 2 - 22 - 2 = 48, so M spans X+52 to X+74 and x
        // spans X+76 to X+98.
        _setBounds = new RectangleF(
            body.X + Margin,
            y,
            body.Width - Margin * 2 - MirrorWidth - Margin - ClearWidth - Margin,
            ButtonHeight);
        _mirrorBounds = new RectangleF(_setBounds.Right + Margin, y, MirrorWidth, ButtonHeight);
        _clearBounds = new RectangleF(_mirrorBounds.Right + Margin, y, ClearWidth, ButtonHeight);
        // Bounds is replaced only after the rectangles are placed from the base body, and it grows
        // by 24 (20 plus two margins), so the strip counts as part of the component.
        Bounds = new RectangleF(body.X, body.Y, body.Width, body.Height + ButtonHeight + Margin * 2);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);
        // The buttons are painted only on the Objects channel, on top of the body the base call
        // has just drawn.
        if (channel != GH_CanvasChannel.Objects)
        {
            return;
        }

        ProfileFinComponent owner = (ProfileFinComponent)Owner;
        // The x button looks enabled while editing or once a profile exists, and greyed otherwise.
        bool active = owner.IsEditing || owner.HasProfile;
        // The pressed colour overrides the green editing colour, which in turn overrides the
        // default dark fill.
        Color fill = _pressed
            ? Color.FromArgb(225, 225, 225)
            : owner.IsEditing ? Color.FromArgb(30, 110, 60) : Color.FromArgb(52, 52, 52);
        Color text = _pressed ? Color.Black : Color.WhiteSmoke;
        Color clearFill = active ? Color.FromArgb(52, 52, 52) : Color.FromArgb(210, 210, 210);
        Color clearText = active ? Color.WhiteSmoke : Color.FromArgb(150, 150, 150);

        using SolidBrush fillBrush = new(fill);
        using SolidBrush clearFillBrush = new(clearFill);
        using Pen border = new(Color.Black, 1f);
        using SolidBrush textBrush = new(text);
        using SolidBrush clearTextBrush = new(clearText);
        using StringFormat format = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        Color mirrorFill = owner.MirrorOn ? Color.FromArgb(30, 110, 60) : Color.FromArgb(210, 210, 210);
        Color mirrorText = owner.MirrorOn ? Color.WhiteSmoke : Color.FromArgb(120, 120, 120);
        using SolidBrush mirrorFillBrush = new(mirrorFill);
        using SolidBrush mirrorTextBrush = new(mirrorText);
        graphics.FillRectangle(fillBrush, _setBounds);
        graphics.DrawRectangle(border, _setBounds.X, _setBounds.Y, _setBounds.Width, _setBounds.Height);
        graphics.FillRectangle(mirrorFillBrush, _mirrorBounds);
        graphics.DrawRectangle(border, _mirrorBounds.X, _mirrorBounds.Y, _mirrorBounds.Width, _mirrorBounds.Height);
        graphics.FillRectangle(clearFillBrush, _clearBounds);
        graphics.DrawRectangle(border, _clearBounds.X, _clearBounds.Y, _clearBounds.Width, _clearBounds.Height);
        graphics.DrawString(
            owner.IsEditing ? "Confirm" : "Edit Profile",
            GH_FontServer.Standard,
            textBrush, _setBounds, format);
        graphics.DrawString("M", GH_FontServer.Standard, mirrorTextBrush, _mirrorBounds, format);
        graphics.DrawString("x", GH_FontServer.Standard, clearTextBrush, _clearBounds, format);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Button is read by reflection. If the property is absent the click counts as a left
        // click, and any other named button falls through to the base handling.
        object? mouseButton = e.GetType().GetProperty("Button")?.GetValue(e);
        if (mouseButton is not null && !string.Equals(mouseButton.ToString(), "Left", System.StringComparison.Ordinal))
        {
            return base.RespondToMouseDown(sender, e);
        }

        ProfileFinComponent owner = (ProfileFinComponent)Owner;
        // The wide button toggles the edit session: BeginEdit when idle, ConfirmEdit while
        // editing. The redraw comes first so the pressed colour shows at once.
        if (_setBounds.Contains(e.CanvasLocation))
        {
            _pressed = true;
            Instances.RedrawCanvas();
            if (owner.IsEditing)
            {
                owner.ConfirmEdit();
            }
            else
            {
                owner.BeginEdit();
            }

            return GH_ObjectResponse.Handled;
        }

        if (_mirrorBounds.Contains(e.CanvasLocation))
        {
            owner.ToggleMirror();
            Instances.RedrawCanvas();
            return GH_ObjectResponse.Handled;
        }

        // x has two roles: it cancels an open edit, and otherwise clears the stored profile.
        if (_clearBounds.Contains(e.CanvasLocation))
        {
            if (owner.IsEditing)
            {
                owner.CancelEdit();
            }
            else
            {
                owner.ClearProfile();
            }

            Instances.RedrawCanvas();
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDown(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // A redraw is requested only when the pressed look actually changes, and the event still
        // goes to the base handler.
        if (_pressed)
        {
            _pressed = false;
            Instances.RedrawCanvas();
        }

        return base.RespondToMouseUp(sender, e);
    }
}
