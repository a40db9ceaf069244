using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    public class ApplyGradientAttributes : GH_ComponentAttributes
    {
        private const float Margin = 2f;

        private const float ButtonHeight = 20f;

        private RectangleF _buttonBounds;

        private bool _pressed;

        public ApplyGradientAttributes(ApplyGradientComponent owner)
            : base(owner)
        {
        }

        protected override void Layout()
        {
            base.Layout();
            RectangleF bounds = base.Bounds;
            // The button is placed from the body bounds that base.Layout just computed, before
            // they are enlarged: it sits 2 units below the body, is inset 2 units on each side and
            // is 20 tall. For a body at X=100, width 80, bottom 50, the button spans X 102 to 178
            // and Y 52 to 72.
            _buttonBounds = new RectangleF(bounds.X + 2f, bounds.Bottom + 2f, bounds.Width - 4f, 20f);
            // Growing the height by 24 (2 above the button, 20 for the button, 2 below) keeps the
            // button inside the component's bounds. Without this, it would be drawn and hit-tested
            // outside the area Grasshopper treats as the component.
            base.Bounds = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height + 20f + 4f);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            // The button is painted only on the Objects channel, so it is not drawn again on every
            // other channel's render pass.
            if (channel != GH_CanvasChannel.Objects)
            {
                return;
            }
            ApplyGradientComponent owner = (ApplyGradientComponent)base.Owner;
            // Fill colour priority: while pressed, light grey wins. Otherwise it is green when the
            // owner's PreviewOn is true and dark grey when false.
            Color fillColor = (_pressed ? Color.FromArgb(225, 225, 225) : (owner.PreviewOn ? Color.FromArgb(30, 110, 60) : Color.FromArgb(52, 52, 52)));
            Color textColor = (_pressed ? Color.Black : Color.WhiteSmoke);
            using SolidBrush fillBrush = new SolidBrush(fillColor);
            using Pen pen = new Pen(Color.Black, 1f);
            using SolidBrush textBrush = new SolidBrush(textColor);
            using StringFormat stringFormat = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            graphics.FillRectangle(fillBrush, _buttonBounds);
            graphics.DrawRectangle(pen, _buttonBounds.X, _buttonBounds.Y, _buttonBounds.Width, _buttonBounds.Height);
            graphics.DrawString(owner.PreviewOn ? "Apply" : "Edit Gradient", GH_FontServer.Standard, textBrush, _buttonBounds, stringFormat);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // The mouse button is read through reflection. If the event has no Button property,
            // the click is handled as a left click. A known non-left button goes to the base
            // handler, so for example right-click menus still work.
            object button = ((object)e).GetType().GetProperty("Button")?.GetValue(e, null);
            if (button != null && button.ToString() != "Left")
            {
                return base.RespondToMouseDown(sender, e);
            }
            if (_buttonBounds.Contains(e.CanvasLocation))
            {
                // The pressed flag is set before the redraw so that frame shows the pressed
                // colours. The toggle fires on mouse down, not on release. Returning Handled keeps
                // the base class from also treating the click as a select or drag.
                _pressed = true;
                Instances.RedrawCanvas();
                ((ApplyGradientComponent)base.Owner).TogglePreview();
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Any mouse up clears the pressed look, even when the pointer was released outside the
            // button.
            if (_pressed)
            {
                _pressed = false;
                Instances.RedrawCanvas();
            }
            return base.RespondToMouseUp(sender, e);
        }
    }

    /// <summary>Shuffled color assignment: distributes a set of colors (or any items) over a
    /// geometry tree so that the output mirrors the tree's structure item for item and every
    /// pick is deterministic. Each item's pick is a pure function of its identity - tree path
    /// by default, or position in the model - combined with the Seed, so two independent
    /// instances assign identically without sharing any state.</summary>
    [Guid("7F2B9D45-1E83-4C60-A97D-64E0B5C8F312")]
    public class AssignColorsComponent : FacadeComponentBase
    {
        /// <summary>
        /// False keys each item on its tree path and index; true keys it on its location. The value
        /// is persisted by Write and Read.
        /// </summary>
        private bool _byPosition;

        public AssignColorsComponent()
            : base("Assign Colors", "Assign Colors", "Distributes a set of values (colors, render materials, anything) over a geometry tree: the output tree matches the input structure item for item, and every piece's pick is deterministic - a pure function of its identity and the Seed, never of evaluation order, so two independent instances (e.g. the preview cluster and the block cluster) assign identically. Right-click for the identity mode: by tree path (default) or by position in the model (structure-independent).", "Facet", " Gradient")
        {
        }

        public override Guid ComponentGuid => new Guid("7F2B9D45-1E83-4C60-A97D-64E0B5C8F312");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => FacetComponentIcons.Get("AssignColors");

        internal void SetByPosition(bool byPosition)
        {
            // Choosing the current mode again does nothing, so no empty undo entry is recorded and
            // no recompute runs.
            if (_byPosition == byPosition)
            {
                return;
            }
            // The undo record is taken before the field changes, so undoing restores the previous
            // mode.
            RecordUndoEvent("Assign Colors Mode");
            _byPosition = byPosition;
            ExpireSolution(recompute: true);
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "Geometry", "The geometry tree (or planes/points) to assign values to - the output mirrors this structure exactly.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Values", "Values", "The set to distribute - TYPE-AGNOSTIC: colors (e.g. the Color Set output), render materials/attributes, or any other items.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Seed", "Seed", "Shuffle seed: a different seed redistributes; the same seed always reproduces the same assignment.", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Values", "Values", "One picked value per input item (the input items pass through untyped), on the input's exact paths - wire alongside the geometry into Custom Preview / the bake color path.", GH_ParamAccess.tree);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            // The last argument checks the menu entry that matches the current mode.
            GH_DocumentObject.Menu_AppendItem(menu, "Identity: Tree Path", delegate
            {
                SetByPosition(byPosition: false);
            }, enabled: true, !_byPosition);
            GH_DocumentObject.Menu_AppendItem(menu, "Identity: Position", delegate
            {
                SetByPosition(byPosition: true);
            }, enabled: true, _byPosition);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Only the first iteration does any work, and it builds the whole output tree at once.
            // Any extra iterations, such as from a multi-item Seed input, are ignored, and only
            // the first Seed value is used. Nothing is output when EnsureLicensed returns false.
            if (!EnsureLicensed() || DA.Iteration > 0)
            {
                return;
            }
            GH_Structure<IGH_GeometricGoo> tree = null;
            if (!DA.GetDataTree(0, out tree) || tree == null)
            {
                return;
            }
            List<IGH_Goo> list = new List<IGH_Goo>();
            DA.GetDataList(1, list);
            int seed = 0;
            DA.GetData(2, ref seed);
            // An empty value list stops the solve here, which also avoids a modulo by zero when
            // picking an index below.
            if (list.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Wire at least one value (a color, a render material, ...).");
                return;
            }
            GH_Structure<IGH_Goo> output = new GH_Structure<IGH_Goo>();
            int fallbackCount = 0;
            foreach (GH_Path path in tree.Paths)
            {
                // Each input path is created in the output even when its branch is empty, so the
                // output structure matches the input, empty branches included.
                output.EnsurePath(path);
                System.Collections.IList branch = tree.get_Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    ulong identity;
                    if (_byPosition)
                    {
                        Point3d? location = LocationOf(branch[i] as IGH_GeometricGoo);
                        if (!location.HasValue)
                        {
                            // An item with no usable location (null, or an invalid bounding box)
                            // falls back to its path identity. It is counted so a single remark
                            // can report how many fell back.
                            identity = PathIdentity(path, i);
                            fallbackCount++;
                        }
                        else
                        {
                            identity = PositionIdentity(location.Value);
                        }
                    }
                    else
                    {
                        identity = PathIdentity(path, i);
                    }
                    // The item's identity is mixed with the seed, and the 64-bit result is reduced
                    // modulo the value count. With 3 values, the index is always 0, 1 or 2. A
                    // negative seed wraps to a large ulong, which is still deterministic.
                    int index = (int)(Mix(identity, (ulong)seed) % (ulong)list.Count);
                    // The picked value object itself is appended, so several output items can hold
                    // the same value.
                    output.Append(list[index], path);
                }
            }
            if (fallbackCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{fallbackCount} item(s) had no position to key on - colored by tree path instead.");
            }
            DA.SetDataTree(0, output);
        }

        private static ulong Fnv(ulong hash, ulong value)
        {
            // One FNV-1a step with the 64-bit FNV prime. Here a whole 64-bit value is folded in at
            // once rather than byte by byte, and the multiplication relies on wrapping past 2^64.
            return (hash ^ value) * 1099511628211uL;
        }

        private static ulong Mix(ulong identity, ulong seed)
        {
            // This is the SplitMix64 scheme. The seed is scaled by the 64-bit golden-ratio
            // increment and added to the identity, then the standard finalizer (shifts of 30, 27
            // and 31 with its two multipliers) spreads every input bit across the result. As a
            // result, nearby identities or seeds give unrelated picks.
            ulong mixed = identity + seed * 11400714819323198485L + 11400714819323198485L;
            ulong step1 = (mixed ^ (mixed >> 30)) * 13787848793156543929L;
            ulong step2 = (step1 ^ (step1 >> 27)) * 10723151780598845931L;
            return step2 ^ (step2 >> 31);
        }

        private static ulong PathIdentity(GH_Path path, int itemIndex)
        {
            // Hashing starts from the 64-bit FNV offset basis. Path indices are folded in order
            // and the item index last, so path {0;1} and path {1;0} give different identities for
            // the same item index.
            ulong hash = 14695981039346656037uL;
            foreach (int index in path.Indices)
            {
                hash = Fnv(hash, (ulong)index);
            }
            return Fnv(hash, (ulong)itemIndex);
        }

        /// <summary>Key on the geometry's location quantized to 1mm: reordering the items
        /// over the same spots keeps each spot's pick.</summary>
        private static ulong PositionIdentity(Point3d location)
        {
            ulong hash = 14695981039346656037uL;
            // Each coordinate is scaled by 1000 and rounded. Math.Round rounds halves to even, so
            // X=1.2345 becomes 1234.5 and then 1234. Casting through long keeps negative
            // coordinates distinct from positive ones.
            hash = Fnv(hash, (ulong)(long)Math.Round(location.X * 1000.0));
            hash = Fnv(hash, (ulong)(long)Math.Round(location.Y * 1000.0));
            return Fnv(hash, (ulong)(long)Math.Round(location.Z * 1000.0));
        }

        /// <summary>Location of the goo: point/plane items key on the exact point; anything
        /// else with a valid bounding box keys on its center; null goo or invalid bounds
        /// yield no location.</summary>
        private static Point3d? LocationOf(IGH_GeometricGoo goo)
        {
            if (goo == null)
            {
                return null;
            }
            if (goo is GH_Point point)
            {
                return point.Value;
            }
            if (goo is GH_Plane plane)
            {
                // A plane is keyed on its origin.
                return ((GH_Goo<Plane>)plane).Value.Origin;
            }
            // Other geometry, such as curves, breps and meshes, is keyed on the center of its
            // bounding box.
            BoundingBox boundingbox = goo.Boundingbox;
            if (!boundingbox.IsValid)
            {
                return null;
            }
            return boundingbox.Center;
        }

        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer))
            {
                return false;
            }
            // This key name must match the one used in Read.
            writer.SetBoolean("AssignColorsByPosition", _byPosition);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader))
            {
                return false;
            }
            // Resetting the field before the lookup means files saved without the key load in
            // tree-path mode.
            _byPosition = false;
            reader.TryGetBoolean("AssignColorsByPosition", ref _byPosition);
            // The label is set here so a loaded component shows its mode before its first solve.
            base.Message = (_byPosition ? "by Position" : "by Path");
            return true;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // The label is refreshed before every solve, including the recompute that
            // SetByPosition triggers.
            base.Message = (_byPosition ? "by Position" : "by Path");
        }
    }
}
