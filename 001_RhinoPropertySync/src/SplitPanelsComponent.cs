using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync;

/// <summary>
/// Facet Split Panels - unpacks packaged panels ({surface; floor; panel})
/// into ungrouped trimmed and untrimmed trees:
///
///   All Trimmed{#}    - every package's trimmed geometry, ungrouped,
///                       on its original branch (renumbered when Split is on).
///   All Untrimmed{#}  - the untrimmed geometry on the SAME branches.
///   Trimmed{#}        - the Panels subset's trimmed geometry, ungrouped, on
///                       the branches derived from All Panels.
///   Untrimmed{#}      - the Panels subset's untrimmed geometry, same branching.
///
/// When Split is true, corner-wrapping panels (multi-face breps) are exploded
/// and each leg gets its own INSERTED panel branch - so later indices SHIFT.
/// The All Panels paths decide the plan, and the subset rides along on the
/// same paths.
/// </summary>
[Guid("A65D91E8-4B72-4C3F-9A16-E8D25C7B94F0")]
public class SplitPanelsComponent : FacadeComponentBase
{
    public SplitPanelsComponent()
        : base("Split Panels", "SplitPanels",
            "Unpacks packaged panels into ungrouped Trimmed / Untrimmed trees. " +
            "With Split on, corner-wrapping (multi-face) panels are exploded and " +
            "each leg gets its own INSERTED panel branch - the plan is derived " +
            "from All Panels and applied identically to the Panels subset, so " +
            "both stay path-aligned. Empty packages remain as empty branches.",
            "Facet", "  Panels")
    { }

    public override Guid ComponentGuid => new Guid("A65D91E8-4B72-4C3F-9A16-E8D25C7B94F0");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("SplitPanels");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGeometryParameter("All Panels", "All Panels",
            "ALL packaged panels ({surface; floor; panel}) - the authority for the split plan and renumbering.",
            GH_ParamAccess.tree);
        pManager.AddGeometryParameter("Panels", "Panels",
            "A preselected SUBSET of All Panels (same paths; some panels may be absent or null). Renumbered through the All Panels plan so paths never drift.",
            GH_ParamAccess.tree);
        pManager.AddBooleanParameter("Split", "Split",
            "True: explode corner-wrapping panels and INSERT a panel branch per leg (later indices shift). False: unpack only, keep polysurfaces as they are.",
            GH_ParamAccess.item, false);
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGeometryParameter("All Trimmed Panels", "All Trimmed",
            "All Panels' trimmed geometry, UNGROUPED, on the (possibly re-numbered) branches. Empty branches preserved.",
            GH_ParamAccess.tree);
        pManager.AddGeometryParameter("All Untrimmed Panels", "All Untrimmed",
            "All Panels' untrimmed geometry, UNGROUPED, on the same branches as All Trimmed.",
            GH_ParamAccess.tree);
        pManager.AddGeometryParameter("Trimmed Panels", "Trimmed",
            "The Panels subset's trimmed geometry, UNGROUPED, renumbered through the All Panels plan.",
            GH_ParamAccess.tree);
        pManager.AddGeometryParameter("Untrimmed Panels", "Untrimmed",
            "The Panels subset's untrimmed geometry, UNGROUPED, on the same branches as Trimmed.",
            GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!EnsureLicensed()) return;
        // Every input is read as a whole tree, so the first iteration produces all outputs; later
        // iterations would only repeat the same result.
        if (DA.Iteration > 0) return;

        GH_Structure<IGH_GeometricGoo>? allPanels = null;
        if (!DA.GetDataTree(0, out allPanels) || allPanels is null) return;
        GH_Structure<IGH_GeometricGoo>? panels = null;
        // Panels is optional, so a missing subset leaves this null and the subset outputs stay
        // empty trees.
        DA.GetDataTree(1, out panels);
        bool split = false;
        DA.GetData(2, ref split);

        var allTrimmed = new GH_Structure<IGH_GeometricGoo>();
        var allUntrimmed = new GH_Structure<IGH_GeometricGoo>();
        var trimmed = new GH_Structure<IGH_GeometricGoo>();
        var untrimmed = new GH_Structure<IGH_GeometricGoo>();

        if (!split)
        {
            UnpackTree(allPanels, allTrimmed, allUntrimmed);
            if (panels is not null) UnpackTree(panels, trimmed, untrimmed);
            SetOutputs(DA, allTrimmed, allUntrimmed, trimmed, untrimmed);
            return;
        }

        // --- the plan, derived from All Panels (the only authority) ---
        // All Panels path -> its renumbered base index and reference leg parts.
        var plan = new Dictionary<string, PlanEntry>();
        // parent key -> ORIGINAL indices that exploded and how many extra
        // branches each contributed, in ascending index order - the source of
        // the cumulative shift a path missing from All Panels must apply.
        var shifts = new Dictionary<string, List<(int oldIndex, int added)>>();

        foreach (var parent in allPanels.Paths.GroupBy(ParentKey))
        {
            // Legs must be emitted in ascending original index so the running shift only ever
            // counts explodes that sit before the current panel.
            var ordered = parent.OrderBy(LastIndex).ToList();

            // The outward direction of the leg ORDER comes from the wrapped
            // face layout, never from the explode result order - whether a
            // Brep explode returns its faces in topology order is not a
            // contract.
            var floorDir = FloorDirection(allPanels, ordered);
            var shifted = new List<(int, int)>();
            shifts[parent.Key] = shifted;

            int shift = 0;
            foreach (var path in ordered)
            {
                int oldIndex = LastIndex(path);
                // Each earlier exploded panel on the same parent pushes this one up by its extra
                // leg count: with a three-leg panel at index 2, the panel at index 3 lands on 5.
                int newBase = oldIndex + shift;
                UnpackBranch(allPanels, path, out var trimPart, out var untrimPart);
                // The untrimmed face decides the leg count; the trimmed one is used only when a
                // package carries no untrimmed geometry.
                var parts = Explode(untrimPart.Count > 0 ? untrimPart : trimPart);
                if (parts.Count > 1)
                    parts = parts.OrderBy(p => (Center(p) - Point3d.Origin) * floorDir).ToList();

                plan[path.ToString()] = new PlanEntry { NewBase = newBase, RefParts = parts };

                EmitParts(allTrimmed, allUntrimmed, path, newBase, parts, trimPart, untrimPart);
                if (parts.Count > 1)
                {
                    // Only the extra branches are recorded: a panel split into 3 legs contributes
                    // 2.
                    shifted.Add((oldIndex, parts.Count - 1));
                    shift += parts.Count - 1;
                }
            }
        }

        if (panels is not null)
        {
            foreach (var path in panels.Paths)
            {
                UnpackBranch(panels, path, out var trimPart, out var untrimPart);
                if (plan.TryGetValue(path.ToString(), out var entry))
                {
                    // The subset follows the All Panels plan of the same path.
                    EmitParts(trimmed, untrimmed, path, entry.NewBase, entry.RefParts, trimPart, untrimPart);
                }
                else
                {
                    // A path All Panels does not carry: its index rides the
                    // cumulative shift of that parent's exploded panels.
                    int oldIndex = LastIndex(path);
                    // Only explodes at lower original indices on the same parent move this path; a
                    // parent absent from All Panels gets no shift.
                    int shift = shifts.TryGetValue(ParentKey(path), out var shifted)
                        ? shifted.Where(s => s.oldIndex < oldIndex).Sum(s => s.added) : 0;
                    // With no reference parts there is a single leg, so the whole subset panel
                    // lands on its shifted index without being exploded.
                    EmitParts(trimmed, untrimmed, path, oldIndex + shift, new List<GeometryBase>(), trimPart, untrimPart);
                }
            }
        }

        SetOutputs(DA, allTrimmed, allUntrimmed, trimmed, untrimmed);
    }

    private static void SetOutputs(IGH_DataAccess DA,
        GH_Structure<IGH_GeometricGoo> allTrimmed, GH_Structure<IGH_GeometricGoo> allUntrimmed,
        GH_Structure<IGH_GeometricGoo> trimmed, GH_Structure<IGH_GeometricGoo> untrimmed)
    {
        DA.SetDataTree(0, allTrimmed);
        DA.SetDataTree(1, allUntrimmed);
        DA.SetDataTree(2, trimmed);
        DA.SetDataTree(3, untrimmed);
    }

    /// <summary>
    /// Distributes one panel's trimmed and untrimmed geometry across its
    /// inserted leg branches - trimmed and untrimmed are distributed
    /// independently (explode order may differ between the two faces), each
    /// leg taking its closest match to the leg reference part. Sources that
    /// did not explode (plain panels, empty packages) all land on the leg
    /// base branch, so the Panels subset stays aligned with All Panels.
    /// </summary>
    private static void EmitParts(GH_Structure<IGH_GeometricGoo> outTrimmed, GH_Structure<IGH_GeometricGoo> outUntrimmed,
        GH_Path sourcePath, int newBase, List<GeometryBase> refParts, List<GeometryBase> trimmed, List<GeometryBase> untrimmed)
    {
        // A plain or empty panel has zero or one reference part and still needs exactly one target
        // branch.
        int legs = Math.Max(1, refParts.Count);
        var targets = new GH_Path[legs];
        // Exploded ONLY for exploded parents - every plain panel and empty
        // package keeps its geometry as it is.
        void Distribute(List<GeometryBase> geometry, GH_Structure<IGH_GeometricGoo> tree)
        {
            var parts = legs > 1 ? Explode(geometry) : geometry;
            foreach (var part in parts)
            {
                // Distance from the part's CENTER to each reference part -
                // first hit wins an exact tie.
                int leg = 0;
                if (legs > 1)
                {
                    var ok = double.MaxValue;
                    var pc = Center(part);
                    for (int i = 0; i < refParts.Count; i++)
                    {
                        // A brep reference uses true closest-point distance, so a leg part lying
                        // on a large reference face matches it even when the two bounding-box
                        // centers are far apart.
                        var d = refParts[i] is Brep rb ? rb.ClosestPoint(pc).DistanceTo(pc)
                              : Center(refParts[i]).DistanceTo(pc);
                        if (d < ok) { ok = d; leg = i; }
                    }
                }
                // Writing to targets inside the local function is only valid because the loop
                // below fills every target before Distribute runs.
                tree.Append(GH_Convert.ToGeometricGoo(part), targets[leg]);
            }
        }
        for (int i = 0; i < legs; i++)
        {
            targets[i] = Renumber(sourcePath, newBase + i);
            // The path is created before any geometry is distributed, so a source with nothing to
            // append still yields its branch or branches.
            outTrimmed.EnsurePath(targets[i]);    // empty branch for a null/empty source
            outUntrimmed.EnsurePath(targets[i]);
        }
        Distribute(untrimmed, outUntrimmed);
        Distribute(trimmed, outTrimmed);
    }

    /// <summary>No split - every source branch on every output, unpacked as it is.</summary>
    private static void UnpackTree(GH_Structure<IGH_GeometricGoo> tree,
        GH_Structure<IGH_GeometricGoo> outTrimmed, GH_Structure<IGH_GeometricGoo> outUntrimmed)
    {
        foreach (GH_Path path in tree.Paths)
        {
            // Same empty-package invariant as EmitParts: a branch holding no
            // geometry must survive the unpack as an empty branch.
            outTrimmed.EnsurePath(path);
            outUntrimmed.EnsurePath(path);
            UnpackBranch(tree, path, out var trimmed, out var untrimmed);
            foreach (var geo in trimmed)
                outTrimmed.Append(GH_Convert.ToGeometricGoo(geo), path);
            foreach (var geo in untrimmed)
                outUntrimmed.Append(GH_Convert.ToGeometricGoo(geo), path);
        }
    }

    /// <summary>A package item is {surface ; floor ; panel}: item 0 is the
    /// trimmed surface, item 1 the untrimmed one. An empty package yields two
    /// empty lists - its branches must survive as EMPTY branches.</summary>
    private static void UnpackBranch(GH_Structure<IGH_GeometricGoo> tree, GH_Path path,
        out List<GeometryBase> trimmed, out List<GeometryBase> untrimmed)
    {
        trimmed = new List<GeometryBase>();
        untrimmed = new List<GeometryBase>();
        if (!tree.PathExists(path)) return;
        foreach (var item in tree.get_Branch(path))
            Unpack(item as IGH_GeometricGoo, trimmed, untrimmed);
    }

    /// <summary>The branch path minus its last index - "until the second last
    /// level" groups panels, minor panels and corner-panel legs as one parent.</summary>
    private static string ParentKey(GH_Path path)
    {
        var idx = path.Indices;
        // A single-level path has no parent level, so all such paths share the key "-" and are
        // renumbered as one row.
        return idx.Length > 1 ? string.Join(";", idx.Take(idx.Length - 1)) : "-";
    }

    private static int LastIndex(GH_Path path)
        => path.Indices.Length > 0 ? path.Indices[path.Indices.Length - 1] : 0;

    /// <summary>A full GH_Path rebuilt with a new last index; the source path
    /// is left untouched.</summary>
    private static GH_Path Renumber(GH_Path path, int newLast)
    {
        // Cloning keeps the source path's index array unchanged, since Indices is overwritten in
        // place below.
        var idx = (int[])path.Indices.Clone();
        if (idx.Length == 0) return new GH_Path(newLast);
        idx[idx.Length - 1] = newLast;
        return new GH_Path(idx);
    }

    private static void Unpack(IGH_GeometricGoo? item, List<GeometryBase> trimmed, List<GeometryBase> untrimmed)
    {
        if (item is null) return;
        if (item is GH_GeometryGroup group)
        {
            if (group.Objects.Count > 0) Flatten(group.Objects[0], trimmed);
            if (group.Objects.Count > 1) Flatten(group.Objects[1], untrimmed);
        }
        else
        {
            // A bare geometry that is not a package is used as both the trimmed and the untrimmed
            // face.
            Flatten(item, trimmed);
            Flatten(item, untrimmed);
        }
    }

    /// <summary>Recursive unpack - a group nested inside a group still flattens,
    /// and every geometry found is added as a duplicate.</summary>
    private static void Flatten(IGH_GeometricGoo? goo, List<GeometryBase> into)
    {
        if (goo is null) return;
        if (goo is GH_GeometryGroup group)
        {
            foreach (var o in group.Objects) Flatten(o, into);
            return;
        }
        // Duplicating keeps later explodes and output appends from sharing geometry instances with
        // the input tree.
        if (GH_Convert.ToGeometryBase(goo) is { } geo) into.Add(geo.Duplicate());
    }

    /// <summary>Splits any multi-face brep into its faces, so one panel slot
    /// becomes several panel slots. The leg order is resolved by the caller
    /// through <see cref="FloorDirection"/>, never from this enumeration -
    /// Rhino's explode order is not a contract.</summary>
    private static List<GeometryBase> Explode(List<GeometryBase> geometry)
    {
        var result = new List<GeometryBase>();
        foreach (var geo in geometry)
        {
            // Single-face breps and every non-brep pass through whole, so exploding is a no-op for
            // plain panels.
            if (geo is Brep brep && brep.Faces.Count > 1)
            {
                foreach (var face in brep.Faces)
                    if (face.DuplicateFace(false) is Brep part) result.Add(part);
            }
            else result.Add(geo);
        }
        return result;
    }

    private static Point3d Center(GeometryBase geo) => geo.GetBoundingBox(true).Center;

    /// <summary>
    /// The outward direction along the leg run, from the geometry itself -
    /// never from Rhino's Explode order, which is not a contract. The run goes
    /// from the FIRST non-empty package on the parent's row to the LAST,
    /// flattened to the XY plane; World X when it cannot be resolved.
    /// </summary>
    private static Vector3d FloorDirection(GH_Structure<IGH_GeometricGoo> panels, List<GH_Path> ordered)
    {
        Point3d? first = null, last = null;
        foreach (var path in ordered)
            foreach (var item in panels.get_Branch(path))
                if (item is IGH_GeometricGoo goo && !PanelPackage.IsEmpty(goo)
                    && goo.Boundingbox is { IsValid: true } bb)
                {
                    // The first valid package fixes the start of the run; every later one moves
                    // the end, so the run spans the row in index order.
                    first ??= bb.Center;
                    last = bb.Center;
                }
        if (first.HasValue && last.HasValue)
        {
            var dir = last.Value - first.Value;
            // Flattening to XY keeps floor-to-floor height differences out of the leg ordering.
            dir.Z = 0;
            // A zero-length run, such as a single package or stacked centers, fails to unitize and
            // falls back to World X.
            if (dir.Unitize()) return dir;
        }
        return Vector3d.XAxis;
    }

    private sealed class PlanEntry
    {
        public int NewBase;
        /// <summary>
        /// Always assigned when an entry is created in SolveInstance, so it is never read as null.
        /// </summary>
        public List<GeometryBase> RefParts = null!;
    }
}
