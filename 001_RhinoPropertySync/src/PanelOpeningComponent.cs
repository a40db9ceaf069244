/*
 * Cuts an opening into each panel of a Grasshopper brep tree and returns the glass and wall pieces
 * on the panels' own paths. SolveInstance reads every input as a whole tree once and turns each
 * panel into a PanelJob holding a duplicated brep, its bottom edge, a flip flag and four values
 * resolved per panel. It then runs PanelOpeningEngine.Build on all jobs in parallel and writes the
 * results back out in job order. Two menu-driven fields, the split scheme and the define mode, are
 * saved in the document, feed every solve and decide what the last four inputs are named.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Panel Opening — cuts an opening into every panel. The right-click Define mode picks which
    /// values are true: the wall margins (Header, Parapet, Side A, Side B) or the opening itself
    /// (Sill, Opening Height, Opening Width, Alignment). The right-click Split Scheme picks how the
    /// remaining wall is returned: one unsectioned piece (Ring) or per-zone pieces (Bands / Posts).
    /// Panels are processed in parallel; panels that fail are passed through on the Wall output.
    /// </summary>
    [System.Runtime.InteropServices.Guid("6C1F8E52-4A97-4D3B-B8E6-90D2C7F5A138")]
    public class PanelOpeningComponent : FacadeComponentBase
    {
        public override Guid ComponentGuid => new Guid("6C1F8E52-4A97-4D3B-B8E6-90D2C7F5A138");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("PanelOpening");

        /// <summary>
        /// Rewritten at the end of every solve from all jobs' resulting sizes; holds "–" until the
        /// first solve.
        /// </summary>
        internal string OpeningSizeSummary { get; private set; } = "–";

        /// <summary>Summarizes the resulting opening sizes as "width range × height range". Only
        /// sizes with a positive width and height count; with none left the summary is "–".</summary>
        private static string SizeSummary(List<(double W, double H)> sizes)
        {
            // A panel with no glass reports 0 × 0, so it is left out here. Example: sizes (1.2,
            // 2.0) and (1.5, 2.0) give "1.20–1.50 × 2.00", because the two heights differ by no
            // more than 0.005 and print as one value.
            var valid = sizes.Where(s => s.W > 1e-6 && s.H > 1e-6).ToList();
            string Span(double min, double max) => max - min <= 0.005 ? $"{min:0.00}" : $"{min:0.00}–{max:0.00}";
            return valid.Count == 0
                ? "–"
                : $"{Span(valid.Min(s => s.W), valid.Max(s => s.W))} × {Span(valid.Min(s => s.H), valid.Max(s => s.H))}";
        }

        public PanelOpeningComponent()
            : base("Panel Opening", "Panel Opening",
                   "Cuts an opening layout into every panel in its exact development. Right-click Define picks " +
                   "the design truth: MARGINS (Header, Parapet, Side A, Side B - walls true, opening residual; " +
                   "ribbon/punched/vertical/full glazing from the same values) or OPENING (Sill, Opening Height, " +
                   "Opening Width, Alignment - window true, walls absorb each panel's width). Values accept single " +
                   "numbers or per-panel trees; every value is a true dimension, nothing stretches. Right-click " +
                   "Split Scheme: Ring (unsectioned wall) / Bands / Posts (per-zone pieces). Outputs Glass, Wall " +
                   "(Ring), Header, Parapet, Sides and the resulting Opening Size per panel.",
                   "Facet", "  Panels")
        { }

        // ---- button-driven state (right-click on the component) ----
        internal enum SplitScheme { Ring, Bands, Posts }
        /// <summary>
        /// Saved and restored by Write and Read; a new component starts on Ring.
        /// </summary>
        private SplitScheme _scheme = SplitScheme.Ring;
        private bool _openingMode;            // Define=Opening: the opening itself is the truth, walls absorb

        internal void SetScheme(SplitScheme scheme)
        {
            // Choosing the scheme that is already active records no undo step and triggers no
            // recompute.
            if (_scheme == scheme) return;
            // The undo event is recorded before the field changes, so undo brings back the
            // previous scheme.
            RecordUndoEvent("Panel Opening Scheme");
            _scheme = scheme;
            ExpireSolution(true);
        }

        internal void SetOpeningMode(bool openingMode)
        {
            if (_openingMode == openingMode) return;
            RecordUndoEvent("Panel Opening Define Mode");
            _openingMode = openingMode;
            // The inputs are renamed before the solution expires, so the next solve reads them
            // under their new meaning.
            MatchDefineParams();
            ExpireSolution(true);
        }

        /// <summary>The 4 value inputs change MEANING with the define mode — rename (and drop a stale
        /// Alignment if switching back to Margins).</summary>
        private void MatchDefineParams()
        {
            var desired = _openingMode
                ? new[] { ("Sill", "Height of the wall band below the opening (= the parapet). Single value or per-panel tree."),
                          ("Opening Height", "The opening's height - a TRUE dimension; the header is what remains. Single value or per-panel tree."),
                          ("Opening Width", "The opening's width - a TRUE dimension; the side walls absorb each panel's width difference. Single value or per-panel tree."),
                          ("Alignment", "Where the opening sits in the panel: 0 = at the start side, 0.5 = centered, 1 = at the end side. Single value or per-panel tree.") }
                : new[] { ("Header", "Wall band height at the TOP of the panel. Single value or per-panel tree."),
                          ("Parapet", "Wall band height at the BOTTOM of the panel. Single value or per-panel tree."),
                          ("Side A", "Wall width on the START side (along the true direction). Single value or per-panel tree."),
                          ("Side B", "Wall width on the END side. Single value or per-panel tree.") };
            // Input 3 already carries the first name the mode expects, so the parameters already
            // match and nothing is rebuilt. This keeps any wires on those inputs intact.
            if (Params.Input.Count > 3 && Params.Input[3].Name == desired[0].Item1) return;
            // Removal runs from the end toward index 3, which keeps the remaining indices valid
            // and leaves Panels, BottomEdge and FlipDirection in place.
            for (int i = Params.Input.Count - 1; i >= 3; i--) Params.UnregisterInputParameter(Params.Input[i]);
            foreach (var (name, desc) in desired)
            {
                var p = new Param_Number { Name = name, NickName = name, Description = desc };
                // Tree access matches how SolveInstance reads these inputs with GetDataTree and
                // how ValueFor walks them.
                p.Access = GH_ParamAccess.tree;
                p.Optional = true;
                // An unwired Alignment input then still supplies 0.5, which centers the opening.
                if (name == "Alignment") p.SetPersistentData(0.5);
                Params.RegisterInputParam(p);
            }

            Params.OnParametersChanged();
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Panels", "Panels",
                "The panels, tree {surface; floor; panel} - vertical (poly)surfaces, planar, curved or kinked, rectangular in topology.",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter("BottomEdge", "BottomEdge",
                "Panel bottom edges, tree-matched to Panels (first curve per branch) - orients the development so the sides mean the same side facade-wide (with FlipDirection), and anchors the panel's base height.",
                GH_ParamAccess.tree);
            pManager.AddBooleanParameter("FlipDirection", "Flip",
                "Per-surface direction convention, tree {surface} (a single value applies to all): true = the bottom edges run against the facade's true direction.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Header", "Header",
                "Wall band height at the TOP of the panel. Single value or per-panel tree.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Parapet", "Parapet",
                "Wall band height at the BOTTOM of the panel. Single value or per-panel tree.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Side A", "Side A",
                "Wall width on the START side (along the true direction). Single value or per-panel tree.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Side B", "Side B",
                "Wall width on the END side. Single value or per-panel tree.",
                GH_ParamAccess.tree);
            // Only Panels is required. With the others empty, ValueFor returns its fallbacks and
            // FlipFor returns false.
            for (int i = 1; i <= 6; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Glass", "Glass", "The opening surface(s), on the panels' paths - empty where the margins consumed the whole panel.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Wall", "Wall", "Ring scheme: the unsectioned wall piece(s) (ring, U, L or band). Also carries panels that could not be processed or had no opening.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Header", "Header", "Bands/Posts schemes: the top wall piece(s), on the panels' paths.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Parapet", "Parapet", "Bands/Posts schemes: the bottom wall piece(s), on the panels' paths.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Sides", "Sides", "Bands/Posts schemes: the side wall pieces (both sides), on the panels' paths.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Opening Size", "Opening Size", "The RESULTING opening dimensions per panel: [width, height] on the panel's path - the answer to \"how wide did my glass end up\" in Margins mode (0,0 for solid panels).", GH_ParamAccess.tree);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);

            var define = Menu_AppendItem(menu, "Define");
            Menu_AppendItem(define.DropDown, "Margins (walls true)", (_, __) => SetOpeningMode(false), true, !_openingMode);
            Menu_AppendItem(define.DropDown, "Opening (window true)", (_, __) => SetOpeningMode(true), true, _openingMode);

            var scheme = Menu_AppendItem(menu, "Split Scheme");
            // SchemeNames must stay in the same order as SplitScheme, because index i is cast to
            // the enum here and the enum is used as an index in Read and in the Message.
            for (int i = 0; i < SchemeNames.Length; i++)
            {
                var s = (SplitScheme)i;
                Menu_AppendItem(scheme.DropDown, SchemeNames[i], (_, __) => SetScheme(s), true, _scheme == s);
            }
        }

        private static readonly string[] SchemeNames = { "Ring", "Bands", "Posts" };

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // If the base write fails, the component's own settings are not added.
            if (!base.Write(writer)) return false;
            writer.SetInt32("PanelOpeningScheme", (int)_scheme);
            writer.SetBoolean("PanelOpeningDefineOpening", _openingMode);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            int s = 0;
            reader.TryGetInt32("PanelOpeningScheme", ref s);
            // A missing key leaves s at 0 (Ring). A stored value outside 0–2 is clamped into
            // range, so the cast always yields a defined scheme.
            _scheme = (SplitScheme)Math.Max(0, Math.Min(s, SchemeNames.Length - 1));
            // Reset first so that a missing key reads as Margins and does not keep the current
            // mode.
            _openingMode = false;
            reader.TryGetBoolean("PanelOpeningDefineOpening", ref _openingMode);
            // The input list is brought into line with the stored mode before base.Read restores
            // the rest of the component's state.
            MatchDefineParams();
            return base.Read(reader);
        }

        /// <summary>Per-panel solve state: collected on the component side, processed in parallel on a
        /// private Brep copy (the input geometry is never mutated), read back on the component side.</summary>
        private sealed class PanelJob
        {
            /// <summary>
            /// The panel's own branch path, used to look up its values and as the branch its
            /// outputs are appended to.
            /// </summary>
            public GH_Path Path;
            public Brep Panel;
            public Curve BottomEdge;
            public bool Flip;
            public double V1, V2, V3, V4;     // the 4 value inputs (Margins: header/parapet/sideA/sideB; Opening: sill/height/width/alignment)
            /// <summary>
            /// Filled in place by PanelOpeningEngine.Build on a worker thread. If Build throws, it
            /// is cleared and refilled by the catch in SolveInstance.
            /// </summary>
            public readonly PanelOpeningEngine.Result Result = new PanelOpeningEngine.Result();
        }

        /// <summary>The input tree may be a single shared value or per-panel — the panel's path is
        /// walked up to the closest existing ancestor branch, so one value serves every panel
        /// regardless of how the tree is patterned.</summary>
        private static double ValueFor(GH_Structure<GH_Number> tree, GH_Path path, int itemIndex, double fallback)
        {
            // With no data on the input, the fallback is used: 0, or 0.5 for the fourth value in
            // Opening mode.
            if (tree == null || tree.IsEmpty) return fallback;
            // A tree holding exactly one number applies it to every panel, whatever its path.
            if (tree.DataCount == 1) return ((GH_Number)tree.AllData(true).OfType<GH_Number>().FirstOrDefault())?.Value ?? fallback;
            // CullElement drops the last index. For example, a panel on {0;1;2} tries {0;1;2},
            // then {0;1}, then {0}.
            for (GH_Path p = path; p.Length > 0; p = p.CullElement())
            {
                if (tree.PathExists(p))
                {
                    var b = tree.get_Branch(p);
                    // The item index is clamped to the branch. Panel 3 in a branch holding one
                    // value gets that value; panel 1 in a branch of five gets the second.
                    if (b.Count > 0) return ((GH_Number)(b[Math.Min(itemIndex, b.Count - 1)] as GH_Number))?.Value ?? fallback;
                }
                if (p.Length == 1) break; // {0} is always the last step to try — never cull past the tree root.
            }
            return fallback;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // Every input is read with tree access, so the first iteration processes all panels;
            // any later iteration would only repeat that work.
            if (DA.Iteration > 0) return;

            GH_Structure<GH_Brep> panelTree;
            if (!DA.GetDataTree(0, out panelTree) || panelTree == null) return;

            DA.GetDataTree(1, out GH_Structure<GH_Curve> bottomTree);
            GH_Structure<GH_Boolean> flips;
            DA.GetDataTree(2, out flips);

            GH_Structure<GH_Number> headerTree, parapetTree, sideATree, sideBTree;
            DA.GetDataTree(3, out headerTree);
            DA.GetDataTree(4, out parapetTree);
            DA.GetDataTree(5, out sideATree);
            DA.GetDataTree(6, out sideBTree);

            // Without an active Rhino document, the tolerance falls back to 0.001.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // A single flip value applies to every surface.
            bool? uniformFlip = null;
            if (flips != null && flips.DataCount == 1) uniformFlip = ((GH_Boolean)flips.AllData(true).OfType<GH_Boolean>().FirstOrDefault())?.Value;

            bool FlipFor(GH_Path path)
            {
                if (uniformFlip.HasValue) return uniformFlip.Value;
                if (flips == null || path.Indices.Length == 0) return false;
                // Only the panel path's first index (the surface) is used. A panel on {2;0;1}
                // reads the first boolean in branch {2}, and false if that branch is absent or
                // holds none.
                var probe = new GH_Path(path.Indices[0]);
                if (!flips.PathExists(probe)) return false;
                foreach (var t in flips.get_Branch(probe)) { if (t is GH_Boolean b) return b.Value; }
                return false;
            }

            var jobs = new List<PanelJob>();
            foreach (GH_Path path in panelTree.Paths)
            {
                var goos = panelTree.get_Branch(path);
                for (int i = 0; i < goos.Count; i++)
                {
                    // Null or non-brep items get no job, so they produce no output, although their
                    // branch still appears in every output tree.
                    Brep panel = (goos[i] as GH_Brep)?.Value;
                    if (panel == null) continue;
                    Curve bottom = null;
                    // The bottom edge comes from the branch with the same path. The first non-null
                    // curve is taken; with none, the engine receives null.
                    if (bottomTree != null && bottomTree.PathExists(path))
                        foreach (var c in bottomTree.get_Branch(path)) { if (c is GH_Curve gc && gc.Value != null) { bottom = gc.Value; break; } }

                    // Missing values resolve to 0 (the Alignment to 0.5 in Opening mode); negatives clamp to 0.
                    jobs.Add(new PanelJob
                    {
                        Path = path,
                        Panel = panel.DuplicateBrep(),
                        BottomEdge = bottom,
                        Flip = FlipFor(path),
                        V1 = Math.Max(0, ValueFor(headerTree, path, i, 0)),
                        V2 = Math.Max(0, ValueFor(parapetTree, path, i, 0)),
                        V3 = Math.Max(0, ValueFor(sideATree, path, i, 0)),
                        V4 = Math.Max(0, ValueFor(sideBTree, path, i, _openingMode ? 0.5 : 0)),
                    });
                }
            }
            // The mode and scheme are copied into locals, so every parallel job is built with the
            // same settings that this solve also reports in the Message.
            bool openingMode = _openingMode;
            var scheme = _scheme;
            // Each job owns its duplicated brep and its Result, so the workers share no mutable
            // state.
            Parallel.ForEach(jobs, job =>
            {
                try { PanelOpeningEngine.Build(job.Panel, job.BottomEdge, job.Flip, openingMode, job.V1, job.V2, job.V3, job.V4, scheme, tol, job.Result); }
                catch (Exception ex) { job.Result.Clear(); job.Result.Wall.Add(job.Panel); job.Result.Note = $"Panel opening failed: {ex.Message}"; }
            });

            var glassOut = new GH_Structure<GH_Brep>();
            var wallOut = new GH_Structure<GH_Brep>();
            var headerOut = new GH_Structure<GH_Brep>();
            var parapetOut = new GH_Structure<GH_Brep>();
            var sidesOut = new GH_Structure<GH_Brep>();
            var sizeOut = new GH_Structure<GH_Number>();
            // Every input path is created in each output tree, so the outputs keep the panel
            // tree's branch structure even where a branch receives nothing.
            foreach (GH_Path path in panelTree.Paths)
            {
                glassOut.EnsurePath(path); wallOut.EnsurePath(path);
                headerOut.EnsurePath(path); parapetOut.EnsurePath(path); sidesOut.EnsurePath(path); sizeOut.EnsurePath(path);
            }

            var notes = new HashSet<string>();
            // The jobs list was filled sequentially in panel-tree order, so the outputs follow
            // that order whatever order the parallel work finished in.
            foreach (var job in jobs)
            {
                var res = job.Result;
                foreach (var b in res.Glass) glassOut.Append(new GH_Brep(b), job.Path);
                foreach (var b in res.Wall) wallOut.Append(new GH_Brep(b), job.Path);
                foreach (var b in res.Header) headerOut.Append(new GH_Brep(b), job.Path);
                foreach (var b in res.Parapet) parapetOut.Append(new GH_Brep(b), job.Path);
                foreach (var b in res.Sides) sidesOut.Append(new GH_Brep(b), job.Path);
                // The resulting opening size per panel (0,0 for a panel with no glass).
                sizeOut.Append(new GH_Number(res.OpeningWidth), job.Path);
                // Each panel appends two numbers, width then height. A branch holding several
                // panels therefore carries width/height pairs in sequence.
                sizeOut.Append(new GH_Number(res.OpeningHeight), job.Path);
                // The HashSet reports identical notes from many panels only once.
                if (res.Note != null) notes.Add(res.Note);
            }
            foreach (var n in notes) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, n);

            OpeningSizeSummary = SizeSummary(jobs.Select(j => (j.Result.OpeningWidth, j.Result.OpeningHeight)).ToList());
            // Shows the active scheme and define mode beneath the component, for example "Bands ·
            // Opening".
            Message = $"{SchemeNames[(int)_scheme]} · {(openingMode ? "Opening" : "Margins")}";

            DA.SetDataTree(0, glassOut);
            DA.SetDataTree(1, wallOut);
            DA.SetDataTree(2, headerOut);
            DA.SetDataTree(3, parapetOut);
            DA.SetDataTree(4, sidesOut);
            DA.SetDataTree(5, sizeOut);
        }
    }
}
