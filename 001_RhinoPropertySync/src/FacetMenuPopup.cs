/*
 * A borderless, topmost window that draws its own menu rows and opens just below an anchor
 * control. Show builds it, and the constructor fixes one width that fits every nested level, then
 * renders the root list. Drilling into a submenu pushes its list onto _levels and rebuilds the
 * whole window content, and the Back row pops it. A click on a leaf or on a close mark shuts the
 * window before running that item's callback. Losing focus or pressing Escape also closes it.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPropertySync
{
    /// <summary>
    /// A compact, custom Facet dropdown that lives on the Rhino window. Replaces the stock
    /// Eto.Forms.ContextMenu, which has no sizing control (it sizes to the longest item).
    /// </summary>
    internal sealed class FacetMenuPopup : Form
    {
        public sealed class Item
        {
            public string Text = "";
            public string Detail;                 // dimmer trailing text, e.g. "88 × 57"
            public bool Enabled = true;
            public bool Separator;
            public bool Checked;
            public bool Indented;
            /// <summary>
            /// Only a non-empty list makes a submenu; an empty list behaves like a leaf row in
            /// width measuring, painting and clicking.
            /// </summary>
            public List<Item> SubItems;           // non-null → a nested submenu you can step into
            public Action OnClick;                // invoked when an enabled leaf is clicked
            public Action OnClose;                // non-null → shows a hover × that fires OnClose
        }

        private const int RowHeight = 26;
        private const int SeparatorHeight = 9;
        private const float TextX = 26f;
        private const float IndentX = 40f;
        private const float CloseZone = 26f;       // right-aligned hover-× region for items with OnClose

        /// <summary>
        /// Fixed once from every level, so stepping into or out of a submenu changes only the
        /// window's height, never its width.
        /// </summary>
        private readonly int _width;

        /// <summary>Shows the menu just below the anchor control; does nothing without an anchor or items.</summary>
        public static void Show(Control anchor, List<Item> items)
        {
            // A null anchor or an empty list shows nothing rather than an empty frame.
            if (anchor == null || items == null || items.Count == 0) return;
            var popup = new FacetMenuPopup(items);
            // Converts the anchor's bottom-left corner to screen coordinates, so the menu's top
            // edge sits on the anchor's bottom edge.
            var origin = anchor.PointToScreen(new PointF(0f, anchor.Height));
            popup.Location = new Point((int)origin.X, (int)origin.Y);
            popup.Show();
            popup.Focus();
        }

        // Stack of item lists: elements[0] is the root; each element past it is a submenu, and a Back
        // row takes you up a level.
        private readonly List<List<Item>> _levels = new List<List<Item>>();

        private FacetMenuPopup(List<Item> items)
        {
            WindowStyle = WindowStyle.None;
            Resizable = false;
            ShowInTaskbar = false;
            Topmost = true;
            // This must run before RenderLevel, because every row is built at this width.
            _width = ComputeWidth(items);

            _levels.Add(items);
            RenderLevel();

            // Dismiss on focus loss (so a click outside closes us) or Escape.
            LostFocus += (s, e) => SafeClose();
            KeyDown += (s, e) => { if (e.Key == Keys.Escape) SafeClose(); };
        }

        /// <summary>
        /// Replaces Content outright on each call, so rows from the previous level are discarded
        /// along with their hover state. Height is summed row by row: a submenu with two items and
        /// one separator gives 26+9 for Back and its separator, plus 26+26+9, which is 96.
        /// </summary>
        private void RenderLevel()
        {
            var cur = _levels[_levels.Count - 1];
            var layout = new DynamicLayout();
            int height = 0;

            if (_levels.Count > 1)
            {
                layout.AddRow(BackRow(_width));
                layout.AddRow(SeparatorRow(_width));
                height += RowHeight + SeparatorHeight;
            }
            foreach (var item in cur)
            {
                layout.AddRow(item.Separator ? SeparatorRow(_width) : ItemRow(item, _width));
                height += item.Separator ? SeparatorHeight : RowHeight;
            }

            Content = new Panel
            {
                BackgroundColor = Color.FromArgb(185, 181, 178),
                Padding = new Padding(1),
                Content = new Panel { BackgroundColor = Colors.White, Content = layout }
            };
            // The +2 covers the one-pixel grey Padding border on each side, so the 96-high example
            // becomes a 98-high client area.
            ClientSize = new Size(_width + 2, height + 2);
        }

        private void Push(List<Item> subItems) { _levels.Add(subItems); RenderLevel(); }
        /// <summary>
        /// At the root this does nothing, so the first list can never be removed.
        /// </summary>
        private void Pop() { if (_levels.Count > 1) { _levels.RemoveAt(_levels.Count - 1); RenderLevel(); } }

        // ---------- layout helpers ----------

        // Styled "Back" row at the top of a submenu: a chevron-left + label, mirroring the item rows.
        private Control BackRow(int width)
        {
            // Each row keeps its own hover flag, captured by its handlers, and a fresh row starts
            // unhovered.
            bool hovering = false;
            var drawable = new Drawable { Size = new Size(width, RowHeight), Cursor = Cursors.Pointer };
            drawable.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.AntiAlias = true;
                if (hovering) g.FillRectangle(Color.FromArgb(239, 237, 235), new RectangleF(0, 0, width, RowHeight));
                var font = new Font(FontFamilies.Sans, 9f);
                var color = Color.FromArgb(112, 109, 106);
                // A small left-pointing triangle, drawn in the same colour as the label.
                g.FillPolygon(color, new[] { new PointF(14, 13), new PointF(19, 9), new PointF(19, 17) });
                var size = g.MeasureString(font, "Back");
                g.DrawText(font, color, new PointF(TextX, (RowHeight - size.Height) / 2f), "Back");
            };
            drawable.MouseEnter += (s, e) => { hovering = true; drawable.Invalidate(); };
            drawable.MouseLeave += (s, e) => { hovering = false; drawable.Invalidate(); };
            // Marks the press as handled so the row acts only on the release that follows.
            drawable.MouseDown += (s, e) => { e.Handled = true; };   // keep the popup open
            // Pop rebuilds Content, which replaces this very row with the parent level's rows.
            drawable.MouseUp += (s, e) => { if (e.Buttons == MouseButtons.Primary) Pop(); };
            return drawable;
        }

        /// <summary>
        /// Close can be reached twice, for example by a click and then by the focus loss it causes,
        /// so a throw here is swallowed.
        /// </summary>
        private void SafeClose() { try { Close(); } catch { /* already closed / disposed — harmless */ } }

        /// <summary>
        /// Measures every item at every nesting depth with the same 9pt font the rows use, starting
        /// from a 170 minimum. For example, an indented item 100 wide with a 30-wide Detail gives
        /// 40+100+18+30+7, which is 195.
        /// </summary>
        private static int ComputeWidth(List<Item> items)
        {
            var font = new Font(FontFamilies.Sans, 9f);
            float max = 170f;

            void Measure(List<Item> level)
            {
                foreach (var item in level)
                {
                    if (item.Separator) continue;
                    float w = (item.Indented ? IndentX : TextX) + font.MeasureString(item.Text ?? "").Width + 18f;
                    if (!string.IsNullOrEmpty(item.Detail)) w += font.MeasureString(item.Detail).Width + 7f;
                    // Matches the close zone that ItemRow reserves at the right edge.
                    if (item.OnClose != null) w += CloseZone;                // room for the hover ×
                    // The 14 leaves room for the submenu arrow, and the recursion lets nested
                    // items widen the shared width.
                    if (item.SubItems != null && item.SubItems.Count > 0) { w += 14f; Measure(item.SubItems); }
                    if (w > max) max = w;
                }
            }
            Measure(items);
            // Rounded up, then capped at 380, so longer text is cut off by the clip in ItemRow
            // rather than widening the menu.
            return (int)Math.Min(380, Math.Ceiling(max));
        }

        private static Control SeparatorRow(int width)
        {
            var drawable = new Drawable { Size = new Size(width, SeparatorHeight) };
            // A one-pixel line at half the row height, inset 8 from each side.
            drawable.Paint += (s, e) => e.Graphics.FillRectangle(Color.FromArgb(230, 228, 226),
                new RectangleF(8f, SeparatorHeight / 2f, width - 16, 1f));
            return drawable;
        }

        private Control ItemRow(Item item, int width)
        {
            bool hovering = false;
            // Right-aligned hover-× zone (only used by items with OnClose).
            var closeRect = new RectangleF(width - CloseZone, 0, CloseZone, RowHeight);

            var drawable = new Drawable { Size = new Size(width, RowHeight), Cursor = item.Enabled ? Cursors.Pointer : Cursors.Default };
            drawable.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.AntiAlias = true;
                if (hovering && item.Enabled) g.FillRectangle(Color.FromArgb(239, 237, 235), new RectangleF(0, 0, width, RowHeight));

                var font = new Font(FontFamilies.Sans, 9f);
                var color = item.Enabled ? Color.FromArgb(32, 32, 32) : Color.FromArgb(168, 164, 160);

                if (item.Checked)
                {
                    var check = new Font(FontFamilies.Sans, 9f);
                    var checkSize = g.MeasureString(check, "✓");
                    g.DrawText(check, color, new PointF(8f, (RowHeight - checkSize.Height) / 2f), "✓");
                }
                var size = g.MeasureString(font, item.Text ?? "");
                // Text and Detail stop 2 short of the close zone when it exists, otherwise 4 short
                // of the right edge.
                float textRightEdge = item.OnClose != null ? closeRect.X - 2f : width - 4;   // stay clear of the ×
                float x = item.Indented ? IndentX : TextX;
                // The clip covers both Text and Detail, so long labels are cut off instead of
                // running under the × or the arrow.
                g.SetClip(new RectangleF(0, 0, textRightEdge, RowHeight));
                g.DrawText(font, color, new PointF(x, (RowHeight - size.Height) / 2f), item.Text ?? "");
                if (!string.IsNullOrEmpty(item.Detail))
                    g.DrawText(font, Color.FromArgb(171, 168, 164), new PointF(x + size.Width + 7f, (RowHeight - size.Height) / 2f), item.Detail);
                g.ResetClip();

                // Hover × — only for rows with OnClose.
                if (item.OnClose != null)
                {
                    var xColor = hovering ? Color.FromArgb(80, 80, 80) : Color.FromArgb(176, 172, 168);
                    var pen = new Pen(xColor, 1.4f);
                    float cx = closeRect.X + CloseZone / 2f, cy = RowHeight / 2f, r = 3.5f;
                    g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
                    g.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
                }

                if (item.SubItems != null && item.SubItems.Count > 0)
                {
                    var arrow = hovering ? Color.FromArgb(80, 80, 80) : Color.FromArgb(168, 164, 160);
                    // The arrow sits 13 from the right edge, inside the 14 that ComputeWidth
                    // added.
                    float ax = width - 13, ay = RowHeight / 2f;
                    g.FillPolygon(arrow, new[] { new PointF(ax - 2, ay - 4), new PointF(ax + 3, ay), new PointF(ax - 2, ay + 4) });
                }
            };
            drawable.MouseEnter += (s, e) => { hovering = true; drawable.Invalidate(); };
            drawable.MouseLeave += (s, e) => { hovering = false; drawable.Invalidate(); };
            // Handle the press on the row itself and act on the release.
            drawable.MouseDown += (s, e) => { e.Handled = true; };
            drawable.MouseUp += (s, e) =>
            {
                if (e.Buttons != MouseButtons.Primary) return;
                // The × is tested first and regardless of Enabled, so a disabled row can still be
                // closed. The window shuts before OnClose runs.
                if (item.OnClose != null && closeRect.Contains(e.Location)) { SafeClose(); item.OnClose(); return; }
                // A submenu row only navigates and never runs its OnClick.
                if (item.Enabled && item.SubItems != null && item.SubItems.Count > 0) { Push(item.SubItems); return; }
                // A disabled leaf, or one with no OnClick, ignores the click and leaves the menu
                // open.
                if (item.Enabled && item.OnClick != null) { SafeClose(); item.OnClick(); }
            };
            return drawable;
        }
    }
}
