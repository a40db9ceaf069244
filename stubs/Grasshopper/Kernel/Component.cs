// Stand-in for Grasshopper: components, their param server and param managers, and the plain solver loop that runs SolveInstance per iteration.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_ActiveObject, IGH_PreviewObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    /// <summary>The kernel's own view of a param, whatever its goo type.</summary>
    internal interface IGH_ParamKernel
    {
        IGH_Component Owner { get; }
        void Attach(IGH_Component owner, GH_ParamKind kind);
        void Detach();
        void PostProcess();
        void AddTree(IGH_DataTree tree);
        bool ResolvePendingSources(GH_Document document);
        bool HasPendingSources { get; }
    }

    public class GH_ParamServerEventArgs : EventArgs
    {
        public GH_ParamServerEventArgs(GH_ParameterSide side, int index, IGH_Param parameter)
        {
            ParameterSide = side;
            ParameterIndex = index;
            Parameter = parameter;
        }

        public GH_ParameterSide ParameterSide { get; }
        public int ParameterIndex { get; }
        public IGH_Param Parameter { get; }
    }

    /// <summary>A component's input and output params.</summary>
    public class GH_ComponentParamServer
    {
        private readonly List<IGH_Param> m_input = new List<IGH_Param>();
        private readonly List<IGH_Param> m_output = new List<IGH_Param>();

        public GH_ComponentParamServer(IGH_Component owner)
        {
            Owner = owner;
        }

        public IGH_Component Owner { get; }
        public List<IGH_Param> Input => m_input;
        public List<IGH_Param> Output => m_output;

        public event EventHandler<GH_ParamServerEventArgs> ParameterSourcesChanged;

        public bool RegisterInputParam(IGH_Param new_param) => RegisterInputParam(new_param, m_input.Count);

        public bool RegisterInputParam(IGH_Param new_param, int index)
        {
            if (new_param == null || m_input.Contains(new_param)) return false;
            (new_param as IGH_ParamKernel)?.Attach(Owner, GH_ParamKind.input);
            m_input.Insert(Math.Max(0, Math.Min(index, m_input.Count)), new_param);
            return true;
        }

        public bool RegisterOutputParam(IGH_Param new_param) => RegisterOutputParam(new_param, m_output.Count);

        public bool RegisterOutputParam(IGH_Param new_param, int index)
        {
            if (new_param == null || m_output.Contains(new_param)) return false;
            (new_param as IGH_ParamKernel)?.Attach(Owner, GH_ParamKind.output);
            m_output.Insert(Math.Max(0, Math.Min(index, m_output.Count)), new_param);
            return true;
        }

        public bool UnregisterInputParameter(IGH_Param param) => UnregisterInputParameter(param, true);

        public bool UnregisterInputParameter(IGH_Param param, bool isolate)
        {
            if (param == null || !m_input.Remove(param)) return false;
            if (isolate) param.RemoveAllSources();
            (param as IGH_ParamKernel)?.Detach();
            return true;
        }

        public bool UnregisterOutputParameter(IGH_Param param) => UnregisterOutputParameter(param, true);

        public bool UnregisterOutputParameter(IGH_Param param, bool isolate)
        {
            if (param == null || !m_output.Remove(param)) return false;
            if (isolate)
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            (param as IGH_ParamKernel)?.Detach();
            return true;
        }

        /// <summary>Call after adding or removing params: the component's layout is redone.</summary>
        public void OnParametersChanged()
        {
            Owner.Attributes?.ExpireLayout();
        }

        internal void OnParameterSourcesChanged(IGH_Param param)
        {
            int index = m_input.IndexOf(param);
            var side = GH_ParameterSide.Input;
            if (index < 0)
            {
                index = m_output.IndexOf(param);
                side = GH_ParameterSide.Output;
            }
            if (index < 0) return;
            ParameterSourcesChanged?.Invoke(this, new GH_ParamServerEventArgs(side, index, param));
        }
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        private readonly GH_ComponentParamServer m_params;
        private string m_message;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            m_params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params => m_params;

        public string Message
        {
            get => m_message;
            set
            {
                if (m_message == value) return;
                m_message = value;
                Attributes?.ExpireLayout();
            }
        }

        public virtual bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => m_params.Output.Any(p => p is IGH_PreviewObject);

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        protected virtual void BeforeSolveInstance()
        {
        }

        protected virtual void AfterSolveInstance()
        {
        }

        public override void CreateAttributes()
        {
            m_attributes = new GH_ComponentAttributes(this);
        }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            // Only the component's own extra items are added here, while Grasshopper's component
            // menu also carries its standard items, such as Preview, Enabled and Bake.
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
        }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var param in m_params.Input) param.ClearData();
            foreach (var param in m_params.Output) param.ClearData();
        }

        protected override void ExpireDownStreamObjects()
        {
            foreach (var output in m_params.Output)
                foreach (var recipient in output.Recipients.ToList())
                    ExpireRecipient(recipient);
        }

        public override void CollectData()
        {
            foreach (var param in m_params.Input) param.CollectData();
        }

        /// <summary>
        /// Runs SolveInstance once per iteration. Item and list inputs are matched branch by branch (by index, the
        /// last branch repeated), item inputs item by item within a branch (the last item repeated); tree inputs are
        /// handed over whole. Outputs land on the paths of the input with the most branches ({0} when there is none).
        /// </summary>
        public override void ComputeData()
        {
            Phase = GH_SolutionPhase.Computing;
            foreach (var param in m_params.Output) param.ClearData();
            if (Locked)
            {
                Phase = GH_SolutionPhase.Computed;
                return;
            }

            bool missing = false;
            foreach (var param in m_params.Input)
            {
                if (!param.Optional && param.VolatileDataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {param.NickName} failed to collect data");
                    missing = true;
                }
            }

            bool failed = false;
            try
            {
                BeforeSolveInstance();
                if (!missing) failed = !RunIterations();
                AfterSolveInstance();
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                failed = true;
            }

            foreach (var param in m_params.Output)
            {
                (param as IGH_ParamKernel)?.PostProcess();
                param.Phase = GH_SolutionPhase.Computed;
            }
            Phase = failed || RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
        }

        private bool RunIterations()
        {
            var access = new GH_IterationDataAccess(this);
            var iterated = m_params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            IGH_Param master = null;
            foreach (var param in iterated)
                if (master == null || param.VolatileData.PathCount > master.VolatileData.PathCount) master = param;

            int branchCount = Math.Max(1, iterated.Count == 0 ? 1 : iterated.Max(p => p.VolatileData.PathCount));
            for (int b = 0; b < branchCount; b++)
            {
                GH_Path path = new GH_Path(0);
                if (master != null && master.VolatileData.PathCount > 0)
                    path = master.VolatileData.Paths[Math.Min(b, master.VolatileData.PathCount - 1)];

                int itemCount = 1;
                foreach (var param in iterated)
                {
                    if (param.Access != GH_ParamAccess.item) continue;
                    var branch = GH_IterationDataAccess.BranchAt(param.VolatileData, b);
                    if (branch != null) itemCount = Math.Max(itemCount, branch.Count);
                }

                for (int k = 0; k < itemCount; k++)
                {
                    access.Begin(b, k, path, itemCount > 1);
                    try
                    {
                        SolveInstance(access);
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                        return false;
                    }
                }
            }
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("Hidden", Hidden);
            writer.SetBoolean("Locked", Locked);
            writer.SetInt32("InputCount", m_params.Input.Count);
            writer.SetInt32("OutputCount", m_params.Output.Count);
            for (int i = 0; i < m_params.Input.Count; i++) m_params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (int i = 0; i < m_params.Output.Count; i++) m_params.Output[i].Write(writer.CreateChunk("param_output", i));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            bool flag = false;
            if (reader.TryGetBoolean("Hidden", ref flag)) Hidden = flag;
            if (reader.TryGetBoolean("Locked", ref flag)) Locked = flag;
            for (int i = 0; i < m_params.Input.Count; i++)
            {
                var chunk = reader.FindChunk("param_input", i);
                if (chunk != null) m_params.Input[i].Read(chunk);
            }
            for (int i = 0; i < m_params.Output.Count; i++)
            {
                var chunk = reader.FindChunk("param_output", i);
                if (chunk != null) m_params.Output[i].Read(chunk);
            }
            return true;
        }

        /// <summary>Adds params to a component's inputs; every Add returns the new param's index.</summary>
        public class GH_InputParamManager
        {
            private readonly GH_Component m_owner;

            internal GH_InputParamManager(GH_Component owner)
            {
                m_owner = owner;
            }

            public IGH_Param this[int index] => m_owner.Params.Input[index];
            public IGH_Param get_Param(int index) => m_owner.Params.Input[index];

            public int AddParameter(IGH_Param parameter)
            {
                m_owner.Params.RegisterInputParam(parameter);
                return m_owner.Params.Input.Count - 1;
            }

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                return AddParameter(parameter);
            }

            private int Add<T>(GH_PersistentParam<T> param, string name, string nickname, string description, GH_ParamAccess access, object[] defaults) where T : class, IGH_Goo
            {
                int index = AddParameter(param, name, nickname, description, access);
                if (defaults != null) param.SetPersistentData(defaults);
                return index;
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Number(), name, nickname, description, access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default)
                => Add(new Param_Number(), name, nickname, description, access, new object[] { @default });
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<double> @default)
                => Add(new Param_Number(), name, nickname, description, access, @default.Cast<object>().ToArray());

            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Integer(), name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
                => Add(new Param_Integer(), name, nickname, description, access, new object[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<int> @default)
                => Add(new Param_Integer(), name, nickname, description, access, @default.Cast<object>().ToArray());

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Boolean(), name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
                => Add(new Param_Boolean(), name, nickname, description, access, new object[] { @default });

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_String(), name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default)
                => Add(new Param_String(), name, nickname, description, access, new object[] { @default });

            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Colour(), name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default)
                => Add(new Param_Colour(), name, nickname, description, access, new object[] { @default });

            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Interval(), name, nickname, description, access, null);
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access, Interval @default)
                => Add(new Param_Interval(), name, nickname, description, access, new object[] { @default });

            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Point(), name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default)
                => Add(new Param_Point(), name, nickname, description, access, new object[] { @default });

            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Vector(), name, nickname, description, access, null);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default)
                => Add(new Param_Vector(), name, nickname, description, access, new object[] { @default });

            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Plane(), name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default)
                => Add(new Param_Plane(), name, nickname, description, access, new object[] { @default });

            public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Circle(), name, nickname, description, access, null);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Curve(), name, nickname, description, access, null);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Surface(), name, nickname, description, access, null);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Brep(), name, nickname, description, access, null);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Mesh(), name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Geometry(), name, nickname, description, access, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_GenericObject(), name, nickname, description, access, null);
        }

        /// <summary>Adds params to a component's outputs; every Add returns the new param's index.</summary>
        public class GH_OutputParamManager
        {
            private readonly GH_Component m_owner;

            internal GH_OutputParamManager(GH_Component owner)
            {
                m_owner = owner;
            }

            public IGH_Param this[int index] => m_owner.Params.Output[index];
            public IGH_Param get_Param(int index) => m_owner.Params.Output[index];

            public int AddParameter(IGH_Param parameter)
            {
                m_owner.Params.RegisterOutputParam(parameter);
                return m_owner.Params.Output.Count - 1;
            }

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                return AddParameter(parameter);
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Number(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Integer(), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Boolean(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_String(), name, nickname, description, access);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Colour(), name, nickname, description, access);
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Interval(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Point(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Vector(), name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Plane(), name, nickname, description, access);
            public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Circle(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Curve(), name, nickname, description, access);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Surface(), name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Brep(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Mesh(), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Geometry(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_GenericObject(), name, nickname, description, access);
        }
    }
}
