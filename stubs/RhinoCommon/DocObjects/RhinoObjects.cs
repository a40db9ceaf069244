// Stand-in for Rhino (RhinoCommon): document objects, their attributes (name, layer, colour, user strings) and the object event arguments.
using System;
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Geometry;
using Point = Rhino.Geometry.Point;

namespace Rhino.DocObjects
{
    /// <summary>
    /// Only some of Rhino's object type flags are defined here; Rhino also has flags for lights,
    /// annotations, block instances and more.
    /// </summary>
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        PolysrfFilter = 0x200000,
        ClipPlane = 0x20000000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3
    }

    public enum CoordinateSystem
    {
        World = 0,
        Camera = 1,
        Clip = 2,
        Screen = 3
    }

    public class ObjectAttributes
    {
        NameValueCollection _userStrings = new NameValueCollection();
        Guid _displayModeOverride;

        internal Guid ObjectId { get; set; }

        internal bool Locked { get; set; }

        public string Name { get; set; }

        public int LayerIndex { get; set; }

        public Color ObjectColor { get; set; } = Color.Black;

        public ObjectColorSource ColorSource { get; set; }

        public bool Visible { get; set; } = true;

        public int DisplayOrder { get; set; }

        public int WireDensity { get; set; } = 1;

        public bool SetDisplayModeOverride(Rhino.Display.DisplayModeDescription mode)
        {
            if (mode == null) return false;
            _displayModeOverride = mode.Id;
            return true;
        }

        public void RemoveDisplayModeOverride() => _displayModeOverride = Guid.Empty;

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            if (value == null) _userStrings.Remove(key);
            else _userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key) => key == null ? null : _userStrings[key];

        public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new NameValueCollection(_userStrings);
            return copy;
        }

        // The colour the object is drawn in: its own colour, or its layer's.
        public Color DrawColor(RhinoDoc document)
        {
            // Material and parent colour sources fall back to the layer colour in this stub,
            // whereas Rhino takes them from the object's render material or from its parent.
            if (ColorSource == ObjectColorSource.ColorFromObject || document == null)
                return ObjectColor;
            var layer = document.Layers.FindIndex(LayerIndex);
            return layer != null ? layer.Color : ObjectColor;
        }
    }

    public class RhinoObject
    {
        static uint s_nextSerial = 1;
        ObjectAttributes _attributes;

        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Id = attributes != null && attributes.ObjectId != Guid.Empty && doc?.Objects.FindId(attributes.ObjectId) == null ? attributes.ObjectId : Guid.NewGuid();
            _attributes = attributes != null ? attributes.Duplicate() : new ObjectAttributes();
            _attributes.ObjectId = Id;
            RuntimeSerialNumber = s_nextSerial++;
        }

        public Guid Id { get; internal set; }

        public uint RuntimeSerialNumber { get; }

        public RhinoDoc Document { get; }

        public GeometryBase Geometry { get; }

        public ObjectAttributes Attributes
        {
            get => _attributes;
            internal set
            {
                _attributes = value.Duplicate();
                _attributes.ObjectId = Id;
            }
        }

        public ObjectType ObjectType => TypeOf(Geometry);

        public bool IsLocked => _attributes.Locked;

        public bool Visible => _attributes.Visible;

        internal bool IsDeleted { get; set; }

        internal bool Selected { get; set; }

        public override string ToString() => ObjectType + " " + Id;

        internal static ObjectType TypeOf(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Point _: return ObjectType.Point;
                case PointCloud _: return ObjectType.PointSet;
                case Curve _: return ObjectType.Curve;
                case Extrusion _: return ObjectType.Extrusion;
                case ClippingPlaneSurface _: return ObjectType.ClipPlane;
                case Surface _: return ObjectType.Surface;
                case Brep b: return b.Faces.Count == 1 ? ObjectType.Surface : ObjectType.Brep;
                case Mesh _: return ObjectType.Mesh;
                default: return ObjectType.None;
            }
        }

        internal static RhinoObject Make(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) =>
            geometry is ClippingPlaneSurface ? new ClippingPlaneObject(doc, geometry, attributes) : new RhinoObject(doc, geometry, attributes);
    }

    public class ClippingPlaneObject : RhinoObject
    {
        internal ClippingPlaneObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }

        public ClippingPlaneSurface ClippingPlaneGeometry => Geometry as ClippingPlaneSurface;
    }

    // Where the model sits on the earth: unset until a latitude is given.
    public class EarthAnchorPoint
    {
        double _latitude;
        bool _set;

        public double EarthBasepointLatitude
        {
            get => _latitude;
            set { _latitude = value; _set = true; }
        }

        public bool EarthLocationIsSet() => _set;
    }

    public class ObjRef
    {
        readonly RhinoObject _object;

        internal ObjRef(RhinoObject rhinoObject)
        {
            _object = rhinoObject;
        }

        public RhinoObject Object() => _object;
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj)
        {
            TheObject = obj;
        }

        public RhinoObject TheObject { get; }

        public Guid ObjectId => TheObject?.Id ?? Guid.Empty;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        readonly RhinoObject _oldObject;
        readonly RhinoObject _newObject;

        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
        {
            _oldObject = oldObject;
            _newObject = newObject;
        }

        public Guid ObjectId => _newObject?.Id ?? _oldObject?.Id ?? Guid.Empty;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            RhinoObject = obj;
            OldAttributes = oldAttributes;
            NewAttributes = newAttributes;
        }

        public RhinoObject RhinoObject { get; }

        public ObjectAttributes OldAttributes { get; }

        public ObjectAttributes NewAttributes { get; }
    }
}
