/*
 * Stores a closed section profile that the user draws in a Rhino viewport, and places it onto
 * every panel plane in the Planes tree. SolveInstance first picks a representative panel with
 * SelectRepresentative. For each branch it then flows the stored curves along that panel's
 * basecurve (FlowOntoPanel), or falls back to rigid placement at the panel's end frames
 * (PlaceRigid). Editing runs BeginEdit, which opens a floating staged view with a display conduit
 * and a mouse callback, then Preview (ApplyEdit), Confirm (ConfirmEdit) or Cancel (CancelEdit);
 * the last two both finish in EndStage, which unhooks the events, restores the snap setting,
 * deletes the temporary objects and unlocks what the stage locked. The curves are kept in
 * _override and _overrideEnd in profile-frame coordinates, persisted through Write/Read, and can
 * be passed between components through static clipboard fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using GH_IO.Serialization;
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
    /// A profile slot: the section is drawn in a staged editor view and stored
    /// once as CLOSED curves in profile-frame coordinates (start curves and end
    /// curves, split at the basecurve midpoint). On output it is RE-BASED ONTO
    /// EVERY INPUT PLANE: FLOWED along each panel's basecurve where one is
    /// wired, otherwise placed rigidly at the panel's end frames. The "M"
    /// toggle mirrors the start curves to the far end (and vice versa).
    /// </summary>
    [Guid("A3D91C57-8B24-4F6E-9D01-52C7E4A8F1B9")]
    public class FacetProfileComponent : FacadeComponentBase
    {
        /// <summary>
        /// MaxDepth input. SolveInstance resets it to 0 on every solve, so an unwired input leaves
        /// it at 0, and BeginEdit then skips the dashed guide because it draws only when this
        /// exceeds 1e-9.
        /// </summary>
        private protected double _maxDepth;
        // "M" toggle: on output the stored curves are mirrored to the other end
        // of the basecurve; the edit stage shows the mirrored ghost.
        private protected bool _mirror;
        private const int CornerMode = 3;
        /// <summary>
        /// The floating editor view. A non-null value is what IsEditing means. BeginEdit sets it,
        /// and it is cleared by EndStage, or by OnStageIdle when the user closes the view.
        /// </summary>
        private RhinoView _stageView;
        /// <summary>
        /// Basecurve of the panel chosen by SelectRepresentative, possibly a moved copy. Its
        /// endpoints define the start/end frames curves are captured in and seeded from, and its
        /// chord length becomes _refLength on capture.
        /// </summary>
        private protected Curve _representativeBase;
        /// <summary>
        /// Guards for the AddRhinoObject and Idle subscriptions (see also _idleHooked), so repeated
        /// BeginEdit calls never subscribe the same handler twice and EndStage unsubscribes only
        /// what was added.
        /// </summary>
        private bool _addsHooked;
        /// <summary>
        /// True only while BeginEdit adds its own seed and helper objects, so OnStageObjectAdded
        /// doesn't queue them for restyling.
        /// </summary>
        private bool _suppressAdds;
        /// <summary>
        /// Snap setting before the session. EndStage writes it back only when _projectSnapChanged
        /// is set, which happens only if the session had to switch projection on.
        /// </summary>
        private bool _savedProjectSnap;
        private bool _projectSnapChanged;
        /// <summary>
        /// Copies of the stored profile, mirror flag and reference length taken at BeginEdit.
        /// CancelEdit always restores the mirror flag, but restores the lists and length only when
        /// a Preview wrote into the live fields (_appliedDuringStage).
        /// </summary>
        private List<Curve> _overrideBackup;
        private List<Curve> _overrideEndBackup;
        private bool _mirrorBackup;
        private bool _appliedDuringStage;
        /// <summary>
        /// Display conduit and mouse callback alive for the duration of one edit session; EndStage
        /// disables and drops both.
        /// </summary>
        private StageFrameConduit _frameConduit;
        private StageMouseCallback _mouse;
        private bool _idleHooked;
        /// <summary>
        /// Used by StableDepthSide: a computed side vector is flipped only when its dot product
        /// with the panel plane's Y axis is below -0.15. A nearly perpendicular side, e.g. dot
        /// -0.1, keeps its own direction.
        /// </summary>
        private const double DepthAnchorThreshold = 0.15; // flip the depth side only when clearly opposed
        /// <summary>
        /// Chord length of the representative basecurve when the profile was captured.
        /// FlowOntoPanel uses it as the source line length, e.g. 3.0 lays the stored curves against
        /// the segment x = 0..3; it is 0 when never captured or cleared.
        /// </summary>
        private protected double _refLength;
        private double _refLengthBackup;
        /// <summary>
        /// Process-wide clipboard shared by every instance of this component: Copy Profile fills it
        /// and Paste Profile on any instance reads it.
        /// </summary>
        private static List<Curve> _clipboardStart;
        private static List<Curve> _clipboardEnd;
        private static bool _clipboardMirror;
        private static double _clipboardRefLength;

        /// <summary>
        /// Win32 constants: GA_ROOT asks GetAncestor for the top-level window, SWP_SHOWWINDOW makes
        /// SetWindowPos show it.
        /// </summary>
        private const uint GA_ROOT = 2;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Resolves the top-level window of the floating view, so its screen rectangle can be set
        /// on open and read back on close.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        /// <summary>
        /// Moves and resizes the floating view's top-level window in PositionStageWindow.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Reads the floating window's rectangle in EndStage so the next session reopens in the
        /// same place.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hwnd, out Win32Rect rect);

        /// <summary>
        /// Start-side curves, in the start chord frame: X runs from the basecurve start toward the
        /// end, Y is the depth side, Z is the plane normal.
        /// </summary>
        private protected readonly List<Curve> _override = new List<Curve>();
        /// <summary>
        /// End-side curves, in the end chord frame: origin at the basecurve end with X pointing
        /// back along the chord, so X measures distance inward from the end.
        /// </summary>
        private protected readonly List<Curve> _overrideEnd = new List<Curve>();
        /// <summary>
        /// Plane the next edit session stages on, set by SelectRepresentative; BeginEdit refuses to
        /// start while it is invalid.
        /// </summary>
        private protected Plane _lastPlane = Plane.WorldXY;   // last input plane (frame anchor)
        /// <summary>
        /// Plane the stage view, construction plane and capture use. It is derived from _lastPlane
        /// in BeginEdit and stays Unset until the first session.
        /// </summary>
        private Plane _sketchPlane = Plane.Unset;             // stage anchor
        /// <summary>
        /// Ids of the orange seed copies of the stored profile, the blue helper objects, and the
        /// objects the stage locked; EndStage deletes the first two and unlocks the third.
        /// </summary>
        private readonly List<Guid> _seedIds = new List<Guid>();
        private readonly List<Guid> _helperIds = new List<Guid>();
        private readonly List<Guid> _lockedByStage = new List<Guid>();
        // curves drawn during the session (styled orange), deleted when the stage ends
        private readonly List<Guid> _sessionDrawnIds = new List<Guid>();
        // newly added objects waiting for the orange style: the Add event only
        // queues them and the Idle tick (OnStageIdle) modifies the attributes.
        private readonly List<Guid> _pendingStyleIds = new List<Guid>();
        /// <summary>
        /// Offset of the front clipping plane from the sketch plane. It also sets the capture reach
        /// max(1.5 × |offset|, 0.5), which is 1.5 with the default of 1.0.
        /// </summary>
        private double _cutOffset = 1.0; // depth of the stage's clipping strip
        // viewport ids of every editor view opened in this session
        private static readonly HashSet<Guid> _stageViewportIds = new HashSet<Guid>();

        /// <summary>
        /// Registers the name, nickname, description, category and subcategory that Grasshopper
        /// shows for the component.
        /// </summary>
        public FacetProfileComponent()
          : base("Profile Linear", "Profile Linear",
                 "A profile slot: draw the section in the staged editor and it is stored in the script and FLOWED along each panel's basecurve (follows bends, resolves kinks via the Facet flow engine); panels without a usable basecurve get rigid end-frame placement.",
                 "Facet", "  Profiles")
        { }

        /// <summary>
        /// Must match the Guid attribute on the class; Grasshopper uses it to identify the
        /// component in saved files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A3D91C57-8B24-4F6E-9D01-52C7E4A8F1B9");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("FacetProfile");

        /// <summary>
        /// True when either end list holds a curve; HasProfile below uses the same test.
        /// </summary>
        internal bool HasOverride => _override.Count > 0 || _overrideEnd.Count > 0;

        internal bool MirrorOn => _mirror;

        internal bool HasProfile => _override.Count > 0 || _overrideEnd.Count > 0;

        /// <summary>
        /// Records an undo event and flips the mirror flag. During an edit only the views are
        /// redrawn, since the conduit reads MirrorOn for the ghost; otherwise the solution is
        /// recomputed. CancelEdit restores the flag from its backup.
        /// </summary>
        internal void ToggleMirror()
        {
            RecordUndoEvent("Toggle Profile Mirror");
            _mirror = !_mirror;
            if (IsEditing)
            {
                _stageView?.Redraw();
                Grasshopper.Instances.RedrawCanvas();
                return;
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// SolveInstance reads these inputs by index 0 to 4, so their order must not change; only
        /// Planes is required.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("Planes", "Planes", "The profile base planes PER PANEL ({surface; floor; panel}, first plane per branch used; empty branches = inactive slots, preserved in the output). The drawn profile is stored once and re-based onto every panel on output.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("BaseCurves", "BaseCurves", "Panel basecurves, tree-matched to Planes. Wired: the drawn profile is FLOWED along each panel's basecurve (bends and kinks included) per the Fit and Corner modes; the M toggle mirrors the start curves to the far end. Unwired (or per-branch missing): rigid placement on the panel plane.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("MaxDepth", "MaxDepth", "Optional: the facade depth the joint calculation assumes (wire the same value as PanelGap's Depth). The edit session shows a dashed red guide at this offset from the basecurve - a profile crossing it near the panel ends will overlap the neighboring panel.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("InstancePlanes", "InstancePlanes", "Optional block instance planes (per branch: FIRST plane = the source panel, the rest = its copies). Wired: the representative slot prefers REPEATING panels (highest instance count, un-kinked, longest) over one-off custom/trimmed panels, and the edit session stages at a MIDDLE instance so the sketch has real neighbors for context. The stored profile and the output are unaffected - re-based onto every panel as always.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Fit", "Fit", "Flow fit mode: 0 = Rigid-Start (pure 1:1 mapping from the basecurve start - no gap logic; anything past the basecurve end is cut off). 1 = Stretch (the layout spans the whole basecurve). 2 = Rigid-Gaps (profiles keep their true size, the gaps absorb the length difference both ways - end profiles anchor to the basecurve end; a too-short basecurve packs the profiles at 0 gap and cuts the overflow).", GH_ParamAccess.item, 2);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        /// <summary>
        /// A single tree output, tree-matched to Planes; SolveInstance writes it at index 0.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Profile", "Profile", "The drawn profile re-based onto every panel's plane, tree-matched to Planes. Empty until a profile is drawn via Edit Profile (the profile is stored in the script file).", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Swaps in custom canvas attributes for this component.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new FacetProfileAttributes(this);
        }

        /// <summary>
        /// Builds the whole output tree in one pass over the input trees, then sets the EDITING
        /// message while a session is open.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without a license the solve ends here with no output written.
            if (!EnsureLicensed())
                return;
            // All inputs are read as trees, so any iteration after the first would only rebuild
            // the same output.
            if (DA.Iteration > 0)
                return;

            GH_Structure<GH_Plane> planes = null;
            DA.GetDataTree(0, out planes);
            GH_Structure<GH_Curve> baseCurves = null;
            DA.GetDataTree(1, out baseCurves);
            _maxDepth = 0.0;
            DA.GetData(2, ref _maxDepth);
            GH_Structure<GH_Plane> instancePlanes = null;
            DA.GetDataTree(3, out instancePlanes);
            // Fit mapping: values ≤ 0 give RigidStart, exactly 1 gives Stretch, anything else
            // gives RigidGaps; e.g. -3 gives RigidStart and 7 gives RigidGaps.
            int fitInput = 2;
            DA.GetData(4, ref fitInput);
            FlowFitMode fit = fitInput <= 0 ? FlowFitMode.RigidStart
                            : fitInput == 1 ? FlowFitMode.Stretch
                            : FlowFitMode.RigidGaps;

            // Runs on every solve, even without a stored profile, so _lastPlane and
            // _representativeBase are current when Edit Profile is clicked.
            SelectRepresentative(planes, baseCurves, instancePlanes, Plane.Unset);

            if ((_override.Count > 0 || _overrideEnd.Count > 0) && planes != null && !planes.IsEmpty)
            {
                // Falls back to 0.001 when there is no active document.
                double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                // Profiles saved without a reference length read back as 0; they then use the
                // representative basecurve's chord length as the source length.
                double srcLen = _refLength;
                if (srcLen <= tol && _representativeBase != null)
                    srcLen = _representativeBase.PointAtStart.DistanceTo(_representativeBase.PointAtEnd);

                var output = new GH_Structure<GH_Curve>();
                // Collects flow warnings and notes from all branches; the set drops duplicates so
                // each message is raised once.
                var surfaced = new HashSet<string>();
                foreach (GH_Path path in planes.Paths)
                {
                    // The path is created before any skip, so empty or invalid-plane branches
                    // still appear, empty, in the output and the tree stays matched to Planes.
                    output.EnsurePath(path);
                    IList branch = planes.get_Branch(path);
                    if (branch.Count == 0)
                        continue;
                    Plane plane = (branch[0] as GH_Plane)?.Value ?? Plane.Unset;
                    if (!plane.IsValid)
                        continue;

                    Curve baseCurve = FirstCurveAt(baseCurves, path);
                    List<Curve> placed = null;
                    // FlowOntoPanel returns null when the panel can't be flowed (no valid frame,
                    // basecurve off the plane, reversed end, or no source length); those panels
                    // fall back to rigid end-frame placement.
                    if (baseCurve != null)
                        placed = FlowOntoPanel(srcLen, baseCurve, plane, fit, tol, surfaced);
                    if (placed == null)
                        placed = PlaceRigid(plane, baseCurve);
                    foreach (Curve curve in placed)
                        output.Append(curve != null ? new GH_Curve(curve) : null, path);
                }
                foreach (string message in surfaced)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
                DA.SetDataTree(0, output);
            }
            else
            {
                // No stored profile, or no planes: emit the empty, path-preserving tree.
                EmitEmptyTree(DA, planes);
            }
            Message = IsEditing ? "EDITING" : null;
        }

        /// <summary>
        /// Moves the basecurve into its start chord frame, checks that it is usable there, lays the
        /// stored curves along a straight source segment, flows them onto the local basecurve with
        /// FlowEngine, and maps the result back to the panel. Returns null to request rigid
        /// placement.
        /// </summary>
        private List<Curve> FlowOntoPanel(double srcLen, Curve baseCurve, Plane plane, FlowFitMode fit, double tol, HashSet<string> surfaced)
        {
            Plane frame = ProfileFrameFor(baseCurve, plane, false);
            if (!frame.IsValid)
                return null;

            Curve localBase = baseCurve.DuplicateCurve();
            // After ChangeBasis the basecurve starts at the origin with its chord along +X;
            // ChordFrameFor's fallback frame does not give that alignment.
            localBase.Transform(Transform.ChangeBasis(Plane.WorldXY, frame));
            BoundingBox box = localBase.GetBoundingBox(false);
            // Flatness tolerance is the larger of 10 × tol and 1% of the length; e.g. tol 0.001
            // and length 3 gives 0.03. A basecurve that leaves the profile plane by more than this
            // is not flowed.
            double flatTol = Math.Max(tol * 10.0, localBase.GetLength() * 0.01);
            if (Math.Max(Math.Abs(box.Min.Z), Math.Abs(box.Max.Z)) > flatTol)
                return null;
            Point3d end = localBase.PointAtEnd;
            // The end must lie ahead on +X and near the X axis in frame coordinates.
            if (end.X <= tol || Math.Abs(end.Y) > flatTol)
                return null;
            if (srcLen <= tol)
                return null;

            var profiles = new List<Curve>();
            // Reflection across the plane x = srcLen/2, mapping x to srcLen − x. With srcLen 3, a
            // curve spanning x 0..0.2 lands at 2.8..3.0, and end-frame curves, which measure x
            // from the end, land at the far end of the source segment.
            Transform mirror = Transform.Mirror(new Plane(new Point3d(srcLen * 0.5, 0.0, 0.0), Vector3d.XAxis));
            // Start curves go in as stored; with mirroring on, their reflection is added at the
            // far end.
            foreach (Curve curve in _override)
            {
                profiles.Add(curve.DuplicateCurve());
                if (_mirror)
                {
                    Curve mirrored = curve.DuplicateCurve();
                    mirrored.Transform(mirror);
                    profiles.Add(mirrored);
                }
            }
            // End curves are always reflected to the far end; with mirroring on, an unreflected
            // copy is also kept at the start.
            foreach (Curve curve in _overrideEnd)
            {
                Curve atEnd = curve.DuplicateCurve();
                atEnd.Transform(mirror);
                profiles.Add(atEnd);
                if (_mirror)
                    profiles.Add(curve.DuplicateCurve());
            }
            // Orders profiles from start to end by bounding-box centre X before they are handed to
            // the flow engine.
            profiles = profiles.OrderBy(c => c.GetBoundingBox(false).Center.X).ToList();

            List<Curve> flowed = FlowEngine.Run(
                new LineCurve(new Point3d(0.0, 0.0, 0.0), new Point3d(srcLen, 0.0, 0.0)),
                profiles, localBase, fit, tol, 3,
                out _, out List<string> warnings, out List<string> notes, null);
            // Warnings and notes are pooled in the caller's set and raised as runtime warnings
            // after all branches are done.
            foreach (string warning in warnings)
                surfaced.Add(warning);
            foreach (string note in notes)
                surfaced.Add(note);

            // Inverse of the ChangeBasis above: takes flowed curves from frame coordinates back to
            // world space on this panel.
            Transform toPanel = Transform.PlaneToPlane(Plane.WorldXY, frame);
            var result = new List<Curve>();
            foreach (Curve curve in flowed)
            {
                if (curve == null)
                {
                    result.Add(null);
                }
                else
                {
                    curve.Transform(toPanel);
                    result.Add(curve);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first non-null curve in the branch at path. Returns null for a null tree or
        /// path, a missing branch, or a branch without curves.
        /// </summary>
        private protected static Curve FirstCurveAt(GH_Structure<GH_Curve> tree, GH_Path path)
        {
            if (tree == null || path == null || !tree.PathExists(path))
                return null;
            foreach (object item in tree.get_Branch(path))
            {
                Curve curve = (item as GH_Curve)?.Value;
                if (curve != null)
                    return curve;
            }
            return null;
        }

        /// <summary>
        /// Writes an output tree with every Planes path and no items, and adds a remark asking for
        /// a profile.
        /// </summary>
        private protected void EmitEmptyTree(IGH_DataAccess DA, GH_Structure<GH_Plane> planes)
        {
            var empty = new GH_Structure<GH_Curve>();
            if (planes != null)
            {
                foreach (GH_Path path in planes.Paths)
                    empty.EnsurePath(path);
            }
            DA.SetDataTree(0, empty);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No profile set - click Edit Profile and draw one (it is stored in the script file).");
        }

        /// <summary>
        /// Picks the panel used to stage the editor. Candidates are ranked by these criteria in
        /// order: repeating-and-straight first, then straight, then repeating (several instances,
        /// no kink), then higher instance count, then unkinked, then longer. Example: a straight
        /// panel with 4 unkinked instances beats a longer one-off straight panel at the first test.
        /// It then sets _lastPlane, moved to a middle instance when instance planes exist. A valid
        /// explicitSketch overrides the plane choice; SolveInstance passes Unset.
        /// </summary>
        private protected void SelectRepresentative(GH_Structure<GH_Plane> planes, GH_Structure<GH_Curve> baseCurves, GH_Structure<GH_Plane> instancePlanes, Plane explicitSketch)
        {
            GH_Path bestPath = null;
            List<Plane> bestInstances = null;
            int bestAnchor = 0;
            if (planes != null)
            {
                double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                double bestLength = -1.0;
                bool bestKinked = true;
                bool bestLinear = false;
                int bestCount = 0;
                foreach (GH_Path path in planes.Paths)
                {
                    if (!PlaneAt(path).IsValid)
                        continue;

                    Curve baseCurve = FirstCurveAt(baseCurves, path);
                    // A missing basecurve counts as unkinked, non-linear and of length 0; missing
                    // instance planes count as one instance.
                    bool kinked = HasKink(baseCurve);
                    bool linear = baseCurve?.IsLinear(tol) ?? false;
                    double length = baseCurve == null ? 0.0 : baseCurve.GetLength();
                    List<Plane> instances = InstancePlanesFor(path, PlaneAt(path), out int anchor);
                    int count = instances?.Count ?? 1;

                    bool better;
                    if (bestPath == null)
                    {
                        better = true;
                    }
                    else
                    {
                        // Non-short-circuit & on booleans: the result is the same as &&.
                        bool repeatingStraight = (count > 1 && !kinked) & linear;
                        bool bestRepeatingStraight = (bestCount > 1 && !bestKinked) & bestLinear;
                        bool repeating = count > 1 && !kinked;
                        bool bestRepeating = bestCount > 1 && !bestKinked;
                        if (repeatingStraight != bestRepeatingStraight)
                            better = repeatingStraight;
                        else if (linear != bestLinear)
                            better = linear;
                        else if (repeating != bestRepeating)
                            better = repeating;
                        else if (count != bestCount)
                            better = count > bestCount;
                        else if (kinked != bestKinked)
                            better = !kinked;
                        else
                            better = length > bestLength;
                    }

                    if (better)
                    {
                        bestPath = path;
                        bestLength = length;
                        bestKinked = kinked;
                        bestLinear = linear;
                        bestCount = count;
                        bestInstances = instances;
                        bestAnchor = anchor;
                    }
                }
            }

            // Set even when no path qualified; FirstCurveAt then yields null.
            _representativeBase = FirstCurveAt(baseCurves, bestPath);
            if (explicitSketch.IsValid)
            {
                _lastPlane = explicitSketch;
                return;
            }
            if (planes == null)
                return;

            // Second pass: remembers the first valid plane as a fallback and stops at the winning
            // path, taking its first plane.
            Plane firstValid = Plane.Unset;
            Plane bestPlane = Plane.Unset;
            foreach (GH_Path path in planes.Paths)
            {
                IList branch = planes.get_Branch(path);
                Plane candidate;
                if (branch.Count <= 0)
                    candidate = Plane.Unset;
                else if (branch[0] is GH_Plane ghPlane)
                    candidate = ghPlane.Value;
                else
                    candidate = Plane.Unset;

                if (!candidate.IsValid)
                    continue;
                if (!firstValid.IsValid)
                    firstValid = candidate;
                if (bestPath != null && path.CompareTo(bestPath) == 0)
                {
                    bestPlane = candidate;
                    break;
                }
            }

            // If the winner's plane wasn't found, the first valid plane is used; if none is valid,
            // _lastPlane keeps its earlier value.
            Plane chosen = bestPlane.IsValid ? bestPlane : firstValid;
            if (chosen.IsValid)
                _lastPlane = chosen;

            // stage at a MIDDLE instance so the sketch has real neighbors
            if (bestPlane.IsValid && bestInstances != null && bestInstances.Count > 1)
            {
                // Anchor is the instance that matched this slot, clamped into range; the target is
                // the middle instance, e.g. index 5 / 2 = 2 of five. The same plane-to-plane move
                // is applied to the staging plane and to the representative basecurve so they stay
                // in register.
                Plane anchorPlane = bestInstances[Math.Min(bestAnchor, bestInstances.Count - 1)];
                Plane middlePlane = bestInstances[bestInstances.Count / 2];
                if (anchorPlane.IsValid && middlePlane.IsValid)
                {
                    Transform move = Transform.PlaneToPlane(anchorPlane, middlePlane);
                    Plane staged = bestPlane;
                    staged.Transform(move);
                    if (_representativeBase != null)
                    {
                        // The transform is applied to a duplicate, leaving the curve held in the
                        // input tree in place.
                        _representativeBase = _representativeBase.DuplicateCurve();
                        _representativeBase.Transform(move);
                    }
                    _lastPlane = staged;
                }
            }

            // First plane of the branch at path, or Unset when the tree, path or branch is missing
            // or the item isn't a plane.
            Plane PlaneAt(GH_Path path)
            {
                if (planes == null || path == null || !planes.PathExists(path))
                    return Plane.Unset;
                IList branch = planes.get_Branch(path);
                if (branch.Count <= 0)
                    return Plane.Unset;
                return (branch[0] as GH_Plane)?.Value ?? Plane.Unset;
            }

            // The slot's own branch of valid instance planes wins. Otherwise it scans every
            // instance branch for the plane whose origin is nearest to the slot plane and accepts
            // that branch only within max(10 × tol, 0.01), e.g. 0.01 for tol 0.001. anchorIndex is
            // the matching plane's position in the returned list, and is 0 on failure.
            List<Plane> InstancePlanesFor(GH_Path path, Plane slotPlane, out int anchorIndex)
            {
                anchorIndex = 0;
                if (instancePlanes == null || instancePlanes.IsEmpty)
                    return null;

                if (path != null && instancePlanes.PathExists(path))
                {
                    List<Plane> own = ValidPlanes(instancePlanes.get_Branch(path));
                    if (own.Count > 0)
                        return own;
                }
                if (!slotPlane.IsValid)
                    return null;

                double matchTol = Math.Max((RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001) * 10.0, 0.01);
                List<Plane> nearest = null;
                double nearestDistance = double.MaxValue;
                foreach (GH_Path instancePath in instancePlanes.Paths)
                {
                    List<Plane> candidates = ValidPlanes(instancePlanes.get_Branch(instancePath));
                    if (candidates.Count == 0)
                        continue;
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        double distance = candidates[i].Origin.DistanceTo(slotPlane.Origin);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = candidates;
                            anchorIndex = i;
                        }
                    }
                }
                if (nearestDistance > matchTol)
                {
                    anchorIndex = 0;
                    return null;
                }
                return nearest;
            }

            // Keeps only valid planes, in branch order; non-plane items are dropped.
            static List<Plane> ValidPlanes(IList branch)
            {
                var valid = new List<Plane>();
                foreach (object item in branch)
                {
                    Plane plane = (item as GH_Plane)?.Value ?? Plane.Unset;
                    if (plane.IsValid)
                        valid.Add(plane);
                }
                return valid;
            }
        }

        /// <summary>
        /// Rigid fallback. Start curves go to the tangent frame at the basecurve start, or to the
        /// panel plane itself when there is no basecurve. End curves go to the end tangent frame,
        /// and only when a basecurve exists. Mirroring adds swapped-end copies, and the result is
        /// sorted along the panel.
        /// </summary>
        private protected List<Curve> PlaceRigid(Plane plane, Curve baseCurve)
        {
            var placed = new List<Curve>();
            // With no basecurve, EndFrameFor returns the panel plane, so start curves sit at the
            // plane's origin.
            Transform toStart = Transform.PlaneToPlane(Plane.WorldXY, EndFrameFor(baseCurve, plane, false));
            foreach (Curve curve in _override)
            {
                Curve copy = curve.DuplicateCurve();
                copy.Transform(toStart);
                placed.Add(copy);
            }
            if (_overrideEnd.Count > 0 && baseCurve != null)
            {
                Transform toEnd = Transform.PlaneToPlane(Plane.WorldXY, EndFrameFor(baseCurve, plane, true));
                foreach (Curve curve in _overrideEnd)
                {
                    Curve copy = curve.DuplicateCurve();
                    copy.Transform(toEnd);
                    placed.Add(copy);
                }
            }

            if (_mirror && placed.Count > 0)
            {
                // Stays null on the tangent branch, which adds its copies directly; set only for
                // the chord and no-basecurve fallbacks, which reflect every placed curve.
                Transform? mirror = null;
                if (baseCurve != null)
                {
                    Vector3d tangent = baseCurve.TangentAtEnd;
                    // Unitizing fails when the end tangent is parallel to the plane normal,
                    // because the side vector is then zero.
                    Vector3d side = Vector3d.CrossProduct(plane.ZAxis, tangent);
                    if (tangent.Unitize() && side.Unitize())
                    {
                        side = StableDepthSide(side, plane);
                        // Same frame as EndFrameFor at the end: start curves are copied there, and
                        // end curves are copied to the start frame.
                        Transform toMirroredEnd = Transform.PlaneToPlane(Plane.WorldXY, new Plane(baseCurve.PointAtEnd, -tangent, side));
                        foreach (Curve curve in _override)
                        {
                            Curve copy = curve.DuplicateCurve();
                            copy.Transform(toMirroredEnd);
                            placed.Add(copy);
                        }
                        foreach (Curve curve in _overrideEnd)
                        {
                            Curve copy = curve.DuplicateCurve();
                            copy.Transform(toStart);
                            placed.Add(copy);
                        }
                    }
                    else
                    {
                        // Degenerate tangent: reflect across the plane through the chord midpoint
                        // normal to the chord; skipped if start and end coincide.
                        Vector3d chord = baseCurve.PointAtEnd - baseCurve.PointAtStart;
                        if (chord.Unitize())
                            mirror = Transform.Mirror((baseCurve.PointAtStart + baseCurve.PointAtEnd) * 0.5, chord);
                    }
                }
                else
                {
                    // No basecurve: reflect across the plane through the origin spanned by the
                    // panel plane's X and Z axes, which flips the Y side.
                    mirror = Transform.Mirror(plane.Origin, plane.YAxis);
                }

                if (mirror.HasValue)
                {
                    // Count captured first so the loop reflects only the curves placed before it,
                    // not the copies it appends.
                    int count = placed.Count;
                    for (int i = 0; i < count; i++)
                    {
                        Curve copy = placed[i].DuplicateCurve();
                        copy.Transform(mirror.Value);
                        placed.Add(copy);
                    }
                }
            }

            // Sort key is the basecurve parameter nearest each curve's bounding-box centre; with
            // no basecurve, or if the closest-point search fails, it is the centre's projection on
            // the plane's X axis.
            return placed.OrderBy(c =>
            {
                Point3d center = c.GetBoundingBox(false).Center;
                if (baseCurve != null && baseCurve.ClosestPoint(center, out double t))
                    return t;
                return (center - plane.Origin) * plane.XAxis;
            }).ToList();
        }

        /// <summary>
        /// Returns the named stage display mode: reuses it if it exists, or copies the Shaded mode
        /// and sets a solid white background. Returns null on any failure, and the viewport then
        /// keeps its current mode.
        /// </summary>
        private static DisplayModeDescription EnsureStageDisplayMode()
        {
            try
            {
                DisplayModeDescription existing = DisplayModeDescription.FindByName("Facet Profile");
                if (existing != null)
                    return existing;
                DisplayModeDescription shaded = DisplayModeDescription.FindByName("Shaded");
                if (shaded == null)
                    return null;
                DisplayModeDescription mode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.CopyDisplayMode(shaded.Id, "Facet Profile"));
                if (mode == null)
                    return null;
                mode.DisplayAttributes.FillMode = DisplayPipelineAttributes.FrameBufferFillMode.SolidColor;
                mode.DisplayAttributes.SetFill(Color.White);
                DisplayModeDescription.UpdateDisplayMode(mode);
                return mode;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Moves and sizes the floating view's top-level window to rect; errors are swallowed and
        /// the view stays where Rhino opened it.
        /// </summary>
        private static void PositionStageWindow(RhinoView view, Rectangle rect)
        {
            try
            {
                IntPtr root = GetAncestor(view.Handle, GA_ROOT);
                if (root != IntPtr.Zero)
                    SetWindowPos(root, IntPtr.Zero, rect.X, rect.Y, rect.Width, rect.Height, SWP_SHOWWINDOW);
            }
            catch
            {
            }
        }

        /// <summary>
        /// An edit session is open exactly while the stage view reference is held.
        /// </summary>
        internal bool IsEditing => _stageView != null;

        /// <summary>
        /// Keeps the depth side consistent with the panel plane's Y axis: a side vector whose dot
        /// with Y is below -0.15 is reversed, e.g. -0.5 flips while -0.1 is kept.
        /// </summary>
        private static Vector3d StableDepthSide(Vector3d inPlaneYUnit, Plane plane)
        {
            if (!(inPlaneYUnit * plane.YAxis < -DepthAnchorThreshold))
                return inPlaneYUnit;
            return -inPlaneYUnit;
        }

        /// <summary>
        /// Frame at one end of the basecurve from its tangent. At the start X follows the tangent;
        /// at the end it is reversed so X points into the panel at both ends. Y is the stabilised
        /// depth side. If the tangent is parallel to the plane normal, it returns the panel plane
        /// moved to that endpoint; with no basecurve it returns the plane.
        /// </summary>
        private protected static Plane EndFrameFor(Curve baseCurve, Plane plane, bool atEnd)
        {
            if (baseCurve == null)
                return plane;
            Point3d origin = atEnd ? baseCurve.PointAtEnd : baseCurve.PointAtStart;
            Vector3d tangent = atEnd ? baseCurve.TangentAtEnd : baseCurve.TangentAtStart;
            Vector3d side = Vector3d.CrossProduct(plane.ZAxis, tangent);
            if (tangent.Unitize() && side.Unitize())
            {
                side = StableDepthSide(side, plane);
                if (!atEnd)
                    return new Plane(origin, tangent, side);
                return new Plane(origin, -tangent, side);
            }
            Plane fallback = plane;
            fallback.Origin = origin;
            return fallback;
        }

        /// <summary>
        /// Like EndFrameFor, but both ends use the start-to-end chord instead of local tangents, so
        /// a curved basecurve gets two frames with opposite X. For a straight basecurve the two
        /// methods give the same frames.
        /// </summary>
        private protected static Plane ChordFrameFor(Curve baseCurve, Plane plane, bool atEnd)
        {
            if (baseCurve == null)
                return plane;
            Point3d origin = atEnd ? baseCurve.PointAtEnd : baseCurve.PointAtStart;
            Vector3d chord = baseCurve.PointAtEnd - baseCurve.PointAtStart;
            Vector3d side = Vector3d.CrossProduct(plane.ZAxis, chord);
            if (chord.Unitize() && side.Unitize())
            {
                side = StableDepthSide(side, plane);
                if (!atEnd)
                    return new Plane(origin, chord, side);
                return new Plane(origin, -chord, side);
            }
            Plane fallback = plane;
            fallback.Origin = origin;
            return fallback;
        }

        /// <summary>
        /// The frame shared by flow, capture and seeding; because all three use it, stored
        /// coordinates round-trip between stage and output.
        /// </summary>
        private protected Plane ProfileFrameFor(Curve baseCurve, Plane plane, bool atEnd)
        {
            return ChordFrameFor(baseCurve, plane, atEnd);
        }

        /// <summary>
        /// Straight basecurves are used as they are; curved ones are replaced by their start-to-end
        /// line so the sketch reference lies along the chord.
        /// </summary>
        private protected Curve SketchReferenceFor(Curve baseCurve)
        {
            if (baseCurve == null)
                return null;
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            if (baseCurve.IsLinear(tol))
                return baseCurve;
            return new LineCurve(baseCurve.PointAtStart, baseCurve.PointAtEnd);
        }

        /// <summary>
        /// For a curved representative basecurve, turns the plane about its normal so X follows the
        /// chord projected into the plane. E.g. chord (3,0,1) with normal (0,0,1) projects to
        /// (3,0,0), giving X = (1,0,0) and Y = Z × X. Straight or missing basecurves, and chords
        /// parallel to the normal, leave the plane unchanged.
        /// </summary>
        private protected Plane AdjustSketchPlane(Plane plane)
        {
            if (_representativeBase == null)
                return plane;
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            if (_representativeBase.IsLinear(tol))
                return plane;
            Vector3d chord = _representativeBase.PointAtEnd - _representativeBase.PointAtStart;
            chord -= plane.ZAxis * (chord * plane.ZAxis);
            if (!chord.Unitize())
                return plane;
            return new Plane(plane.Origin, chord, Vector3d.CrossProduct(plane.ZAxis, chord));
        }

        /// <summary>
        /// Frames are built on the staged sketch plane, or WorldXY before any session, so capture
        /// and seeding match what the user sees.
        /// </summary>
        private Plane RepresentativeFrame(bool atEnd)
        {
            Plane plane = _sketchPlane.IsValid ? _sketchPlane : Plane.WorldXY;
            return ProfileFrameFor(_representativeBase, plane, atEnd);
        }

        /// <summary>
        /// Straight start-to-end distance of the representative basecurve, or 0 without one; stored
        /// as _refLength on capture.
        /// </summary>
        private double CapturedChordLength()
        {
            if (_representativeBase == null)
                return 0.0;
            return _representativeBase.PointAtStart.DistanceTo(_representativeBase.PointAtEnd);
        }

        /// <summary>
        /// True when the curve has a tangent (G1) break anywhere in its domain; a null curve counts
        /// as unkinked.
        /// </summary>
        private static bool HasKink(Curve curve)
        {
            if (curve == null)
                return false;
            return curve.GetNextDiscontinuity(Continuity.G1_locus_continuous, curve.Domain.T0, curve.Domain.T1, out double _);
        }

        /// <summary>
        /// Opens an edit session. It backs up the stored state, builds the sketch plane and
        /// conduit, and opens a floating plan view on that plane with snapping projected onto it.
        /// It deletes orphaned editor clipping planes and locks all existing objects. It then adds
        /// the stored profile back as orange, preselected seeds and the basecurve as blue helpers,
        /// and hooks the Idle and object-added events. Returns early with no stage if there is no
        /// document, no valid plane, or the view can't be opened.
        /// </summary>
        internal void BeginEdit()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            if (!_lastPlane.IsValid)
            {
                RhinoApp.WriteLine("Facet: no valid plane on the Planes input yet - cannot start the profile edit.");
                return;
            }

            // Deep copies, so Preview can overwrite the live lists and Cancel can still restore
            // them.
            _overrideBackup = _override.ConvertAll(c => c.DuplicateCurve());
            _overrideEndBackup = _overrideEnd.ConvertAll(c => c.DuplicateCurve());
            _mirrorBackup = _mirror;
            _refLengthBackup = _refLength;
            _appliedDuringStage = false;
            doc.Objects.UnselectAll();

            _sketchPlane = _lastPlane;
            // For near-horizontal planes whose normal points down, X is reversed, which reverses Z
            // as well: e.g. Z (0,0,-1) becomes (0,0,1) with Y unchanged.
            if (Math.Abs(_sketchPlane.ZAxis.Z) > 0.5)
            {
                if (_sketchPlane.ZAxis.Z < 0.0)
                    _sketchPlane = new Plane(_sketchPlane.Origin, -_sketchPlane.XAxis, _sketchPlane.YAxis);
            }
            _sketchPlane = AdjustSketchPlane(_sketchPlane);

            _frameConduit = new StageFrameConduit();
            // Front clipping plane: the sketch plane pushed _cutOffset along its normal.
            Plane cutPlane = new Plane(_sketchPlane);
            cutPlane.Origin = _sketchPlane.Origin + _sketchPlane.ZAxis * _cutOffset;
            _frameConduit.CutPlane = cutPlane;
            _frameConduit.BasePlane = _sketchPlane;
            _frameConduit.SketchPlane = _sketchPlane;
            _frameConduit.StripDepth = Math.Abs(_cutOffset);
            _frameConduit.Owner = this;
            // No basecurve: the ghost axis runs along the sketch X axis with half-length max(1.5 ×
            // |offset|, 1), i.e. 1.5 by default, and the ghost reflection flips Y across it.
            if (_representativeBase == null)
            {
                double halfLength = Math.Max(Math.Abs(_cutOffset) * 1.5, 1.0);
                _frameConduit.MirrorAxis = new Line(_sketchPlane.Origin - _sketchPlane.XAxis * halfLength, _sketchPlane.Origin + _sketchPlane.XAxis * halfLength);
                _frameConduit.MirrorXform = Transform.Mirror(_sketchPlane.Origin, _sketchPlane.YAxis);
                _frameConduit.HasMirrorData = true;
            }
            if (_representativeBase != null)
            {
                Point3d start = _representativeBase.PointAtStart;
                Point3d end = _representativeBase.PointAtEnd;
                Point3d mid = (start + end) * 0.5;
                Vector3d chord = end - start;
                if (chord.Unitize())
                {
                    Vector3d across = Vector3d.CrossProduct(_sketchPlane.ZAxis, chord);
                    if (across.Unitize())
                    {
                        // With a basecurve the axis crosses the chord at its midpoint, with
                        // half-length max(1.5 × |offset|, 0.55 × chord); e.g. chord 4 gives 2.2.
                        // The reflection swaps the ends.
                        double halfLength = Math.Max(Math.Abs(_cutOffset) * 1.5, start.DistanceTo(end) * 0.55);
                        _frameConduit.MirrorAxis = new Line(mid - across * halfLength, mid + across * halfLength);
                        _frameConduit.MirrorXform = Transform.Mirror(mid, chord);
                        _frameConduit.HasMirrorData = true;
                    }
                }
            }
            _frameConduit.Enabled = true;
            _mouse = new StageMouseCallback { Owner = this };
            _mouse.Enabled = true;

            // Reuses the rectangle saved at the end of the previous session if it is at least 300
            // × 200; otherwise it falls back to a square centred on the main window.
            Rectangle stageRect = _lastStageRect;
            if (stageRect.Width < 300 || stageRect.Height < 200)
            {
                stageRect = new Rectangle(120, 120, 700, 700);
                try
                {
                    Eto.Forms.Window mainWindow = RhinoEtoApp.MainWindow;
                    if (mainWindow != null)
                    {
                        Eto.Drawing.Rectangle bounds = mainWindow.Bounds;
                        // Side is 55% of the main window's smaller dimension, clamped to 480..900;
                        // e.g. a 1920 × 1080 window gives 594.
                        int size = Math.Min(bounds.Width, bounds.Height) * 55 / 100;
                        size = Math.Max(480, Math.Min(size, 900));
                        stageRect = new Rectangle(bounds.X + (bounds.Width - size) / 2, bounds.Y + (bounds.Height - size) / 2, size, size);
                    }
                }
                catch
                {
                }
            }

            RhinoView view = null;
            try
            {
                // The view's name also lets the conduit recognise it through IsStage.
                view = doc.Views.Add("Facet Profile", DefinedViewportProjection.Top, stageRect, false);
                if (view != null)
                {
                    view.Floating = true;
                    PositionStageWindow(view, stageRect);
                }
            }
            catch
            {
            }
            // No view: the conduit and mouse callback are switched off again and the session
            // doesn't start.
            if (view == null)
            {
                _frameConduit.Enabled = false;
                _frameConduit = null;
                _mouse.Enabled = false;
                _mouse = null;
                RhinoApp.WriteLine("Facet: could not open the \"Facet Profile\" editor viewport - profile edit not started.");
                return;
            }
            _stageView = view;
            _stageViewportIds.Add(view.ActiveViewport.Id);

            try
            {
                // Projected snapping is forced on; the changed flag is set only if it was off, so
                // EndStage reverts only what the session changed.
                _savedProjectSnap = Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane;
                _projectSnapChanged = !_savedProjectSnap;
                Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane = true;
            }
            catch
            {
                _projectSnapChanged = false;
            }

            Vector3d viewX = _sketchPlane.XAxis;
            Vector3d viewY = _sketchPlane.YAxis;
            // When the sketch X axis is steep (|Z| > 0.7), the view is turned so that axis points
            // up on screen; e.g. X = (0,0,1) gives screen up = X and screen right = -Y.
            if (Math.Abs(_sketchPlane.XAxis.Z) > 0.7)
            {
                bool upward = _sketchPlane.XAxis.Z >= 0.0;
                viewY = upward ? _sketchPlane.XAxis : -_sketchPlane.XAxis;
                viewX = upward ? -_sketchPlane.YAxis : _sketchPlane.YAxis;
            }
            _stageView.ActiveViewport.SetToPlanView(_sketchPlane.Origin, viewX, viewY, true);
            try
            {
                _stageView.ActiveViewport.SetConstructionPlane(new ConstructionPlane { Plane = _sketchPlane });
            }
            catch
            {
            }
            try
            {
                RhinoViewport viewport = _stageView.ActiveViewport;
                viewport.ConstructionGridVisible = false;
                viewport.ConstructionAxesVisible = false;
                viewport.WorldAxesVisible = false;
                DisplayModeDescription stageMode = EnsureStageDisplayMode();
                if (stageMode != null)
                    viewport.DisplayMode = stageMode;
            }
            catch
            {
            }

            // delete clipping planes left behind for viewports that no longer exist
            try
            {
                // Only clipping planes tied solely to editor viewports are checked. One is deleted
                // only when none of its viewports still exists.
                var orphanClips = new List<Guid>();
                // Only clipping planes bound exclusively to editor viewports are candidates; a
                // view keeps a plane alive if either its active or main viewport id is among them.
                // The plane is unlocked first so the delete isn't refused.
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (!(obj is ClippingPlaneObject clip))
                        continue;
                    Guid[] viewportIds = clip.ClippingPlaneGeometry?.ViewportIds();
                    if (viewportIds == null || viewportIds.Length == 0)
                        continue;
                    if (!viewportIds.All(_stageViewportIds.Contains))
                        continue;
                    bool orphan = true;
                    foreach (RhinoView existing in doc.Views)
                    {
                        if (Array.IndexOf(viewportIds, existing.ActiveViewport.Id) >= 0 || Array.IndexOf(viewportIds, existing.MainViewport.Id) >= 0)
                        {
                            orphan = false;
                            break;
                        }
                    }
                    if (orphan)
                        orphanClips.Add(obj.Id);
                }
                foreach (Guid id in orphanClips)
                {
                    doc.Objects.Unlock(id, true);
                    doc.Objects.Delete(id, true);
                }
            }
            catch
            {
            }

            // Locks every object that wasn't already locked, so only new drawings and the seeds
            // added afterwards can be edited. The ids are remembered so EndStage unlocks exactly
            // these and leaves pre-locked objects locked.
            _lockedByStage.Clear();
            try
            {
                foreach (RhinoObject obj in doc.Objects)
                {
                    if (!obj.IsLocked)
                        _lockedByStage.Add(obj.Id);
                }
                foreach (Guid id in _lockedByStage)
                    doc.Objects.Lock(id, true);
            }
            catch
            {
            }

            // Seeds are the stored curves mapped from profile-frame coordinates back to the
            // representative's end frames, the inverse of the capture transform.
            _seedIds.Clear();
            var seeds = new List<Curve>();
            if (_override.Count > 0)
            {
                Transform toStart = Transform.PlaneToPlane(Plane.WorldXY, RepresentativeFrame(false));
                foreach (Curve curve in _override)
                {
                    Curve seed = curve.DuplicateCurve();
                    seed.Transform(toStart);
                    seeds.Add(seed);
                }
            }
            if (_overrideEnd.Count > 0)
            {
                Transform toEnd = Transform.PlaneToPlane(Plane.WorldXY, RepresentativeFrame(true));
                foreach (Curve curve in _overrideEnd)
                {
                    Curve seed = curve.DuplicateCurve();
                    seed.Transform(toEnd);
                    seeds.Add(seed);
                }
            }

            // The exact orange color is what TryCaptureProfile later uses to find profile curves;
            // display order 1000 draws seeds above the helpers at 900.
            var seedAttributes = new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = SeedColor,
                DisplayOrder = 1000
            };
            bool preselectSeeds = true;
            BoundingBox contentBox = BoundingBox.Empty;
            // Seeds and helpers are added with the add hook muted, so they aren't queued for
            // restyling.
            _suppressAdds = true;
            foreach (Curve seed in seeds)
            {
                Guid id = doc.Objects.AddCurve(seed, seedAttributes);
                if (id != Guid.Empty)
                {
                    _seedIds.Add(id);
                    if (preselectSeeds)
                        doc.Objects.Select(id, true);
                }
                // Union even if the add failed, so the zoom and guide side still account for every
                // seed.
                contentBox.Union(seed.GetBoundingBox(false));
            }
            BoundingBox seedBox = contentBox;

            _helperIds.Clear();
            // Stays null without a representative basecurve; SideOf is only reached when it is
            // set.
            Curve sketchRef = _representativeBase == null ? null : SketchReferenceFor(_representativeBase) ?? _representativeBase;

            // Side of a point relative to the sketch reference, measured in the sketch plane: +1
            // or -1, or 0 when the point lies on the reference or the closest-point search fails.
            double SideOf(Point3d probe)
            {
                if (!sketchRef.ClosestPoint(probe, out double t))
                    return 0.0;
                Point3d onRef = sketchRef.PointAt(t);
                Vector3d normal = Vector3d.CrossProduct(_sketchPlane.ZAxis, sketchRef.TangentAt(t));
                double signedDistance = (probe - onRef) * normal;
                return Math.Abs(signedDistance) > 1e-9 ? Math.Sign(signedDistance) : 0;
            }

            // Blue reference line and endpoints serve as snap targets; TryCaptureProfile and the
            // add hook skip them by id.
            if (_representativeBase != null)
            {
                var helperAttributes = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = HelperColor,
                    DisplayOrder = 900
                };
                Guid refId = doc.Objects.AddCurve(sketchRef.DuplicateCurve(), helperAttributes);
                if (refId != Guid.Empty)
                    _helperIds.Add(refId);
                Guid startId = doc.Objects.AddPoint(_representativeBase.PointAtStart, helperAttributes);
                if (startId != Guid.Empty)
                    _helperIds.Add(startId);
                Guid endId = doc.Objects.AddPoint(_representativeBase.PointAtEnd, helperAttributes);
                if (endId != Guid.Empty)
                    _helperIds.Add(endId);
                contentBox.Union(_representativeBase.GetBoundingBox(false));
            }
            _suppressAdds = false;

            // dashed MaxDepth guide on the profile's side of the basecurve
            if (_maxDepth > 1e-9 && sketchRef != null)
            {
                double tol = doc.ModelAbsoluteTolerance;
                double seedSide = seedBox.IsValid ? SideOf(seedBox.Center) : 0.0;
                foreach (double direction in new double[] { 1.0, -1.0 })
                {
                    Curve[] offsets = sketchRef.Offset(_sketchPlane, direction * _maxDepth, tol, CurveOffsetCornerStyle.Sharp);
                    if (offsets == null || offsets.Length == 0)
                        continue;
                    double offsetSide = SideOf(offsets[0].PointAtNormalizedLength(0.5));
                    if (seedSide != 0.0 && offsetSide != 0.0 && offsetSide != seedSide)
                        continue;
                    foreach (Curve offset in offsets)
                    {
                        double[] parameters = offset.DivideByCount(100, true);
                        if (parameters == null)
                            continue;
                        var guide = new Polyline();
                        foreach (double t in parameters)
                            guide.Add(offset.PointAt(t));
                        _frameConduit.GuidePolylines.Add(guide);
                    }
                }
            }

            // Set after setup so the conduit and mouse callback match this exact viewport.
            _frameConduit.ViewportId = _stageView.ActiveViewport.Id;

            BoundingBox zoomBox = BoundingBox.Empty;
            if (_representativeBase != null)
                zoomBox.Union(_representativeBase.GetBoundingBox(false));
            if (contentBox.IsValid)
                zoomBox.Union(contentBox);
            // With nothing to frame, zooms to a 3 × 3 square around the sketch origin; the box is
            // always padded by max(6% of its diagonal, 0.2).
            if (!zoomBox.IsValid)
                zoomBox = new BoundingBox(_sketchPlane.PointAt(-1.5, -1.5), _sketchPlane.PointAt(1.5, 1.5));
            zoomBox.Inflate(Math.Max(zoomBox.Diagonal.Length * 0.06, 0.2));
            _stageView.ActiveViewport.ZoomBoundingBox(zoomBox);
            doc.Views.ActiveView = _stageView;
            _stageView.Redraw();

            if (!_idleHooked)
            {
                RhinoApp.Idle += OnStageIdle;
                _idleHooked = true;
            }
            // Lists are reset before the add hook is live, so only objects drawn in this session
            // are styled and later deleted.
            _sessionDrawnIds.Clear();
            _pendingStyleIds.Clear();
            if (!_addsHooked)
            {
                RhinoDoc.AddRhinoObject += OnStageObjectAdded;
                _addsHooked = true;
            }

            Message = "EDITING";
            Grasshopper.Instances.RedrawCanvas();
            RhinoApp.WriteLine("Facet: profile edit - the \"Facet Profile\" view is locked onto the profile plane (CPlane set, snapping live). "
                + (_seedIds.Count > 0
                    ? "The current profile is placed as editable curves (pre-selected) - tweak it, or delete and redraw, "
                    : "Draw the section with any Rhino tools, ")
                + "then Confirm; Cancel discards. The blue basecurve and endpoints are snap targets only.");
        }

        /// <summary>
        /// Collects the profile: orange curves within reach of the plane plus any selected curves,
        /// excluding helpers; if none are found it prompts for a selection. Each is projected onto
        /// the plane and only closed results are kept. With a representative basecurve, each curve
        /// is assigned to the start or end by where its centre falls along the chord and converted
        /// into that end's frame; without one, all curves go to the start in plane coordinates.
        /// Returns false, leaving the session open, when nothing closed is found.
        /// </summary>
        private bool TryCaptureProfile(RhinoDoc doc, Plane plane, out List<Curve> capturedStart, out List<Curve> capturedEnd, out HashSet<Guid> sourceIds)
        {
            capturedStart = new List<Curve>();
            capturedEnd = new List<Curve>();
            var closed = new List<Curve>();
            sourceIds = new HashSet<Guid>();
            var sources = new List<RhinoObject>();
            // Same reach formula as the add hook and the conduit: max(1.5 × |offset|, 0.5).
            double reach = Math.Max(Math.Abs(_cutOffset) * 1.5, 0.5);

            foreach (RhinoObject obj in doc.Objects)
            {
                if (!(obj.Geometry is Curve curve) || obj.Attributes.ColorSource != ObjectColorSource.ColorFromObject)
                    continue;
                if (obj.Attributes.ObjectColor.ToArgb() != SeedColor.ToArgb())
                    continue;
                BoundingBox box = curve.GetBoundingBox(false);
                // Adding the id to sourceIds drops duplicates between the color scan and the
                // selection scan.
                if (!(Math.Abs(plane.DistanceTo(box.Center)) > reach) && !_helperIds.Contains(obj.Id) && sourceIds.Add(obj.Id))
                    sources.Add(obj);
            }
            foreach (RhinoObject obj in doc.Objects.GetSelectedObjects(false, false))
            {
                if (obj.Geometry is Curve && !_helperIds.Contains(obj.Id) && sourceIds.Add(obj.Id))
                    sources.Add(obj);
            }

            if (sources.Count == 0)
            {
                // The prompt needs focus in the main window; a cancelled or failed pick returns
                // false and the session stays open.
                RhinoApp.SetFocusToMainWindow();
                using (var getObject = new GetObject())
                {
                    getObject.SetCommandPrompt("Select the profile curve(s)");
                    getObject.GeometryFilter = ObjectType.Curve;
                    getObject.SubObjectSelect = false;
                    getObject.EnablePreSelect(true, true);
                    getObject.GetMultiple(1, 0);
                    if (getObject.CommandResult() != Result.Success)
                    {
                        RhinoApp.WriteLine("Facet: nothing to capture - still in profile edit. Tweak the orange curves or draw new ones, then Confirm; Cancel discards.");
                        return false;
                    }
                    for (int i = 0; i < getObject.ObjectCount; i++)
                    {
                        RhinoObject obj = getObject.Object(i).Object();
                        if (obj != null && !_helperIds.Contains(obj.Id) && sourceIds.Add(obj.Id))
                            sources.Add(obj);
                    }
                }
            }

            int openCount = 0;
            foreach (RhinoObject obj in sources)
            {
                if (!(obj.Geometry is Curve curve))
                    continue;
                // The projection is applied to a duplicate, so the document objects keep their
                // shape; open or failed projections are only counted, for a message.
                Curve projected = Curve.ProjectToPlane(curve.DuplicateCurve(), plane);
                if (projected == null || !projected.IsClosed)
                    openCount++;
                else
                    closed.Add(projected);
            }
            if (closed.Count == 0)
            {
                RhinoApp.WriteLine("Facet: no CLOSED profile curve to capture - close or draw a profile, then Confirm; Cancel discards.");
                return false;
            }
            if (openCount > 0)
                RhinoApp.WriteLine($"Facet: {openCount} open curve(s) ignored - only closed profiles are captured.");

            if (_representativeBase != null)
            {
                Point3d start = _representativeBase.PointAtStart;
                Vector3d chord = _representativeBase.PointAtEnd - start;
                double chordLengthSquared = chord.Length * chord.Length;
                Transform fromStart = Transform.ChangeBasis(Plane.WorldXY, RepresentativeFrame(false));
                Transform fromEnd = Transform.ChangeBasis(Plane.WorldXY, RepresentativeFrame(true));
                int nearMiddle = 0;
                foreach (Curve curve in closed)
                {
                    double along = 0.0;
                    if (chordLengthSquared > 1e-12)
                    {
                        BoundingBox box = curve.GetBoundingBox(false);
                        // Normalised position along the chord: dot(centre − start, chord) /
                        // |chord|². E.g. chord 4 along X with a centre at x 3.2 gives 0.8, so the
                        // curve is stored as an end curve. Values from 0.35 to 0.65 are counted
                        // for the near-middle warning; a zero-length chord leaves 0, so the curve
                        // goes to the start.
                        along = (box.Center - start) * chord / chordLengthSquared;
                    }
                    bool atEnd = along > 0.5;
                    if (along > 0.35 && along < 0.65)
                        nearMiddle++;
                    // Curves are converted in place; they are already projected copies, so no
                    // document geometry changes.
                    curve.Transform(atEnd ? fromEnd : fromStart);
                    (atEnd ? capturedEnd : capturedStart).Add(curve);
                }
                if (nearMiddle > 0)
                    RhinoApp.WriteLine($"Facet: {nearMiddle} profile curve(s) sit near the middle of the basecurve - attributed to the {(capturedEnd.Count > 0 ? "nearer" : "start")} side of the midpoint. Draw closer to an end if that guess is wrong.");
            }
            else
            {
                Transform fromPlane = Transform.ChangeBasis(Plane.WorldXY, plane);
                foreach (Curve curve in closed)
                {
                    curve.Transform(fromPlane);
                    capturedStart.Add(curve);
                }
            }
            return true;
        }

        /// <summary>
        /// Preview: captures into the live lists and recomputes so the 3D result shows, while the
        /// stage stays open. It marks the change so Cancel can revert to the backups. Captured
        /// document curves remain.
        /// </summary>
        internal void ApplyEdit()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            Plane plane = _sketchPlane.IsValid ? _sketchPlane : Plane.WorldXY;
            if (!TryCaptureProfile(doc, plane, out List<Curve> start, out List<Curve> end, out HashSet<Guid> _))
                return;
            _override.Clear();
            _override.AddRange(start);
            _overrideEnd.Clear();
            _overrideEnd.AddRange(end);
            _refLength = CapturedChordLength();
            _appliedDuringStage = true;
            ExpireSolution(true);
            RhinoApp.WriteLine("Facet: profile preview applied - check the 3D result. Confirm keeps it, Cancel reverts.");
        }

        /// <summary>
        /// Captures, records one undo step, replaces the stored profile and reference length,
        /// deletes the captured source objects, closes the stage and recomputes. If capture fails
        /// the session stays open; with no document it only closes the stage.
        /// </summary>
        internal void ConfirmEdit()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                EndStage();
                return;
            }
            Plane plane = _sketchPlane.IsValid ? _sketchPlane : Plane.WorldXY;
            if (!TryCaptureProfile(doc, plane, out List<Curve> start, out List<Curve> end, out HashSet<Guid> sourceIds))
                return;

            // Recorded before the fields change, so undo restores the previous profile.
            RecordUndoEvent("Set Facet Profile");
            _override.Clear();
            _override.AddRange(start);
            _overrideEnd.Clear();
            _overrideEnd.AddRange(end);
            _refLength = CapturedChordLength();
            // The confirmed profile becomes the kept state, so a later Cancel has nothing to
            // revert.
            _appliedDuringStage = false;
            foreach (Guid id in sourceIds)
            {
                try
                {
                    doc.Objects.Delete(id, true);
                }
                catch
                {
                }
            }
            RhinoApp.WriteLine($"Facet: profile set ({start.Count} start / {end.Count} end curve(s)). The x zone on the component clears it.");
            EndStage();
            ExpireSolution(true);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Restores the mirror flag in every case, and the profile and reference length only when
        /// Preview wrote into them. It then closes the stage and recomputes only if output-relevant
        /// state actually changed.
        /// </summary>
        internal void CancelEdit()
        {
            bool changed = _appliedDuringStage || _mirror != _mirrorBackup;
            _mirror = _mirrorBackup;
            if (_appliedDuringStage)
            {
                _override.Clear();
                if (_overrideBackup != null)
                    _override.AddRange(_overrideBackup);
                _overrideEnd.Clear();
                if (_overrideEndBackup != null)
                    _overrideEnd.AddRange(_overrideEndBackup);
                _refLength = _refLengthBackup;
                _appliedDuringStage = false;
            }
            EndStage();
            Message = null;
            Grasshopper.Instances.RedrawCanvas();
            if (changed)
                ExpireSolution(true);
            RhinoApp.WriteLine("Facet: profile edit cancelled - view restored, nothing changed.");
        }

        /// <summary>
        /// Queues curves and points the user adds near the sketch plane for orange styling; seed,
        /// helper and far-away objects are ignored, as is everything while adds are muted or no
        /// session is open.
        /// </summary>
        private void OnStageObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (!IsEditing || _suppressAdds || e?.TheObject == null)
                return;
            if (_helperIds.Contains(e.TheObject.Id) || _seedIds.Contains(e.TheObject.Id))
                return;
            GeometryBase geometry = e.TheObject.Geometry;
            if (!(geometry is Curve) && !(geometry is Rhino.Geometry.Point))
                return;
            if (_sketchPlane.IsValid)
            {
                double reach = Math.Max(Math.Abs(_cutOffset) * 1.5, 0.5);
                if (Math.Abs(_sketchPlane.DistanceTo(geometry.GetBoundingBox(false).Center)) > reach)
                    return;
            }
            _pendingStyleIds.Add(e.TheObject.Id);
        }

        /// <summary>
        /// Each idle tick, styles the queued objects (ids that no longer exist are skipped) and
        /// records them for deletion at stage end. It then checks that the stage view still exists.
        /// Exceptions are swallowed so the idle loop keeps running.
        /// </summary>
        private void OnStageIdle(object sender, EventArgs e)
        {
            if (_stageView == null)
                return;
            try
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (_pendingStyleIds.Count > 0 && doc != null)
                {
                    foreach (Guid id in _pendingStyleIds)
                    {
                        if (_helperIds.Contains(id) || _seedIds.Contains(id))
                            continue;
                        RhinoObject obj = doc.Objects.FindId(id);
                        if (obj == null)
                            continue;
                        ObjectAttributes attributes = obj.Attributes.Duplicate();
                        attributes.ColorSource = ObjectColorSource.ColorFromObject;
                        attributes.ObjectColor = SeedColor;
                        attributes.DisplayOrder = 1000;
                        doc.Objects.ModifyAttributes(id, attributes, true);
                        _sessionDrawnIds.Add(id);
                    }
                    _pendingStyleIds.Clear();
                    _stageView.Redraw();
                }

                // the stage view was closed by the user: treat as Cancel
                bool stageOpen = false;
                if (doc != null)
                {
                    foreach (RhinoView view in doc.Views)
                    {
                        if (view.ActiveViewport.Id == _stageView.ActiveViewport.Id)
                        {
                            stageOpen = true;
                            break;
                        }
                    }
                }
                // Clearing the view reference first makes EndStage skip saving the window
                // rectangle and closing a view that is already gone.
                if (!stageOpen)
                {
                    _stageView = null;
                    CancelEdit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tears down a session in a fixed order: unhooks both events, restores project snap if it
        /// was changed, disables the conduit and mouse callback, deletes seeds, helpers and
        /// session-drawn curves, unlocks what the stage locked, and clears all id lists. Only then,
        /// if the view still exists, it saves its window rectangle and closes it. Each delete or
        /// unlock failure is ignored so the rest still runs.
        /// </summary>
        private void EndStage()
        {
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
            if (_projectSnapChanged)
            {
                try
                {
                    Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane = _savedProjectSnap;
                }
                catch
                {
                }
                _projectSnapChanged = false;
            }
            if (_frameConduit != null)
            {
                _frameConduit.Enabled = false;
                _frameConduit = null;
            }
            if (_mouse != null)
            {
                _mouse.Enabled = false;
                _mouse = null;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            foreach (Guid id in _seedIds)
            {
                try { doc?.Objects.Delete(id, true); } catch { }
            }
            _seedIds.Clear();
            foreach (Guid id in _helperIds)
            {
                try { doc?.Objects.Delete(id, true); } catch { }
            }
            _helperIds.Clear();
            foreach (Guid id in _lockedByStage)
            {
                try { doc?.Objects.Unlock(id, true); } catch { }
            }
            _lockedByStage.Clear();
            // Includes curves ConfirmEdit may have deleted already; those deletes fail inside the
            // try and are ignored.
            foreach (Guid id in _sessionDrawnIds)
            {
                try { doc?.Objects.Delete(id, true); } catch { }
            }
            _sessionDrawnIds.Clear();
            _pendingStyleIds.Clear();

            if (_stageView == null)
                return;
            try
            {
                IntPtr root = GetAncestor(_stageView.Handle, GA_ROOT);
                // Saved before Close so the next BeginEdit reopens at this size and position.
                if (root != IntPtr.Zero && GetWindowRect(root, out Win32Rect rect))
                    _lastStageRect = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
            }
            catch
            {
            }
            try
            {
                _stageView.Close();
            }
            catch
            {
            }
            _stageView = null;
        }

        /// <summary>
        /// True when the static clipboard holds at least one start or end curve.
        /// </summary>
        private static bool ClipboardHasProfile =>
            (_clipboardStart != null && _clipboardStart.Count > 0) || (_clipboardEnd != null && _clipboardEnd.Count > 0);

        /// <summary>
        /// Copy and Paste are disabled while an edit session is open, and also when there is
        /// nothing to copy or paste.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Copy Profile", (s, e) => CopyProfileToClipboard(), HasProfile && !IsEditing);
            Menu_AppendItem(menu, "Paste Profile", (s, e) => PasteProfileFromClipboard(), ClipboardHasProfile && !IsEditing);
        }

        /// <summary>
        /// Deep copies into the static clipboard, so later edits here don't change what gets
        /// pasted.
        /// </summary>
        internal void CopyProfileToClipboard()
        {
            if (!HasProfile)
                return;
            _clipboardStart = _override.ConvertAll(c => c.DuplicateCurve());
            _clipboardEnd = _overrideEnd.ConvertAll(c => c.DuplicateCurve());
            _clipboardMirror = _mirror;
            _clipboardRefLength = _refLength;
            RhinoApp.WriteLine($"Facet: profile copied ({_clipboardStart.Count} start / {_clipboardEnd.Count} end curve(s)) - right-click another Profile component and Paste Profile.");
        }

        /// <summary>
        /// Pastes fresh duplicates, so components pasted from the same clipboard never share curve
        /// objects; also takes the mirror flag and reference length, with one undo step.
        /// </summary>
        internal void PasteProfileFromClipboard()
        {
            if (!ClipboardHasProfile || IsEditing)
                return;
            RecordUndoEvent("Paste Facet Profile");
            _override.Clear();
            if (_clipboardStart != null)
                _override.AddRange(_clipboardStart.ConvertAll(c => c.DuplicateCurve()));
            _overrideEnd.Clear();
            if (_clipboardEnd != null)
                _overrideEnd.AddRange(_clipboardEnd.ConvertAll(c => c.DuplicateCurve()));
            _mirror = _clipboardMirror;
            _refLength = _clipboardRefLength;
            ExpireSolution(true);
            RhinoApp.WriteLine($"Facet: profile pasted ({_override.Count} start / {_overrideEnd.Count} end curve(s)).");
        }

        /// <summary>
        /// Empties both lists and the reference length but leaves the mirror flag as it is; the
        /// next solve then emits the empty tree.
        /// </summary>
        internal void ClearProfile()
        {
            if (_override.Count == 0 && _overrideEnd.Count == 0)
            {
                RhinoApp.WriteLine("Facet: no profile to clear - none is set.");
                return;
            }
            RecordUndoEvent("Clear Facet Profile");
            _override.Clear();
            _overrideEnd.Clear();
            _refLength = 0.0;
            Message = null;
            RhinoApp.WriteLine("Facet: profile cleared - the component outputs nothing until a new profile is drawn (Edit Profile).");
            ExpireSolution(true);
        }

        /// <summary>
        /// Saves the mirror flag, reference length, and each start and end curve as an indexed
        /// chunk, with counts that Read uses to find them.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer))
                return false;
            writer.SetBoolean("FacetProfileMirror", _mirror);
            writer.SetDouble("FacetProfileRefLength", _refLength);
            writer.SetInt32("FacetProfileCount", _override.Count);
            for (int i = 0; i < _override.Count; i++)
            {
                GH_IWriter chunk = writer.CreateChunk("FacetProfile", i);
                new GH_Curve(_override[i]).Write(chunk);
            }
            writer.SetInt32("FacetProfileEndCount", _overrideEnd.Count);
            for (int i = 0; i < _overrideEnd.Count; i++)
            {
                GH_IWriter chunk = writer.CreateChunk("FacetProfileEnd", i);
                new GH_Curve(_overrideEnd[i]).Write(chunk);
            }
            return true;
        }

        /// <summary>
        /// Defaults are set before each TryGet, so missing keys give mirror off and length 0.
        /// Chunks that are missing or fail to read are skipped, so fewer curves may load than the
        /// stored count.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader))
                return false;
            _mirror = false;
            reader.TryGetBoolean("FacetProfileMirror", ref _mirror);
            _refLength = 0.0;
            reader.TryGetDouble("FacetProfileRefLength", ref _refLength);

            _override.Clear();
            int count = 0;
            if (reader.TryGetInt32("FacetProfileCount", ref count))
            {
                for (int i = 0; i < count; i++)
                {
                    GH_IReader chunk = reader.FindChunk("FacetProfile", i);
                    if (chunk == null)
                        continue;
                    var curve = new GH_Curve();
                    if (curve.Read(chunk) && curve.Value != null)
                        _override.Add(curve.Value);
                }
            }

            _overrideEnd.Clear();
            int endCount = 0;
            if (reader.TryGetInt32("FacetProfileEndCount", ref endCount))
            {
                for (int i = 0; i < endCount; i++)
                {
                    GH_IReader chunk = reader.FindChunk("FacetProfileEnd", i);
                    if (chunk == null)
                        continue;
                    var curve = new GH_Curve();
                    if (curve.Read(chunk) && curve.Value != null)
                        _overrideEnd.Add(curve.Value);
                }
            }
            // A session is never open right after a read, so any EDITING message is cleared.
            Message = null;
            return true;
        }

        // last stage window screen rect - each edit opens a new viewport, so
        // it reopens where the previous one was.
        private static Rectangle _lastStageRect = Rectangle.Empty;

        /// <summary>
        /// Helper blue for the basecurve reference and endpoints; seed orange also works as the
        /// marker by which capture finds profile curves, so both must differ.
        /// </summary>
        private static readonly Color HelperColor = Color.FromArgb(0, 120, 255);   // blue - basecurve reference + endpoints
        private static readonly Color SeedColor = Color.FromArgb(255, 100, 0);     // orange - editable profile curves

        /// <summary>
        /// Overlay for the stage viewport only. It clips the scene to a slab around the sketch
        /// plane, fills closed curves near it, draws the mirror ghost, the MaxDepth guide, the red
        /// frame and the buttons. It recomputes the button rectangles on every draw and the mouse
        /// callback hit-tests against them.
        /// </summary>
        private sealed class StageFrameConduit : DisplayConduit
        {
            public const string StageViewTitle = "Facet Profile";
            /// <summary>
            /// Identifies the stage viewport for IsStage and for the mouse callback's view check.
            /// </summary>
            public Guid ViewportId;
            public FacetProfileComponent Owner;
            public Line MirrorAxis;
            /// <summary>
            /// Set by BeginEdit once MirrorAxis and MirrorXform are built; the ghost is drawn only
            /// when this and the owner's mirror flag are both true.
            /// </summary>
            public bool HasMirrorData;
            /// <summary>
            /// Hover flags written by the mouse callback and read here to pick hover fill colors.
            /// </summary>
            public bool MirrorHover;
            public bool PreviewHover;
            public bool ConfirmHover;
            public bool CancelHover;
            /// <summary>
            /// Dashed MaxDepth guide polylines filled by BeginEdit.
            /// </summary>
            public readonly List<Polyline> GuidePolylines = new List<Polyline>();
            public Plane CutPlane = Plane.Unset;
            public Plane BasePlane = Plane.Unset;
            public Plane SketchPlane = Plane.Unset;
            public double StripDepth = 1.0;
            public Transform MirrorXform = Transform.Identity;

            private DisplayMaterial _hatchMaterial;
            private DisplayMaterial _mirrorHatchMaterial;
            private int _lastScanTick;
            /// <summary>
            /// Fill meshes keyed by object id, with caches of the ids of curves and points near the
            /// sketch plane from the last scan.
            /// </summary>
            private readonly Dictionary<Guid, CachedFill> _fillCache = new Dictionary<Guid, CachedFill>();
            private readonly List<Guid> _nearbyCurveIds = new List<Guid>();
            private readonly List<Guid> _nearbyPointIds = new List<Guid>();

            private static readonly Color HatchColor = Color.FromArgb(255, 200, 145);
            private static readonly Color MirrorGhostColor = Color.FromArgb(0, 120, 255);
            private static readonly Color PreviewFill = Color.FromArgb(62, 124, 184);
            private static readonly Color PreviewFillHover = Color.FromArgb(78, 145, 214);
            private static readonly Color GuideColor = Color.FromArgb(210, 60, 50);
            private static readonly Color ConfirmFill = Color.FromArgb(95, 168, 106);
            private static readonly Color ConfirmFillHover = Color.FromArgb(116, 194, 127);
            private static readonly Color CancelFill = Color.FromArgb(200, 74, 63);
            private static readonly Color CancelFillHover = Color.FromArgb(224, 95, 82);

            public Rectangle MirrorRect { get; private set; }
            public Rectangle PreviewRect { get; private set; }
            public Rectangle ConfirmRect { get; private set; }
            public Rectangle CancelRect { get; private set; }

            /// <summary>
            /// Same distance window as capture, so what is shaded here is what Confirm would pick
            /// up by color.
            /// </summary>
            private double Reach => Math.Max(StripDepth * 1.5, 0.5);

            /// <summary>
            /// Returns the cached planar fill when the object's runtime serial number is unchanged;
            /// otherwise it meshes the closed curve again. The cache is wiped entirely once it
            /// exceeds 256 entries. The mesh may be null for non-planar curves.
            /// </summary>
            private Mesh GetFill(RhinoObject obj, Curve curve)
            {
                uint serial = obj.RuntimeSerialNumber;
                if (_fillCache.TryGetValue(obj.Id, out CachedFill cached) && cached.Serial == serial)
                    return cached.Fill;
                if (_fillCache.Count > 256)
                    _fillCache.Clear();
                Mesh fill = Mesh.CreateFromPlanarBoundary(curve, MeshingParameters.Default, 0.01);
                _fillCache[obj.Id] = new CachedFill { Serial = serial, Fill = fill };
                return fill;
            }

            /// <summary>
            /// Matches by the stored viewport id, or by the stage view name when the id isn't known
            /// yet.
            /// </summary>
            private bool IsStage(RhinoViewport viewport)
            {
                return (ViewportId != Guid.Empty && viewport.Id == ViewportId)
                    || string.Equals(viewport.Name, StageViewTitle, StringComparison.Ordinal);
            }

            /// <summary>
            /// Adds two opposed clipping planes bounding a slab from just behind the base plane to
            /// the cut plane. The back margin is 2% of their distance plus 0.001, e.g. 0.021 for an
            /// offset of 1. For near-horizontal planes the directions come from world down, so the
            /// slab doesn't depend on which way the normal points.
            /// </summary>
            protected override void PreDrawObjects(DrawEventArgs e)
            {
                base.PreDrawObjects(e);
                if (!IsStage(e.Viewport))
                    return;
                if (!CutPlane.IsValid || !BasePlane.IsValid)
                    return;

                double backOffset = CutPlane.Origin.DistanceTo(BasePlane.Origin) * 0.02 + 0.001;
                Vector3d normal = BasePlane.ZAxis;
                if (Math.Abs(normal.Z) > 0.5)
                {
                    Vector3d down = normal.Z > 0.0 ? -normal : normal;
                    e.Display.AddClippingPlane(CutPlane.Origin, down);
                    e.Display.AddClippingPlane(BasePlane.Origin + down * backOffset, -down);
                    return;
                }
                e.Display.AddClippingPlane(CutPlane.Origin, -normal);
                e.Display.AddClippingPlane(BasePlane.Origin - normal * backOffset, normal);
            }

            /// <summary>
            /// Draws the sketch contents and the on-screen controls in the stage viewport; both the
            /// content and the button positions follow the viewport bounds.
            /// </summary>
            protected override void DrawForeground(DrawEventArgs e)
            {
                base.DrawForeground(e);
                if (!IsStage(e.Viewport))
                    return;

                Rectangle bounds = e.Viewport.Bounds;
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                bool showMirror = Owner != null && Owner.MirrorOn && HasMirrorData;

                if (SketchPlane.IsValid && doc != null)
                {
                    if (_hatchMaterial == null)
                        _hatchMaterial = new DisplayMaterial(HatchColor, 0.0);
                    if (_mirrorHatchMaterial == null)
                        _mirrorHatchMaterial = new DisplayMaterial(Color.FromArgb(165, 205, 255), 0.0);

                    // rescan the document for objects near the sketch plane at most every 400 ms
                    int tick = Environment.TickCount;
                    // Rescans at most every 400 ms. It also rescans when the tick count has
                    // wrapped below the last scan, and stores 1 for a zero tick because 0 means
                    // "never scanned".
                    if (_lastScanTick == 0 || tick - _lastScanTick > 400 || tick < _lastScanTick)
                    {
                        _lastScanTick = tick == 0 ? 1 : tick;
                        _nearbyCurveIds.Clear();
                        _nearbyPointIds.Clear();
                        foreach (RhinoObject obj in doc.Objects)
                        {
                            if (obj.Geometry is Curve curve)
                            {
                                BoundingBox box = curve.GetBoundingBox(false);
                                if (!(Math.Abs(SketchPlane.DistanceTo(box.Center)) > Reach))
                                    _nearbyCurveIds.Add(obj.Id);
                            }
                            else if (obj.Geometry is Rhino.Geometry.Point point
                                     && !(Math.Abs(SketchPlane.DistanceTo(point.Location)) > Reach))
                            {
                                _nearbyPointIds.Add(obj.Id);
                            }
                        }
                    }

                    // Ids are resolved afresh each frame; objects deleted since the last scan are
                    // skipped.
                    var curves = new List<KeyValuePair<RhinoObject, Curve>>();
                    var points = new List<KeyValuePair<RhinoObject, Rhino.Geometry.Point>>();
                    foreach (Guid id in _nearbyCurveIds)
                    {
                        RhinoObject obj = doc.Objects.FindId(id);
                        if (obj?.Geometry is Curve curve)
                            curves.Add(new KeyValuePair<RhinoObject, Curve>(obj, curve));
                    }
                    foreach (Guid id in _nearbyPointIds)
                    {
                        RhinoObject obj = doc.Objects.FindId(id);
                        if (obj?.Geometry is Rhino.Geometry.Point point)
                            points.Add(new KeyValuePair<RhinoObject, Rhino.Geometry.Point>(obj, point));
                    }

                    // Fills are drawn first so the curve outlines drawn next sit on top of them;
                    // open curves get no fill.
                    foreach (KeyValuePair<RhinoObject, Curve> pair in curves)
                    {
                        if (!pair.Value.IsClosed)
                            continue;
                        Mesh fill = GetFill(pair.Key, pair.Value);
                        if (fill == null)
                            continue;
                        e.Display.DrawMeshShaded(fill, _hatchMaterial);
                        if (showMirror)
                        {
                            Mesh mirrored = fill.DuplicateMesh();
                            mirrored.Transform(MirrorXform);
                            e.Display.DrawMeshShaded(mirrored, _mirrorHatchMaterial);
                        }
                    }
                    foreach (KeyValuePair<RhinoObject, Curve> pair in curves)
                    {
                        e.Display.DrawCurve(pair.Value, pair.Key.Attributes.DrawColor(doc), 2);
                        if (showMirror)
                        {
                            Curve mirrored = pair.Value.DuplicateCurve();
                            mirrored.Transform(MirrorXform);
                            e.Display.DrawCurve(mirrored, MirrorGhostColor, 1);
                        }
                    }
                    foreach (KeyValuePair<RhinoObject, Rhino.Geometry.Point> pair in points)
                        e.Display.DrawPoint(pair.Value.Location, PointStyle.RoundSimple, 4, pair.Key.Attributes.DrawColor(doc));
                }

                if (showMirror)
                    e.Display.DrawPatternedLine(MirrorAxis, MirrorGhostColor, 0x0F0F0F0F, 2);
                foreach (Polyline guide in GuidePolylines)
                    e.Display.DrawPatternedPolyline(guide, GuideColor, 0x0F0F0F0F, 2, false);

                // Red inset frame and title mark the view as the edit stage.
                e.Display.Draw2dRectangle(new Rectangle(bounds.Left + 2, bounds.Top + 2, bounds.Width - 4, bounds.Height - 4), Color.Red, 3, Color.Transparent);
                e.Display.Draw2dText("PROFILE EDIT", Color.Red, new Point2d(bounds.Left + bounds.Width / 2.0, bounds.Bottom - 26), true, 16, "Segoe UI Semibold");

                // Buttons are 96 × 28, laid out right to left from the top-right corner with a 12
                // px margin and 8 px gaps: Cancel starts 108 px from the right edge, Confirm at
                // 212 and Preview at 316.
                CancelRect = new Rectangle(bounds.Right - 12 - 96, bounds.Top + 12, 96, 28);
                ConfirmRect = new Rectangle(CancelRect.Left - 8 - 96, bounds.Top + 12, 96, 28);
                PreviewRect = new Rectangle(ConfirmRect.Left - 8 - 96, bounds.Top + 12, 96, 28);
                DrawButton(e, PreviewRect, "Preview", PreviewHover ? PreviewFillHover : PreviewFill);
                DrawButton(e, ConfirmRect, "Confirm", ConfirmHover ? ConfirmFillHover : ConfirmFill);
                DrawButton(e, CancelRect, "Cancel", CancelHover ? CancelFillHover : CancelFill);

                // mirror toggle: two facing triangles with a dashed axis
                MirrorRect = new Rectangle(bounds.Left + (bounds.Width - 34) / 2, bounds.Top + 12, 34, 28);
                bool mirrorOn = Owner != null && Owner.MirrorOn;
                // Dark fill with a white glyph when mirroring is on, light fill with a dark glyph
                // when off; hovering shifts the shade.
                Color toggleFill = mirrorOn
                    ? (MirrorHover ? Color.FromArgb(60, 60, 60) : Color.FromArgb(84, 84, 84))
                    : (MirrorHover ? Color.White : Color.FromArgb(235, 235, 235));
                Color glyph = mirrorOn ? Color.White : Color.FromArgb(70, 70, 70);
                e.Display.DrawRoundedRectangle(new PointF(MirrorRect.X + MirrorRect.Width / 2f, MirrorRect.Y + MirrorRect.Height / 2f), MirrorRect.Width, MirrorRect.Height, 6f, toggleFill, 1f, Color.FromArgb(150, 150, 150));
                float cx = MirrorRect.X + MirrorRect.Width / 2f;
                float cy = MirrorRect.Y + MirrorRect.Height / 2f;
                // Two outward triangles facing a short dashed centre line form the mirror glyph.
                e.Display.Draw2dLine(new PointF(cx - 10f, cy - 6f), new PointF(cx - 3f, cy), glyph, 2f);
                e.Display.Draw2dLine(new PointF(cx - 10f, cy + 6f), new PointF(cx - 3f, cy), glyph, 2f);
                e.Display.Draw2dLine(new PointF(cx - 10f, cy - 6f), new PointF(cx - 10f, cy + 6f), glyph, 2f);
                e.Display.Draw2dLine(new PointF(cx + 10f, cy - 6f), new PointF(cx + 3f, cy), glyph, 2f);
                e.Display.Draw2dLine(new PointF(cx + 10f, cy + 6f), new PointF(cx + 3f, cy), glyph, 2f);
                e.Display.Draw2dLine(new PointF(cx + 10f, cy - 6f), new PointF(cx + 10f, cy + 6f), glyph, 2f);
                e.Display.Draw2dLine(new PointF(cx, cy - 9f), new PointF(cx, cy - 5f), glyph, 1f);
                e.Display.Draw2dLine(new PointF(cx, cy - 2f), new PointF(cx, cy + 2f), glyph, 1f);
                e.Display.Draw2dLine(new PointF(cx, cy + 5f), new PointF(cx, cy + 9f), glyph, 1f);
                if (MirrorHover)
                    e.Display.Draw2dText("mirror profile", Color.FromArgb(70, 70, 70), new Point2d(cx, MirrorRect.Bottom + 16), true, 11, "Segoe UI");
            }

            /// <summary>
            /// Rounded rectangle filled and outlined in the same color, with centred white text.
            /// </summary>
            private static void DrawButton(DrawEventArgs e, Rectangle rect, string text, Color fill)
            {
                e.Display.DrawRoundedRectangle(new PointF(rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f), rect.Width, rect.Height, 6f, fill, 1f, fill);
                e.Display.Draw2dText(text, Color.White, new Point2d(rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0), true, 13, "Segoe UI Semibold");
            }

            /// <summary>
            /// Fill mesh plus the runtime serial number of the object it was built from.
            /// </summary>
            private sealed class CachedFill
            {
                public uint Serial;
                public Mesh Fill;
            }
        }

        /// <summary>
        /// Routes clicks and hovers in the stage viewport to the buttons drawn by the conduit. It
        /// does nothing when no conduit is active or the event comes from another view.
        /// </summary>
        private sealed class StageMouseCallback : MouseCallback
        {
            public FacetProfileComponent Owner;

            /// <summary>
            /// Hit-tests in order Confirm, Cancel, mirror, Preview against the rectangles from the
            /// last draw. A hit sets Cancel on the event so Rhino's default mouse handling is
            /// suppressed; clicks elsewhere pass through to normal drawing.
            /// </summary>
            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                StageFrameConduit conduit = Owner?._frameConduit;
                if (conduit == null || e.View == null || e.View.ActiveViewport.Id != conduit.ViewportId)
                    return;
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
                    return;
                }
                if (conduit.MirrorRect.Contains(e.ViewportPoint))
                {
                    e.Cancel = true;
                    Owner.ToggleMirror();
                    e.View.Redraw();
                    return;
                }
                if (conduit.PreviewRect.Contains(e.ViewportPoint))
                {
                    e.Cancel = true;
                    Owner.ApplyEdit();
                }
            }

            /// <summary>
            /// Updates the four hover flags and redraws only when one of them changes, so ordinary
            /// mouse movement doesn't trigger redraws.
            /// </summary>
            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                StageFrameConduit conduit = Owner?._frameConduit;
                if (conduit == null || e.View == null || e.View.ActiveViewport.Id != conduit.ViewportId)
                    return;
                bool confirm = conduit.ConfirmRect.Contains(e.ViewportPoint);
                bool cancel = conduit.CancelRect.Contains(e.ViewportPoint);
                bool mirror = conduit.MirrorRect.Contains(e.ViewportPoint);
                bool preview = conduit.PreviewRect.Contains(e.ViewportPoint);
                if (confirm != conduit.ConfirmHover || cancel != conduit.CancelHover || mirror != conduit.MirrorHover || preview != conduit.PreviewHover)
                {
                    conduit.ConfirmHover = confirm;
                    conduit.CancelHover = cancel;
                    conduit.MirrorHover = mirror;
                    conduit.PreviewHover = preview;
                    e.View.Redraw();
                }
            }
        }

        /// <summary>
        /// Field order matches the Win32 RECT (left, top, right, bottom) that GetWindowRect fills,
        /// so it must not be reordered.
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
