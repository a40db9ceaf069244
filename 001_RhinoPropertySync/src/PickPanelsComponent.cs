using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Dispatches a panelized facade into Set A (pattern true) and Set B (pattern false).
    /// The index step is auto-detected from adjacent paths (the smallest nonzero jump of the
    /// trailing path index between paths that share every other level). Shift means "stagger":
    /// on odd floors, read the pattern one column later.
    ///
    /// Both outputs mirror the full input structure, with nulls for the other set's panels.
    /// Panels are always duplicated, never referenced.
    /// </summary>
    [System.Runtime.InteropServices.Guid("E92C6B41-7D58-4A3F-80C9-1F5E8B3D27A6")]
    public class PickPanelsComponent : FacadeComponentBase
    {
        public override Guid ComponentGuid => new Guid("E92C6B41-7D58-4A3F-80C9-1F5E8B3D27A6");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("PickPanels");

        public PickPanelsComponent()
            : base("Pick Panels", "PickPanels",
                "Dispatches a panelized facade ({surface; floor; panel}) into Set A / Set B by a repeating boolean pattern read along each floor (true = A, false = B). The index step is auto-detected, and Shift staggers the pattern by one column on odd floors. Both sets mirror the full input structure with nulls for the other set's panels.",
                "Facet", "  Panels")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Panels", "Panels",
                "ALL panels of the facade, tree-structured {surface; floor; panel}. Each item is the packaged panel group (trimmed + untrimmed); packages pass through untouched.",
                GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Pattern", "Pattern",
                "Repeating true/false pattern read along each floor: true = Set A, false = Set B.",
                GH_ParamAccess.list);
            pManager.AddBooleanParameter("Shift", "Shift",
                "True: odd floors read the pattern one column later (staggered picks). False: every floor reads the pattern identically.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Panels", "Panels",
                "The Panels input, passed through unchanged.",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Set A", "Set A",
                "Panels where the pattern reads TRUE - full input structure, null elsewhere.",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Set B", "Set B",
                "Panels where the pattern reads FALSE - full input structure, null elsewhere.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) { return; }

            // The whole tree is handled in the first iteration.
            if (DA.Iteration > 0) { return; }

            GH_Structure<IGH_GeometricGoo> panelTree;
            if (!DA.GetDataTree(0, out panelTree) || panelTree == null) { return; }

            var pattern = new List<bool>();
            DA.GetDataList(1, pattern);

            bool shift = false;
            DA.GetData(2, ref shift);

            var setA = new GH_Structure<IGH_GeometricGoo>();
            var setB = new GH_Structure<IGH_GeometricGoo>();

            // With no pattern, both sets still mirror every input path but stay empty, so
            // downstream trees keep the same branch layout.
            if (pattern.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Please supply a boolean pattern.");
                foreach (GH_Path panelPath in panelTree.Paths)
                {
                    setA.EnsurePath(panelPath);
                    setB.EnsurePath(panelPath);
                }
                DA.SetDataTree(0, panelTree);
                DA.SetDataTree(1, setA);
                DA.SetDataTree(2, setB);
                return;
            }

            // Auto-detect the floor step: between every two adjacent paths (as enumerated), where the
            // two paths share everything EXCEPT the trailing panel index, the step is the absolute
            // difference of those trailing indices. Taking the MINIMUM nonzero difference across all
            // pairs makes the detection robust to uneven branches.
            int floorStep = 0;
            var branchPaths = panelTree.Paths;
            // Paths are compared only with their neighbour in enumeration order, so the step comes
            // only from consecutive paths of equal depth that differ in the trailing index alone.
            // For example {0;0;0}, {0;0;2}, {0;0;4} give a step of 2.
            for (int i = 1; i < branchPaths.Count; i++)
            {
                int[] prev = branchPaths[i - 1].Indices;
                int[] curr = branchPaths[i].Indices;
                if (prev.Length == 0 || curr.Length == 0 || prev.Length != curr.Length) { continue; }

                bool sharePrefix = true;
                for (int d = 0; d < prev.Length - 1; d++)
                {
                    if (prev[d] != curr[d]) { sharePrefix = false; break; }
                }
                if (!sharePrefix) { continue; }

                int delta = Math.Abs(curr[curr.Length - 1] - prev[prev.Length - 1]);
                // Repeated trailing indices would give a zero step and a division by zero further
                // down, so they are skipped.
                if (delta == 0) { continue; }
                if (floorStep == 0 || delta < floorStep)
                {
                    floorStep = delta;
                    if (floorStep == 1) { break; } // can't get any smaller than 1 - early-out
                }
            }

            // A fallback of 1 keeps the division below defined and makes every trailing index its
            // own pattern column.
            if (floorStep == 0) { floorStep = 1; } // single floor / no detectable step - effectively one "floor"
            Message = $"Step {floorStep}";

            foreach (GH_Path panelPath in panelTree.Paths)
            {
                setA.EnsurePath(panelPath);
                setB.EnsurePath(panelPath);

                var inBranch = panelTree.get_Branch(panelPath);
                // The path is already ensured in both sets, so an empty input branch stays an
                // empty branch on both sides.
                if (inBranch.Count == 0) { continue; }

                // Branch holding only empty items: emit an all-null branch in both sets.
                bool anyRealPanel = false;
                foreach (object item in inBranch)
                {
                    if (!PanelPackage.IsEmpty(item as IGH_GeometricGoo)) { anyRealPanel = true; break; }
                }
                // Each item still gets a null in both sets, so branch lengths match the input item
                // for item.
                if (!anyRealPanel)
                {
                    foreach (var _ in inBranch)
                    {
                        setA.Append(null, panelPath);
                        setB.Append(null, panelPath);
                    }
                    continue;
                }

                // The trailing index picks the pattern column. The level above it decides odd or
                // even for Shift, and depth-1 paths count as even.
                int[] idx = panelPath.Indices;
                int panelIndex = idx[idx.Length - 1];
                int floorIndex = idx.Length >= 2 ? idx[idx.Length - 2] : 0;
                // With step 2, panel index 4 reads column 2. With pattern [T, F, F] that is F, so
                // the panel goes to Set B.
                int floor = panelIndex / floorStep;

                // Odd floor + Shift on: read the pattern one column later (stagger).
                if (shift && (floorIndex % 2 != 0)) { floor += 1; }

                // The modulo wraps the pattern, so a pattern shorter than the floor repeats. The
                // column is never negative when path indices are non-negative.
                bool at = pattern[floor % pattern.Count];

                // The whole branch takes one pattern value. Every item in a branch goes to the
                // same set, and empty items become null in both.
                foreach (object raw in inBranch)
                {
                    var inputGoo = raw as IGH_GeometricGoo;
                    bool empty = PanelPackage.IsEmpty(inputGoo);
                    // Each set gets its own duplicate, so changing a panel in Set A or Set B
                    // leaves the pass-through Panels output untouched.
                    setA.Append((at && !empty) ? inputGoo.DuplicateGeometry() : null, panelPath);
                    setB.Append((!at && !empty) ? inputGoo.DuplicateGeometry() : null, panelPath);
                }
            }

            DA.SetDataTree(0, panelTree);
            DA.SetDataTree(1, setA);
            DA.SetDataTree(2, setB);
        }
    }
}
