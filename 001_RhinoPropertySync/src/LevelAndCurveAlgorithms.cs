/*
 * Two Grasshopper components that turn geometry into facade divisions. The first takes a Brep's
 * world-Z bounding-box extent and stacks floor heights from a pool of values, cycled or random,
 * into cumulative level heights; the last floor is clipped to the top. The second walks each curve
 * in a tree. It steps by straight-line distance measured in the curve's plane, using circle
 * intersections refined by Newton iteration, and switches to along-curve length after sharp
 * corners. The first step of each curve carries a shift that alternates between consecutive
 * floors, read from the path indices. Each SolveInstance unpacks Grasshopper structures, calls a
 * static worker and packs the results back into trees.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace RhinoPropertySync
{
    /// <summary>
    /// Repeats the GUID returned by ComponentGuid; both carry the same value.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3E35FBD3-9F98-4AF1-876A-BA0AFA79974F")]
    public class CustomLevelsComponent : Licensing.FacadeComponentBase
    {
        public CustomLevelsComponent() : base("Floor Levels Custom", "CustomLevels", "Generates floor levels from a custom pool of heights, either cycling through them in order or picking randomly, until the facade's actual height is reached.", "Facet", "   Levels") { }
        public override Guid ComponentGuid => new Guid("3E35FBD3-9F98-4AF1-876A-BA0AFA79974F");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => FacetComponentIcons.Get("CustomLevels");
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("FacadeSurface", "FacadeSurface", "Facade surface/polysurface used to measure the building's actual height.", GH_ParamAccess.item);
            pManager.AddNumberParameter("CustomHeight", "CustomHeight", "Pool of candidate floor heights (one or more).", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Randomize", "Randomize", "True = pick a random height from the pool each step. False = cycle through the pool in order, wrapping back to the start.", GH_ParamAccess.item, false);
            // With no facade the height is 0, and GenerateLevels then returns empty lists for both
            // outputs.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Custom Levels", "Levels", "Cumulative Z height where each floor starts.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Custom Heights", "FloorHeights", "Height of each floor; the last one is clipped to land exactly on the facade's actual top.", GH_ParamAccess.tree);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            Brep facade = null; List<double> customHeights = new List<double>(); bool randomize = false;
            DA.GetData(0, ref facade); DA.GetDataList(1, customHeights); DA.GetData(2, ref randomize);
            List<double> levels, heights;
            // A null facade or an invalid bounding box gives a height of 0, which gives empty
            // outputs.
            GenerateLevels(ComputeObjectHeight(facade), customHeights, randomize, out levels, out heights);
            // Both outputs are written under the same path, so each level lines up index for index
            // with its floor height.
            GH_Path path = GetCurrentPath(DA);
            var tree1 = new GH_Structure<GH_Number>(); foreach (double v in levels) tree1.Append(new GH_Number(v), path);
            var tree2 = new GH_Structure<GH_Number>(); foreach (double v in heights) tree2.Append(new GH_Number(v), path);
            DA.SetDataTree(0, tree1); DA.SetDataTree(1, tree2);
        }
        GH_Path GetCurrentPath(IGH_DataAccess DA)
        {
            // Takes the path of this iteration from the first input that has that many branches;
            // if none has, the path is {0}.
            foreach (IGH_Param input in Params.Input)
                if (input.VolatileData.PathCount > DA.Iteration) return input.VolatileData.Paths[DA.Iteration];
            return new GH_Path(0);
        }
        static double ComputeObjectHeight(Brep facade)
        {
            if (facade == null) return 0;
            // The accurate bounding box is aligned to world axes, so the height is the Z extent
            // even for a tilted facade.
            BoundingBox bb = facade.GetBoundingBox(true);
            if (!bb.IsValid) return 0;
            return (double)bb.Max.Z - (double)bb.Min.Z;
        }
        static void GenerateLevels(double totalHeight, List<double> customHeights, bool randomize, out List<double> outLevels, out List<double> outHeights)
        {
            outLevels = new List<double>(); outHeights = new List<double>();
            // A null pool or a non-positive height returns both lists empty.
            if (customHeights == null || totalHeight <= 0) return;
            List<double> validHeights = new List<double>();
            // Zero and negative heights are dropped, since they would stop the running total from
            // advancing.
            foreach (double v in customHeights) if (v > 0) validHeights.Add(v);
            // If no pool value is positive, the result is a single level 0 with height 0, not an
            // empty list.
            if (validHeights.Count == 0) { outLevels.Add(0); outHeights.Add(0); return; }
            // Random is unseeded here, so a randomized result can change on every solve. The
            // watchdog doubles as the cycling index and caps the output at 2000 levels.
            double current = 0; int watchdog = 0; Random rnd = new Random();
            // The 0.001 tolerance keeps a level that lands on the top. With height 9 and pool [3],
            // the levels are 0, 3, 6 and 9; with height 10 they are the same, and 12 is rejected.
            while (current < totalHeight + 0.001 && watchdog < 2000)
            {
                outLevels.Add(current);
                // Cycling mode indexes by step count. Pool [3,4] gives 3, 4, 3, 4 and so on.
                double h = randomize ? validHeights[rnd.Next(validHeights.Count)] : validHeights[watchdog % validHeights.Count];
                current += h; watchdog++;
            }
            // Every floor height except the last is the difference between consecutive levels.
            for (int i = 0; i < outLevels.Count - 1; i++) outHeights.Add(outLevels[i + 1] - outLevels[i]);
            // The last floor runs from the top level to the facade top. For height 10 and pool
            // [3], the gap is 10 − 9 = 1.
            double gap = totalHeight - outLevels[outLevels.Count - 1];
            // The last level is below totalHeight + 0.001, so the gap is above −0.001. Any gap
            // under 0.001 becomes 0, as in the height-9 case above.
            if (gap < 0.001) gap = 0;
            outHeights.Add(gap);
        }
    }

    [System.Runtime.InteropServices.Guid("7E3893A5-CACE-4FDA-9C84-DDE011ADB2CF")]
    public class DivDistanceComponent : Licensing.FacadeComponentBase
    {
        public DivDistanceComponent() : base("Divide by Distance", "DivDistance", "Walks each curve by planar chord distance, placing division points per a repeating/randomized spacing pattern with per-floor shift logic.", "Facet", "  Division") { }
        public override Guid ComponentGuid => new Guid("7E3893A5-CACE-4FDA-9C84-DDE011ADB2CF");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => FacetComponentIcons.Get("DivDistance");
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
            pManager.AddNumberParameter("CornerAngle", "CA", "Kinks steeper than this (degrees) make the crossing step measure ALONG the curve instead of by chord, wrapping the corner at the true entered spacing - so per-floor shifts stay aligned after polygon corners (on straight runs chord and along-length are identical anyway). Shallow kinks below the threshold keep chord stepping, so faceted approximations of curves aren't affected. Set to 180 to disable (always chord).", GH_ParamAccess.item, 30.0);

            // Pattern and AltShift may be left empty. RunDivDistance then falls back to the
            // pattern {1.0} and an AltShift of 0.
            pManager[1].Optional = true; pManager[3].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("P", "P", "Division points along each curve.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("t", "t", "Curve parameter at each division point.", GH_ParamAccess.tree);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            GH_Structure<GH_Curve> srcCrv; GH_Structure<GH_Number> srcPattern; double globalShift = 0.0; GH_Structure<GH_Number> srcAltShift; bool startHalf = false; int watchIndex = 1, sequenceMode = 0, seed = 0; double cornerAngleDeg = 30.0;
            // Only the curve tree is required; if it can't be read, no outputs are set.
            if (!DA.GetDataTree(0, out srcCrv)) return;
            DA.GetDataTree(1, out srcPattern); DA.GetData(2, ref globalShift); DA.GetDataTree(3, out srcAltShift); DA.GetData(4, ref startHalf); DA.GetData(5, ref watchIndex); DA.GetData(6, ref sequenceMode); DA.GetData(7, ref seed); DA.GetData(8, ref cornerAngleDeg);
            DataTree<Curve> crvTree = ToCurveTree(srcCrv); DataTree<double> patternTree = ToNumberTree(srcPattern); DataTree<double> altTree = ToNumberTree(srcAltShift);
            DataTree<Point3d> P; DataTree<double> t;
            // A negative CornerAngle is clamped to 0. TryFindCornerBetween returns false for 0, so
            // both 0 and 180 turn corner wrapping off.
            RunDivDistance(crvTree, patternTree, globalShift, altTree, startHalf, watchIndex, sequenceMode, seed, RhinoMath.ToRadians(Math.Max(0.0, cornerAngleDeg)), out P, out t);
            DA.SetDataTree(0, ToPointStructure(P)); DA.SetDataTree(1, ToNumberStructure(t));
        }

        static DataTree<Curve> ToCurveTree(GH_Structure<GH_Curve> src)
        {
            var r = new DataTree<Curve>(); if (src == null) return r;
            // A null curve stays in the branch as a null entry, so later curve indices j still
            // match the input; RunDivDistance skips it.
            for (int i = 0; i < src.PathCount; i++) foreach (GH_Curve g in src.Branches[i]) r.Add(g != null ? g.Value : null, src.Paths[i]); return r;
        }
        static DataTree<double> ToNumberTree(GH_Structure<GH_Number> src)
        {
            var r = new DataTree<double>(); if (src == null) return r;
            // A null number becomes 0.0.
            for (int i = 0; i < src.PathCount; i++) foreach (GH_Number g in src.Branches[i]) r.Add(g != null ? g.Value : 0.0, src.Paths[i]); return r;
        }
        static GH_Structure<GH_Point> ToPointStructure(DataTree<Point3d> tree)
        {
            var r = new GH_Structure<GH_Point>();
            for (int i = 0; i < tree.BranchCount; i++) { GH_Path path = tree.Path(i); foreach (Point3d pt in tree.Branch(i)) r.Append(new GH_Point(pt), path); }
            return r;
        }
        static GH_Structure<GH_Number> ToNumberStructure(DataTree<double> tree)
        {
            var r = new GH_Structure<GH_Number>();
            for (int i = 0; i < tree.BranchCount; i++) { GH_Path path = tree.Path(i); foreach (double v in tree.Branch(i)) r.Append(new GH_Number(v), path); }
            return r;
        }
        /// <summary>
        /// Processes branches in tree order. Each branch picks a pattern and an AltShift, and
        /// decides whether this floor is shifted. Each curve in the branch is then stepped from its
        /// start by pattern distances until no forward point remains.
        /// </summary>
        static void RunDivDistance(DataTree<Curve> Crv, DataTree<double> Pattern, double GlobalShift, DataTree<double> AltShift, bool StartHalf, int WatchIndex, int SequenceMode, int Seed, double CornerAngleRad, out DataTree<Point3d> P, out DataTree<double> t)
        {
            var outPoints = new DataTree<Point3d>(); var outT = new DataTree<double>(); P = outPoints; t = outT;
            if (Crv == null || Crv.BranchCount == 0) return;
            List<double> defaultPat = new List<double> { 1.0 };
            // The first pattern branch is the default for any curve path without its own pattern.
            if (Pattern != null && Pattern.BranchCount > 0 && Pattern.Branch(0).Count > 0) defaultPat = Pattern.Branch(0);
            double defaultAlt = 0.0;
            // Only the first value of the first AltShift branch is used as the default.
            if (AltShift != null && AltShift.BranchCount > 0 && AltShift.Branch(0).Count > 0) defaultAlt = AltShift.Branch(0)[0];
            // These carry from one branch to the next, so whether a floor is shifted depends on
            // the branch that came before it.
            int globalLastBldg = -99999; string globalLastPrefix = null; bool shouldSwap = false;
            for (int i = 0; i < Crv.BranchCount; i++)
            {
                GH_Path branchPath = Crv.Path(i); var curvesInPath = Crv.Branch(i);
                List<double> pat = defaultPat;
                if (Pattern != null && Pattern.PathExists(branchPath) && Pattern.Branch(branchPath).Count > 0) pat = Pattern.Branch(branchPath);
                // A pattern whose values sum to zero or less is replaced by {1.0}.
                if (pat.Sum() <= 0.0) pat = new List<double> { 1.0 };
                int bldgVal = 0; string prefix = ""; int[] indices = branchPath.Indices; int pathLen = indices.Length;
                // For path {2;5} with WatchIndex 1, the floor value is 5 and the prefix is "2". If
                // WatchIndex is past the end of the path, the last index is the floor value and
                // the earlier indices form the prefix.
                if (WatchIndex < pathLen) { bldgVal = indices[WatchIndex]; prefix = string.Join(";", indices.Take(WatchIndex)); }
                else if (pathLen > 0) { bldgVal = indices[pathLen - 1]; prefix = string.Join(";", indices.Take(pathLen - 1)); }
                bool isShift = prefix == globalLastPrefix; bool isAdjacent = bldgVal == globalLastBldg + 1;
                // The shift toggles only when the prefix matches the previous branch and the floor
                // number is one higher; otherwise it resets. Branches {0;0}, {0;1}, {0;2}, {1;0}
                // give false, true, false, false.
                if (isShift && isAdjacent) shouldSwap = !shouldSwap; else shouldSwap = false;
                globalLastBldg = bldgVal; globalLastPrefix = prefix;
                double currentAlt = defaultAlt;
                if (AltShift != null)
                {
                    // AltShift is looked up at the exact path first, then at the one-index path
                    // {first index}, and otherwise the default is kept.
                    if (AltShift.PathExists(branchPath) && AltShift.Branch(branchPath).Count > 0) currentAlt = AltShift.Branch(branchPath)[0];
                    else if (pathLen > 0) { GH_Path lookup = new GH_Path(indices[0]); if (AltShift.PathExists(lookup) && AltShift.Branch(lookup).Count > 0) currentAlt = AltShift.Branch(lookup)[0]; }
                }
                double firstWidth = pat[0]; if (StartHalf) firstWidth /= 2.0;
                // On shifted floors the AltShift is taken off the first step, so a negative value
                // lengthens it.
                double initialStep = firstWidth + GlobalShift; if (shouldSwap) initialStep -= currentAlt;
                // A first step of zero or less wraps by the pattern period. With pattern [2,1],
                // StartHalf on and AltShift 1.5 on a shifted floor: 1 − 1.5 = −0.5, plus 3 gives
                // 2.5.
                double patternSum = pat.Sum(); while (initialStep <= 1e-9 && patternSum > 1e-9) initialStep += patternSum;
                // The randomized modes choose from distinct pattern values, so repeated entries
                // carry no extra weight.
                List<double> distinctPat = pat.Distinct().ToList();
                for (int j = 0; j < curvesInPath.Count; j++)
                {
                    Curve crv = curvesInPath[j]; if (crv == null) continue;
                    // Each curve gets its own output branch: the input path plus the curve's
                    // index.
                    GH_Path currPath = new GH_Path(branchPath).AppendElement(j);
                    // Planar curves use their own plane. Otherwise a plane is fitted through the
                    // start point, the end point and the point at the middle parameter.
                    Plane plane; if (!crv.TryGetPlane(out plane, 0.001)) Plane.FitPlaneToPoints(new[] { crv.PointAtStart, crv.PointAtEnd, crv.PointAt(crv.Domain.Mid) }, out plane);
                    Point3d currPt = crv.PointAtStart; double currT = crv.Domain.Min;
                    // The start point is always the first output.
                    outPoints.Add(currPt, currPath); outT.Add(currT, currPath);
                    // This is the arc length, so an open curve that bends back is measured along
                    // its whole run.
                    bool isClosed = crv.IsClosed; double curveLength = crv.GetLength();
                    // When an open curve is no longer than the first step, only its start and end
                    // are output.
                    if (!isClosed && curveLength <= initialStep + 1e-6) { outPoints.Add(crv.PointAtEnd, currPath); outT.Add(crv.Domain.Max, currPath); continue; }
                    int safety = 0; int patIndex = 0; bool firstStep = true; bool randEachFloor = (SequenceMode == 2);
                    // The seed mixes in the prefix and curve index, and the floor value only in
                    // mode 2. So in mode 1, curves with the same prefix and index get the same
                    // sequence on every floor.
                    Random rnd = new Random(GetDeterministicSeed(Seed, prefix, bldgVal, j, randEachFloor));
                    double lastVal = -1.0; int repeatCount = 0;
                    while (safety < 10000)
                    {
                        double nextDist = 0;
                        // After the first step, the pattern resumes at its second value. Pattern
                        // [2,1,3] steps initialStep, 1, 3, 2, 1 and so on.
                        if (firstStep) { nextDist = initialStep; patIndex = 1; firstStep = false; }
                        else if (SequenceMode == 1 || SequenceMode == 2)
                        {
                            var avail = new List<double>(distinctPat);
                            // Stops a value coming up three times in a row. After 2, 2, the value
                            // 2 is removed for the next pick, unless it is the only distinct
                            // value.
                            if (repeatCount >= 2 && avail.Count > 1) avail.RemoveAll(x => Math.Abs(x - lastVal) < 0.00001);
                            nextDist = avail[rnd.Next(avail.Count)];
                            // A new value resets the count to 1; the same value as last time
                            // increases it.
                            if (Math.Abs(nextDist - lastVal) < 0.00001) repeatCount++; else { lastVal = nextDist; repeatCount = 1; }
                        }
                        else { nextDist = pat[patIndex % pat.Count]; patIndex++; }
                        Point3d nextPt; double nextT;
                        // No crossing ahead of the current parameter means the walk has reached
                        // the end. On a closed curve it also stops at the seam.
                        if (!GetNextPointPlanar(crv, currPt, currT, nextDist, plane, out nextPt, out nextT)) break;
                        // Corner-wrapping: a kink steeper than the threshold between here and the
                        // crossing means the curve turned, so the step is measured along the curve
                        // instead of by chord. CornerAngle = 180 disables the whole pass.
                        if (CornerAngleRad < Math.PI && TryFindCornerBetween(crv, currT, nextT, CornerAngleRad, out double kinkT))
                        {
                            // The target is the current arc-length position plus the step,
                            // measured along the curve.
                            double cAfter = crv.GetLength(new Interval(crv.Domain.Min, currT)) + nextDist;
                            // A target at or past the curve's length ends the walk; the end point
                            // is added after the loop.
                            if (cAfter >= crv.GetLength() - 1e-9) break;
                            // The along-curve parameter replaces the chord crossing only when it
                            // lies ahead of the current parameter.
                            if (crv.LengthParameter(cAfter, out double before) && before > currT + 1e-9)
                            {
                                nextT = before; nextPt = crv.PointAt(before);
                            }
                        }
                        currPt = nextPt; currT = nextT;
                        outPoints.Add(currPt, currPath); outT.Add(currT, currPath);
                        // Caps each curve at 10000 steps.
                        safety++;
                    }
                    // The end point is added unless the last division point is already within
                    // 0.001 of it.
                    Point3d end = crv.PointAtEnd; if (currPt.DistanceTo(end) > 0.001) { outPoints.Add(end, currPath); outT.Add(crv.Domain.Max, currPath); }
                }
            }
            P = outPoints; t = outT;
        }

        /// <summary>
        /// Places a circle with radius dist, centred on the current point, in the curve's plane. It
        /// intersects the circle with the curve and keeps the crossing with the smallest parameter
        /// beyond currentT.
        /// </summary>
        static bool GetNextPointPlanar(Curve curve, Point3d currentPt, double currentT, double dist, Plane plane, out Point3d nextPt, out double nextT)
        {
            nextPt = Point3d.Unset; nextT = double.NaN;
            Plane circlePlane = plane; circlePlane.Origin = currentPt;
            Circle circle = new Circle(circlePlane, dist);
            Rhino.Geometry.Intersect.CurveIntersections intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(curve, circle.ToNurbsCurve(), 0.001, 0.001);
            if (intersections == null || intersections.Count == 0) return false;
            double candidateT = double.PositiveInfinity; bool found = false;
            // ParameterA refers to the curve, so "forward" means a larger curve parameter. The
            // 1e-6 margin excludes the current point itself.
            for (int i = 0; i < intersections.Count; i++) { double val = intersections[i].ParameterA; if (val > currentT + 0.000001 && val < candidateT) { candidateT = val; nextPt = intersections[i].PointA; found = true; } }
            if (found)
            {
                // Refine the first forward crossing to full precision on the curve itself.
                nextT = RefineChordParameter(curve, currentPt, dist, candidateT, currentT);
                // The point is taken from the refined parameter, replacing the intersection point
                // stored above.
                nextPt = curve.PointAt(nextT);
                return true;
            }
            return false;
        }

        /// <summary>Refines a curve/circle intersection parameter by Newton iteration:
        /// solves g(t) = |P(t) - center| - dist = 0 for the curve's own parameter, with g'(t)
        /// taken from the curve's first derivative. Stays on the first crossing branch (never
        /// runs back to or before tMin). Out-of-curve iterate or degenerate derivative keeps
        /// the input parameter unchanged; without convergence the last iterate is returned.</summary>
        static double RefineChordParameter(Curve curve, Point3d center, double dist, double t0, double tMin)
        {
            double t = t0;
            for (int iter = 0; iter < 12; iter++)
            {
                Vector3d[] derivatives = curve.DerivativeAt(t, 1);
                if (derivatives == null || derivatives.Length < 2) return t0;
                // derivatives[0] is the point on the curve at t, and derivatives[1] is its first
                // derivative.
                Vector3d toCenter = new Point3d(derivatives[0]) - center;
                double dLen = toCenter.Length;
                if (dLen < 1e-12) return t0;
                double gVal = dLen - dist;
                if (Math.Abs(gVal) < 1e-11) return t;
                // g'(t) is the component of the curve derivative along the unit vector from the
                // center to the point.
                double gPrime = derivatives[1] * toCenter / dLen;
                if (Math.Abs(gPrime) < 1e-12) return t0;      // tangent-grazing: keep chord result
                double tNew = t - gVal / gPrime;          // Newton
                // Any step that lands at or before tMin, or outside the domain, gives up and keeps
                // the intersection parameter.
                if (double.IsNaN(tNew) || double.IsInfinity(tNew) || tNew <= tMin + 1e-9
                    || tNew < curve.Domain.Min || tNew > curve.Domain.Max) return t0;
                t = tNew;
            }
            return t;
        }

        /// <summary>Finds any tangent (G1) discontinuity with kink angle >= minAngleRad
        /// between the current crossing (t0) and the next crossing (t1) - the corner the
        /// chord would skate past. Tangents are probed just either side of each
        /// discontinuity.</summary>
        static bool TryFindCornerBetween(Curve curve, double t0, double t1, double minAngleRad, out double kinkT)
        {
            kinkT = double.NaN;
            if (minAngleRad <= 0) return false;
            // Tangents are probed a millionth of the domain length either side of each
            // discontinuity.
            double eps = curve.Domain.Length * 1e-6; double cur = t0;
            for (int iter = 0; iter < 100; iter++)
            {
                double kT;
                // Searches from cur up to t1; when no further G1 discontinuity is reported, no
                // corner is found.
                if (!curve.GetNextDiscontinuity(Continuity.G1_continuous, cur, t1, out kT)) return false;
                Vector3d before = curve.TangentAt(Math.Max(curve.Domain.Min, kT - eps));
                Vector3d after = curve.TangentAt(Math.Min(curve.Domain.Max, kT + eps));
                // Shallow kinks below the threshold are skipped, and the search continues from
                // just past them. At most 100 discontinuities are checked.
                if (Vector3d.VectorAngle(before, after) >= minAngleRad) { kinkT = kT; return true; }
                cur = kT;
            }
            return false;
        }

        static int GetDeterministicSeed(int baseSeed, string bldgId, int floorVal, int curveIdx, bool randEachFloor)
        {
            // The hash combine multiplies by 31 and adds each part, starting from 17. Unchecked
            // lets the arithmetic wrap on overflow instead of throwing. A null prefix adds 0.
            unchecked { int hash = 17; hash = hash * 31 + baseSeed.GetHashCode(); hash = hash * 31 + (bldgId != null ? HorizontalDivisionSetsComponent.StableStringHash(bldgId) : 0);
                // The floor value is mixed in only in randomize-each-floor mode, so that mode
                // varies the sequence from floor to floor.
                if (randEachFloor) hash = hash * 31 + floorVal.GetHashCode(); hash = hash * 31 + curveIdx.GetHashCode(); return hash; }
        }
    }
}
