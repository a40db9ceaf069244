/*
 * Builds facade fin solids in Grasshopper by re-basing one stored cross-section onto many
 * baseplanes and extruding it. It also hosts the floating Rhino viewport where that cross-section
 * is drawn. SolveInstance flattens the plane, curve and factor trees into FinItem records and
 * clusters them by height and then by factor. It then emits either one solid per class plus
 * block-instancing planes, or one solid per fin. BeginEdit opens the stage by locking the
 * document, seeding the stored profile as curves and hooking a display conduit, a mouse callback
 * and idle and add-object handlers. Preview, Confirm and Cancel go through TryCaptureProfile and
 * EndStage, and EndStage must run to reverse every change the stage made.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Vertical-element profile slot: you draw (or re-pose) a section on a dedicated fin baseplane and
    /// every fin of the facade is that section extruded along its own basecurve height. One drawn profile
    /// is reused across all fins; fins sharing height and length factor form one block class.
    ///
    /// Baseplane convention: the baseplane's X axis points OUTWARD from the facade and its Y axis runs
    /// along the facade. The profile is stored in world XY and re-based onto each fin's plane; the
    /// LengthFactor stretches the whole profile along the plane X.
    /// </summary>
    [Guid("B7E3F8A2-6D41-4C95-8F2E-A19C5D7B3E60")]
    public class ProfileFinComponent : FacadeComponentBase
    {
        // Profile editor colors.
        private static readonly Color HelperColor = Color.FromArgb(0, 120, 255);
        private static readonly Color AxisGhostColor = Color.FromArgb(240, 245, 252);
        /// <summary>
        /// SeedColor also works as a tag. TryCaptureProfile picks up every curve whose object color
        /// matches this ARGB exactly, and OnStageIdle restyles newly drawn curves to it, so drawn
        /// curves and seeds are found without being selected.
        /// </summary>
        private static readonly Color SeedColor = Color.FromArgb(255, 100, 0);

        /// <summary>
        /// Static, so one value is shared by every Profile Fin component. BeginEdit discards it and
        /// computes a centered square when it is narrower than 300 or shorter than 200 pixels,
        /// which includes the empty starting value.
        /// </summary>
        private static Rectangle _lastStageRect = Rectangle.Empty; // restored across Edit Profile sessions — keeps the editor where you left it

        // The stored profile (world XY cross-section). Empty = no solids are built.
        private readonly List<Curve> _profile = new List<Curve>();
        /// <summary>
        /// When true, EffectiveProfileCurves adds the profile's reflection across the plane X axis
        /// (Y negated) before extrusion. Write and Read persist it, and CancelEdit restores it from
        /// _mirrorBackup.
        /// </summary>
        private bool _mirror;
        /// <summary>
        /// Baseplane of the representative fin from the last solve. BeginEdit refuses to start
        /// while it is invalid, so at least one solve with a valid plane must run before editing.
        /// </summary>
        private Plane _lastPlane = Plane.WorldXY;
        private double _stageDir = 1.0; // extrusion side of the last-solved representative fin — the stage flips the view to match
        /// <summary>
        /// Copy of _lastPlane taken when BeginEdit runs, so solves during the session cannot move
        /// the plane being drawn on. Capture falls back to world XY while it is Unset.
        /// </summary>
        private Plane _sketchPlane = Plane.Unset;
        /// <summary>
        /// Key spacing used by Cluster, tolerance for the "factor equals 1" test, and fallback
        /// model tolerance when no Rhino document is active.
        /// </summary>
        private const double GroupTolerance = 0.001;

        /// <summary>
        /// Win32 calls used only to find, move and measure the top-level frame window of the
        /// floating stage view.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hwnd, out Win32Rect rect);

        /// <summary>
        /// Arguments are name, nickname, description, then the ribbon category and subcategory
        /// under which Grasshopper lists the component.
        /// </summary>
        public ProfileFinComponent()
            : base("Profile Fin", "Profile Fin",
                "A fin profile slot: draw the section on the fin baseplane (X = outward, staged pointing up) " +
                "and every fin is extruded along its basecurve height. Repeating detection is built in: one " +
                "solid per height class at its original tree position, plus an InstancePlanes tree (block " +
                "name + all placement planes per class) for block instancing. Blocks false switches to the " +
                "per-object workflow: every fin comes out as its own solid.",
                "Facet", "  Profiles")
        { }

        /// <summary>
        /// Must equal the Guid attribute on the class, because Grasshopper uses this id to match
        /// saved components back to this type.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B7E3F8A2-6D41-4C95-8F2E-A19C5D7B3E60");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => FacetComponentIcons.Get("ProfileFin");

        // ---------------------------------------------------------------- Parameters

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The BasePlanes tree sets the output topology: every path and item index here gets
            // one slot in Fins and one branch in InstancePlanes.
            pManager.AddPlaneParameter("BasePlanes", "BasePlanes",
                "Fin baseplanes, one per fin (item-matched to Fin Curve): X points OUTWARD from the facade, " +
                "Y along the facade - the drawn profile is stored once and re-based onto every fin.",
                GH_ParamAccess.tree);
            // Only the chord between the curve's end points is used, so the shape between the ends
            // never affects the fin.
            pManager.AddCurveParameter("Fin Curve", "Fin Curve",
                "Fin basecurves, tree-matched to BasePlanes item by item: the VERTICAL axis of each fin - " +
                "its chord length is the extrusion height, its lean along the baseplane's +/-Z picks the " +
                "extrusion side. Assumed parallel to the baseplane Z (warned when noticeably off).",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("LengthFactor", "LengthFactor",
                "Optional per-fin scale along the baseplane X axis (outward, from the baseplane origin), " +
                "tree-matched to BasePlanes item by item - a single value applies to every fin. " +
                "1 = profile as drawn, 1.5 = stretched 1.5x outward. Joins the block-class key: different " +
                "factors become different blocks. Unwired: 1 for all.",
                GH_ParamAccess.tree);
            // Input 2 may be left unwired, in which case no factor branch is found and
            // SolveInstance gives every fin a factor of 1.
            pManager[2].Optional = true;
            // Read with item access, so only the first Blocks value reaches the single solve pass.
            pManager.AddBooleanParameter("Blocks", "Blocks",
                "True (default): block-instancing preparation - ONE solid per height/factor class at the " +
                "representative's position (rest null), InstancePlanes filled for block baking. " +
                "False: EVERY fin comes out as its own solid at its own position (the per-object workflow, " +
                "e.g. individual fin colors) and InstancePlanes stays empty.",
                GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Fins", "Fins",
                "Blocks true: input topology with ONE extruded solid per class (height + length factor) at " +
                "the representative's original position, every other slot null. Blocks false: EVERY slot " +
                "carries its own solid. Empty until a profile is drawn via Edit Profile.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter("InstancePlanes", "InstancePlanes",
                "Block instancing data, source paths retained: on each representative's original path, " +
                "item 0 = the class's STABLE, UNIQUE block name (\"Facade-Fin H.HH #N\") and items 1+ = " +
                "every class member's baseplane (the plane count is the instance count); every other " +
                "branch stays empty.",
                GH_ParamAccess.tree);
            // Hides the preview of InstancePlanes, whose branches hold a block name string plus
            // planes.
            if (pManager[1] is IGH_PreviewObject ip) ip.Hidden = true;
        }

        public override void CreateAttributes()
        {
            m_attributes = new ProfileFinAttributes(this);
        }

        // ---------------------------------------------------------------- Solve

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // Every input except Blocks is read as a whole tree, so the first iteration handles
            // all fins, and any later iteration returns at once without touching the outputs.
            if (DA.Iteration > 0) return;

            DA.GetDataTree(0, out GH_Structure<GH_Plane> planeTree);
            DA.GetDataTree(1, out GH_Structure<GH_Curve> curveTree);
            DA.GetDataTree(2, out GH_Structure<GH_Number> factorTree);
            bool blocks = true;
            DA.GetData(3, ref blocks);

            // A factor tree holding exactly one value, on any path, applies to every fin. For
            // example, a single 1.5 stretches all fins, and otherwise factors are matched item by
            // item below.
            double? uniformFactor = null;
            if (factorTree != null && factorTree.DataCount == 1)
                uniformFactor = factorTree.AllData(true).OfType<GH_Number>().FirstOrDefault()?.Value;

            // Uses the document's absolute tolerance for the zero-length test, planar surfaces,
            // unions and merges, and falls back to GroupTolerance when no document is open.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? GroupTolerance;

            var fins = new GH_Structure<GH_Brep>();
            var instance = new GH_Structure<IGH_Goo>();

            // Input topology is the output topology, all null.
            if (planeTree != null)
                foreach (var path in planeTree.Paths)
                {
                    // Each output branch starts with one null slot per plane item, so solids can
                    // later be written at their source path and index. InstancePlanes branches are
                    // created empty and only gain items where a class representative sits.
                    int n = planeTree.get_Branch(path).Count;
                    fins.EnsurePath(path);
                    instance.EnsurePath(path);
                    for (int i = 0; i < n; i++) fins.Append(null, path);
                }

            // Flatten the (tree-matched by item) inputs into fin items.
            var items = new List<FinItem>();
            // Counters for skipped or corrected items. Each is reported once as a warning after
            // the loop instead of once per fin.
            int invalidCurves = 0, degenerateCurves = 0, skewed = 0, badFactors = 0;
            // First valid plane seen in any branch. It is kept even when every fin is later
            // skipped, so the stage can still open on a real plane.
            Plane representativePlane = Plane.Unset;
            foreach (var path in planeTree?.Paths ?? Enumerable.Empty<GH_Path>())
            {
                var planes = planeTree.get_Branch(path);
                // Curves and factors are looked up on the same path as the planes. A missing curve
                // branch makes every fin on that path count as having no basecurve.
                var curves = curveTree != null && curveTree.PathExists(path) ? curveTree.get_Branch(path) : null;
                var factors = uniformFactor.HasValue || factorTree == null || !factorTree.PathExists(path)
                    ? null : factorTree.get_Branch(path);
                for (int i = 0; i < planes.Count; i++)
                {
                    var plane = (planes[i] as GH_Plane)?.Value ?? Plane.Unset;
                    // Invalid or null planes are dropped silently and are not counted in any
                    // warning.
                    if (!plane.IsValid) continue;
                    if (!representativePlane.IsValid) representativePlane = plane;

                    Curve curve = curves != null && i < curves.Count ? (curves[i] as GH_Curve)?.Value : null;
                    if (curve == null) { invalidCurves++; continue; }
                    // Height is the straight distance between the curve's end points. For example,
                    // ends at (0,0,0) and (0,0,3) give a height of 3, whatever the curve's shape
                    // in between.
                    var chord = curve.PointAtEnd - curve.PointAtStart;
                    double height = chord.Length;
                    if (height <= tol) { degenerateCurves++; continue; }

                    // Dot product of the unit chord with the plane Z. A curve along +Z gives 1 and
                    // one along -Z gives -1. Below 0.996 in magnitude, which is a lean of roughly
                    // 5 degrees, the fin still builds but is counted as skewed.
                    double sign = chord / height * plane.ZAxis;
                    if (Math.Abs(sign) < 0.996) skewed++;

                    // The uniform factor wins. Otherwise the item at the same index in the
                    // matching factor branch is used, and a missing branch, index or null value
                    // falls back to 1.
                    double factor = uniformFactor
                        ?? (factors != null && i < factors.Count ? (factors[i] as GH_Number)?.Value ?? 1.0 : 1.0);
                    // NaN, zero or negative factors are counted and replaced by 1, so BuildFin
                    // never gets a collapsing or mirroring scale.
                    if (double.IsNaN(factor) || factor <= 0.0) { badFactors++; factor = 1.0; }

                    // Sign is reduced to +1 or -1, and a chord exactly perpendicular to the plane
                    // Z (dot 0) counts as +1.
                    items.Add(new FinItem { Path = path, Index = i, Plane = plane, Height = height, Factor = factor, Sign = sign >= 0.0 ? 1.0 : -1.0 });
                }
            }

            if (invalidCurves > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"{invalidCurves} fin(s) have no matching basecurve (Fin Curve must tree-match BasePlanes item by item) - skipped.");
            if (degenerateCurves > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"{degenerateCurves} basecurve(s) are zero-length - those fins are skipped.");
            if (skewed > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"{skewed} basecurve(s) lean more than ~5 deg off the baseplane's Z axis - heights use the chord length and fins still extrude along the plane Z.");
            if (badFactors > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"{badFactors} LengthFactor value(s) are zero, negative or NaN - treated as 1.");

            // Block classes: height, then factor within.
            var groups = items.Count == 0
                ? new List<List<FinItem>>()
                : Cluster(Cluster(new List<List<FinItem>> { items }, it => it.Height), it => it.Factor).ToList();

            // Representative: factor-1 classes win, then the most populous class, then the tallest class.
            List<FinItem> representative = null;
            // Tracks whether the current representative class has factor 1, so the first
            // comparison below can prefer such classes.
            bool representativeIsStandard = false;
            foreach (var group in groups)
            {
                bool standard = Math.Abs(group[0].Factor - 1.0) <= GroupTolerance;
                // Comparison order: a factor-1 class beats any other, then the larger member count
                // wins, then the taller class wins. For example, a factor-1 class of 4 beats a
                // factor-1.5 class of 10, and two factor-1 classes of 6 go to the taller one. A
                // full tie keeps the earlier group.
                bool wins = representative == null
                    || (standard != representativeIsStandard
                        ? standard
                        : group.Count != representative.Count
                            ? group.Count > representative.Count
                            : group[0].Height > representative[0].Height);
                if (wins)
                { representative = group; representativeIsStandard = standard; }
            }
            if (representative != null)
            {
                // These two values feed BeginEdit: the stage opens on this fin's baseplane and
                // looks from its extrusion side.
                _lastPlane = representative[0].Plane;
                _stageDir = representative[0].Sign > 0.0 ? 1.0 : -1.0;
            }
            else if (representativePlane.IsValid)
            {
                _lastPlane = representativePlane; // inputs don't match - still open the stage on a real plane
                _stageDir = 1.0;
            }

            // A set, so an extrusion failure repeated across many classes is reported only once.
            var notes = new HashSet<string>();
            // Built once per solve from the stored profile and the mirror flag, then shared by
            // every class.
            var profileCurves = EffectiveProfileCurves(tol, notes);
            int blockIndex = 0;
            foreach (var group in groups)
            {
                var rep = group[0];
                if (blocks)
                {
                    // The representative is the first item of the cluster, and its height names
                    // the block, e.g. "Facade-Fin 3.00 #1". The number counts classes in cluster
                    // order, which is ascending height and then ascending factor.
                    string blockName = $"Facade-Fin {rep.Height:0.00} #{++blockIndex}";
                    instance.Append(new GH_String(blockName), rep.Path);
                    // Items 1 and up are the baseplanes of all class members, the representative
                    // included, so the plane count equals the number of instances.
                    foreach (var it in group) instance.Append(new GH_Plane(it.Plane), rep.Path);
                }
                if (profileCurves.Count > 0)
                {
                    // One solid per class at the representative's plane. In block mode the other
                    // members' slots stay null.
                    var fin = BuildFin(profileCurves, rep.Plane, rep.Height, rep.Sign, rep.Factor, tol);
                    if (fin == null)
                        notes.Add("A fin extrusion failed - check that the profile forms clean closed planar regions.");
                    else if (blocks)
                        fins.get_Branch(rep.Path)[rep.Index] = new GH_Brep(fin);
                    else
                        foreach (var it in group)
                        {
                            // Members extruding the same way copy the representative solid and
                            // move it plane-to-plane, because height and factor are shared within
                            // a class. A member whose sign differs is rebuilt, since a
                            // plane-to-plane move cannot turn an extrusion along +Z into one along
                            // -Z.
                            var piece = it == rep ? fin
                                : it.Sign == rep.Sign ? (Brep)fin.DuplicateBrep()
                                : BuildFin(profileCurves, it.Plane, it.Height, it.Sign, it.Factor, tol);
                            if (piece == null)
                            {
                                notes.Add("A fin extrusion failed - check that the profile forms clean closed planar regions.");
                                continue;
                            }
                            // Only copies are moved: the representative keeps its solid, and
                            // rebuilt opposite-sign fins are already built at their own plane.
                            if (it != rep && it.Sign == rep.Sign) piece.Transform(Transform.PlaneToPlane(rep.Plane, it.Plane));
                            fins.get_Branch(it.Path)[it.Index] = new GH_Brep(piece);
                        }
                }
            }
            foreach (var note in notes)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, note);
            // Grouping and InstancePlanes are still produced with no profile, so block classes can
            // be checked before drawing.
            if (profileCurves.Count == 0 && items.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "No profile set - click Edit Profile and draw one (it is stored in the script file). Grouping outputs are live already.");

            DA.SetDataTree(0, fins);
            DA.SetDataTree(1, instance);
            // Keeps the canvas label in step with the stage when a solve runs during an open edit
            // session.
            Message = IsEditing ? "EDITING" : null;
        }

        /// <summary>Stored profile plus (when mirroring) its mirror across the X axis (Y flipped).</summary>
        private List<Curve> EffectiveProfileCurves(double tol, HashSet<string> notes)
        {
            var result = new List<Curve>();
            // The mirror plane contains world X and Z, so the reflection negates Y: a profile
            // point (2, 0.5) gets a twin at (2, -0.5).
            var mirror = Transform.Mirror(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis));
            // End-snapping tolerance for half profiles. For example, a model tolerance of 0.01
            // gives 0.2, and the floor is GroupTolerance.
            double axisTol = Math.Max(tol * 20.0, GroupTolerance);

            foreach (var source in _profile)
            {
                // Works on duplicates, so the stored _profile never changes here.
                var curve = source.DuplicateCurve();
                if (curve.IsClosed)
                {
                    if (_mirror)
                    {
                        var other = curve.DuplicateCurve();
                        other.Transform(mirror);
                        // A closed curve is united with its mirror. If the union fails, both loops
                        // are kept as separate curves and CreatePlanarBreps must cope with their
                        // overlap.
                        var merged = Curve.CreateBooleanUnion(new[] { curve, other }, tol);
                        if (merged != null && merged.Length > 0) result.AddRange(merged);
                        else { result.Add(curve); result.Add(other); }
                    }
                    else result.Add(curve);
                }
                else if (_mirror)
                {
                    // Half profile: ends land on the dashed axis (Y ~ 0) - pin them exactly, mirror, join.
                    var nurbs = curve.ToNurbsCurve();
                    if (nurbs != null)
                    {
                        var a = nurbs.PointAtStart;
                        var b = nurbs.PointAtEnd;
                        // Any end within axisTol of the axis is moved exactly onto Y = 0, with Z
                        // also set to 0, so the end and its mirrored twin coincide. For example,
                        // an end at (3, 0.05) becomes (3, 0).
                        if (Math.Abs(a.Y) <= axisTol) nurbs.SetStartPoint(new Point3d(a.X, 0, 0));
                        if (Math.Abs(b.Y) <= axisTol) nurbs.SetEndPoint(new Point3d(b.X, 0, 0));
                        curve = nurbs;
                    }
                    var other = curve.DuplicateCurve();
                    other.Transform(mirror);
                    // The half and its mirror must join into exactly one closed curve, otherwise
                    // the curve is dropped with a note.
                    var joined = Curve.JoinCurves(new[] { curve, other }, Math.Max(tol, axisTol));
                    if (joined != null && joined.Length == 1 && joined[0].IsClosed)
                        result.Add(joined[0]);
                    else
                        notes.Add("Open profile curve(s) could not be closed by mirroring - both ends must land on the dashed axis.");
                }
                else
                    notes.Add("Open profile curve(s) ignored - close them, or draw a half profile ending on the dashed axis and turn Mirror (M) on.");
            }
            return result;
        }

        /// <summary>Profile re-based onto the fin baseplane (length factor stretches along the plane X
        /// first), extruded one height along the sign-chosen plane Z.</summary>
        private static Brep BuildFin(List<Curve> profile, Plane plane, double height, double sign, double factor, double tol)
        {
            // The transform scales first along world X and then maps world XY onto the fin plane.
            // For example, a profile point (2, 0.5) with factor 1.5 becomes (3, 0.5) and lands at
            // origin + 3·X + 0.5·Y.
            var oriented = new List<Curve>();
            var baseXform = Transform.PlaneToPlane(Plane.WorldXY, plane);
            if (Math.Abs(factor - 1.0) > 1e-12)
                baseXform = baseXform * Transform.Scale(Plane.WorldXY, factor, 1.0, 1.0);
            foreach (var p in profile)
            {
                var c = p.DuplicateCurve();
                c.Transform(baseXform);
                oriented.Add(c);
            }
            // Turns the closed curves into planar faces, and a curve nested in another becomes a
            // hole. If no face comes out, the fin fails and the caller adds a note.
            var roots = Brep.CreatePlanarBreps(oriented, tol);
            if (roots == null || roots.Length == 0)
                return null;

            // The fin always grows along the plane Z, flipped by the sign, and the tilt of the
            // basecurve is ignored.
            var dir = plane.ZAxis * (sign >= 0.0 ? 1.0 : -1.0);
            var path = new LineCurve(plane.Origin, plane.Origin + dir * height);
            var parts = new List<Brep>();
            foreach (var root in roots)
                foreach (var face in root.Faces)
                {
                    // Each face is extruded along the straight path with capping on, so every part
                    // is a closed solid.
                    var extrusion = face.CreateExtrusion(path, true);
                    if (extrusion != null) parts.Add(extrusion);
                }
            if (parts.Count == 0) return null;
            if (parts.Count == 1) return parts[0];
            // Several faces are merged into one Brep. If the merge returns null, only the first
            // part is returned.
            return Brep.MergeBreps(parts, tol) ?? parts[0];
        }

        // ---------------------------------------------------------------- Profile stage

        private RhinoView _stageView;
        /// <summary>
        /// The display mode is looked up by this name first, so the mode is copied once and then
        /// reused in every later session.
        /// </summary>
        private const string StageDisplayModeName = "Facet Profile";

        /// <summary>
        /// Returns the stage display mode, copying the built-in Shaded mode with a plain white
        /// background the first time. It returns null on any failure, and the view then keeps its
        /// default mode.
        /// </summary>
        private static DisplayModeDescription EnsureStageDisplayMode()
        {
            try
            {
                var existing = DisplayModeDescription.FindByName(StageDisplayModeName);
                if (existing != null) return existing;

                var shaded = DisplayModeDescription.FindByName("Shaded");
                if (shaded == null) return null;

                var copied = DisplayModeDescription.GetDisplayMode(
                    DisplayModeDescription.CopyDisplayMode(shaded.Id, StageDisplayModeName));
                if (copied == null) return null;

                copied.DisplayAttributes.FillMode = DisplayPipelineAttributes.FrameBufferFillMode.SolidColor;
                copied.DisplayAttributes.SetFill(Color.White);
                DisplayModeDescription.UpdateDisplayMode(copied);
                return copied;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// GA_ROOT gives the top-level frame around the floating view, and SetWindowPos moves and
        /// resizes that frame to rect in screen pixels. Failures are ignored.
        /// </summary>
        private static void PositionStageWindow(RhinoView view, Rectangle rect)
        {
            try
            {
                const uint GA_ROOT = 2, SWP_SHOWWINDOW = 0x40;
                var frame = GetAncestor(view.Handle, GA_ROOT);
                if (frame != IntPtr.Zero)
                    SetWindowPos(frame, IntPtr.Zero, rect.X, rect.Y, rect.Width, rect.Height, SWP_SHOWWINDOW);
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// _suppressAdds stops OnStageObjectAdded from queuing the stage's own seeds and helpers.
        /// _projectSnapChanged is true only when the stage switched project-to-CPlane on, so
        /// EndStage restores the saved value only in that case.
        /// </summary>
        bool _addsHooked, _suppressAdds, _savedProjectSnap, _projectSnapChanged;
        /// <summary>
        /// Deep copy of the profile and mirror flag taken at BeginEdit, which CancelEdit restores.
        /// </summary>
        List<Curve> _profileBackup;
        bool _mirrorBackup;
        /// <summary>
        /// True after Preview has written a captured profile into _profile. CancelEdit then
        /// restores the backup and recomputes.
        /// </summary>
        bool _appliedDuringStage;
        FinStageConduit _frameConduit;
        FinStageMouseCallback _mouse;
        bool _idleHooked;
        /// <summary>
        /// Document ids the session created or changed. EndStage deletes seeds, helpers and
        /// restyled drawn curves, and unlocks the objects the stage locked.
        /// </summary>
        readonly List<Guid> _seedIds = new List<Guid>();
        readonly List<Guid> _helperIds = new List<Guid>();
        readonly List<Guid> _lockedByStage = new List<Guid>();
        readonly List<Guid> _sessionDrawnIds = new List<Guid>();
        readonly List<Guid> _pendingStyleIds = new List<Guid>();
        /// <summary>
        /// Depth of the visible slab in front of the sketch plane. It also sets the plane-distance
        /// tolerance for capture and drawn-object tracking (1.5 for the default 1.0).
        /// </summary>
        double _cutOffset = 1.0;

        internal bool MirrorOn => _mirror;
        internal bool HasProfile => _profile.Count > 0;

        /// <summary>
        /// Records undo before flipping. While editing, only the stage and canvas redraw, and the
        /// solids follow on Preview or Confirm. Outside a session the solution recomputes at once.
        /// </summary>
        internal void ToggleMirror()
        {
            RecordUndoEvent("Toggle Fin Mirror");
            _mirror = !_mirror;
            if (IsEditing) { _stageView?.Redraw(); Instances.RedrawCanvas(); }
            else ExpireSolution(true);
        }

        internal bool IsEditing => _stageView != null;

        /// <summary>
        /// Opens the profile stage. Every later exit must go through EndStage, via Confirm, Cancel
        /// or the idle check, to unhook the handlers, delete helper objects and unlock the
        /// document.
        /// </summary>
        internal void BeginEdit()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            if (!_lastPlane.IsValid)
            {
                RhinoApp.WriteLine("Facet: no valid plane on the Planes input yet - cannot start the fin profile edit.");
                return;
            }

            // Deep copy, so stage edits written by Preview can be undone by Cancel.
            _profileBackup = _profile.ConvertAll(c => c.DuplicateCurve());
            _mirrorBackup = _mirror;
            _appliedDuringStage = false;
            doc.Objects.UnselectAll();

            _sketchPlane = _lastPlane;
            // Extrusion direction of the representative fin. The cut plane and clipping use it, so
            // the slab lies on the side the solid grows.
            var dir = _sketchPlane.ZAxis * (_stageDir >= 0 ? 1.0 : -1.0);
            // Length of the dashed axis guide: at least 1.5 × the cut offset (or 1), grown to 115%
            // of the profile's largest X. For example, a profile reaching X = 4 gives 4.6.
            double reach = Math.Max(Math.Abs(_cutOffset) * 1.5, 1.0);
            foreach (var c in _profile)
                reach = Math.Max(reach, c.GetBoundingBox(false).Max.X * 1.15);

            _frameConduit = new FinStageConduit();
            // The cut plane is the sketch plane shifted _cutOffset along the extrusion direction,
            // and the conduit bounds the drawing between these two planes.
            var cut = new Plane(_sketchPlane);
            cut.Origin = _sketchPlane.Origin + dir * _cutOffset;
            _frameConduit.CutPlane = cut;
            _frameConduit.BasePlane = _sketchPlane;
            _frameConduit.ClipDir = dir;
            _frameConduit.SketchPlane = _sketchPlane;
            _frameConduit.StripDepth = Math.Abs(_cutOffset);
            _frameConduit.Owner = this;
            _frameConduit.CenterDot = _sketchPlane.Origin;
            _frameConduit.AxisLine = new Line(_sketchPlane.Origin, _sketchPlane.Origin + _sketchPlane.XAxis * reach);
            _frameConduit.HasAxisData = true;
            // The mirror across the plane through the origin with normal Y is the sketch-plane
            // form of the Y-negating mirror in EffectiveProfileCurves.
            _frameConduit.MirrorXform = Transform.Mirror(_sketchPlane.Origin, _sketchPlane.YAxis);
            _frameConduit.HasMirrorData = true;
            _frameConduit.Enabled = true;

            _mouse = new FinStageMouseCallback { Owner = this };
            _mouse.Enabled = true;

            // For example, a 1920×1080 main window gives 55% of 1080 = 594, which lies within the
            // 480..900 clamp, so a 594-pixel square is centered on the window.
            var rect = _lastStageRect;
            if (rect.Width < 300 || rect.Height < 200)
            {
                rect = new Rectangle(120, 120, 700, 700);
                try
                {
                    var mw = Rhino.UI.RhinoEtoApp.MainWindow;
                    if (mw != null)
                    {
                        var b = mw.Bounds;
                        int s = Math.Min(b.Width, b.Height) * 55 / 100;
                        s = Math.Max(480, Math.Min(s, 900));
                        rect = new Rectangle(b.X + (b.Width - s) / 2, b.Y + (b.Height - s) / 2, s, s);
                    }
                }
                catch { /* keep default */ }
            }
            RhinoView view = null;
            try
            {
                // The view is created, then made floating and moved to rect. Any exception leaves
                // view null and is handled by the failure branch.
                view = doc.Views.Add("Facet Fin Profile", DefinedViewportProjection.Top, rect, false);
                if (view != null)
                {
                    view.Floating = true;
                    PositionStageWindow(view, rect);
                }
            }
            catch { /* handled below */ }
            // No view means no session: the conduit and mouse callback are disabled again, and
            // nothing was locked or added yet.
            if (view == null)
            {
                _frameConduit.Enabled = false;
                _frameConduit = null;
                _mouse.Enabled = false;
                _mouse = null;
                RhinoApp.WriteLine("Facet: could not open the \"Facet Fin Profile\" editor viewport - profile edit not started.");
                return;
            }
            _stageView = view;

            try
            {
                // Project-to-CPlane is forced on so snaps land on the sketch plane. It is recorded
                // as changed only if it was off.
                _savedProjectSnap = Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane;
                _projectSnapChanged = !_savedProjectSnap;
                Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane = true;
            }
            catch { _projectSnapChanged = false; }

            // Stage view is locked onto the sketch plane: X axis up (outward = up).
            var up = _sketchPlane.XAxis;
            // The view lies in the sketch plane with the plane X pointing up on screen. Screen X ×
            // screen Y works out to the extrusion direction, so the view looks at the profile from
            // the side the fin grows.
            var dirRef = _stageDir >= 0 ? -_sketchPlane.YAxis : _sketchPlane.YAxis;
            _stageView.ActiveViewport.SetToPlanView(_sketchPlane.Origin, dirRef, up, true);
            try { _stageView.ActiveViewport.SetConstructionPlane(new ConstructionPlane { Plane = _sketchPlane }); }
            catch { /* best-effort */ }
            try
            {
                var vp = _stageView.ActiveViewport;
                vp.ConstructionGridVisible = false;
                vp.ConstructionAxesVisible = false;
                vp.WorldAxesVisible = false; // our dashed guide line shows the mirror plane
                var disp = EnsureStageDisplayMode();
                if (disp != null) vp.DisplayMode = disp;
            }
            catch { /* best-effort */ }

            // Every object not already locked is locked and remembered, so EndStage unlocks only
            // those and leaves locks the user set.
            _lockedByStage.Clear();
            try
            {
                foreach (var obj in doc.Objects)
                    if (!obj.IsLocked) _lockedByStage.Add(obj.Id);
                foreach (var id in _lockedByStage) doc.Objects.Lock(id, true);
            }
            catch { /* best-effort */ }

            _seedIds.Clear();
            var seedAttrs = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = SeedColor, DisplayOrder = 1000 };
            // Stored profile curves are in world XY, so each is mapped onto the sketch plane,
            // added in SeedColor and pre-selected.
            var toSketch = Transform.PlaneToPlane(Plane.WorldXY, _sketchPlane);
            var profileBox = BoundingBox.Empty;
            // Suppresses the add-object handler for seeds and helpers. This must be reset before
            // the handler is hooked further down.
            _suppressAdds = true;
            foreach (var c in _profile)
            {
                var placed = c.DuplicateCurve();
                placed.Transform(toSketch);
                var id = doc.Objects.AddCurve(placed, seedAttrs);
                if (id != Guid.Empty)
                {
                    _seedIds.Add(id);
                    doc.Objects.Select(id);
                }
                profileBox.Union(placed.GetBoundingBox(false));
            }

            _helperIds.Clear();
            // Origin marker (blue dot) — the center-of-work-plane cue.
            var helperAttrs = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = HelperColor, DisplayOrder = 900 };
            var originId = doc.Objects.AddPoint(_sketchPlane.Origin, helperAttrs);
            if (originId != Guid.Empty) _helperIds.Add(originId);
            // Dashed guide along the outward axis (+X) — the mirror plane marker.
            var axisGuideAttrs = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = AxisGhostColor, DisplayOrder = 800 };
            // The axis guide is a real document line so snaps can find it. The conduit skips its
            // id in the nearby scan.
            var axisGuideId = doc.Objects.AddLine(_frameConduit.AxisLine, axisGuideAttrs);
            if (axisGuideId != Guid.Empty)
            {
                _helperIds.Add(axisGuideId);
                _frameConduit.AxisGuideId = axisGuideId; // display-only even if it sits within the gather reach
            }
            _suppressAdds = false;

            _frameConduit.ViewportId = _stageView.ActiveViewport.Id;
            // The zoom box covers the origin, the axis tip, any seeds and a band of ±0.6 reach
            // across the plane Y. It is then inflated by 6% of its diagonal, at least 0.2.
            var framing = new BoundingBox(new[] { _sketchPlane.Origin, _frameConduit.AxisLine.To });
            if (profileBox.IsValid) framing.Union(profileBox);
            framing.Union(_sketchPlane.PointAt(-reach * 0.25, -reach * 0.6));
            framing.Union(_sketchPlane.PointAt(reach * 0.25, reach * 0.6));
            framing.Inflate(Math.Max(framing.Diagonal.Length * 0.06, 0.2));
            _stageView.ActiveViewport.ZoomBoundingBox(framing);
            doc.Views.ActiveView = _stageView;
            _stageView.Redraw();

            // Hooks are guarded by flags, so repeated BeginEdit calls never subscribe twice and
            // EndStage unsubscribes exactly once.
            if (!_idleHooked) { RhinoApp.Idle += OnStageIdle; _idleHooked = true; }
            _sessionDrawnIds.Clear();
            _pendingStyleIds.Clear();
            if (!_addsHooked) { RhinoDoc.AddRhinoObject += OnStageObjectAdded; _addsHooked = true; }

            Message = "EDITING";
            Instances.RedrawCanvas();
            RhinoApp.WriteLine("Facet: fin profile edit - the \"Facet Fin Profile\" view is locked onto the baseplane (X axis up = outward, CPlane set, snapping live). " +
                (_seedIds.Count > 0 ? "The current profile is placed as editable curves (pre-selected) - tweak it, or delete and redraw, " : "Draw the section with any Rhino tools, ") +
                "then Confirm; Cancel discards. Half profiles: end on the dashed axis and turn Mirror (M) on.");
        }

        /// <summary>
        /// Collects the profile curves for Preview or Confirm and returns them in sketch-plane
        /// coordinates. sourceIds lists the document objects used.
        /// </summary>
        private bool TryCaptureProfile(RhinoDoc doc, Plane plane, out List<Curve> captured, out HashSet<Guid> sourceIds)
        {
            captured = new List<Curve>();
            sourceIds = new HashSet<Guid>();
            var found = new List<RhinoObject>();

            // Same plane-distance tolerance as OnStageObjectAdded, so every tracked drawn curve
            // passes this filter too.
            double tol = Math.Max(Math.Abs(_cutOffset) * 1.5, 0.5);
            foreach (var obj in doc.Objects)
            {
                if (!(obj.Geometry is Curve c)) continue;
                if (obj.Attributes.ColorSource != ObjectColorSource.ColorFromObject) continue;
                var col = obj.Attributes.ObjectColor;
                // Exact ARGB match on the object color: seeds and restyled drawn curves qualify,
                // while curves colored by layer never do.
                if (col.ToArgb() != SeedColor.ToArgb()) continue;
                var bbox = c.GetBoundingBox(false);
                if (Math.Abs(plane.DistanceTo(bbox.Center)) > tol) continue;
                if (_helperIds.Contains(obj.Id)) continue;
                if (sourceIds.Add(obj.Id)) found.Add(obj);
            }
            // Selected curves are added as well, whatever their color or distance, and the HashSet
            // stops double counting of curves found both ways.
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                if (!(obj.Geometry is Curve)) continue;
                if (_helperIds.Contains(obj.Id)) continue;
                if (sourceIds.Add(obj.Id)) found.Add(obj);
            }
            // Only when nothing was found does a Rhino selection prompt run. Escaping it keeps the
            // session open.
            if (found.Count == 0)
            {
                RhinoApp.SetFocusToMainWindow();
                using (var getObj = new GetObject())
                {
                    getObj.SetCommandPrompt("Select the fin profile curve(s)");
                    getObj.GeometryFilter = ObjectType.Curve;
                    getObj.SubObjectSelect = false;
                    getObj.EnablePreSelect(true, true);
                    getObj.GetMultiple(1, 0);
                    if (getObj.CommandResult() != Result.Success)
                    {
                        RhinoApp.WriteLine("Facet: nothing to capture - still in profile edit. Tweak the orange curves or draw new ones, then Confirm; Cancel discards.");
                        return false;
                    }
                    for (int i = 0; i < getObj.ObjectCount; i++)
                    {
                        var obj = getObj.Object(i).Object();
                        if (obj == null) continue;
                        if (_helperIds.Contains(obj.Id)) continue;
                        if (sourceIds.Add(obj.Id)) found.Add(obj);
                    }
                }
            }

            // Curves are projected flat onto the sketch plane, then re-expressed in that plane's
            // coordinates so they are stored in world XY, like the profile the seeds came from.
            var toFrame = Transform.ChangeBasis(Plane.WorldXY, plane);
            foreach (var obj in found)
            {
                if (!(obj.Geometry is Curve c)) continue;
                var projected = Curve.ProjectToPlane(c.DuplicateCurve(), plane);
                if (projected == null) continue;
                projected.Transform(toFrame);
                captured.Add(projected);
            }
            if (captured.Count == 0)
            {
                RhinoApp.WriteLine("Facet: no profile curve to capture - draw one, then Confirm; Cancel discards.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Preview writes the captured profile and recomputes, without an undo record and without
        /// deleting the source curves, so the user can keep editing and Cancel can revert.
        /// </summary>
        internal void ApplyEdit()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var plane = _sketchPlane.IsValid ? _sketchPlane : Plane.WorldXY;
            if (!TryCaptureProfile(doc, plane, out var captured, out _)) return;

            _profile.Clear();
            _profile.AddRange(captured);
            _appliedDuringStage = true;
            ExpireSolution(true);
            RhinoApp.WriteLine("Facet: fin profile preview applied - check the 3D result. Confirm keeps it, Cancel reverts.");
        }

        /// <summary>
        /// Confirm records undo, stores the capture, deletes every captured source object, closes
        /// the stage, then recomputes. A failed capture leaves the session open.
        /// </summary>
        internal void ConfirmEdit()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { EndStage(); return; }
            var plane = _sketchPlane.IsValid ? _sketchPlane : Plane.WorldXY;
            if (!TryCaptureProfile(doc, plane, out var captured, out var sourceIds)) return;

            RecordUndoEvent("Set Fin Profile");
            _profile.Clear();
            _profile.AddRange(captured);
            _appliedDuringStage = false;
            // Each delete is wrapped separately, so one failing id does not stop the rest.
            foreach (var id in sourceIds) { try { doc.Objects.Delete(id, true); } catch { } }
            RhinoApp.WriteLine($"Facet: fin profile set ({captured.Count} curve(s)). The x zone on the component clears it.");
            EndStage();
            ExpireSolution(true);
            doc.Views.Redraw();
        }

        /// <summary>
        /// The mirror flag is always restored. The profile is restored only if Preview changed it,
        /// and a recompute runs only when either of them changed.
        /// </summary>
        internal void CancelEdit()
        {
            bool needRecompute = _appliedDuringStage || (_mirror != _mirrorBackup);
            _mirror = _mirrorBackup;
            if (_appliedDuringStage)
            {
                _profile.Clear();
                if (_profileBackup != null) _profile.AddRange(_profileBackup);
                _appliedDuringStage = false;
            }
            EndStage();
            Message = null;
            Instances.RedrawCanvas();
            if (needRecompute) ExpireSolution(true);
            RhinoApp.WriteLine("Facet: fin profile edit cancelled - view restored, nothing changed.");
        }

        /// <summary>
        /// Only queues ids: curves or points added during the session that lie near the sketch
        /// plane. Restyling happens later in OnStageIdle.
        /// </summary>
        void OnStageObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            // Ignored outside a session and during the stage's own seeding.
            if (!IsEditing || _suppressAdds || e?.TheObject == null) return;
            if (_helperIds.Contains(e.TheObject.Id) || _seedIds.Contains(e.TheObject.Id)) return;
            var geo = e.TheObject.Geometry;
            if (!(geo is Curve) && !(geo is Rhino.Geometry.Point)) return;
            if (_sketchPlane.IsValid)
            {
                double tol = Math.Max(Math.Abs(_cutOffset) * 1.5, 0.5);
                if (Math.Abs(_sketchPlane.DistanceTo(geo.GetBoundingBox(false).Center)) > tol) return;
            }
            _pendingStyleIds.Add(e.TheObject.Id);
        }

        /// <summary>Sweep-on-idle: restyle freshly drawn sketch geometry to SeedColor and auto-cancel
        /// the edit if the stage window was closed manually.</summary>
        void OnStageIdle(object sender, EventArgs e)
        {
            // Restyling a queued object moves its id to _sessionDrawnIds, so EndStage deletes it
            // when the session ends.
            if (_stageView == null) return;
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (_pendingStyleIds.Count > 0 && doc != null)
                {
                    foreach (var id in _pendingStyleIds)
                    {
                        if (_helperIds.Contains(id) || _seedIds.Contains(id)) continue;
                        var obj = doc.Objects.FindId(id);
                        if (obj == null) continue;
                        var attrs = obj.Attributes.Duplicate();
                        attrs.ColorSource = ObjectColorSource.ColorFromObject;
                        attrs.ObjectColor = SeedColor;
                        attrs.DisplayOrder = 1000;
                        doc.Objects.ModifyAttributes(id, attrs, quiet: true);
                        _sessionDrawnIds.Add(id);
                    }
                    _pendingStyleIds.Clear();
                    _stageView.Redraw();
                }
                // The stage counts as alive only while some document view has the stage viewport's
                // id, so a stage window closed by the user is detected here.
                bool alive = false;
                if (doc != null)
                    foreach (var v in doc.Views)
                        if (v.ActiveViewport.Id == _stageView.ActiveViewport.Id) { alive = true; break; }
                if (!alive)
                {
                    // Cleared before CancelEdit, so EndStage skips closing and measuring a view
                    // that no longer exists.
                    _stageView = null; // already gone
                    CancelEdit();
                }
            }
            catch { /* best-effort */ }
        }

        /// <summary>Ends the editor session: closes the stage view (remembering its window rect),
        /// detaches the conduit/handles, and deletes any leftover sketch seed curves from the document.</summary>
        void EndStage()
        {
            // Unhooks first, so no handler runs against half-torn-down state while the document is
            // restored below.
            if (_idleHooked) { RhinoApp.Idle -= OnStageIdle; _idleHooked = false; }
            if (_addsHooked) { RhinoDoc.AddRhinoObject -= OnStageObjectAdded; _addsHooked = false; }
            if (_projectSnapChanged)
            {
                try { Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane = _savedProjectSnap; }
                catch { /* best-effort */ }
                _projectSnapChanged = false;
            }
            if (_frameConduit != null) { _frameConduit.Enabled = false; _frameConduit = null; }
            if (_mouse != null) { _mouse.Enabled = false; _mouse = null; }

            var doc0 = RhinoDoc.ActiveDoc;
            // Objects are removed and unlocked one id at a time, and a null document or a failing
            // id just skips that step.
            foreach (var id in _seedIds) { try { doc0?.Objects.Delete(id, true); } catch { } }
            _seedIds.Clear();
            foreach (var id in _helperIds) { try { doc0?.Objects.Delete(id, true); } catch { } }
            _helperIds.Clear();
            foreach (var id in _lockedByStage) { try { doc0?.Objects.Unlock(id, true); } catch { } }
            _lockedByStage.Clear();
            foreach (var id in _sessionDrawnIds) { try { doc0?.Objects.Delete(id, true); } catch { } }
            _sessionDrawnIds.Clear();
            _pendingStyleIds.Clear();

            // Without a live view, the window rect is not recorded and _lastStageRect keeps its
            // previous value.
            if (_stageView == null) return;
            try
            {
                // The frame's screen rectangle is stored before closing, so the next BeginEdit
                // reopens the stage at the same place and size.
                const uint GA_ROOT = 2;
                var frame = GetAncestor(_stageView.Handle, GA_ROOT);
                if (frame != IntPtr.Zero && GetWindowRect(frame, out var wr))
                    _lastStageRect = new Rectangle(wr.Left, wr.Top, wr.Right - wr.Left, wr.Bottom - wr.Top);
            }
            catch { /* best-effort */ }
            try { _stageView.Close(); } catch { }
            _stageView = null;
        }

        // ---------------------------------------------------------------- Right-click profile presets (copy/paste)

        private static List<Curve> _clipboardProfile;
        /// <summary>
        /// Static, so a profile copied from one Profile Fin component can be pasted into any other
        /// in the same session.
        /// </summary>
        private static bool _clipboardMirror;

        private static bool ClipboardHasProfile => _clipboardProfile != null && _clipboardProfile.Count > 0;

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // Both items are disabled during an edit session, so the stored profile cannot change
            // under the open stage.
            Menu_AppendItem(menu, "Copy Profile", (s, e) => CopyProfileToClipboard(), HasProfile && !IsEditing);
            Menu_AppendItem(menu, "Paste Profile", (s, e) => PasteProfileFromClipboard(), ClipboardHasProfile && !IsEditing);
        }

        internal void CopyProfileToClipboard()
        {
            if (!HasProfile) return;
            // Copy and paste both duplicate the curves, so neither component shares curve objects
            // with the clipboard.
            _clipboardProfile = _profile.ConvertAll(c => c.DuplicateCurve());
            _clipboardMirror = _mirror;
            RhinoApp.WriteLine($"Facet: fin profile copied ({_clipboardProfile.Count} curve(s)) - right-click another Profile Fin component and Paste Profile.");
        }

        internal void PasteProfileFromClipboard()
        {
            if (!ClipboardHasProfile || IsEditing) return;
            RecordUndoEvent("Paste Fin Profile");
            _profile.Clear();
            _profile.AddRange(_clipboardProfile.ConvertAll(c => c.DuplicateCurve()));
            _mirror = _clipboardMirror;
            ExpireSolution(true);
            RhinoApp.WriteLine($"Facet: fin profile pasted ({_profile.Count} curve(s)).");
        }

        // ---------------------------------------------------------------- Profile clearing

        internal void ClearProfile()
        {
            // Clearing an empty profile only prints a line: no undo record and no recompute.
            if (_profile.Count == 0)
            {
                RhinoApp.WriteLine("Facet: no fin profile to clear - none is set.");
                return;
            }
            RecordUndoEvent("Clear Fin Profile");
            _profile.Clear();
            Message = null;
            RhinoApp.WriteLine("Facet: fin profile cleared - the component outputs no solids until a new profile is drawn (Edit Profile).");
            ExpireSolution(true);
        }

        // ---------------------------------------------------------------- Persistence

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The mirror flag, the curve count, then one chunk per curve indexed 0..count-1, which
            // Read expects in that layout.
            if (!base.Write(writer)) return false;
            writer.SetBoolean("ProfileFinMirror", _mirror);
            writer.SetInt32("ProfileFinCount", _profile.Count);
            for (int i = 0; i < _profile.Count; i++)
            {
                var chunk = writer.CreateChunk("ProfileFinCurve", i);
                new GH_Curve(_profile[i]).Write(chunk);
            }
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            // Reset before reading, so a file without these keys loads as no mirror and no
            // profile. Missing or unreadable curve chunks are skipped, so fewer curves than the
            // count may load.
            _mirror = false;
            reader.TryGetBoolean("ProfileFinMirror", ref _mirror);
            _profile.Clear();
            int n = 0;
            if (reader.TryGetInt32("ProfileFinCount", ref n))
                for (int i = 0; i < n; i++)
                {
                    var chunk = reader.FindChunk("ProfileFinCurve", i);
                    if (chunk == null) continue;
                    var gc = new GH_Curve();
                    if (gc.Read(chunk) && gc.Value != null) _profile.Add(gc.Value);
                }
            Message = null;
            return true;
        }

        // ---------------------------------------------------------------- Helpers

        private sealed class FinItem
        {
            /// <summary>
            /// One fin after flattening: its source path and index for the output slot, its plane,
            /// its chord height, its sanitized factor and a ±1 extrusion sign.
            /// </summary>
            public GH_Path Path;
            public int Index;
            public Plane Plane;
            public double Height;
            public double Factor;
            public double Sign;
        }

        /// <summary>
        /// Same field order as the Win32 RECT that GetWindowRect fills.
        /// </summary>
        private struct Win32Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>Splits consecutive groups whose keys differ by more than GroupTolerance.</summary>
        private static IEnumerable<List<FinItem>> Cluster(IEnumerable<List<FinItem>> groups, Func<FinItem, double> value)
        {
            foreach (var group in groups)
            {
                if (group.Count == 0) continue;
                var sorted = group.OrderBy(value).ToList();
                var current = new List<FinItem> { sorted[0] };
                for (int i = 1; i < sorted.Count; i++)
                {
                    // Neighbors are compared after sorting, so a cluster can chain: heights 3.000,
                    // 3.0009 and 3.0018 form one class, while 3.0 and 3.2 split. Applied to
                    // heights and then factors, each height class is split again by factor.
                    if (value(sorted[i]) - value(sorted[i - 1]) > GroupTolerance)
                    {
                        yield return current;
                        current = new List<FinItem>();
                    }
                    current.Add(sorted[i]);
                }
                yield return current;
            }
        }

        // ---------------------------------------------------------------- FinStageConduit

        private sealed class FinStageConduit : DisplayConduit
        {
            /// <summary>
            /// The view title matches the name BeginEdit gives the stage, so IsStage still
            /// recognizes it before ViewportId is set.
            /// </summary>
            public const string StageViewTitle = "Facet Fin Profile";
            public Guid ViewportId;
            public ProfileFinComponent Owner;

            // Mirrored profile preview.
            public bool HasMirrorData;
            public Transform MirrorXform = Transform.Identity;

            // Axis/origin.
            private static readonly Color HatchColor = Color.FromArgb(255, 200, 145);
            private static readonly Color MirrorGhostColor = Color.FromArgb(0, 120, 255);
            public Point3d CenterDot;
            public Line AxisLine;
            public bool HasAxisData;
            public Guid AxisGuideId;
            static readonly Color PreviewFill = Color.FromArgb(62, 124, 184);
            public bool MirrorHover;
            public bool PreviewHover;
            private DisplayMaterial _hatchMaterial, _mirrorHatchMaterial;
            /// <summary>
            /// Fill meshes are cached per object id and checked against the runtime serial number,
            /// so an object replaced by an edit gets a new fill.
            /// </summary>
            private readonly Dictionary<Guid, CachedFill> _fillCache = new Dictionary<Guid, CachedFill>();
            private readonly List<Guid> _nearbyCurveIds = new List<Guid>();
            private readonly List<Guid> _nearbyPointIds = new List<Guid>();
            /// <summary>
            /// Time of the last nearby-object scan. 0 means no scan yet.
            /// </summary>
            private int _lastScanTick;
            private readonly Dictionary<Guid, CachedFill> _mirrorJoinCache = new Dictionary<Guid, CachedFill>();

            public Plane CutPlane = Plane.Unset;
            public Plane BasePlane = Plane.Unset;
            public Vector3d ClipDir = Vector3d.ZAxis;
            public Plane SketchPlane = Plane.Unset;
            public double StripDepth = 1.0;
            public Rectangle MirrorRect { get; private set; }
            public Rectangle PreviewRect { get; private set; }
            /// <summary>
            /// Plane-distance limit for the nearby scan: 1.5 for the default depth of 1.0, at least
            /// 0.5.
            /// </summary>
            private double Reach => Math.Max(StripDepth * 1.5, 0.5);

            private sealed class CachedFill
            {
                public uint Serial;
                public Mesh Fill;
            }

            private Mesh GetFill(RhinoObject obj, Curve curve)
            {
                uint serial = obj.RuntimeSerialNumber;
                if (_fillCache.TryGetValue(obj.Id, out var hit) && hit.Serial == serial)
                    return hit.Fill;
                // When the cache passes 256 entries it is emptied at once, not trimmed.
                if (_fillCache.Count > 256) _fillCache.Clear();
                var fill = Mesh.CreateFromPlanarBoundary(curve, MeshingParameters.Default, 0.01);
                _fillCache[obj.Id] = new CachedFill { Serial = serial, Fill = fill };
                return fill;
            }

            private Mesh GetMirrorJoinedFill(RhinoObject obj, Curve curve)
            {
                uint serial = obj.RuntimeSerialNumber;
                if (_mirrorJoinCache.TryGetValue(obj.Id, out var hit) && hit.Serial == serial)
                    return hit.Fill;
                if (_mirrorJoinCache.Count > 256) _mirrorJoinCache.Clear();
                Mesh mesh = null;
                var other = curve.DuplicateCurve();
                other.Transform(MirrorXform);
                // Twice the half-profile snap tolerance used in EffectiveProfileCurves. Unlike
                // that method, this preview does not pin ends onto the axis first.
                double joinTol = Math.Max((RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? GroupTolerance) * 20.0, GroupTolerance) * 2.0;
                var joined = Curve.JoinCurves(new[] { curve.DuplicateCurve(), other }, joinTol);
                if (joined != null && joined.Length == 1 && joined[0].IsClosed)
                    mesh = Mesh.CreateFromPlanarBoundary(joined[0], MeshingParameters.Default, 0.01);
                // A failed join is cached as null too, so it is not retried until the object
                // changes.
                _mirrorJoinCache[obj.Id] = new CachedFill { Serial = serial, Fill = mesh };
                return mesh;
            }

            /// <summary>
            /// Every conduit callback runs for all viewports, so this test keeps the stage drawing
            /// out of other views.
            /// </summary>
            bool IsStage(RhinoViewport viewport)
                => (ViewportId != Guid.Empty && viewport.Id == ViewportId)
                   || string.Equals(viewport.Name, StageViewTitle, StringComparison.Ordinal);

            public Rectangle ConfirmRect { get; private set; }
            public Rectangle CancelRect { get; private set; }

            static readonly Color ConfirmFill = Color.FromArgb(95, 168, 106);
            static readonly Color ConfirmFillHover = Color.FromArgb(116, 194, 127);
            static readonly Color CancelFill = Color.FromArgb(200, 74, 63);
            static readonly Color CancelFillHover = Color.FromArgb(224, 95, 82);
            static readonly Color PreviewFillHover = Color.FromArgb(78, 145, 214);
            public bool ConfirmHover, CancelHover;

            protected override void PreDrawObjects(DrawEventArgs e)
            {
                base.PreDrawObjects(e);
                if (!IsStage(e.Viewport)) return;
                if (CutPlane.IsValid && BasePlane.IsValid)
                {
                    // The second plane sits just behind the base plane, by 2% of the cut distance
                    // plus GroupTolerance (0.021 for a distance of 1). The two planes face
                    // opposite ways and bound the visible slab.
                    double gap = CutPlane.Origin.DistanceTo(BasePlane.Origin) * 0.02 + GroupTolerance;
                    e.Display.AddClippingPlane(CutPlane.Origin, -ClipDir);
                    e.Display.AddClippingPlane(BasePlane.Origin - ClipDir * gap, ClipDir);
                }
            }

            private static readonly Color PlaneGridColor = Color.FromArgb(170, 170, 170);
            private static readonly Color PlaneAxisXColor = Color.FromArgb(200, 50, 50);
            private static readonly Color PlaneAxisYColor = Color.FromArgb(60, 160, 60);
            private static readonly Color AxisColor = Color.FromArgb(0, 120, 255);

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                base.PostDrawObjects(e);
                if (!IsStage(e.Viewport)) return;
                if (!SketchPlane.IsValid) return;
                try
                {
                    var planeGoo = new GH_Plane(SketchPlane);
                    // Draws the sketch plane like a Grasshopper plane preview, with its X and Y
                    // axes sized by the user's preview-plane radius, or 1 if the setting cannot be
                    // read.
                    planeGoo.DrawViewportWires(new GH_PreviewWireArgs(e.Viewport, e.Display, PlaneGridColor, 1));
                    double axisRadius = 1.0;
                    try { axisRadius = Grasshopper.CentralSettings.PreviewPlaneRadius; } catch { }
                    e.Display.DrawLine(new Line(SketchPlane.Origin, SketchPlane.Origin + SketchPlane.XAxis * axisRadius), PlaneAxisXColor, 2);
                    e.Display.DrawLine(new Line(SketchPlane.Origin, SketchPlane.Origin + SketchPlane.YAxis * axisRadius), PlaneAxisYColor, 2);
                }
                catch { /* best-effort */ }
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                base.DrawForeground(e);
                if (!IsStage(e.Viewport)) return;
                var vp = e.Viewport.Bounds;

                var doc = RhinoDoc.ActiveDoc;
                // Mirror-fill preview covers any drawn loop geometry; the gather scan includes the seeded profile curves.
                bool willMirrorHatch = Owner != null && Owner.MirrorOn && HasMirrorData;
                if (SketchPlane.IsValid && doc != null)
                {
                    if (_hatchMaterial == null)
                        _hatchMaterial = new DisplayMaterial(HatchColor, 0.0);
                    if (_mirrorHatchMaterial == null)
                        _mirrorHatchMaterial = new DisplayMaterial(Color.FromArgb(165, 205, 255), 0.0);

                    // The document is rescanned at most every 400 ms, or at once on the first draw
                    // or after the tick counter wraps. Between scans only the cached ids are
                    // looked up.
                    int tick = Environment.TickCount;
                    if (_lastScanTick == 0 || tick - _lastScanTick > 400 || tick < _lastScanTick)
                    {
                        // A tick of exactly 0 is stored as 1, because 0 means no scan yet.
                        _lastScanTick = tick == 0 ? 1 : tick;
                        _nearbyCurveIds.Clear();
                        _nearbyPointIds.Clear();
                        foreach (var obj in doc.Objects)
                        {
                            if (obj.Id == AxisGuideId) continue;
                            if (obj.Geometry is Curve c)
                            {
                                if (Math.Abs(SketchPlane.DistanceTo(c.GetBoundingBox(false).Center)) > Reach) continue;
                                _nearbyCurveIds.Add(obj.Id);
                            }
                            else if (obj.Geometry is Rhino.Geometry.Point p)
                            {
                                if (Math.Abs(SketchPlane.DistanceTo(p.Location)) > Reach) continue;
                                _nearbyPointIds.Add(obj.Id);
                            }
                        }
                    }

                    var nearbyCurves = new List<KeyValuePair<RhinoObject, Curve>>();
                    var nearbyPoints = new List<KeyValuePair<RhinoObject, Rhino.Geometry.Point>>();
                    foreach (var id in _nearbyCurveIds)
                    {
                        var obj = doc.Objects.FindId(id);
                        if (obj?.Geometry is Curve c) nearbyCurves.Add(new KeyValuePair<RhinoObject, Curve>(obj, c));
                    }
                    foreach (var id in _nearbyPointIds)
                    {
                        var obj = doc.Objects.FindId(id);
                        if (obj?.Geometry is Rhino.Geometry.Point p) nearbyPoints.Add(new KeyValuePair<RhinoObject, Rhino.Geometry.Point>(obj, p));
                    }

                    // Closed curves get a fill, plus a mirrored fill when mirror is on. Open
                    // curves get a fill only with mirror on, and only if they join with their
                    // mirror into a closed loop.
                    foreach (var pair in nearbyCurves)
                    {
                        if (pair.Value.IsClosed)
                        {
                            var fill = GetFill(pair.Key, pair.Value);
                            if (fill != null)
                            {
                                e.Display.DrawMeshShaded(fill, _hatchMaterial);
                                if (willMirrorHatch)
                                {
                                    var mirrorFill = fill.DuplicateMesh();
                                    mirrorFill.Transform(MirrorXform);
                                    e.Display.DrawMeshShaded(mirrorFill, _mirrorHatchMaterial);
                                }
                            }
                        }
                        else if (willMirrorHatch)
                        {
                            var joined = GetMirrorJoinedFill(pair.Key, pair.Value);
                            if (joined != null) e.Display.DrawMeshShaded(joined, _hatchMaterial);
                        }
                    }
                    // Curves are drawn after all fills, so outlines stay on top of the shaded
                    // regions.
                    foreach (var pair in nearbyCurves)
                    {
                        e.Display.DrawCurve(pair.Value, pair.Key.Attributes.DrawColor(doc), 2);
                        if (willMirrorHatch)
                        {
                            var mirrored = pair.Value.DuplicateCurve();
                            mirrored.Transform(MirrorXform);
                            e.Display.DrawCurve(mirrored, MirrorGhostColor, 1);
                        }
                    }
                    foreach (var pair in nearbyPoints)
                        e.Display.DrawPoint(pair.Value.Location, PointStyle.RoundSimple, 4, pair.Key.Attributes.DrawColor(doc));
                }

                // Baseplane origin + outward (+X) axis.
                if (HasAxisData)
                {
                    e.Display.DrawPatternedLine(AxisLine, AxisColor, 0x0F0F0F0F, 2);
                    e.Display.DrawPoint(CenterDot, PointStyle.RoundSimple, 7, AxisColor);
                }

                // Red frame — built into every Edit Profile editor.
                e.Display.Draw2dRectangle(new Rectangle(vp.Left + 2, vp.Top + 2, vp.Width - 4, vp.Height - 4), Color.Red, 3, Color.Transparent);
                e.Display.Draw2dText("FIN PROFILE EDIT", Color.Red, new Point2d(vp.Left + vp.Width / 2.0, vp.Bottom - 26), true, 16, "Segoe UI Semibold");

                // Buttons are laid out from the right edge at 96×28 with 8 pixel gaps. In a 700
                // pixel wide viewport Cancel starts at x 592, Confirm at 488 and Preview at 384,
                // and the mirror button is centered at x 333.
                CancelRect = new Rectangle(vp.Right - 12 - 96, vp.Top + 12, 96, 28);
                ConfirmRect = new Rectangle(CancelRect.Left - 8 - 96, vp.Top + 12, 96, 28);
                PreviewRect = new Rectangle(ConfirmRect.Left - 8 - 96, vp.Top + 12, 96, 28);
                DrawButton(e, PreviewRect, "Preview", PreviewHover ? PreviewFillHover : PreviewFill);
                DrawButton(e, ConfirmRect, "Confirm", ConfirmHover ? ConfirmFillHover : ConfirmFill);
                DrawButton(e, CancelRect, "Cancel", CancelHover ? CancelFillHover : CancelFill);

                // These rectangles are set only while drawing, so the mouse callback tests against
                // the layout of the most recent frame.
                MirrorRect = new Rectangle(vp.Left + (vp.Width - 34) / 2, vp.Top + 12, 34, 28);
                bool mirrorOn = Owner != null && Owner.MirrorOn;
                var buttonFill = mirrorOn
                    ? (MirrorHover ? Color.FromArgb(60, 60, 60) : Color.FromArgb(84, 84, 84))
                    : (MirrorHover ? Color.White : Color.FromArgb(235, 235, 235));
                var glyphColor = mirrorOn ? Color.White : Color.FromArgb(70, 70, 70);
                e.Display.DrawRoundedRectangle(new PointF(MirrorRect.X + MirrorRect.Width / 2f, MirrorRect.Y + MirrorRect.Height / 2f),
                    MirrorRect.Width, MirrorRect.Height, 6, buttonFill, 1, Color.FromArgb(150, 150, 150));

                // The glyph draws two triangles pointing at a dashed vertical line, built from six
                // solid strokes and three short dashes.
                float gx = MirrorRect.X + MirrorRect.Width / 2f, gy = MirrorRect.Y + MirrorRect.Height / 2f;
                e.Display.Draw2dLine(new PointF(gx - 10f, gy - 6f), new PointF(gx - 3f, gy), glyphColor, 2);
                e.Display.Draw2dLine(new PointF(gx - 10f, gy + 6f), new PointF(gx - 3f, gy), glyphColor, 2);
                e.Display.Draw2dLine(new PointF(gx - 10f, gy - 6f), new PointF(gx - 10f, gy + 6f), glyphColor, 2);
                e.Display.Draw2dLine(new PointF(gx + 10f, gy - 6f), new PointF(gx + 3f, gy), glyphColor, 2);
                e.Display.Draw2dLine(new PointF(gx + 10f, gy + 6f), new PointF(gx + 3f, gy), glyphColor, 2);
                e.Display.Draw2dLine(new PointF(gx + 10f, gy - 6f), new PointF(gx + 10f, gy + 6f), glyphColor, 2);
                e.Display.Draw2dLine(new PointF(gx, gy - 9f), new PointF(gx, gy - 5f), glyphColor, 1);
                e.Display.Draw2dLine(new PointF(gx, gy - 2f), new PointF(gx, gy + 2f), glyphColor, 1);
                e.Display.Draw2dLine(new PointF(gx, gy + 5f), new PointF(gx, gy + 9f), glyphColor, 1);
                if (MirrorHover)
                    e.Display.Draw2dText("mirror profile", Color.FromArgb(70, 70, 70), new Point2d(gx, MirrorRect.Bottom + 16), true, 11, "Segoe UI");
            }

            private static void DrawButton(DrawEventArgs e, Rectangle rect, string text, Color fill)
            {
                // The outline uses the fill color, so the button has no visible border.
                e.Display.DrawRoundedRectangle(new PointF(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f), rect.Width, rect.Height, 6, fill, 1, fill);
                e.Display.Draw2dText(text, Color.White, new Point2d(rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0), true, 13, "Segoe UI Semibold");
            }
        }

        private sealed class FinStageMouseCallback : MouseCallback
        {
            public ProfileFinComponent Owner;

            /// <summary>
            /// Clicks outside the stage viewport are ignored. Setting e.Cancel on a button hit
            /// keeps Rhino from also treating the click as a normal viewport pick.
            /// </summary>
            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                var conduit = Owner?._frameConduit;
                if (conduit == null || e.View == null || e.View.ActiveViewport.Id != conduit.ViewportId) return;
                if (conduit.ConfirmRect.Contains(e.ViewportPoint)) { e.Cancel = true; Owner.ConfirmEdit(); }
                else if (conduit.CancelRect.Contains(e.ViewportPoint)) { e.Cancel = true; Owner.CancelEdit(); }
                else if (conduit.MirrorRect.Contains(e.ViewportPoint))
                {
                    e.Cancel = true;
                    Owner.ToggleMirror();
                    e.View.Redraw();
                }
                else if (conduit.PreviewRect.Contains(e.ViewportPoint)) { e.Cancel = true; Owner.ApplyEdit(); }
            }

            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                var conduit = Owner?._frameConduit;
                if (conduit == null || e.View == null || e.View.ActiveViewport.Id != conduit.ViewportId) return;
                bool confirmHover = conduit.ConfirmRect.Contains(e.ViewportPoint);
                bool cancelHover = conduit.CancelRect.Contains(e.ViewportPoint);
                bool mirrorHover = conduit.MirrorRect.Contains(e.ViewportPoint);
                bool previewHover = conduit.PreviewRect.Contains(e.ViewportPoint);
                // The view redraws only when some hover state changes, not on every mouse move.
                if (confirmHover != conduit.ConfirmHover || cancelHover != conduit.CancelHover
                    || mirrorHover != conduit.MirrorHover || previewHover != conduit.PreviewHover)
                {
                    conduit.ConfirmHover = confirmHover;
                    conduit.CancelHover = cancelHover;
                    conduit.MirrorHover = mirrorHover;
                    conduit.PreviewHover = previewHover;
                    e.View.Redraw();
                }
            }
        }
    }
}
