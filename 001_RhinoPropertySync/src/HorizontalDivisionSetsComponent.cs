/*
 * Grasshopper component that divides a building facade, floor by floor, into alternating solid and
 * glass panels whose widths repeat in bays of the column grid size. Each solve first builds one
 * quantized set of solid widths and one of glass widths from the grid size, coverage, variance and
 * precision inputs, and every building and floor draws its bays from those same two sets. For each
 * building branch the base curve is copied up to each sorted floor level. A bay sequence is built
 * for each copy with a seed taken from the seed input, the building path and, optionally, the
 * floor index, and the widths become division points along the copy. The points are emitted on a
 * {building; floor} path as vertical splitting lines, curve parameters and solid/glass flags. When
 * floors are randomized, each floor receives the per-bay leading solids and last glass widths of
 * the floor below so that it can avoid repeating them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using RhinoPropertySync.Licensing;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RhinoPropertySync
{
    [System.Runtime.InteropServices.Guid("3B9F1C64-5E27-4A80-91D3-7C6E2A5B0F48")]
    public class HorizontalDivisionSetsComponent : FacadeComponentBase
    {
        /// <summary>
        /// Copies of the solid and glass width sets from the latest solve, replaced once the input
        /// checks pass and before any building is processed.
        /// </summary>
        internal IReadOnlyList<double> LastSolidSet { get; private set; } = Array.Empty<double>();
        internal IReadOnlyList<double> LastGlassSet { get; private set; } = Array.Empty<double>();

        public HorizontalDivisionSetsComponent()
          : base("Divide by Set",
                 "HorizontalDivision - Sets",
                 "Divides a facade horizontally, floor by floor, into a randomized solid/glass rhythm registered to a structural column grid. Takes one base curve per building plus the floor levels, lifts the curve to every level, divides each, and outputs the vertical splitting lines (trimmed and untrimmed) and floor curves packed as Division Parameters. Coverage sets the solid fraction; Variance the randomness; Precision the quantization. Deterministic across reloads.",
                 "Facet", "  Division")
        { }

        public override Guid ComponentGuid => new("3B9F1C64-5E27-4A80-91D3-7C6E2A5B0F48");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("HorizontalDivisionSets");

        // Last solved set recap
        internal double LastCoverage { get; private set; }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Crv (Basecurve", "Crv (Basecurve",
                "One base curve per building, tree {A}. A copy is lifted to every floor level and divided; the curve should sit at the building's base (levels are measured up from it).",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Floor Levels", "Floor Levels",
                "Floor levels per building, tree {A}: the height of each floor's base above the base curve. A curve copy is placed at each level; the last level is the top floor's base.",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter("FacadeSurface", "FacadeSurface",
                "The facade surface/solid per building, tree {A}. Only its overall height is used - to cap the top floor's trimmed splitting lines at the real object top.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("GridSize", "GridSize", "The structural column module the panels register to (e.g. 8.1).", GH_ParamAccess.item, 8.1);
            pManager.AddNumberParameter("Min Panel Width", "MinWidth", "The minimum width for every panel (solid and glass). It also doubles as the column-seat width: a solid is always at least this wide, so setting it to your column width guarantees a solid covers each column. Default 0.5 suits most cases.", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Solid Coverage", "Coverage", "Fraction of each module that is solid (0-1): 0 = all glass, 1 = all solid, 0.4 = 40% solid.", GH_ParamAccess.item, 0.4);
            pManager.AddNumberParameter("Variance", "Variance", "Bias - which side the randomness favours (0-1): 0 = only glass varies, 1 = only solids vary, 0.5 = both vary. This is the balance; Variance Strength sets the amount.", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Variance Strength", "VarStrength", "How strong the size variation is (0-1): 0 = every panel on a side identical, 1 = full variation. At Variance 0.5 both sides get the full strength; moving Variance toward an end only fades the far side out (the near side stays at full strength).", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Count", "Count", "Number of solid AND glass panels generated per module (one value for both - keeps the alternating rhythm balanced).", GH_ParamAccess.item, 3);
            pManager.AddNumberParameter("Precision", "Precision", "Width quantization step (widths snap to this) - a finite vocabulary keeps panels block-instanceable.", GH_ParamAccess.item, 0.05);
            pManager.AddIntegerParameter("Seed", "Seed", "Random seed (combined deterministically with building path and floor index).", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("UseDistance", "UseDistance", "True: step by planar chord distance (fixed straight-line panels on curved bases). False: step by arc length.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("RandomizeEachFloor", "EachFloor", "True: every floor gets a different rhythm (staggered). False: the same rhythm stacks on every floor (aligned).", GH_ParamAccess.item, true);
            // Every input except the base curves (index 0) is optional. Missing levels fall back
            // to a single level at 0, a missing surface makes the top level the object height, and
            // the item inputs keep their registered defaults.
            for (int i = 1; i <= 12; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Division Parameters", "DivParams", "One packed group per building: an outer group of four inner groups - trimmed splitting lines, untrimmed splitting lines, spacing curve parameters (as the Z of a point), and the floor curves.", GH_ParamAccess.tree);
            // Each floor branch holds one flag fewer than that floor's division points: one flag
            // per span between consecutive points.
            pManager.AddBooleanParameter("IsSolid", "IsSolid", "One flag per resulting panel (between consecutive points), tree {building; floor}: true = solid, false = glass - feed the split-and-pick.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("PanelSet", "PanelSet", "The generated solid widths (inspection).", GH_ParamAccess.list);
            pManager.AddNumberParameter("GlassSet", "GlassSet", "The generated glass widths (inspection).", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Diagnostics (set totals, warnings).", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed())
                return;
            // Trees are read whole and all buildings are handled in one pass, so only the first
            // iteration does any work. Any later iteration returns at once, and extra values on
            // the item inputs are never read.
            if (DA.Iteration > 0) return;

            GH_Structure<GH_Curve> baseTree = null;
            if (!DA.GetDataTree(0, out baseTree) || baseTree == null) return;
            GH_Structure<GH_Number> levelsTree = null;
            DA.GetDataTree(1, out levelsTree);
            GH_Structure<IGH_GeometricGoo> surfaceTree = null;
            DA.GetDataTree(2, out surfaceTree);

            double gridSize = 8.1, colWidth = 0.5, distribution = 0.4, balance = 0.5, strength = 1.0, precision = 0.05;
            int count = 3, seed = 0;
            bool useDistance = false, randomizeEachFloor = true;
            DA.GetData(3, ref gridSize);
            DA.GetData(4, ref colWidth);
            DA.GetData(5, ref distribution);
            DA.GetData(6, ref balance);
            DA.GetData(7, ref strength);
            DA.GetData(8, ref count);
            DA.GetData(9, ref precision);
            DA.GetData(10, ref seed);
            DA.GetData(11, ref useDistance);
            DA.GetData(12, ref randomizeEachFloor);

            // Min Panel Width is not checked here; GenerateDistributionSet reports in Info when
            // the grid cannot seat Count panels of that width on each side.
            if (gridSize <= 0 || count < 1 || precision <= 1e-4) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "GridSize and Count must be positive and Precision > 0.0001."); return; }
            distribution = Math.Max(0, Math.Min(1, distribution));
            balance = Math.Max(0, Math.Min(1, balance));
            strength = Math.Max(0, Math.Min(1, strength));

            var info = new List<string>();
            // This generator is seeded by Seed alone, so the width sets are identical for every
            // building and floor in this solve. Only the order of the widths and the start offset
            // vary, through the per-floor generators below.
            var rng = new Random(seed);
            GenerateDistributionSet(gridSize, colWidth, distribution, balance, strength, count, precision, rng, out var sSolids, out var sGlass, info);
            LastSolidSet = sSolids.ToArray();
            LastGlassSet = sGlass.ToArray();
            // This is the coverage actually reached after snapping and minimum-width adjustments;
            // for example, solids of 1.1 + 1.1 + 1.1 on a grid of 8.1 give about 0.407.
            LastCoverage = gridSize > 0 ? sSolids.Sum() / gridSize : 0;

            var pkrOut = new GH_Structure<GH_GeometryGroup>();
            var isSolidOut = new GH_Structure<GH_Boolean>();

            foreach (var path in baseTree.Paths)
            {
                var branch = baseTree.get_Branch(path);

                Curve baseCurve = null;
                // Only the first item that is a curve longer than 0.001 is used. A branch with no
                // such curve is skipped and produces no output for that path.
                foreach (object bpk in branch)
                {
                    Curve cp = (bpk as GH_Curve)?.Value;
                    if (cp != null && cp.GetLength() > 0.001) { baseCurve = cp; break; }
                }
                if (baseCurve == null) continue;

                // Levels come back sorted and never empty, so nLevels is at least 1 and
                // levels[nLevels - 1] is the highest level.
                var levels = LevelsFor(levelsTree, path);
                double objH = ObjectHeightFor(surfaceTree, path, levels);
                // Path indices are joined as text, for example {0;2} gives "0;2". That text feeds
                // the stable hash, so a building keeps its rhythm across reloads.
                string idStr = string.Join(";", path.Indices);
                int nLevels = levels.Count;

                // These hold the per-bay leaders and last glass widths of the floor below, reset
                // for each building so that buildings do not influence each other.
                List<double> prevLeaders = null, prevLastGlass = null;

                for (int fl = 0; fl < nLevels; fl++)
                {
                    var curve = baseCurve.DuplicateCurve();
                    curve.Translate(0, 0, levels[fl]);

                    // The untrimmed height is the gap to the next level. The top floor repeats the
                    // gap below it, or, with a single level, uses the object height above that
                    // level. Example: levels 0, 3, 6 with object height 10 give 3, 3 and 3.
                    double dz = (fl < nLevels - 1) ? (levels[fl + 1] - levels[fl]) : ((nLevels >= 2) ? (levels[nLevels - 1] - levels[nLevels - 2]) : Math.Max(0, objH - levels[nLevels - 1]));
                    // The trimmed height differs only on the top floor, where it runs up to the
                    // object top and is clamped at 0; with the same example the top floor gets 10
                    // - 6 = 4.
                    double dTrim = (fl < nLevels - 1) ? (levels[fl + 1] - levels[fl]) : Math.Max(0, objH - levels[nLevels - 1]);

                    // With RandomizeEachFloor off, the floor index is left out of the hash, so
                    // every floor of a building gets the same seed.
                    var fRng = new Random(DeterministicSeed(seed, idStr, fl, 0, randomizeEachFloor));
                    // The previous-floor lists are passed only when floors are randomized. With
                    // null lists and a shared seed, every floor rebuilds the identical sequence
                    // and the rhythm stacks.
                    BuildRegisteredSequence(curve.GetLength(), gridSize, colWidth, sSolids, sGlass, fRng,
                        randomizeEachFloor ? prevLeaders : null, randomizeEachFloor ? prevLastGlass : null,
                        out var lengths, out var isSolidFlags, out var leaders, out var lastGlass);
                    prevLeaders = leaders; prevLastGlass = lastGlass;

                    var pts = new List<Point3d>(); var pars = new List<double>(); var pSolid = new List<bool>();
                    PlaceOnCurveList(curve, lengths, isSolidFlags, useDistance, pts, pars, pSolid);

                    // The output path is the building path with the floor index appended, for
                    // example {0;2} on floor 1 becomes {0;2;1}.
                    var subPath = new GH_Path(path).AppendElement(fl);
                    isSolidOut.EnsurePath(subPath);
                    foreach (var sf in pSolid) isSolidOut.Append(new GH_Boolean(sf), subPath);

                    var outTrim = new List<IGH_GeometricGoo>();
                    var outUntrim = new List<IGH_GeometricGoo>();
                    var outParam = new List<IGH_GeometricGoo>();
                    for (int pk = 0; pk < pts.Count; pk++)
                    {
                        var pt = pts[pk];
                        // Lines are made only for heights above 1e-6. A top floor whose level
                        // reaches the object top therefore yields an empty trimmed group, while
                        // the parameter group still lists every point.
                        if (dTrim > 1e-6) outTrim.Add(new GH_Line(new Line(pt, new Vector3d(0, 0, dTrim))));
                        if (dz > 1e-6) outUntrim.Add(new GH_Line(new Line(pt, new Vector3d(0, 0, dz))));
                        // Curve parameters are carried as the Z of a point at the origin, because
                        // the group holds only geometry.
                        outParam.Add(new GH_Point(new Point3d(0, 0, pars[pk])));
                    }
                    var crvList = new List<IGH_GeometricGoo> { new GH_Curve(curve) };

                    // The inner group order is fixed: trimmed lines, untrimmed lines, parameters,
                    // then the lifted floor curve.
                    var group = new GH_GeometryGroup();
                    group.Objects.Add(MakeGroup(outTrim));
                    group.Objects.Add(MakeGroup(outUntrim));
                    group.Objects.Add(MakeGroup(outParam));
                    group.Objects.Add(MakeGroup(crvList));
                    pkrOut.Append(group, subPath);
                }
            }

            DA.SetDataTree(0, pkrOut);
            DA.SetDataTree(1, isSolidOut);
            // Outputs 2 and 3 are the widths of one module, shared by all buildings.
            DA.SetDataList(2, sSolids);
            DA.SetDataList(3, sGlass);
            DA.SetData(4, string.Join("\n", info));
        }

        private static GH_GeometryGroup MakeGroup(List<IGH_GeometricGoo> objects)
        {
            var g = new GH_GeometryGroup();
            foreach (var item in objects) g.Objects.Add(item);
            return g;
        }

        /// <summary>
        /// Collects the numbers on the building's branch, or on its nearest ancestor or the single
        /// shared branch, skipping items that are not numbers. With nothing found it returns only
        /// 0.0, so the floor loop still runs once on the base curve's own height. Sorting makes the
        /// level order independent of the input order.
        /// </summary>
        private static List<double> LevelsFor(GH_Structure<GH_Number> tree, GH_Path path)
        {
            var list = new List<double>();
            var branch = BranchOrAncestor(tree, path);
            if (branch != null)
                foreach (object o in branch)
                    if (o is GH_Number n) list.Add(n.Value);
            if (list.Count == 0) list.Add(0.0);
            list.Sort();
            return list;
        }

        /// <summary>
        /// The height is the Z extent of the union of all valid bounding boxes on the branch, and
        /// geometry whose bounding box throws is skipped. With no valid box, the highest level is
        /// returned, which makes the top floor's trimmed height 0.
        /// </summary>
        private static double ObjectHeightFor(GH_Structure<IGH_GeometricGoo> tree, GH_Path path, List<double> levels)
        {
            double fallback = levels.Count > 0 ? levels[levels.Count - 1] : 0.0;
            var branch = BranchOrAncestor(tree, path);
            if (branch == null) return fallback; // no surface given: the top level stays the fallback
            var bb = BoundingBox.Empty;
            foreach (object o in branch)
            {
                if (o is IGH_GeometricGoo g)
                {
                    try { var b = g.Boundingbox; if (b.IsValid) bb.Union(b); } catch { }
                }
            }
            return bb.IsValid ? bb.Max.Z - bb.Min.Z : fallback;
        }

        // Tree lookup with parent fallback: levels are often stored against a
        // different path shape (one level-set for all buildings, or a flat
        // list) - walk up the path until a branch is found.
        private static System.Collections.IList BranchOrAncestor<T>(GH_Structure<T> tree, GH_Path path) where T : IGH_Goo
        {
            // Example: for path {0;2} the lookup tries {0;2}, then {0}. If neither holds items and
            // the tree has exactly one path, that branch is shared by every building. An empty
            // branch counts as missing.
            if (tree == null || tree.IsEmpty) return null;
            for (var p = path; p.Length > 0; p = p.CullElement())
            {
                if (tree.PathExists(p))
                {
                    var b = tree.get_Branch(p);
                    if (b != null && b.Count > 0) return b;
                }
                // The walk stops after the one-element path, so an empty path is never looked up.
                if (p.Length == 1) break;
            }
            if (tree.PathCount == 1)
            {
                var b = tree.get_Branch(tree.Paths[0]);
                if (b != null && b.Count > 0) return b;
            }
            return null;
        }

        // ---- Panel-width generation
        private static void GenerateDistributionSet(double gridSize, double colWidth, double distribution, double balance, double strength, int count, double precision, Random rng,
                                                    out List<double> solids, out List<double> glass, List<string> info)
        {
            // Min Panel Width serves both as every panel's minimum and as the column seat.
            double minWidth = colWidth;
            // The solid budget is rounded to the precision grid: 8.1 x 0.4 = 3.24 becomes 65 steps
            // of 0.05 = 3.25, leaving 4.85 for glass.
            double solidTotal = Math.Round(gridSize * distribution / precision) * precision;
            double glassTotal = gridSize - solidTotal;
            double minTotal = count * minWidth;

            // Each side must hold Count panels of at least the minimum width (3 x 0.5 = 1.5 with
            // the defaults). A short side is raised to that amount, rounded up to precision, and
            // the other side gives up the difference.
            if (solidTotal < minTotal)
            {
                solidTotal = Math.Ceiling(minTotal / precision) * precision;
                glassTotal = gridSize - solidTotal;
                info.Add("Distribution raised: the solid budget couldn't fit Count panels at the column width.");
            }
            // This is checked after the solid raise, so when neither side can fit, the glass side
            // wins and the solid side may stay below its minimum, which the warning reports.
            if (glassTotal < minTotal)
            {
                glassTotal = Math.Ceiling(minTotal / precision) * precision;
                solidTotal = gridSize - glassTotal;
                info.Add("Distribution lowered: the glass budget couldn't fit Count panels at the column width.");
                if (solidTotal < minTotal)
                    info.Add("WARNING: GridSize too small for Count panels of ColWidth in both solid and glass - panels may fall below the column width.");
            }

            // Strength is a 0-1 amount PER SIDE. Balance decides which side keeps
            // full strength and fades the other: balance 0.5 = both at full
            // strength, balance 0/1 = the far side contributes nothing.
            double solidStrength = strength * Math.Min(1.0, 2.0 * balance);
            // Example: balance 0.2 with strength 1 gives solidStrength 0.4 and glassStrength 1;
            // balance 0 gives 0 and 1.
            double glassStrength = strength * Math.Min(1.0, 2.0 * (1.0 - balance));

            // A side at strength 0 is uniform: its panels all share one width,
            // so its budget is snapped to a value every panel can share and the
            // other side takes the rest of the module.
            const double gridTol = 1e-3;
            bool solidUniform = solidStrength < gridTol;
            bool glassUniform = glassStrength < gridTol;
            // Only one side is snapped. When both strengths are 0, the solid side is snapped and
            // the glass side takes the rest, which GenerateVarianceSet then splits evenly.
            if (solidUniform)
            {
                // Example: a solid total of 3.25 with count 3 snaps to 1.1 each (3.25 / 3 = 1.083,
                // rounded to the nearest 0.05 step), so solids total 3.3 and glass 4.8.
                solidTotal = SnapEach(solidTotal, count, minWidth, precision) * count;
                glassTotal = gridSize - solidTotal;
            }
            else if (glassUniform)
            {
                glassTotal = SnapEach(glassTotal, count, minWidth, precision) * count;
                solidTotal = gridSize - glassTotal;
            }

            // Both sides draw from the same generator, solids first, so the glass widths depend on
            // how many values the solid side consumed.
            GenerateVarianceSet(solidTotal, count, solidStrength, minWidth, precision, rng, out solids);
            GenerateVarianceSet(glassTotal, count, glassStrength, minWidth, precision, rng, out glass);

            // Compensate pulls a side back toward its budget when quantization left it off by
            // 0.001 or more.
            Compensate(solids, solidTotal, minWidth);
            Compensate(glass, glassTotal, minWidth);

            info.Add($"Grid {gridSize:0.###}: solid {solids.Sum():0.###} / glass {glass.Sum():0.###} (coverage {solids.Sum() / gridSize * 100:0}%).");
        }

        // Every panel gets at least the seat width (minW); the budget left over
        // after seating all panels is split between them by random weights,
        // variance setting how far the weights may differ.
        private static void GenerateVarianceSet(double total, int count, double variance, double minW, double precision, Random rng, out List<double> result)
        {
            result = new List<double>();
            // Variance 0: exact equal distribution, no random split.
            if (variance < 1e-3 && total / count >= minW - 1e-9)
            {
                // These equal widths are exact fractions of the total and are not snapped to
                // precision, for example 4.8 / 3 = 1.6.
                for (int k = 0; k < count; k++) result.Add(total / count);
                return;
            }

            // The work is done in whole precision steps. A total of 3.25 at 0.05 is 65 steps and a
            // 0.5 seat is 10 steps, so with Count 3 the random pool is 65 - 30 = 35 steps.
            int totalSteps = (int)Math.Round(total / precision);
            int seatSteps = Math.Max(1, (int)Math.Ceiling(minW / precision));

            // TOO SMALL to seat all count at once (total ≤ count × seat): no
            // leftover pool to randomize with, so even-split the steps instead.
            if (totalSteps <= count * seatSteps)
            {
                // Example: 28 steps over 3 panels give 10, 9 and 9 steps (0.5, 0.45, 0.45), with
                // the extra steps going to the first panels. Panels can fall below the seat width
                // in this branch.
                int baseS = totalSteps / count;
                int extra = totalSteps % count;
                for (int s = 0; s < count; s++) result.Add((baseS + (s < extra ? 1 : 0)) * precision);
                return;
            }

            int pool = totalSteps - count * seatSteps;

            var weights = new List<double>();
            for (int k = 0; k < count; k++)
            {
                // Weights lie between 1 - variance and 1, so variance 0.3 keeps every weight
                // within 0.7 to 1. Above variance 0.8 the weights are squared, which widens the
                // spread further: a weight of 0.2 becomes 0.04.
                double w = variance < 1e-3 ? 1.0 : 1.0 - variance + rng.NextDouble() * variance;
                if (variance > 0.8) w *= w;
                weights.Add(w);
            }
            double weightSum = weights.Sum();

            var extras = new List<int>();
            int assigned = 0;
            for (int k = 0; k < count; k++)
            {
                // Rounding each share can leave the sum a few steps off the pool. With variance 0
                // this splits the pool evenly.
                int portion = (int)Math.Round((weights[k] / weightSum) * pool);
                extras.Add(portion);
                assigned += portion;
            }

            // Leftover steps are handed out or taken back one at a time at random panels, never
            // taking a panel's extra below 0, until the extras sum exactly to the pool.
            int leftover = pool - assigned;
            while (leftover != 0)
            {
                int idx = rng.Next(count);
                if (leftover > 0) { extras[idx]++; leftover--; }
                else if (extras[idx] > 0) { extras[idx]--; leftover++; }
            }

            // Every panel is the seat plus its extra, so the set sums to totalSteps x precision.
            // That sum can differ from total when total does not sit on the precision grid.
            for (int k = 0; k < count; k++) result.Add((seatSteps + extras[k]) * precision);
        }

        private static void Compensate(List<double> panels, double target, double minWidth)
        {
            // The whole difference goes onto the widest panel, floored at minWidth; if the floor
            // applies, the sum stays off target. Differences below 0.001 are left alone.
            if (panels == null || panels.Count == 0) return;
            double diff = target - panels.Sum();
            if (Math.Abs(diff) < 0.001) return;
            int maxIdx = 0;
            for (int i = 1; i < panels.Count; i++) if (panels[i] > panels[maxIdx]) maxIdx = i;
            panels[maxIdx] = Math.Max(minWidth, panels[maxIdx] + diff);
        }

        // Snap a side's total so each of its panels is minWidth or larger AND
        // the panels share that width evenly (constant width per pattern).
        private static double SnapEach(double total, int count, double minW, double precision)
        {
            // Rounds the per-panel share to precision, then raises it to the minimum width rounded
            // up to precision, and to at least one step; the caller multiplies the result by
            // count. Example: total 1.2, count 3 and minW 0.5 round to 0.4, which is raised to
            // 0.5.
            double each = Math.Round(total / count / precision) * precision;
            double minEach = Math.Ceiling(minW / precision) * precision;
            if (each < minEach) each = minEach;
            if (each < precision) each = precision;
            return each;
        }

        private static void BuildRegisteredSequence(double totalLen, double gridSize, double colWidth,
          List<double> solidSet, List<double> glassSet, Random rng, List<double> prevLeaders, List<double> prevLastGlass,
          out List<double> lengths, out List<bool> isSolid, out List<double> bayLeaders, out List<double> bayLastGlass)
        {
            lengths = new List<double>(); isSolid = new List<bool>(); bayLeaders = new List<double>(); bayLastGlass = new List<double>();
            // Solids at least as wide as the column (within 1e-3) can open a bay and seat a
            // column. If none qualify, the widest solid leads every bay and no start offset is
            // applied later.
            var seatCandidates = solidSet.Where(w => w >= colWidth - 1e-3).ToList();
            bool hasSeatFit = seatCandidates.Count > 0;
            if (!hasSeatFit)
                seatCandidates = new List<double> { solidSet.Max() };

            // The narrowest possible leader bounds where the column can sit inside it.
            double shortSolidWidth = seatCandidates.Min();
            double runningPos = 0;
            int bayIdx = 0;

            // Each bay advances by exactly gridSize, whatever its widths add up to. This keeps the
            // bays registered to the grid along the curve, while the widths come from sets built
            // to fill one module.
            while (runningPos < totalLen)
            {
                double bayBudget = totalLen - runningPos;
                // A bay is trailing when less than a full module of curve remains.
                bool isTrailing = bayBudget < (gridSize - 1e-3);

                var moduleSolids = seatCandidates;
                // Where the floor below had a leader for this bay, a leader of a different width
                // is preferred; if every candidate has that width, the repeat is allowed.
                if (prevLeaders != null && bayIdx < prevLeaders.Count)
                {
                    double avoid = prevLeaders[bayIdx];
                    var filtered = seatCandidates.Where(w => Math.Abs(w - avoid) > 1e-6).ToList();
                    if (filtered.Count > 0) moduleSolids = filtered;
                }
                double myLeader = moduleSolids[rng.Next(moduleSolids.Count)];
                bayLeaders.Add(myLeader);

                // One copy of the leader's width is removed, the rest are shuffled and the leader
                // is put first. Each bay thus opens with a seat-capable solid and still uses every
                // width of the set once.
                var localSolids = new List<double>(solidSet);
                localSolids.Remove(myLeader);
                Shuffle(localSolids, rng);
                localSolids.Insert(0, myLeader);

                var localGlass = new List<double>(glassSet);
                Shuffle(localGlass, rng);
                // If the shuffled last glass repeats the last glass of the floor below for this
                // bay, it is swapped with the nearest earlier glass of a different width; when all
                // widths are equal, nothing changes.
                if (prevLastGlass != null && bayIdx < prevLastGlass.Count && localGlass.Count > 1)
                {
                    double avoidG = prevLastGlass[bayIdx];
                    if (Math.Abs(localGlass[localGlass.Count - 1] - avoidG) < 1e-6)
                    {
                        for (int k = localGlass.Count - 2; k >= 0; k--)
                            if (Math.Abs(localGlass[k] - avoidG) > 1e-6) { var swap = localGlass[k]; localGlass[k] = localGlass[localGlass.Count - 1]; localGlass[localGlass.Count - 1] = swap; break; }
                    }
                }
                bayLastGlass.Add(localGlass[localGlass.Count - 1]);

                var bayWidths = new List<double>();
                var bayIsSolid = new List<bool>();
                // Panels interleave solid, glass, solid, glass. Both sets hold Count widths, so
                // each bay ends on glass.
                int n = Math.Max(localSolids.Count, localGlass.Count);
                for (int i = 0; i < n; i++)
                {
                    if (i < localSolids.Count) { bayWidths.Add(localSolids[i]); bayIsSolid.Add(true); }
                    if (i < localGlass.Count) { bayWidths.Add(localGlass[i]); bayIsSolid.Add(false); }
                }

                // A trailing bay keeps panels until their running sum reaches the remaining
                // length, so its last panel may overrun the curve end and is clipped there during
                // placement. Example: with 2.0 remaining and widths 1.1, 1.6, both panels are
                // kept.
                if (isTrailing)
                {
                    double curSum = 0; int steps = 0;
                    var finalW = new List<double>(); var finalS = new List<bool>();
                    while (curSum < bayBudget && steps < bayWidths.Count) { finalW.Add(bayWidths[steps]); finalS.Add(bayIsSolid[steps]); curSum += bayWidths[steps]; steps++; }
                    bayWidths = finalW; bayIsSolid = finalS;
                }

                lengths.AddRange(bayWidths);
                isSolid.AddRange(bayIsSolid);
                runningPos += gridSize;
                bayIdx++;
            }

            // This shifts the sequence so that the curve start lies startOffset inside the first
            // leading solid. Every bay starts with a leader at least shortSolidWidth wide, so a
            // column centred at the curve start, and every gridSize after it, has at least half a
            // column width of solid on both sides, as long as each bay's widths sum to gridSize.
            if (hasSeatFit && lengths.Count > 0)
            {
                double seatMin = colWidth / 2.0;
                double seatMax = shortSolidWidth - colWidth / 2.0;
                double startOffset;
                // With room to spare, the offset is drawn from five evenly spaced positions inside
                // the seat range, shrunk by 0.01 at each end; otherwise the column is centred in
                // the narrowest leader. Example: a 0.5 column and a 1.1 shortest leader give a
                // range of 0.26 to 0.84, and a draw of 0.5 gives 0.55.
                if (seatMax > seatMin + 0.02)
                {
                    seatMin += 0.01;
                    seatMax -= 0.01;
                    double draw = rng.Next(5) / 4.0; // 0, 0.25, 0.5, 0.75, 1
                    startOffset = seatMin + draw * (seatMax - seatMin);
                }
                else
                {
                    startOffset = shortSolidWidth / 2.0;
                }

                lengths[0] -= startOffset;
                // Leading panels that the offset reduced to nothing are removed, and the flag list
                // is kept aligned with them.
                while (lengths.Count > 0 && lengths[0] < 1e-3) { lengths.RemoveAt(0); isSolid.RemoveAt(0); }
            }
        }

        private static void Shuffle(List<double> list, Random rng)
        {
            // Fisher-Yates shuffle that draws from the given generator, so the order is
            // reproducible for a given seed.
            for (int i = list.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); var t = list[j]; list[j] = list[i]; list[i] = t; }
        }

        private static void PlaceOnCurveList(Curve curve, List<double> lengths, List<bool> isSolid, bool useDistance, List<Point3d> outPts, List<double> outT, List<bool> outSolid)
        {
            // The outputs start with the curve start and end with the curve end, and one flag is
            // added with each later point, so each span between consecutive points has exactly one
            // flag.
            double totalLen = curve.GetLength();
            // A straight curve is divided by the start-to-end distance: each point is placed at a
            // fraction of that distance, and the fraction is mapped linearly onto the domain.
            if (curve.IsLinear(1e-8))
            {
                Point3d start = curve.PointAtStart;
                Point3d end = curve.PointAtEnd;
                double totalDist = start.DistanceTo(end);
                Interval dom = curve.Domain;
                outPts.Add(start);
                outT.Add(dom.Min);
                double acc = 0;
                for (int i = 0; i < lengths.Count; i++)
                {
                    acc += lengths[i];
                    // A panel that reaches the end within 1e-3 becomes the final span and ends the
                    // division, so a panel that overruns is clipped to the curve end.
                    if (acc >= totalDist - 1e-3)
                    {
                        outPts.Add(end);
                        outT.Add(dom.Max);
                        outSolid.Add(isSolid[i]);
                        return;
                    }
                    double frac = acc / totalDist;
                    outPts.Add(start + (end - start) * frac);
                    outT.Add(dom.Min + frac * dom.Length);
                    outSolid.Add(isSolid[i]);
                }
                outPts.Add(end);
                outT.Add(dom.Max);
                // If the widths run out before the end, the remaining span gets the opposite flag
                // of the last panel, or solid if there were no panels, which continues the
                // alternation.
                outSolid.Add(isSolid.Count == 0 || !isSolid[isSolid.Count - 1]);
                return;
            }

            outPts.Add(curve.PointAtStart);
            outT.Add(curve.Domain.Min);
            double accLen = 0;
            double currentT = curve.Domain.Min;
            for (int i = 0; i < lengths.Count; i++)
            {
                bool isFinal = false;
                // In arc-length mode the cumulative width is converted to a parameter with
                // LengthParameter; a point is added only when that conversion succeeds.
                if (!useDistance)
                {
                    accLen += lengths[i];
                    if (accLen >= totalLen - 1e-3) isFinal = true;
                    else if (curve.LengthParameter(accLen, out double nT)) { outPts.Add(curve.PointAt(nT)); outT.Add(nT); outSolid.Add(isSolid[i]); }
                }
                else
                {
                    // In chord mode each panel's width is the straight plan distance from the
                    // previous point, solved by SolveChordParam.
                    double tHit = SolveChordParam(curve, currentT, lengths[i]);
                    if (tHit >= curve.Domain.Max - 1e-6) isFinal = true;
                    else { outPts.Add(curve.PointAt(tHit)); outT.Add(tHit); outSolid.Add(isSolid[i]); currentT = tHit; }
                }
                if (isFinal) { outPts.Add(curve.PointAtEnd); outT.Add(curve.Domain.Max); outSolid.Add(isSolid[i]); return; }
            }
            outPts.Add(curve.PointAtEnd);
            outT.Add(curve.Domain.Max);
            outSolid.Add(isSolid.Count == 0 || !isSolid[isSolid.Count - 1]);
        }

        private static double SolveChordParam(Curve curve, double tStart, double dist)
        {
            // A circle of radius dist in the horizontal plane through the start point is
            // intersected with the curve, and the smallest point-intersection parameter after
            // tStart is kept. With no hit, the domain end is returned, which the caller treats as
            // the final span.
            Point3d pStart = curve.PointAt(tStart);
            var circ = new Circle(new Plane(pStart, Vector3d.ZAxis), dist);
            var crvs = Intersection.CurveCurve(curve, circ.ToNurbsCurve(), 1e-3, 1e-3);
            double best = double.MaxValue;
            bool foundAny = false;
            if (crvs != null)
                foreach (var ev in crvs)
                    if (ev.IsPoint && ev.ParameterA > tStart + 1e-6 && ev.ParameterA < best)
                    {
                        best = ev.ParameterA;
                        foundAny = true;
                    }
            return foundAny ? best : curve.Domain.Max;
        }

        // A string hash that stays the same in every process and runtime.
        internal static int StableStringHash(string s)
        {
            unchecked
            {
                // Multiply-by-31 hash with overflow wrapping under unchecked. Unlike
                // string.GetHashCode, which .NET may randomize per process, it gives the same
                // value on every run; for example "0" gives 23 x 31 + 48 = 761.
                int h = 23;
                foreach (char c in s) h = h * 31 + c;
                return h;
            }
        }

        private static int DeterministicSeed(int baseSeed, string buildingId, int floorVal, int curveIdx, bool eachFloor)
        {
            unchecked
            {
                // Folds the seed, the building hash, the optional floor index and the curve index
                // into one value with the same multiply-by-31 scheme; the caller in this component
                // always passes curve index 0.
                int hash = 17;
                hash = hash * 31 + baseSeed;
                hash = hash * 31 + (buildingId == null ? 0 : StableStringHash(buildingId));
                if (eachFloor) hash = hash * 31 + floorVal; // a different rhythm per floor; otherwise every floor shares one seed
                hash = hash * 31 + curveIdx;
                return hash;
            }
        }
    }
}
