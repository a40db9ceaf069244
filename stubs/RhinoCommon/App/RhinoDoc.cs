// Stand-in for Rhino (RhinoCommon): the document — object, layer, view and light tables, units, tolerances and the object events.
using System;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        static uint s_nextSerial = 1;

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;

        RhinoDoc()
        {
            RuntimeSerialNumber = s_nextSerial++;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Views = new ViewTable(this);
            Lights = new LightTable();
        }

        public static RhinoDoc ActiveDoc { get; set; }

        // A new empty document: the default layer and the Top/Front/Right/Perspective views.
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            // The template file name is ignored: Rhino builds the new document from the named
            // template, but here every document gets the same single Default layer, the four
            // standard views and the fixed defaults declared below.
            var doc = new RhinoDoc();
            doc.Layers.Add("Default", System.Drawing.Color.Black);
            doc.Views.AddStandardViews();
            if (ActiveDoc == null) ActiveDoc = doc;
            return doc;
        }

        public uint RuntimeSerialNumber { get; }

        public ObjectTable Objects { get; }

        public LayerTable Layers { get; }

        public ViewTable Views { get; }

        public LightTable Lights { get; }

        public EarthAnchorPoint EarthAnchorPoint { get; set; } = new EarthAnchorPoint();

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;

        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;

        uint _undoSerial;

        // Undo is not kept; the records are only numbered.
        public uint BeginUndoRecord(string description) => ++_undoSerial;

        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber != 0 && undoRecordSerialNumber <= _undoSerial;

        internal void Close()
        {
            AddRhinoObject = null;
            DeleteRhinoObject = null;
            ReplaceRhinoObject = null;
            ModifyObjectAttributes = null;
            if (ActiveDoc == this) ActiveDoc = null;
        }

        internal void OnAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        internal void OnDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        internal void OnReplace(RhinoObject oldObject, RhinoObject newObject) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObject, newObject));
        internal void OnModifyAttributes(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
            ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, obj, oldAttributes, newAttributes));
    }
}
