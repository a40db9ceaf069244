/*
 * Reads a straight source line, one or more profile curves and a bent target curve, and maps the
 * fit and corner settings to the Core flow engine's options. It then hands everything to
 * FlowEngine.Run and publishes the flowed curves and per-profile reports. It also publishes the
 * debug trace the engine fills in during that same call. Input and output slots are addressed by
 * index, so the registration order and the indices used in SolveInstance must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    // PROTOTYPE / DEBUG-ONLY - NOT FOR PRODUCTION USE.
    // A parallel port of "Flow Profile" (Profiles subcategory). Same Source-line +
    // Profile(s) -> Target Curve contract, but the morph is delegated to Core FlowEngine, and the
    // component exposes its trace (pieces, junction marks, per-kink type and construction geometry).
    [Guid("F1A7C3E9-2D64-4B18-9E5A-7C0B3F82D641")]
    public class FlowProfileProtoComponent : FacadeComponentBase
    {
        public FlowProfileProtoComponent()
            : base("Flow Profile (Proto)", "FlowProto",
                "PROTOTYPE - morphs a profile drawn on a straight reference line onto a bent base curve, keeping polygons/arcs clean instead of Flow's high-CP refit. Debug harness for the Core flow engine: reports control-point counts, per-segment routing and corner construction geometry.",
                "Facet", "  Profiles")
        {
        }

        /// <summary>
        /// Matches the Guid attribute on the class; Grasshopper identifies saved instances by this
        /// value, so changing it orphans components in existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F1A7C3E9-2D64-4B18-9E5A-7C0B3F82D641");
        /// <summary>
        /// Hidden exposure keeps the prototype off the toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => FacetComponentIcons.Get("FlowProfileProto");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input index 0; the remaining inputs follow as indices 1 to 5 in this order, which
            // SolveInstance reads by number.
            pManager.AddCurveParameter("SourceLine", "Src", "Straight reference line the profile was drawn against. Its start = origin, its direction = +along, Cross(along, Z) = +normal. Length sets the 1:1 mapping in the rigid fit modes.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Profile", "Prof", "Profile curve(s) drawn against the reference line, planar in XY. Split at kinks and routed per segment.", GH_ParamAccess.list);
            pManager.AddCurveParameter("TargetCurve", "Tgt", "The bent base curve to flow onto (assumed roughly horizontal, so the world-Z normal frame is stable).", GH_ParamAccess.item);
            // A wired Boolean converts to 1 or 0, which the mapping in SolveInstance turns into
            // Stretch or RigidStart respectively.
            pManager.AddIntegerParameter("Mode", "Fit", "Fit mode: 0 = Rigid-Start (pure 1:1 mapping from the target start - no gap logic; anything past the target end is cut off, fully-outside profiles are dropped). 1 = Stretch (normalized arc-length, the layout spans the whole target). 2 = Rigid-Gaps (profiles keep their true size, the gaps absorb the length difference both ways - end profiles anchor to the target end; a too-short target packs the profiles at 0 gap and cuts the overflow). A Boolean wired here keeps its old meaning: True = Stretch, False = Rigid-Start.", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Tolerance", "Tol", "Chord/refit tolerance. <=0 uses the document absolute tolerance.", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("CornerMode", "Corner", "Kink handling on the target: 0 = Off (raw flow), 1 = Fillet, 2 = Miter, 3 = Union (flow a panel per leg; convex kinks stay OPEN at the cross-section and are closed by drawn apex lines + join, concave kinks are trimmed by the neighbour leg's backside and boolean-unioned).", GH_ParamAccess.item, 0);
            // Indices 3, 4 and 5 are Mode, Tolerance and CornerMode, so they fall back to their
            // registered defaults when left unwired.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0 to 8 are filled by SetDataList in this same order at the end of
            // SolveInstance.
            pManager.AddCurveParameter("Flowed", "F", "The morphed profile(s).", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "I", "Per-profile report: joined control-point count, the routing each segment took (offset / line / arc / nurbs), and any corner resolution (+fillet<n> / +miter<n> / +union<n>).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Pieces", "P", "DEBUG: the flowed pieces BEFORE corner resolution (after splitting at kinks). Shows the raw gaps/overlaps at each kink. Empty in Union mode.", GH_ParamAccess.list);
            pManager.AddPointParameter("Marks", "M", "DEBUG: convex apex points and concave crossing points chosen at each junction.", GH_ParamAccess.list);
            pManager.AddTextParameter("Junctions", "J", "DEBUG: per-junction log - gap size and whether it was classified convex (apex) or concave (trim).", GH_ParamAccess.list);
            pManager.AddTextParameter("Type", "T", "DEBUG (Union mode): the resolution type used per kink - NORMAL (no kink), APEX (A-type) or UNION (B-type).", GH_ParamAccess.list);
            pManager.AddCurveParameter("NormalGeo", "gN", "DEBUG (Union mode): construction geometry for NORMAL (no-kink) cases.", GH_ParamAccess.list);
            pManager.AddCurveParameter("ApexGeo", "gA", "DEBUG (Union mode): construction geometry for APEX kinks - the two OPEN panel pieces, both front->apex lines, and the P->apex bisector line.", GH_ParamAccess.list);
            pManager.AddCurveParameter("UnionGeo", "gU", "DEBUG (Union mode): construction geometry for UNION kinks - the adjoining outlines before trimming and the backside trim strips.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without a licence the solve stops before reading inputs, leaving every output empty.
            if (!EnsureLicensed()) return;

            Curve sourceLine = null, target = null;
            var profiles = new List<Curve>();
            // These initial values equal the registered defaults, so they also apply if an
            // optional GetData call below fails.
            int modeIn = 1;
            double tol = 0.0;
            int cornerIn = 0;

            // Source line, profiles and target are required; a missing or null item, or an empty
            // profile list, ends the solve with no outputs.
            if (!DA.GetData(0, ref sourceLine) || sourceLine == null) return;
            if (!DA.GetDataList(1, profiles) || profiles.Count == 0) return;
            if (!DA.GetData(2, ref target) || target == null) return;
            // Return values are ignored here: a failed read simply keeps the defaults set above.
            DA.GetData(3, ref modeIn);
            DA.GetData(4, ref tol);
            DA.GetData(5, ref cornerIn);

            // Values of 0 or below give RigidStart, exactly 1 gives Stretch, and any value of 2 or
            // more gives RigidGaps; for example, -3 maps to RigidStart and 7 maps to RigidGaps.
            FlowFitMode fitMode = modeIn <= 0 ? FlowFitMode.RigidStart : (modeIn == 1 ? FlowFitMode.Stretch : FlowFitMode.RigidGaps);
            // This label is for display only; values outside 1 to 3 show as Off, but the raw
            // cornerIn is what the engine receives.
            string cornerModeLabel = cornerIn == 3 ? "Union" : (cornerIn == 2 ? "Miter" : (cornerIn == 1 ? "Fillet" : "Off"));
            string fitModeLabel = fitMode == FlowFitMode.Stretch ? "Stretch" : (fitMode == FlowFitMode.RigidStart ? "RigidStart" : "RigidGaps");
            // Shown beneath the component so the active corner and fit modes are visible on the
            // canvas.
            Message = $"v34 · {cornerModeLabel} · {fitModeLabel}";

            // Passed into Run and filled during the call; its lists become outputs 2 to 8.
            var trace = new FlowTrace();
            // Returns the flowed curves and, through out parameters, the per-profile report lines
            // plus separate remark and warning lists.
            var results = FlowEngine.Run(sourceLine, profiles, target, fitMode, tol, cornerIn, out var instanceReports, out var messages, out var warnings, trace);

            // Warnings are added before remarks.
            foreach (var w in warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            foreach (var m in messages)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, m);

            // Each list goes to the output index registered for it; an empty trace list yields an
            // empty output, as with Pieces in Union mode.
            DA.SetDataList(0, results);
            DA.SetDataList(1, instanceReports);
            DA.SetDataList(2, trace.Pieces);
            DA.SetDataList(3, trace.Marks);
            DA.SetDataList(4, trace.Junctions);
            DA.SetDataList(5, trace.Types);
            DA.SetDataList(6, trace.NormalGeo);
            DA.SetDataList(7, trace.ApexGeo);
            DA.SetDataList(8, trace.UnionGeo);
        }
    }
}
