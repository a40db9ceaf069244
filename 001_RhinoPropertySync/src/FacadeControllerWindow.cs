using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Facet;
using Control = Eto.Forms.Control;
using TextBox = Eto.Forms.TextBox;
using Orientation = Eto.Forms.Orientation;
using Panel = Eto.Forms.Panel;
using Button = Eto.Forms.Button;
using ColorDialog = Eto.Forms.ColorDialog;

namespace RhinoPropertySync
{
    // ============================================================================
    // FLOATING FACADE-CONTROLLER WINDOW (Eto)
    //
    // A non-modal Eto window owned by the Rhino main window, so it stays with
    // the application without blocking Rhino's input. It shows its own title
    // bar and hosts the MainDockablePanel below it.
    // ============================================================================
    public partial class FacadeControllerWindow : Eto.Forms.Form
    {
        #region Singleton

        /// <summary>
        /// Single live window per process; the Closed handler clears it so the next ShowOrActivate
        /// builds a fresh one.
        /// </summary>
        private static FacadeControllerWindow _instance;

        public static void ShowOrActivate()
        {
            // A closed window is never reused, because Closed resets the field to null.
            if (_instance == null)
                _instance = new FacadeControllerWindow();
            _instance.Show();
            _instance.BringToFront();
        }

        private FacadeControllerWindow()
        {
            // Created before the layout because the Closed handler and ToggleShade both use it.
            _hostedPanel = new MainDockablePanel();

            Title = "Facet";
            WindowStyle = WindowStyle.None;       // no system title bar — the window
                                                   // has its own title bar
            Resizable = true;
            MovableByWindowBackground = true;
            // Owned by the Rhino main window, so it stays with Rhino without being modal.
            Owner = RhinoEtoApp.MainWindow;

            this.UseRhinoStyle();

            // Default size: 3/4 of screen height, fixed width.
            var workArea = Screen.PrimaryScreen?.WorkingArea;
            // Width is fixed at 560. Height is 3/4 of the working area, e.g. 1400 gives 1050; with
            // no primary screen it falls back to 1000, giving 750.
            ClientSize = new Size(560, (int)((workArea?.Height ?? 1000) * 0.75f));

            // Restore the last remembered location, else place the window against
            // the right edge of the Rhino views.
            Location = LoadSavedLocation() ?? DefaultLocation();

            // Title bar on top, the hosted MainDockablePanel fills the rest.
            var layout = new TableLayout
            {
                Spacing = new Size(0, 0),
                Padding = new Padding(0)
            };
            // The title bar row does not scale in height. The panel row takes all the remaining
            // height.
            layout.Rows.Add(new TableRow(new TableCell(BuildTitleBar(), scaleWidth: true)));
            layout.Rows.Add(new TableRow(new TableCell(_hostedPanel, scaleWidth: true)) { ScaleHeight = true });
            Content = layout;

            // Saves the position, shuts the panel down and releases the singleton. The
            // ReferenceEquals check leaves a newer instance in place.
            Closed += (s, e) => { SaveLocation(); _hostedPanel.Shutdown(); if (ReferenceEquals(_instance, this)) _instance = null; };
            // Fires on every move, so the settings always hold the latest position.
            LocationChanged += (s, e) => SaveLocation();
        }

        // Restores the last saved location, but only if it is still visible on
        // a connected screen (prevents the window from reopening off-screen after
        // a monitor is disconnected or its resolution changes).
        private static Point? LoadSavedLocation()
        {
            try
            {
                var s = FacetPlugin.Instance?.Settings;
                if (s == null) return null;
                // int.MinValue marks a missing key, so a saved 0 still counts as a real position.
                int x = s.GetInteger("FacadeControllerX", int.MinValue);
                int y = s.GetInteger("FacadeControllerY", int.MinValue);
                // Both coordinates must exist and the point must still lie on some connected
                // screen.
                if (x != int.MinValue && y != int.MinValue && GalleryWindow.IsOnAnyScreen(new Point(x, y)))
                    return new Point(x, y);
            }
            catch { }
            // Missing settings, an off-screen point or any exception all lead to the default
            // placement.
            return null;
        }

        private void SaveLocation()
        {
            try
            {
                var s = FacetPlugin.Instance?.Settings;
                if (s == null) return;
                // Rhino persists these settings. Failures are swallowed so that moving or closing
                // the window never throws.
                s.SetInteger("FacadeControllerX", Location.X);
                s.SetInteger("FacadeControllerY", Location.Y);
            }
            catch { }
        }

        // Positions the window against the right edge of the union of the Rhino
        // views, vertically centered on them. Falls back to the right side of the
        // primary screen if no usable view is available.
        private Point DefaultLocation()
        {
            try
            {
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    System.Drawing.Rectangle? draw = null;
                    foreach (var rv in doc.Views)
                    {
                        var r = rv.ScreenRectangle;
                        // Builds the union of all view rectangles, so the window sits beside the
                        // whole view area and not only one viewport.
                        draw = draw == null ? r : System.Drawing.Rectangle.Union(draw.Value, r);
                    }
                    // Union rectangles 200 device pixels wide or narrower are rejected and the
                    // screen fallback is used.
                    if (draw is System.Drawing.Rectangle vr && vr.Width > 200)
                    {
                        // view rect is in device pixels; window position is Eto logical pixels
                        float scale = Screen.PrimaryScreen?.LogicalPixelSize ?? 1f;
                        // Guards against a zero or negative scale before dividing by it.
                        if (scale <= 0) scale = 1f;
                        int rightEdge = (int)(vr.Right / scale);
                        int vTop = (int)(vr.Top / scale);
                        int vH = (int)(vr.Height / scale);
                        // Leaves a 24 px gap to the right edge of the views. For example, a right
                        // edge at 1900 with width 560 gives x = 1316.
                        int x = rightEdge - ClientSize.Width - 24;
                        int y = vTop + (vH - ClientSize.Height) / 2;
                        // Never above 24 px below the top of the views, even when the window is
                        // taller than the views.
                        return new Point(x, Math.Max(vTop + 24, y));
                    }
                }
            }
            catch { }
            // With no primary screen, a 1600x900 area at the origin is assumed.
            var wa = Screen.PrimaryScreen?.WorkingArea ?? new RectangleF(0, 0, 1600, 900);
            int sx = (int)(wa.Right - ClientSize.Width - 24);
            int sy = (int)(wa.Top + (wa.Height - ClientSize.Height) / 2);
            return new Point(sx, sy);
        }
        #endregion

        #region Collapse / close / drag title bar

        /// <summary>
        /// Client height of the collapsed window; it matches the height of the title bar.
        /// </summary>
        private const int TitleBarHeight = 36;

        private readonly MainDockablePanel _hostedPanel;
        private bool _isShaded;
        private int _unshadedHeight;

        // Title bar icon, loaded once from the assembly's embedded resources.
        private static Eto.Drawing.Bitmap _cachedTitleBarIcon;

        private void ToggleShade()
        {
            if (_isShaded)
            {
                // expand back to the remembered height
                ClientSize = new Eto.Drawing.Size(ClientSize.Width, _unshadedHeight);
                _hostedPanel.Visible = true;
                Resizable = true;
            }
            else
            {
                // collapse to just the title bar
                _unshadedHeight = ClientSize.Height;
                _hostedPanel.Visible = false;
                // Resizing is turned off while collapsed, so the user cannot drag the body back
                // open without its content.
                Resizable = false;
                ClientSize = new Eto.Drawing.Size(ClientSize.Width, TitleBarHeight);
            }
            _isShaded = !_isShaded;
        }

        // 32px bitmap of the embedded icon (cached, built once).
        private static Eto.Drawing.Bitmap LoadTitleBarIcon()
        {
            // Also returns null on later calls when an earlier load failed, because the field
            // stays null and loading is retried.
            if (_cachedTitleBarIcon != null) return _cachedTitleBarIcon;

            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // The resource name contains two spaces and must match the embedded name exactly.
                using (var s = asm.GetManifestResourceStream("Facet.Facet_Icon  32x32.ico"))
                {
                    if (s == null) return null;
                    using (var icon = new System.Drawing.Icon(s, 32, 32))
                    using (var bmp = icon.ToBitmap())
                    using (var ms = new System.IO.MemoryStream())
                    {
                        // Converted through PNG in memory, because Eto cannot use a System.Drawing
                        // bitmap directly.
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // Rewinds the stream so Eto reads the PNG from the start.
                        ms.Position = 0;
                        _cachedTitleBarIcon = new Eto.Drawing.Bitmap(ms);
                    }
                }
            }
            catch { _cachedTitleBarIcon = null; }
            return _cachedTitleBarIcon;
        }
        #endregion

        #region Title bar handlers

        private void FacadeControllerWindow_Closed(object sender, EventArgs e)
        {
            SaveLocation();
            _hostedPanel.Shutdown();
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        private void FacadeControllerWindow_LocationChanged(object sender, EventArgs e)
        {
            SaveLocation();
        }

        private void TitleBtn_Minimize()
        {
            WindowState = WindowState.Minimized;
        }

        private void TitleBtn_Shade(object sender, Eto.Forms.MouseEventArgs e)
        {
            ToggleShade();
        }

        // The window's own title bar: logo, title, then shade / minimize / close buttons.
        // Double-clicking the bar shades the window too.
        private Control BuildTitleBar()
        {
            var icon = LoadTitleBarIcon();
            Control logo = icon != null ? new ImageView { Image = icon, Size = new Size(20, 20) } : FacetUiStyle.LogoIcon(20);
            var buttonSize = new Size(40, TitleBarHeight);
            var bar = new TableLayout
            {
                BackgroundColor = FacetUiStyle.TitleBarColor,
                Height = TitleBarHeight,
                Padding = new Padding(10, 0, 0, 0),
                Spacing = new Size(8, 0),
            };
            bar.Rows.Add(new TableRow(
                new TableCell(FacetUiStyle.CenterVertically(logo)),
                new TableCell(new Label { Text = Title, VerticalAlignment = VerticalAlignment.Center, TextColor = Color.FromArgb(64, 64, 64) }, true),
                new TableCell(FacetUiStyle.TitleBarButton("▴", buttonSize, ToggleShade)),
                new TableCell(FacetUiStyle.TitleBarButton("–", buttonSize, TitleBtn_Minimize)),
                new TableCell(FacetUiStyle.TitleBarButton("✕", buttonSize, Close, isCloseButton: true))));
            bar.MouseDoubleClick += TitleBtn_Shade;
            return bar;
        }
        #endregion

    }
}
