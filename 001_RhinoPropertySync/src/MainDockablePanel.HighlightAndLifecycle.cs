/*
 * Highlights a panel section's Grasshopper output in the Rhino viewport and handles the panel's
 * show, hide and close lifecycle. StartHighlight fills the shared SectionHighlightConduit's
 * geometry list through the Collect helpers, which reduce each data item to a GeometryBase via
 * AppendGooGeometry, and StopHighlight empties and disables it. Shutdown, run on both hide and
 * close, unhooks the idle handler, clears the highlight and switches off previews on every
 * ApplyGradientComponent in every open Grasshopper document. It also defines PanelSection, which
 * derives a section's on, off and idle state from the lock and preview flags of its objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Color = Eto.Drawing.Color;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        private static readonly string[] LinkedUserTextKeys = new[] { "FlipDirection", "FloorStack", "Header Height", "Parapet/Sill Height", "Spacing" };
        private static readonly TimeSpan CreatingFacadeTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Static, so every panel instance shares these dirty flags; both start true.
        /// </summary>
        private static bool _ghDirty = true;
        private static bool _facadeDirty = true;
        private static readonly Color StatusGreen = Color.FromRgb(0x5FA86A);
        private static readonly Color StatusYellow = Color.FromRgb(0xD9B44A);
        private static readonly Color StatusRed = Color.FromRgb(0xC84A3F);
        /// <summary>
        /// One shared empty list instance.
        /// </summary>
        private static readonly List<IGH_DocumentObject> EmptyClaims = new List<IGH_DocumentObject>();
        static readonly Color HeroCardFill = Color.FromArgb(245, 244, 242, 255);      // soft cream #F5F4F2
        static readonly Color HeroCardFillHover = Color.FromArgb(238, 237, 235, 255); // hover state
        static readonly Color HeroCardBorder = Color.FromArgb(219, 213, 206, 255);    // hairline #DBD5CE
        static readonly Color HeroCopper = Color.FromArgb(176, 100, 64, 255);         // muted copper #B06440
        static readonly Color HeroTitleColor = Color.FromArgb(34, 34, 34, 255);       // charcoal #222222
        static readonly Color HeroMutedColor = Color.FromArgb(138, 132, 126, 255);    // warm gray #8A847E

        // Vertical canvas centre of a group: its bounds when laid out,
        // otherwise the mean pivot of its members.
        private static float GroupCanvasCenter(GH_Group group)
        {
            // A group whose bounds are not yet computed, or whose attributes throw, falls through
            // to the pivot average below.
            try
            {
                var bounds = group.Attributes.Bounds;
                // A bounds rectangle counts as laid out when either dimension is positive.
                if (bounds.Width > 0f || bounds.Height > 0f)
                    return bounds.Y + bounds.Height / 2f;
            }
            catch
            {
            }
            var members = group.Objects();
            // An empty group returns float.MaxValue, a value larger than any real canvas
            // coordinate.
            if (members == null || members.Count == 0) return float.MaxValue;
            return members.Average(o => o.Attributes.Pivot.Y);
        }

        // Horizontal counterpart of GroupCanvasCenter.
        private static float GroupCanvasCenterX(GH_Group group)
        {
            try
            {
                var bounds = group.Attributes.Bounds;
                if (bounds.Width > 0f || bounds.Height > 0f)
                    return bounds.X + bounds.Width / 2f;
            }
            catch
            {
            }
            var members = group.Objects();
            if (members == null || members.Count == 0) return float.MaxValue;
            return members.Average(o => o.Attributes.Pivot.X);
        }

        // Highlight the section's baked geometry in the viewport, falling back
        // to its preview groups when no unlocked bake cluster carries any.
        private void StartHighlight(PanelSection section)
        {
            try
            {
                // The list is cleared first so geometry from a previously highlighted section
                // never lingers.
                _highlightConduit.Geometry.Clear();
                foreach (var cluster in section.BakeClusters)
                {
                    // Locked clusters are skipped.
                    if (!cluster.Locked)
                        CollectClusterGeometry(cluster, _highlightConduit.Geometry);
                }
                // Preview groups are scanned only when no unlocked cluster contributed anything.
                if (_highlightConduit.Geometry.Count == 0)
                {
                    foreach (var group in section.PreviewGroups)
                        CollectGroupGeometry(group, _highlightConduit.Geometry);
                }
                // With nothing to draw, the method returns without enabling the conduit or
                // redrawing.
                if (_highlightConduit.Geometry.Count == 0) return;
                _highlightConduit.Enabled = true;
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
            catch
            {
                // Any failure while collecting resets the conduit and redraws, so a partially
                // filled list is never shown.
                StopHighlight();
            }
        }

        private static void CollectClusterGeometry(GH_Cluster cluster, List<GeometryBase> into)
        {
            // When the custom preview collector reports success, its geometry is used and the data
            // parameters are ignored.
            if (FacetPreview.CollectClusterCustomPreviewGeometry(cluster, into)) return;
            int before = into.Count;
            foreach (var output in cluster.Params.Output)
                foreach (var goo in output.VolatileData.AllData(true))
                    AppendGooGeometry(goo, into);
            // Inputs are read only as a fallback: if the list held 3 items before and the outputs
            // added none, the count is still 3 and the inputs are scanned.
            if (into.Count > before) return;
            foreach (var input in cluster.Params.Input)
                foreach (var goo in input.VolatileData.AllData(true))
                    AppendGooGeometry(goo, into);
        }

        private void StopHighlight()
        {
            // Already disabled and empty means nothing changes on screen, so the redraw is
            // skipped.
            if (!_highlightConduit.Enabled && _highlightConduit.Geometry.Count == 0) return;
            _highlightConduit.Enabled = false;
            _highlightConduit.Geometry.Clear();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private static void CollectGroupGeometry(GH_Group group, List<GeometryBase> into)
        {
            foreach (var obj in group.Objects())
            {
                // Components contribute only their outputs; the continue keeps a component from
                // also being handled as a parameter.
                if (obj is GH_Component component)
                {
                    foreach (var output in component.Params.Output)
                        foreach (var goo in output.VolatileData.AllData(true))
                            AppendGooGeometry(goo, into);
                    continue;
                }
                if (obj is IGH_Param param)
                {
                    foreach (var goo in param.VolatileData.AllData(true))
                        AppendGooGeometry(goo, into);
                }
            }
        }

        internal static void AppendGooGeometry(IGH_Goo goo, List<GeometryBase> into)
        {
            // ScriptVariable unwraps the goo into its underlying Rhino value; a null goo gives
            // null, which matches no case and adds nothing.
            object value = goo?.ScriptVariable();
            switch (value)
            {
                // Extrusion must be tested before GeometryBase because it is itself a
                // GeometryBase; converting it to a Brep lets the conduit draw it, since the
                // conduit only draws Breps, meshes, curves and points.
                case Extrusion extrusion:
                    var extrusionBrep = extrusion.ToBrep();
                    if (extrusionBrep != null) into.Add(extrusionBrep);
                    break;
                case GeometryBase geometry:
                    into.Add(geometry);
                    break;
                // The struct cases below are wrapped in GeometryBase objects so they can join the
                // list; values of any other type are silently dropped.
                case Point3d point:
                    into.Add(new Rhino.Geometry.Point(point));
                    break;
                case Line line:
                    into.Add(new LineCurve(line));
                    break;
                case Arc arc:
                    into.Add(new ArcCurve(arc));
                    break;
                case Circle circle:
                    into.Add(new ArcCurve(circle));
                    break;
                case Ellipse ellipse:
                    into.Add(ellipse.ToNurbsCurve());
                    break;
                case Polyline polyline:
                    into.Add(new PolylineCurve(polyline));
                    break;
                case Rectangle3d rectangle:
                    into.Add(rectangle.ToNurbsCurve());
                    break;
                case Box box:
                    var boxBrep = Brep.CreateFromBox(box);
                    if (boxBrep != null) into.Add(boxBrep);
                    break;
            }
        }

        public void Shutdown()
        {
            // The idle handler is unhooked before anything else so it cannot run while the
            // highlight and previews are being torn down.
            UnhookIdle();
            StopHighlight();
            try
            {
                // Gradient previews are turned off in every open Grasshopper document, not only
                // the active one; failures are ignored so shutdown always completes.
                foreach (var doc in Instances.DocumentServer.OfType<GH_Document>())
                {
                    foreach (var gradient in doc.Objects.OfType<ApplyGradientComponent>())
                    {
                        if (gradient.PreviewOn) gradient.TogglePreview();
                    }
                }
            }
            catch
            {
            }
        }

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            // Showing the panel only re-hooks idle; gradient previews switched off by an earlier
            // Shutdown stay off.
            HookIdle();
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
            Shutdown();
        }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            Shutdown();
        }

        private class PanelSection
        {
            public string Key;
            public string Title;
            public int OrderRank;
            public string Description;
            public bool IsGlobal;
            public bool IsBakeLayers;
            public string[] PathSegments = Array.Empty<string>();
            public List<IGH_DocumentObject> Members = new List<IGH_DocumentObject>();
            public GH_Panel MainLayerPanel;
            public List<BakeLayer> BakeLayerRows = new List<BakeLayer>();
            public List<GH_Group> PreviewGroups = new List<GH_Group>();
            public GH_ValueList MaterialList;
            public List<GH_Cluster> BakeClusters = new List<GH_Cluster>();
            public GH_ColourSwatch SectionColorSwatch;
            public List<IGH_DocumentObject> ToggleObjects = new List<IGH_DocumentObject>();
            // The subsystem root: the first path segment.
            public string Subsystem
            {
                // Needs at least two segments; a single-segment path has no subsystem and yields
                // null.
                get { return PathSegments.Length >= 2 ? PathSegments[0] : null; }
            }
            public bool CanToggle { get { return ToggleObjects.Count > 0; } }
            public bool IsOff
            {
                get
                {
                    // True only when there is at least one toggle object and every one is an
                    // active object that is locked; a single object that is not an
                    // IGH_ActiveObject keeps the section on.
                    return CanToggle && ToggleObjects.All(o =>
                        o is IGH_ActiveObject ao && ao.Locked);
                }
            }
            // Off, and every preview-capable toggle object is also hidden.
            public bool SubsystemSuppressed
            {
                get
                {
                    // Off is a precondition; the loop then returns false on the first visible
                    // preview object.
                    if (!IsOff) return false;
                    bool any = false;
                    foreach (var obj in ToggleObjects)
                    {
                        if (obj is IGH_PreviewObject pre) any = true;
                        if (obj is IGH_PreviewObject p && !p.Hidden) return false;
                    }
                    // If no toggle object supports preview, there is nothing hidden and the
                    // section counts as off but not suppressed.
                    return any;
                }
            }
            public BulbState State
            {
                get
                {
                    // On when not off, HalfOff when off and every preview-capable toggle object is
                    // hidden, Off otherwise.
                    if (!IsOff) return BulbState.On;
                    return SubsystemSuppressed ? BulbState.HalfOff : BulbState.Off;
                }
            }
            // On, with bake clusters that are all unlocked and empty.
            public bool IsIdle
            {
                get
                {
                    // Off sections and sections without bake clusters are never idle.
                    if (IsOff) return false;
                    if (BakeClusters.Count == 0) return false;
                    foreach (var c in BakeClusters)
                        if (c.Locked || ClusterHasGeometryData(c)) return false;
                    return true;
                }
            }
        }

        private class BakeLayer
        {
            public GH_Cluster Cluster;
            public GH_Panel NamePanel;
            public GH_ColourSwatch ColorSwatch;
            public GH_ValueList MaterialList;
        }

        private sealed class ThicknessWatch
        {
            public Label Warn;
            public GH_NumberSlider Slider;
            public GH_ValueList Materials;
        }

        private sealed class SectionHighlightConduit : DisplayConduit
        {
            /// <summary>
            /// Filled by StartHighlight and cleared by StopHighlight; the conduit only reads it
            /// while drawing.
            /// </summary>
            public readonly List<GeometryBase> Geometry = new List<GeometryBase>();
            private DisplayMaterial _material;
            private System.Drawing.Color _color = System.Drawing.Color.Empty;
            private void EnsureMaterial()
            {
                System.Drawing.Color c = Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;
                // The material is rebuilt only when the user's selection colour changes, so each
                // frame normally reuses the cached one.
                if (_material == null || c != _color)
                {
                    _color = c;
                    _material = new DisplayMaterial(c, 0.4);
                }
            }
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                // Adding the highlighted geometry to the scene bounds keeps it from being clipped
                // or excluded from zoom extents.
                base.CalculateBoundingBox(e);
                foreach (var g in Geometry)
                    e.IncludeBoundingBox(g.GetBoundingBox(false));
            }
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                base.PostDrawObjects(e);
                // Called before the empty check so the cached colour tracks the setting even when
                // nothing is drawn.
                EnsureMaterial();
                if (Geometry.Count == 0) return;
                var vp = e.Display.Viewport;
                var viewDir = vp.CameraDirection;
                viewDir.Unitize();
                // The nudge toward the camera scales with view distance: a target 500 units away
                // gives a shift of 0.05 units along the view direction.
                double targetDist = vp.CameraLocation.DistanceTo(vp.CameraTarget);
                // When camera and target coincide the distance is near zero, so a fixed 10 is used
                // to keep the shift non-zero.
                if (targetDist < RhinoMath.SqrtEpsilon) targetDist = 10.0;
                // The small offset toward the viewer draws the highlight just in front of the same
                // geometry in the model, so the two surfaces do not flicker against each other.
                e.Display.PushModelTransform(Transform.Translation(-viewDir * targetDist * 0.0001));
                try
                {
                    foreach (var g in Geometry)
                    {
                        switch (g)
                        {
                            case Brep b:
                                e.Display.DrawBrepShaded(b, _material);
                                e.Display.DrawBrepWires(b, _color, 2);
                                break;
                            case Mesh m:
                                e.Display.DrawMeshShaded(m, _material);
                                e.Display.DrawMeshWires(m, _color);
                                break;
                            case Curve c:
                                e.Display.DrawCurve(c, _color, 3);
                                break;
                            case Rhino.Geometry.Point p:
                                e.Display.DrawPoint(p.Location, PointStyle.RoundSimple, 5, _color);
                                break;
                        }
                    }
                }
                finally { e.Display.PopModelTransform(); }
            }
        }
    }
}
