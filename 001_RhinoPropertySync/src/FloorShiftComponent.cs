/*
 * Rotates the items of each floor branch by one position in alternating bands of floors, leaving
 * every path unchanged. SolveInstance reads the whole tree once and groups branches by their first
 * path index. Within each group, branches are ordered by the second index. For each branch,
 * ShiftStateAt looks up the band state from the floor position and the band lengths produced by
 * ParsePattern. Shifted floors are rewritten with their last item moved to the front.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    [Guid("C3A7E2F1-8B64-4D09-9E15-2F7A6C8B4D31")]
    public class FloorShiftComponent : FacadeComponentBase
    {
        public FloorShiftComponent()
            : base("Floor Shift", "FloorShift",
                   "Staggers each floor's panels in alternating bands (a running-bond offset). Branches are grouped by facade (first path index) and ordered by floor (second); a 0/1 shift toggles after each band and rotates that floor's items by one, wrapping. Pattern = band lengths, one number per line (3 then 2 = 3 unshifted floors, 2 shifted, repeating). Paths are preserved.",
                   "Facet", "  Panels")
        {
        }

        public override Guid ComponentGuid => new Guid("C3A7E2F1-8B64-4D09-9E15-2F7A6C8B4D31");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("FloorShift");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Data tree {facade; floor} - each branch a floor's items. Items are rotated per the shift pattern; paths preserved.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Pattern", "Pattern", "Band lengths, one number per line (a panel holding 3 then 2 = 3 unshifted floors, then 2 shifted, repeating). Read as a list, so it works whether the panel's Multiline Data is on (one string) or off (one item per line); commas/spaces also accepted. One value repeats it (n -> n,n); empty defaults to 1,1 (alternate every floor).", GH_ParamAccess.list);
            pManager[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("ShiftedData", "ShiftedData", "The input tree with each floor's items rotated per the band pattern - same paths.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            if (DA.Iteration > 0) return; // whole job computed once, outside the loop (single output)

            GH_Structure<IGH_Goo> data = null;
            // A missing or empty data tree ends the solve without setting the output.
            if (!DA.GetDataTree(0, out data) || data == null || data.IsEmpty) return;
            var patternLines = new List<string>();
            // The pattern input is optional; ParsePattern supplies the default when nothing is
            // read.
            DA.GetDataList(1, patternLines);
            var pattern = ParsePattern(patternLines);

            var outTree = new GH_Structure<IGH_Goo>();

            // Group branches by facade (first path index) so facades' floor sequences never mix, then order
            // each facade's floors by the second path index.
            var facadeGroups = data.Paths.Where(p => p.Length > 0).GroupBy(p => p.Indices[0]);
            // Floor counting restarts at 0 for each facade group.
            foreach (var group in facadeGroups)
            {
                // A branch without a second index sorts as 0. floorIndex is the position in this
                // sorted list, not the index value, so {0;0} and {0;5} count as floors 0 and 1.
                // Ties keep their original order.
                var orderedPaths = group.OrderBy(p => p.Length > 1 ? p.Indices[1] : 0).ToList();
                for (int floorIndex = 0; floorIndex < orderedPaths.Count; floorIndex++)
                {
                    var path = orderedPaths[floorIndex];
                    var items = data.get_Branch(path);
                    int n = items.Count;
                    int shift = ShiftStateAt(floorIndex, pattern);

                    // EnsurePath keeps empty branches in the output. With n = 0 the loop body
                    // never runs, so the modulo by n is never evaluated.
                    outTree.EnsurePath(path);
                    for (int j = 0; j < n; j++)
                    {
                        // rotate by one on a shifted floor, wrapping the last item to the front
                        var item = items[((j - shift) % n + n) % n] as IGH_Goo;
                        outTree.Append(item, path);
                    }
                }
            }
            DA.SetDataTree(0, outTree);
        }

        // The first band is unshifted; bands alternate and the pattern repeats indefinitely.
        private static int ShiftStateAt(int floorIndex, List<int> pat)
        {
            int state = 0;
            int cycleIdx = 0;
            int boundary = 0;
            // Band ends accumulate over the repeating pattern. For [3,2] they fall at 3, 5, 8, 10
            // and so on, so floors 0-2 return 0, floors 3-4 return 1 and floors 5-7 return 0
            // again. The loop ends because every entry is positive, which ParsePattern guarantees.
            while (true)
            {
                boundary += pat[cycleIdx % pat.Count];
                if (floorIndex < boundary) return state;
                state = 1 - state;
                cycleIdx++;
            }
        }

        private static List<int> ParsePattern(List<string> lines)
        {
            var pat = new List<int>();
            if (lines != null)
            {
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Each non-blank line is split by ParseNumbersComponent.Tokenize, so one
                    // multiline string and a list of single lines both work.
                    foreach (string tok in ParseNumbersComponent.Tokenize(line))
                    {
                        // Only positive integers are kept; "2.5", "0" and "-1" are dropped
                        // silently.
                        if (int.TryParse(tok.Trim(), out int v) && v > 0) pat.Add(v);
                    }
                }
            }
            // With no usable value the pattern becomes [1] and then [1,1], so the state alternates
            // on every floor.
            if (pat.Count == 0) pat.Add(1);
            if (pat.Count == 1) pat.Add(pat[0]); // a single number = that band alternates
            return pat;
        }
    }
}
