/*
 * Splits each row of packaged facade panels into a glazed tree and a closed tree. SolveInstance
 * reads the whole tree once and turns every branch into a Position. It groups positions into rows
 * by parent path, orders each row by last path index, and asks Dispatch for one glazed flag per
 * slot. One Random built from Seed serves all rows in first-seen order, so a row's layout also
 * depends on the rows before it. Each position goes whole to one output on its own path, rebuilt
 * by Repack as a trimmed/untrimmed group or passed on as its raw items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    // Scatters each panel row into a glazed set (Set A) and a closed set (Set B). It fills to the Distribution target
    // while never leaving a run longer than Max Consecutive closed panels, deterministic from Seed. Panels arrive
    // packaged as tree {A;B;C}, one group per position (an outer group of [trimmed, untrimmed]). Each output keeps that
    // packaging on its position's original path.
    [System.Runtime.InteropServices.Guid("A7F3C2E8-1B94-4D6A-8E05-3C9F7B2A61D4")]
    public class ShufflePanelsComponent : FacadeComponentBase
    {
        public ShufflePanelsComponent()
            : base(
                "Shuffle Panels",
                "Shuffle Panels",
                "Scatters each panel row into a glazed set (Set A) and a closed set (Set B): it fills to the Distribution target (glazed %) while never leaving a run longer than Max Consecutive closed panels. Deterministic from Seed. Panels arrive packaged, tree {A;B;C} (one group per position, outer group of [trimmed, untrimmed]); each output keeps that packaging on the position's original path.",
                "Facet",
                "  Panels")
        {
        }

        public override Guid ComponentGuid => new Guid("A7F3C2E8-1B94-4D6A-8E05-3C9F7B2A61D4");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("ShufflePanels");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Panels", "Panels", "Packaged panels, tree {A;B;C} - one group per position, each an outer group of [trimmed group, untrimmed group]. Rows are the positions sharing a {A;B} parent; the last path index is the position along the row.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Distribution", "Distribution", "Target GLAZED percentage per row (0-100). The row is filled with glazed panels up to this share (rounded), after the Max Consecutive rule is satisfied.", GH_ParamAccess.item, 50);
            pManager.AddIntegerParameter("Max Consecutive", "MaxConsec", "Maximum consecutive CLOSED panels allowed in a row: enter 3 and no run of closed panels ever exceeds 3 (a longer run is broken by glazing a panel inside it). 0 forces every panel glazed.", GH_ParamAccess.item, 3);
            pManager.AddIntegerParameter("Seed", "Seed", "Random seed - the same inputs reproduce the same layout.", GH_ParamAccess.item, 0);
            // Distribution, Max Consecutive and Seed may be left unwired, in which case the
            // defaults given above apply.
            for (int i = 1; i <= 3; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Set A", "Set A", "The GLAZED positions, re-packaged (outer group of [trimmed, untrimmed]) on their original {A;B;C} paths.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Set B", "Set B", "The CLOSED positions, re-packaged (outer group of [trimmed, untrimmed]) on their original {A;B;C} paths.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // Everything is read as one tree or as single items, so the first iteration does all
            // the work. Later iterations return without output, and only the first value of each
            // item input is used.
            if (DA.Iteration > 0) return;

            // === Gather
            GH_Structure<IGH_Goo> grasshopperStructure = null;
            if (!DA.GetDataTree(0, out grasshopperStructure)) return;
            if (grasshopperStructure == null || grasshopperStructure.IsEmpty) return;

            int distribution = 50;
            int maxconsec = 3;
            int seed = 0;
            DA.GetData(1, ref distribution);
            DA.GetData(2, ref maxconsec);
            DA.GetData(3, ref seed);

            // Clamping keeps the glazed target between 0 and the row size. A negative Max
            // Consecutive becomes 0, which makes Dispatch glaze every panel.
            distribution = Math.Max(0, Math.Min(100, distribution));
            if (maxconsec < 0) maxconsec = 0;

            // Rows draw from this one generator in keyOrder. The same tree and Seed reproduce the
            // same layout, but adding or removing a row shifts the draws of every later row.
            var rnd = new Random(seed);

            // === Positions: each keeps whatever structure came in for rebuilding (its packaged grandchildren when it
            // has them, the raw branch otherwise).
            var positions = new List<Position>();
            foreach (GH_Path p in grasshopperStructure.Paths)
            {
                // A branch that can't be read as a list leaves Raw empty and the position
                // unpackaged.
                IList branchList = grasshopperStructure.get_Branch(p) as IList;

                var raw = new List<IGH_Goo>();
                GH_GeometryGroup pack = null;
                if (branchList != null)
                {
                    foreach (object obj in branchList)
                    {
                        // Every goo item is kept for the raw fallback. The first item that is a
                        // group, plain or wrapped, is taken as the package.
                        if (obj is IGH_Goo g) raw.Add(g);
                        if (pack == null) pack = AsGroup(obj);
                    }
                }

                List<IGH_GeometricGoo> packedTrimmed = null;
                List<IGH_GeometricGoo> packedUntrimmed = null;
                // A position counts as packaged only when its package holds at least two objects
                // and the first two are both groups. Objects after the second are dropped; in
                // every other case Raw is emitted instead.
                if (pack != null && pack.Objects != null && pack.Objects.Count >= 2)
                {
                    GH_GeometryGroup trimmedGroup = AsGroup(pack.Objects[0]);
                    GH_GeometryGroup untrimmedGroup = AsGroup(pack.Objects[1]);
                    if (trimmedGroup != null && untrimmedGroup != null)
                    {
                        packedTrimmed = new List<IGH_GeometricGoo>(trimmedGroup.Objects ?? new List<IGH_GeometricGoo>());
                        packedUntrimmed = new List<IGH_GeometricGoo>(untrimmedGroup.Objects ?? new List<IGH_GeometricGoo>());
                    }
                }

                positions.Add(new Position
                {
                    Path = p,
                    LastIndex = p.Length > 0 ? p.Indices[p.Length - 1] : 0,
                    Trimmed = packedTrimmed,
                    Untrimmed = packedUntrimmed,
                    Raw = raw
                });
            }

            // === Rows: positions sharing a parent path
            var buckets = new Dictionary<string, List<Position>>();
            // keyOrder records rows in the order their first position appears, because the
            // dictionary alone gives no enumeration order to rely on.
            var keyOrder = new List<string>();
            foreach (Position ps in positions)
            {
                string k = ParentKey(ps.Path);
                if (!buckets.TryGetValue(k, out var row))
                {
                    row = new List<Position>();
                    buckets[k] = row;
                    keyOrder.Add(k);
                }
                row.Add(ps);
            }

            var streamA = new GH_Structure<IGH_Goo>();
            var streamB = new GH_Structure<IGH_Goo>();

            foreach (string k in keyOrder)
            {
                List<Position> row = buckets[k];
                // Dispatch slot i is the i-th position by last index, not by input order: {0;1;4},
                // {0;1;2}, {0;1;9} become slots 2, 4, 9.
                row.Sort((a, b) => a.LastIndex.CompareTo(b.LastIndex));

                bool[] isGlazed = Dispatch(row.Count, distribution, maxconsec, rnd);

                for (int i = 0; i < row.Count; i++)
                {
                    Position ps = row[i];
                    // A whole position goes to one side. A packaged position becomes one new group
                    // item; an unpackaged one appends each original item on the same path.
                    GH_Structure<IGH_Goo> stream = isGlazed[i] ? streamA : streamB;
                    if (ps.Trimmed != null)
                        stream.Append(Repack(ps.Trimmed, ps.Untrimmed), ps.Path);
                    else
                        foreach (IGH_Goo g in ps.Raw) stream.Append(g, ps.Path);
                }
            }

            DA.SetDataTree(0, streamA);
            DA.SetDataTree(1, streamB);
        }

        // Deterministic dispatch. It glazes until the row is at the target share, but never leaves a closed run longer
        // than maxconsec. Whenever some run already exceeds it, one panel inside that run is glazed. Otherwise, while
        // under the target, a random remaining closed panel is glazed.
        static bool[] Dispatch(int n, int distribution, int maxConsecutive, Random rnd)
        {
            var isGlazed = new bool[n];
            if (n == 0) return isGlazed;

            // Halves round up: n = 5 at 50% gives 2.5, so 3 glazed; n = 3 at 10% gives 0.3, so 0.
            int target = (int)Math.Round(n * (distribution / 100.0), MidpointRounding.AwayFromZero);
            int glazed = 0;

            while (true)
            {
                // Closed runs are rescanned from scratch on each pass. A glazed slot ends the
                // current run, and the trailing run is checked after the scan.
                var runsOver = new List<List<int>>();
                var run = new List<int>();

                for (int i = 0; i < n; i++)
                {
                    if (!isGlazed[i]) run.Add(i);
                    else
                    {
                        if (run.Count > maxConsecutive) runsOver.Add(run);
                        run = new List<int>();
                    }
                }
                if (run.Count > maxConsecutive) runsOver.Add(run);

                // Breaking runs comes before the target check, so glazed can end above target.
                // With n = 6, Max Consecutive 2 and Distribution 0, the target is 0, yet the run
                // of six is broken. Glazing slot 2 leaves [0,1] and [3,4,5], and one more panel in
                // [3,4,5] is glazed.
                if (runsOver.Count > 0)
                {
                    List<int> r = runsOver[rnd.Next(runsOver.Count)];
                    isGlazed[r[rnd.Next(r.Count)]] = true;
                    glazed++;
                    continue;
                }

                if (glazed >= target) break;

                var unGlazed = new List<int>();
                for (int i = 0; i < n; i++) if (!isGlazed[i]) unGlazed.Add(i);
                if (unGlazed.Count == 0) break;

                // Each pass glazes exactly one not-yet-glazed panel or stops, so the loop ends
                // after at most n passes.
                isGlazed[unGlazed[rnd.Next(unGlazed.Count)]] = true;
                glazed++;
            }

            return isGlazed;
        }

        // Rebuilds the {{0;0},{0;1}} outer group around the two packaged grandchild groups.
        static GH_GeometryGroup Repack(List<IGH_GeometricGoo> trimmed, List<IGH_GeometricGoo> untrimmed)
        {
            // A null list yields an empty child group, so the package always has two children,
            // trimmed first. The geometry items are added as they are, not duplicated.
            var trimmedNew = new GH_GeometryGroup();
            if (trimmed != null) foreach (IGH_GeometricGoo o in trimmed) trimmedNew.Objects.Add(o);

            var untrimmedNew = new GH_GeometryGroup();
            if (untrimmed != null) foreach (IGH_GeometricGoo o in untrimmed) untrimmedNew.Objects.Add(o);

            var newPackage = new GH_GeometryGroup();
            newPackage.Objects.Add(trimmedNew);
            newPackage.Objects.Add(untrimmedNew);
            return newPackage;
        }

        // GH_GeometryGroup direct, or wrapped in an untyped GH_ObjectWrapper.
        static GH_GeometryGroup AsGroup(object o)
        {
            // Anything that is neither a group nor a wrapped group gives null.
            if (o is GH_GeometryGroup gg) return gg;
            if (o is GH_ObjectWrapper ow && ow.Value is GH_GeometryGroup g) return g;
            return null;
        }

        // Path minus its last index: identifies a position's row. Empty string for a top-level {0} path.
        static string ParentKey(GH_Path path)
        {
            int[] idx = path.Indices;
            // Single-index and empty paths share the key "", so top-level branches {0}, {1}, {2}
            // form one row.
            if (idx.Length <= 1) return "";

            var key = new StringBuilder();
            for (int i = 0; i < idx.Length - 1; i++)
            {
                // Every index is followed by ';', so {2;5;7} gives "2;5;" and {25;x} never shares
                // a key with {2;5;x}.
                key.Append(idx[i]);
                key.Append(';');
            }
            return key.ToString();
        }

        /// <summary>
        /// Represents one input branch. Trimmed and Untrimmed are set together or both left null.
        /// Null means the branch wasn't packaged and Raw is emitted instead. Raw is never null.
        /// </summary>
        sealed class Position
        {
            public GH_Path Path;
            public int LastIndex;
            public List<IGH_GeometricGoo> Trimmed;
            public List<IGH_GeometricGoo> Untrimmed;
            public List<IGH_Goo> Raw;
        }
    }
}
