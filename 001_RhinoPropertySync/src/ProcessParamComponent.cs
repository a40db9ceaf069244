/*
 * Filters curve division parameters against trap zones made from consecutive pairs of
 * discontinuity parameters, then interleaves the surviving divisions with every discontinuity in
 * ascending parameter order. SolveInstance reads the three inputs and drops each division that
 * lies in any zone. It tags the survivors false and the discontinuities true, sorts them together,
 * and splits them into two lists of equal length, where each position holds a number in exactly
 * one list. The curve domain decides whether a zone is read directly or as wrapping the seam.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using RhinoPropertySync.Licensing;
using Rhino.Geometry;

namespace RhinoPropertySync
{
    /// <summary>
    /// Removes division parameters that fall inside (or straddle, across the seam) discontinuity
    /// "trap zone" pairs, then merges the surviving divisions with the original discontinuities into
    /// two order-aligned, null-padded lists: a discontinuity puts null into DivOut and its parameter
    /// into DiscOut, a division does the opposite.
    /// </summary>
    [System.Runtime.InteropServices.Guid("AF2213A7-C745-4E8A-9063-7A17F749258B")]
    public class ProcessParamComponent : FacadeComponentBase
    {
        public ProcessParamComponent()
            : base("Process Parameters", "ProcessParam",
                "Removes division parameters that fall inside (or straddle, across the seam) discontinuity trap zones, then merges the survivors with the discontinuities into two order-aligned, null-padded lists.",
                "Facet", "  Division")
        {
        }

        public override Guid ComponentGuid => new Guid("AF2213A7-C745-4E8A-9063-7A17F749258B");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("ProcessParam");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("DivParams", "DivParams", "Division parameters along the curve.", GH_ParamAccess.list);
            pManager.AddNumberParameter("DiscParams", "DiscParams", "Discontinuity parameters, as consecutive pairs marking trap zones.", GH_ParamAccess.list);
            pManager.AddIntervalParameter("CrvDomain", "CrvDomain", "The curve's parameter domain (used to detect trap-zone pairs that wrap the seam).", GH_ParamAccess.item);

            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("DivOut", "DivOut", "Surviving division parameters, order-aligned with DiscOut (null where a discontinuity sits instead).", GH_ParamAccess.list);
            pManager.AddNumberParameter("DiscOut", "DiscOut", "Discontinuity parameters, order-aligned with DivOut (null where a division sits instead).", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) { return; }

            var divParams = new List<double>();
            var discParams = new List<double>();
            var dom = Interval.Unset;

            DA.GetDataList(0, divParams);
            DA.GetDataList(1, discParams);
            // Without a domain, or with an odd number of discontinuities, the solve returns before
            // setting any output, because zones are read strictly as the pairs (0,1), (2,3) and so
            // on.
            if (!DA.GetData(2, ref dom)) { return; }
            if (discParams.Count % 2 != 0) { return; }

            var startPt = dom.Min;
            // Full length of the domain; a pair whose span is more than half of it is taken to
            // wrap the seam.
            var wrapSpan = dom.Max - startPt;

            var processedDivParams = new List<double>();

            foreach (var div in divParams)
            {
                bool removeDiv = false;
                // Each division is tested against every pair and stops at the first zone that
                // catches it. Bounds are inclusive, so a division sitting exactly on a
                // discontinuity is removed and cannot duplicate it.
                for (int i = 0; i < discParams.Count - 1; i += 2)
                {
                    var d1 = discParams[i];
                    var d2 = discParams[i + 1];
                    var min = Math.Min(d1, d2);
                    var max = Math.Max(d1, d2);

                    // Wide pair: the zone is the short way round across the seam, meaning
                    // everything outside the pair. With domain 0..10 and pair (1, 9), the span 8
                    // exceeds 5, so 0.5 and 9.5 are removed while 5 survives.
                    if ((max - min) > wrapSpan * 0.5)
                    {
                        if (div >= max || div <= min)
                        {
                            removeDiv = true;
                            break;
                        }
                    }
                    else
                    {
                        // Narrow pair: the zone is the interval itself, so with pair (2, 4) the
                        // division 3 is removed and 5 is kept. The order of d1 and d2 does not
                        // matter because min and max are taken first.
                        if (div >= min && div <= max)
                        {
                            removeDiv = true;
                            break;
                        }
                    }
                }

                if (!removeDiv)
                {
                    processedDivParams.Add(div);
                }
            }

            // Item2 marks the kind: false for a surviving division, true for a discontinuity.
            // Every discontinuity is kept, including the zone endpoints.
            var mergedList = new List<Tuple<double, bool>>();
            foreach (var div in processedDivParams)
                mergedList.Add(new Tuple<double, bool>(div, false));
            foreach (var disc in discParams)
                mergedList.Add(new Tuple<double, bool>(disc, true));

            // Sorting by parameter alone interleaves both kinds; survivor 5 with discontinuities 1
            // and 9 gives 1, 5, 9.
            mergedList.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            var finalDivOut = new List<object>();
            var finalDiscOut = new List<object>();

            // Each entry adds one slot to both lists, so DivOut and DiscOut have the same length
            // and index i refers to the same sorted position. For 1, 5, 9, DivOut is null, 5, null
            // and DiscOut is 1, null, 9.
            foreach (var item in mergedList)
            {
                if (item.Item2)
                {
                    finalDivOut.Add(null);
                    finalDiscOut.Add(item.Item1);
                }
                else
                {
                    finalDivOut.Add(item.Item1);
                    finalDiscOut.Add(null);
                }
            }

            DA.SetDataList(0, finalDivOut);
            DA.SetDataList(1, finalDiscOut);
        }
    }
}
