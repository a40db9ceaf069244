/*
 * Reports whether a single number lies strictly inside at least one of a list of intervals,
 * stopping at the first interval that contains it. Because the test uses strict inequalities, a
 * value equal to an interval's T0 or T1 is false, so 5 against 5 to 10 gives false. An interval
 * whose T0 is greater than its T1 can never match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// "Domain Check" — does a value fall strictly inside any of a list of ranges?
    /// </summary>
    [Guid("0E76ADC4-2EDA-43A0-A507-08B14165FF98")]
    public class DomCheckComponent : FacadeComponentBase
    {
        public DomCheckComponent()
            : base("Domain Check", "DomCheck",
                   "Checks whether a value falls strictly inside any of a list of ranges.",
                   "Facet", "  Division")
        {
        }

        public override Guid ComponentGuid => new Guid("0E76ADC4-2EDA-43A0-A507-08B14165FF98");
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => FacetComponentIcons.Get("DomCheck");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Value", "V", "Value to test.", GH_ParamAccess.item);
            pManager.AddIntervalParameter("Ranges", "R", "Ranges to test against.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Result", "R", "True if the value falls strictly inside any of the given ranges.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;

            double value = 0.0;
            List<Interval> ranges = new List<Interval>();

            // If either input fails to read, nothing is output.
            if (!DA.GetData(0, ref value)) return;
            if (!DA.GetDataList(1, ranges)) return;

            bool result = false;
            for (int i = 0; i < ranges.Count; i++)
            {
                // Both ends are exclusive: 7 inside 5 to 10 is true, while 10 is not. An interval
                // written high-to-low can never satisfy this test.
                if (value > ranges[i].T0 && value < ranges[i].T1)
                {
                    result = true;
                    break;
                }
            }

            DA.SetData(0, result);
        }
    }
}
