// Stand-in for Grasshopper: IGH_DataAccess, the per-iteration view a component's SolveInstance reads its inputs through and writes its outputs to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
        GH_Path ParameterTargetPath(int paramIndex);
    }

    /// <summary>One component's data access: Begin sets the branch and item of the iteration, the Get/Set calls use them.</summary>
    internal sealed class GH_IterationDataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_component;
        private int m_branch;
        private int m_item;
        private GH_Path m_path = new GH_Path(0);
        private bool m_subBranches;
        private int m_iteration = -1;

        public GH_IterationDataAccess(GH_Component component)
        {
            m_component = component;
        }

        public int Iteration => m_iteration;

        internal void Begin(int branch, int item, GH_Path path, bool subBranches)
        {
            m_branch = branch;
            m_item = item;
            m_path = path;
            m_subBranches = subBranches;
            m_iteration++;
        }

        internal static IList BranchAt(IGH_Structure data, int branch)
        {
            if (data == null || data.PathCount == 0) return null;
            return data.get_Branch(Math.Min(branch, data.PathCount - 1));
        }

        private IGH_Param Input(int index)
        {
            var inputs = m_component.Params.Input;
            if (index < 0 || index >= inputs.Count) throw new IndexOutOfRangeException($"Input parameter index {index} is out of range.");
            return inputs[index];
        }

        private IGH_Param Output(int index)
        {
            var outputs = m_component.Params.Output;
            if (index < 0 || index >= outputs.Count) throw new IndexOutOfRangeException($"Output parameter index {index} is out of range.");
            return outputs[index];
        }

        /// <summary>The items of this iteration's branch of an input (the whole tree for tree access).</summary>
        private IEnumerable<object> CurrentItems(IGH_Param param)
        {
            if (param.Access == GH_ParamAccess.tree) return param.VolatileData.AllData(false).Cast<object>();
            var branch = BranchAt(param.VolatileData, m_branch);
            return branch == null ? Enumerable.Empty<object>() : branch.Cast<object>();
        }

        private void ConversionFailed(object item, Type target)
        {
            string from = (item as IGH_Goo)?.TypeName ?? item?.GetType().Name ?? "null";
            m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {from} to {target.Name}");
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var param = Input(index);
            var items = CurrentItems(param).ToList();
            if (items.Count == 0) return false;
            object item = param.Access == GH_ParamAccess.item ? items[Math.Min(m_item, items.Count - 1)] : items[0];
            if (item == null) return false;
            if (!GooCast.FromGoo(item, out T value))
            {
                ConversionFailed(item, typeof(T));
                return false;
            }
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (list == null) return false;
            var param = Input(index);
            int added = 0;
            foreach (object item in CurrentItems(param))
            {
                if (item == null)
                {
                    if (!typeof(T).IsValueType)
                    {
                        list.Add(default);
                        added++;
                    }
                    continue;
                }
                if (GooCast.FromGoo(item, out T value))
                {
                    list.Add(value);
                    added++;
                }
                else ConversionFailed(item, typeof(T));
            }
            return added > 0;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var param = Input(index);
            if (param.VolatileData is GH_Structure<T> same)
            {
                tree = same;
                return true;
            }
            tree = new GH_Structure<T>();
            var data = param.VolatileData;
            foreach (var path in data.Paths.ToList())
            {
                var target = tree.EnsurePath(path);
                foreach (object item in data.get_Branch(path))
                {
                    if (item == null)
                    {
                        target.Add(default);
                        continue;
                    }
                    if (GooCast.FromGoo(item, out T value)) target.Add(value);
                    else
                    {
                        target.Add(default);
                        ConversionFailed(item, typeof(T));
                    }
                }
            }
            return true;
        }

        /// <summary>The branch this iteration's output goes to: the path of the input branch being solved.</summary>
        public GH_Path ParameterTargetPath(int paramIndex)
        {
            Output(paramIndex);
            return m_path;
        }

        public bool SetData(int paramIndex, object data)
        {
            var param = Output(paramIndex);
            param.AddVolatileData(m_path, -1, data);
            return true;
        }

        /// <summary>A list goes on the iteration's path; when a branch iterates over several items each list gets its own sub-branch.</summary>
        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var param = Output(paramIndex);
            param.AddVolatileDataList(m_subBranches ? m_path.AppendElement(m_item) : m_path, data);
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            var param = Output(paramIndex);
            if (tree != null) param.AddVolatileDataTree(tree);
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            var param = Output(paramIndex);
            if (tree != null) (param as IGH_ParamKernel)?.AddTree(tree);
            return true;
        }
    }
}
