/*
 * Turns a floor-height notation and a facade brep into floor start elevations and matching floor
 * heights. SolveInstance measures the brep's vertical extent and passes that height and the
 * notation to ParseLevels. ParseLevels expands the notation into a height sequence and stacks
 * floors from zero until the stack reaches the measured height, reusing the last height as often
 * as needed. It then derives each floor's height from consecutive levels and clips the final floor
 * to the top. Both lists are written as trees on the branch path of the current iteration.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    [Guid("C4DF794F-FD35-4098-88B7-BDDA3B9B3147")]
    public class FloorLevelsComponent : FacadeComponentBase
    {
        public FloorLevelsComponent()
            : base("Floor Levels", "FloorLevels",
                   "Parses a floor-height notation string (e.g. \"2*4.5,3.5\") into cumulative floor levels and per-floor heights that fit the facade's actual height.",
                   "Facet", "   Levels")
        {
        }

        public override Guid ComponentGuid => new Guid("C4DF794F-FD35-4098-88B7-BDDA3B9B3147");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("FloorLevels");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("FacadeSurface", "FacadeSurface", "Facade surface/polysurface used to measure the building's actual height.", GH_ParamAccess.item);
            pManager.AddTextParameter("FloorNotation", "FloorNotation", "Comma-separated floor heights, e.g. \"2*4.5,3.5\" = two 4.5m floors then repeating 3.5m floors. The last value repeats for any additional floors needed to reach the building's height.", GH_ParamAccess.item);
            // Both inputs are optional. A missing facade gives height 0, and a missing notation
            // gives no rules; either way the output is a single level 0 with height 0.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Floor Levels", "Levels", "Cumulative Z height where each floor starts.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Floor Heights", "FloorHeights", "Height of each floor; the last one is clipped to land exactly on the facade's actual top.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // When the license check fails, the solve stops before any output is set.
            if (!EnsureLicensed()) return;

            Brep facade = null;
            string ruleStr = null;

            DA.GetData(0, ref facade);
            DA.GetData(1, ref ruleStr);

            // Levels count up from 0 at the facade's lowest point, not from world Z, because only
            // the extent Max.Z - Min.Z is used.
            double H = ComputeObjectHeight(facade);

            ParseLevels(ruleStr, H, out List<double> levelsList, out List<double> heightsList);

            // Every value of both lists goes onto this one path, so each iteration's levels land
            // in a single branch.
            var currentPath = GetCurrentPath(DA);
            var levelTree = new GH_Structure<GH_Number>();
            foreach (double v in levelsList)
                levelTree.Append(new GH_Number(v), currentPath);

            var heightTree = new GH_Structure<GH_Number>();
            foreach (double v in heightsList)
                heightTree.Append(new GH_Number(v), currentPath);

            DA.SetDataTree(0, levelTree);
            DA.SetDataTree(1, heightTree);
        }

        /// <summary>
        /// Uses the iteration number as a branch index: the result is the path of the first input
        /// that has more branches than that index, or {0} when no input has.
        /// </summary>
        private GH_Path GetCurrentPath(IGH_DataAccess DA)
        {
            foreach (IGH_Param param in Params.Input)
            {
                if (param.VolatileData.PathCount > DA.Iteration)
                    return param.VolatileData.Paths[DA.Iteration];
            }
            return new GH_Path(0);
        }

        private static double ComputeObjectHeight(Brep facade)
        {
            if (facade == null) return 0.0;
            // Passing true requests an accurate box, so the height follows the brep itself rather
            // than its control points.
            BoundingBox bbox = facade.GetBoundingBox(true);
            if (!bbox.IsValid) return 0.0;
            return bbox.Max.Z - bbox.Min.Z;
        }

        private static void ParseLevels(string ruleStr, double totalHeight, out List<double> outLevels, out List<double> outHeights)
        {
            outLevels = new List<double>();
            outHeights = new List<double>();

            // A zero or negative height, including a null or invalid brep, skips parsing and
            // yields one level 0 with height 0.
            if (totalHeight <= 0.0)
            {
                outLevels.Add(0.0);
                outHeights.Add(0.0);
                return;
            }

            var rules = new List<double>();
            if (!string.IsNullOrWhiteSpace(ruleStr))
            {
                // Spaces are stripped before splitting, so "2 * 4.5, 3.5" reads the same as
                // "2*4.5,3.5".
                string[] parts = ruleStr.Replace(" ", "").Split(',');
                foreach (string part in parts)
                {
                    try
                    {
                        // An "n*h" token adds h n times. The count is truncated, so "2.9*3" adds 3
                        // twice, and a count of zero or less adds nothing. Parts after a second
                        // "*" are not read.
                        if (part.Contains("*"))
                        {
                            string[] sub = part.Split('*');
                            int n = (int)double.Parse(sub[0], CultureInfo.InvariantCulture);
                            double h = double.Parse(sub[1], CultureInfo.InvariantCulture);
                            for (int k = 0; k < n; k++) rules.Add(h);
                        }
                        else
                        {
                            // With the invariant culture, a decimal point is required whatever the
                            // machine locale is.
                            rules.Add(double.Parse(part, CultureInfo.InvariantCulture));
                        }
                    }
                    catch { }
                }
            }

            if (rules.Count == 0)
            {
                outLevels.Add(0.0);
                outHeights.Add(0.0);
                return;
            }

            // The last parsed height repeats for every floor beyond the listed ones.
            double fallback = rules[rules.Count - 1];
            double current = 0.0;
            int idx = 0;
            int safety = 0;

            // A level is recorded while the running total is below the top plus 0.001. The safety
            // counter caps the list at 2000 levels, which also bounds runs where heights are zero
            // or negative. Example: "2*4.5,3.5" with height 12 gives rules 4.5, 4.5, 3.5. The loop
            // records 0, 4.5 and 9, then stops when the total reaches 12.5.
            while (current < totalHeight + 0.001 && safety < 2000)
            {
                outLevels.Add(current);
                double h = idx < rules.Count ? rules[idx] : fallback;
                current += h;
                idx++;
                safety++;
            }

            // Every height except the last is the gap to the next level; in the example these are
            // 4.5 and 4.5.
            for (int i = 0; i < outLevels.Count - 1; i++)
                outHeights.Add(outLevels[i + 1] - outLevels[i]);

            // The last floor runs from the top level to the facade top: 12 - 9 = 3 in the example.
            // When the stack lands exactly on the top, for example height 12.5, a level at 12.5 is
            // still recorded and its height is set to 0.
            double lastH = totalHeight - outLevels[outLevels.Count - 1];
            if (lastH < 0.001) lastH = 0.0;
            outHeights.Add(lastH);
        }
    }
}
