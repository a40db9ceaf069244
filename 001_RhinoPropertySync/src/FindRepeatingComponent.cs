namespace RhinoPropertySync;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

/// <summary>
/// Congruence classes for block instancing. Groups panels by flip flag,
/// height, basecurve chord, basecurve arc length and three signed bend
/// angles, outputs one representative per class at its original tree
/// position — every other item nulled — plus ALL congruent placement planes
/// gathered under that same path, so the plane count is the instance count.
///
/// THE PLANE: with a wired basecurve the placement plane sits at the curve's
/// start, X along its start tangent and Y along world Z. Without a usable
/// curve tangent it falls back to the panel face's bottom-left vertex.
/// </summary>
[Guid("3F7A2C91-8D45-4E0B-A6C3-52B9E1D48F67")]
public class FindRepeatingComponent : FacadeComponentBase
{
    public FindRepeatingComponent()
        : base(
            "Find Repeating",
            "FindRepeating",
            "Groups panels into congruence classes (height + basecurve chord + arc length + signed bend fingerprint) for block instancing: one representative per class at its original tree position, all placement planes gathered on it, and a cull pattern for the duplicates.",
            "Facet",
            "  Solids") { }

    public override Guid ComponentGuid => new Guid("3F7A2C91-8D45-4E0B-A6C3-52B9E1D48F67");

    public override GH_Exposure Exposure => GH_Exposure.hidden;
    protected override System.Drawing.Bitmap? Icon => FacetComponentIcons.Get("FindRepeating");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter(
            "Heights", "H",
            "Panel heights, tree-matched to Breps (same paths, same item order).",
            GH_ParamAccess.tree);
        pManager.AddBrepParameter(
            "Breps", "B",
            "Panel geometry (cut-off and corner specials filtered out upstream).",
            GH_ParamAccess.tree);
        pManager.AddCurveParameter(
            "Curves", "C",
            "Panel basecurves, tree-matched to Breps - the SHORTENED (post-Extend) edges, so congruence keys on the FABRICATED width (with per-surface reductions, pre-extend curves merge panels of different widths). Chord and arc length join the key. Omitted: grouping falls back to height alone (warned).",
            GH_ParamAccess.tree);
        pManager.AddNumberParameter(
            "Tolerance", "t",
            "Grouping tolerance in model units - key values within it read as equal.",
            GH_ParamAccess.item, 0.001);
        pManager.AddBooleanParameter(
            "PerSurface", "PS",
            "True: group within each surface (first path index) only. False (default): group across the whole input. Prefer FlipDirection (FD) for mirrored units - it keeps cross-surface grouping.",
            GH_ParamAccess.item, false);
        pManager.AddBooleanParameter(
            "FlipDirection", "FD",
            "Per-surface flip flags ({surface} paths, one boolean each - the surface's FlipDirection setting). Flipped surfaces carry MIRRORED units, and a mirror can't ride a plane-to-plane orient - so flipped panels group into their OWN classes, with an already-mirrored representative from the input. Omitted: treated as all False.",
            GH_ParamAccess.tree);
        pManager[2].Optional = true;
        pManager[5].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_StructurePath(), "Paths", "P",
            "Original source paths per congruence class, at {class} (or {surface; class} with PerSurface).",
            GH_ParamAccess.tree);
        pManager.AddNumberParameter(
            "Heights", "H",
            "The class's height, at {class} (or {surface; class} with PerSurface).",
            GH_ParamAccess.tree);
        pManager.AddNumberParameter(
            "Widths", "W",
            "The class's basecurve chord length (0 when Curves aren't wired), at {class} (or {surface; class} with PerSurface).",
            GH_ParamAccess.tree);
        pManager.AddBrepParameter(
            "BrepsReduction", "BR",
            "Input topology with ONLY the representatives kept at their original positions - everything else null.",
            GH_ParamAccess.tree);
        pManager.AddPlaneParameter(
            "PlaneTargets", "PT",
            "Every class member's bottom-left placement plane, output on the representative's original path - the plane count is the instance count.",
            GH_ParamAccess.tree);
        pManager.AddBooleanParameter(
            "CullPattern", "CP",
            "True for every non-representative duplicate, matching the Breps topology.",
            GH_ParamAccess.tree);
        pManager.AddTextParameter(
            "Names", "BN",
            "A STABLE, UNIQUE block name per class, on the representative's original path (aligned with BrepsReduction / PlaneTargets): \"Facade-Block W.WW x H.HH #N\" (\" (M)\" appended for mirrored/flipped-surface classes). The #N is a deterministic global index (classes sorted by height, then width, then arc, then bend, then flip), so distinct classes never collide even when their W x H round to the same string - use this as the block name so baking can't overwrite one class's definition with another's.",
            GH_ParamAccess.tree);
        pManager.AddTextParameter(
            "Keys", "K",
            "DIAGNOSTIC: the full congruence key of every panel, on the panel's own path/order (matches Breps). One string per panel listing height, basecurve chord, arc length, and the three signed bend angles (degrees) - the exact values grouping compares. Wire it beside two panels that should match but don't to see which marker differs by more than Tolerance.",
            GH_ParamAccess.tree);
    }

    private sealed class ItemData
    {
        public GH_Path Path = null!;
        public int Index;
        public double Height;
        /// <summary>
        /// Basecurve chord length (start→end distance). 0 when no curve is
        /// wired.
        /// </summary>
        public double Chord;

        /// <summary>
        /// Basecurve ARC LENGTH. 0 when no curve is wired.
        /// </summary>
        public double Arc;

        /// <summary>
        /// Three SIGNED deviation angles (radians, positive = bend toward the
        /// chord's left seen from +Z) between the chord direction and the base
        /// curve's tangent at 25%/50%/75% of its length — position-ORDERED, so
        /// the fingerprint tracks where the bend happens AND its direction.
        /// </summary>
        public double Ang1, Ang2, Ang3;
        /// <summary>
        /// The owning surface's flip flag (the `FD` tree) — different
        /// congruence class from an unflipped twin by design (a mirror can't
        /// ride a plane-to-plane orient).
        /// </summary>
        public bool Flip;
        public Brep? Geometry;
        /// <summary>
        /// The panel's basecurve, if wired — feeds the placement plane.
        /// </summary>
        public Curve? BaseCurve;
    }

    /// <summary>
    /// Signed angles between the chord direction and the curve tangent at
    /// 25%, 50% and 75% of the curve's length. All zero for a missing curve
    /// or a zero-length chord.
    /// </summary>
    private static void TangentAngles(Curve? curve, out double a1, out double a2, out double a3)
    {
        a1 = a2 = a3 = 0;
        if (curve is null) return;
        var chordDir = curve.PointAtEnd - curve.PointAtStart;

        double SignedAngle(double normalizedLength)
        {
            // If the normalized-length lookup fails, or the tangent cannot be unitized, that
            // sample becomes 0 and does not abort the whole fingerprint.
            if (!curve.NormalizedLengthParameter(normalizedLength, out double t))
                return 0;
            var tangent = curve.TangentAt(t);
            if (!tangent.Unitize()) return 0;
            double angle = Vector3d.VectorAngle(chordDir, tangent);
            // The sign comes from the Z part of chord × tangent, so the angle is measured as seen
            // from +Z. A tangent parallel to the chord, or a bend lying only in a vertical plane,
            // has zero cross Z and counts as positive.
            double sign = Vector3d.CrossProduct(chordDir, tangent) * Vector3d.ZAxis >= 0 ? 1 : -1;
            return sign * angle;
        }

        // A closed curve or a zero-length chord cannot be unitized. In that case all three angles
        // stay 0 and take no part in the key.
        if (!chordDir.Unitize()) return;
        a1 = SignedAngle(0.25);
        a2 = SignedAngle(0.5);
        a3 = SignedAngle(0.75);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!EnsureLicensed()) return;
        if (!DA.GetDataTree(0, out GH_Structure<GH_Number>? heightTree) || heightTree is null) return;
        if (!DA.GetDataTree(1, out GH_Structure<GH_Brep>? brepTree) || brepTree is null) return;
        // Curves feed the WIDTH signature — without them congruence can only
        // key on height. Make that LOUD, because height-only grouping merges
        // panels of DIFFERENT base widths (one fab unit each) into one block
        // class and every downstream count compares non-like things.
        DA.GetDataTree(2, out GH_Structure<GH_Curve>? curveTree);
        if (curveTree is null || curveTree.IsEmpty)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "Curves (C) not wired: grouping by HEIGHT ONLY - panels of different widths will merge into one block class. Wire the SHORTENED (post-Extend) bottom edges so congruence keys on the fabricated width.");
        double tolerance = 0.001;
        DA.GetData(3, ref tolerance);
        // A zero or negative tolerance would make nearly every distinct value split apart, so it
        // is reset to the default.
        if (tolerance <= 0) tolerance = 0.001;
        bool perSurface = false;
        DA.GetData(4, ref perSurface);
        // Optional FD tree: one flip flag per {surface} — flipped surfaces carry MIRRORED
        // units, and a mirror can't ride a plane-to-plane orient, so flipped panels group
        // into their own classes (an already-mirrored representative comes from the input).
        DA.GetDataTree(5, out GH_Structure<GH_Boolean>? flipTree);
        var flipBySurface = new Dictionary<int, bool>();
        if (flipTree is not null)
            foreach (var path in flipTree.Paths)
            {
                // Flip flags key on the first path index only. Empty paths cannot name a surface
                // and are skipped, and only the first boolean in each branch counts.
                if (path.Indices.Length == 0) continue;
                var branch = flipTree.get_Branch(path);
                if (branch is not null && branch.Count > 0)
                    flipBySurface[path.Indices[0]] = (branch[0] as GH_Boolean)?.Value ?? false;
            }

        // Gap for the bend angles: 0.01°.
        double angTol = Rhino.RhinoMath.ToRadians(0.01);

        // IDENTITY OUTPUTS, filled per path below: Breps = the reduction (only
        // representatives kept at their original positions, others null),
        // CullPattern = true for non-reps, staying at originals so the wire
        // matches topology.
        var idBreps = new GH_Structure<GH_Brep>();
        var idPlanes = new GH_Structure<GH_Plane>();
        var idCull = new GH_Structure<GH_Boolean>();
        foreach (var path in brepTree.Paths)
        {
            int branchCount = brepTree.get_Branch(path).Count;
            idBreps.EnsurePath(path);
            idPlanes.EnsurePath(path);
            idCull.EnsurePath(path);
            for (int i = 0; i < branchCount; i++)
            {
                // Pre-size with null slots so reps can be set by position.
                idBreps.Append(null, path);
                idCull.Append(new GH_Boolean(false), path);
            }
            // An empty Breps branch still gets one false cull entry, so the path survives in the
            // CullPattern output even though it has no items.
            if (branchCount == 0) idCull.Append(new GH_Boolean(false), path);
        }

        // Flatten item data, walking Heights and Breps in parallel per path
        var items = new List<ItemData>();
        var keyLines = new GH_Structure<GH_String>();
        foreach (var path in heightTree.Paths)
        {
            var heights = path.Indices;
            // Items are identified by their first path index as the surface. Empty paths have none
            // and are dropped from grouping altogether.
            if (heights.Length == 0) continue;
            int surface = heights[0];
            var hs = heightTree.get_Branch(path);
            var bs = brepTree.PathExists(path) ? brepTree.get_Branch(path) : null;
            var cs = curveTree is not null && curveTree.PathExists(path) ? curveTree.get_Branch(path) : null;
            for (int i = 0; i < hs.Count; i++)
            {
                // A non-number height reads as 0 and groups with other zero-height items.
                double h = (hs[i] as GH_Number)?.Value ?? 0;
                // Heights drive the walk. A missing brep or curve at the same path and index
                // becomes null, and the item still groups, with chord, arc and angles of 0.
                var brep = bs is not null && i < bs.Count ? (bs[i] as GH_Brep)?.Value : null;
                var basecurve = cs is not null && i < cs.Count ? (cs[i] as GH_Curve)?.Value : null;
                // Shape signature from the basecurve: chord (width), arc length
                // and three signed tangent deviations from the chord, sampled by
                // normalized length so the curve's parameterization doesn't matter.
                double chord = 0, arc = 0, ang1 = 0, ang2 = 0, ang3 = 0;
                if (basecurve is not null)
                {
                    var chordStart = basecurve.PointAtStart;
                    chord = chordStart.DistanceTo(basecurve.PointAtEnd);
                    arc = basecurve.GetLength();
                    TangentAngles(basecurve, out ang1, out ang2, out ang3);
                }
                // Mirrored vs plain, keyed SEPARATELY.
                bool tileFlip = flipBySurface.TryGetValue(surface, out var f) && f;
                items.Add(new ItemData
                {
                    Path = path,
                    Index = i,
                    Height = h,
                    Chord = chord,
                    Arc = arc,
                    Ang1 = ang1,
                    Ang2 = ang2,
                    Ang3 = ang3,
                    Flip = tileFlip,
                    Geometry = brep,
                    BaseCurve = basecurve,
                });
                // DIAGNOSTIC: the exact key values grouping compares, formatted
                // to six decimals.
                keyLines.Append(new GH_String(string.Format(CultureInfo.InvariantCulture,
                    "H {0:F6} | chord {1:F6} | arc {2:F6} | a1 {3:F6}deg | a2 {4:F6}deg | a3 {5:F6}deg | flip {6}",
                    h, chord, arc,
                    Rhino.RhinoMath.ToDegrees(ang1), Rhino.RhinoMath.ToDegrees(ang2),
                    Rhino.RhinoMath.ToDegrees(ang3), tileFlip)), path);
            }
        }

        // Optionally bucket by surface, then split by flip, height, chord, arc
        // and the three bend angles in turn (single linkage along each axis).
        IEnumerable<List<ItemData>> groups = perSurface
            ? items.GroupBy(item => item.Path.Indices[0]).OrderBy(g => g.Key).Select(g => g.ToList())
            : new List<List<ItemData>> { items };
        // Flip is mapped to 0 or 1 and split with a gap of 0.5, so flipped and unflipped panels
        // always land in different runs, whatever other key values they share.
        var clustered = ChainCluster(groups, item => item.Flip ? 1.0 : 0.0, 0.5);   // flips NEVER chain together
        // Each ChainCluster pass only splits the groups from the pass before it. Two panels share
        // a class only when every axis keeps them in one run. Each axis chains by single linkage,
        // so a class can span more than Tolerance. For example, with t = 0.001, heights 1.0000,
        // 1.0008 and 1.0016 all join one class.
        clustered = ChainCluster(clustered, item => item.Height, tolerance);
        clustered = ChainCluster(clustered, item => item.Chord, tolerance);
        clustered = ChainCluster(clustered, item => item.Arc, tolerance);
        // The angle passes use angTol (0.01° in radians), not Tolerance. Tolerance is a length in
        // model units and does not fit an angle.
        clustered = ChainCluster(clustered, item => item.Ang1, angTol);
        clustered = ChainCluster(clustered, item => item.Ang2, angTol);
        clustered = ChainCluster(clustered, item => item.Ang3, angTol);
        var nonEmpty = clustered
            .Where(group => group.Count > 0)
            .ToList();

        // Trees: ONE path per class ({class}, or {surface; class} with PerSurface).
        var outPaths = new GH_Structure<GH_StructurePath>();
        var outHeights = new GH_Structure<GH_Number>();
        var outWidths = new GH_Structure<GH_Number>();
        var outNames = new GH_Structure<GH_String>();
        var kept = new HashSet<ItemData>();
        // Class numbering: deterministic per solve (classes follow the fixed
        // sort below), 1-based, global across surfaces. It makes every block
        // name unique while staying STABLE across re-solves as long as the
        // model — and therefore the class set — is unchanged.
        int classNumber = 0;
        var nextClassIndexPerSurface = new Dictionary<int, int>();
        int classCounter = 0;
        // Sort classes by surface (with PerSurface), then height, chord, arc,
        // middle/first/last bend angle and flip.
        var orderedClasses = nonEmpty
            .OrderBy(cluster => perSurface ? cluster[0].Path.Indices[0] : 0)
            .ThenBy(cluster => cluster[0].Height)
            .ThenBy(cluster => cluster[0].Chord)
            .ThenBy(cluster => cluster[0].Arc)
            .ThenBy(cluster => cluster[0].Ang2)
            .ThenBy(cluster => cluster[0].Ang1)
            .ThenBy(cluster => cluster[0].Ang3)
            .ThenBy(cluster => cluster[0].Flip)
            .ToList();
        foreach (var classItems in orderedClasses)
        {
            GH_Path outPath;
            if (perSurface)
            {
                int surface = classItems[0].Path.Indices[0];
                // With PerSurface on, class indices restart at 0 on each surface. Because of the
                // sort, each surface's classes come in height/chord order.
                if (!nextClassIndexPerSurface.TryGetValue(surface, out int cls))
                    cls = 0;
                nextClassIndexPerSurface[surface] = cls + 1;
                outPath = new GH_Path(surface, cls);
            }
            else outPath = new GH_Path(classCounter++);
            // The representative is the first member with geometry. A class whose members all lack
            // a brep gets no reduction entry, name or planes. It still gets a Paths, Heights and
            // Widths entry.
            var rep = classItems.FirstOrDefault(item => item.Geometry is not null);
            if (rep is not null)
            {
                kept.Add(rep);
                // A rep comes from heightTree paths, while the slots were sized from brepTree. It
                // has Geometry, though, so its path and index exist in the Breps branch that this
                // writes into.
                idBreps.get_Branch(rep.Path)[rep.Index] = new GH_Brep(rep.Geometry);
                // Global index after the WxH prefix: two flip-opposite classes of
                // the same shape need distinct names — otherwise baking
                // overwrites one's definition with the other's. The "(M)" suffix
                // stays for readability; the index guarantees uniqueness.
                string blockName =
                    $"Facade-Block {classItems[0].Chord:0.00} x {classItems[0].Height:0.00} #{++classNumber}" +
                    (classItems[0].Flip ? " (M)" : "");
                outNames.Append(new GH_String(blockName), rep.Path);
                // Planes from EVERY congruent member's own basecurve + geometry,
                // gathered on the representative's path.
                foreach (var member in classItems)
                {
                    if (member.Geometry is null) continue;
                    // Each member's plane comes from its own curve and brep. Members without
                    // geometry, or with an invalid plane, add no plane, so the plane count can
                    // fall short of the class size.
                    var plane = CreateBottomLeftPlane(member.Geometry, member.BaseCurve);
                    if (!plane.IsValid) continue;
                    idPlanes.Append(new GH_Plane(plane), rep.Path);
                }
            }
            // One class can draw from several source paths. Each distinct path is listed once.
            foreach (var origPath in classItems.Select(item => item.Path).Distinct())
                outPaths.Append(new GH_StructurePath(origPath), outPath);
            outHeights.Append(new GH_Number(classItems[0].Height), outPath);
            outWidths.Append(new GH_Number(classItems[0].Chord), outPath);
        }

        // Cull pattern: true at every non-rep position, in input topology.
        foreach (var group in nonEmpty)
            foreach (var item in group)
                if (item.Geometry is not null && !kept.Contains(item))
                    idCull.get_Branch(item.Path)[item.Index] = new GH_Boolean(true);

        DA.SetDataTree(0, outPaths);
        DA.SetDataTree(1, outHeights);
        DA.SetDataTree(2, outWidths);
        DA.SetDataTree(3, idBreps);
        DA.SetDataTree(4, idPlanes);
        DA.SetDataTree(5, idCull);
        DA.SetDataTree(6, outNames);
        DA.SetDataTree(7, keyLines);
    }

    /// <summary>
    /// Placement plane for a panel. With a basecurve whose start tangent is
    /// usable, the plane sits at the curve's start with X along that tangent
    /// and Y along world Z. Otherwise it is built from a face: the only face
    /// (or the first when no curve is wired), else the face whose plane
    /// origin lies nearest the curve's end.
    /// </summary>
    private static Plane CreateBottomLeftPlane(Brep brep, Curve? baseCurve)
    {
        if (baseCurve is not null)
        {
            var curveTangent = baseCurve.TangentAtStart;
            if (curveTangent.Unitize())
            {
                // The plane's Y is world Z, so a start tangent parallel to Z gives an invalid
                // plane and falls through to the face-based route.
                var curvePlane = new Plane(baseCurve.PointAtStart, curveTangent, Vector3d.ZAxis);
                if (curvePlane.IsValid) return curvePlane;
            }
        }

        // This null check looks at brep only after the curve route. The curve route never reads
        // brep, so a panel with a usable curve tangent needs no faces.
        if (brep is null || brep.Faces.Count == 0) return Plane.Unset;

        if (brep.Faces.Count == 1 || baseCurve is null)
            return PlaneFromFace(brep.Faces[0], brep.DuplicateVertices(), baseCurve);

        var curveEnd = baseCurve.PointAtEnd;
        var best = Plane.Unset;
        double bestDist = double.MaxValue;

        foreach (var face in brep.Faces)
        {
            // Each face is duplicated alone so that its vertices come only from that face and not
            // from the whole brep.
            var faceBrep = face.DuplicateFace(false);
            if (faceBrep is null) continue;

            var candidate = PlaneFromFace(face, faceBrep.DuplicateVertices(), baseCurve);
            if (!candidate.IsValid) continue;

            // Among faces with a valid plane, the one whose bottom-left origin lies closest to the
            // curve's end wins. A tie keeps the first face.
            double dist = candidate.Origin.DistanceTo(curveEnd);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = candidate;
            }
        }

        if (!best.IsValid)
            return PlaneFromFace(brep.Faces[0], brep.DuplicateVertices(), baseCurve);

        return best;
    }

    private static Plane PlaneFromFace(BrepFace face, Point3d[]? vertices, Curve? baseCurve)
    {
        if (face is null || vertices is null || vertices.Length == 0)
            return Plane.Unset;

        // Get the face's normal at its center
        double u = face.Domain(0).Mid;
        double v = face.Domain(1).Mid;
        var normal = face.NormalAt(u, v);

        // Panel-space coordinate system: normal from the face, right from
        // cross(worldUp, normal), up from cross(normal, right).
        var right = Vector3d.CrossProduct(Vector3d.ZAxis, normal);
        // When the normal is near vertical, cross(Z, normal) nearly vanishes, so world X stands in
        // for right.
        if (right.Length < 1e-6)
            right = Vector3d.XAxis;
        right.Unitize();
        var up = Vector3d.CrossProduct(normal, right);
        up.Unitize();

        // Pick the panel's bottom-left as an actual vertex in the panel's own
        // frame: smallest `up` coordinate first; among ties (a flat bottom
        // edge), the one with the smallest `right` coordinate.
        var bottomLeft = PickBottomLeft(vertices, up, right);

        // X axis
        // - With a wired basecurve: X = the curve's tangent at the point nearest the
        //   bottom-left corner, projected onto the panel's own surface
        //   (subtract normal * (tangent·normal)).
        // - No curve wired: keep the face-derived `right`.
        // The tangent is oriented toward the basecurve endpoint FAR from the
        // bottom-left corner.
        var xAxis = right;
        if (baseCurve is not null && baseCurve.ClosestPoint(bottomLeft, out double curveParam))
        {
            var tangent = baseCurve.TangentAt(curveParam);
            // Subtracting the normal part keeps X in the face's plane, so the Y from normal × X
            // below is at right angles to it.
            tangent -= tangent * normal * normal; // project onto the panel's own surface
            if (tangent.Unitize())
            {
                var farEnd = baseCurve.PointAtEnd.DistanceTo(bottomLeft) >= baseCurve.PointAtStart.DistanceTo(bottomLeft)
                    ? baseCurve.PointAtEnd
                    : baseCurve.PointAtStart;
                // The tangent is flipped if needed so X points from the corner toward the farther
                // curve end. On a tie, the end point is taken as far.
                if (tangent * (farEnd - bottomLeft) < 0) tangent = -tangent; // keep orientation: prefer far end
                xAxis = tangent;
            }
        }

        // Y axis = normal × X.
        var yAxis = Vector3d.CrossProduct(normal, xAxis);
        yAxis.Unitize();

        return new Plane(bottomLeft, xAxis, yAxis);
    }

    /// <summary>
    /// Chooses the panel's bottom-left point directly from its vertices:
    /// lowest <c>up</c> coordinate first, then smallest <c>right</c> among
    /// bottom vertices. Within-epsilon <c>up</c> values are treated as tied
    /// so float noise doesn't make the choice jitter between rows.
    /// </summary>
    private static Point3d PickBottomLeft(Point3d[] vertices, Vector3d up, Vector3d right)
    {
        // The first vertex seeds the result. With bestV at MaxValue, the first pass always takes
        // vertex 0 unless it is non-finite.
        var best = vertices[0];
        double bestV = double.MaxValue;
        double bestU = double.MaxValue;
        foreach (var pt in vertices)
        {
            double v = pt.X * up.X + pt.Y * up.Y + pt.Z * up.Z;
            double u = pt.X * right.X + pt.Y * right.Y + pt.Z * right.Z;
            // Up values within 1e-4 count as tied, and there the smaller right coordinate wins. A
            // vertex must be more than 1e-4 lower to replace the current best.
            if (v < bestV - 1e-4)
            {
                bestV = v; bestU = u; best = pt;
            }
            else if (Math.Abs(v - bestV) <= 1e-4 && u < bestU)
            {
                bestU = u; best = pt;
            }
        }
        return best;
    }

    /// <summary>
    /// Sorts each group by <paramref name="value"/> and splits it into runs
    /// separated by gaps &gt; <paramref name="gap"/> (single linkage along
    /// that axis). Empty groups are skipped.
    /// </summary>
    private static IEnumerable<List<ItemData>> ChainCluster(
        IEnumerable<List<ItemData>> groups, Func<ItemData, double> value, double gap)
    {
        foreach (var group in groups)
        {
            if (group.Count == 0) continue;
            // Sorting first means only neighbouring values need comparing. A gap wider than the
            // limit between two sorted neighbours separates everything below it from everything
            // above it.
            var sorted = group.OrderBy(value).ToList();
            var current = new List<ItemData> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                // The test is a strict greater-than, so a gap exactly equal to the limit still
                // chains. Duplicates have a gap of zero and always stay together.
                if (value(sorted[i]) - value(sorted[i - 1]) > gap)
                {
                    yield return current;
                    current = new List<ItemData>();
                }
                current.Add(sorted[i]);
            }
            // The last run is always yielded. Since empty groups were skipped earlier, every group
            // that is yielded holds at least one item.
            yield return current;
        }
    }
}
