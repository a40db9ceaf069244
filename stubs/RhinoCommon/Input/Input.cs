// Stand-in for Rhino (RhinoCommon): object picking — there is no mouse, so GetObject answers from the document's current selection, or cancels.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Object = 12
    }
}

namespace Rhino.Input.Custom
{
    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class GetObject : IDisposable
    {
        readonly List<ObjRef> _picked = new List<ObjRef>();
        GetObjectGeometryFilter _customFilter;
        string _prompt;
        bool _preSelect = true;
        Result _result = Result.Cancel;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;

        /// <summary>
        /// This value is stored but never consulted, so sub-objects are never picked here. In
        /// Rhino, setting it lets the user pick faces, edges or other components of an object.
        /// </summary>
        public bool SubObjectSelect { get; set; } = true;

        public int ObjectCount => _picked.Count;

        /// <summary>
        /// The prompt is only stored and never shown, whereas Rhino displays it on the command line
        /// while waiting for a pick.
        /// </summary>
        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;

        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _customFilter = filter;

        // The preselected objects that pass the filters; fewer than the minimum (or more than a non-zero maximum) cancels.
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect && doc != null)
            {
                foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
                {
                    if (!Accepts(obj)) continue;
                    _picked.Add(new ObjRef(obj));
                }
            }
            int min = Math.Max(minimumNumber, 1);
            if (_picked.Count < min || (maximumNumber > 0 && _picked.Count > maximumNumber))
            {
                _picked.Clear();
                _result = Result.Cancel;
                return GetResult.Cancel;
            }
            _result = Result.Success;
            return GetResult.Object;
        }

        bool Accepts(RhinoObject obj)
        {
            var type = obj.ObjectType;
            var filter = GeometryFilter;
            bool typeOk = filter == ObjectType.None || (type & filter) != 0
                || (type == ObjectType.Brep && (filter & ObjectType.PolysrfFilter) != 0)
                || (type == ObjectType.Extrusion && (filter & (ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Brep)) != 0);
            if (!typeOk)
                return false;
            return _customFilter == null || _customFilter(obj, obj.Geometry, ComponentIndex.Unset);
        }

        public Result CommandResult() => _result;

        public ObjRef Object(int index) => index >= 0 && index < _picked.Count ? _picked[index] : null;

        public void Dispose()
        {
        }
    }
}
