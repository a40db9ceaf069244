/*
 * Splits each panel brep at a horizontal cut a given height from its top or bottom, sending the
 * band at that edge to Zone and the remainder to Rest on the panel's input path. SolveInstance
 * reads the whole panel and height trees once and builds one job per panel, holding a duplicated
 * brep and its resolved height. It runs Split on the jobs in parallel, then appends the results in
 * job order, so output order follows input order. The Top/Bottom choice lives in _fromBottom,
 * which is set from the context menu and saved with the document. Panels that cannot be cut pass
 * through whole, with a deduplicated remark.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>Splits a horizontal band off every panel, measured from the top or bottom edge.</summary>
    [System.Runtime.InteropServices.Guid("A1E59C37-6B82-4F04-9D7E-25C8B4F0A619")]
    public class PanelZoneComponent : FacadeComponentBase
    {
        /// <summary>
        /// False measures the band down from the bounding-box top; true measures it up from the
        /// bottom.
        /// </summary>
        bool _fromBottom;

        public PanelZoneComponent()
          : base("Panel Zone", "Panel Zone",
            "Splits a horizontal band of the given height off every panel, measured from the " +
            "top or bottom edge (right-click). Both outputs are disjoint regions of the panel " +
            "surface - extrude them to different depths for sills, cornices and running " +
            "horizontal elements. Exact on curved and kinked panels; Height accepts a single " +
            "value or a per-panel tree; outputs stay rectangular, so zone splits chain and " +
            "also run on Panel Opening's wall pieces.",
            "Facet", "  Panels")
        { }

        public override Guid ComponentGuid => new Guid("A1E59C37-6B82-4F04-9D7E-25C8B4F0A619");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("PanelZone");

        internal bool FromBottom => _fromBottom;

        internal void SetFromBottom(bool fromBottom)
        {
            // Re-picking the already checked menu entry adds no undo step and no recompute.
            if (_fromBottom == fromBottom) return;
            // Recorded before the field changes, so undo restores the previous edge.
            RecordUndoEvent("Panel Zone Reference");
            _fromBottom = fromBottom;
            ExpireSolution(true);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Panels", "Panels", "The panels, tree {surface; floor; panel} - " +
                "vertical (poly)surfaces, planar, curved or kinked, rectangular in topology " +
                "(raw panels or Panel Opening wall pieces alike).",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Height", "Height", "The zone band's height, measured from the " +
                "reference edge (right-click: Top or Bottom). Single value or per-panel tree " +
                "({A;B;C} item-matched, ancestor paths accepted).",
                GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Zone", "Zone", "The band at the reference edge, on the panels' " +
                "paths - the whole panel when Height consumes it (remarked).", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Rest", "Rest", "The remaining panel region, on the panels' paths - " +
                "the whole panel when Height is zero, and where a panel could not be processed.",
                GH_ParamAccess.tree);
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            var sub = Menu_AppendItem(menu, "Measure From");
            Menu_AppendItem(sub.DropDown, "Top", (_, __) => SetFromBottom(false), true, !_fromBottom);
            Menu_AppendItem(sub.DropDown, "Bottom", (_, __) => SetFromBottom(true), true, _fromBottom);
        }

        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            writer.SetBoolean("PanelZoneFromBottom", _fromBottom);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            // Resets to Top before the lookup, so the value is Top unless the stored key supplies
            // another.
            _fromBottom = false;
            reader.TryGetBoolean("PanelZoneFromBottom", ref _fromBottom);
            return true;
        }

        // A single value applies everywhere; otherwise exact path first, then ancestors (item-matched).
        static double ValueFor(GH_Structure<GH_Number> tree, GH_Path path, int itemIndex, double fallback)
        {
            // An absent or empty tree yields the fallback, and a tree holding exactly one value
            // applies it to every panel. Otherwise panel path {0;2;5} item 3 tries {0;2;5}, then
            // {0;2}, then {0}, and the first non-empty branch wins. The item index is clamped to
            // that branch's last entry, so with two heights item 3 reads the second.
            if (tree == null || tree.IsEmpty) return fallback;
            if (tree.DataCount == 1)
                return (System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<GH_Number>(tree.AllData(true)))?.Value) ?? fallback;
            for (var p = path; p.Length > 0; p = p.CullElement())
            {
                if (tree.PathExists(p))
                {
                    var branch = tree.get_Branch(p);
                    if (branch.Count > 0)
                        return (branch[Math.Min(itemIndex, branch.Count - 1)] as GH_Number)?.Value ?? fallback;
                }
                // Stops after the one-index ancestor is checked, so CullElement is never applied
                // to a single-index path.
                if (p.Length == 1) break;
            }
            return fallback;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // Inputs are whole trees, so only the first iteration does the work.
            if (DA.Iteration > 0) return;

            GH_Structure<GH_Brep> panels = null;
            if (!DA.GetDataTree(0, out panels) || panels == null) return;
            GH_Structure<GH_Number> heightTree = null;
            DA.GetDataTree(1, out heightTree);
            // Every threshold in Split is a multiple of this tolerance, which is 0.001 when no
            // document is active.
            var tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Per-panel jobs: the parallel pass is thread-confined to its own brep, its own source
            // arrays and its own result lists - no shared mutable state.
            var jobs = new List<ZoneJob>();
            // Items that are null or not breps get no job and appear in neither output. Each job
            // gets a duplicate of its panel, so splitting never touches the input. Its height is
            // clamped to zero or more.
            foreach (var path in panels.Paths)
            {
                var branch = panels.get_Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    var brep = (branch[i] as GH_Brep)?.Value;
                    if (brep == null) continue;
                    jobs.Add(new ZoneJob
                    {
                        Path = path,
                        Panel = brep.DuplicateBrep(),
                        Height = Math.Max(0.0, ValueFor(heightTree, path, i, 0.0)),
                    });
                }
            }
            var fromBottom = _fromBottom;
            Parallel.ForEach(jobs, job =>
            {
                try { Split(job.Panel, job.Height, fromBottom, tol, job.Zone, job.Rest, out job.Note); }
                catch (Exception ex)
                {
                    // Discards any partial pieces and passes the untouched duplicate through as
                    // Rest, with the exception message as the note.
                    job.Zone.Clear(); job.Rest.Clear(); job.Rest.Add(job.Panel);
                    job.Note = "Panel zone split failed: " + ex.Message;
                }
            });

            var outZone = new GH_Structure<GH_Brep>();
            var outRest = new GH_Structure<GH_Brep>();
            // Creates every input path first, so paths whose panels produced nothing remain as
            // empty branches.
            foreach (var path in panels.Paths) { outZone.EnsurePath(path); outRest.EnsurePath(path); }
            // Identical notes from many panels are reported once each.
            var notes = new HashSet<string>();
            foreach (var job in jobs)
            {
                foreach (var b in job.Zone) outZone.Append(new GH_Brep(b), job.Path);
                foreach (var b in job.Rest) outRest.Append(new GH_Brep(b), job.Path);
                if (job.Note != null) notes.Add(job.Note);
            }
            foreach (var n in notes) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, n);
            Message = fromBottom ? "from Bottom" : "from Top";

            DA.SetDataTree(0, outZone);
            DA.SetDataTree(1, outRest);
        }

        static void Split(Brep panel, double height, bool fromBottom, double tol,
                          List<Brep> zoneOut, List<Brep> restOut, out string note)
        {
            note = null;
            // The checks run in order before any geometry work. A near-zero height leaves the
            // panel in Rest with no note. A panel under four tolerances tall also goes to Rest. A
            // height within two tolerances of the full height sends the whole panel to Zone. With
            // tol 0.001 on a 3.0-tall panel, height 0.002 gives Rest, 2.999 gives Zone, and 0.8 is
            // cut.
            if (height <= tol * 2.0)
            {
                restOut.Add(panel);
                return;
            }
            var bbox = panel.GetBoundingBox(true);
            double bottom = bbox.Min.Z, top = bbox.Max.Z;
            double totalHeight = top - bottom;
            if (totalHeight <= tol * 4.0)
            {
                note = "Degenerate panel height - passed through as Rest.";
                restOut.Add(panel);
                return;
            }
            if (height >= totalHeight - tol * 2.0)
            {
                note = "Zone height consumes the whole panel - it passed through as Zone.";
                zoneOut.Add(panel);
                return;
            }
            var path = WindowFrameEngine.PlanPath(panel, tol, out note);
            // A null path sends the panel to Rest, keeping whatever note PlanPath set.
            if (path == null) { restOut.Add(panel); return; }

            double pathLength = path.GetLength();
            // With bottom 0, top 3 and height 0.8, the edge is 0.8 when measured from the bottom
            // and 2.2 when measured from the top.
            double edge = fromBottom ? bottom + height : top - height;
            // The piece spans the whole path, parameters 0 to pathLength, and is then moved up by
            // edge along Z to form the cutter.
            var cutCurve = WindowFrameEngine.PlanPiece(path, pathLength, 0.0, pathLength);
            if (cutCurve == null) { note = "Plan path could not be trimmed - passed through as Rest."; restOut.Add(panel); return; }
            cutCurve.Translate(0.0, 0.0, edge);

            Brep[] pieces = null;
            // A thrown split and one returning fewer than two pieces are handled alike: the uncut
            // panel goes to Rest.
            try { pieces = panel.Split(new Curve[] { cutCurve }, Math.Max(tol * 2.0, 1e-6)); } catch { }
            if (pieces == null || pieces.Length < 2)
            {
                note = "Zone split failed - panel passed through as Rest.";
                restOut.Add(panel);
                return;
            }
            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                // Each piece is classed by its bounding-box centre against the cut height.
                // Measuring from the top, a piece centred at 2.6 above an edge at 2.2 is Zone.
                double centreZ = piece.GetBoundingBox(true).Center.Z;
                bool atEdge = fromBottom ? centreZ < edge : centreZ > edge;
                (atEdge ? zoneOut : restOut).Add(piece);
            }
            // If all pieces fell on one side, the split is undone: the original panel goes to Rest
            // and the note is overwritten.
            if (zoneOut.Count == 0 || restOut.Count == 0)
            {
                zoneOut.Clear(); restOut.Clear(); restOut.Add(panel);
                note = "Zone classification failed - panel passed through as Rest.";
            }
        }

        // One slot per panel in the parallel pass.
        private sealed class ZoneJob
        {
            public GH_Path Path;
            public Brep Panel;
            public double Height;
            /// <summary>
            /// Filled only by this job's Split call or its catch block, so no list is shared
            /// between threads.
            /// </summary>
            public readonly List<Brep> Zone = new List<Brep>();
            public readonly List<Brep> Rest = new List<Brep>();
            /// <summary>
            /// Set through Split's out parameter or by the catch block; null when the panel split
            /// without remark.
            /// </summary>
            public string Note;
        }
    }
}
