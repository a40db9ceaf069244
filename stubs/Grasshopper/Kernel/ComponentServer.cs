// Stand-in for Grasshopper: component libraries (GH_AssemblyInfo, GH_AssemblyPriority) and the component server that loads them and makes objects by ComponentGuid.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace Grasshopper.Kernel
{
    /// <summary>Describes a component library; one subclass per loaded assembly.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => Assembly?.GetName().Name ?? "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public Assembly Assembly { get; internal set; }
        public string Location => Assembly == null ? "" : Assembly.Location;
        public bool IsCoreLibrary { get; internal set; }
    }

    /// <summary>Code a library runs before its objects are registered.</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_InstanceDescription Desc { get; }
        string Location { get; }
        Type Type { get; }
        GH_Exposure Exposure { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(IGH_DocumentObject sample, GH_AssemblyInfo library)
        {
            Type = sample.GetType();
            Guid = sample.ComponentGuid;
            Desc = new GH_InstanceDescription(sample.Name, sample.NickName, sample.Description, sample.Category, sample.SubCategory);
            Exposure = sample.Exposure;
            Location = library?.Location ?? Type.Assembly.Location;
        }

        public Guid Guid { get; }
        public IGH_InstanceDescription Desc { get; }
        public string Location { get; }
        public Type Type { get; }
        public GH_Exposure Exposure { get; }

        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    /// <summary>
    /// The loaded libraries and one proxy per document object type. Grasshopper's own objects are registered
    /// when Instances first hands the server out; a plug-in assembly is added with LoadAssembly.
    /// </summary>
    public class GH_ComponentServer
    {
        private sealed class CoreLibraryInfo : GH_AssemblyInfo
        {
            public override string Name => "Grasshopper";
            public override string Description => "Grasshopper's own objects (stand-in).";
        }

        private readonly List<GH_AssemblyInfo> m_libraries = new List<GH_AssemblyInfo>();
        private readonly List<IGH_ObjectProxy> m_proxies = new List<IGH_ObjectProxy>();
        private readonly List<Exception> m_loadingExceptions = new List<Exception>();

        public GH_ComponentServer()
        {
        }

        /// <summary>Registers Grasshopper's own objects (Instances does this once the server is reachable).</summary>
        internal void LoadCoreLibrary()
        {
            if (m_libraries.Any(l => l.IsCoreLibrary)) return;
            var core = new CoreLibraryInfo { Assembly = typeof(GH_ComponentServer).Assembly, IsCoreLibrary = true };
            m_libraries.Add(core);
            RegisterObjects(core.Assembly, core);
        }

        public IEnumerable<GH_AssemblyInfo> Libraries => m_libraries.ToList();
        public IEnumerable<IGH_ObjectProxy> ObjectProxies => m_proxies.ToList();
        public IList<Exception> LoadingExceptions => m_loadingExceptions;

        /// <summary>
        /// Loads a library the way Grasshopper loads a .gha: creates its GH_AssemblyInfo subclass, runs every
        /// GH_AssemblyPriority subclass's PriorityLoad (an Abort stops the load), then registers each public,
        /// non-abstract document object type that has a parameterless constructor. False when the load stopped.
        /// </summary>
        public bool LoadAssembly(Assembly assembly)
        {
            if (assembly == null) return false;
            if (m_libraries.Any(l => l.Assembly == assembly && !l.IsCoreLibrary)) return true;
            var types = ExportedTypes(assembly);

            GH_AssemblyInfo info = null;
            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
            if (infoType != null)
            {
                try
                {
                    info = (GH_AssemblyInfo)Activator.CreateInstance(infoType);
                }
                catch (Exception ex)
                {
                    m_loadingExceptions.Add(ex.InnerException ?? ex);
                }
            }
            if (info == null) info = new CoreLibraryInfo();
            info.Assembly = assembly;

            foreach (var priorityType in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                try
                {
                    var priority = (GH_AssemblyPriority)Activator.CreateInstance(priorityType);
                    if (priority.PriorityLoad() == GH_LoadingInstruction.Abort) return false;
                }
                catch (Exception ex)
                {
                    m_loadingExceptions.Add(ex.InnerException ?? ex);
                    return false;
                }
            }

            m_libraries.Add(info);
            RegisterObjects(assembly, info);
            return true;
        }

        private static List<Type> ExportedTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetExportedTypes().ToList();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null && t.IsPublic).ToList();
            }
        }

        private void RegisterObjects(Assembly assembly, GH_AssemblyInfo library)
        {
            foreach (var type in ExportedTypes(assembly))
            {
                if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters) continue;
                if (!typeof(IGH_DocumentObject).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) continue;
                try
                {
                    var sample = (IGH_DocumentObject)Activator.CreateInstance(type);
                    if (m_proxies.Any(p => p.Guid == sample.ComponentGuid)) continue;
                    m_proxies.Add(new GH_ObjectProxy(sample, library));
                }
                catch (Exception ex)
                {
                    m_loadingExceptions.Add(ex.InnerException ?? ex);
                }
            }
        }

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => m_proxies.FirstOrDefault(p => p.Guid == id);

        /// <summary>A new object of the type registered under a ComponentGuid, or null.</summary>
        public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();
    }
}
