// Stand-in for Rhino (RhinoCommon): the document tables — objects (add, find, replace, delete, select, lock, attributes), layers, lights and views.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Point = Rhino.Geometry.Point;

namespace Rhino.DocObjects
{
    public class Layer
    {
        public int Index { get; internal set; } = -1;

        public string Name { get; set; } = "";

        public Color Color { get; set; } = Color.Black;

        public override string ToString() => Name;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Adding copies the geometry, as Rhino does, and raises AddRhinoObject.
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null)
                return Guid.Empty;
            var obj = RhinoObject.Make(_doc, geometry.Duplicate(), attributes ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex });
            _objects.Add(obj);
            _doc.OnAdd(obj);
            return obj.Id;
        }

        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Point(point), attributes);

        public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes);

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);

        public RhinoObject FindId(Guid id) => id == Guid.Empty ? null : _objects.FirstOrDefault(o => o.Id == id);

        public RhinoObject Find(uint runtimeSerialNumber) => _objects.FirstOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber);

        // The object keeps its id; a new object with the new geometry takes its place and ReplaceRhinoObject is raised.
        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            var old = FindId(objectId);
            if (old == null || geometry == null)
                return false;
            var replacement = RhinoObject.Make(_doc, geometry.Duplicate(), old.Attributes);
            replacement.Id = old.Id;
            replacement.Attributes = old.Attributes;
            replacement.Selected = old.Selected;
            old.IsDeleted = true;
            _objects[_objects.IndexOf(old)] = replacement;
            _doc.OnReplace(old, replacement);
            return true;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null || obj.IsLocked)
                return false;
            obj.Selected = false;
            obj.IsDeleted = true;
            _objects.Remove(obj);
            _doc.OnDelete(obj);
            return true;
        }

        /// <summary>
        /// Both flags are ignored, and this stub holds no lights or grips; Rhino leaves lights and
        /// grips out of the result unless these flags ask for them.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToArray();

        public bool Select(Guid objectId) => Select(objectId, true);

        // Locked and hidden objects cannot be selected.
        public bool Select(Guid objectId, bool select)
        {
            var obj = FindId(objectId);
            if (obj == null || (select && (obj.IsLocked || !obj.Visible)))
                return false;
            obj.Selected = select;
            return true;
        }

        public int Select(IEnumerable<Guid> objectIds) => objectIds?.Count(id => Select(id, true)) ?? 0;

        public int UnselectAll()
        {
            var selected = _objects.Where(o => o.Selected).ToArray();
            foreach (var o in selected)
                o.Selected = false;
            return selected.Length;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null || newAttributes == null)
                return false;
            var old = obj.Attributes.Duplicate();
            obj.Attributes = newAttributes;
            if (obj.IsLocked || !obj.Visible)
                obj.Selected = false;
            _doc.OnModifyAttributes(obj, old, obj.Attributes);
            return true;
        }

        bool SetLocked(Guid objectId, bool locked)
        {
            var obj = FindId(objectId);
            if (obj == null)
                return false;
            var attributes = obj.Attributes.Duplicate();
            attributes.Locked = locked;
            return ModifyAttributes(objectId, attributes, true);
        }

        /// <summary>
        /// The layer-mode flag is ignored here for locking and unlocking alike, and layers in this
        /// stub have no lock state, while Rhino uses the flag to decide whether the layer's mode is
        /// taken into account.
        /// </summary>
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetLocked(objectId, true);

        public bool Unlock(Guid objectId, bool ignoreLayerMode) => SetLocked(objectId, false);
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> _layers = new List<Layer>();
        int _current;

        internal LayerTable(RhinoDoc doc)
        {
        }

        public int Count => _layers.Count;

        public Layer this[int index] => FindIndex(index);

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int CurrentLayerIndex
        {
            get => _current;
            set { if (value >= 0 && value < _layers.Count) _current = value; }
        }

        // Layer names are unique (ignoring case); a second layer of the same name is refused with -1.
        public int Add(string layerName, Color layerColor)
        {
            if (string.IsNullOrEmpty(layerName) || _layers.Any(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase)))
                return -1;
            _layers.Add(new Layer { Name = layerName, Color = layerColor, Index = _layers.Count });
            return _layers.Count - 1;
        }

        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;
    }

    public class LightTable
    {
        internal LightTable()
        {
        }

        public Rhino.Render.Sun Sun { get; } = new Rhino.Render.Sun();
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoView> _views = new List<RhinoView>();
        RhinoView _active;

        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public bool RedrawEnabled { get; set; } = true;

        public RhinoView ActiveView
        {
            get => _active;
            set { if (value != null && _views.Contains(value)) _active = value; }
        }

        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Nothing is drawn.
        public void Redraw()
        {
        }

        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            var view = new RhinoView(_doc, title, projection, position, floating);
            _views.Add(view);
            if (_active == null) _active = view;
            return view;
        }

        internal void AddStandardViews()
        {
            var size = new Rectangle(0, 0, 800, 600);
            Add("Top", DefinedViewportProjection.Top, size, false);
            Add("Front", DefinedViewportProjection.Front, size, false);
            Add("Right", DefinedViewportProjection.Right, size, false);
            _active = Add("Perspective", DefinedViewportProjection.Perspective, size, false);
        }

        internal void Remove(RhinoView view)
        {
            _views.Remove(view);
            if (_active == view) _active = _views.LastOrDefault();
        }
    }
}
