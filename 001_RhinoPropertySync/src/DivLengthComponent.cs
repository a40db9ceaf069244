/*
 * Divides tree-structured curves into points spaced by arc length according to a numeric pattern,
 * with the first step of each curve shifted so that alternating floors can be offset, as in bonded
 * brick coursing. SolveInstance reads the inputs, converts the Grasshopper structures to
 * DataTrees, passes them to RunDivLength, and converts the point and parameter trees back for
 * output. RunDivLength carries state from one branch to the next: the previous building key, the
 * previous floor and an alternation flag. The order of branches in the curve tree therefore
 * decides which floors get the alternate shift.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// "Divide by Arc Length" — walks each curve by arc length, placing division points per
    /// a repeating/randomized spacing pattern, with per-floor shift logic for running-bond,
    /// stacked-bond and Flemish-bond coursing.
    /// </summary>
    [Guid("75DFD2AE-69EC-4446-8DB8-93A731FA0C6A")]
    public class DivLengthComponent : FacadeComponentBase
    {
        public DivLengthComponent()
            : base("Divide by Arc Length", "DivLength",
                   "Walks each curve by arc length, placing division points per a repeating/randomized spacing pattern with per-floor shift logic.",
                   "Facet", "  Division")
        {
        }

        public override Guid ComponentGuid => new Guid("75DFD2AE-69EC-4446-8DB8-93A731FA0C6A");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => FacetComponentIcons.Get("DivLength");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Crv", "Crv", "Curves to divide, tree-structured (branch indices encode building/floor via WatchIndex).", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Pattern", "Pattern", "Repeating spacing pattern, one branch per curve's path (falls back to the first branch if a path has none).", GH_ParamAccess.tree);
            pManager.AddNumberParameter("GlobalShift", "GlobalShift", "Shift applied to the first panel on every curve.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("AltShift", "AltShift", "Additional shift on alternating floors within the same building - eats into the first panel (half-width = brick bond); shifts >= the first width wrap by the pattern period; negative grows the first panel instead.", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("StartHalf", "StartHalf", "Halve the first pattern value before applying shifts.", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("WatchIndex", "WatchIndex", "Which path index position represents the floor number (indices before it identify the building).", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("SequenceMode", "SequenceMode", "0 = repeat pattern, 1 = randomize, 2 = randomize each floor.", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Seed", "Seed", "Random seed (combined deterministically with building/floor/curve index).", GH_ParamAccess.item, 0);

            // Pattern and AltShift may be left unconnected; RunDivLength then falls back to a
            // single-value pattern of 1.0 and an alternate shift of 0.
            pManager[1].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("P", "P", "Division points along each curve.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("t", "t", "Curve parameter at each division point.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;

            GH_Structure<GH_Curve> ghCrv;
            // Only the curve input is required; without it nothing is output.
            if (!DA.GetDataTree(0, out ghCrv)) return;

            GH_Structure<GH_Number> ghPattern;
            // The results of the optional tree reads are ignored, because the converters and
            // RunDivLength already handle null or empty structures.
            DA.GetDataTree(1, out ghPattern);

            double globalShift = 0.0;
            DA.GetData(2, ref globalShift);

            GH_Structure<GH_Number> ghAltShift;
            DA.GetDataTree(3, out ghAltShift);

            bool startHalf = false;
            DA.GetData(4, ref startHalf);

            int watchIndex = 1;
            DA.GetData(5, ref watchIndex);

            int sequenceMode = 0;
            DA.GetData(6, ref sequenceMode);

            int seed = 0;
            DA.GetData(7, ref seed);

            DataTree<Curve> crvTree = ToCurveTree(ghCrv);
            DataTree<double> patternTree = ToNumberTree(ghPattern);
            DataTree<double> altShiftTree = ToNumberTree(ghAltShift);

            DataTree<Point3d> outP;
            DataTree<double> outT;
            RunDivLength(crvTree, patternTree, globalShift, altShiftTree, startHalf, watchIndex, sequenceMode, seed, out outP, out outT);

            DA.SetDataTree(0, ToPointStructure(outP));
            DA.SetDataTree(1, ToNumberStructure(outT));
        }

        /// <summary>
        /// Null curve items are kept as null entries so item positions stay aligned with the input;
        /// the curve index used for output paths and seeding counts them, and RunDivLength skips
        /// them.
        /// </summary>
        private static DataTree<Curve> ToCurveTree(GH_Structure<GH_Curve> src)
        {
            var tree = new DataTree<Curve>();
            if (src == null) return tree;
            for (int i = 0; i < src.PathCount; i++)
                foreach (var c in src.Branches[i])
                    tree.Add(c != null ? c.Value : null, src.Paths[i]);
            return tree;
        }

        /// <summary>
        /// Null numbers become 0.0 instead of being dropped, which keeps branch lengths intact; a
        /// branch that sums to zero is later replaced by the pattern {1.0}.
        /// </summary>
        private static DataTree<double> ToNumberTree(GH_Structure<GH_Number> src)
        {
            var tree = new DataTree<double>();
            if (src == null) return tree;
            for (int i = 0; i < src.PathCount; i++)
                foreach (var n in src.Branches[i])
                    tree.Add(n != null ? n.Value : 0.0, src.Paths[i]);
            return tree;
        }

        /// <summary>
        /// Copies each branch under its own path unchanged; ToNumberStructure below does the same
        /// for the parameter tree.
        /// </summary>
        private static GH_Structure<GH_Point> ToPointStructure(DataTree<Point3d> tree)
        {
            var result = new GH_Structure<GH_Point>();
            for (int i = 0; i < tree.BranchCount; i++)
            {
                GH_Path path = tree.Path(i);
                foreach (var pt in tree.Branch(i))
                    result.Append(new GH_Point(pt), path);
            }
            return result;
        }

        private static GH_Structure<GH_Number> ToNumberStructure(DataTree<double> tree)
        {
            var result = new GH_Structure<GH_Number>();
            for (int i = 0; i < tree.BranchCount; i++)
            {
                GH_Path path = tree.Path(i);
                foreach (var n in tree.Branch(i))
                    result.Append(new GH_Number(n), path);
            }
            return result;
        }

        // ----------------------------------------------------------------------
        // Core algorithm. Walks each curve by arc length and places points per a
        // repeating spacing pattern, with per-floor shift logic:
        //   * GlobalShift shifts the first panel of every curve.
        //   * AltShift adds a further shift on alternating floors within the same
        //     building — e.g. brick bond, where half the floors lead with a
        //     half-width block on the left edge. A first panel that ends up
        //     non-positive is grown by whole pattern periods so the pattern
        //     stays in phase; negative shifts grow the first panel instead.
        // Per-curve RNG is seeded deterministically from (Seed, building id,
        // floor, curve index) so the same run yields the same facade.
        // ----------------------------------------------------------------------
        private static void RunDivLength(
            DataTree<Curve> Crv,
            DataTree<double> Pattern,
            double GlobalShift,
            DataTree<double> AltShift,
            bool StartHalf,
            int WatchIndex,
            int SequenceMode,
            int Seed,
            out DataTree<Point3d> P,
            out DataTree<double> t)
        {
            var outP = new DataTree<Point3d>();
            var outT = new DataTree<double>();
            P = outP;
            t = outT;
            // With no curves, both outputs stay as empty trees.
            if (Crv == null || Crv.BranchCount == 0) return;

            // The default pattern is the first Pattern branch, or {1.0} when that branch is
            // missing or empty; it serves every path that has no pattern branch of its own.
            List<double> globalPattern = new List<double> { 1.0 };
            if (Pattern != null && Pattern.BranchCount > 0 && Pattern.Branch(0).Count > 0)
                globalPattern = Pattern.Branch(0);

            double globalAltShift = 0.0;
            if (AltShift != null && AltShift.BranchCount > 0 && AltShift.Branch(0).Count > 0)
                globalAltShift = AltShift.Branch(0)[0];

            // The -99999 floor and the null building key make sure the first branch never counts
            // as the floor after a previous one, because the computed building key is never null.
            int lastFloor = -99999;
            string lastBldgStr = null;
            bool loopToggle = false;

            for (int i = 0; i < Crv.BranchCount; i++)
            {
                GH_Path path = Crv.Path(i);
                List<Curve> branch = Crv.Branch(i);

                List<double> localPattern = globalPattern;
                if (Pattern != null && Pattern.PathExists(path) && Pattern.Branch(path).Count > 0)
                    localPattern = Pattern.Branch(path);
                // A pattern whose values sum to zero or less is replaced by {1.0}, so the walk
                // always has a positive period to wrap the first step by.
                if (localPattern.Sum() <= 0)
                    localPattern = new List<double> { 1.0 };

                int[] indices = path.Indices;
                int floorVal = 0;
                string bldgStr = "";
                // Worked example: for path {3;2;5} with WatchIndex 1, the floor is 2 and the
                // building key is "3". With WatchIndex 5, which is past the end, the last index is
                // used instead: floor 5, building "3;2".
                if (WatchIndex < indices.Length)
                {
                    floorVal = indices[WatchIndex];
                    bldgStr = string.Join(";", indices.Take(WatchIndex));
                }
                else if (indices.Length > 0)
                {
                    floorVal = indices[indices.Length - 1];
                    bldgStr = string.Join(";", indices.Take(indices.Length - 1));
                }

                bool match = (bldgStr == lastBldgStr);
                bool step = (floorVal == lastFloor + 1);

                // The flag flips only when this branch is in the same building and exactly one
                // floor above the previous branch; any other step resets it to false. For floors
                // 0, 1, 2, 4 of one building the flag is false, true, false, false.
                if (match && step)
                    loopToggle = !loopToggle;
                else
                    loopToggle = false;

                lastFloor = floorVal;
                lastBldgStr = bldgStr;

                // AltShift can be keyed to the full path or to a path of the first index only.
                // If neither exists, fall back to the first branch's value.
                double altShift = globalAltShift;
                // AltShift is looked up first by the full path, then by a path holding only the
                // first index, and otherwise the first branch's first value is used.
                if (AltShift != null)
                {
                    if (AltShift.PathExists(path) && AltShift.Branch(path).Count > 0)
                        altShift = AltShift.Branch(path)[0];
                    else if (indices.Length > 0)
                    {
                        GH_Path bldgPath = new GH_Path(indices[0]);
                        if (AltShift.PathExists(bldgPath) && AltShift.Branch(bldgPath).Count > 0)
                            altShift = AltShift.Branch(bldgPath)[0];
                    }
                }

                // The first step is the first pattern value, halved if StartHalf is set, plus
                // GlobalShift, minus AltShift on toggled floors. For pattern {2,3}, no StartHalf,
                // GlobalShift 0 and AltShift 1, a toggled floor starts with a step of 1.
                double localShift = localPattern[0];
                if (StartHalf) localShift /= 2.0;
                localShift += GlobalShift;
                if (loopToggle) localShift -= altShift;

                double pSum = localPattern.Sum();
                // A first step at or below zero is grown by whole pattern periods so the later
                // steps stay in phase. For pattern {2,3} and AltShift 2.5, the step is 2 - 2.5 =
                // -0.5, which becomes 4.5. The pSum guard keeps the loop from running forever.
                while (localShift <= 1e-9 && pSum > 1e-9)
                    localShift += pSum;

                // Random modes draw from the distinct values, so a value repeated in the pattern
                // is not more likely to be picked.
                List<double> uniquePattern = localPattern.Distinct().ToList();

                for (int cIdx = 0; cIdx < branch.Count; cIdx++)
                {
                    Curve c = branch[cIdx];
                    if (c == null) continue;

                    // Each curve gets its own sub-branch; the curve at index 0 on path {3;2}
                    // writes to {3;2;0}.
                    GH_Path resultPath = new GH_Path(path).AppendElement(cIdx);     // nested per-curve sub-branches

                    double length = c.GetLength();
                    double curPos = 0.0;

                    double tStart;
                    // The start point and its parameter are always emitted first.
                    c.LengthParameter(0, out tStart);
                    outP.Add(c.PointAtStart, resultPath);
                    outT.Add(tStart, resultPath);

                    // If the curve is no longer than the first step, only its start and end points
                    // are output.
                    if (length <= localShift + 1e-6)
                    {
                        double tEnd;
                        c.LengthParameter(length, out tEnd);
                        outP.Add(c.PointAtEnd, resultPath);
                        outT.Add(tEnd, resultPath);
                        continue;
                    }

                    int iter = 0;
                    int localIdx = 0;
                    bool isFirstSegment = true;
                    bool randEachFloor = (SequenceMode == 2);

                    // In mode 1 the floor is left out of the seed, so every floor of a building
                    // repeats the same random sequence for a given curve index; mode 2 adds the
                    // floor so each floor differs.
                    int curveSeed = GetDeterministicSeed((Seed), bldgStr, floorVal, cIdx, randEachFloor);
                    Random rnd = new Random(curveSeed);

                    double lastVal = -1.0;
                    int consecutiveCount = 0;

                    // The counter caps each curve at 10000 placed points, which bounds the loop
                    // whatever the pattern values are.
                    while (iter < 10000)
                    {
                        double useVal = 0.0;
                        if (isFirstSegment)
                        {
                            useVal = localShift;
                            localIdx = 1;
                            isFirstSegment = false;
                        }
                        else if (SequenceMode == 1 || SequenceMode == 2)
                        {
                            List<double> available = new List<double>(uniquePattern);
                            // After the same value has been drawn twice in a row, it is removed
                            // from the choices, so no value appears three times running unless it
                            // is the only distinct value.
                            if (consecutiveCount >= 2 && available.Count > 1)
                            {
                                available.RemoveAll(x => Math.Abs(x - lastVal) < 1e-5);
                            }
                            useVal = available[rnd.Next(available.Count)];

                            if (Math.Abs(useVal - lastVal) < 1e-5) consecutiveCount++;
                            else { lastVal = useVal; consecutiveCount = 1; }
                        }
                        else
                        {
                            // Cycles through the pattern in order. localIdx starts at 1 because
                            // index 0 was used by the first step: with pattern {2,3} the steps are
                            // the first step, then 3, 2, 3 and so on.
                            useVal = localPattern[localIdx % localPattern.Count];
                            localIdx++;
                        }

                        // The walk stops before any step that would reach or pass the end of the
                        // curve, so the last interior point is always short of the end.
                        if (curPos + useVal > length - 1e-6) break;

                        curPos += useVal;
                        Point3d pt = c.PointAtLength(curPos);
                        double tParam;
                        c.LengthParameter(curPos, out tParam);
                        outP.Add(pt, resultPath);
                        outT.Add(tParam, resultPath);

                        iter++;
                    }

                    // The end point is added unless the last placed point is already within 0.001
                    // of it.
                    if (Math.Abs(curPos - length) > 0.001)
                    {
                        double tEnd;
                        c.LengthParameter(length, out tEnd);
                        outP.Add(c.PointAtEnd, resultPath);
                        outT.Add(tEnd, resultPath);
                    }
                }
            }

            P = outP;
            t = outT;
        }

        /// <summary>
        /// Mixes the inputs with the 17/31 hash pattern; integer overflow wraps, since the code
        /// runs unchecked by default.
        /// </summary>
        private static int GetDeterministicSeed(int baseSeed, string bldgId, int floorVal, int curveIdx, bool randEachFloor)
        {
            // The hash starts at 17 and multiplies by 31 before adding each term. int.GetHashCode
            // returns the integer itself, so the seed depends only on the input values.
            int h = 17;
            h = h * 31 + baseSeed.GetHashCode();
            h = h * 31 + (bldgId != null ? HorizontalDivisionSetsComponent.StableStringHash(bldgId) : 0);
            // The floor term is mixed in only when each floor is meant to get its own random
            // sequence.
            if (randEachFloor) h = h * 31 + floorVal.GetHashCode();
            h = h * 31 + curveIdx.GetHashCode();
            return h;
        }
    }
}
