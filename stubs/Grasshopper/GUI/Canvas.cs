// Stand-in for Grasshopper: the editor window, the canvas and canvas mouse events; they keep their state and draw nothing.
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse
    {
        Ignore,
        Capture,
        Release,
        Handled,
    }

    public enum GH_CanvasChannel
    {
        First = 0,
        Groups = 10,
        Wires = 20,
        Objects = 30,
        Overlay = 40,
        Last = 50,
    }

    /// <summary>The canvas transform (canvas units to control pixels): a zoom and an offset.</summary>
    public class GH_Viewport
    {
        public float Zoom { get; set; } = 1f;
        public PointF Tx { get; set; }

        internal PointF ProjectToCanvas(Point control) => new PointF((control.X - Tx.X) / Zoom, (control.Y - Tx.Y) / Zoom);
    }

    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(GH_Viewport viewport, MouseEventArgs e)
        {
            Viewport = viewport ?? new GH_Viewport();
            Button = e?.Button ?? MouseButtons.None;
            CanvasLocation = Viewport.ProjectToCanvas(e == null ? Point.Empty : e.Location);
        }

        public GH_Viewport Viewport { get; }
        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
    }

    /// <summary>The canvas: which document it shows, and the interaction in progress. Redraws do nothing.</summary>
    public class GH_Canvas
    {
        private GH_Document m_document;

        public GH_Document Document
        {
            get => m_document;
            set
            {
                if (ReferenceEquals(m_document, value)) return;
                m_document = value;
                if (value != null && !Instances.DocumentServer.Contains(value)) Instances.DocumentServer.AddDocument(value);
            }
        }

        public bool IsDocument => m_document != null;
        public GH_Viewport Viewport { get; } = new GH_Viewport();
        public object ActiveInteraction { get; set; }
        public bool Enabled { get; set; } = true;
        public bool ModifiersEnabled { get; set; } = true;

        public void Refresh()
        {
        }
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The editor window as a plain object: visibility, window state and opacity are kept; closing by the user raises FormClosing.</summary>
    public class GH_DocumentEditor
    {
        public GH_DocumentEditor()
        {
            Canvas = new Canvas.GH_Canvas();
        }

        public Canvas.GH_Canvas Canvas { get; }
        public bool Visible { get; set; }
        public FormWindowState WindowState { get; set; } = FormWindowState.Normal;
        public double Opacity { get; set; } = 1d;

        public event FormClosingEventHandler FormClosing;

        public void Show() => Visible = true;
        public void Hide() => Visible = false;

        public void BringToFront()
        {
        }

        /// <summary>A close by the user; a handler that cancels keeps the window.</summary>
        public void Close()
        {
            var e = new FormClosingEventArgs(CloseReason.UserClosing, false);
            FormClosing?.Invoke(this, e);
            if (!e.Cancel) Visible = false;
        }
    }
}
