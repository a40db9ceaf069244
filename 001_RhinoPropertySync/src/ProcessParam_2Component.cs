/*
 * Merges division parameters and discontinuity parameters into one ascending sequence, reported as
 * two equal-length lists where each position holds a number in exactly one of them. Divisions are
 * tagged first. Each discontinuity then either overwrites the first entry within 1e-6 of it or is
 * appended, so a division that coincides with a discontinuity is not reported twice. Both inputs
 * are optional, and a missing list stays empty.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Merges division parameters with discontinuity parameters into two order-aligned, null-padded
    /// lists: a division that lands on (within 1e-6 of) a discontinuity is replaced by that
    /// discontinuity instead of duplicating it.
    /// </summary>
    [System.Runtime.InteropServices.Guid("430C9F17-C518-4224-ABF1-8C0A2FD01BE0")]
    public class ProcessParam_2Component : FacadeComponentBase
    {
        public ProcessParam_2Component()
            : base("Process Parameters 2", "ProcessParam_2",
                "Merges division parameters with discontinuity parameters (replacing a close match, inserting otherwise) into two order-aligned, null-padded lists.",
                "Facet", "  Division")
        {
        }

        public override Guid ComponentGuid => new Guid("430C9F17-C518-4224-ABF1-8C0A2FD01BE0");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("ProcessParam_2");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("DivParams", "DivParams", "Division parameters along the curve.", GH_ParamAccess.list);
            pManager.AddNumberParameter("DiscParams", "DiscParams", "Discontinuity parameters.", GH_ParamAccess.list);

            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("DivOut", "DivOut", "Division parameters, order-aligned with DiscOut (null where a discontinuity sits/replaced it instead).", GH_ParamAccess.list);
            pManager.AddNumberParameter("DiscOut", "DiscOut", "Discontinuity parameters, order-aligned with DivOut (null where a division sits instead).", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) { return; }

            var divParams = new List<double>();
            var discParams = new List<double>();

            DA.GetDataList(0, divParams);
            DA.GetDataList(1, discParams);

            var mergedList = new List<Tuple<double, bool>>();
            // Every division starts as an entry tagged false; no division is filtered out here.
            foreach (var div in divParams)
            {
                mergedList.Add(new Tuple<double, bool>(div, false));
            }

            var tolerance = 1e-6;
            foreach (var disc in discParams)
            {
                int foundIndex = -1;
                // Linear scan over the whole merged list, including entries already replaced by
                // earlier discontinuities. A second discontinuity within 1e-6 of the first
                // therefore overwrites it instead of being added, and the cost grows with
                // divisions times discontinuities.
                for (int i = 0; i < mergedList.Count; i++)
                {
                    if (Math.Abs(mergedList[i].Item1 - disc) < tolerance)
                    {
                        foundIndex = i;
                        break;
                    }
                }

                if (foundIndex != -1)
                {
                    // The discontinuity's own value replaces the division's. With division 0.5 and
                    // discontinuity 0.5000001, the entry becomes 0.5000001 tagged true.
                    mergedList[foundIndex] = new Tuple<double, bool>(disc, true);
                }
                else
                {
                    mergedList.Add(new Tuple<double, bool>(disc, true));
                }
            }

            // Sorting by parameter after all replacements puts appended discontinuities in place
            // among the divisions.
            mergedList.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            var finalOutList = new List<object>();
            var finalDiscOutList = new List<object>();

            // One slot per entry goes into both lists. Divisions 0.25 and 0.5 with discontinuities
            // 0.5000001 and 0.75 give DivOut 0.25, null, null and DiscOut null, 0.5000001, 0.75.
            foreach (var item in mergedList)
            {
                if (item.Item2)
                {
                    finalOutList.Add(null);
                    finalDiscOutList.Add(item.Item1);
                }
                else
                {
                    finalOutList.Add(item.Item1);
                    finalDiscOutList.Add(null);
                }
            }

            DA.SetDataList(0, finalOutList);
            DA.SetDataList(1, finalDiscOutList);
        }
    }
}
