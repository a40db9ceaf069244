// Stand-in for Grasshopper: parameters (sources, recipients, volatile and persistent data, casting into goo) and the Param_* types, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_ActiveObject
    {
        Type Type { get; }
        string TypeName { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void AddSource(IGH_Param source, int index);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list);
        void AddVolatileDataTree(IGH_Structure tree);
    }

    /// <summary>Casting between plain values, goo, and the types components ask for.</summary>
    internal static class GooCast
    {
        /// <summary>Puts data into the goo type T (null stays null). False when the goo type refuses it.</summary>
        public static bool ToGoo<T>(object data, out T goo) where T : class, IGH_Goo
        {
            goo = null;
            if (data == null) return true;
            if (data is T same)
            {
                goo = same;
                return true;
            }
            if (typeof(T).IsInterface || typeof(T).IsAbstract)
            {
                IGH_Goo wrapped = data as IGH_Goo;
                if (typeof(T) == typeof(IGH_GeometricGoo)) wrapped = GH_Convert.ToGeometricGoo(data);
                else if (wrapped == null) wrapped = GH_Convert.ToGoo(data);
                goo = wrapped as T;
                return goo != null;
            }
            T instance = Create<T>();
            if (instance == null) return false;
            if (instance.CastFrom(data))
            {
                goo = instance;
                return true;
            }
            if (data is IGH_Goo other)
            {
                object raw = other.ScriptVariable();
                if (raw != null && !ReferenceEquals(raw, data))
                {
                    instance = Create<T>();
                    if (instance.CastFrom(raw))
                    {
                        goo = instance;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Reads goo as the type a component asks for (goo, plain value, or anything the goo can cast to).</summary>
        public static bool FromGoo<Q>(object item, out Q value)
        {
            value = default;
            if (item == null) return false;
            if (item is Q direct)
            {
                value = direct;
                return true;
            }
            if (item is IGH_Goo goo)
            {
                if (goo.CastTo(out Q cast))
                {
                    value = cast;
                    return true;
                }
                object raw = goo.ScriptVariable();
                if (raw is Q rawValue)
                {
                    value = rawValue;
                    return true;
                }
                if (typeof(IGH_Goo).IsAssignableFrom(typeof(Q)))
                {
                    if (ToGooOf(typeof(Q), goo, out object converted))
                    {
                        value = (Q)converted;
                        return true;
                    }
                }
                return false;
            }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(Q)) && ToGooOf(typeof(Q), item, out object wrapped))
            {
                value = (Q)wrapped;
                return true;
            }
            var asGoo = GH_Convert.ToGoo(item);
            if (asGoo != null && !ReferenceEquals(asGoo, item) && asGoo.CastTo(out Q fromWrapped))
            {
                value = fromWrapped;
                return true;
            }
            return false;
        }

        private static bool ToGooOf(Type gooType, object data, out object result)
        {
            var method = typeof(GooCast).GetMethod(nameof(ToGoo)).MakeGenericMethod(gooType);
            var args = new object[] { data, null };
            bool ok = (bool)method.Invoke(null, args);
            result = args[1];
            return ok && result != null;
        }

        public static T Create<T>() where T : class, IGH_Goo
        {
            if (typeof(T).IsInterface || typeof(T).IsAbstract) return null;
            var ctor = typeof(T).GetConstructor(Type.EmptyTypes);
            return ctor == null ? null : (T)ctor.Invoke(null);
        }

        public static string TypeNameOf<T>() where T : class, IGH_Goo
        {
            if (typeof(T) == typeof(IGH_Goo)) return "Generic Data";
            if (typeof(T) == typeof(IGH_GeometricGoo)) return "Geometry";
            return Create<T>()?.TypeName ?? typeof(T).Name;
        }
    }

    /// <summary>A param holding goo of type T: collects it from its sources and keeps it as volatile data.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamKernel where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();
        private readonly List<IGH_Param> m_recipients = new List<IGH_Param>();
        private GH_ParamAccess m_access;
        internal GH_ParamKind m_kind = GH_ParamKind.floating;
        internal IGH_Component m_owner;
        internal readonly List<Guid> m_pendingSources = new List<Guid>();

        protected GH_Param(IGH_InstanceDescription tag)
            : base(tag)
        {
        }

        protected GH_Param(IGH_InstanceDescription tag, GH_ParamAccess access)
            : base(tag)
        {
            m_access = access;
        }

        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory)
        {
            m_access = access;
        }

        public Type Type => typeof(T);
        public virtual string TypeName => GooCast.TypeNameOf<T>();
        public GH_ParamAccess Access { get => m_access; set => m_access = value; }
        public bool Optional { get; set; }
        public virtual bool Hidden { get; set; }
        public IList<IGH_Param> Sources => m_sources;
        public IList<IGH_Param> Recipients => m_recipients;
        public int SourceCount => m_sources.Count;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override void CreateAttributes()
        {
            m_attributes = m_owner != null ? new GH_LinkedParamAttributes(this, m_owner) : (IGH_Attributes)new GH_FloatingParamAttributes(this);
        }

        public override GH_Document OnPingDocument()
        {
            return m_owner != null ? m_owner.OnPingDocument() : base.OnPingDocument();
        }

        public void AddSource(IGH_Param source) => AddSource(source, m_sources.Count);

        public void AddSource(IGH_Param source, int index)
        {
            if (source == null || ReferenceEquals(source, this) || m_sources.Contains(source)) return;
            m_sources.Insert(Math.Max(0, Math.Min(index, m_sources.Count)), source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            SourcesChanged();
        }

        public void RemoveSource(IGH_Param source)
        {
            if (source == null || !m_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            SourcesChanged();
        }

        public void RemoveAllSources()
        {
            if (m_sources.Count == 0) return;
            foreach (var source in m_sources.ToList()) source.Recipients.Remove(this);
            m_sources.Clear();
            SourcesChanged();
        }

        private void SourcesChanged()
        {
            (m_owner?.Params)?.OnParameterSourcesChanged(this);
            ExpireSolution(false);
        }

        /// <summary>A param of a component expires through its component; a floating one expires itself and its recipients.</summary>
        public override void ExpireSolution(bool recompute)
        {
            if (m_owner != null)
            {
                m_owner.ExpireSolution(recompute);
                return;
            }
            base.ExpireSolution(recompute);
        }

        protected override void ExpireDownStreamObjects()
        {
            foreach (var recipient in m_recipients.ToList()) ExpireRecipient(recipient);
        }

        public override void ClearData()
        {
            base.ClearData();
            m_data.Clear();
        }

        /// <summary>Gathers data from the sources (or from persistent data when there are none), then maps it.</summary>
        public override void CollectData()
        {
            m_data.Clear();
            if (m_kind == GH_ParamKind.output) return;
            Phase = GH_SolutionPhase.Collecting;
            if (m_sources.Count > 0)
            {
                foreach (var source in m_sources)
                {
                    var tree = source.VolatileData;
                    if (tree == null) continue;
                    foreach (var path in tree.Paths.ToList())
                    {
                        var target = m_data.EnsurePath(path);
                        foreach (object item in tree.get_Branch(path))
                        {
                            if (GooCast.ToGoo(item, out T goo)) target.Add(goo);
                            else
                            {
                                target.Add(null);
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {(item as IGH_Goo)?.TypeName ?? item.GetType().Name} to {TypeName}");
                            }
                        }
                    }
                }
            }
            else
            {
                CollectVolatileData_Custom();
            }
            PostProcessData();
            Phase = GH_SolutionPhase.Collected;
        }

        /// <summary>Data a param has when nothing is wired in (persistent params copy their persistent data).</summary>
        protected virtual void CollectVolatileData_Custom()
        {
        }

        /// <summary>Hook after collecting (inputs) or solving (outputs); the stand-in maps no data.</summary>
        protected virtual void PostProcessData()
        {
        }

        public override void ComputeData()
        {
            Phase = GH_SolutionPhase.Computed;
        }

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            if (!GooCast.ToGoo(data, out T goo))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {data.GetType().Name} to {TypeName}");
                goo = null;
            }
            var branch = m_data.EnsurePath(path);
            if (index < 0 || index >= branch.Count) branch.Add(goo);
            else branch.Insert(index, goo);
        }

        public void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list)
        {
            var branch = m_data.EnsurePath(path);
            if (list == null) return;
            foreach (object data in list)
            {
                if (GooCast.ToGoo(data, out T goo)) branch.Add(goo);
                else
                {
                    branch.Add(null);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {data.GetType().Name} to {TypeName}");
                }
            }
        }

        public void AddVolatileDataTree(IGH_Structure tree)
        {
            if (tree == null) return;
            foreach (var path in tree.Paths.ToList()) AddVolatileDataList(path, tree.get_Branch(path));
        }

        void IGH_ParamKernel.AddTree(IGH_DataTree tree)
        {
            if (tree == null) return;
            foreach (var path in tree.Paths.ToList()) AddVolatileDataList(path, tree.get_Branch(path));
        }

        void IGH_ParamKernel.Attach(IGH_Component owner, GH_ParamKind kind)
        {
            m_owner = owner;
            m_kind = kind;
            m_attributes = new GH_LinkedParamAttributes(this, owner);
        }

        void IGH_ParamKernel.Detach()
        {
            m_owner = null;
            m_kind = GH_ParamKind.floating;
            m_attributes = null;
        }

        void IGH_ParamKernel.PostProcess() => PostProcessData();
        IGH_Component IGH_ParamKernel.Owner => m_owner;
        bool IGH_ParamKernel.HasPendingSources => m_pendingSources.Count > 0;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            writer.SetBoolean("Hidden", Hidden);
            writer.SetBoolean("Locked", Locked);
            writer.SetInt32("SourceCount", m_sources.Count);
            for (int i = 0; i < m_sources.Count; i++) writer.SetGuid("Source", i, m_sources[i].InstanceGuid);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int number = 0;
            bool flag = false;
            if (reader.TryGetInt32("Access", ref number)) Access = (GH_ParamAccess)number;
            if (reader.TryGetBoolean("Optional", ref flag)) Optional = flag;
            if (reader.TryGetBoolean("Hidden", ref flag)) Hidden = flag;
            if (reader.TryGetBoolean("Locked", ref flag)) Locked = flag;
            m_pendingSources.Clear();
            int count = 0;
            if (reader.TryGetInt32("SourceCount", ref count))
                for (int i = 0; i < count; i++)
                    if (reader.ItemExists("Source", i)) m_pendingSources.Add(reader.GetGuid("Source", i));
            return true;
        }

        /// <summary>Wires the sources a Read named, once they are in the document; returns true when none is left waiting.</summary>
        bool IGH_ParamKernel.ResolvePendingSources(GH_Document document)
        {
            if (m_pendingSources.Count == 0) return true;
            foreach (Guid id in m_pendingSources.ToList())
            {
                if (document.FindObject(id, false) is IGH_Param source)
                {
                    m_pendingSources.Remove(id);
                    if (!m_sources.Contains(source))
                    {
                        m_sources.Add(source);
                        if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
                    }
                }
            }
            return m_pendingSources.Count == 0;
        }
    }

    /// <summary>A param that also keeps data of its own, used when nothing is wired in.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> m_persistent = new GH_Structure<T>();

        protected GH_PersistentParam(IGH_InstanceDescription tag)
            : base(tag)
        {
        }

        protected GH_PersistentParam(IGH_InstanceDescription tag, GH_ParamAccess access)
            : base(tag, access)
        {
        }

        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory, GH_ParamAccess.item)
        {
        }

        public GH_Structure<T> PersistentData => m_persistent;

        public int PersistentDataCount => m_persistent.DataCount;

        public void SetPersistentData(params object[] values)
        {
            m_persistent.Clear();
            if (values == null) return;
            foreach (object value in values)
            {
                if (value is System.Collections.IEnumerable list && !(value is string) && !(value is IGH_Goo))
                {
                    foreach (object item in list) AppendPersistent(item);
                }
                else AppendPersistent(value);
            }
        }

        public void SetPersistentData(GH_Structure<T> data)
        {
            m_persistent.Clear();
            m_persistent.MergeStructure(data?.Duplicate());
        }

        private void AppendPersistent(object value)
        {
            if (GooCast.ToGoo(value, out T goo) && goo != null) m_persistent.Append(goo, new GH_Path(0));
        }

        public void ClearPersistentData()
        {
            m_persistent.Clear();
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            m_data.MergeStructure(m_persistent.Duplicate());
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var chunk = writer.CreateChunk("PersistentData");
            int n = 0;
            foreach (var path in m_persistent.Paths)
            {
                foreach (T item in m_persistent.get_Branch(path))
                {
                    if (item == null) continue;
                    var itemChunk = chunk.CreateChunk("Item", n++);
                    itemChunk.SetString("Path", path.ToString());
                    itemChunk.SetString("GooType", item.GetType().FullName);
                    item.Write(itemChunk);
                }
            }
            chunk.SetInt32("Count", n);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var chunk = reader.FindChunk("PersistentData");
            if (chunk == null) return true;
            m_persistent.Clear();
            int count = 0;
            chunk.TryGetInt32("Count", ref count);
            for (int i = 0; i < count; i++)
            {
                var itemChunk = chunk.FindChunk("Item", i);
                if (itemChunk == null) continue;
                string pathText = null, typeName = null;
                itemChunk.TryGetString("Path", ref pathText);
                itemChunk.TryGetString("GooType", ref typeName);
                if (!GH_Path.TryParse(pathText, out GH_Path path)) path = new GH_Path(0);
                Type gooType = typeName == null ? typeof(T) : typeof(IGH_Goo).Assembly.GetType(typeName) ?? typeof(T);
                if (gooType.IsInterface || gooType.IsAbstract || gooType.GetConstructor(Type.EmptyTypes) == null) continue;
                var goo = Activator.CreateInstance(gooType) as T;
                if (goo != null && goo.Read(itemChunk)) m_persistent.Append(goo, path);
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number()
            : base(new GH_InstanceDescription("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive"))
        {
        }

        /// <summary>
        /// This stub returns a GUID from its own numbered series here, and does the same in every
        /// Param_* class below, not the id that Grasshopper registers for the class of the same
        /// name, so a component looked up or saved by these ids will not match Grasshopper's.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c01");
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer()
            : base(new GH_InstanceDescription("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c02");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean()
            : base(new GH_InstanceDescription("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c03");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String()
            : base(new GH_InstanceDescription("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c04");
    }

    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour()
            : base(new GH_InstanceDescription("Colour", "Col", "Contains a collection of RGB colours", "Params", "Primitive"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c05");
    }

    public class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval()
            : base(new GH_InstanceDescription("Domain", "Dom", "Contains a collection of numeric domains", "Params", "Primitive"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c06");
    }

    public class Param_StructurePath : GH_PersistentParam<GH_StructurePath>
    {
        public Param_StructurePath()
            : base(new GH_InstanceDescription("Path", "Path", "Contains a collection of data tree paths", "Params", "Primitive"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c07");
    }

    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>, IGH_PreviewObject
    {
        public Param_GenericObject()
            : base(new GH_InstanceDescription("Data", "Data", "Contains a collection of generic data", "Params", "Primitive"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c08");
        public bool IsPreviewCapable => true;
    }

    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>, IGH_PreviewObject
    {
        public Param_Geometry()
            : base(new GH_InstanceDescription("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c09");
        public bool IsPreviewCapable => true;
    }

    public class Param_Point : GH_PersistentParam<GH_Point>, IGH_PreviewObject
    {
        public Param_Point()
            : base(new GH_InstanceDescription("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c0a");
        public bool IsPreviewCapable => true;
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>, IGH_PreviewObject
    {
        public Param_Vector()
            : base(new GH_InstanceDescription("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c0b");
        public bool IsPreviewCapable => true;
    }

    public class Param_Plane : GH_PersistentParam<GH_Plane>, IGH_PreviewObject
    {
        public Param_Plane()
            : base(new GH_InstanceDescription("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c0c");
        public bool IsPreviewCapable => true;
    }

    public class Param_Circle : GH_PersistentParam<GH_Circle>, IGH_PreviewObject
    {
        public Param_Circle()
            : base(new GH_InstanceDescription("Circle", "Circle", "Contains a collection of circles", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c0d");
        public bool IsPreviewCapable => true;
    }

    public class Param_Curve : GH_PersistentParam<GH_Curve>, IGH_PreviewObject
    {
        public Param_Curve()
            : base(new GH_InstanceDescription("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c0e");
        public bool IsPreviewCapable => true;
    }

    public class Param_Surface : GH_PersistentParam<GH_Surface>, IGH_PreviewObject
    {
        public Param_Surface()
            : base(new GH_InstanceDescription("Surface", "Srf", "Contains a collection of generic surfaces", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c0f");
        public bool IsPreviewCapable => true;
    }

    public class Param_Brep : GH_PersistentParam<GH_Brep>, IGH_PreviewObject
    {
        public Param_Brep()
            : base(new GH_InstanceDescription("Brep", "Brep", "Contains a collection of Breps (Boundary REPresentations)", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c10");
        public bool IsPreviewCapable => true;
    }

    public class Param_Mesh : GH_PersistentParam<GH_Mesh>, IGH_PreviewObject
    {
        public Param_Mesh()
            : base(new GH_InstanceDescription("Mesh", "Mesh", "Contains a collection of polygon meshes", "Params", "Geometry"))
        {
        }

        public override Guid ComponentGuid => new Guid("5c7b0fd1-7b74-4a40-8a49-9c0c0e3f4c11");
        public bool IsPreviewCapable => true;
    }
}

namespace Grasshopper.Kernel.Parameters.Hints
{
    /// <summary>The type hint a scripting input could carry; the stand-in's only hint passes data through unchanged.</summary>
    public class GH_NullHint
    {
        public string TypeName => "No Type Hint";

        public bool Cast(object data, out object target)
        {
            target = data;
            return true;
        }
    }
}
