using System;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPropertySync
{
    /// <summary>
    /// Shared building blocks for the Facet UI: palette, section headers, cards,
    /// stat tiles, a hover popup and a set of flat, hand-drawn controls and icons
    /// (visibility bulbs, orange-bar selection accents) so every panel reads as the
    /// same product.
    /// </summary>
    internal static class FacetUiStyle
    {
        // ---- palette ----
        public const float CardCornerRadius = 4f;
        public static readonly Color BrandColor = Color.FromArgb(192, 62, 26);
        public static readonly Color CardBorderColor = Color.FromArgb(213, 213, 213);
        public static readonly Color TitleBarColor = Color.FromArgb(243, 243, 243);
        public static readonly Color TitleBarHoverColor = Color.FromArgb(226, 226, 226);
        public static readonly Color TitleBarCloseHoverColor = Color.FromArgb(232, 17, 35);
        public static readonly Color RailBackgroundColor = Color.FromArgb(249, 248, 247);
        public static readonly Color InsightsBackgroundColor = Color.FromArgb(251, 252, 251);
        public static readonly Color RailHoverColor = Color.FromArgb(236, 235, 233);
        public static readonly Color IconButtonActiveColor = Color.FromArgb(243, 227, 219);
        public static readonly Color IconButtonOutlineColor = Color.FromArgb(85, 85, 85);
        // Muted -- a glyph and its zero-state are secondary chrome, not content, so they
        // read as quiet line work until the control hovers or activates.
        public static readonly Color PreviewIconColor = Color.FromArgb(169, 162, 155);
        // The one primary call to action (the rail's "Bake into Rhino").
        public static readonly Color BakeButtonColor = Color.FromArgb(177, 100, 64);
        // The visibility bulb's own fixed greys: outline and interior fill.
        public static readonly Color BulbOutlineColor = Color.FromArgb(172, 172, 172);
        public static readonly Color BulbFillColor = Color.FromArgb(210, 209, 208);
        // Dropdown/picker fields -- neutral, not white, so they read as inset controls.
        public static readonly Color FieldBorderColor = Color.FromArgb(198, 196, 193);
        public static readonly Color FieldBorderHoverColor = Color.FromArgb(154, 152, 149);
        public static readonly Color FieldTextColor = Color.FromArgb(51, 51, 51);
        public static readonly Color FieldGlyphColor = Color.FromArgb(119, 117, 114);
        private const float BucketAspect = 1.12f;

        /// <summary>Width of the leftmost select rail, in device pixels.</summary>
        public const int RailWidth = 190;

        // ---- bulb glyph placement: the box the bulb icon occupies in a row, and
        // its center's distance from the row's right edge.
        public const float BulbCenterFromRight = 20f;
        private const float BulbIconWidth = 9f;
        private const float BulbIconHeight = 12.6f;

        // ---- group header ----

        /// <summary>
        /// A section header: an upper-case brand label followed by a thin brand rule.
        /// </summary>
        public static Control GroupHeader(string text)
            => GroupHeader(text, out _);

        /// <summary>
        /// A section header, with the title <see cref="Label"/> handed back so
        /// the caller can re-skin it later (e.g. to reflect an interaction state).
        /// </summary>
        public static Control GroupHeader(string text, out Label label)
        {
            // The label is handed out so callers can restyle it later; the brand rule itself is
            // not exposed.
            label = new Label
            {
                Text = text.ToUpperInvariant(),
                TextColor = BrandColor,
                Font = new Font(FontFamilies.Sans, 9.0f, FontStyle.Bold),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The rule is 1 px tall, and CenterVertically keeps it on the label's midline instead
            // of stretching it to the row height.
            var rule = new Panel { BackgroundColor = BrandColor, Height = 1 };

            var header = new TableLayout(new TableRow(
                new TableCell(label, scaleWidth: false),
                new TableCell(CenterVertically(rule), scaleWidth: true)))
            {
                Spacing = new Size(8, 0),
            };

            return header;
        }

        /// <summary>
        /// The upper-case section title of the select rail (the "WORKSPACE" /
        /// "INSIGHTS" / "LAYERS" / "EXPORT" labels): muted and small, without the
        /// brand rule the section headers use.
        /// </summary>
        public static Control RailSectionLabel(string text)
        {
            return new Label
            {
                Text = text.ToUpperInvariant(),
                TextColor = Color.FromArgb(154, 146, 140),
                Font = new Font(FontFamilies.Sans, 8.0f, FontStyle.Bold),
            };
        }

        // ---- cards & stat tiles ----

        /// <summary>Wraps content in a white rounded card with a hairline border.</summary>
        public static Control Card(Control content)
        {
            return new RoundedPanel
            {
                FillColor = Colors.White,
                BorderColor = CardBorderColor,
                BorderWidth = 1f,
                CornerRadius = CardCornerRadius,
                Content = content,
            };
        }

        /// <summary>A labeled metric cell: small-caps label over the bold value.</summary>
        public static Control StatTile(string label, string value)
            => StatTile(label, value, out _, out _, out _);

        /// <summary>A labeled metric cell with its value/unit <see cref="Label"/>s handed back.</summary>
        public static Control StatTile(string label, string value, out Label valueLabel, out Label unitLabel)
            => StatTile(label, value, out valueLabel, out unitLabel, out _);

        /// <summary>
        /// A labeled metric cell, with an additional right-aligned accent
        /// <paramref name="dotLabel"/> on the label row that callers can fill in
        /// as a context marker.
        /// </summary>
        public static Control StatTile(string label, string value, out Label valueLabel, out Label unitLabel, out Label dotLabel)
        {
            var labelOut = new Label
            {
                Text = label.ToUpperInvariant(),
                TextColor = Color.FromArgb(154, 146, 140),
                Font = new Font(FontFamilies.Sans, 7.0f, FontStyle.Bold),
            };

            var valueOut = new Label
            {
                Text = value,
                TextColor = Color.FromArgb(32, 32, 32),
                Font = new Font(FontFamilies.Sans, 12.0f, FontStyle.Bold),
            };

            // The unit and dot labels start empty; callers fill them through the out parameters.
            var unitOut = new Label
            {
                Text = "",
                TextColor = Color.FromArgb(154, 146, 140),
                Font = new Font(FontFamilies.Sans, 8.0f),
            };

            var dotOut = new Label
            {
                Text = "",
                Font = new Font(FontFamilies.Sans, 7.0f),
            };

            valueLabel = valueOut;
            unitLabel = unitOut;
            dotLabel = dotOut;

            // The label text takes the spare width, so the dot label stays flush right.
            var labelRow = new TableLayout(new TableRow(
                new TableCell((Control)labelOut, scaleWidth: true),
                new TableCell(dotOut, scaleWidth: false)));

            var valueRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Items =
                {
                    valueOut,
                    unitOut,
                },
            };

            var body = new DynamicLayout
            {
                Padding = new Padding(12, 8, 12, 8),
                Spacing = new Size(0, 4),
            };
            body.AddRow(labelRow);
            body.AddRow(valueRow);

            return new RoundedPanel
            {
                FillColor = Colors.White,
                BorderColor = CardBorderColor,
                BorderWidth = 1f,
                CornerRadius = CardCornerRadius,
                Content = body,
            };
        }

        // ---- hover popup ----

        /// <summary>
        /// Shows a floating, non-activating window with <paramref name="buildContent"/>'s
        /// content near the cursor while it's over <paramref name="anchor"/> — used in
        /// place of a native tooltip for richer hover readouts.
        /// </summary>
        /// <remarks>
        /// The popup is a <see cref="Form"/> this code owns outright; it closes when the
        /// cursor leaves the anchor or the anchor is unloaded.
        /// </remarks>
        public static void AttachHoverPopup(Control anchor, Func<Control> buildContent)
        {
            // Per-anchor state: each AttachHoverPopup call captures its own popup slot, so
            // separate anchors never share or close each other's popup.
            Form? popup = null;

            void Close()
            {
                try
                {
                    // Close can race with the form already being torn down, so failures are
                    // swallowed and the slot is always cleared afterwards.
                    popup?.Close();
                }
                catch
                {
                    // Already closed/disposed.
                }

                // Cleared unconditionally, so the next MouseEnter builds a fresh popup.
                popup = null;
            }

            anchor.MouseEnter += (s, e) =>
            {
                try
                {
                    // Guards against a second MouseEnter arriving while a popup is already up,
                    // which would otherwise orphan the first form.
                    if (popup != null)
                    {
                        return; // already showing for this anchor
                    }

                    Control? content = buildContent();
                    // A null result means there is nothing to show for now; no form is created and
                    // the slot stays empty.
                    if (content == null)
                    {
                        return;
                    }

                    // ShowActivated = false keeps keyboard focus in the panel while hovering.
                    // Topmost keeps the popup above the host window.
                    var form = new Form
                    {
                        WindowStyle = WindowStyle.None,
                        Resizable = false,
                        ShowActivated = false,
                        Topmost = true,
                        Content = content,
                    };
                    popup = form;

                    PointF cursor = Mouse.Position;
                    // The popup is offset 14 px right and 16 px down from the cursor so it does
                    // not sit under the pointer itself.
                    popup.Location = new Point((int)cursor.X + 14, (int)cursor.Y + 16);
                    popup.Show();
                }
                catch
                {
                    // Any failure while building or showing the popup resets the slot, so the next
                    // hover can try again.
                    popup = null; // don't leave the anchor stuck in "already showing" state
                }
            };

            anchor.MouseLeave += (s, e) => Close();
            // Unload also closes the popup, so a popup cannot outlive a panel removed while the
            // cursor is still over it.
            anchor.UnLoad += (s, e) => Close();
        }

        // ---- layout helpers ----

        /// <summary>Vertically centers content inside whatever box it's given.</summary>
        public static Control CenterVertically(Control content)
        {
            // Expanding empty items above and below split the slack evenly, leaving the content at
            // its natural height in the middle.
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Padding = new Padding(0),
                Items =
                {
                    new StackLayoutItem(null, expand: true),
                    new StackLayoutItem(content, expand: false),
                    new StackLayoutItem(null, expand: true),
                },
            };
        }

        /// <summary>Vertically centers content AND stretches it to the row's full width — for a draw-it-yourself <see cref="Drawable"/> that must stay clickable edge-to-edge, not just shrink to its own size.</summary>
        public static Control CenterVerticallyStretched(Control content)
        {
            // Stretch alignment gives the content the full width, so a drawn row remains clickable
            // across the whole cell.
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Padding = new Padding(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(null, expand: true),
                    new StackLayoutItem(content, expand: false),
                    new StackLayoutItem(null, expand: true),
                },
            };
        }

        /// <summary>Pins content to the top edge of its cell, with slack falling below.</summary>
        public static Control PinToTop(this Control content)
        {
            // A single expanding spacer below pushes all slack under the content.
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Padding = new Padding(0),
                Items =
                {
                    new StackLayoutItem(content, expand: false),
                    new StackLayoutItem(null, expand: true),
                },
            };
        }

        // ---- drawable controls ----

        /// <summary>
        /// Flat hover/click handling shared by the small drawn buttons in this file:
        /// a hover flag passed to <paramref name="paint"/>, left-click to fire,
        /// an optional right-click, an optional double-click and an optional
        /// <paramref name="onBeforeClick"/> run on mouse-down ahead of the click itself.
        /// </summary>
        private static Drawable FlatClickable(Size size, string? tooltip, Action<Graphics, bool> paint, Action onClick, Action? onBeforeClick = null, Action? onRightClick = null, Action? onDoubleClick = null)
        {
            // The hover flag lives in the closure, one per drawable. Paint reads it, and the enter
            // and leave handlers flip it and repaint.
            var hovering = false;

            var drawable = new Drawable { Size = size, Cursor = Cursors.Pointer, ToolTip = tooltip };

            drawable.Paint += (s, e) =>
            {
                e.Graphics.AntiAlias = true;
                paint(e.Graphics, hovering);
            };
            drawable.MouseEnter += (s, e) =>
            {
                hovering = true;
                drawable.Invalidate();
            };
            drawable.MouseLeave += (s, e) =>
            {
                hovering = false;
                drawable.Invalidate();
            };
            drawable.MouseDown += (s, e) =>
            {
                onBeforeClick?.Invoke();
                // Marking mouse-down as handled stops it from bubbling to parent controls, such as
                // a scrollable container. onBeforeClick runs on every button, not just the primary
                // one.
                e.Handled = true;
            };
            drawable.MouseUp += (s, e) =>
            {
                // The click fires on mouse-up with an exact button match. Chords with more than
                // one button pressed match neither branch and do nothing.
                if (e.Buttons == MouseButtons.Primary)
                {
                    onClick();
                }
                else if (e.Buttons == MouseButtons.Alternate)
                {
                    onRightClick?.Invoke();
                }
            };

            // The double-click handler is attached only when supplied, so buttons without one keep
            // the default double-click behaviour.
            if (onDoubleClick != null)
            {
                drawable.MouseDoubleClick += (s, e) =>
                {
                    // A double-click also produces the preceding single clicks via mouse-up, so
                    // onClick will already have fired at least once.
                    onDoubleClick();
                    e.Handled = true;
                };
            }

            return drawable;
        }

        /// <summary>One of the window's fake title-bar buttons (minimize / maximize / close).</summary>
        public static Drawable TitleBarButton(string glyph, Size size, Action onClick, bool isCloseButton = false)
        {
            // The close button gets its own red hover colour and white glyph; the other title-bar
            // buttons share the neutral hover grey.
            Color hoverColor = isCloseButton ? TitleBarCloseHoverColor : TitleBarHoverColor;

            return FlatClickable(size, tooltip: null, paint: (g, hovering) =>
            {
                if (hovering)
                {
                    g.FillRectangle(hoverColor, new RectangleF(PointF.Empty, size));
                }

                Color foreground = isCloseButton && hovering ? Colors.White : Color.FromArgb(64, 64, 64);
                var font = new Font(FontFamilies.Sans, 10.0f);
                SizeF glyphSize = g.MeasureString(font, glyph);
                // The glyph is centred using its measured size each paint, so any font or glyph
                // change re-centres automatically.
                var origin = new PointF((size.Width - glyphSize.Width) / 2f, (size.Height - glyphSize.Height) / 2f);
                g.DrawText(font, foreground, origin, glyph);
            }, onClick: onClick);
        }

        /// <summary>
        /// A small square glyph button: a hover/active fill and a brand-colored
        /// glyph when active.
        /// </summary>
        public static Drawable SmallIconButton(string glyph, Action onClick, bool active = false,
            string? tooltip = null, Size? size = null, Action? onBeforeClick = null, Action? onRightClick = null,
            Action? onDoubleClick = null, float? fontSize = null, Color? glyphColor = null)
        {
            Size actualSize = size ?? new Size(30, 30);

            return FlatClickable(actualSize, tooltip, paint: (g, hovering) =>
            {
                RectangleF bounds = new RectangleF(PointF.Empty, actualSize);
                // The active fill takes precedence over hover, so an active button does not change
                // on hover.
                if (active)
                {
                    g.FillRectangle(IconButtonActiveColor, bounds);
                }
                else if (hovering)
                {
                    g.FillRectangle(TitleBarHoverColor, bounds);
                }

                var font = new Font(FontFamilies.Sans, fontSize ?? 10.0f);
                // Active always forces the brand colour; a custom glyphColor applies only while
                // inactive.
                Color foreground = active ? BrandColor : (glyphColor ?? Color.FromArgb(64, 64, 64));
                SizeF glyphSize = g.MeasureString(font, glyph);
                var origin = new PointF((actualSize.Width - glyphSize.Width) / 2f, (actualSize.Height - glyphSize.Height) / 2f);
                g.DrawText(font, foreground, origin, glyph);
            }, onClick, onBeforeClick, onRightClick, onDoubleClick);
        }

        /// <summary>
        /// A flat text button for a menu bar, sized to its text; it hands itself to
        /// <paramref name="onClick"/> so the caller can show a menu under it.
        /// </summary>
        public static Drawable MenuBarButton(string text, Action<Drawable> onClick, Action? onBeforeClick = null, string? tooltip = null)
        {
            var font = new Font(FontFamilies.Sans, 9.0f);
            // The width is fixed at construction from the measured text, plus 9 px padding on each
            // side. Text measuring 50.2 px gives ceil(50.2) + 18 = 69. A null text is treated as
            // empty, giving an 18 px button.
            int width = (int)Math.Ceiling(font.MeasureString(text ?? "").Width) + 18;
            // Declared before assignment so the click lambda can capture it. The lambda runs only
            // after FlatClickable returns, by which time drawable is set, hence the null-forgiving
            // operator.
            Drawable? drawable = null;

            drawable = FlatClickable(new Size(width, 26), tooltip, paint: (g, hovering) =>
            {
                if (hovering)
                {
                    g.FillRectangle(TitleBarHoverColor, new RectangleF(0f, 0f, width, 26f));
                }

                // Text is re-measured with the paint Graphics, so centering follows the actual
                // render rather than the construction-time estimate.
                SizeF textSize = g.MeasureString(font, text ?? "");
                g.DrawText(font, Color.FromArgb(32, 32, 32), new PointF((width - textSize.Width) / 2f, (26f - textSize.Height) / 2f), text ?? "");
            }, onClick: () => onClick(drawable!), onBeforeClick: onBeforeClick);

            return drawable;
        }

        /// <summary>
        /// A neutral (grey) toggle button: a light grey fill and bold text when
        /// active, the title-bar hover fill otherwise.
        /// </summary>
        public static Drawable NeutralToggleButton(string label, Action onClick, bool active, Size size, float fontSize = 9.0f)
        {
            return FlatClickable(size, tooltip: null, paint: (g, hovering) =>
            {
                RectangleF bounds = new RectangleF(PointF.Empty, size);
                if (active)
                {
                    g.FillRectangle(Color.FromArgb(233, 233, 233), bounds);
                }
                else if (hovering)
                {
                    g.FillRectangle(TitleBarHoverColor, bounds);
                }

                var font = new Font(FontFamilies.Sans, fontSize, active ? FontStyle.Bold : FontStyle.None);
                Color foreground = active ? Color.FromArgb(32, 32, 32) : Color.FromArgb(69, 69, 69);
                SizeF labelSize = g.MeasureString(font, label);
                var origin = new PointF((size.Width - labelSize.Width) / 2f, (size.Height - labelSize.Height) / 2f);
                g.DrawText(font, foreground, origin, label);
            }, onClick);
        }

        /// <summary>
        /// A small square preview-mode toggle button whose icon is drawn
        /// <paramref name="inset"/> pixels in from its edges. Active state draws an
        /// outline rather than a fill.
        /// </summary>
        public static Drawable PreviewIconButton(Action<Graphics, RectangleF> drawShape, Action onClick,
            bool active = false, string? tooltip = null, Action? onBeforeClick = null, Size? size = null,
            float inset = 5f)
        {
            Size buttonSize = size ?? new Size(18, 18);

            return FlatClickable(buttonSize, tooltip, paint: (g, hovering) =>
            {
                RectangleF bounds = new RectangleF(PointF.Empty, buttonSize);
                // The active state draws a ring inset 1 px, so the 1.25 px pen stays inside the 18
                // px box instead of being clipped at the edges.
                if (active)
                {
                    var ring = new RectangleF(bounds.X + 1f, bounds.Y + 1f, bounds.Width - 2f, bounds.Height - 2f);
                    g.DrawRectangle(new Pen(IconButtonOutlineColor, 1.25f), ring);
                }
                else if (hovering)
                {
                    g.FillRectangle(TitleBarHoverColor, bounds);
                }

                // inset is applied to every side, so an 18 px button with the default 5 px inset
                // leaves an 8 x 8 icon box. An inset of half the size or more gives a zero or
                // negative box.
                var iconBounds = new RectangleF(bounds.X + inset, bounds.Y + inset, bounds.Width - 2f * inset, bounds.Height - 2f * inset);
                drawShape(g, iconBounds);
            }, onClick, onBeforeClick);
        }

        public static void DrawPreviewNoneIcon(Graphics g, RectangleF r)
        {
            // Just the outer frame.
            g.DrawRectangle(new Pen(PreviewIconColor, 1.25f), r);
        }

        public static void DrawPreviewWireframeIcon(Graphics g, RectangleF r)
        {
            // The outer frame crossed by a vertical and a horizontal center line.
            var framePen = new Pen(PreviewIconColor, 1.25f);
            g.DrawRectangle(framePen, r);
            float centerX = r.X + r.Width / 2f;
            float centerY = r.Y + r.Height / 2f;
            g.DrawLine(framePen, centerX, r.Y, centerX, r.Y + r.Height);
            g.DrawLine(framePen, r.X, centerY, r.X + r.Width, centerY);
        }

        public static void DrawPreviewShadedIcon(Graphics g, RectangleF r)
        {
            // A solid fill -- no frame.
            g.FillRectangle(PreviewIconColor, r);
        }

        public static void DrawGradientIcon(Graphics g, RectangleF r)
        {
            // A smoothstep ramp from the bottom-left to the top-right corner, with
            // grip dots on both ends and on its two flat tangent handles.
            PointF Sample(float t)
            {
                // Smoothstep 3t² − 2t³: flat at both ends and symmetric. t = 0.25 gives 0.15625
                // and t = 0.5 gives 0.5, so the curve passes through the icon's centre.
                float eased = t * t * (3f - 2f * t);
                return new PointF(r.X + t * r.Width, r.Bottom - eased * r.Height);
            }

            void Grip(PointF center)
            {
                g.FillEllipse(PreviewIconColor, center.X - 1.7f, center.Y - 1.7f, 3.4f, 3.4f);
            }

            var pen = new Pen(PreviewIconColor, 1.4f);
            PointF previous = Sample(0f);
            // Ten straight segments approximate the curve; that is enough at icon size.
            for (int i = 1; i <= 10; i++)
            {
                PointF next = Sample(i / 10f);
                g.DrawLine(pen, previous, next);
                previous = next;
            }

            Grip(Sample(0f));
            Grip(Sample(1f));
            // The two handle dots lie on the bottom and top edges, matching the curve's zero slope
            // at its ends.
            Grip(new PointF(r.X + r.Width * 0.55f, r.Bottom));
            Grip(new PointF(r.X + r.Width * 0.45f, r.Y));
        }

        static GraphicsPath BucketPath(float centerX, float topY, float width, float height)
        {
            // The top and bottom ellipses are 45% of the width tall, so both rims share one
            // perspective.
            float topRadius = width * 0.45f;
            var path = new GraphicsPath();
            // The upper half of the top ellipse, sweeping 180° through 270°, forms the back of the
            // rim.
            path.AddArc(new RectangleF(centerX - width / 2f, topY, width, topRadius), 180f, 180f);
            // The right side runs down to the vertical middle of the bottom ellipse, where that
            // ellipse's arc begins.
            path.LineTo(centerX + width / 2f, topY + height - topRadius / 2f);
            // The lower half of the bottom ellipse closes the body; CloseFigure then draws the
            // left side back up.
            path.AddArc(new RectangleF(centerX - width / 2f, topY + height - topRadius, width, topRadius), 0f, 180f);
            path.CloseFigure();
            return path;
        }

        static void DrawBucket(Graphics g, float centerX, float topY, float width)
        {
            // The height is derived from the width, so all buckets keep the same proportions
            // whatever their size.
            float height = width * BucketAspect;
            float topRadius = width * 0.45f;
            var pen = new Pen(PreviewIconColor, 1.2f);
            using (GraphicsPath path = BucketPath(centerX, topY, width, height))
            {
                // The body is filled white before it is outlined, so buckets drawn later cover
                // those behind them. The draw order in DrawPaletteIcon sets the overlap.
                g.FillPath(Colors.White, path);
                g.DrawPath(pen, path);
            }

            // The front half of the top ellipse is drawn separately, so the rim reads as an open
            // ellipse rather than a half-moon.
            g.DrawArc(pen, new RectangleF(centerX - width / 2f, topY, width, topRadius), 0f, 180f);
        }

        public static void DrawPaletteIcon(Graphics g, RectangleF r)
        {
            // Three buckets: one centered at the top, two on the bottom row at the
            // left and right edges.
            float bucketWidth = r.Width * 0.52f;
            // This must use the same aspect as DrawBucket, or the bottom row would not sit on r's
            // bottom edge.
            float bucketHeight = bucketWidth * BucketAspect;
            float bottomTop = r.Y + r.Height - bucketHeight;

            DrawBucket(g, r.X + r.Width / 2f, r.Y, bucketWidth);
            // Bottom buckets are centred 0.48 bucket-widths from each side, so each overhangs its
            // edge by about 0.02 of a width. A 10 px box gives 5.2 px buckets centred at 2.5 px
            // from either side.
            DrawBucket(g, r.X + bucketWidth * 0.48f, bottomTop, bucketWidth);
            DrawBucket(g, r.Right - bucketWidth * 0.48f, bottomTop, bucketWidth);
        }

        public static void DrawSingleBucketIcon(Graphics g, RectangleF r)
        {
            // Normalize against the same height as the three-bucket icons so this matches their vertical size.
            float bucketWidth = Math.Min(r.Width * 0.68f, r.Height / BucketAspect);
            float bucketHeight = bucketWidth * BucketAspect;
            DrawBucket(g, r.X + r.Width / 2f, r.Y + (r.Height - bucketHeight) / 2f, bucketWidth);
        }

        public static void DrawNumberIcon(Graphics g, RectangleF r)
        {
            // The font size scales with the box height but never drops below 5.5, so the text
            // stays legible in tiny boxes and may overflow them.
            var font = new Font(FontFamilies.Sans, Math.Max(5.5f, r.Height * 0.5f), FontStyle.Bold);
            SizeF textSize = g.MeasureString(font, "0.1");
            g.DrawText(font, PreviewIconColor, new PointF(r.X + (r.Width - textSize.Width) / 2f, r.Y + (r.Height - textSize.Height) / 2f), "0.1");
        }

        public static void DrawHudIcon(Graphics g, RectangleF r)
        {
            var pen = new Pen(Color.FromArgb(154, 146, 140), 1.2f);
            float left = r.X, bottom = r.Bottom;
            // The bracket occupies the lower-left 72% of the width, using the width for both axes;
            // a non-square r skews it.
            float size = r.Width * 0.72f;
            float bottomY = bottom - size;          // corner's upper edge
            float rightX = left + size;             // ...and its right column

            // Corner bracket in the lower-left: down the left edge, across the
            // bottom, partway up the right column, and a short top stroke.
            g.DrawLine(pen, left, bottomY, left, bottom);
            g.DrawLine(pen, left, bottom, rightX, bottom);
            // The right column stops 45% of the way up, leaving a gap the arrow passes through.
            g.DrawLine(pen, rightX, bottom, rightX, bottomY + size * 0.45f);
            g.DrawLine(pen, left, bottomY, left + size * 0.55f, bottomY);

            // Pointer arrow from inside the bracket out to the top-right corner.
            float tailX = left + size * 0.42f;
            float tailY = bottom - size * 0.42f;
            // The tip is pulled in half a pixel so the 1.2 px strokes are not clipped at the
            // top-right edge.
            float tipX = r.Right - 0.5f;
            float tipY = r.Y + 0.5f;
            g.DrawLine(pen, tailX, tailY, tipX, tipY);
            g.DrawLine(pen, tipX, tipY, tipX - r.Width * 0.34f, tipY);
            g.DrawLine(pen, tipX, tipY, tipX, tipY + r.Height * 0.34f);
        }

        // A gear glyph: a ring with eight short teeth around it.
        public static void DrawGearIcon(Graphics g, RectangleF r, Color? colorOverride = null)
        {
            var pen = new Pen(colorOverride ?? Color.FromArgb(154, 146, 140), 1.3f);
            PointF center = r.Center;
            // The radius comes from the shorter side, so the glyph stays circular and inside r.
            float radius = Math.Min(r.Width, r.Height) / 2f;

            // The ring has a radius of 0.62. The teeth run from 0.72 to the full radius, leaving a
            // small gap between ring and teeth.
            g.DrawEllipse(pen, new RectangleF(center.X - (radius * 0.62f), center.Y - (radius * 0.62f), radius * 0.62f * 2f, radius * 0.62f * 2f));
            for (int i = 0; i < 8; i++)
            {
                // Eight teeth at 45° steps, starting on the positive X axis.
                double angle = i * Math.PI / 4.0;
                float dx = (float)Math.Cos(angle), dy = (float)Math.Sin(angle);
                g.DrawLine(pen, new PointF(center.X + (dx * radius * 0.72f), center.Y + (dy * radius * 0.72f)),
                    new PointF(center.X + (dx * radius), center.Y + (dy * radius)));
            }
        }

        // A sun glyph: a ring with eight detached rays.
        public static void DrawSunIcon(Graphics g, RectangleF r, Color? colorOverride = null)
        {
            var pen = new Pen(colorOverride ?? Color.FromArgb(154, 146, 140), 1.3f);
            PointF center = r.Center;
            float radius = Math.Min(r.Width, r.Height) / 2f;

            // Unlike the gear, the rays stop at 0.90 and begin at 0.70, detached from the 0.60
            // ring on both ends.
            g.DrawEllipse(pen, new RectangleF(center.X - (radius * 0.60f), center.Y - (radius * 0.60f), radius * 0.60f * 2f, radius * 0.60f * 2f));
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4.0;
                float dx = (float)Math.Cos(angle), dy = (float)Math.Sin(angle);
                g.DrawLine(pen, new PointF(center.X + (dx * radius * 0.70f), center.Y + (dy * radius * 0.70f)),
                    new PointF(center.X + (dx * radius * 0.90f), center.Y + (dy * radius * 0.90f)));
            }
        }

        public static Drawable TabRow(string title, bool selected, Action onClick,
            Action? onBeforeClick = null, bool showBulb = false, BulbState bulbState = BulbState.On,
            Action? onBulbClick = null, int width = 160, int indent = 0, bool muted = false)
        {
            var size = new Size(width, 34);
            // The rightmost 32 px form the bulb's hit zone. The bulb is centred 20 px from the
            // right, so the whole 9 px glyph falls inside it.
            RectangleF bulbZone = new RectangleF(size.Width - 32, 0, 32, size.Height);
            var hovering = false;

            var drawable = new Drawable { Size = size, Cursor = Cursors.Pointer };
            // Muted rows state why they are greyed in the tooltip, since the title alone does not.
            drawable.ToolTip = muted ? title + " — no geometry in use" : title;

            drawable.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.AntiAlias = true;
                var bounds = new RectangleF(PointF.Empty, size);

                // Selected beats hover, so a selected row does not change colour under the cursor.
                if (selected)
                {
                    g.FillRectangle(Colors.White, bounds);
                }
                else if (hovering)
                {
                    g.FillRectangle(RailHoverColor, bounds);
                }

                if (selected)
                {
                    // The 3 px brand bar on the left edge is the selection accent, drawn over the
                    // white fill.
                    g.FillRectangle(BrandColor, new RectangleF(0, 0, 3, size.Height));
                }

                Color foreground = muted
                    ? Color.FromArgb(169, 162, 155)
                    : (selected ? Color.FromArgb(32, 32, 32) : Color.FromArgb(69, 69, 69));
                var font = new Font(FontFamilies.Sans, 9.0f, selected ? FontStyle.Bold : FontStyle.None);
                SizeF titleSize = g.MeasureString(font, title);
                // The title is clipped 4 px short of the bulb zone when a bulb is shown, so long
                // titles never run under the bulb. Without a bulb, 8 px are kept clear of the
                // right edge.
                float titleClipRight = showBulb ? (bulbZone.X - 4) : (size.Width - 8);

                g.SetClip(new RectangleF(0, 0, titleClipRight, size.Height));
                // The indent shifts only the text; the selection bar and fills always start at x =
                // 0.
                g.DrawText(font, foreground, new PointF(16 + indent, (size.Height - titleSize.Height) / 2f), title);
                g.ResetClip();

                if (showBulb)
                {
                    var bulbIconRect = new RectangleF(
                        size.Width - BulbCenterFromRight - (BulbIconWidth / 2f),
                        (size.Height - BulbIconHeight) / 2f,
                        BulbIconWidth,
                        BulbIconHeight);
                    DrawBulbIcon(g, bulbIconRect, bulbState);
                }
            };
            drawable.MouseEnter += (s, e) =>
            {
                hovering = true;
                drawable.Invalidate();
            };
            drawable.MouseLeave += (s, e) =>
            {
                hovering = false;
                drawable.Invalidate();
            };
            drawable.MouseDown += (s, e) =>
            {
                onBeforeClick?.Invoke();
                e.Handled = true;
            };
            drawable.MouseUp += (s, e) =>
            {
                if (e.Buttons != MouseButtons.Primary)
                {
                    return;
                }

                // A click in the bulb zone goes only to the bulb handler and does not also select
                // the row. Without a bulb handler, the zone selects like the rest of the row.
                if (showBulb && onBulbClick != null && bulbZone.Contains(e.Location))
                {
                    onBulbClick();
                    return;
                }

                onClick();
            };

            return drawable;
        }

        public static Drawable SubsystemHeaderRow(string title, bool collapsed, Action onToggleCollapse,
            Action? onBeforeClick = null, bool showBulb = false, bool isOff = false, Action? onBulbClick = null,
            int width = 160, bool selected = false, Action? onSelect = null)
        {
            var size = new Size(width, 30);
            RectangleF bulbZone = new RectangleF(size.Width - 32, 0, 32, size.Height);
            // The left 28 px hold the disclosure triangle; the title starts at x = 28, right after
            // it.
            RectangleF triangleZone = new RectangleF(0, 0, 28, size.Height);
            var hovering = false;

            var drawable = new Drawable { Size = size, Cursor = Cursors.Pointer, ToolTip = title };

            drawable.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.AntiAlias = true;
                var bounds = new RectangleF(PointF.Empty, size);
                if (selected)
                {
                    g.FillRectangle(Colors.White, bounds);
                }
                else if (hovering)
                {
                    g.FillRectangle(RailHoverColor, bounds);
                }

                if (selected)
                {
                    g.FillRectangle(BrandColor, new RectangleF(0, 0, 3, size.Height));
                }

                var foreground = Color.FromArgb(48, 48, 48);
                float centerY = size.Height / 2f;

                var disclosure = new GraphicsPath();
                // Collapsed shows a right-pointing triangle. Expanded shows a small corner
                // triangle pointing down and right.
                if (collapsed)
                {
                    disclosure.MoveTo(15, centerY - 4);
                    disclosure.LineTo(21, centerY);
                    disclosure.LineTo(15, centerY + 4);
                }
                else
                {
                    disclosure.MoveTo(21, centerY - 3.5f);
                    disclosure.LineTo(21, centerY + 3.5f);
                    disclosure.LineTo(14, centerY + 3.5f);
                }
                disclosure.CloseFigure();
                g.FillPath(foreground, disclosure);

                var font = new Font(FontFamilies.Sans, 9.0f, FontStyle.Bold);
                SizeF titleSize = g.MeasureString(font, title);
                float titleClipRight = showBulb ? (bulbZone.X - 4) : (size.Width - 8);

                g.SetClip(new RectangleF(0, 0, titleClipRight, size.Height));
                g.DrawText(font, Color.FromArgb(32, 32, 32), new PointF(28, (size.Height - titleSize.Height) / 2f), title);
                g.ResetClip();

                if (showBulb)
                {
                    var bulbIconRect = new RectangleF(
                        size.Width - BulbCenterFromRight - (BulbIconWidth / 2f),
                        (size.Height - BulbIconHeight) / 2f,
                        BulbIconWidth,
                        BulbIconHeight);
                    DrawBulbIcon(g, bulbIconRect, isOff ? BulbState.Off : BulbState.On);
                }
            };
            drawable.MouseEnter += (s, e) =>
            {
                hovering = true;
                drawable.Invalidate();
            };
            drawable.MouseLeave += (s, e) =>
            {
                hovering = false;
                drawable.Invalidate();
            };
            drawable.MouseDown += (s, e) =>
            {
                onBeforeClick?.Invoke();
                e.Handled = true;
            };
            drawable.MouseUp += (s, e) =>
            {
                if (e.Buttons != MouseButtons.Primary)
                {
                    return;
                }

                // The bulb check comes first, so a bulb click never also collapses or selects.
                if (showBulb && onBulbClick != null && bulbZone.Contains(e.Location))
                {
                    onBulbClick();
                    return;
                }

                // The triangle glyph keeps its own collapse/expand affordance;
                // the rest of the header row is the select action.
                if (onSelect == null || triangleZone.Contains(e.Location))
                {
                    onToggleCollapse();
                }
                else
                {
                    onSelect();
                }
            };

            return drawable;
        }

        // The visibility bulb, drawn from a vector outline in an 8.55 x 12.55
        // design box scaled into r. The outline (silhouette, globe interior, base
        // band and nub) is one path filled with the winding rule and stroked in
        // the outline grey. For any state other than On, the interior, base band
        // and nub are first filled with the fill grey; HalfOff clips that fill to
        // the left ~60% of the glyph.
        public static void DrawBulbIcon(Graphics g, RectangleF r, BulbState state)
        {
            // Scale factor that fits the 8.55 x 12.55 design box inside r without distortion; the
            // tighter axis wins. For the row's 9 x 12.6 box, s = min(9/8.55 ≈ 1.053, 12.6/12.55 ≈
            // 1.004) ≈ 1.004.
            float s = Math.Min(r.Width / 8.55f, r.Height / 12.55f);
            // The design coordinates start at (9.15, 9.95), not at zero, so that origin is
            // subtracted after scaling. The scaled box is also centered horizontally in r, so any
            // slack on the looser axis is split evenly.
            float dx = r.X + (r.Width - 8.55f * s) / 2f - 9.15f * s;
            // Same mapping for Y: center the scaled 12.55-unit height in r, then shift by the
            // design origin's 9.95.
            float dy = r.Y + (r.Height - 12.55f * s) / 2f - 9.95f * s;

            // Maps a design-space point into r; every path helper below goes through this, so
            // changing s, dx or dy moves the whole glyph together.
            PointF P(float x, float y) => new PointF(x * s + dx, y * s + dy);

            void AddOuterSilhouette(GraphicsPath p)
            {
                p.MoveTo(P(17.6f, 13.7f));
                p.AddBezier(P(17.6f, 13.7f), P(17.5f, 12.9f), P(17.2f, 12.1f), P(16.6f, 11.5f));
                p.AddBezier(P(16.6f, 11.5f), P(15.4f, 10.1f), P(13.5f, 9.7f), P(11.8f, 10.4f));
                p.AddBezier(P(11.8f, 10.4f), P(11.3f, 10.6f), P(10.9f, 10.9f), P(10.5f, 11.2f));
                p.AddBezier(P(10.5f, 11.2f), P(9.7f, 11.9f), P(9.3f, 12.8f), P(9.2f, 13.9f));
                p.AddBezier(P(9.2f, 13.9f), P(9.1f, 14.8f), P(9.4f, 15.7f), P(10.0f, 16.4f));
                p.LineTo(P(10.5f, 16.9f));
                p.AddBezier(P(10.5f, 16.9f), P(10.9f, 17.3f), P(11.2f, 17.7f), P(11.4f, 18.3f));
                p.AddBezier(P(11.4f, 18.3f), P(11.6f, 18.9f), P(11.7f, 19.5f), P(11.7f, 20.1f));
                p.LineTo(P(11.7f, 21.3f));
                p.AddBezier(P(11.7f, 21.3f), P(11.7f, 21.6f), P(11.9f, 21.8f), P(12.2f, 21.9f));
                p.AddBezier(P(12.2f, 21.9f), P(12.3f, 22.2f), P(12.5f, 22.4f), P(12.8f, 22.5f));
                p.AddBezier(P(12.8f, 22.5f), P(13.5f, 22.8f), P(14.4f, 22.6f), P(14.6f, 21.9f));
                p.AddBezier(P(14.6f, 21.9f), P(14.9f, 21.8f), P(15.1f, 21.6f), P(15.1f, 21.3f));
                p.LineTo(P(15.1f, 20.2f));
                p.AddBezier(P(15.1f, 20.2f), P(15.1f, 18.9f), P(15.5f, 17.8f), P(16.4f, 16.9f));
                p.AddBezier(P(16.4f, 16.9f), P(17.3f, 15.9f), P(17.7f, 14.9f), P(17.6f, 13.7f));
                p.CloseFigure();
            }

            void AddGlobeInterior(GraphicsPath p)
            {
                p.MoveTo(P(17.1f, 14.5f));
                p.AddBezier(P(17.1f, 14.5f), P(17.0f, 15.2f), P(16.7f, 15.7f), P(16.3f, 16.2f));
                p.AddBezier(P(16.3f, 16.2f), P(15.9f, 16.6f), P(15.5f, 17.0f), P(15.2f, 17.5f));
                p.AddBezier(P(15.2f, 17.5f), P(14.8f, 18.2f), P(14.6f, 19.0f), P(14.6f, 19.8f));
                p.LineTo(P(12.2f, 19.8f));
                p.AddBezier(P(12.2f, 19.8f), P(12.2f, 18.5f), P(11.7f, 17.3f), P(10.8f, 16.5f));
                p.AddBezier(P(10.8f, 16.5f), P(10.5f, 16.2f), P(10.3f, 15.9f), P(10.1f, 15.6f));
                p.AddBezier(P(10.1f, 15.6f), P(9.8f, 15.1f), P(9.7f, 14.5f), P(9.7f, 13.8f));
                p.AddBezier(P(9.7f, 13.8f), P(9.8f, 12.7f), P(10.4f, 11.7f), P(11.4f, 11.2f));
                p.AddBezier(P(11.4f, 11.2f), P(12.6f, 10.5f), P(14.2f, 10.5f), P(15.4f, 11.2f));
                p.AddBezier(P(15.4f, 11.2f), P(16.6f, 11.8f), P(17.3f, 13.1f), P(17.1f, 14.5f));
                p.CloseFigure();
            }

            void AddBaseBand(GraphicsPath p)
            {
                p.MoveTo(P(14.4f, 21.2f));
                p.LineTo(P(12.4f, 21.2f));
                p.AddBezier(P(12.4f, 21.2f), P(12.3f, 21.2f), P(12.2f, 21.1f), P(12.2f, 21.0f));
                p.LineTo(P(12.2f, 20.2f));
                p.LineTo(P(14.6f, 20.2f));
                p.LineTo(P(14.6f, 21.0f));
                p.AddBezier(P(14.6f, 21.0f), P(14.6f, 21.2f), P(14.6f, 21.3f), P(14.4f, 21.2f));
                p.CloseFigure();
            }

            void AddBottomNub(GraphicsPath p)
            {
                p.MoveTo(P(12.8f, 21.7f));
                p.LineTo(P(14.1f, 21.7f));
                p.AddBezier(P(14.1f, 21.7f), P(13.8f, 22.1f), P(13.1f, 22.1f), P(12.8f, 21.7f));
                p.CloseFigure();
            }

            // The grey fill must be painted before the outline so the outline strokes sit on top
            // of it. In the On state nothing is filled, and the background shows through the
            // interior.
            if (state != BulbState.On)
            {
                // Fill the globe interior, base band and nub behind the outline.
                var fillPath = new GraphicsPath();
                // The fill path reuses the same interior, band and nub figures as the outline, so
                // the fill always lines up with the outline's holes.
                AddGlobeInterior(fillPath);
                AddBaseBand(fillPath);
                AddBottomNub(fillPath);

                if (state == BulbState.HalfOff)
                {
                    // Clip to the glyph's own left ~60%.
                    g.SetClip(new RectangleF(r.X - 1f, r.Y - 1f, r.Width * 0.6f + 1f, r.Height + 2f));
                }

                g.FillPath(BulbFillColor, fillPath);

                if (state == BulbState.HalfOff)
                {
                    // The clip is reset only when it was set, so the caller's later drawing in
                    // this paint pass is not clipped to the bulb.
                    g.ResetClip();
                }
            }

            // Winding fill lets the silhouette and the inner figures be filled as one path, in one
            // colour, without relying on even-odd holes.
            var outlinePath = new GraphicsPath { FillMode = FillMode.Winding };
            AddOuterSilhouette(outlinePath);
            AddGlobeInterior(outlinePath);
            AddBaseBand(outlinePath);
            AddBottomNub(outlinePath);

            // The path is filled and then stroked in the same grey. The 0.6 stroke thickens the
            // thin curves so they stay visible at about 9 px wide.
            g.FillPath(BulbOutlineColor, outlinePath);
            g.DrawPath(new Pen(BulbOutlineColor, 0.6f), outlinePath);
        }

        /// <summary>
        /// A ComboBox-style picker field: a rounded, bordered field showing the
        /// current text (ellipsized to fit) with a small dropdown arrow on its right.
        /// A left mouse-down hands the field itself to <paramref name="onClick"/>.
        /// </summary>
        public static Drawable PickerField(Func<string> getText, Action<Drawable> onClick, Action? onBeforeClick = null)
        {
            var field = new Drawable { Height = 26, Cursor = Cursors.Pointer };
            bool hover = false;
            var font = new Font(FontFamilies.Sans, 9.0f, FontStyle.None);

            field.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.AntiAlias = true;
                // The 0.75 px inset keeps the 1 px antialiased border inside the client area, so
                // its outer half is not cut off at the edges.
                var bounds = new RectangleF(0.75f, 0.75f, field.ClientSize.Width - 1.5f, field.ClientSize.Height - 1.5f);
                IGraphicsPath path = GraphicsPath.GetRoundRect(bounds, 4f);
                g.FillPath(hover ? Color.FromArgb(246, 245, 243) : Colors.White, path);
                g.DrawPath(new Pen(hover ? FieldBorderHoverColor : FieldBorderColor, 1.0f), path);

                float centerY = bounds.Top + bounds.Height / 2f;
                // The arrow's centre sits 13 px in from the right border; it spans 4 px either
                // side, so it occupies roughly the last 17 px.
                float arrowLeft = bounds.Right - 13f;
                g.FillPolygon(FieldGlyphColor, new[]
                {
                    new PointF(arrowLeft - 4f, centerY - 2f),
                    new PointF(arrowLeft + 4f, centerY - 2f),
                    new PointF(arrowLeft, centerY + 3f),
                });

                // A null getter, or a getter returning null, draws an empty field rather than
                // throwing.
                string text = getText?.Invoke() ?? "";
                // 30 px are reserved: 8 px left padding plus the dropdown-arrow area on the right.
                float maxTextWidth = bounds.Width - 30f;
                // Truncation runs only when there is real room (more than 12 px) and some text.
                // Otherwise the full string is drawn and clipped by the control.
                if (maxTextWidth > 12f && text.Length > 0)
                {
                    if (font.MeasureString(text).Width > maxTextWidth)
                    {
                        // Starts one character short of the full text, since the full text is
                        // already known not to fit.
                        int end = text.Length - 1;
                        // The loop stops at two characters, so at least one character plus the
                        // ellipsis is always kept, even if that still overflows. TrimEnd prevents
                        // a dangling space before the "…".
                        while (end > 1 && font.MeasureString(text.Substring(0, end).TrimEnd() + "…").Width > maxTextWidth)
                        {
                            end--;
                        }

                        text = text.Substring(0, end).TrimEnd() + "…";
                    }
                }

                SizeF textSize = font.MeasureString(text);
                g.DrawText(font, FieldTextColor, new PointF(bounds.Left + 8f, centerY - textSize.Height / 2f), text);
            };
            field.MouseEnter += (s, e) =>
            {
                hover = true;
                field.Invalidate();
            };
            field.MouseLeave += (s, e) =>
            {
                hover = false;
                field.Invalidate();
            };
            field.MouseDown += (s, e) =>
            {
                if (e.Buttons != MouseButtons.Primary)
                {
                    return;
                }

                // Handled is set only for the primary button, so other buttons keep their default
                // mouse-down routing.
                e.Handled = true;
                onBeforeClick?.Invoke();
                // The field passes itself to the callback so the caller can anchor a dropdown or
                // menu under it. The click fires on mouse-down, not on mouse-up.
                onClick?.Invoke(field);
            };

            return field;
        }

        /// <summary>
        /// A plain text/glyph button with the picker field's own border and fill,
        /// and an optional <paramref name="accent"/> color that replaces the
        /// fill/border entirely when present and the button is enabled.
        /// </summary>
        public static Drawable ActionButton(string? glyph, string label, Action onClick,
            string? tooltip = null, Action? onBeforeClick = null, bool enabled = true, Color? accent = null)
        {
            var font = new Font(FontFamilies.Sans, 9.0f, FontStyle.None);
            var glyphFont = new Font(FontFamilies.Sans, 10.0f, FontStyle.None);
            float labelWidth = font.MeasureString(label ?? "").Width;
            // The 5 px gap added here must match the advance applied after the glyph in Paint, or
            // the label would overrun the measured width.
            float glyphWidth = string.IsNullOrEmpty(glyph) ? 0f : glyphFont.MeasureString(glyph!).Width + 5f;
            var button = new Drawable
            {
                Size = new Size((int)Math.Ceiling(labelWidth + glyphWidth) + 24, 26),
                Cursor = enabled ? Cursors.Pointer : Cursors.Default,
                ToolTip = tooltip,
            };
            bool hover = false;

            button.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.AntiAlias = true;
                var bounds = new RectangleF(0.75f, 0.75f, button.ClientSize.Width - 1.5f, button.ClientSize.Height - 1.5f);
                IGraphicsPath path = GraphicsPath.GetRoundRect(bounds, 4f);

                Color foreground;
                if (accent.HasValue && enabled)
                {
                    Color baseAccent = accent.Value;
                    // On hover the accent is lightened by 22 per channel, clamped at 255. For
                    // example, (177, 100, 64) becomes (199, 122, 86).
                    Color filled = hover
                        ? Color.FromArgb(Math.Min(255, baseAccent.Rb + 22), Math.Min(255, baseAccent.Gb + 22), Math.Min(255, baseAccent.Bb + 22))
                        : baseAccent;
                    g.FillPath(filled, path);
                    // The border stays the unlightened accent, so the edge still reads as the
                    // accent colour while hovered.
                    g.DrawPath(new Pen(baseAccent, 1.0f), path);
                    foreground = Colors.White;
                }
                else
                {
                    g.FillPath(!enabled ? Color.FromArgb(243, 242, 240) : (hover ? Color.FromArgb(233, 235, 237) : Color.FromArgb(246, 247, 248)), path);
                    g.DrawPath(new Pen(hover && enabled ? FieldBorderHoverColor : FieldBorderColor, 1.0f), path);
                    foreground = enabled ? FieldTextColor : Color.FromArgb(165, 163, 160);
                }

                float centerY = bounds.Top + bounds.Height / 2f;
                float x = bounds.Left + 10f;
                if (!string.IsNullOrEmpty(glyph))
                {
                    SizeF glyphSize = glyphFont.MeasureString(glyph!);
                    g.DrawText(glyphFont, foreground, new PointF(x, centerY - glyphSize.Height / 2f), glyph!);
                    x += glyphSize.Width + 5f;
                }

                SizeF labelSize = font.MeasureString(label ?? "");
                g.DrawText(font, foreground, new PointF(x, centerY - labelSize.Height / 2f), label ?? "");
            };

            // A disabled button gets no mouse handlers, so it never shows hover and never fires;
            // toggling enabled means rebuilding the button.
            if (enabled)
            {
                button.MouseEnter += (s, e) =>
                {
                    hover = true;
                    button.Invalidate();
                };
                button.MouseLeave += (s, e) =>
                {
                    hover = false;
                    button.Invalidate();
                };
                button.MouseDown += (s, e) =>
                {
                    if (e.Buttons != MouseButtons.Primary)
                    {
                        return;
                    }

                    e.Handled = true;
                    onBeforeClick?.Invoke();
                    // Like PickerField, it fires on left mouse-down rather than mouse-up.
                    onClick?.Invoke();
                };
            }

            return button;
        }

        /// <summary>
        /// A flat, single-color swatch button that fires <paramref name="onClick"/>
        /// (e.g. to show a color picker) on left-click, running
        /// <paramref name="onBeforeClick"/> on mouse-down first. The swatch's own
        /// light border replaces any distinct hover or active affordance.
        /// </summary>
        public static Drawable ColorSwatchButton(Func<Color> getColor, Action onClick, Size? size = null, Action? onBeforeClick = null)
        {
            Size actualSize = size ?? new Size(64, 24);

            return FlatClickable(actualSize, tooltip: null, paint: (g, hovering) =>
            {
                // Antialiasing is switched off only for the swatch and restored before returning,
                // leaving the shared setting from FlatClickable as it was.
                g.AntiAlias = false; // a solid swatch reads cleaner without AA edges
                var bounds = new RectangleF(PointF.Empty, actualSize);
                g.FillRectangle(getColor(), bounds);
                // The rectangle is one pixel smaller so the right and bottom border lines land
                // inside the control instead of just past it.
                g.DrawRectangle(new Pen(CardBorderColor, 1), new RectangleF(0, 0, actualSize.Width - 1, actualSize.Height - 1));
                g.AntiAlias = true;
            }, onClick, onBeforeClick);
        }

        /// <summary>
        /// A single-line label that clips (rather than wraps or overflows) at its own
        /// bounds, drawing its text explicitly. Re-reads its size every paint, so a
        /// stretching <c>TableLayout</c> cell resizes it correctly.
        /// </summary>
        public static Drawable TruncatingLabel(string text, Font font, Color color)
        {
            var drawable = new Drawable();
            drawable.Paint += (s, e) =>
            {
                e.Graphics.AntiAlias = true;
                // The clip uses the control's current size each paint, so text is cut at whatever
                // width the layout gives it.
                e.Graphics.SetClip(new RectangleF(0, 0, drawable.Width, drawable.Height));
                SizeF textSize = e.Graphics.MeasureString(font, text);
                var origin = new PointF(0f, (drawable.Height - textSize.Height) / 2f);
                e.Graphics.DrawText(font, color, origin, text);
                e.Graphics.ResetClip();
            };
            return drawable;
        }

        /// <summary>
        /// The Facet brand mark -- three horizontal bars, each with a round knob --
        /// drawn with vector primitives at the given pixel size.
        /// </summary>
        public static Drawable LogoIcon(int size)
        {
            var drawable = new Drawable { Size = new Size(size, size) };

            drawable.Paint += (s, e) =>
            {
                e.Graphics.AntiAlias = true;
                // The mark is designed on a 32-unit grid. A size of 16 gives a scale of 0.5, so
                // bars span x 2 to 14.
                float scale = size / 32f;
                var barColor = Color.FromArgb(38, 34, 31);
                var knobColor = Color.FromArgb(176, 100, 64);

                void bar(float y, float cx, float cy)
                {
                    e.Graphics.FillRectangle(barColor, 4f * scale, y * scale, 24f * scale, 3f * scale);
                    // Each knob is a 9-unit dark disc with a 6-unit coloured disc on top, leaving
                    // a 1.5-unit dark ring around it.
                    e.Graphics.FillEllipse(barColor, (cx - 4.5f) * scale, (cy - 4.5f) * scale, 9f * scale, 9f * scale);
                    e.Graphics.FillEllipse(knobColor, (cx - 3f) * scale, (cy - 3f) * scale, 6f * scale, 6f * scale);
                }

                // The knob centres sit at y = bar top + 1.5, the middle of the 3-unit bar. The
                // varying x positions stagger the knobs like sliders.
                bar(5.5f, 21f, 7f);
                bar(14.5f, 10f, 16f);
                bar(23.5f, 17f, 25f);
            };

            return drawable;
        }
    }
}
