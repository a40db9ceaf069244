// Stand-in for Grasshopper: goo data trees (GH_Structure<T>) and the scripting DataTree<T>, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>The non-generic face of a goo tree, as params expose their volatile data.</summary>
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList get_Branch(GH_Path path);
        IList get_Branch(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        bool PathExists(GH_Path path);
        void Clear();
    }

    /// <summary>Any tree the data access can write into an output: its paths and the items of each branch.</summary>
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> m_data = new SortedList<GH_Path, List<T>>();

        public GH_Structure()
        {
        }

        /// <summary>Copies another tree; a deep copy duplicates every item, a shallow one shares them.</summary>
        public GH_Structure(GH_Structure<T> other, bool shallowCopy)
        {
            if (other == null) return;
            foreach (var pair in other.m_data)
            {
                var list = new List<T>(pair.Value.Count);
                foreach (T item in pair.Value)
                {
                    if (shallowCopy || item == null) list.Add(item);
                    else list.Add(item.Duplicate() is T copy ? copy : item);
                }
                m_data.Add(new GH_Path(pair.Key), list);
            }
        }

        public IList<GH_Path> Paths => m_data.Keys;
        public IList<List<T>> Branches => m_data.Values;
        public int PathCount => m_data.Count;
        public int DataCount => m_data.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;

        public List<T> get_Branch(GH_Path path)
        {
            if (path == null) return null;
            return m_data.TryGetValue(path, out var branch) ? branch : null;
        }

        public List<T> get_Branch(int index)
        {
            return m_data.Values[index];
        }

        public bool PathExists(GH_Path path) => path != null && m_data.ContainsKey(path);
        public bool PathExists(params int[] indices) => m_data.ContainsKey(new GH_Path(indices));

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_data.TryGetValue(path, out var branch))
            {
                branch = new List<T>();
                m_data.Add(new GH_Path(path), branch);
            }
            return branch;
        }

        public List<T> EnsurePath(params int[] indices) => EnsurePath(new GH_Path(indices));

        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AppendRange(IEnumerable<T> data) => AppendRange(data, new GH_Path(0));

        public void AppendRange(IEnumerable<T> data, GH_Path path)
        {
            var branch = EnsurePath(path);
            if (data != null) branch.AddRange(data);
        }

        public void Insert(T data, GH_Path path, int index)
        {
            var branch = EnsurePath(path);
            while (branch.Count < index) branch.Add(default);
            branch.Insert(index, data);
        }

        public void Clear() => m_data.Clear();

        public List<T> AllData(bool skipNulls)
        {
            var all = new List<T>();
            foreach (var branch in m_data.Values)
                foreach (T item in branch)
                    if (!skipNulls || item != null) all.Add(item);
            return all;
        }

        public void Flatten() => Flatten(new GH_Path(0));

        public void Flatten(GH_Path path)
        {
            var all = AllData(false);
            m_data.Clear();
            AppendRange(all, path ?? new GH_Path(0));
        }

        internal void MergeStructure(GH_Structure<T> other)
        {
            if (other == null) return;
            foreach (var pair in other.m_data) AppendRange(pair.Value, pair.Key);
        }

        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);
        public override string ToString() => $"Tree ({PathCount} branches, {DataCount} items)";

        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);
        IList IGH_Structure.get_Branch(int index) => get_Branch(index);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();
    }
}

namespace Grasshopper
{
    /// <summary>The scripting tree of plain values (not goo), keyed and sorted by path.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedList<GH_Path, List<T>> m_data = new SortedList<GH_Path, List<T>>();

        public DataTree()
        {
        }

        public DataTree(DataTree<T> other)
        {
            if (other == null) return;
            foreach (var pair in other.m_data) AddRange(pair.Value, pair.Key);
        }

        public IList<GH_Path> Paths => m_data.Keys;
        public IList<List<T>> Branches => m_data.Values;
        public int BranchCount => m_data.Count;
        public int DataCount => m_data.Values.Sum(b => b.Count);

        public GH_Path Path(int index) => m_data.Keys[index];

        public List<T> Branch(GH_Path path) => m_data.TryGetValue(path, out var branch) ? branch : null;
        public List<T> Branch(int index) => m_data.Values[index];
        public List<T> Branch(params int[] path) => Branch(new GH_Path(path));

        public bool PathExists(GH_Path path) => path != null && m_data.ContainsKey(path);
        public bool PathExists(params int[] path) => m_data.ContainsKey(new GH_Path(path));

        public bool ItemExists(GH_Path path, int index)
        {
            var branch = Branch(path);
            return branch != null && index >= 0 && index < branch.Count;
        }

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_data.TryGetValue(path, out var branch))
            {
                branch = new List<T>();
                m_data.Add(new GH_Path(path), branch);
            }
            return branch;
        }

        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));

        public void Add(T data) => Add(data, new GH_Path(0));
        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AddRange(IEnumerable<T> data) => AddRange(data, new GH_Path(0));

        public void AddRange(IEnumerable<T> data, GH_Path path)
        {
            var branch = EnsurePath(path);
            if (data != null) branch.AddRange(data);
        }

        public void Insert(T data, GH_Path path, int index)
        {
            var branch = EnsurePath(path);
            while (branch.Count < index) branch.Add(default);
            branch.Insert(index, data);
        }

        public bool RemovePath(GH_Path path) => path != null && m_data.Remove(path);

        public void Clear() => m_data.Clear();

        public List<T> AllData()
        {
            var all = new List<T>();
            foreach (var branch in m_data.Values) all.AddRange(branch);
            return all;
        }

        public void Flatten() => Flatten(new GH_Path(0));

        public void Flatten(GH_Path path)
        {
            var all = AllData();
            m_data.Clear();
            AddRange(all, path ?? new GH_Path(0));
        }

        public override string ToString() => $"Tree ({BranchCount} branches, {DataCount} items)";

        IList IGH_DataTree.get_Branch(GH_Path path) => Branch(path);
    }
}
