/*
 * Frames every glass brep in the input tree. Each brep is paired with its path in two flat,
 * index-aligned lists. All windows are then built concurrently through WindowFrameEngine.BuildAll,
 * each into its own WindowResult slot. Afterwards the slots are walked serially in the original
 * path and item order and appended to three output trees. Thickness, depth and tolerance are read
 * once and shared read-only by every job, while each job writes only to its own result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    [Guid("D4B87F26-1E93-4C5A-B08D-7A2C94E6F513")]
    public class WindowFrameComponent : FacadeComponentBase
    {
        public WindowFrameComponent()
            : base("Window Frame", "WindowFrame",
                "Creates window frames around VERTICAL glass (poly)surfaces - planar, curved or kinked, " +
                "trimmed or not. The boundary is developed flat (exact for vertical surfaces), offset inward " +
                "by Thickness, mapped back and split once: the inner region is the glass, the border band " +
                "becomes the frame solid of the given Depth, centered on the glass. Obvious kinks split the " +
                "glass into separate windows whose meeting frame legs form the mullion; holes get frames " +
                "too. Windows are processed in parallel.",
                "Facet", "  Panels") { }
        public override Guid ComponentGuid { get { return new Guid("D4B87F26-1E93-4C5A-B08D-7A2C94E6F513"); } }
        public override GH_Exposure Exposure { get { return GH_Exposure.primary; } }
        protected override System.Drawing.Bitmap Icon { get { return FacetComponentIcons.Get("WindowFrame"); } }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Glass", "Glass",
                "The vertical glass (poly)surfaces to frame, any tree. Planar, curved or kinked; trims and holes supported.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Thickness", "Thickness",
                "Frame border width IN the glass plane (the inward offset of the boundary). One value for all windows.",
                GH_ParamAccess.item, 0.06);
            pManager.AddNumberParameter("Depth", "Depth",
                "Frame dimension NORMAL to the glass; the frame solid is centered on the glass surface. " +
                "<= 0 outputs the unthickened frame band. One value for all windows.",
                GH_ParamAccess.item, 0.10);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Glass", "Glass",
                "The glass pane(s) inside the frame outlines, on the input's own paths " +
                "(kinked windows contribute several panes to their branch; null panes keep null slots; empty branches preserved).",
                GH_ParamAccess.tree);
            pManager.AddBrepParameter("Frame", "Frame",
                "The frame solid(s): the border bands thickened by Depth, centered on the glass, " +
                "on the input's own paths.",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter("Outlines", "Outlines",
                "DEBUG: the frame outlines mapped onto the surfaces (the glass/frame border), on the input's own paths.",
                GH_ParamAccess.tree);
        }

        // one window job per (path, glass brep); results fill fixed slots and
        // are appended serially in path/item order after the parallel section,
        // so each branch keeps its order and empty branches are preserved.
        // per-window result: outlines are debug output
        private sealed class WindowResult
        {
            public readonly List<Brep> Glass = new List<Brep>();
            public readonly List<Brep> Frame = new List<Brep>();
            public readonly List<Curve> Outlines = new List<Curve>();
            public readonly List<string> Notes = new List<string>();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed())
                return;
            // Input 0 is tree access and the number inputs are item access. Extra Thickness or
            // Depth values would cause further iterations, which return here. So the whole tree is
            // built once, with the first Thickness and Depth values.
            if (DA.Iteration > 0)
                return;

            GH_Structure<GH_Brep> windows;
            if (!DA.GetDataTree(0, out windows) || windows == null)
                return;
            double thickness = 0.06;
            double depth = 0.10;
            DA.GetData(1, ref thickness);
            DA.GetData(2, ref depth);
            // The model tolerance comes from the active document; when there is none, 0.001 is
            // used.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            var paths = new List<GH_Path>();
            var jobGlass = new List<Brep>();
            // Null items are queued too, so that job index i always matches paths[i] and the
            // input's item order.
            foreach (GH_Path p in windows.Paths)
            {
                var branch = windows.get_Branch(p);
                for (int i = 0; i < branch.Count; i++)
                {
                    paths.Add(p);
                    jobGlass.Add((branch[i] as GH_Brep)?.Value);
                }
            }
            // There is one slot per job. Each parallel iteration writes only results[i], so the
            // threads share no list and need no lock.
            var results = new WindowResult[jobGlass.Count];
            Parallel.For(0, jobGlass.Count, i =>
            {
                var r = new WindowResult();
                // The slot is filled before the null check, so null inputs also get an empty
                // result.
                results[i] = r;
                Brep g = jobGlass[i];
                if (g == null) return;
                try
                {
                    WindowFrameEngine.BuildAll(g, thickness, depth, tol,
                        r.Glass, r.Frame, r.Outlines, r.Notes);
                }
                catch (Exception ex)
                {
                    r.Glass.Clear();
                    r.Glass.Add(g);
                    r.Frame.Clear();
                    r.Notes.Add("Window frame failed: " + ex.Message);
                }
            });
            // append in order after the parallel section
            var outG = new GH_Structure<GH_Brep>();
            var outF = new GH_Structure<GH_Brep>();
            var outC = new GH_Structure<GH_Curve>();
            var warnSet = new HashSet<string>();
            var noteSet = new HashSet<string>();
            // Every input path is created up front, so branches that end up empty still appear in
            // all three outputs.
            foreach (GH_Path p in windows.Paths)
            {
                outG.EnsurePath(p);
                outF.EnsurePath(p);
                outC.EnsurePath(p);
            }
            for (int i = 0; i < results.Length; i++)
            {
                GH_Path path = paths[i];
                WindowResult r = results[i];
                // A null input adds a null to the Glass branch, keeping its slot, but adds nothing
                // to Frame or Outlines.
                if (jobGlass[i] == null)
                {
                    outG.Append(null, path);
                    continue;
                }
                if (r == null) continue;
                foreach (Brep g in r.Glass)
                    outG.Append(new GH_Brep(g), path);
                foreach (Brep f in r.Frame)
                    outF.Append(new GH_Brep(f), path);
                foreach (Curve c in r.Outlines)
                    outC.Append(new GH_Curve(c), path);
                // The hash sets report each distinct note once, however many windows produce it.
                // The frame-collapse note is shown at Remark level, and every other note at
                // Warning level.
                foreach (string note in r.Notes)
                    (note == "Frame offset collapsed - pane smaller than twice the thickness (glass passed through unframed)."
                        ? warnSet : noteSet).Add(note);
            }
            foreach (string msg in noteSet)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg);
            foreach (string msg in warnSet)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, msg);
            DA.SetDataTree(0, outG);
            DA.SetDataTree(1, outF);
            DA.SetDataTree(2, outC);
        }
    }
}
