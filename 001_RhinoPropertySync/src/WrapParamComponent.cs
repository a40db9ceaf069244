/*
 * A number is wrapped into an interval using a modulo that gives a non-negative remainder. First
 * the value is shifted so the interval's lower end is zero. Then it is reduced modulo the interval
 * length and shifted back.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using RhinoPropertySync;
using RhinoPropertySync.Licensing;
using System;

namespace RhinoPropertySync
{
    /// <summary>
    /// Wraps a parameter value back into a domain using true modulo. Always
    /// returns a value in [min, min + length), regardless of whether t was
    /// overshoot or undershoot.
    /// </summary>
    [System.Runtime.InteropServices.Guid("C142C13C-1B01-4B50-8A3A-25B6BC7A008E")]
    public class WrapParamComponent : FacadeComponentBase
    {
        public WrapParamComponent()
            : base("Wrap Parameter", "wrapParam",
                   "Wraps a parameter value back into a domain using true modulo (handles both overshoot and undershoot).",
                   "Facet", "  Division") { }

        public override Guid ComponentGuid => new Guid("C142C13C-1B01-4B50-8A3A-25B6BC7A008E");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("WrapParam");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("t", "t", "Parameter value to wrap.", GH_ParamAccess.item);
            pManager.AddIntervalParameter("D", "D", "Domain to wrap the value into.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Wrapped_t", "Wrapped_t", "Value wrapped back into the domain.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed())
                return;
            double t = 0;
            Interval D = Interval.Unset;
            if (!DA.GetData(0, ref t)) return;
            if (!DA.GetData(1, ref D)) return;
            // An invalid or zero-length domain produces no output, which avoids a modulo by zero.
            if (!D.IsValid || D.Length == 0.0) return;

            double min = D.Min;
            // A decreasing interval has a negative Length, so the absolute value is used; D.Min is
            // always the lower end.
            double len = Math.Abs(D.Length);
            // C# % keeps the sign of the dividend, so adding len and taking % again maps negatives
            // into [0, len). For D = [0, 2] and t = -0.5: -0.5 % 2 = -0.5, plus 2 gives 1.5, and
            // 1.5 % 2 = 1.5. For t = 5: 5 % 2 = 1, plus 2 gives 3, and 3 % 2 = 1.
            double wrapped = ((t - min) % len + len) % len + min;
            DA.SetData(0, wrapped);
        }
    }
}
