// Stand-in for Rhino (RhinoCommon): views, viewports, display modes, conduits and the display pipeline — they keep their state and draw nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Point = System.Drawing.Point;

namespace Rhino.Display
{
    public enum DefinedViewportProjection
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 3,
        Right = 4,
        Front = 5,
        Back = 6,
        Perspective = 7
    }

    public enum PointStyle
    {
        Simple = 0,
        ControlPoint = 1,
        ActivePoint = 2,
        RoundSimple = 4,
        RoundControlPoint = 5,
        RoundActivePoint = 6
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            Document = doc;
            Floating = floating;
            ScreenRectangle = position;
            MainViewport = new RhinoViewport(this, title, projection, position.Size);
        }

        public RhinoDoc Document { get; }

        public RhinoViewport MainViewport { get; }

        public RhinoViewport ActiveViewport => MainViewport;

        public bool Floating { get; set; }

        public bool Maximized { get; set; }

        /// <summary>
        /// Fixed at construction: moving or resizing never changes it, unlike Rhino, where it
        /// reports the window's current place on screen.
        /// </summary>
        public Rectangle ScreenRectangle { get; }

        // There is no native window.
        public IntPtr Handle => IntPtr.Zero;

        /// <summary>
        /// Does nothing here, while Rhino repaints the view.
        /// </summary>
        public void Redraw()
        {
        }

        /// <summary>
        /// Only takes the view out of the document's view table and always returns true; no window
        /// is closed.
        /// </summary>
        public bool Close()
        {
            Document?.Views.Remove(this);
            return true;
        }
    }

    public class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
    }

    // A camera (location, direction, up) over a frustum as wide as the last zoom; the screen mapping is a parallel one.
    public class RhinoViewport
    {
        Plane _cplane = Plane.WorldXY;
        double _frustumWidth = 100.0;

        internal RhinoViewport(RhinoView parentView, string name, DefinedViewportProjection projection, Size size)
        {
            ParentView = parentView;
            Name = name;
            Size = size;
            Vector3d direction, up;
            switch (projection)
            {
                case DefinedViewportProjection.Top: direction = -Vector3d.ZAxis; up = Vector3d.YAxis; break;
                case DefinedViewportProjection.Bottom: direction = Vector3d.ZAxis; up = -Vector3d.YAxis; break;
                case DefinedViewportProjection.Front: direction = Vector3d.YAxis; up = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Back: direction = -Vector3d.YAxis; up = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Right: direction = -Vector3d.XAxis; up = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Left: direction = Vector3d.XAxis; up = Vector3d.ZAxis; break;
                default: direction = new Vector3d(-1, 1, -1); up = new Vector3d(-1, 1, 2); break;
            }
            direction.Unitize();
            up.Unitize();
            CameraTarget = Point3d.Origin;
            CameraDirection = direction;
            CameraUp = up;
            CameraLocation = CameraTarget - direction * _frustumWidth;
        }

        internal RhinoView ParentView { get; }

        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; set; }

        public Size Size { get; set; }

        public Rectangle Bounds => new Rectangle(Point.Empty, Size);

        public Point3d CameraLocation { get; private set; }

        public Point3d CameraTarget { get; private set; }

        public Vector3d CameraDirection { get; private set; }

        public Vector3d CameraUp { get; private set; }

        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe");

        public bool ConstructionGridVisible { get; set; } = true;

        public bool ConstructionAxesVisible { get; set; } = true;

        public bool WorldAxesVisible { get; set; } = true;

        public void SetConstructionPlane(ConstructionPlane cplane)
        {
            if (cplane != null) _cplane = cplane.Plane;
        }

        // A plan view looking down the plane's normal, with the plane as construction plane.
        public bool SetToPlanView(Point3d planeOrigin, Vector3d planeXaxis, Vector3d planeYaxis, bool setConstructionPlane)
        {
            var plane = new Plane(planeOrigin, planeXaxis, planeYaxis);
            if (!plane.IsValid) return false;
            CameraTarget = planeOrigin;
            CameraDirection = -plane.ZAxis;
            CameraUp = plane.YAxis;
            CameraLocation = planeOrigin + plane.ZAxis * _frustumWidth;
            if (setConstructionPlane) _cplane = plane;
            return true;
        }

        /// <summary>
        /// The frustum becomes 1.1 times the box diagonal, and the camera only slides to centre on
        /// the box without coming closer than before: a box with diagonal 10 gives a width of 11,
        /// while a camera 100 away stays 100 away.
        /// </summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            double diagonal = box.Diagonal.Length;
            if (diagonal > 0) _frustumWidth = diagonal * 1.1;
            double distance = CameraLocation.DistanceTo(CameraTarget);
            CameraTarget = box.Center;
            CameraLocation = CameraTarget - CameraDirection * Math.Max(distance, _frustumWidth);
            return true;
        }

        /// <summary>
        /// Only World to Screen and its inverse are built; any other pair of systems gives
        /// Transform.Unset, while Rhino also maps the clip and camera systems.
        /// </summary>
        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            if (sourceSystem == destinationSystem) return Transform.Identity;
            var world = WorldToScreen();
            if (sourceSystem == CoordinateSystem.World && destinationSystem == CoordinateSystem.Screen) return world;
            if (sourceSystem == CoordinateSystem.Screen && destinationSystem == CoordinateSystem.World && world.TryGetInverse(out var inverse)) return inverse;
            return Transform.Unset;
        }

        // Camera frame to screen pixels: x right, y down, the target at the centre.
        Transform WorldToScreen()
        {
            var camera = new Plane(CameraTarget, Vector3d.CrossProduct(CameraDirection, CameraUp), CameraUp);
            // Pixels per model unit: an 800-pixel-wide viewport over the default frustum width of
            // 100 maps one unit to 8 pixels. The same scale is used in every view, with no
            // perspective foreshortening even in the Perspective view.
            double scale = Size.Width > 0 ? Size.Width / _frustumWidth : 1.0;
            var toCamera = Transform.PlaneToPlane(camera, Plane.WorldXY);
            var flip = Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis));
            var zoom = Transform.Scale(Point3d.Origin, scale);
            var centre = Transform.Translation(new Vector3d(Size.Width / 2.0, Size.Height / 2.0, 0));
            return centre * zoom * flip * toCamera;
        }
    }

    public class DisplayPipelineAttributes
    {
        public enum FrameBufferFillMode
        {
            DefaultColor = 1,
            SolidColor = 2,
            Gradient2Color = 3,
            Gradient4Color = 4,
            Bitmap = 5,
            Renderer = 6,
            Transparent = 7
        }

        Color _fill;

        public FrameBufferFillMode FillMode { get; set; } = FrameBufferFillMode.DefaultColor;

        public void SetFill(Color singleColor) => _fill = singleColor;

        internal DisplayPipelineAttributes Copy() => (DisplayPipelineAttributes)MemberwiseClone();
    }

    // The display modes of a plain Rhino, plus the copies made of them.
    public class DisplayModeDescription
    {
        static readonly List<DisplayModeDescription> s_modes = new[] { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Arctic", "Pen" }
            .Select(n => new DisplayModeDescription(n, new DisplayPipelineAttributes())).ToList();

        DisplayModeDescription(string name, DisplayPipelineAttributes attributes)
        {
            EnglishName = name;
            DisplayAttributes = attributes;
        }

        /// <summary>
        /// A new Guid each session, so a saved Id of a built-in mode will not find it in a later
        /// session; Rhino's built-in modes keep fixed Ids.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        public string EnglishName { get; }

        public DisplayPipelineAttributes DisplayAttributes { get; }

        public static DisplayModeDescription GetDisplayMode(Guid id) => s_modes.FirstOrDefault(m => m.Id == id);

        public static DisplayModeDescription FindByName(string englishName) =>
            s_modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

        public static Guid CopyDisplayMode(Guid id, string name)
        {
            var source = GetDisplayMode(id);
            if (source == null || string.IsNullOrEmpty(name)) return Guid.Empty;
            var copy = new DisplayModeDescription(name, source.DisplayAttributes.Copy());
            s_modes.Add(copy);
            return copy.Id;
        }

        /// <summary>
        /// Only reports whether the mode is one of the listed ones and stores nothing, while Rhino
        /// saves the changed settings.
        /// </summary>
        public static bool UpdateDisplayMode(DisplayModeDescription displayMode) => displayMode != null && s_modes.Contains(displayMode);

        public override string ToString() => EnglishName;
    }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
            Transparency = transparency;
        }

        public Color Diffuse { get; set; }

        public double Transparency { get; set; }
    }

    public class Text3d : IDisposable
    {
        public Text3d(string text, Plane plane, double height)
        {
            Text = text;
            TextPlane = plane;
            Height = height;
        }

        public string Text { get; set; }

        internal Plane TextPlane { get; }

        public double Height { get; set; }

        public void Dispose()
        {
        }
    }

    // What a conduit draws in: the depth flags and model transforms are kept, nothing is drawn.
    public class DisplayPipeline
    {
        readonly Stack<Transform> _modelTransforms = new Stack<Transform>();
        readonly List<Plane> _clippingPlanes = new List<Plane>();
        bool _depthTesting = true;
        bool _depthWriting = true;

        internal DisplayPipeline(RhinoViewport viewport)
        {
            Viewport = viewport;
        }

        public RhinoViewport Viewport { get; }

        public void EnableDepthTesting(bool enable) => _depthTesting = enable;

        public void EnableDepthWriting(bool enable) => _depthWriting = enable;

        public void PushModelTransform(Transform xform) => _modelTransforms.Push(_modelTransforms.Count > 0 ? _modelTransforms.Peek() * xform : xform);

        public void PopModelTransform()
        {
            if (_modelTransforms.Count > 0) _modelTransforms.Pop();
        }

        public int AddClippingPlane(Point3d point, Vector3d normal)
        {
            _clippingPlanes.Add(new Plane(point, normal));
            return _clippingPlanes.Count - 1;
        }

        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) { }
        public void DrawPatternedLine(Line line, Color color, int pattern, int thickness) { }
        public void DrawPatternedPolyline(IEnumerable<Point3d> polyline, Color color, int pattern, int thickness, bool close) { }
        public void DrawArrow(Line line, Color color) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawSurface(Surface surface, Color wireColor, int wireDensity) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawMeshFalseColors(Mesh mesh) { }
        public void Draw3dText(Text3d text, Color color) { }
        public void Draw2dLine(PointF from, PointF to, Color color, float thickness) { }
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height) { }
        public void DrawRoundedRectangle(PointF center, float pixelWidth, float pixelHeight, float cornerRadius, Color strokeColor, float strokeWidth, Color fillColor) { }

        // The text's screen rectangle, measured with System.Drawing at the given pixel height.
        public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
        {
            using (var bitmap = new Bitmap(1, 1))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(string.IsNullOrEmpty(fontFace) ? "Arial" : fontFace, Math.Max(1, height), GraphicsUnit.Pixel))
            {
                var size = graphics.MeasureString(text ?? "", font);
                int w = (int)Math.Ceiling(size.Width), h = (int)Math.Ceiling(size.Height);
                int x = (int)definitionPoint.X - (middleJustified ? w / 2 : 0);
                int y = (int)definitionPoint.Y - (middleJustified ? h / 2 : 0);
                return new Rectangle(x, y, w, h);
            }
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport)
        {
            Viewport = viewport;
            Display = new DisplayPipeline(viewport);
        }

        public RhinoViewport Viewport { get; }

        public DisplayPipeline Display { get; }

        public RhinoDoc RhinoDoc => Viewport?.ParentView?.Document;
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        BoundingBox _box = BoundingBox.Empty;

        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport) : base(viewport)
        {
        }

        public void IncludeBoundingBox(BoundingBox box)
        {
            if (box.IsValid) _box.Union(box);
        }
    }

    // Drawing hooks: the enabled state is kept; the stand-in host never draws, so the hooks are not called.
    public class DisplayConduit
    {
        public bool Enabled { get; set; }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
        }

        protected virtual void PreDrawObjects(DrawEventArgs e)
        {
        }

        protected virtual void PostDrawObjects(DrawEventArgs e)
        {
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }
    }
}
