/*
 * Sweeps one constant cross-section around every closed rail of a Grasshopper tree and outputs
 * solid frames, the section height and the section as placed on each rail. The section is either a
 * Thickness by Depth rectangle or a curve the user draws in a floating Rhino viewport (the stage).
 * BeginEdit opens the stage on a sketch plane taken from the representative rail that
 * SolveInstance chose. While the stage is open, a display conduit draws context and buttons, and a
 * mouse callback routes the buttons to ApplyEdit, ConfirmEdit or CancelEdit; idle and add-object
 * handlers restyle new curves and notice when the view is closed. TryCaptureSection turns
 * seed-coloured or selected curves into a closed section in sketch-plane coordinates, which
 * SolveInstance maps back onto each rail with the same axis construction. EndStage undoes the
 * stage's side effects, and Write and Read persist the section.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using RhinoPropertySync.Licensing;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Commands;
using Rhino.ApplicationSettings;

namespace RhinoPropertySync
{
    // The placed section is the constant CROSS SECTION of the member; it is swept around each
    // closed rail -> "Frame".
    [Guid("2B9E7A14-6F3D-4C82-A0B5-73E1C6D94F28")]
    public class FrameSweepComponent : FacadeComponentBase
    {
        /// <summary>
        /// Stored in sketch-plane local coordinates (X = depth, Y = up), the same frame
        /// SolveInstance maps onto each rail; Write persists it and Read restores it.
        /// </summary>
        private Curve _section;                        // captured section; null = none
        // The one representative input (a wired Rail, a wired InstancePlane group, or the sole rail).
        private Curve _representativeRail;
        /// <summary>
        /// The basecurve paired with _representativeRail, or null when that branch has none; its
        /// middle anchors the sketch plane and its two ends bound the stage clipping.
        /// </summary>
        private Curve _representativeBaseCurve;
        // The wired InstancePlane group of the representative panel (instance origin first) when
        // one was wired, else null.
        private List<Plane> _representativeGroup;
        /// <summary>
        /// Re-read on every solve; values at or below 1e-9 draw no guide line and add no helper.
        /// </summary>
        private double _maxDepth;                      // optional max-depth guide
        /// <summary>
        /// Set in BeginEdit to the middle of the stage rail's extent along the sketch Y axis;
        /// TryCaptureSection mirrors open halves about local Y equal to this value.
        /// </summary>
        private double _mirrorHeight;                  // mirror axis height along _sketchPlane.YAxis
        // BACKFILL MODE: the user wired an explicit THICKNESS (across the member) and DEPTH.
        private bool _backfillMode;

        // ----- live edit stage state -------------------------------------------------
        private RhinoView _stageView;
        /// <summary>
        /// Exists only while the stage is open; the mouse callback reads its button rectangles and
        /// hover flags, and EndStage disables and drops it.
        /// </summary>
        private FrameStageConduit _conduit;
        private FrameStageMouseCallback _mouse;
        /// <summary>
        /// Keeps the idle handler from being subscribed twice; EndStage unsubscribes only when this
        /// is set.
        /// </summary>
        private bool _idleHooked;
        /// <summary>
        /// Same guard for the AddRhinoObject subscription.
        /// </summary>
        private bool _addsHooked;
        /// <summary>
        /// True while BeginEdit adds its own seeds and helpers, so OnStageObjectAdded ignores them
        /// before their ids have reached the id lists.
        /// </summary>
        private bool _suppressAdds;
        private bool _savedProjectSnap;
        /// <summary>
        /// True only when the stage itself switched ProjectSnapToCPlane on, so EndStage restores
        /// the user's setting only when the stage changed it.
        /// </summary>
        private bool _projectSnapChanged;
        private Curve _sectionBackup;                  // pre-edit value, kept for Cancel
        /// <summary>
        /// Tells CancelEdit whether a re-solve is needed after restoring the backup.
        /// </summary>
        private bool _appliedDuringStage;              // a preview was applied this session

        /// <summary>
        /// Win32 calls that place and size the floating stage window and read back its final screen
        /// rectangle; all three work on the top-level window found through GetAncestor.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out Win32Rect rect);

        // Maps the source instance onto the middle copy of the representative group (identity if none).
        private Transform _stageXform = Transform.Identity;
        /// <summary>
        /// Breps from the last solve; ComputeSectionCut cuts them only when no preview or model
        /// mesh crosses the sketch plane.
        /// </summary>
        private readonly List<Brep> _lastFrames = new List<Brep>();
        // 3D component IDs that were unlocked when the stage opened - locked again on end
        private readonly List<Guid> _lockedByStage = new List<Guid>();
        // The plane the section is SKETCHED on during the stage
        private Plane _sketchPlane = Plane.Unset;
        /// <summary>
        /// Colour of the helper geometry (rail, basecurve, origin point, max-depth line). Capture
        /// and restyling skip helpers by id, not by colour.
        /// </summary>
        private static readonly Color HelperColor = Color.FromArgb(0, 120, 255);
        // Section seed colour - curves in this colour near the sketch plane are captured.
        private static readonly Color SeedColor = Color.FromArgb(255, 100, 0);
        /// <summary>
        /// Ids of the seed curves BeginEdit adds from the current section; they are left out of
        /// preview meshes and deleted by EndStage.
        /// </summary>
        private readonly List<Guid> _seedIds = new List<Guid>();
        /// <summary>
        /// Ids of helper objects, kept locked during the stage and unlocked and deleted in
        /// EndStage.
        /// </summary>
        private readonly List<Guid> _helperIds = new List<Guid>();
        // Curves drawn in the stage view, removed when the stage ends
        private readonly List<Guid> _sessionDrawnIds = new List<Guid>();
        /// <summary>
        /// Ids recorded by OnStageObjectAdded; the next idle pass restyles them and moves them to
        /// _sessionDrawnIds.
        /// </summary>
        private readonly List<Guid> _pendingStyleIds = new List<Guid>();
        /// <summary>
        /// Static, so every instance of the component shares one remembered rectangle for the
        /// session; it stays Empty until a stage has been closed once.
        /// </summary>
        private static Rectangle _lastStageRect = Rectangle.Empty;   // last stage viewport rect (screen px)

        /// <summary>
        /// The base constructor receives name, nickname, description, category and subcategory.
        /// </summary>
        public FrameSweepComponent()
            : base("Profile Frame", "Profile Frame", "Sweeps a constant section around each closed frame rail, self-mitred at the corners. Two modes: wire Thickness + Depth for a parametric rectangular frame (BACKFILL mode - no drawing), or leave them off and draw a custom section with Edit Profile. Outputs the swept Frame solids and the Profile Height for building a matching backwall.", "Facet", "  Profiles")
        {
        }

        /// <summary>
        /// Must stay equal to the Guid attribute on the class, because Grasshopper identifies saved
        /// instances of the component by this id.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("2B9E7A14-6F3D-4C82-A0B5-73E1C6D94F28"); }
        }
        public override GH_Exposure Exposure { get { return GH_Exposure.primary; } }
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("Frame");

        /// <summary>
        /// Only Rail is required; indices 1 to 5 are made optional so BaseCurve, Thickness, Depth,
        /// MaxDepth and InstancePlanes can stay unwired. SolveInstance reads the inputs by these
        /// indices, so the order must not change.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Rail", "Rail", "The frame perimeter rail per branch: one CLOSED centreline curve (rectangular, any width/height). A single wired rail serves every branch.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("BaseCurve", "BaseCurve", "Optional panel basecurves, tree-matched to Rail (same structure). Their DIRECTION carries inside/outside (flip a basecurve to flip that frame's depth); the representative basecurve MIDDLE is the section-editor construction plane.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Thickness", "Thickness", "Optional: the frame THICKNESS across the member (in-facade height). With Depth, builds a simple rectangular frame this tall - no drawing needed. Unset: the drawn section's height is used.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Depth", "Depth", "Optional: the frame DEPTH into the facade normal (slider-friendly). With a thickness/height, builds a simple RECTANGLE this deep and sweeps it.", GH_ParamAccess.item);
            pManager.AddNumberParameter("MaxDepth", "MaxDepth", "Optional: the maximum allowed depth (for joint-width calc). Purely a display guide in the editor - the red dashed limit line - it does NOT change the swept frame.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("InstancePlanes", "InstancePlanes", "Optional block instance planes (per branch: FIRST = source, rest = copies). Wired: the editor picks a REPEATING, un-kinked, longest panel as the representative to edit - not a one-off trimmed one.", GH_ParamAccess.tree);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        /// <summary>
        /// Output indices 0, 1 and 2 match the SetDataTree, SetData and SetDataTree calls at the
        /// end of SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Frame", "Frame", "The closed swept frame solids, one per rail; structure matches Rail, empty branches retained.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Profile Height", "Profile Height", "The frame's THICKNESS across the member (in-facade height) actually used - the Thickness input, or the drawn section's height. Use it downstream to build a matching backpanel.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Profiles", "Profiles", "Diagnostic: the section positioned EXACTLY as it is fed to the sweep - moved to each branch's placement frame (on the rail, sweep-ready orientation). Tree matches Frame.", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Runs the license check, then processes the whole tree at once: it finds a sole rail,
        /// reads the options, picks the representative panel for the editor, builds the section and
        /// sweeps it along each branch's rail.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed())
                return;
            // Everything is read in the first iteration, so later iterations return at once and
            // add nothing.
            if (DA.Iteration > 0)
                return;   // the whole tree is handled in the first iteration

            GH_Structure<GH_Curve> rails;
            if (!DA.GetDataTree(0, out rails) || rails == null)
                return;

            // Without an active document the fallbacks are 0.001 absolute and one degree angular.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            double angTol = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);

            var frames = new GH_Structure<GH_Brep>();   // swept profiles (per-rail)
            var positioned = new GH_Structure<GH_Curve>();     // the placed section as fed to the sweep (diagnostic)
            var frameList = new List<Brep>();
            // failures counts branches whose section axes or all three sweep attempts failed; it
            // drives the warning after the loop.
            int failures = 0, missingRails = 0, openRails = 0;

            // A rail wired in exactly ONE branch serves every branch (one wire covers all); a rail set
            // on a SUBSET of branches must not abort the whole solve.
            Curve soleRail = null;
            { int c = 0;
              // Counts branches that hold at least one non-null curve, looking no further than the
              // first curve in each branch. Example: a rail only in {0;0} gives c = 1, and that
              // curve becomes soleRail; rails in {0;0} and {0;1} give c = 2, soleRail is reset to
              // null, and each branch then needs its own rail.
              foreach (var b in rails.Branches) foreach (var g in b)
              { var c0 = g?.Value; if (c0 != null) { if (++c == 1) soleRail = c0; break; } }
              if (c != 1) soleRail = null; }
            GH_Structure<GH_Curve> baseCurves;   // optional panel basecurves (direction carries inside/outside)
            // The return value is ignored; baseCurves may stay null, and both BaseAt and the sweep
            // loop check for that.
            DA.GetDataTree(1, out baseCurves);

            // OPTIONAL BACKFILL inputs: a wired THICKNESS + DEPTH = parametric rectangle mode.
            double bfTh = 0.0; bool hasTh = DA.GetData(2, ref bfTh) && bfTh > 1e-9;
            // An unwired input or a value at or below 1e-9 counts as absent, so zero or negative
            // Thickness or Depth never turns on backfill mode.
            double bfDp = 0.0; bool hasDp = DA.GetData(3, ref bfDp) && bfDp > 1e-9;
            // Reset before reading, so an unwired MaxDepth gives 0 instead of the previous solve's
            // value.
            _maxDepth = 0.0; DA.GetData(4, ref _maxDepth);       // optional max depth, 0 = none

            // The wired InstancePlanes (per branch): instance origin FIRST, then the copies.
            // They drive the representative pick and the editor placement.
            GH_Structure<GH_Plane> instancePlanes; DA.GetDataTree(5, out instancePlanes);

            // Returns the first non-null curve in the path, else soleRail, which is null when more
            // than one branch has a rail.
            Curve RailAt(GH_Path path)
            {
                if (rails.PathExists(path)) foreach (var g in rails.get_Branch(path)) { var c = ((GH_Curve)g)?.Value; if (c != null) return c; }
                return soleRail;
            }
            // Returns the first non-null basecurve at the same path, else null; unlike RailAt
            // there is no single-wire fallback.
            Curve BaseAt(GH_Path box)
            {
                if (baseCurves == null || !baseCurves.PathExists(box)) return null;
                foreach (var g in baseCurves.get_Branch(box)) { var c = ((GH_Curve)(g as GH_Curve))?.Value; if (c != null) return c; }
                return null;
            }

            // The wired InstancePlane group matching a probe point (the panel base midpoint),
            // else null (panel not wired / dangling box).
            List<Plane> GroupFor(GH_Path bp, Point3d probe)
            {
                // With no instance planes every panel counts as a single copy (count 1) in the
                // representative ranking.
                if (instancePlanes == null || instancePlanes.IsEmpty) return null;
                // The branch at the same path wins outright when it holds at least one valid
                // plane.
                if (instancePlanes.PathExists(bp))
                {
                    var own = instancePlanes.get_Branch(bp).Cast<IGH_Goo>()
                              .Select(g => (g as GH_Plane)?.Value ?? Plane.Unset).Where(pl => pl.IsValid).ToList();
                    if (own.Count > 0) return own;
                }
                // Otherwise the group whose first plane (the source origin) lies nearest the probe
                // is used, if it is within max(10 × tol, 0.010). Example: tol 0.001 gives 0.010,
                // so a source origin 0.004 from the probe matches, while the nearest at 0.02
                // yields null.
                double match = Math.Max(tol * 10, 0.010);
                List<Plane> best = null; double bd = double.MaxValue;
                foreach (var path in instancePlanes.Paths)
                {
                    var grp = instancePlanes.get_Branch(path).Cast<IGH_Goo>()
                              .Select(g => (g as GH_Plane)?.Value ?? Plane.Unset).Where(pl => pl.IsValid).ToList();
                    if (grp.Count == 0) continue;
                    double dd = grp[0].Origin.DistanceTo(probe);
                    if (dd < bd) { bd = dd; best = grp; }
                }
                return bd <= match ? best : null;
            }

            // Representative = the panel the user edits: REPEATING + UN-KINKED beats everything else,
            // so a one-off panel trimmed at the end of a run is not picked. Then the panel with more
            // instance copies wins, then an un-kinked one, then the LONGEST basecurve.
            _representativeRail = null; _representativeBaseCurve = null;
            // bestRepWired holds the kinked flag of the current pick, despite its name; its start
            // value is never compared because the first candidate is always taken.
            double bestRepLen = -1.0; bool bestRepWired = true; int bestRepCount = 1; _representativeGroup = null;
            foreach (var bp in rails.Paths)
            {
                Curve rwr = RailAt(bp); if (rwr == null) continue;
                Curve bcr = BaseAt(bp);
                // The bounding-box centre of the basecurve, or of the rail when there is none, is
                // the point matched against instance-plane origins.
                Point3d probe = (bcr ?? rwr).GetBoundingBox(false).Center;   // the panel's own base midpoint
                // True when the basecurve has a G1 break strictly inside its domain, that is a
                // corner; a branch without a basecurve is never kinked.
                bool kinked = bcr != null && bcr.GetNextDiscontinuity(Continuity.G1_locus_continuous, bcr.Domain.T0, bcr.Domain.T1, out _);
                double len = (bcr ?? rwr).GetLength();
                var grp = GroupFor(bp, probe);
                // Number of planes in the matched group, or 1 when no group matched.
                int count = grp?.Count ?? 1;
                bool take;
                if (_representativeRail == null) take = true;
                else
                {
                    // wired means repeating (count > 1) and un-kinked. Example: the current pick
                    // has 3 copies and is straight and the candidate has 1 copy but is longer;
                    // wired differs, so the candidate is skipped despite its length. Between two
                    // wired panels with 3 and 5 copies, the 5-copy one wins. With equal counts and
                    // kink state, the longer one wins; on a tie the earlier path stays.
                    bool wired = count > 1 && !kinked, curWired = bestRepCount > 1 && !bestRepWired;
                    if (wired != curWired)            take = wired;     // repeating+un-kinked first
                    else if (count != bestRepCount)   take = count > bestRepCount;
                    else if (kinked != bestRepWired)  take = !kinked;
                    else                              take = len > bestRepLen;
                }
                // The fields hold the editor's target until the next solve; BeginEdit and
                // TryEditorSketchPlane read them.
                if (take) { _representativeRail = rwr; _representativeBaseCurve = bcr; _representativeGroup = grp; bestRepLen = len; bestRepWired = kinked; bestRepCount = count; }
            }
            // When no branch yields a rail this falls back to soleRail, which is then null as
            // well, and BeginEdit refuses to start.
            if (_representativeRail == null) _representativeRail = soleRail;

            // BACKFILL MODE: THICKNESS + DEPTH wired = parametric RECTANGLE section right here
            // (height = THICKNESS, width = DEPTH), so the rails sweep with NO drawing. Otherwise the
            // captured stage section applies. Profile height = THICKNESS in backfill, else the
            // section's bbox height.
            double profileHeight;
            Curve sec;
            // Both inputs are needed; with only one wired the drawn section stays in charge.
            _backfillMode = hasTh && hasDp;
            if (_backfillMode)
            {
                double th = bfTh;
                // A rectangle in local coordinates with X = depth and Y = thickness, closed by
                // repeating the start point. Example: Thickness 0.05 and Depth 0.1 give corners
                // (0,0), (0.1,0), (0.1,0.05), (0,0.05); placement turns X into the depth axis and
                // Y into up.
                sec = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(bfDp, 0, 0), new Point3d(bfDp, th, 0), new Point3d(0, th, 0), new Point3d(0, 0, 0) }).ToNurbsCurve();
                profileHeight = th;
            }
            else if (_section != null)
            {
                sec = _section;
                BoundingBox secBox = _section.GetBoundingBox(Plane.WorldXY);
                // The extent along local Y, which placement maps to up. Example: a section
                // spanning Y from -0.02 to 0.04 gives 0.06.
                profileHeight = secBox.Max.Y - secBox.Min.Y;
            }
            else
            {
                sec = null;
                // Thickness wired without Depth and no drawn section: nothing is swept, but
                // Profile Height still reports the thickness.
                profileHeight = hasTh ? bfTh : 0.0;
            }

            foreach (var path in rails.Paths)
            {
                // Creates the path before any skip, so rails without a result keep empty branches
                // and the output tree matches Rail.
                frames.EnsurePath(path);
                // With no section the loop only creates the empty paths.
                if (sec == null) continue;

                // The rail for this branch.
                Curve rail = RailAt(path);
                if (rail == null) { missingRails++; continue; }
                // Open rails are counted and skipped; only closed rails are swept.
                if (!rail.IsClosed) { openRails++; continue; }

                Plane railPlane;
                // A non-planar rail falls back to a plane through its start with world Z as
                // normal; TrySectionAxes uses this normal only for vertical tangents.
                if (!rail.TryGetPlane(out railPlane, tol * 10)) railPlane = new Plane(rail.PointAtStart, Vector3d.ZAxis);

                // Placement reference: the middle of the wired panel basecurve, pulled onto the rail,
                // with the basecurve's own direction. Without a basecurve the rail start is used.
                // The same rail parameter becomes the sweep seam.
                Curve bc = null;
                if (baseCurves != null && baseCurves.PathExists(path))
                    foreach (var g in baseCurves.get_Branch(path))
                        { var c = ((GH_Curve)(g as GH_Curve))?.Value; if (c != null) { bc = c; break; } }
                double tadj = 0.0;
                Point3d axisPt; Vector3d tVec;
                // Projects the basecurve middle onto the rail; tadj is reused as the sweep seam.
                // The tangent comes from the basecurve, so reversing a basecurve reverses the
                // depth axis (up × tangent), which is how basecurve direction chooses inside or
                // outside.
                if (bc != null && rail.ClosestPoint(bc.PointAt(bc.Domain.Mid), out tadj))
                {
                    axisPt = rail.PointAt(tadj);
                    tVec = bc.TangentAt(bc.Domain.Mid);
                }
                else
                {
                    // With no basecurve, or when the projection fails, the rail start and its
                    // tangent are used, and tadj is set to the start parameter by ClosestPoint.
                    axisPt = rail.PointAtStart;
                    tVec = rail.TangentAtStart;
                    rail.ClosestPoint(axisPt, out tadj);
                }
                // Same axis construction as TryEditorSketchPlane, so a section drawn in the stage
                // lands on each rail with the same orientation.
                if (!TrySectionAxes(railPlane, tVec, out Vector3d uL, out Vector3d nL))
                    { failures++; continue; }
                // X axis = depth, Y axis = up, origin on the rail.
                Plane inst = new Plane(axisPt, uL, nL);
                // The sketch laid on the instance plane EXACTLY as the sweep consumes it.
                Transform placeT = Transform.PlaneToPlane(Plane.WorldXY, inst);
                // Works on a duplicate so _section and the backfill rectangle stay in local
                // coordinates for the next branch and for Write.
                Curve sectionPlaced = sec.DuplicateCurve();
                sectionPlaced.Transform(placeT);

                // The placed section: the same curve the sweep consumes, output per branch as a
                // positioning diagnostic.
                positioned.Append(new GH_Curve(sectionPlaced.DuplicateCurve()), path);

                Curve railFeed = rail.DuplicateCurve();
                // Moves the closed rail's seam to tadj so the sweep starts where the section sits;
                // an exception is ignored, and a result that is no longer closed falls back to the
                // original rail.
                try { railFeed.ChangeClosedCurveSeam(tadj); } catch { }
                if (!railFeed.IsClosed) railFeed = rail;

                Brep[] shapes = null;
                try
                {
                    // First of three attempts: a segmented sweep, then SweepOneRail with a closed
                    // sweep and no global blending, then a plain CreateFromSweep. Each later
                    // attempt runs only when the earlier one threw or returned nothing.
                    shapes = Brep.CreateFromSweepSegmented(railFeed, sectionPlaced, true, tol);
                }
                catch { }
                if (shapes == null || shapes.Length == 0)
                {
                    try
                    {
                        shapes = new SweepOneRail
                        {
                            SweepTolerance = tol,
                            AngleToleranceRadians = angTol,
                            ClosedSweep = true,
                            GlobalShapeBlending = false
                        }.PerformSweep(railFeed, sectionPlaced);
                    }
                    catch { }
                }
                if (shapes == null || shapes.Length == 0)
                {
                    try { shapes = Brep.CreateFromSweep(railFeed, sectionPlaced, true, tol); } catch { }
                }
                // All three attempts failed; the branch stays empty and counts as a failure.
                if (shapes == null || shapes.Length == 0) { failures++; continue; }

                // Joins the sweep pieces; when JoinBreps returns null the raw pieces are used.
                foreach (var j in Brep.JoinBreps(shapes, tol) ?? shapes)
                {
                    if (j == null) continue;
                    Brep sw = j;
                    // An open result is capped at its planar holes; when capping returns null the
                    // open brep is kept.
                    if (!j.IsSolid) sw = j.CapPlanarHoles(tol) ?? j;
                    // Clean: merge the coplanar slivers and split the kinked faces.
                    try { sw.MergeCoplanarFaces(tol); } catch { }
                    // Faces with creases sharper than one degree are split along them; failures in
                    // either clean-up step are ignored.
                    try { sw.Faces.SplitKinkyFaces(Rhino.RhinoMath.ToRadians(1.0), true); } catch { }
                    // Flips inward-facing solids so every stored frame points outward.
                    if (sw.SolidOrientation == BrepSolidOrientation.Inward) sw.Flip();
                    frames.Append(new GH_Brep(sw), path);
                    frameList.Add(sw);
                }
            }

            if (failures > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{failures} frame(s) could not be swept.");
            // Kept as the fallback for the editor's section cut.
            StoreFrames(frameList);
            // The message reads "Backfill" in backfill mode; otherwise it is cleared only when no
            // stage is open, so "EDITING" survives the re-solve that Preview triggers.
            if (_backfillMode)
                Message = "Backfill";
            else if (!IsEditing)
                Message = null;

            // Output order matches RegisterOutputParams.
            DA.SetDataTree(0, frames);
            DA.SetData(1, profileHeight);
            DA.SetDataTree(2, positioned);
        }

        // Section axes at a rail point: 'up' is world Z made perpendicular to the tangent (or, for a
        // vertical tangent, the in-plane normal of the rail, pointing up); 'depth' = up x tangent.
        internal static bool TrySectionAxes(Plane railPlane, Vector3d tangent, out Vector3d depth, out Vector3d up)
        {
            // Both outputs start Unset, so a false return leaves no usable axes.
            depth = Vector3d.Unset;
            up = Vector3d.Unset;
            // A zero-length tangent cannot be normalised and fails.
            if (!tangent.Unitize()) return false;
            // Removes the tangent's component from world Z. Example: tangent (1,0,0) gives up
            // (0,0,1) and depth = Z × X = (0,1,0); tangent (0,1,0) gives depth (-1,0,0).
            up = Vector3d.ZAxis - (Vector3d.ZAxis * tangent) * tangent;
            // A vertical tangent leaves up at zero; up is then the rail-plane normal crossed with
            // the tangent. Example: normal (0,-1,0) and tangent (0,0,1) give up (-1,0,0); it is
            // flipped only when its Z is negative.
            if (!up.Unitize())
            {
                up = Vector3d.CrossProduct(railPlane.ZAxis, tangent);
                if (!up.Unitize()) return false;
                if (up.Z < 0.0) up = -up;
            }
            // depth is perpendicular to both up and the tangent, and its sign follows the tangent
            // direction.
            depth = Vector3d.CrossProduct(up, tangent);
            return depth.Unitize();
        }

        // Keeps the last swept frames as the section-cut fallback of the editor.
        internal void StoreFrames(IEnumerable<Brep> frames)
        {
            // Cleared first, so a solve without frames leaves no stale fallback.
            _lastFrames.Clear();
            if (frames == null) return;
            foreach (var b in frames) if (b != null) _lastFrames.Add(b);
        }

        // The context cut at the sketch plane: every previewed / modelled mesh cut by the plane, plus
        // its naked edges clipped to a thin slab around the plane. Falls back to the last frames.
        private List<Curve> ComputeSectionCut(Plane plane, double tol, double slabHalf)
        {
            var cut = new List<Curve>();
            // An unset plane yields an empty cut and skips the mesh work.
            if (!plane.IsValid) return cut;
            foreach (Mesh mesh in CollectPreviewMeshes())
            {
                if (mesh == null || !mesh.IsValid) continue;
                try
                {
                    // Each mesh is cut by the plane; loops with more than one point become
                    // polyline curves.
                    Polyline[] loops = Intersection.MeshPlane(mesh, plane);
                    if (loops != null)
                        foreach (Polyline pl in loops)
                            if (pl != null && pl.Count > 1) cut.Add(pl.ToPolylineCurve());
                }
                catch { }
                try
                {
                    // Boundary edges of open meshes are added only where they run within slabHalf
                    // of the plane.
                    Polyline[] naked = mesh.GetNakedEdges();
                    if (naked != null)
                        foreach (Polyline pl in naked) AddSlabClipped(pl, plane, slabHalf, cut);
                }
                catch { }
            }
            // The last frames are cut only when no mesh produced anything.
            if (cut.Count == 0)
            {
                foreach (Brep frame in _lastFrames)
                {
                    if (frame == null) continue;
                    try
                    {
                        // Brep-plane intersection; the returned points are ignored and only curves
                        // are kept.
                        if (Intersection.BrepPlane(frame, plane, tol, out Curve[] curves, out Point3d[] points) && curves != null)
                            foreach (Curve crv in curves)
                                if (crv != null) cut.Add(crv);
                    }
                    catch { }
                }
            }
            return cut;
        }

        // Adds the parts of each polyline segment that lie within +-slabHalf of the plane.
        private static void AddSlabClipped(Polyline pl, Plane plane, double slabHalf, List<Curve> outCurves)
        {
            // A polyline with fewer than two points has no segment.
            if (pl == null || pl.Count < 2) return;
            for (int i = 0; i < pl.Count - 1; i++)
            {
                Point3d p0 = pl[i];
                Point3d p1 = pl[i + 1];
                // Signed distances give each segment the form d(t) = d0 + dd·t for t in [0,1]; the
                // slab is |d| ≤ slabHalf.
                double d0 = plane.DistanceTo(p0);
                double dd = plane.DistanceTo(p1) - d0;
                double t0 = 0.0;
                double t1 = 1.0;
                // A segment parallel to the plane is kept whole when inside the slab, otherwise
                // skipped.
                if (Math.Abs(dd) < 1e-12)
                {
                    if (d0 < -slabHalf || d0 > slabHalf) continue;
                }
                else
                {
                    // ta and tb are where d(t) meets -slabHalf and +slabHalf. Example: d0 = -1, d1
                    // = 1, slabHalf 0.1 give dd = 2, ta = 0.45, tb = 0.55, so only the middle
                    // tenth of the segment is kept.
                    double ta = (-slabHalf - d0) / dd;
                    double tb = (slabHalf - d0) / dd;
                    t0 = Math.Max(t0, Math.Min(ta, tb));
                    t1 = Math.Min(t1, Math.Max(ta, tb));
                }
                // An empty interval means the segment never enters the slab.
                if (t1 > t0)
                    outCurves.Add(new LineCurve(p0 + (p1 - p0) * t0, p0 + (p1 - p0) * t1));
            }
        }

        // Meshes of everything visible: the Grasshopper previews and the Rhino model objects
        // (the stage's own seeds and helpers excluded).
        private List<Mesh> CollectPreviewMeshes()
        {
            var meshes = new List<Mesh>();
            GH_Document ghDoc = OnPingDocument();
            if (ghDoc == null) return meshes;
            // Fast render meshing keeps the cut quick at the cost of accuracy.
            MeshingParameters mp = MeshingParameters.FastRenderMesh;

            void AddBrep(Brep brep)
            {
                if (brep == null) return;
                Mesh[] parts = Mesh.CreateFromBrep(brep, mp);
                if (parts == null) return;
                foreach (Mesh part in parts)
                    if (part != null) meshes.Add(part);
            }

            void AddData(IGH_Structure data)
            {
                if (data == null) return;
                foreach (IGH_Goo goo in data.AllData(true))
                {
                    if (goo is GH_Mesh ghMesh)
                    {
                        if (ghMesh.Value != null) meshes.Add(ghMesh.Value);
                    }
                    else if (goo is GH_Brep ghBrep)
                    {
                        if (ghBrep.Value != null) AddBrep(ghBrep.Value);
                    }
                    else if (goo is GH_Surface ghSurface)
                    {
                        if (ghSurface.Value != null) AddBrep(ghSurface.Value);
                    }
                    else if (goo is GH_Box ghBox)
                    {
                        // Boxes are converted to breps and meshed like any brep.
                        if (ghBox.Value.IsValid) AddBrep(ghBox.Value.ToBrep());
                    }
                }
            }

            foreach (IGH_DocumentObject obj in ghDoc.Objects)
            {
                // Hidden objects and objects that cannot preview are skipped.
                if (!(obj is IGH_PreviewObject preview) || preview.Hidden || !preview.IsPreviewCapable) continue;
                if (obj is IGH_Component comp)
                {
                    // For components only the output data counts; their inputs are not read.
                    foreach (IGH_Param output in comp.Params.Output)
                        AddData(output.VolatileData);
                    continue;
                }
                // Free-standing parameters contribute their own data.
                if (obj is IGH_Param param)
                    AddData(param.VolatileData);
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                foreach (RhinoObject ro in doc.Objects)
                {
                    // The stage's seed and helper objects are skipped.
                    if (ro == null || _seedIds.Contains(ro.Id) || _helperIds.Contains(ro.Id)) continue;
                    GeometryBase geo = ro.Geometry;
                    if (geo is Mesh modelMesh)
                    {
                        if (modelMesh.IsValid) meshes.Add(modelMesh);
                    }
                    else if (geo is Brep modelBrep)
                        AddBrep(modelBrep);
                    else if (geo is Extrusion modelExtrusion)
                        AddBrep(modelExtrusion.ToBrep());
                }
            }
            return meshes;
        }

        /// <summary>
        /// IsEditing is true exactly while a stage view is held, which is how SolveInstance and the
        /// add handler know a stage is open.
        /// </summary>
        internal bool HasSection => _section != null;
        internal bool IsEditing => _stageView != null;
        internal bool IsBackfillMode => _backfillMode;

        public override void CreateAttributes()
        {
            // Uses FrameSweepAttributes for this component's canvas attributes.
            m_attributes = new FrameSweepAttributes(this);
        }

        // ---------------- live edit stage ------------
        // Edit Profile opens a floating viewport on the section plane, seeded with the captured
        // section and the rail/basecurve helpers. Draw a closed section (or half of it, mirrored on
        // capture); Preview applies it, Confirm keeps it, Cancel reverts.

        // The stage display mode: a copy of Shaded with a plain white background.
        private static DisplayModeDescription EnsureStageDisplayMode()
        {
            try
            {
                // Reuses the mode once created, so repeated stages do not add more copies.
                DisplayModeDescription existing = DisplayModeDescription.FindByName("Profile Frame");
                if (existing != null) return existing;
                DisplayModeDescription shaded = DisplayModeDescription.FindByName("Shaded");
                if (shaded == null) return null;
                // Copies Shaded under the stage name and gives it a solid white background.
                DisplayModeDescription mode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.CopyDisplayMode(shaded.Id, "Profile Frame"));
                if (mode == null) return null;
                mode.DisplayAttributes.FillMode = DisplayPipelineAttributes.FrameBufferFillMode.SolidColor;
                mode.DisplayAttributes.SetFill(Color.White);
                DisplayModeDescription.UpdateDisplayMode(mode);
                return mode;
            }
            catch
            {
                // Any failure returns null, and BeginEdit then leaves the viewport's display mode
                // unchanged.
                return null;
            }
        }

        private static void PositionStageWindow(RhinoView view, Rectangle rect)
        {
            try
            {
                // Flag 2 is GA_ROOT, the floating view's top-level window; SetWindowPos moves and
                // sizes it with SWP_SHOWWINDOW. A zero handle means no window was found and the
                // view keeps its position.
                IntPtr root = GetAncestor(view.Handle, 2u);   // GA_ROOT
                if (root != IntPtr.Zero)
                    SetWindowPos(root, IntPtr.Zero, rect.X, rect.Y, rect.Width, rect.Height, 0x0040u);   // SWP_SHOWWINDOW
            }
            catch { }
        }

        // The sketch plane of the editor: at the representative basecurve middle (else the lowest
        // rail segment middle), moved onto the middle copy when instance planes are wired.
        private bool TryEditorSketchPlane(Curve rail, double tol, out Plane plane)
        {
            plane = Plane.Unset;
            // Reset first, so a failed derivation leaves no transform from an earlier stage.
            _stageXform = Transform.Identity;
            // Only closed rails give a plane.
            if (rail == null || !rail.IsClosed) return false;

            Plane railPlane;
            if (!rail.TryGetPlane(out railPlane, tol * 10)) railPlane = new Plane(rail.PointAtStart, Vector3d.ZAxis);

            Point3d axisPt; Vector3d tVec;
            // The basecurve middle is used directly here, without the projection onto the rail
            // that SolveInstance applies.
            if (_representativeBaseCurve != null)
            {
                double tb = _representativeBaseCurve.Domain.Mid;
                axisPt = _representativeBaseCurve.PointAt(tb);
                tVec = _representativeBaseCurve.TangentAt(tb);
            }
            else
            {
                // Without a basecurve the segment whose midpoint has the lowest Z is used.
                // Example: a rectangular rail with bottom mid Z = 0 and top mid Z = 2.4 uses the
                // bottom segment.
                Curve[] segs = rail.DuplicateSegments();
                if (segs == null || segs.Length == 0) segs = new[] { rail };
                Curve lowest = null; double bz = double.MaxValue;
                foreach (var sC in segs)
                {
                    Point3d mp = sC.PointAt(sC.Domain.Mid);
                    if (mp.Z < bz) { bz = mp.Z; lowest = sC; }
                }
                if (lowest == null) return false;
                axisPt = lowest.PointAt(lowest.Domain.Mid);
                tVec = lowest.TangentAt(lowest.Domain.Mid);
            }
            // Same axes as the sweep, so local X is depth and local Y is up on the sketch plane.
            if (!TrySectionAxes(railPlane, tVec, out Vector3d uL, out Vector3d nL)) return false;
            plane = new Plane(axisPt, uL, nL);

            // The plane is moved from the source instance to the middle copy. Example: 5 planes
            // use index 2 and 2 planes use index 1.
            if (_representativeGroup != null && _representativeGroup.Count > 1)
            {
                Plane source = _representativeGroup[0];
                Plane middle = _representativeGroup[_representativeGroup.Count / 2];
                if (source.IsValid && middle.IsValid)
                {
                    _stageXform = Transform.PlaneToPlane(source, middle);
                    plane.Transform(_stageXform);
                }
            }
            return true;
        }

        internal void BeginEdit()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            // Needs a solve that found a rail.
            if (_representativeRail == null)
            {
                RhinoApp.WriteLine("Facet: no closed rail wired yet - cannot start the section edit.");
                return;
            }
            double tol = doc.ModelAbsoluteTolerance;
            // Writes _sketchPlane and _stageXform.
            if (!TryEditorSketchPlane(_representativeRail, tol, out _sketchPlane))
            {
                RhinoApp.WriteLine("Facet: could not derive a section plane (is the rail a closed loop?).");
                return;
            }
            // A duplicate is kept for Cancel, or null when there was no section.
            _sectionBackup = _section?.DuplicateCurve();
            _appliedDuringStage = false;
            // Clears the selection, because TryCaptureSection also captures any selected curve.
            doc.Objects.UnselectAll();

            // The rail is moved with _stageXform so it sits at the same copy as the sketch plane.
            Curve stageRail = _representativeRail.DuplicateCurve();
            stageRail.Transform(_stageXform);
            // The box in sketch-plane coordinates gives the rail's extent along up. Example: yMin
            // 0 and yMax 2.4 put the mirror at 1.2.
            BoundingBox railBox = stageRail.GetBoundingBox(_sketchPlane);
            double yMin = railBox.Min.Y;
            double yMax = railBox.Max.Y;
            _mirrorHeight = (yMin + yMax) / 2.0;
            Point3d mirrorOrigin = _sketchPlane.PointAt(0.0, _mirrorHeight);
            _conduit = new FrameStageConduit
            {
                Owner = this,
                SketchPlane = _sketchPlane,
                MirrorXform = Transform.Mirror(new Plane(mirrorOrigin, _sketchPlane.YAxis))
            };
            _conduit.CentreAxis = new Line(_sketchPlane.PointAt(0.0, yMin), _sketchPlane.PointAt(0.0, yMax));
            _conduit.TouchPoint = _sketchPlane.Origin;
            // A clip depth of 0.2 also sets the section-cut slab half-width to 0.1.
            _conduit.ClipDepth = 0.2;
            if (_representativeBaseCurve != null)
            {
                Curve stageBase = _representativeBaseCurve.DuplicateCurve();
                stageBase.Transform(_stageXform);
                // The two basecurve ends let the conduit add a second clipping plane.
                _conduit.BaseEnds = new[] { stageBase.PointAtStart, stageBase.PointAtEnd };
            }
            // Computed once when the stage opens; it is not refreshed while the stage is open.
            _conduit.SectionCut = ComputeSectionCut(_sketchPlane, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, _conduit.ClipDepth * 0.5);
            if (_maxDepth > 1e-9)
                _conduit.MaxDepthGuide = new Line(_sketchPlane.PointAt(_maxDepth, yMin), _sketchPlane.PointAt(_maxDepth, yMax));
            _conduit.Enabled = true;
            _mouse = new FrameStageMouseCallback { Owner = this };
            _mouse.Enabled = true;

            // Stage window: the last used rect, else a square centred on the Rhino main window.
            Rectangle rect = _lastStageRect;
            // A remembered rectangle under 300 by 200 is ignored. Example: a 1920 by 1080 main
            // window gives side = 1080 × 55 / 100 = 594 (clamped between 480 and 900), centred on
            // it.
            if (rect.Width < 300 || rect.Height < 200)
            {
                rect = new Rectangle(120, 120, 700, 700);
                try
                {
                    Eto.Forms.Window main = RhinoEtoApp.MainWindow;
                    if (main != null)
                    {
                        Eto.Drawing.Rectangle mb = main.Bounds;
                        int side = Math.Max(480, Math.Min(Math.Min(mb.Width, mb.Height) * 55 / 100, 900));
                        rect = new Rectangle(mb.X + (mb.Width - side) / 2, mb.Y + (mb.Height - side) / 2, side, side);
                    }
                }
                catch { }
            }

            // The active view's maximized state is remembered and restored after the new view is
            // added, with redraw paused meanwhile.
            RhinoView prevView = doc.Views.ActiveView;
            bool prevMaximized = false;
            try { prevMaximized = prevView != null && prevView.Maximized; } catch { }
            bool redrawEnabled = true;
            try
            {
                redrawEnabled = doc.Views.RedrawEnabled;
                doc.Views.RedrawEnabled = false;
            }
            catch { }
            RhinoView stage = null;
            try
            {
                // Adds a floating Top view named like the stage display mode; the conduit's name
                // check relies on that name.
                stage = doc.Views.Add("Profile Frame", DefinedViewportProjection.Top, rect, false);
                if (stage != null)
                {
                    stage.Floating = true;
                    PositionStageWindow(stage, rect);
                }
            }
            catch { }
            try
            {
                if (prevView != null && prevMaximized && prevView != stage)
                    prevView.Maximized = true;
            }
            catch { }
            try { doc.Views.RedrawEnabled = redrawEnabled; } catch { }
            // On failure the conduit and mouse callback are dropped, before any lock, seed or hook
            // exists.
            if (stage == null)
            {
                _conduit.Enabled = false;
                _conduit = null;
                _mouse.Enabled = false;
                _mouse = null;
                RhinoApp.WriteLine("Facet: could not open the section editor viewport.");
                return;
            }
            _stageView = stage;

            try
            {
                // Snap projection onto the construction plane is turned on for the session; only a
                // change from off is recorded for restoring.
                _savedProjectSnap = ModelAidSettings.ProjectSnapToCPlane;
                _projectSnapChanged = !_savedProjectSnap;
                ModelAidSettings.ProjectSnapToCPlane = true;
            }
            catch
            {
                _projectSnapChanged = false;
            }
            // Aligns the view and its construction plane with the sketch plane, so drawing happens
            // in section coordinates.
            _stageView.ActiveViewport.SetToPlanView(_sketchPlane.Origin, _sketchPlane.XAxis, _sketchPlane.YAxis, true);
            try
            {
                _stageView.ActiveViewport.SetConstructionPlane(new ConstructionPlane { Plane = _sketchPlane });
            }
            catch { }
            try
            {
                RhinoViewport vp = _stageView.ActiveViewport;
                vp.ConstructionGridVisible = false;
                vp.ConstructionAxesVisible = false;
                vp.WorldAxesVisible = false;
                DisplayModeDescription mode = EnsureStageDisplayMode();
                if (mode != null) vp.DisplayMode = mode;
            }
            catch { }

            // Lock the model so only new curves are picked while editing.
            _lockedByStage.Clear();
            try
            {
                // Records only objects that were unlocked, so EndStage unlocks exactly those and
                // objects the user had locked stay locked.
                foreach (RhinoObject ro in doc.Objects)
                    if (!ro.IsLocked) _lockedByStage.Add(ro.Id);
                foreach (Guid id in _lockedByStage)
                    doc.Objects.Lock(id, true);
            }
            catch { }

            _seedIds.Clear();
            var seeds = new List<Curve>();
            if (_section != null)
            {
                // The inverse of the capture's ChangeBasis: the stored local section is placed on
                // the sketch plane.
                Transform toSketch = Transform.PlaneToPlane(Plane.WorldXY, _sketchPlane);
                Curve seed = _section.DuplicateCurve();
                seed.Transform(toSketch);
                seeds.Add(seed);
            }
            // The seed colour is what TryCaptureSection looks for, so unchanged seeds are captured
            // again.
            var seedAttributes = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = SeedColor, DisplayOrder = 1000 };
            // Suppresses the add handler while the stage adds its own objects.
            _suppressAdds = true;
            foreach (Curve seed in seeds)
            {
                Guid seedId = doc.Objects.AddCurve(seed, seedAttributes);
                if (seedId != Guid.Empty)
                {
                    _seedIds.Add(seedId);
                    // Seeds are selected so they can be edited right away.
                    doc.Objects.Select(seedId, true);
                }
            }

            _helperIds.Clear();
            var helperAttributes = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = HelperColor, DisplayOrder = 900 };
            // Helpers follow _stageXform to the middle copy; the origin point and guide are built
            // on the already moved sketch plane.
            void AddHelperCurve(Curve source)
            {
                if (source == null) return;
                Curve helper = source.DuplicateCurve();
                helper.Transform(_stageXform);
                Guid helperId = doc.Objects.AddCurve(helper, helperAttributes);
                if (helperId != Guid.Empty) _helperIds.Add(helperId);
            }
            AddHelperCurve(_representativeRail);
            AddHelperCurve(_representativeBaseCurve);
            Guid originId = doc.Objects.AddPoint(_sketchPlane.Origin, helperAttributes);
            if (originId != Guid.Empty) _helperIds.Add(originId);
            if (_maxDepth > 1e-9)
            {
                var guide = new LineCurve(_sketchPlane.PointAt(_maxDepth, yMin), _sketchPlane.PointAt(_maxDepth, yMax));
                Guid guideId = doc.Objects.AddCurve(guide, helperAttributes);
                if (guideId != Guid.Empty) _helperIds.Add(guideId);
            }
            // Helpers are added after the lock pass, so they are locked here on their own.
            foreach (Guid helperId in _helperIds)
            {
                try { doc.Objects.Lock(helperId, true); } catch { }
            }
            _suppressAdds = false;

            // From here the conduit and mouse callback match the stage by viewport id.
            _conduit.ViewportId = _stageView.ActiveViewport.Id;
            // Half-width of the view: 1.4 × maxDepth, or 0.5 without one, but at least 0.35.
            // Example: maxDepth 0.5 gives 0.7 and 0.1 gives 0.35.
            double half = Math.Max(_maxDepth > 1e-9 ? _maxDepth * 1.4 : 0.5, 0.35);
            // The vertical range covers both the sketch origin and the mirror axis.
            double yLo = Math.Min(-half, _mirrorHeight - half);
            double yHi = Math.Max(half, _mirrorHeight + half);
            BoundingBox zoom = BoundingBox.Empty;
            zoom.Union(_sketchPlane.PointAt(-half, yLo));
            zoom.Union(_sketchPlane.PointAt(half, yLo));
            zoom.Union(_sketchPlane.PointAt(-half, yHi));
            zoom.Union(_sketchPlane.PointAt(half, yHi));
            foreach (Guid seedId in _seedIds)
            {
                RhinoObject ro = doc.Objects.FindId(seedId);
                if (ro != null) zoom.Union(ro.Geometry.GetBoundingBox(false));
            }
            // Inflated by 12% of the diagonal, at least 0.08.
            zoom.Inflate(Math.Max(zoom.Diagonal.Length * 0.12, 0.08));
            _stageView.ActiveViewport.ZoomBoundingBox(zoom);
            doc.Views.ActiveView = _stageView;
            _stageView.Redraw();

            // The handlers are hooked once and stay hooked until EndStage.
            if (!_idleHooked)
            {
                RhinoApp.Idle += OnStageIdle;
                _idleHooked = true;
            }
            // Per-session lists start empty.
            _sessionDrawnIds.Clear();
            _pendingStyleIds.Clear();
            if (!_addsHooked)
            {
                RhinoDoc.AddRhinoObject += OnStageObjectAdded;
                _addsHooked = true;
            }
            // Set after the stage is ready; SolveInstance keeps it while IsEditing is true.
            Message = "EDITING";
            Grasshopper.Instances.RedrawCanvas();
            RhinoApp.WriteLine("Facet: section edit - draw ONE closed section straddling the centreline (dashed). It is auto-mirrored symmetric on Confirm. Cancel discards.");
        }

        internal void ApplyEdit()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            // An unset sketch plane falls back to WorldXY.
            Plane plane = _sketchPlane.IsValid ? _sketchPlane : Plane.WorldXY;
            // A failed capture leaves the section unchanged and the stage open.
            if (!TryCaptureSection(doc, plane, out Curve captured, out HashSet<Guid> sourceIds)) return;
            // Set without an undo record; CancelEdit restores the backup.
            _section = captured;
            _appliedDuringStage = true;
            ExpireSolution(true);
            RhinoApp.WriteLine("Facet: frame preview applied - check the 3D result across the facade. Confirm keeps it, Cancel reverts.");
        }

        internal void ConfirmEdit()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Without a document the stage is closed and nothing is captured.
            if (doc == null)
            {
                EndStage();
                return;
            }
            Plane plane = _sketchPlane.IsValid ? _sketchPlane : Plane.WorldXY;
            // A failed capture keeps the stage open so the user can correct the drawing.
            if (!TryCaptureSection(doc, plane, out Curve captured, out HashSet<Guid> sourceIds)) return;
            // The undo record is taken before _section changes.
            RecordUndoEvent("Set Frame Section");
            _section = captured;
            _appliedDuringStage = false;
            // The captured source curves are deleted; EndStage then removes the remaining seeds,
            // helpers and session curves.
            foreach (Guid id in sourceIds)
            {
                try { doc.Objects.Delete(id, true); } catch { }
            }
            RhinoApp.WriteLine("Facet: frame section set. The x zone on the component clears it.");
            EndStage();
            // Cleared after EndStage, so the following solve no longer sees IsEditing and keeps
            // the message empty.
            Message = null;
            ExpireSolution(true);
            doc.Views.Redraw();
        }

        internal void CancelEdit()
        {
            bool wasApplied = _appliedDuringStage;
            // Restores the pre-edit section, null when none existed.
            _section = _sectionBackup;
            _appliedDuringStage = false;
            EndStage();
            Message = null;
            // A re-solve is needed only when a preview replaced the section.
            if (wasApplied) ExpireSolution(true);
            Grasshopper.Instances.RedrawCanvas();
            RhinoApp.WriteLine("Facet: section edit cancelled - nothing changed.");
        }

        internal void ClearSection()
        {
            // Nothing to clear: no undo record and no re-solve.
            if (_section == null)
            {
                RhinoApp.WriteLine("Facet: no section to clear.");
                return;
            }
            // The undo record is taken before the section is dropped.
            RecordUndoEvent("Clear Frame Section");
            _section = null;
            Message = null;
            RhinoApp.WriteLine("Facet: frame section cleared.");
            ExpireSolution(true);
        }

        // Captures the section from the seed-coloured curves near the sketch plane and the selected
        // curves, in sketch-plane coordinates: the largest closed one, else the open parts joined
        // with their mirror about the mirror axis.
        private bool TryCaptureSection(RhinoDoc doc, Plane plane, out Curve captured, out HashSet<Guid> sourceIds)
        {
            captured = null;
            sourceIds = new HashSet<Guid>();
            var sources = new List<RhinoObject>();
            // Curves count as on the plane when their bounding-box centre lies within 1.0 model
            // units of it.
            double planeBand = 1.0;
            foreach (RhinoObject ro in doc.Objects)
            {
                // Seed-coloured curves count, helpers never; the colour must come from the object,
                // not its layer.
                if (!(ro.Geometry is Curve crv) || _helperIds.Contains(ro.Id)) continue;
                if (ro.Attributes.ColorSource != ObjectColorSource.ColorFromObject) continue;
                if (ro.Attributes.ObjectColor.ToArgb() != SeedColor.ToArgb()) continue;
                if (Math.Abs(plane.DistanceTo(crv.GetBoundingBox(false).Center)) > planeBand) continue;
                if (sourceIds.Add(ro.Id)) sources.Add(ro);
            }
            // Selected curves are added too, and the id set drops duplicates.
            foreach (RhinoObject ro in doc.Objects.GetSelectedObjects(false, false))
            {
                if (ro.Geometry is Curve && !_helperIds.Contains(ro.Id) && sourceIds.Add(ro.Id))
                    sources.Add(ro);
            }

            // Maps world coordinates into the plane's local frame, the same frame SolveInstance
            // maps back onto each rail.
            Transform toLocal = Transform.ChangeBasis(Plane.WorldXY, plane);
            var local = new List<Curve>();
            foreach (RhinoObject ro in sources)
            {
                if (!(ro.Geometry is Curve crv)) continue;
                // Each curve is projected onto the plane first, so local Z is about zero after the
                // change of basis.
                Curve flat = Curve.ProjectToPlane(crv.DuplicateCurve(), plane);
                if (flat == null) continue;
                flat.Transform(toLocal);
                local.Add(flat);
            }
            if (local.Count == 0)
            {
                RhinoApp.WriteLine("Facet: nothing to capture - draw the section on the bottom, then Confirm.");
                return false;
            }

            double tol = doc.ModelAbsoluteTolerance;
            // Mirrors about local Y = _mirrorHeight.
            Transform mirror = Transform.Mirror(new Plane(new Point3d(0.0, _mirrorHeight, 0.0), Vector3d.YAxis));
            List<Curve> closed = local.Where(c => c.IsClosed).ToList();
            Curve best = null;
            if (closed.Count > 0)
            {
                // The closed curve with the largest area wins; open curves are ignored when any
                // closed one exists.
                best = closed.OrderByDescending(CurveArea).FirstOrDefault();
            }
            else
            {
                // Every open part is joined with its mirror. Example: with _mirrorHeight 1.2, a
                // half through (0,1.2), (0,1.1), (0.1,1.1), (0.1,1.2) joins its mirror through
                // (0,1.3) and (0.1,1.3) into a closed 0.1 by 0.2 rectangle.
                var halves = new List<Curve>();
                foreach (Curve part in local)
                {
                    halves.Add(part);
                    Curve mirrored = part.DuplicateCurve();
                    mirrored.Transform(mirror);
                    halves.Add(mirrored);
                }
                Curve[] joined = Curve.JoinCurves(halves, tol * 2.0);
                if (joined != null)
                    best = joined.Where(c => c != null && c.IsClosed).OrderByDescending(CurveArea).FirstOrDefault();
            }
            // Nothing closed could be formed; the section stays as it was.
            if (best == null)
            {
                RhinoApp.WriteLine("Facet: could not form a closed section - draw the bottom half touching the dashed mirror axis at both ends (so it closes when mirrored), or draw a full closed section.");
                return false;
            }
            captured = best;
            return true;
        }

        private static double CurveArea(Curve c)
        {
            // Open curves and failed computations score 0, so they sort last.
            if (c == null || !c.IsClosed) return 0.0;
            try
            {
                return AreaMassProperties.Compute(c)?.Area ?? 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        // Curves/points drawn near the sketch plane during the stage are restyled on the next idle.
        private void OnStageObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            // Ignored outside a stage, while the stage adds its own objects, or without an object.
            if (!IsEditing || _suppressAdds || e?.TheObject == null) return;
            Guid id = e.TheObject.Id;
            if (_seedIds.Contains(id) || _helperIds.Contains(id)) return;
            GeometryBase geo = e.TheObject.Geometry;
            // Only curves and points are restyled.
            if (!(geo is Curve) && !(geo is Rhino.Geometry.Point)) return;
            // Only objects whose bounding-box centre lies within 1.0 of the sketch plane count.
            if (_sketchPlane.IsValid && Math.Abs(_sketchPlane.DistanceTo(geo.GetBoundingBox(false).Center)) > 1.0) return;
            _pendingStyleIds.Add(id);
        }

        private void OnStageIdle(object sender, EventArgs e)
        {
            // Does nothing once the stage view reference is gone.
            if (_stageView == null) return;
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (_pendingStyleIds.Count > 0 && doc != null)
                {
                    foreach (Guid id in _pendingStyleIds)
                    {
                        // Seeds and helpers are never restyled.
                        if (_seedIds.Contains(id) || _helperIds.Contains(id)) continue;
                        RhinoObject ro = doc.Objects.FindId(id);
                        if (ro == null) continue;
                        // Works on a copy of the attributes; the seed colour makes the curve
                        // capturable by TryCaptureSection.
                        ObjectAttributes attributes = ro.Attributes.Duplicate();
                        attributes.ColorSource = ObjectColorSource.ColorFromObject;
                        attributes.ObjectColor = SeedColor;
                        attributes.DisplayOrder = 1000;
                        doc.Objects.ModifyAttributes(id, attributes, true);
                        // Tracked so EndStage deletes what was drawn during the session.
                        _sessionDrawnIds.Add(id);
                    }
                    _pendingStyleIds.Clear();
                    _stageView.Redraw();
                }

                // The stage view was closed by the user -> cancel the edit.
                bool open = false;
                // The stage counts as open while any view's active viewport has the stage viewport
                // id.
                if (doc != null)
                {
                    foreach (RhinoView view in doc.Views)
                    {
                        if (view.ActiveViewport.Id == _stageView.ActiveViewport.Id)
                        {
                            open = true;
                            break;
                        }
                    }
                }
                // The reference is cleared first, so EndStage skips saving the window rectangle
                // and closing a view that no longer exists.
                if (!open)
                {
                    _stageView = null;
                    CancelEdit();
                }
            }
            catch { }
        }

        private void EndStage()
        {
            // Unhooks both event handlers before objects are deleted, so the deletions raise no
            // stage work.
            if (_idleHooked)
            {
                RhinoApp.Idle -= OnStageIdle;
                _idleHooked = false;
            }
            if (_addsHooked)
            {
                RhinoDoc.AddRhinoObject -= OnStageObjectAdded;
                _addsHooked = false;
            }
            // Restores snap projection only when the stage changed it.
            if (_projectSnapChanged)
            {
                try { ModelAidSettings.ProjectSnapToCPlane = _savedProjectSnap; } catch { }
                _projectSnapChanged = false;
            }
            if (_conduit != null)
            {
                _conduit.Enabled = false;
                _conduit = null;
            }
            if (_mouse != null)
            {
                _mouse.Enabled = false;
                _mouse = null;
            }

            // A null document skips the deletions, but the id lists are still cleared.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            foreach (Guid id in _seedIds)
            {
                try { doc?.Objects.Delete(id, true); } catch { }
            }
            _seedIds.Clear();
            foreach (Guid id in _helperIds)
            {
                // Helpers were locked during the stage; each is unlocked, then deleted.
                try { doc?.Objects.Unlock(id, true); doc?.Objects.Delete(id, true); } catch { }
            }
            _helperIds.Clear();
            // Unlocks only the objects the stage locked.
            foreach (Guid id in _lockedByStage)
            {
                try { doc?.Objects.Unlock(id, true); } catch { }
            }
            _lockedByStage.Clear();
            foreach (Guid id in _sessionDrawnIds)
            {
                try { doc?.Objects.Delete(id, true); } catch { }
            }
            _sessionDrawnIds.Clear();
            _pendingStyleIds.Clear();

            // After the user closed the view, only the state above is reset.
            if (_stageView == null) return;
            try
            {
                // The window rectangle is saved so the next stage opens where this one was.
                IntPtr root = GetAncestor(_stageView.Handle, 2u);   // GA_ROOT
                if (root != IntPtr.Zero && GetWindowRect(root, out Win32Rect r))
                    _lastStageRect = new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            }
            catch { }
            try { _stageView.Close(); } catch { }
            _stageView = null;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The section chunk is written only when a section exists.
            if (!base.Write(writer)) return false;
            if (_section != null)
            {
                var secChunk = writer.CreateChunk("FrameSection");
                new GH_Curve(_section).Write(secChunk);
            }
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            // Reset first, so a file without the chunk loads with no section.
            _section = null;
            var secChunk = reader.FindChunk("FrameSection");
            if (secChunk != null)
            {
                var g = new GH_Curve();
                if (g.Read(secChunk) && g.Value != null) _section = g.Value;
            }
            return true;
        }

        // Draws the stage: clipping at the sketch plane, the context cut, the drawn section with its
        // mirrored ghost, the guides, the red frame and the Preview / Confirm / Cancel buttons.
        internal sealed class FrameStageConduit : DisplayConduit
        {
            /// <summary>
            /// Must equal the view name BeginEdit adds, for the name check in IsStage.
            /// </summary>
            public const string StageViewTitle = "Profile Frame";
            public Guid ViewportId;
            public Line CentreAxis;
            public Line? MaxDepthGuide;
            public double ClipDepth;
            public Point3d[] BaseEnds;
            public FrameSweepComponent Owner;
            public List<Curve> SectionCut;
            private DisplayMaterial _contextHatch;
            public bool ConfirmHover;
            public bool CancelHover;
            public bool PreviewHover;
            private DisplayMaterial _hatch;
            private DisplayMaterial _ghostHatch;
            public Plane SketchPlane = Plane.Unset;
            public Transform MirrorXform = Transform.Identity;
            public Point3d TouchPoint = Point3d.Unset;

            private static readonly Color SectionCutColor = Color.FromArgb(140, 140, 140);
            private static readonly Color ContextHatchColor = Color.FromArgb(228, 228, 228);
            private static readonly Color GuideColor = Color.FromArgb(210, 60, 50);
            private static readonly Color HatchColor = Color.FromArgb(255, 200, 145);
            private static readonly Color GhostColor = Color.FromArgb(0, 120, 255);
            private static readonly Color ConfirmFill = Color.FromArgb(95, 168, 106);
            private static readonly Color ConfirmFillHover = Color.FromArgb(116, 194, 127);
            private static readonly Color CancelFill = Color.FromArgb(200, 74, 63);
            private static readonly Color CancelFillHover = Color.FromArgb(224, 95, 82);
            private static readonly Color PreviewFill = Color.FromArgb(62, 124, 184);
            private static readonly Color PreviewFillHover = Color.FromArgb(78, 145, 214);

            public Rectangle ConfirmRect { get; private set; }
            public Rectangle CancelRect { get; private set; }
            public Rectangle PreviewRect { get; private set; }

            private bool IsStage(RhinoViewport vp)
            {
                // The name check covers the draws before ViewportId is set.
                return (ViewportId != Guid.Empty && vp.Id == ViewportId) || string.Equals(vp.Name, StageViewTitle, StringComparison.Ordinal);
            }

            protected override void PreDrawObjects(DrawEventArgs e)
            {
                base.PreDrawObjects(e);
                // Clipping needs the stage viewport, a valid plane and a positive clip depth.
                if (!IsStage(e.Viewport) || !SketchPlane.IsValid || ClipDepth <= 0.0) return;
                Vector3d keep = SketchPlane.ZAxis;
                Vector3d toCamera = e.Viewport.CameraLocation - SketchPlane.Origin;
                // keep is turned to point away from the camera before the first clipping plane is
                // added at the sketch plane.
                if (keep * toCamera > 0.0) keep = -keep;
                e.Display.AddClippingPlane(SketchPlane.Origin, keep);
                if (BaseEnds != null && BaseEnds.Length == 2)
                {
                    double d0 = (BaseEnds[0] - SketchPlane.Origin) * keep;
                    double d1 = (BaseEnds[1] - SketchPlane.Origin) * keep;
                    Point3d far = d0 >= d1 ? BaseEnds[0] : BaseEnds[1];
                    // A second plane, with the opposite normal, goes through the base end that
                    // lies farther along keep, so the view shows a slab between the sketch plane
                    // and that end.
                    e.Display.AddClippingPlane(far, -keep);
                }
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                base.DrawForeground(e);
                if (!IsStage(e.Viewport)) return;
                Rectangle bounds = e.Viewport.Bounds;
                RhinoDoc doc = RhinoDoc.ActiveDoc;

                if (SectionCut != null)
                {
                    // The material is created on first draw and reused.
                    if (_contextHatch == null) _contextHatch = new DisplayMaterial(ContextHatchColor, 0.0);
                    foreach (Curve cutCurve in SectionCut)
                    {
                        if (cutCurve == null || !cutCurve.IsClosed) continue;
                        // Closed cut curves get a light fill; the outlines of all cut curves are
                        // drawn afterwards.
                        Mesh fill = Mesh.CreateFromPlanarBoundary(cutCurve, MeshingParameters.Default, 0.01);
                        if (fill != null) e.Display.DrawMeshShaded(fill, _contextHatch);
                    }
                    foreach (Curve cutCurve in SectionCut)
                        if (cutCurve != null) e.Display.DrawCurve(cutCurve, SectionCutColor, 2);
                }

                if (SketchPlane.IsValid && doc != null)
                {
                    if (_hatch == null) _hatch = new DisplayMaterial(HatchColor, 0.0);
                    if (_ghostHatch == null) _ghostHatch = new DisplayMaterial(Color.FromArgb(165, 205, 255), 0.0);
                    var onPlane = new List<KeyValuePair<RhinoObject, Curve>>();
                    // Every curve whose bounding-box centre is within 1.0 of the plane is drawn,
                    // whatever its colour.
                    foreach (RhinoObject ro in doc.Objects)
                    {
                        if (!(ro.Geometry is Curve crv)) continue;
                        if (Math.Abs(SketchPlane.DistanceTo(crv.GetBoundingBox(false).Center)) <= 1.0)
                            onPlane.Add(new KeyValuePair<RhinoObject, Curve>(ro, crv));
                    }
                    foreach (var item in onPlane)
                    {
                        if (!item.Value.IsClosed) continue;
                        Mesh fill = Mesh.CreateFromPlanarBoundary(item.Value, MeshingParameters.Default, 0.01);
                        if (fill == null) continue;
                        e.Display.DrawMeshShaded(fill, _hatch);
                        Mesh ghost = fill.DuplicateMesh();
                        // Each fill is drawn again, mirrored, as a ghost of the other half.
                        ghost.Transform(MirrorXform);
                        e.Display.DrawMeshShaded(ghost, _ghostHatch);
                    }
                    foreach (var item in onPlane)
                    {
                        e.Display.DrawCurve(item.Value, item.Key.Attributes.DrawColor(doc), 2);
                        Curve ghost = item.Value.DuplicateCurve();
                        ghost.Transform(MirrorXform);
                        e.Display.DrawCurve(ghost, GhostColor, 1);
                    }
                }

                e.Display.DrawLine(CentreAxis, GhostColor, 2);
                if (MaxDepthGuide.HasValue)
                {
                    e.Display.EnableDepthTesting(false);
                    // The max-depth guide is drawn dashed with depth testing off, so geometry
                    // never hides it.
                    e.Display.DrawPatternedLine(MaxDepthGuide.Value, GuideColor, 0x0F0F0F0F, 3);
                    e.Display.EnableDepthTesting(true);
                }
                if (TouchPoint.IsValid)
                    e.Display.DrawPoint(TouchPoint, PointStyle.RoundActivePoint, 7, GhostColor);

                // A red border inset 2 pixels marks the view as the profile editor.
                e.Display.Draw2dRectangle(new Rectangle(bounds.Left + 2, bounds.Top + 2, bounds.Width - 4, bounds.Height - 4), Color.Red, 3, Color.Transparent);
                e.Display.Draw2dText("PROFILE EDIT", Color.Red, new Point2d(bounds.Left + bounds.Width / 2.0, bounds.Bottom - 26), true, 16, "Segoe UI Semibold");

                // Buttons are 96 by 28, 12 pixels from the top right, 8 apart. Example: with the
                // viewport's right edge at 700, Cancel starts at 592, Confirm at 488 and Preview
                // at 384.
                CancelRect = new Rectangle(bounds.Right - 12 - 96, bounds.Top + 12, 96, 28);
                ConfirmRect = new Rectangle(CancelRect.Left - 8 - 96, bounds.Top + 12, 96, 28);
                PreviewRect = new Rectangle(ConfirmRect.Left - 8 - 96, bounds.Top + 12, 96, 28);
                DrawButton(e, PreviewRect, "Preview", PreviewHover ? PreviewFillHover : PreviewFill);
                DrawButton(e, ConfirmRect, "Confirm", ConfirmHover ? ConfirmFillHover : ConfirmFill);
                DrawButton(e, CancelRect, "Cancel", CancelHover ? CancelFillHover : CancelFill);
            }

            private static void DrawButton(DrawEventArgs e, Rectangle rect, string text, Color fill)
            {
                // The rounded rectangle is drawn from its centre, edge and fill in one colour,
                // with the label centred on it.
                e.Display.DrawRoundedRectangle(new PointF(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f), rect.Width, rect.Height, 6f, fill, 1f, fill);
                e.Display.Draw2dText(text, Color.White, new Point2d(rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0), true, 13, "Segoe UI Semibold");
            }
        }

        // Routes clicks on the stage buttons and tracks their hover state.
        private sealed class FrameStageMouseCallback : MouseCallback
        {
            /// <summary>
            /// The component whose conduit and edit methods the callback uses.
            /// </summary>
            public FrameSweepComponent Owner;

            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                FrameStageConduit conduit = Owner?._conduit;
                // Clicks in other views, or with no conduit, are left alone.
                if (conduit == null || e.View == null || e.View.ActiveViewport.Id != conduit.ViewportId) return;
                if (conduit.PreviewRect.Contains(e.ViewportPoint))
                {
                    // Cancelling the event stops Rhino from also handling the click as a pick.
                    e.Cancel = true;
                    Owner.ApplyEdit();
                    return;
                }
                if (conduit.ConfirmRect.Contains(e.ViewportPoint))
                {
                    e.Cancel = true;
                    Owner.ConfirmEdit();
                    return;
                }
                if (conduit.CancelRect.Contains(e.ViewportPoint))
                {
                    e.Cancel = true;
                    Owner.CancelEdit();
                }
            }

            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                FrameStageConduit conduit = Owner?._conduit;
                if (conduit == null || e.View == null || e.View.ActiveViewport.Id != conduit.ViewportId) return;
                bool confirm = conduit.ConfirmRect.Contains(e.ViewportPoint);
                bool cancel = conduit.CancelRect.Contains(e.ViewportPoint);
                bool preview = conduit.PreviewRect.Contains(e.ViewportPoint);
                // Repaints only when a hover state changes.
                if (confirm != conduit.ConfirmHover || cancel != conduit.CancelHover || preview != conduit.PreviewHover)
                {
                    conduit.ConfirmHover = confirm;
                    conduit.CancelHover = cancel;
                    conduit.PreviewHover = preview;
                    e.View.Redraw();
                }
            }
        }

        /// <summary>
        /// Field order matches the Win32 RECT that GetWindowRect fills.
        /// </summary>
        private struct Win32Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
