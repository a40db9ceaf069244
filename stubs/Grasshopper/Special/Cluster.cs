// Stand-in for Grasshopper: clusters, components that hold an inner document whose input and output hooks become the cluster's params; solving the cluster solves the inner document.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    // Inside a cluster: hands on the data the cluster received at this input.
    public class GH_ClusterInputHook : GH_Param<IGH_Goo>
    {
        private GH_Structure<IGH_Goo> m_clusterData = new GH_Structure<IGH_Goo>();

        public GH_ClusterInputHook()
            : base(new GH_InstanceDescription("Cluster Input", "Input", "Represents a cluster input parameter", "Params", "Util"))
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00020");

        internal void SetClusterData(IGH_Structure data)
        {
            m_clusterData = new GH_Structure<IGH_Goo>();
            if (data == null) return;
            foreach (GH_Path path in data.Paths.ToList())
            {
                List<IGH_Goo> branch = m_clusterData.EnsurePath(path);
                foreach (object item in data.get_Branch(path)) branch.Add(item as IGH_Goo);
            }
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            m_data.MergeStructure(m_clusterData);
        }
    }

    // Inside a cluster: collects what the cluster outputs here.
    public class GH_ClusterOutputHook : GH_Param<IGH_Goo>
    {
        public GH_ClusterOutputHook()
            : base(new GH_InstanceDescription("Cluster Output", "Output", "Represents a cluster output parameter", "Params", "Util"))
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00021");
    }

    public class GH_Cluster : GH_Component, IGH_DocumentOwner
    {
        private GH_Document m_document;

        public GH_Cluster()
            : base("Cluster", "Cluster", "Contains a cluster of Grasshopper components", "Params", "Util")
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00022");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        // The inner document (clusters of the stand-in carry no password).
        public GH_Document Document(string password)
        {
            // The password argument is ignored here, so every caller gets the inner document; in
            // Grasshopper a password-protected cluster gives no document unless the right password
            // is supplied.
            return m_document;
        }

        // Takes a document as the cluster's inside: its input hooks become the inputs and its output hooks the
        // outputs, each ordered top to bottom on the canvas.
        public void CreateFromDocument(GH_Document document)
        {
            if (m_document != null) m_document.Owner = null;
            m_document = document;
            if (document != null) document.Owner = this;
            RebuildParams();
            ExpireSolution(false);
        }

        private List<GH_ClusterInputHook> InputHooks() => Hooks<GH_ClusterInputHook>();

        private List<GH_ClusterOutputHook> OutputHooks() => Hooks<GH_ClusterOutputHook>();

        private List<T> Hooks<T>() where T : IGH_DocumentObject
        {
            if (m_document == null) return new List<T>();
            return m_document.Objects.OfType<T>().OrderBy(h => h.Attributes.Pivot.Y).ThenBy(h => h.Attributes.Pivot.X).ToList();
        }

        private void RebuildParams()
        {
            foreach (IGH_Param p in Params.Input.ToList()) Params.UnregisterInputParameter(p, true);
            foreach (IGH_Param p in Params.Output.ToList())
            {
                foreach (IGH_Param recipient in p.Recipients.ToList()) recipient.RemoveSource(p);
                Params.Output.Remove(p);
            }
            foreach (GH_ClusterInputHook hook in InputHooks())
            {
                var param = new Param_GenericObject { Name = hook.Name, NickName = hook.NickName, Description = hook.Description, Access = GH_ParamAccess.tree, Optional = true };
                Params.RegisterInputParam(param);
            }
            foreach (GH_ClusterOutputHook hook in OutputHooks())
            {
                var param = new Param_GenericObject { Name = hook.Name, NickName = hook.NickName, Description = hook.Description, Access = GH_ParamAccess.tree };
                Params.RegisterOutputParam(param);
            }
            Params.OnParametersChanged();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
        }

        // The inputs' whole trees go to the input hooks, the inner document solves, the output hooks' data
        // comes out of the matching outputs.
        public override void ComputeData()
        {
            Phase = GH_SolutionPhase.Computing;
            foreach (IGH_Param output in Params.Output) output.ClearData();
            if (Locked || m_document == null)
            {
                Phase = GH_SolutionPhase.Computed;
                return;
            }
            List<GH_ClusterInputHook> inputs = InputHooks();
            for (int i = 0; i < inputs.Count; i++)
            {
                inputs[i].SetClusterData(i < Params.Input.Count ? Params.Input[i].VolatileData : null);
                inputs[i].ExpireSolution(false);
            }
            m_document.NewSolution(false);
            List<GH_ClusterOutputHook> outputs = OutputHooks();
            for (int i = 0; i < outputs.Count && i < Params.Output.Count; i++)
            {
                Params.Output[i].AddVolatileDataTree(outputs[i].VolatileData);
                Params.Output[i].Phase = GH_SolutionPhase.Computed;
            }
            foreach (IGH_ActiveObject inner in m_document.Objects.OfType<IGH_ActiveObject>())
            {
                if (inner.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Object '{inner.NickName}' inside the cluster failed: " + string.Join("; ", inner.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
                }
            }
            Phase = RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
        }

        public void DocumentModified(GH_Document document)
        {
            OnPingDocument()?.Modified();
        }

        public void DocumentClosed(GH_Document document)
        {
        }

        public GH_Document OwnerDocument() => OnPingDocument();

        public override bool Write(GH_IWriter writer)
        {
            if (m_document != null && !GH_DocumentIO.WriteDocument(writer.CreateChunk("ClusterDocument"), m_document)) return false;
            return base.Write(writer);
        }

        // The inner document is read first, so the params it makes are there for the base class to read.
        public override bool Read(GH_IReader reader)
        {
            GH_IReader inner = reader.FindChunk("ClusterDocument");
            if (inner != null)
            {
                var document = new GH_Document();
                if (!GH_DocumentIO.ReadDocument(inner, document)) return false;
                document.IsModified = false;
                CreateFromDocument(document);
            }
            return base.Read(reader);
        }
    }
}
