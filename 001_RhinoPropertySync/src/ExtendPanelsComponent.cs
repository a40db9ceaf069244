using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Staggered top-down extension of the checkerboard panels. Every panel's
    /// BOTTOM is first NU-scaled DOWN by ExtBottom, then its TOP NU-scaled UP
    /// by ExtTop (the height is measured fresh between the two steps). Each
    /// extension is a NU scale about the face opposite the extended one, and
    /// an extension that would pass the combined top/bottom bounds of the
    /// surface is skipped, so the bottom and top rows stay put.
    /// <para>
    /// Wire the optional ALL PANELS input and the left output carries the
    /// complete pair set: every position - A panels extended, B panels raw - plus
    /// the fictional lap floors. The lap of the top floor (floor maxFloor+1)
    /// gets only the B panels scaled DOWN from the top to ExtBottom height; the
    /// lap of the bottom floor (floor maxFloor+2) only the B panels scaled UP
    /// from the bottom to ExtTop height. (A panels were already extended by
    /// their own row, so scaling them too would double the overlap.)
    /// </para>
    /// <para>
    /// Wire FACADESURFACE and the trim stage joins the party: every output
    /// part is checked against the facade OFFSET 0.5 to both sides (a small
    /// solid hugging it). Fully inside stays; fully outside becomes NULL in the
    /// tree - the pair output keeps the untrimmed panel with an empty trimmed
    /// group instead of going null; straddling panels are SPLIT by the solid
    /// and only the parts inside (or on the outline, within 0.5) survive.
    /// Panels arrive as group(group(trimmed), group(untrimmed)) and leave as
    /// group(group(inside parts), group(untrimmed)) or group(group(),
    /// group(untrimmed)).
    /// </para>
    /// </summary>
    [System.Runtime.InteropServices.Guid("9F4C2E81-6A35-4D9B-8C07-E15B3F72A6D4")]
    public class ExtendPanelsComponent : FacadeComponentBase
    {
        private const double FacadeOffset = 0.5;

        public ExtendPanelsComponent()
            : base("Extend Panels",
                "ExtendPanels",
                "Creates floor-crossing overlaps on a checkerboard facade: every " +
                "panel's bottom is extended DOWN by Extension Bottom (NU scale " +
                "about its top; the bottom row stays put), then every panel's " +
                "top is extended UP by Extension Top (NU scale about its bottom; " +
                "the top row stays put). Heights re-measure between the passes, " +
                "and the extended panels never exceed the combined top/bottom " +
                "bounds of the input. Wire All Panels to also get the phantom " +
                "laps that close the interlock on the boundary floors, and " +
                "FacadeSurface to trim every output panel to the facade outline " +
                "(offset 0.5 to both sides). Panels arrive and leave as " +
                "group(trimmed-group, untrimmed-group).",
                "Facet", "  Panels")
        {
        }

        public override Guid ComponentGuid => new Guid("9F4C2E81-6A35-4D9B-8C07-E15B3F72A6D4");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("ExtendPanels");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("All Panels", "All Panels",
                "Optional: ALL panel groups (before the checkerboard cull), " +
                "same {surface; floor; panel} paths and group nesting. Wired: " +
                "the left-out (B) panels on the boundary floors become phantom " +
                "laps - top floor scaled down from the top to ExtBottom height " +
                "(floor maxFloor+1), bottom floor scaled up from the bottom to " +
                "ExtTop height (floor maxFloor+2).",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Panels", "Panels",
                "The checkerboard panel groups, tree-structured " +
                "{surface; floor; panel}. Each item is a group of two groups: " +
                "[trimmed, untrimmed] - only the UNTRIMMED one is used. Output " +
                "structure matches.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("ExtBottom", "ExtBottom",
                "Downward extension per panel. One branch serves every surface; " +
                "a multi-branch tree is matched to panels by first path index.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("ExtTop", "ExtTop",
                "Upward extension per panel (the top row stays put so the " +
                "combined bounds are never exceeded). One branch serves every " +
                "surface; a multi-branch tree is matched by first path index.",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter("FacadeSurface", "FacadeSurface",
                "Optional: the trimmed vertical facade surface (custom " +
                "outline). It is offset 0.5 to both sides into a solid, and " +
                "every output panel is split with it - only parts INSIDE or ON " +
                "survive as the trimmed panel. One branch serves every surface; " +
                "multi-branch matched by first path index.",
                GH_ParamAccess.tree);
            pManager[0].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("All Panels", "All Panels",
                "The complete pair set (needs the All Panels input): every " +
                "original position - A panels extended, B panels raw - plus the " +
                "fictional lap floors, all as group( group(trimmed), " +
                "group(untrimmed) ). Pairs outside the facade KEEP their " +
                "untrimmed panel with an EMPTY trimmed group instead of going " +
                "null.",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Panels", "Panels",
                "The extended checkerboard panels, same tree structure and " +
                "group nesting as Panels: group( group(trimmed parts), " +
                "group(untrimmed) ). Panels fully outside the facade become " +
                "null slots.",
                GH_ParamAccess.tree);
        }

        // The first path index identifies the surface.
        private static int KeyOf(GH_Path path) =>
            path.Indices.Length == 0 ? 0 : path.Indices[0];

        // Copy of a path with its floor index (second index) replaced.
        private static GH_Path ReFloor(GH_Path path, int newFloor)
        {
            int[] indices = (int[])path.Indices.Clone();
            indices[1] = newFloor;
            return new GH_Path(indices);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // The whole trees are read through tree access, so the work is done once on the first
            // iteration. Later iterations return early so the outputs are not rebuilt or
            // overwritten.
            if (DA.Iteration > 0) return;

            GH_Structure<IGH_GeometricGoo> allTree = null; // optional
            DA.GetDataTree(0, out allTree);
            GH_Structure<IGH_GeometricGoo> panelsTree = null;
            if (!DA.GetDataTree(1, out panelsTree) || panelsTree == null) return;

            GH_Structure<GH_Number> extB = null; // optional
            DA.GetDataTree(2, out extB);
            GH_Structure<GH_Number> extT = null; // optional
            DA.GetDataTree(3, out extT);

            GH_Structure<IGH_GeometricGoo> facadeTree = null; // optional
            DA.GetDataTree(4, out facadeTree);

            // Model tolerance, 0.001 without an active document.
            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            GH_Structure<IGH_GeometricGoo> panels = UnpackUntrimmedTree(panelsTree);
            GH_Structure<IGH_GeometricGoo> all = allTree != null && !allTree.IsEmpty
                ? UnpackUntrimmedTree(allTree) : null;

            // Z span per surface over the unpacked panels: the lowest bottom
            // and the highest top.
            var spanMin = new Dictionary<int, double>();
            var spanMax = new Dictionary<int, double>();
            foreach (GH_Path path in panels.Paths)
            {
                int key = KeyOf(path);
                foreach (object o in panels.get_Branch(path))
                {
                    if (!(o is IGH_GeometricGoo g)) continue;
                    BoundingBox bb = g.Boundingbox;
                    if (!bb.IsValid) continue;
                    if (!spanMin.ContainsKey(key) || bb.Min.Z < spanMin[key]) spanMin[key] = bb.Min.Z;
                    if (!spanMax.ContainsKey(key) || bb.Max.Z > spanMax[key]) spanMax[key] = bb.Max.Z;
                }
            }

            // Pass 1: every panel extended, bottom first, then top (the
            // height re-measured in between).
            var extended = new GH_Structure<IGH_GeometricGoo>();
            foreach (GH_Path path in panels.Paths)
            {
                extended.EnsurePath(path);
                int key = KeyOf(path);
                double? bottomExt = ValueFor(extB, key);
                double? topExt = ValueFor(extT, key);

                foreach (object o in panels.get_Branch(path))
                {
                    // A null is appended rather than skipped, so item indices in extended stay
                    // aligned with the panels branch. Pass 2 pairs them by index.
                    if (!(o is IGH_GeometricGoo goo)) { extended.Append(null, path); continue; }
                    IGH_GeometricGoo dup = goo.DuplicateGeometry();
                    BoundingBox bb = dup.Boundingbox;
                    // A copy with no valid box is kept unscaled, so the slot is not lost.
                    if (!bb.IsValid) { extended.Append(dup, path); continue; }

                    double height = bb.Max.Z - bb.Min.Z;

                    // Bottom: anchored at the top, bottom row untouched.
                    if (bottomExt.HasValue && height > tol)
                    {
                        // This is how far the extended bottom would still sit above the lowest
                        // bottom of this surface. The bottom row sits at spanMin, so it gets 0 -
                        // ext < 0 and is skipped. Example: spanMin 0, bottom at 3, ExtBottom 0.5
                        // gives 2.5 > 0, so the panel is extended.
                        double newBottom = bb.Min.Z - spanMin[key] - bottomExt.Value;
                        if (newBottom > 0)
                        {
                            // The scale is anchored at the top, so the height grows by exactly
                            // ExtBottom. Example: height 3 and ExtBottom 0.5 give a factor of 1 +
                            // 0.5/3 ≈ 1.1667, so the new height is 3.5 with the top unchanged.
                            double factor = 1 + bottomExt.Value / height;
                            Plane plane = new Plane(new Point3d(bb.Center.X, bb.Center.Y, bb.Max.Z),
                                Vector3d.XAxis, Vector3d.YAxis);
                            dup = dup.Transform(Transform.Scale(plane, 1, 1, factor));
                            // The top step must scale against the already-extended height and
                            // bottom. With the old box, its factor and its span check would be off
                            // by the bottom extension.
                            bb = dup.Boundingbox; // re-measured before the next step
                        }
                    }

                    // If the bottom step was skipped, this is still the original height.
                    double height2 = bb.Max.Z - bb.Min.Z;

                    // Top: anchored at the bottom, top row untouched.
                    if (topExt.HasValue && height2 > tol && bb.IsValid
                        && spanMax[key] - bb.Max.Z - topExt.Value > 0)
                    {
                        // Example: height2 3.5 and ExtTop 0.5 give a factor of 1 + 0.5/3.5 ≈
                        // 1.1429, so the new height is 4.0 with the bottom unchanged.
                        double factor = 1 + topExt.Value / height2;
                        Plane plane = new Plane(new Point3d(bb.Center.X, bb.Center.Y, bb.Min.Z),
                            Vector3d.XAxis, Vector3d.YAxis);
                        dup = dup.Transform(Transform.Scale(plane, 1, 1, factor));
                    }

                    extended.Append(dup, path);
                }
            }

            // Pass 2: the complete pair set plus the laps on the fictional
            // boundary floors - the left-out B panels on an offset floor.
            GH_Structure<IGH_GeometricGoo> all2 = null;
            if (all != null)
            {
                // Paths that hold real panel goo in the panels input - there
                // the A panels sit, so their extended versions are used and
                // no lap is made.
                var panelSurfaces = new HashSet<string>();
                foreach (GH_Path path in panels.Paths)
                    foreach (object o in panels.get_Branch(path))
                        if (o is IGH_GeometricGoo) { panelSurfaces.Add(path.ToString()); break; }

                // Per surface: the highest and lowest floor index.
                var maxFloor = new Dictionary<int, int>();
                var minFloor = new Dictionary<int, int>();
                foreach (GH_Path path in all.Paths)
                {
                    if (path.Indices.Length < 2) continue;
                    int key = path.Indices[0], floor = path.Indices[1];
                    if (!maxFloor.ContainsKey(key) || floor > maxFloor[key]) maxFloor[key] = floor;
                    if (!minFloor.ContainsKey(key) || floor < minFloor[key]) minFloor[key] = floor;
                }

                all2 = new GH_Structure<IGH_GeometricGoo>();
                // Every original position: the extended panel where the path
                // is in the panels input, otherwise a copy of the raw panel.
                foreach (GH_Path path in all.Paths)
                {
                    all2.EnsurePath(path);
                    IList raw = all.get_Branch(path);
                    // The extended branch is only used where the panels input holds real geometry
                    // on the same path. Elsewhere every slot falls back to a copy of the raw
                    // panel.
                    IList ext = panelSurfaces.Contains(path.ToString()) && extended.PathExists(path)
                        ? extended.get_Branch(path) : null;
                    for (int idx = 0; idx < raw.Count; idx++)
                    {
                        // Items are matched by index. This relies on extended having one entry per
                        // panels item in the same order. A null entry there also falls back to the
                        // raw panel.
                        IGH_GeometricGoo item = ext != null && idx < ext.Count
                            ? ext[idx] as IGH_GeometricGoo : null;
                        all2.Append(item ?? (raw[idx] as IGH_GeometricGoo)?.DuplicateGeometry(), path);
                    }
                }

                foreach (GH_Path path in all.Paths)
                {
                    if (path.Indices.Length < 2) continue;
                    int key = path.Indices[0], floor = path.Indices[1];
                    // A surface with a single floor is both max and min, so that floor produces
                    // both laps.
                    bool isMax = floor == maxFloor[key], isMin = floor == minFloor[key];
                    if (!isMax && !isMin) continue;

                    double? bottomExt = ValueFor(extB, key);
                    double? topExt = ValueFor(extT, key);
                    // On a path where the A panels sit, every lap item on it becomes null. The lap
                    // floor still gets one slot per item.
                    bool aPresent = panelSurfaces.Contains(path.ToString());

                    if (isMax)
                    {
                        // B panels on floor N+1: scaled down from their top
                        // to ExtBottom height, at most the panel height less
                        // ExtTop.
                        GH_Path lap = ReFloor(path, maxFloor[key] + 1);
                        extended.EnsurePath(lap);
                        all2.EnsurePath(lap);
                        foreach (object o in all.get_Branch(path))
                        {
                            IGH_GeometricGoo lp = MakeLap(o as IGH_GeometricGoo, aPresent,
                                bottomExt, topExt ?? 0, fromTop: true, tol);
                            // The same goo instance goes into both trees. Package duplicates it
                            // when building groups, so the two outputs do not end up sharing
                            // geometry.
                            extended.Append(lp, lap);
                            all2.Append(lp, lap);
                        }
                    }
                    if (isMin)
                    {
                        // B panels on floor N+2: scaled up from their bottom
                        // to ExtTop height.
                        GH_Path lap = ReFloor(path, maxFloor[key] + 2);
                        extended.EnsurePath(lap);
                        all2.EnsurePath(lap);
                        foreach (object o in all.get_Branch(path))
                        {
                            IGH_GeometricGoo lp = MakeLap(o as IGH_GeometricGoo, aPresent,
                                topExt, 0, fromTop: false, tol);
                            extended.Append(lp, lap);
                            all2.Append(lp, lap);
                        }
                    }
                }
            }

            // ---- Facade trim stage ----------------------------------------
            // Facade brep and splitter solid per surface key, built lazily and
            // cached; a key whose solid could not be built is remembered.
            bool facadeWired = facadeTree != null && !facadeTree.IsEmpty;
            var facadeBreps = new Dictionary<int, Brep>();
            var solids = new Dictionary<int, Brep>();
            var solidFailed = new HashSet<int>();
            int offsetFailures = 0;
            // Points are accepted up to the offset plus a small margin. Example: tol 0.001 gives
            // an inTol of 0.51.
            double inTol = FacadeOffset + tol * 10;

            Brep FacadeFor(int key)
            {
                if (facadeBreps.TryGetValue(key, out Brep b)) return b;
                Brep fb = null;
                IGH_GeometricGoo fg = GooFor(facadeTree, key);
                if (fg != null) GH_Convert.ToBrep(fg, ref fb, GH_Conversion.Both);
                // A failed conversion is cached as null too, so it is not retried for every panel
                // of the key.
                facadeBreps[key] = fb;
                return fb;
            }
            Brep SolidFor(int key)
            {
                if (solids.TryGetValue(key, out Brep s)) return s;
                if (solidFailed.Contains(key)) return null;
                Brep made = BuildFacadeSolid(FacadeFor(key), tol);
                // The failure is recorded once per key, so the warning counts surfaces, not
                // panels.
                if (made == null) { solidFailed.Add(key); offsetFailures++; return null; }
                solids[key] = made;
                return made;
            }

            // One trim pass over a panels-or-pairs tree, surface by surface.
            // nullWhenOutside: panels-tree semantics (fully outside = null);
            // otherwise pair semantics (outside keeps its untrimmed panel with
            // an empty trimmed group).
            GH_Structure<IGH_GeometricGoo> Package(
                GH_Structure<IGH_GeometricGoo> source, bool nullWhenOutside)
            {
                var output = new GH_Structure<IGH_GeometricGoo>();
                foreach (GH_Path path in source.Paths)
                {
                    output.EnsurePath(path);
                    int key = KeyOf(path);
                    // Without a facade, every item is still rewrapped as a pair group, so the
                    // output nesting stays the same.
                    Brep facadeBrep = facadeWired ? FacadeFor(key) : null;
                    foreach (object o in source.get_Branch(path))
                    {
                        if (!(o is IGH_GeometricGoo g)) { output.Append(null, path); continue; }

                        var geometry = CollectGeometry(g);
                        // Empty groups become null slots rather than empty pairs.
                        if (geometry.Count == 0) { output.Append(null, path); continue; }

                        if (facadeBrep == null)
                        {
                            output.Append(BuildPanelGroup(geometry, g), path); continue;
                        }

                        // The cheap point classification runs first. The split only happens for
                        // mixed results.
                        int cls = Classify(geometry, facadeBrep, inTol, tol);
                        var trimmed = cls > 0
                            ? geometry                                // fully inside
                            : cls < 0
                                ? new List<GeometryBase>()            // fully outside
                                : SplitInside(geometry, SolidFor(key),
                                    facadeBrep, inTol, tol);

                        // An empty trimmed list gives a null slot only in the panels output. The
                        // pair output still wraps the untrimmed panel with an empty trimmed group.
                        if (trimmed.Count == 0 && nullWhenOutside)
                            output.Append(null, path);
                        else
                            output.Append(BuildPanelGroup(trimmed, g), path);
                    }
                }
                return output;
            }

            // Without All Panels, the left output is an empty tree, not null.
            DA.SetDataTree(0, all2 != null ? Package(all2, false) : new GH_Structure<IGH_GeometricGoo>());
            DA.SetDataTree(1, Package(extended, true));

            if (offsetFailures > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{offsetFailures} facade surface(s) could not be thickened " +
                    "into a splitter solid - straddling panels there carry an " +
                    "untrimmed copy as their trimmed panel.");
        }

        // ---- Trim helpers ---------------------------------------------------

        // Lap goo for one B panel: scaled DOWN to lap height, anchored at its
        // top (fromTop), or UP to lap height, anchored at its bottom. Null when
        // occupied (the A panel sits on this path), the lap is missing or not
        // above tol, the height is negligible, or the lap would leave no room
        // (from the top: panel height less the opposing extension; from the
        // bottom: not shorter than the panel).
        private static IGH_GeometricGoo MakeLap(IGH_GeometricGoo goo, bool occupied,
            double? lap, double opposing, bool fromTop, double tol)
        {
            // Returning null, rather than skipping, keeps one lap slot per source item. This
            // preserves index alignment on the lap floor.
            if (goo == null || occupied || !lap.HasValue || lap.Value <= tol) return null;
            BoundingBox bb = goo.Boundingbox;
            if (!bb.IsValid) return null;
            double height = bb.Max.Z - bb.Min.Z;
            if (height <= tol) return null;
            double target = lap.Value;
            if (fromTop)
            {
                // The lap may not exceed the panel height less the opposing extension. Example:
                // height 3, ExtBottom 2.8 and ExtTop 0.5 give a target of min(2.8, 2.5) = 2.5.
                target = Math.Min(target, height - opposing);
                if (target <= tol) return null; // min panel height exceeded
            }
            else if (height <= target) return null; // min panel height exceeded
            IGH_GeometricGoo dup = goo.DuplicateGeometry();
            double anchorZ = fromTop ? bb.Max.Z : bb.Min.Z;
            Plane plane = new Plane(new Point3d(bb.Center.X, bb.Center.Y, anchorZ),
                Vector3d.XAxis, Vector3d.YAxis);
            // The factor is below 1, so the panel shrinks toward the anchor. Example: a target of
            // 2.5 on a height of 3 gives 0.8333, and the anchored face stays in place.
            return dup.Transform(Transform.Scale(plane, 1, 1, target / height));
        }

        // The untrimmed part of a [trimmed, untrimmed] pair (the second
        // member, or the only one). An untrimmed group unwraps to its single
        // member, stays a group with several, and is null when empty; an
        // empty pair is null; anything that is not a group passes through.
        private static IGH_GeometricGoo UnpackUntrimmed(IGH_GeometricGoo item)
        {
            if (item is GH_GeometryGroup group)
            {
                // An empty pair has no untrimmed member and yields null.
                if (group.Objects.Count == 0) return null;
                IGH_GeometricGoo untrimmed =
                    group.Objects.Count >= 2 ? group.Objects[1] : group.Objects[0];
                if (untrimmed is GH_GeometryGroup un)
                {
                    if (un.Objects.Count == 0) return null;
                    // A single member is unwrapped so the bounding boxes and scales act on the
                    // panel itself. With several members, the group is kept so they scale
                    // together.
                    return un.Objects.Count == 1 ? un.Objects[0] : un;
                }
                return untrimmed;
            }
            return item;
        }

        // UnpackUntrimmed over a whole tree, path for path.
        private static GH_Structure<IGH_GeometricGoo> UnpackUntrimmedTree(
            GH_Structure<IGH_GeometricGoo> tree)
        {
            var result = new GH_Structure<IGH_GeometricGoo>();
            foreach (GH_Path path in tree.Paths)
            {
                result.EnsurePath(path);
                foreach (object o in tree.get_Branch(path))
                    result.Append(UnpackUntrimmed(o as IGH_GeometricGoo), path);
            }
            return result;
        }

        // The splitter solid. A single-face facade is offset 0.5 to both
        // sides straight into a solid; otherwise (or when that fails) the
        // facade is offset -0.5, joined, and that result offset 1.0 back as a
        // solid. Null when no valid solid comes out.
        private static Brep BuildFacadeSolid(Brep facade, double tol)
        {
            if (facade == null || facade.Faces.Count == 0) return null;
            if (facade.Faces.Count == 1)
            {
                Brep single = Brep.CreateFromOffsetFace(facade.Faces[0], FacadeOffset, tol,
                    true, true);
                if (single != null && single.IsValid) return single;
            }
            // The facade is first pushed 0.5 to one side. It is then thickened by 1.0 back, so the
            // solid spans -0.5..+0.5 around the facade.
            const double gap = 2 * FacadeOffset;

            Brep[] offsetNeg = Brep.CreateOffsetBrep(facade, -FacadeOffset,
                false, true, tol, out _, out _);
            if (offsetNeg == null || offsetNeg.Length == 0) return null;
            Brep joined = offsetNeg[0];
            if (offsetNeg.Length > 1)
            {
                Brep[] merged = Brep.JoinBreps(offsetNeg, tol);
                // If the join fails, the first offset piece alone is thickened.
                if (merged != null && merged.Length > 0) joined = merged[0];
            }

            Brep[] offsetPos = Brep.CreateOffsetBrep(joined, gap,
                true, true, tol, out _, out _);
            if (offsetPos == null) return null;
            // The first valid solid is used; any further ones are ignored.
            foreach (Brep b in offsetPos)
                if (b != null && b.IsValid) return b;
            return null;
        }

        // A point on a split piece: the closest point on the piece to its
        // vertex average (bounding-box center when it has no vertices).
        private static Point3d ProbeOn(Brep piece)
        {
            Point3d[] vertices = piece.DuplicateVertices();
            Point3d average = Point3d.Origin;
            if (vertices != null && vertices.Length > 0)
            {
                foreach (Point3d v in vertices) average += v;
                average /= vertices.Length;
            }
            else
            {
                average = piece.GetBoundingBox(true).Center;
            }
            // The vertex average of a curved or concave piece may lie off the piece. Snapping it
            // back keeps the zone test about the piece itself.
            return piece.ClosestPoint(average);
        }

        // Every geometry leaf in a goo (groups flattened), duplicated.
        private static List<GeometryBase> CollectGeometry(IGH_GeometricGoo goo)
        {
            var geometry = new List<GeometryBase>();
            void Handle(IGH_GeometricGoo g)
            {
                if (g == null) return;
                if (g is GH_GeometryGroup group)
                {
                    foreach (IGH_GeometricGoo member in group.Objects) Handle(member);
                    return;
                }
                GeometryBase geo = GH_Convert.ToGeometryBase(g);
                if (geo != null) geometry.Add(geo.Duplicate());
            }
            Handle(goo);
            return geometry;
        }

        // +1 = every test point inside or on the facade, -1 = every test point
        // outside, 0 = mixed - so only real straddlers pay for the split.
        // Breps: every vertex and every edge midpoint; every geometry, Breps
        // included: the bounding-box center. See IsInZone for "inside".
        private static int Classify(List<GeometryBase> geometry, Brep facade,
            double inTol, double tol)
        {
            int inside = 0, outside = 0;
            void Test(Point3d pt)
            {
                if (IsInZone(pt, facade, inTol, tol)) inside++; else outside++;
            }

            foreach (GeometryBase geo in geometry)
            {
                if (geo is Brep brep)
                {
                    // Vertices and edge midpoints catch panels that only partly cross the outline.
                    // The box center catches non-Brep geometry and Breps without vertices.
                    foreach (Point3d v in brep.DuplicateVertices()) Test(v);
                    foreach (BrepEdge edge in brep.Edges)
                    {
                        // The edge is read through its Curve form to get a domain and a point.
                        Curve c = edge;
                        Test(c.PointAt(c.Domain.Mid));
                    }
                }
                BoundingBox bb = geo.GetBoundingBox(true);
                if (bb.IsValid) Test(bb.Center);
            }
            // Geometry with no testable point counts as fully inside here, because outside stays
            // 0.
            if (outside == 0) return 1;
            if (inside == 0) return -1;
            return 0; // straddling
        }

        // Inside means the closest point on the facade is within inTol AND
        // lies on a face or on a non-naked (seam) edge; a point whose closest
        // point is on the naked outline counts only within 10 * tol.
        private static bool IsInZone(Point3d pt, Brep facade, double inTol, double tol)
        {
            if (!facade.ClosestPoint(pt, out Point3d onFacade, out ComponentIndex ci,
                out _, out _, inTol * 2, out _)) return false;
            double d = onFacade.DistanceTo(pt);
            if (d > inTol) return false;
            // A closest point in a face interior lies within the facade outline, at up to inTol
            // distance.
            if (ci.ComponentIndexType == ComponentIndexType.BrepFace) return true;
            if (ci.ComponentIndexType == ComponentIndexType.BrepEdge &&
                facade.Edges[ci.Index].Valence != EdgeAdjacency.Naked) return true;
            // Near the naked outline only 10 * tol is allowed. Points offset sideways past the
            // boundary therefore do not count as inside.
            return d <= tol * 10;
        }

        // Straddling geometry: each Brep (surfaces converted) is split by the
        // facade solid, and only the pieces whose probe point (ProbeOn) lies
        // in the facade zone are kept. Non-Brep geometry, and Breps the split
        // leaves whole, pass through.
        private static List<GeometryBase> SplitInside(List<GeometryBase> geometry,
            Brep solid, Brep facade, double inTol, double tol)
        {
            var final = new List<GeometryBase>();
            foreach (GeometryBase geo in geometry)
            {
                // Surfaces and extrusions are converted so they can be split. Other types are kept
                // whole.
                Brep brep = geo as Brep ?? (geo as Surface)?.ToBrep() ?? (geo as Extrusion)?.ToBrep();
                if (brep == null) { final.Add(geo); continue; }

                Brep[] pieces = solid != null ? brep.Split(solid, tol) : null;
                // When there is no solid or no split result, the whole Brep is kept as trimmed.
                if (pieces == null || pieces.Length == 0) { final.Add(brep); continue; }

                foreach (Brep piece in pieces)
                    if (IsInZone(ProbeOn(piece), facade, inTol, tol)) final.Add(piece);
            }
            return final;
        }

        // The pair group [trimmed parts, untrimmed copy].
        private static IGH_GeometricGoo BuildPanelGroup(List<GeometryBase> trimmedParts, IGH_GeometricGoo untrimmed)
        {
            var group = new GH_GeometryGroup();
            foreach (GeometryBase part in trimmedParts)
            {
                IGH_GeometricGoo goo = GH_Convert.ToGeometricGoo(part);
                if (goo != null) group.Objects.Add(goo);
            }
            var panelGroup = new GH_GeometryGroup();
            if (untrimmed is GH_GeometryGroup un)
                foreach (IGH_GeometricGoo goo in un.Objects)
                {
                    if (goo != null) panelGroup.Objects.Add(goo.DuplicateGeometry());
                }
            else if (untrimmed != null)
                panelGroup.Objects.Add(untrimmed.DuplicateGeometry());
            // The order is fixed: trimmed first, untrimmed second. UnpackUntrimmed reads the
            // second member as the untrimmed one.
            var geometricGroup = new GH_GeometryGroup { Objects = { group, panelGroup } };
            return geometricGroup;
        }

        // One value per key from a number tree. A single branch serves every
        // key; a multi-branch tree is matched by the branch's first path
        // index; a branch without a number gives no value.
        private static double? ValueFor(GH_Structure<GH_Number> tree, int key)
        {
            double? FirstNumber(IList branch)
            {
                foreach (object o in branch)
                    if (o is GH_Number n) return n.Value;
                return null;
            }
            if (tree == null || tree.IsEmpty) return null;
            // A single branch serves every key, whatever its path.
            if (tree.Branches.Count == 1) return FirstNumber(tree.Branches[0]);
            foreach (GH_Path path in tree.Paths)
                if (path.Indices.Length != 0 && path.Indices[0] == key)
                {
                    double? v = FirstNumber(tree.get_Branch(path));
                    // A keyed branch without a number falls through to later branches with the
                    // same first index.
                    if (v.HasValue) return v;
                }
            return null;
        }

        // One goo per key, sharing ValueFor's branch rules; the goo is
        // returned as-is.
        private static IGH_GeometricGoo GooFor(GH_Structure<IGH_GeometricGoo> tree, int key)
        {
            IGH_GeometricGoo FirstGoo(IList branch)
            {
                foreach (object o in branch)
                    if (o is IGH_GeometricGoo g) return g;
                return null;
            }
            if (tree == null || tree.IsEmpty) return null;
            // The branch rules are the same as in ValueFor: a single branch is shared, otherwise
            // the first branch with a matching first index that holds geometry is used.
            if (tree.Branches.Count == 1) return FirstGoo(tree.Branches[0]);
            foreach (GH_Path path in tree.Paths)
                if (path.Indices.Length != 0 && path.Indices[0] == key)
                {
                    IGH_GeometricGoo g = FirstGoo(tree.get_Branch(path));
                    if (g != null) return g;
                }
            return null;
        }
    }
}
