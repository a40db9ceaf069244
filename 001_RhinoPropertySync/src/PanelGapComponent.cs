/*
 * Computes how far unitized facade panels must be pulled back at each end so that neighbours
 * meeting at a kink do not collide, and builds the fillers that close the resulting joints.
 * SolveInstance reads the input trees, groups panel curves per {surface; floor}, finds joints
 * between consecutive curves with TryMakeJoint, and keeps the largest kink term per design group;
 * a panel's reduction is half the nominal joint plus that term. A second pass over the same joints
 * emits gaps, filler outlines, extruded and optionally slab-trimmed solids, joint angles and
 * construction planes. The local functions share the dictionaries and output trees built in
 * SolveInstance, and the static helpers at the end do the per-joint geometry from the joint's
 * travel directions, reduction, depth, flip and shift.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RhinoPropertySync
{
    // Uniform panel end pull-back (reduction) for unitized facade systems on
    // faceted curves: where two panels meet at a kink, BOTH panels of the joint
    // are pulled back in opposite directions. The pull is computed per natural
    // design group (spacing pattern, or per surface) from the worst kink in the
    // group - concave kinks over the outer face (|Depth| - Setout), convex ones
    // over the inner face (Setout), clamped >= 0 - plus half the nominal joint,
    // and returned on a topology-matched data tree for Extend. Path convention:
    // every Edges branch is {surface; floor; panel}; panels sort within their
    // floor by the last index.
    // Fillers: the closed outline per joint between the two pulled-back panel
    // ends, spanning Shift..Shift+FillerDepth sideways along the FlipDir side;
    // a concave kink adds the corner where both panel lines meet. Solids extrude
    // the outline along world Z by the panel height, so Edges should lie in the
    // plan. Gaps: resulting joint width per joint, aligned to Filler per branch.
    [Guid("8C41B7D2-6A0F-4E5D-9B83-F2D71C09A6E4")]
    public class PanelGapComponent : Licensing.FacadeComponentBase
    {
        /// <summary>
        /// Passes the name, nickname, description, category and subcategory to the base class; no
        /// state is set here.
        /// </summary>
        public PanelGapComponent()
            : base("Panel Gap", "PanelGap",
                "Computes the uniform panel end pull-back (and per-joint filler outlines) a unitized system needs on faceted curves: worst kink angle per spacing group + nominal joint. Wire Reduction (negated) into Extend on the divided panel edges.",
                "Facet", "  Panels")
        {
        }

        /// <summary>
        /// Returns the same GUID as the Guid attribute on the class; Grasshopper identifies the
        /// component in saved definitions by this value, so it must stay stable.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8C41B7D2-6A0F-4E5D-9B83-F2D71C09A6E4");
        /// <summary>
        /// Hidden exposure keeps the component out of the ribbon panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override Bitmap Icon => FacetComponentIcons.Get("PanelGap");

        /// <summary>
        /// One joint between two consecutive panel curves of a floor, built by TryMakeJoint; every
        /// per-joint output is derived from these fields.
        /// </summary>
        private sealed class JointInfo
        {
            public Point3d Point;
            public Vector3d DirIn;   // unit, end of panel A
            public Vector3d DirOut;  // unit, start of panel B
            /// <summary>
            /// VectorAngle yields 0 for a straight continuation and up to pi for a full reversal;
            /// it is compared in radians against angleEpsilon and AngleLimit.
            /// </summary>
            public double Angle;     // radians
            /// <summary>
            /// Only its sign is read, in HasStoredConcave, after it is multiplied by the FlipDir
            /// sign and the Depth sign.
            /// </summary>
            public double TurnZ;     // sign: cross(DirIn, DirOut).Z (positive = left turn)
            /// <summary>
            /// Set in SolveInstance after TryMakeJoint returns; PathA decides which design group
            /// owns the joint when AllEdges is wired and which panel receives the outer plane.
            /// </summary>
            public GH_Path PathA, PathB; // panel before / after the joint
        }

        /// <summary>
        /// One panel curve with the branch path it came from; a branch holding several curves
        /// yields several entries that share one PanelIndex.
        /// </summary>
        private sealed class PanelInfo
        {
            public GH_Path Path;
            public Curve Curve;
            public int PanelIndex; // sort key only (last path index)
        }

        /// <summary>
        /// SolveInstance reads inputs by position (0 Edges through 14 Setout Offset), so inserting
        /// or reordering a parameter here shifts every later index read there.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Edges", "Edges", "Panel bottom edges, tree {surface; floor; panel} - the divided system-line segments (one curve per branch; empty branches = cutouts).", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Spacing", "Spacing", "Spacing pattern per surface, tree {surface} - surfaces with an identical sequence form one group sharing the worst-case reduction. Omitted: all surfaces are one group.", GH_ParamAccess.tree);
            // The sign of Depth also enters HasStoredConcave and the Setout shift; the kink term
            // and slab thickness use its absolute value.
            pManager.AddNumberParameter("Depth", "Depth", "Element depth from the system line (model units). The filler side comes from FlipDir; a negative Depth flips it additionally.", GH_ParamAccess.item, 0.2);
            pManager.AddNumberParameter("Joint", "Joint", "Nominal joint width (model units) - the designed system gap (gaskets, tolerance, movement), present even on straight runs.", GH_ParamAccess.item, 0.02);
            pManager.AddNumberParameter("AngleLimit", "AngleLimit", "Kinks steeper than this are building corners (degrees): excluded from the worst-case angle and given no filler.", GH_ParamAccess.item, 30.0);
            pManager.AddNumberParameter("FlipDir", "FlipDir", "The script's FlipDirFactor (1 or -1), per surface as tree {surface} - or one global value. Says whether each surface's offset direction is flipped; the filler follows the same rule.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Shift", "Shift", "Sideways start of the filler relative to the bottom-edge curve, along the FlipDir side (model units). 0 = filler starts AT the curve and spans to Depth; -Depth/2 when the elements are thickened symmetrically about the system line.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Heights", "Heights", "Panel heights, tree {surface; floor; panel} (one value per panel; same per floor is fine). Wired: the Solids output extrudes each filler vertically (world Z, upward) by its neighbors' height.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Surface", "Surface", "Facade surface per {surface} branch, correct normals (positive = outside). Used to trim flagged filler solids: a buffered solid offset of the surface is intersected with them, clipping to the facade's trimmed boundary.", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("TrimMask", "TrimMask", "Trim mask, tree {surface; floor; panel}: a branch CONTAINING ANY GEOMETRY marks that panel as trimmed (the geometry itself is ignored); empty/missing branches mean untrimmed. Fillers touching a flagged panel get intersected with the facade slab.", GH_ParamAccess.tree);
            // No default is registered; SolveInstance seeds the value with Depth before reading,
            // so an unwired FillerDepth falls back to Depth.
            pManager.AddNumberParameter("FillerDepth", "FillerDepth", "Custom depth for the filler outline/solid (recessed fillers): it spans Shift..Shift+FillerDepth instead of the full Depth. Unwired: equals Depth. Reduction and Gaps always use Depth - the element's overlap math is not affected by a recessed filler.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("PerSurface", "PerSurface", "True: each surface gets its OWN worst-case reduction and MaxAngle (tighter joints on flat surfaces, but panel widths differ per surface - fewer shared blocks). False (default): surfaces sharing a spacing share one worst case, keeping panels identical building-wide.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("EndFillers", "EndFillers", "True: also fill each floor's FREE ends (curve start/end) - the half-joint of width Reduction the uniform pull-back leaves there. Entries are PREPENDED/APPENDED per branch in F, G (value = Reduction) and S; end solids always trim against the facade slab when Surface is wired, so slanted edges come out flush. Cutout-hole edges and closed loops deliberately get none.", GH_ParamAccess.item, false);
            pManager.AddCurveParameter("AllEdges", "AllEdges", "ALL division segments - the full tree BEFORE panel selection dispatched Edges into design groups. Wired: adjacency, angles and the Reduction compute from this full grid, while fillers/gaps/solids emit only for joints OWNED by the panels in Edges (a joint belongs to its EARLIER panel), so complementary design groups tile the joints exactly once with identical reductions. End fillers follow the run's first/last panel's owner. Unwired: Edges is the full set (the single-design default).", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Setout Offset", "Setout", "Distance from the slab edge (position 0) to the setting-out line the Edges curves sit on, measured OUTWARD (the +Depth direction). The filler is positioned from the slab edge outward, so with the setting-out line at mid- or outer-facade this pulls the profile back onto position 0. 0 (default) = Edges already on the slab edge.", GH_ParamAccess.item, 0.0);
            pManager[1].Optional = true; // path {surface}; absent -> one group
            // Each optional input has a fallback in SolveInstance: FlipDir +1, Heights absent
            // means no solids, Surface absent means no trim slab, TrimMask absent flags nothing,
            // FillerDepth equals Depth, AllEdges falls back to Edges, Setout 0.
            pManager[5].Optional = true;
            pManager[7].Optional = true;
            pManager[8].Optional = true;
            pManager[9].Optional = true;
            pManager[10].Optional = true;
            pManager[13].Optional = true;
            pManager[14].Optional = true;
        }

        /// <summary>
        /// SolveInstance writes outputs by position: 0 Reduction, 1 Filler, 2 Gaps, 3 MaxAngle, 4
        /// Solids, 5 SidePlanes, 6 Joint Angle, 7 OuterPlane, 8 Tightest; reordering here needs
        /// matching SetDataTree indices.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Reduction", "Reduction", "Pull-back per panel end, path-matched to Edges - wire its NEGATIVE into Extend on both sides.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Filler", "Filler", "Closed filler outline per joint (in the bottom-edge plane, spanning the joint from system line to Depth), per {surface; floor} branch.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Gaps", "Gaps", "Resulting joint width at the tight face per joint, aligned with Filler - the design check (compare against what the system can absorb).", GH_ParamAccess.tree);
            pManager.AddNumberParameter("MaxAngle", "MaxAngle", "Governing kink angle per surface (degrees) - the kink that drives that group's reduction (concave via the outer face, or convex via the inner/slab face once a Setout Offset gives the panel interior material).", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Solids", "Solids", "Filler solids (needs Heights): each filler extruded vertically by its panels' height, intersected with the facade slab where the TrimMask flags either neighbor. Item-aligned with Filler and Gaps; null where no solid could be built. Feed these straight into a Facet Element with the 'Panel Joint' material - it derives the face area from the solid volume, no extra wiring.", GH_ParamAccess.tree);
            pManager.AddPlaneParameter("SidePlanes", "SidePlanes", "Per JOINT filler, the PAIR of vertical construction planes on the neighbouring units' side faces (left = A, right = B), in their own sub-branch {surface; floor; jointItem} so each pair lofts on its own. Origin at the pulled-back panel end (system line), X = into depth (the unit side), Y = up. Place a profile on each and loft A->B for a shaped fill with horizontal continuity across the joint.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Joint Angle", "JointAngle", "The kink angle at each joint (degrees), item-aligned with Filler / Gaps per {surface; floor} - null in the end-filler slots (an end is not a joint). The per-joint detail behind MaxAngle.", GH_ParamAccess.tree);
            pManager.AddPlaneParameter("OuterPlane", "OuterPlane", "Outer-edge construction plane per PANEL, path-aligned 1:1 with the input panels (like Reduction): each panel carries the plane of the joint it OWNS - origin at the outer edge midpoint, X outward (red), Y along the base curve (green). Cutouts (empty branches) and run-end panels emit null, so the planes transpose into vertical mullion stacks even across surfaces with cutouts.", GH_ParamAccess.tree);
            pManager.AddCircleParameter("Tightest", "Tightest", "ONE marker circle per surface, at the governing (tightest) joint - the condition that sets that surface's spacing - on a horizontal (XY) plane at the surface bottom, radius 0.2 m. Path {surface}; surfaces with no colliding kink emit no circle.", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Works in two passes over the floor groups: the first finds joints and accumulates each
        /// group's worst kink term, the second emits per-joint geometry; the second cannot start
        /// earlier because a reduction depends on joints from every floor and surface of its group.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returns without setting any output when the base class licence check fails.
            if (!EnsureLicensed()) return;
            var edges = new GH_Structure<GH_Curve>();
            // Edges is the only required tree; without it nothing is computed.
            if (!DA.GetDataTree(0, out edges)) return;
            GH_Structure<GH_Number> spacingTree;
            DA.GetDataTree(1, out spacingTree); // optional: WHICH surfaces form one group
            double depth = 0.2;
            double joint = 0.02;
            double angleLimitDeg = 30;
            double shift = 0.0;
            // The defaults above stay in place when an input delivers no value; they mirror the
            // registered defaults of 0.2, 0.02 and 30 degrees.
            DA.GetData(2, ref depth);
            DA.GetData(3, ref joint);
            DA.GetData(4, ref angleLimitDeg);
            // FlipDir per surface (tree) or one global value - the script's FlipDirFactor of the surface
            // the panel bottom edge belongs to. Sign says whether the offset is flipped; magnitudes are
            // ignored (1.0 vs -1.0). Unset -> +1 (no flip).
            var flipBySurface = new Dictionary<int, double>();
            // flipValueCount counts branches that carried a value and singleFlip keeps the last
            // one read; FlipFor uses singleFlip only when exactly one value arrived, so one number
            // applies to every surface.
            int flipValueCount = 0;
            double singleFlip = 1.0;
            {
                GH_Structure<GH_Number> flipTree;
                if (DA.GetDataTree(5, out flipTree) && flipTree != null)
                {
                    for (int b = 0; b < flipTree.PathCount; b++)
                    {
                        var items = flipTree.Branches[b];
                        if (items.Count == 0 || items[0] == null) continue;
                        // Only the sign survives: -0.5 becomes -1, while 0 and 2 both become +1.
                        double f = items[0].Value < 0 ? -1.0 : 1.0;
                        var indices = flipTree.Paths[b].Indices;
                        // A branch with an empty path still counts toward flipValueCount and
                        // singleFlip but maps no surface.
                        if (indices.Length > 0) flipBySurface[indices[0]] = f;
                        singleFlip = f;
                        flipValueCount++;
                    }
                }
            }
            DA.GetData(6, ref shift);
            GH_Structure<GH_Number> heightTree = null;
            DA.GetDataTree(7, out heightTree);
            GH_Structure<GH_Brep> surfaceTree = null;
            DA.GetDataTree(8, out surfaceTree);
            GH_Structure<IGH_GeometricGoo> maskTree = null;
            DA.GetDataTree(9, out maskTree);
            // Seeded with Depth because FillerDepth has no registered default.
            double fillerDepth = depth;
            DA.GetData(10, ref fillerDepth);
            bool perSurface = false;
            DA.GetData(11, ref perSurface);
            bool endFillers = false;
            DA.GetData(12, ref endFillers);
            // AllEdges (input 13, optional): the FULL division segments. When wired, Edges is the
            // already-dispatched subset (one panel design group): adjacency, angles and the
            // Reduction value are computed from the full grid, while fillers/gaps/solids/planes
            // only emit for joints OWNED by the panels in Edges - so complementary design groups
            // tile the joints exactly once with identical reductions.
            GH_Structure<GH_Curve> allEdges = null;
            // The gate is on only when AllEdges holds at least one item; an unwired or empty tree
            // leaves Edges as both the adjacency source and the emission set.
            bool gateOn = DA.GetDataTree(13, out allEdges) && allEdges != null && !allEdges.IsEmpty;
            // Setout Offset (input 14): distance from the slab edge (position 0) to the setting-out
            // line the Edges curves sit on, measured OUTWARD (+Depth). Sliding the outward start by
            // this offset pulls the whole profile back onto position 0.
            double setoutOffset = 0.0;
            DA.GetData(14, ref setoutOffset);
            // Moves the filler start back by the setout along the Depth direction. Example: Shift
            // 0, Setout 0.05, Depth 0.2 gives shift -0.05; Depth -0.2 with the same setout gives
            // +0.05. Reduction and Gaps use setoutOffset directly, not this shifted value.
            shift -= setoutOffset * (depth < 0 ? -1.0 : 1.0);
            // gate active: the owned branches are the non-empty branches of Edges
            HashSet<string> ownedBranches = null;
            // Keys are GH_Path strings; a branch is owned once it holds at least one non-null
            // curve, so empty cutout branches own no joints.
            if (gateOn)
            {
                ownedBranches = new HashSet<string>();
                for (int b = 0; b < edges.PathCount; b++)
                    foreach (var g in edges.Branches[b])
                        if (g?.Value != null) { ownedBranches.Add(edges.Paths[b].ToString()); break; }
            }
            // A negative AngleLimit is clamped to 0, which then excludes every kink above the
            // straight-run epsilon from both the reduction and the fillers.
            double maxAngleLimitRadians = RhinoMath.ToRadians(Math.Max(0.0, angleLimitDeg));
            double angleEpsilon = RhinoMath.ToRadians(0.01); // kinks at or below this count as straight
            // Tolerance for matching panel ends: the document's absolute tolerance, 0.001 without
            // an active document, never below 1e-9.
            double tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-9);
            // The first path index is the surface. Map surface -> group pattern from the spacing tree
            // (absent = one group for all surfaces).
            var groupKeyBySurface = new Dictionary<int, string>();
            if (spacingTree != null)
            {
                for (int b = 0; b < spacingTree.PathCount; b++)
                {
                    int[] indices = spacingTree.Paths[b].Indices;
                    if (indices.Length == 0) continue;
                    // The key is the value sequence rounded to 6 decimals in invariant culture:
                    // [1.5, 1.5, 2.0000001] becomes "1.5,1.5,2" and matches a surface spaced [1.5,
                    // 1.5, 2]. Order matters and null entries are skipped.
                    string key = string.Join(",", spacingTree.Branches[b]
                        .Where(n => n != null)
                        .Select(n => Math.Round(n.Value, 6).ToString("0.######", CultureInfo.InvariantCulture)));
                    // A surface index seen in several branches keeps the key of the last one.
                    groupKeyBySurface[indices[0]] = key;
                }
            }
            // Adjacency + angles from AllEdges when wired; otherwise from Edges itself.
            var anglePanels = (gateOn && allEdges != null) ? allEdges : edges;

            // Group panels per floor: {surface; floor} -> panels ordered by last path index.
            var floorGroups = new SortedDictionary<Tuple<int, int>, List<PanelInfo>>(Comparer<Tuple<int, int>>.Create((x, y) => x.Item1 == y.Item1 ? x.Item2.CompareTo(y.Item2) : x.Item1.CompareTo(y.Item1)));
            for (int b = 0; b < anglePanels.PathCount; b++)
            {
                var path = anglePanels.Paths[b];
                var indices = path.Indices;
                if (indices.Length == 0) continue;
                // Missing floor or panel indices default to 0, so a {surface} path acts as floor
                // 0, panel 0.
                int surface = indices[0], floor = indices.Length > 1 ? indices[1] : 0, panelIdx = indices.Length > 2 ? indices[2] : 0;
                foreach (var g in anglePanels.Branches[b])
                {
                    var curve = g?.Value;
                    if (curve == null) continue;
                    var key = Tuple.Create(surface, floor);
                    List<PanelInfo> list;
                    if (!floorGroups.TryGetValue(key, out list)) { list = new List<PanelInfo>(); floorGroups[key] = list; }
                    // Every non-null curve in the branch becomes its own panel carrying the
                    // branch's panel index.
                    list.Add(new PanelInfo { Path = path, Curve = curve, PanelIndex = panelIdx });
                }
            }
            // Adjacency follows this order alone; TryMakeJoint rejects consecutive panels whose
            // ends are farther apart than tol, so a cutout between two panels leaves no joint
            // there.
            foreach (var list in floorGroups.Values) list.Sort((x, y) => x.PanelIndex.CompareTo(y.PanelIndex));

            // joints per floor group + per-group worst kink term (group key from the surface's
            // spacing pattern; empty key = single shared group)
            var jointsByFloor = new Dictionary<Tuple<int, int>, List<JointInfo>>();
            // PerSurface: each surface is its OWN group (own worst-case angle, own reduction, MaxAngle)
            // instead of sharing its spacing group's worst case.
            Func<int, string> groupOf = surface =>
            {
                if (perSurface) return "surface#" + surface.ToString();
                string key;
                return groupKeyBySurface.TryGetValue(surface, out key) ? key : "";
            };
            // Per group, the largest kink term and the angle that produced it; a group with no
            // counted kink has no entry and reads as 0 through TryGetValue.
            var maxTermByGroup = new Dictionary<string, double>();
            var maxAngleByGroup = new Dictionary<string, double>();
            // per surface: the worst term and its joint (the Tightest marker), and the lowest joint Z
            var maxTermBySurface = new Dictionary<int, double>();
            var worstBySurface = new Dictionary<int, JointInfo>();
            var minZBySurface = new Dictionary<int, double>();

            foreach (var kv in floorGroups)
            {
                var panels = kv.Value;
                var joints = new List<JointInfo>();
                // Registered before any joint is found, so floors without joints still appear in
                // the second pass and can receive end fillers.
                jointsByFloor[kv.Key] = joints;
                string groupKey = groupOf(kv.Key.Item1);
                int surfaceIndex = kv.Key.Item1;
                for (int p = 0; p < panels.Count; p++)
                {
                    // cyclic adjacency - with three or more panels the last panel also meets the first;
                    // a joint already found at that point is not added twice
                    int pNext = p + 1;
                    // Past the last panel: runs of one or two panels stop, longer runs try the
                    // closing joint back to panel 0.
                    if (pNext >= panels.Count)
                    {
                        if (panels.Count < 3) break; // two panels joined open-style
                        pNext = 0;
                    }
                    JointInfo ji = TryMakeJoint(panels[p].Curve, panels[pNext].Curve, tol);
                    if (ji == null) continue;
                    // An open run of three or more panels gets null from TryMakeJoint here because
                    // its far ends lie apart; a closing joint within tol of an existing one is
                    // dropped.
                    if (pNext == 0 && joints.Any(k => k.Point.DistanceTo(ji.Point) <= tol)) continue; // the copy
                    ji.PathA = panels[p].Path;
                    ji.PathB = panels[pNext].Path;
                    // Straight joints and building corners are stored too; the filters below only
                    // keep them out of the worst-case term, and the emission pass filters again.
                    joints.Add(ji);
                    double curZ;
                    // min joint z over the surface - the level the Tightest marker sits at
                    if (!minZBySurface.TryGetValue(surfaceIndex, out curZ) || ji.Point.Z < curZ)
                        minZBySurface[surfaceIndex] = ji.Point.Z;
                    // angleEpsilon equals 0.01 degrees; a kink exactly at AngleLimit still counts,
                    // only steeper ones are skipped.
                    if (ji.Angle <= angleEpsilon || ji.Angle > maxAngleLimitRadians) continue; // straight / building corner
                    // concave kinks collide over the outer face (|Depth| - Setout), convex ones over
                    // the inner face (Setout)
                    bool offsetConcave = HasStoredConcave(ji, surfaceIndex);
                    // Example: Depth 0.2, Setout 0, concave 20 degree kink gives 0.2 * tan(10
                    // degrees) = 0.0353; the same kink convex gives max(0, 0) = 0, so convex kinks
                    // matter only once Setout is positive. A Setout larger than |Depth| clamps a
                    // concave term to 0.
                    double bumpTerm = Math.Max(0.0, offsetConcave ? Math.Abs(depth) - setoutOffset : setoutOffset) * Math.Tan(ji.Angle / 2.0);
                    double top;
                    maxTermByGroup.TryGetValue(groupKey, out top);
                    // Strict comparison: on equal terms the joint found first keeps the group's
                    // angle, and a zero term never creates an entry, so such a group reports
                    // MaxAngle 0.
                    if (bumpTerm > top) { maxTermByGroup[groupKey] = bumpTerm; maxAngleByGroup[groupKey] = ji.Angle; }
                    double topSurface;
                    maxTermBySurface.TryGetValue(surfaceIndex, out topSurface);
                    // The first counted joint of a surface is stored even with a zero term, so any
                    // surface with a kink inside the limits gets a Tightest marker; later joints
                    // replace it only with a strictly larger term.
                    if (!worstBySurface.ContainsKey(surfaceIndex) || bumpTerm > topSurface)
                    {
                        maxTermBySurface[surfaceIndex] = bumpTerm; worstBySurface[surfaceIndex] = ji;
                    }
                }
            }

            // reduction tree: one value per panel, path-matched to Edges (for Extend): half the nominal
            // joint plus the group's worst kink term.
            var reduction = new GH_Structure<GH_Number>();
            var outFiller = new GH_Structure<GH_Curve>(); // per joint outline
            var outGaps = new GH_Structure<GH_Number>();
            var outMaxAngle = new GH_Structure<GH_Number>();
            // One value per non-null curve keeps the item count Extend expects; EnsurePath keeps
            // empty cutout branches as empty branches in the output.
            for (int b = 0; b < edges.PathCount; b++)
            {
                var path = edges.Paths[b];
                if (path.Indices.Length == 0) continue;
                reduction.EnsurePath(path);
                // Example: Joint 0.02 and a group term of 0.0353 give 0.01 + 0.0353 = 0.0453 per
                // panel end; a group without counted kinks gets 0.01.
                double value = ReductionFor(groupOf(path.Indices[0]));
                foreach (var g in edges.Branches[b])
                    if (g?.Value != null) reduction.Append(new GH_Number(value), path);
            }
            // MaxAngle: one value per surface, path {surface}
            foreach (int surface in floorGroups.Keys.Select(k => k.Item1).Distinct().OrderBy(a => a))
            {
                double groupAngle;
                maxAngleByGroup.TryGetValue(groupOf(surface), out groupAngle);
                outMaxAngle.Append(new GH_Number(RhinoMath.ToDegrees(groupAngle)), new GH_Path(surface));
            }
            var outSolids = new GH_Structure<GH_Brep>();
            var outSidePlanes = new GH_Structure<GH_Plane>(); // per joint, in {surface; floor; jointItem}
            var outJointAngle = new GH_Structure<GH_Number>(); // per JOINT degrees, Filler/Gaps-aligned
            var outOuterPlane = new GH_Structure<GH_Plane>();   // per PANEL, path-aligned reduction-style
            var outTightest = new GH_Structure<GH_Circle>();
            // Keyed by the owning panel's path string; a second joint owned by the same panel
            // overwrites the earlier plane.
            var outerPlaneByPanel = new Dictionary<string, GH_Plane>();
            var startEndPlaneByFloor = new Dictionary<string, GH_Plane>(); // per {surface;floor}, first free end
            var endEndPlaneByFloor = new Dictionary<string, GH_Plane>();
            // Geometry tolerance for extrusion, offsets and booleans: the document tolerance,
            // never below 1e-6, kept apart from the joint-matching tol.
            double docTol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 1e-6);
            // slabs by surface index - constructed once per surface even with several floor groups
            var slabCache = new Dictionary<int, Brep>();
            var slabFailed = new HashSet<int>();
            int booleanFailures = 0;
            // Without Heights, BuildFillerSolid returns null and Solids becomes a tree of nulls
            // aligned with Filler.
            bool wantSolids = heightTree != null && !heightTree.IsEmpty;
            // End fillers pass this as their flagged state, so they are slab-trimmed whenever
            // Surface is wired.
            bool surfacesWired = surfaceTree != null && !surfaceTree.IsEmpty;
            foreach (var kv in jointsByFloor)
            {
                // Every per-joint output shares this {surface; floor} branch; SidePlanes adds the
                // filler item index below it.
                var floorPath = new GH_Path(new[] { kv.Key.Item1, kv.Key.Item2 });
                double reductionForThis = ReductionFor(groupOf(kv.Key.Item1));
                // FlipDir sign of this surface; every geometry helper multiplies its side vector
                // by it.
                double flip = FlipFor(kv.Key.Item1);
                int surfaceIndex = kv.Key.Item1;
                var floorPanels = floorGroups[kv.Key];
                // FIRST free end of the floor run
                if (endFillers && floorPanels.Count > 0 && (ownedBranches == null || ownedBranches.Contains(floorPanels[0].Path.ToString())))
                    EmitEndFiller(floorPanels, kv.Value, true, floorPath, reductionForThis, flip, surfaceIndex);
                foreach (var ji in kv.Value)
                {
                    // Same filters as the first pass: straight joints and building corners get no
                    // filler, gap or planes.
                    if (ji.Angle <= angleEpsilon || ji.Angle > maxAngleLimitRadians) continue;
                    if (ownedBranches != null && !ownedBranches.Contains(ji.PathA.ToString())) continue; // not this gate's joint
                    bool concave = HasStoredConcave(ji, surfaceIndex);
                    double overlap = concave ? Math.Abs(depth) - setoutOffset : setoutOffset;
                    // Both panels pulled back by R, minus what each end loses to the kink.
                    // Example: R 0.0453 at the governing 20 degree concave kink with Depth 0.2
                    // gives 0.0906 - 2 * 0.2 * 0.1763 = 0.02, the nominal joint; shallower kinks
                    // in the group give wider gaps.
                    double gap = 2 * reductionForThis - 2 * overlap * Math.Tan(ji.Angle / 2.0);
                    outGaps.Append(new GH_Number(gap), floorPath);
                    // Read before Filler is appended, so it equals the index this filler receives,
                    // counting a start end filler already in the branch.
                    int fillerIndex = outFiller.get_Branch(floorPath)?.Count ?? 0; // item index of THIS filler (used for the Side pair path)
                    Curve newFiller = BuildFillerOutline(ji, reductionForThis, fillerDepth, flip, shift,
                        concave);
                    // A null placeholder is appended when the outline fails, so Filler, Gaps,
                    // Solids and Joint Angle receive one item per joint each and stay aligned.
                    outFiller.Append(newFiller != null ? new GH_Curve(newFiller) : null, floorPath);
                    Brep newFillerSolid = BuildFillerSolid(newFiller, ji.PathA, ji.PathB,
                        IsFlagged(maskTree, ji.PathA) || IsFlagged(maskTree, ji.PathB), surfaceIndex);
                    outSolids.Append(newFillerSolid != null ? new GH_Brep(newFillerSolid) : null, floorPath);
                    // the joint angle, per JOINT (aligned with Filler/Gaps). Degrees.
                    outJointAngle.Append(new GH_Number(RhinoMath.ToDegrees(ji.Angle)), floorPath);
                    // Outer-edge plane of the joint, owned by the joint's earlier panel.
                    Plane newOuterPlane;
                    if (TryOuterPlane(ji, reductionForThis, fillerDepth, flip, shift, out newOuterPlane))
                        outerPlaneByPanel[ji.PathA.ToString()] = new GH_Plane(newOuterPlane);
                    Plane newSidePlaneA, newSidePlaneB;
                    if (TrySidePlanes(ji, reductionForThis, fillerDepth, flip, shift,
                        out newSidePlaneA, out newSidePlaneB))
                    {
                        // Each pair gets its own branch {surface; floor; fillerIndex}; when the
                        // planes fail nothing is written, so that sub-branch is absent rather than
                        // null.
                        var pairPath = floorPath.AppendElement(fillerIndex);
                        outSidePlanes.Append(new GH_Plane(newSidePlaneA), pairPath);
                        outSidePlanes.Append(new GH_Plane(newSidePlaneB), pairPath);
                    }
                }
                // LAST free end of the floor run
                if (endFillers && floorPanels.Count > 0 && (ownedBranches == null || ownedBranches.Contains(floorPanels[floorPanels.Count - 1].Path.ToString())))
                    EmitEndFiller(floorPanels, kv.Value, false, floorPath, reductionForThis, flip, surfaceIndex);
            }
            // Counts only boolean calls that returned null while the solid's centre lay inside the
            // slab; those solids are kept untrimmed.
            if (booleanFailures > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{booleanFailures} filler(s) could not be trimmed (boolean intersection failed) - output untrimmed.");

            DA.SetDataTree(0, reduction);
            DA.SetDataTree(1, outFiller);
            DA.SetDataTree(2, outGaps);
            DA.SetDataTree(3, outMaxAngle);

            // OuterPlane aligned with the input panels: one entry per Edges branch, null for cutouts
            // and for panels owning no joint; with EndFillers the free-end planes lead and trail each
            // floor, shifting the panel indices by one.
            var floorChildren = new Dictionary<string, List<GH_Path>>();
            var floorOrder = new List<GH_Path>();
            foreach (var path in edges.Paths)
            {
                if (path.Indices.Length == 0) continue;
                var floorPath = new GH_Path(path.Indices.Take(path.Indices.Length - 1).ToArray()); // drop panel -> {surface; floor}
                string key = floorPath.ToString();
                List<GH_Path> kids;
                if (!floorChildren.TryGetValue(key, out kids)) { kids = new List<GH_Path>(); floorChildren[key] = kids; floorOrder.Add(floorPath); }
                kids.Add(path);
            }
            foreach (var floorPath in floorOrder)
            {
                var kids = floorChildren[floorPath.ToString()];
                // Sorted by last index, the same order used for adjacency.
                kids.Sort((a, b) => a.Indices[a.Indices.Length - 1].CompareTo(b.Indices[b.Indices.Length - 1]));
                if (endFillers)
                {
                    // With end fillers the run is renumbered: start plane at 0, panel i at i+1,
                    // end plane after the highest index. Example: panels 0, 1, 2 give {s;f;0}
                    // start, {s;f;1} to {s;f;3} panels, {s;f;4} end.
                    var startPath = floorPath.AppendElement(0);
                    outOuterPlane.EnsurePath(startPath);
                    // Null when no start end filler plane exists for this floor, for instance a
                    // flagged or closed first panel or one not owned by this gate.
                    GH_Plane sp; outOuterPlane.Append(startEndPlaneByFloor.TryGetValue(floorPath.ToString(), out sp) ? sp : null, startPath);
                    int hiIdx = 0;
                    foreach (var p in kids)
                    {
                        int idx = p.Indices[p.Indices.Length - 1];
                        if (idx > hiIdx) hiIdx = idx;
                        var panelPath = floorPath.AppendElement(idx + 1);
                        outOuterPlane.EnsurePath(panelPath);
                        outOuterPlane.Append(OuterPlaneFor(p), panelPath);
                    }
                    // hiIdx starts at 0, so the end plane lands at the highest panel index plus 2.
                    var endPath = floorPath.AppendElement(hiIdx + 2);
                    outOuterPlane.EnsurePath(endPath);
                    GH_Plane ep; outOuterPlane.Append(endEndPlaneByFloor.TryGetValue(floorPath.ToString(), out ep) ? ep : null, endPath);
                }
                else
                {
                    // Without end fillers the planes keep the input panel paths one to one.
                    foreach (var p in kids)
                    {
                        outOuterPlane.EnsurePath(p);
                        outOuterPlane.Append(OuterPlaneFor(p), p);
                    }
                }
            }
            // Tightest marker circle radius 0.2 m, scaled to the document's unit system.
            double tightestRadiusM = 0.2 * RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters);
            // One horizontal circle per surface at its governing joint's XY, at the surface's lowest
            // joint level.
            foreach (int surface in worstBySurface.Keys.OrderBy(a => a))
            {
                JointInfo worst = worstBySurface[surface];
                double minZ;
                // Centred at the governing joint's XY but placed at the lowest joint level found
                // on the surface, so markers sit at the surface bottom.
                double jz = minZBySurface.TryGetValue(surface, out minZ) ? minZ : worst.Point.Z;
                var tplane = new Plane(new Point3d(worst.Point.X, worst.Point.Y, jz), Vector3d.ZAxis);
                outTightest.Append(new GH_Circle(new Circle(tplane, tightestRadiusM)), new GH_Path(surface));
            }
            DA.SetDataTree(4, outSolids);
            DA.SetDataTree(5, outSidePlanes);
            DA.SetDataTree(6, outJointAngle);
            DA.SetDataTree(7, outOuterPlane);
            DA.SetDataTree(8, outTightest);

            // FlipDir of a surface: the single global value, or the per-surface one (default +1)
            double FlipFor(int surface)
            {
                // With several values, surfaces without a FlipDir branch default to +1.
                if (flipValueCount == 1) return singleFlip;
                double value;
                return flipBySurface.TryGetValue(surface, out value) ? value : 1.0;
            }

            // concave on the active side: turn sign against FlipDir and the Depth sign
            bool HasStoredConcave(JointInfo info, int surface)
            {
                // Example: a right turn gives TurnZ < 0; with FlipDir +1 and positive Depth the
                // side is +1, the product is negative and the kink counts as concave. FlipDir -1
                // or a negative Depth (but not both) makes the same kink convex.
                double side = FlipFor(surface) * (depth < 0 ? -1.0 : 1.0);
                return info.TurnZ * side < -1e-9;
            }

            // Half the nominal joint plus the group's largest term; a group without a term gets
            // joint / 2.
            double ReductionFor(string groupKey)
            {
                double top;
                maxTermByGroup.TryGetValue(groupKey, out top);
                return joint / 2.0 + top;
            }

            // buffered solid slab around the facade surface, used to trim flagged filler solids
            Brep SlabFor(int surface)
            {
                Brep slab;
                if (slabCache.TryGetValue(surface, out slab)) return slab;
                if (slabFailed.Contains(surface)) return null;
                Brep source = null;
                if (surfaceTree != null)
                {
                    // Uses the first non-null brep of the first branch whose first index matches
                    // the surface; further breps are ignored.
                    for (int b = 0; b < surfaceTree.PathCount && source == null; b++)
                    {
                        int[] indices = surfaceTree.Paths[b].Indices;
                        if (indices.Length == 0 || indices[0] != surface) continue;
                        foreach (var g in surfaceTree.Branches[b])
                        {
                            source = g?.Value;
                            if (source != null) break;
                        }
                    }
                }
                slab = null;
                if (source != null)
                {
                    double span = Math.Max(Math.Abs(depth), Math.Abs(fillerDepth));
                    double buffer = Math.Max(0.1 * span, docTol * 10.0);
                    // Example: Depth 0.2, FillerDepth 0.2, Shift 0, tolerance 0.001: span 0.2,
                    // buffer max(0.02, 0.01) = 0.02, offset 0.22, so the slab is about 0.44 thick.
                    double offset = Math.Abs(shift) + span + buffer;
                    Brep[] blends, walls;
                    Brep[] inner = Brep.CreateOffsetBrep(source, -offset, false, false, docTol, out blends, out walls);
                    if (inner != null && inner.Length > 0 && inner[0] != null)
                    {
                        // Only the first piece of the inner sheet is thickened; with solid true
                        // the offset closes it into slab volumes.
                        Brep[] solids = Brep.CreateOffsetBrep(inner[0], 2.0 * offset, true, false, docTol, out blends, out walls);
                        if (solids != null)
                        {
                            foreach (var piece in solids)
                            {
                                if (piece == null || !piece.IsSolid) continue;
                                // Inward-facing pieces are flipped so the boolean intersection
                                // treats the slab as material.
                                if (piece.SolidOrientation == BrepSolidOrientation.Inward) piece.Flip();
                                // All closed pieces are merged into one brep used for the trim.
                                if (slab == null) slab = piece;
                                else slab.Append(piece);
                            }
                        }
                    }
                }
                if (slab == null)
                {
                    slabFailed.Add(surface);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Surface {{{surface}}}: no trim slab could be built (missing surface or offset failed) - its flagged fillers stay untrimmed.");
                    return null;
                }
                slabCache[surface] = slab;
                return slab;
            }

            // filler outline extruded by the neighbours' height, trimmed against the slab when flagged
            Brep BuildFillerSolid(Curve outline, GH_Path pathA, GH_Path pathB, bool flagged, int surface)
            {
                // Returns null without Heights or an outline, so Solids keeps a null entry in that
                // slot.
                if (!wantSolids || outline == null) return null;
                double height = HeightAt(heightTree, pathA) ?? HeightAt(heightTree, pathB) ?? FloorHeightAt(heightTree, pathA) ?? 0.0;
                // A height of 0 or less, including no height found anywhere on the floor, gives no
                // solid.
                if (height <= 1e-9) return null;
                Brep solid = ExtrudeFiller(outline, height, docTol);
                // Unflagged fillers are returned untrimmed.
                if (solid == null || !flagged) return solid;
                Brep slab = SlabFor(surface);
                // Without a slab the flagged solid stays untrimmed; SlabFor has already warned
                // once for that surface.
                if (slab == null) return solid;
                Brep[] parts = Brep.CreateBooleanIntersection(new[] { solid }, new[] { slab }, docTol);
                if (parts != null && parts.Length > 0)
                {
                    // Several intersection pieces are merged into one brep so the result still
                    // fills one item.
                    Brep merged = parts[0];
                    for (int i = 1; i < parts.Length; i++)
                        if (parts[i] != null) merged.Append(parts[i]);
                    return merged;
                }
                Point3d center = solid.GetBoundingBox(false).Center;
                // An empty or failed intersection whose solid centre lies outside the slab means
                // the filler sits outside the facade, and it is dropped.
                if (!slab.IsPointInside(center, docTol, false)) return null; // entirely outside the facade
                // Only a null result counts as a failure; an empty result with the centre inside
                // returns the untrimmed solid without a warning.
                if (parts == null) booleanFailures++;
                return solid;
            }

            // free end of the floor run: outline, solid, gap (= reduction) and a null joint angle
            void EmitEndFiller(List<PanelInfo> panels, List<JointInfo> floorJoints, bool atStart, GH_Path branchPath, double pullBack, double flip, int surface)
            {
                Curve outline = null;
                PanelInfo panel = atStart ? panels[0] : panels[panels.Count - 1];
                // The neighbour decides which end is free; a one-panel floor uses its start or end
                // as requested.
                Curve neighbor = panels.Count > 1 ? (atStart ? panels[1] : panels[panels.Count - 2]).Curve : null;
                bool flagged = IsFlagged(maskTree, panel.Path);
                Point3d freePt;
                Vector3d inward;
                // No outline for flagged panels, closed curves, or when the free end coincides
                // with a joint of the floor, as in a looped run.
                if (!flagged && panel.Curve != null && !panel.Curve.IsClosed
                    && TryGetFreeEnd(panel.Curve, neighbor, atStart, out freePt, out inward)
                    && !floorJoints.Any(jt => jt.Point.DistanceTo(freePt) <= tol))
                {
                    outline = BuildEndFillerOutline(freePt, inward, atStart, pullBack, fillerDepth, flip, shift);
                    Plane endPlane;
                    if (TryEndOuterPlane(freePt, inward, atStart, pullBack, fillerDepth, flip, shift, out endPlane))
                        (atStart ? startEndPlaneByFloor : endEndPlaneByFloor)[branchPath.ToString()] = new GH_Plane(endPlane);
                }
                // The panel path is passed twice so the height lookup uses this panel; trimming
                // follows whether Surface is wired, not TrimMask.
                Brep solid = outline != null ? BuildFillerSolid(outline, panel.Path, panel.Path, surfacesWired, surface) : null;
                // At a free end the gap is the pull-back itself, or 0 for a flagged panel.
                outGaps.Append(new GH_Number(flagged ? 0.0 : pullBack), branchPath);
                outFiller.Append(outline != null ? new GH_Curve(outline) : null, branchPath);
                outSolids.Append(solid != null ? new GH_Brep(solid) : null, branchPath);
                // Null because an end is not a joint.
                outJointAngle.Append((GH_Number)null, branchPath);
            }

            // the outer plane of the joint a panel owns; null for cutouts and panels owning none
            GH_Plane OuterPlaneFor(GH_Path panelPath)
            {
                bool hasCurve = false;
                foreach (object item in edges.get_Branch(panelPath))
                {
                    if ((item as GH_Curve)?.Value != null) { hasCurve = true; break; }
                }
                GH_Plane plane;
                if (!hasCurve || !outerPlaneByPanel.TryGetValue(panelPath.ToString(), out plane)) return null;
                return plane;
            }
        }

        // The end of the panel away from its neighbour (or the requested end without one), with the
        // unit direction pointing into the panel.
        private static bool TryGetFreeEnd(Curve panel, Curve neighbor, bool atStart, out Point3d freePt, out Vector3d inward)
        {
            Point3d start = panel.PointAtStart;
            Point3d end = panel.PointAtEnd;
            bool freeAtStart;
            if (neighbor == null)
            {
                freeAtStart = atStart;
            }
            else
            {
                double startToNeighbor = Math.Min(start.DistanceTo(neighbor.PointAtStart), start.DistanceTo(neighbor.PointAtEnd));
                freeAtStart = Math.Min(end.DistanceTo(neighbor.PointAtStart), end.DistanceTo(neighbor.PointAtEnd)) < startToNeighbor;
            }
            if (freeAtStart)
            {
                freePt = start;
                inward = panel.TangentAtStart;
            }
            else
            {
                freePt = end;
                // The end tangent points out of the panel, so it is negated to point inward.
                inward = -panel.TangentAtEnd;
            }
            return inward.Unitize();
        }

        /// <summary>
        /// Builds a rectangle from the free end into the panel by the reduction, moved sideways by
        /// shift and spanning depth. The side vector uses the run's travel direction, which is
        /// inward at the start and reversed at the end, so it lands on the same side as the joint
        /// fillers.
        /// </summary>
        private static Curve BuildEndFillerOutline(Point3d freePt, Vector3d inward, bool atStart, double reduction, double depth, double flip, double shift)
        {
            Vector3d side = Vector3d.CrossProduct(atStart ? inward : -inward, Vector3d.ZAxis) * flip;
            // Fails only when the inward direction is parallel to world Z.
            if (!side.Unitize()) return null;
            Point3d p0 = freePt + side * shift;
            Point3d p1 = freePt + inward * reduction + side * shift;
            Point3d p2 = p1 + side * depth;
            Point3d p3 = p0 + side * depth;
            var polyline = new Polyline(new[] { p0, p1, p2, p3, p0 });
            if (!polyline.IsValid) return null;
            return new PolylineCurve(polyline);
        }

        /// <summary>
        /// First GH_Number in the branch at exactly this path; null when the tree or path is
        /// missing or holds no number.
        /// </summary>
        private static double? HeightAt(GH_Structure<GH_Number> tree, GH_Path path)
        {
            if (tree == null || path == null || !tree.PathExists(path)) return null;
            foreach (object item in tree.get_Branch(path))
            {
                var number = item as GH_Number;
                if (number != null) return number.Value;
            }
            return null;
        }

        // first height of any branch on the same {surface; floor}
        private static double? FloorHeightAt(GH_Structure<GH_Number> tree, GH_Path path)
        {
            if (tree == null || path == null || path.Indices.Length < 2) return null;
            int surface = path.Indices[0];
            int floor = path.Indices[1];
            for (int b = 0; b < tree.PathCount; b++)
            {
                int[] indices = tree.Paths[b].Indices;
                if (indices.Length < 2 || indices[0] != surface || indices[1] != floor) continue;
                foreach (var number in tree.Branches[b])
                    if (number != null) return number.Value;
            }
            return null;
        }

        /// <summary>
        /// Any non-null item flags the panel; the geometry itself is never read.
        /// </summary>
        private static bool IsFlagged(GH_Structure<IGH_GeometricGoo> mask, GH_Path path)
        {
            if (mask == null || path == null || !mask.PathExists(path)) return false;
            foreach (object item in mask.get_Branch(path))
                if (item != null) return true;
            return false;
        }

        // vertical (world Z, upward) extrusion of a filler outline into a closed, outward-facing solid
        private static Brep ExtrudeFiller(Curve outline, double height, double tolerance)
        {
            try
            {
                Brep brep = null;
                Extrusion extrusion = Extrusion.Create(outline, height, true);
                if (extrusion != null)
                {
                    brep = extrusion.ToBrep();
                    if (brep != null && brep.GetBoundingBox(false).Max.Z < outline.PointAtStart.Z + height * 0.5)
                        brep = Extrusion.Create(outline, -height, true)?.ToBrep() ?? brep;
                }
                if (brep == null)
                {
                    // Fallback: a plain world-Z extrusion capped with planar faces, keeping the
                    // uncapped brep if capping fails.
                    brep = Surface.CreateExtrusion(outline, Vector3d.ZAxis * height)?.ToBrep();
                    if (brep != null) brep = brep.CapPlanarHoles(tolerance) ?? brep;
                }
                if (brep == null) return null;
                // Inward-facing solids are flipped so later booleans see outward normals.
                if (brep.IsSolid && brep.SolidOrientation == BrepSolidOrientation.Inward) brep.Flip();
                return brep;
            }
            catch
            {
                // Any exception from the geometry calls yields no solid instead of stopping the
                // component.
                return null;
            }
        }

        // joint between two panel curves at their closest end pair (within tol)
        private static JointInfo TryMakeJoint(Curve a, Curve b, double tol)
        {
            Point3d aStart = a.PointAtStart;
            Point3d aEnd = a.PointAtEnd;
            Point3d bStart = b.PointAtStart;
            Point3d bEnd = b.PointAtEnd;
            double best = double.MaxValue;
            bool aAtEnd = true;
            bool bAtStart = true;
            var candidates = new[]
            {
                Tuple.Create(aEnd, bStart, true, true),
                Tuple.Create(aEnd, bEnd, true, false),
                Tuple.Create(aStart, bStart, false, true),
                Tuple.Create(aStart, bEnd, false, false),
            };
            Point3d pointA = aEnd;
            Point3d pointB = bStart;
            foreach (var candidate in candidates)
            {
                double distance = candidate.Item1.DistanceTo(candidate.Item2);
                if (distance < best)
                {
                    best = distance;
                    pointA = candidate.Item1;
                    pointB = candidate.Item2;
                    aAtEnd = candidate.Item3;
                    bAtStart = candidate.Item4;
                }
            }
            if (best > tol) return null;
            Vector3d dirIn = aAtEnd ? a.TangentAtEnd : -a.TangentAtStart;
            Vector3d dirOut = bAtStart ? b.TangentAtStart : -b.TangentAtEnd;
            if (!dirIn.Unitize() || !dirOut.Unitize()) return null;
            return new JointInfo
            {
                Point = (pointA + pointB) / 2.0,
                DirIn = dirIn,
                DirOut = dirOut,
                Angle = Vector3d.VectorAngle(dirIn, dirOut),
                TurnZ = Vector3d.CrossProduct(dirIn, dirOut).Z,
            };
        }

        // vertical planes at both pulled-back panel ends, X = into depth, Y = up
        private static bool TrySidePlanes(JointInfo jointInfo, double reduction, double depth, double flip, double shift, out Plane planeA, out Plane planeB)
        {
            planeA = Plane.Unset;
            planeB = Plane.Unset;
            Vector3d sideIn = Vector3d.CrossProduct(jointInfo.DirIn, Vector3d.ZAxis) * flip;
            Vector3d sideOut = Vector3d.CrossProduct(jointInfo.DirOut, Vector3d.ZAxis) * flip;
            if (!sideIn.Unitize() || !sideOut.Unitize()) return false;
            Point3d endA = jointInfo.Point - jointInfo.DirIn * reduction + sideIn * shift;
            Point3d endB = jointInfo.Point + jointInfo.DirOut * reduction + sideOut * shift;
            planeA = new Plane(endA, sideIn, Vector3d.ZAxis);
            planeB = new Plane(endB, sideOut, Vector3d.ZAxis);
            return planeA.IsValid && planeB.IsValid;
        }

        // plane at the midpoint of the filler's outer edge, X outward, Y along the base curve
        private static bool TryOuterPlane(JointInfo jointInfo, double reduction, double depth, double flip, double shift, out Plane plane)
        {
            plane = Plane.Unset;
            Vector3d sideIn = Vector3d.CrossProduct(jointInfo.DirIn, Vector3d.ZAxis) * flip;
            Vector3d sideOut = Vector3d.CrossProduct(jointInfo.DirOut, Vector3d.ZAxis) * flip;
            if (!sideIn.Unitize() || !sideOut.Unitize()) return false;
            Point3d endA = jointInfo.Point - jointInfo.DirIn * reduction + sideIn * shift;
            Point3d endB = jointInfo.Point + jointInfo.DirOut * reduction + sideOut * shift;
            Point3d outerA = endA + sideIn * depth;
            Point3d outerB = endB + sideOut * depth;
            Point3d origin = (outerA + outerB) * 0.5;
            Vector3d xAxis = (outerA - endA) + (outerB - endB);
            Vector3d yAxis = jointInfo.DirIn + jointInfo.DirOut;
            if (!xAxis.Unitize() || !yAxis.Unitize()) return false;
            plane = new Plane(origin, xAxis, yAxis);
            return plane.IsValid;
        }

        /// <summary>
        /// End counterpart of the outer plane: origin halfway along the end filler's outer edge, X
        /// across the depth toward that edge, Y along the run's travel direction. Fails for zero
        /// depth.
        /// </summary>
        private static bool TryEndOuterPlane(Point3d freePt, Vector3d inward, bool atStart, double reduction, double depth, double flip, double shift, out Plane plane)
        {
            plane = Plane.Unset;
            Vector3d along = atStart ? inward : -inward;
            Vector3d side = Vector3d.CrossProduct(along, Vector3d.ZAxis) * flip;
            if (!side.Unitize()) return false;
            Point3d innerFree = freePt + side * shift;
            Point3d innerPulled = freePt + inward * reduction + side * shift;
            Point3d outerFree = innerFree + side * depth;
            Point3d outerPulled = innerPulled + side * depth;
            Point3d origin = (outerFree + outerPulled) * 0.5;
            Vector3d xAxis = outerFree - innerFree;
            Vector3d yAxis = along;
            if (!xAxis.Unitize() || !yAxis.Unitize()) return false;
            plane = new Plane(origin, xAxis, yAxis);
            return plane.IsValid;
        }

        /// <summary>
        /// Walks endA, an optional meeting corner, endB, outerB and outerA around the joint. Points
        /// within 1e-9 of the previous one are dropped, and fewer than three distinct corners
        /// returns null, for example when reduction, shift and depth are all zero.
        /// </summary>
        private static Curve BuildFillerOutline(JointInfo jointInfo, double reduction, double depth, double flip, double shift, bool concave)
        {
            Vector3d sideIn = Vector3d.CrossProduct(jointInfo.DirIn, Vector3d.ZAxis) * flip;
            Vector3d sideOut = Vector3d.CrossProduct(jointInfo.DirOut, Vector3d.ZAxis) * flip;
            if (!sideIn.Unitize() || !sideOut.Unitize()) return null;
            Point3d endA = jointInfo.Point - jointInfo.DirIn * reduction + sideIn * shift;
            Point3d endB = jointInfo.Point + jointInfo.DirOut * reduction + sideOut * shift;
            Point3d outerB = endB + sideOut * depth;
            Point3d outerA = endA + sideIn * depth;
            var corners = new List<Point3d>();
            void AddCorner(Point3d point)
            {
                if (corners.Count == 0 || corners[corners.Count - 1].DistanceTo(point) > 1e-9)
                    corners.Add(point);
            }
            AddCorner(endA);
            if (concave)
            {
                // the corner where both panel lines meet
                var lineA = new Line(endA, endA + jointInfo.DirIn);
                var lineB = new Line(endB, endB + jointInfo.DirOut);
                double ta, tb;
                if (Intersection.LineLine(lineA, lineB, out ta, out tb, 1e-9, false))
                    AddCorner(lineA.PointAt(ta));
            }
            AddCorner(endB);
            AddCorner(outerB);
            AddCorner(outerA);
            // Drops a last corner that repeats the first before the ring is closed explicitly.
            if (corners.Count > 1 && corners[corners.Count - 1].DistanceTo(corners[0]) <= 1e-9)
                corners.RemoveAt(corners.Count - 1);
            if (corners.Count < 3) return null;
            corners.Add(corners[0]);
            var polyline = new Polyline(corners);
            if (!polyline.IsValid) return null;
            return new PolylineCurve(polyline);
        }
    }
}
