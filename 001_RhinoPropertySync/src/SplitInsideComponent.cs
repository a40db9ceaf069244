namespace RhinoPropertySync;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

/// <summary>
/// Splits each Brep by the cutting solid(s) on its branch (or by the only solid branch when the
/// solid tree has a single path) and keeps the split pieces that lie INSIDE a solid. Every input
/// branch appears in the output on its own path; a point per piece and a log per branch are
/// emitted as diagnostics.
/// </summary>
[System.Runtime.InteropServices.Guid("D8B4F1A2-3C67-4E09-A5D1-9F6B2E7C4A83")]
public class SplitInsideComponent : FacadeComponentBase
{
    public SplitInsideComponent()
        : base(
            name: "Intersect 2D",
            nickname: "Intersect2D",
            description: "Splits each Brep by the frame-intersection solid(s) on its branch and keeps the split pieces INSIDE the solid. Membership uses a representative point (centroid when on-surface, else a UV probe - robust to cutouts). Every input branch appears in the output on its path, pieces as a list. Point and Log are diagnostics.",
            category: "Facet",
            subCategory: "  Solids")
    {
    }

    public override Guid ComponentGuid => new Guid("D8B4F1A2-3C67-4E09-A5D1-9F6B2E7C4A83");

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("SplitInside");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "Brep", "Panels to split, tree-structured. The output mirrors this tree's branches one to one.", GH_ParamAccess.tree);
        pManager.AddBrepParameter("FrameIntersectionSolid", "Solid", "The cutting solid(s), tree-matched to Brep by path. A single-branch tree applies to every Brep branch.", GH_ParamAccess.tree);
        pManager.AddNumberParameter("Tolerance", "Tolerance", "Split / inclusion tolerance. 0 or unwired: the document's absolute tolerance.", GH_ParamAccess.item, 0.0);
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Result", "R", "The split pieces inside the solid, on the Brep's paths - empty branches retained.", GH_ParamAccess.tree);
        pManager.AddPointParameter("Point", "P", "DIAGNOSTIC: the evaluation point of EVERY split piece (kept or dropped), on the Brep's paths - null where no point could be found (aligned with the Log's piece order).", GH_ParamAccess.tree);
        pManager.AddTextParameter("Log", "Log", "DIAGNOSTIC: a step-by-step per branch - split count, and each piece's point method, area, inside/outside and kept/dropped.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // ---- LICENSE GATE ----
        if (!EnsureLicensed()) return;

        // All branches are handled in one pass over the whole tree, so later iterations return
        // early.
        if (DA.Iteration > 0) return;

        GH_Structure<GH_Brep>? brepTree = null;
        if (!DA.GetDataTree(0, out brepTree) || brepTree == null) return;

        GH_Structure<GH_Brep>? solidTree = null;
        DA.GetDataTree(1, out solidTree);

        double tolerance = 0.0;
        DA.GetData(2, ref tolerance);
        // Zero, negative or unwired tolerance falls back to the document tolerance, or 0.001 with
        // no active document.
        if (tolerance <= 0.0)
            tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

        // With exactly one solid path, that branch cuts every Brep branch whatever its path.
        var singleSolidPath = solidTree != null && solidTree.PathCount == 1
            ? solidTree.Paths[0] : (GH_Path?)null;

        int n = brepTree.PathCount;
        var keptByBranch = new List<Brep>[n];
        var pointsByBranch = new List<Point3d?>[n];
        var logByBranch = new string[n];

        // Each iteration writes only its own slot p of the arrays, so branches run in parallel
        // without locks.
        Parallel.For(0, n, p =>
        {
            var kept = new List<Brep>();
            var points = new List<Point3d?>();
            var log = new StringBuilder();
            keptByBranch[p] = kept;
            pointsByBranch[p] = points;

            var branchPath = brepTree.Paths[p];

            // Cutters: the solid branch on this path, or the single solid branch
            // if the solid tree has exactly one path.
            var solids = new List<Brep>();
            if (solidTree != null)
            {
                var wanted = singleSolidPath ?? branchPath;
                if (solidTree.PathExists(wanted))
                    foreach (var obj in solidTree.get_Branch(wanted))
                        if (obj is GH_Brep gs && gs.Value != null)
                            solids.Add(gs.Value.DuplicateBrep());
            }

            var breps = brepTree.Branches[p];
            int nBreps = breps.Count((GH_Brep g) => g?.Value != null);
            log.AppendLine($"{branchPath}: {nBreps} brep(s), {solids.Count} solid(s)");

            // A branch without cutters keeps nothing and leaves its points list empty.
            if (solids.Count == 0)
            {
                log.Append("  no solid on this branch -> nothing kept");
                logByBranch[p] = log.ToString();
                return;
            }

            // Open solids are still used to split, but InsideAny skips them, so their pieces can
            // never be kept.
            int openSolids = solids.Count((Brep s) => !s.IsSolid);
            if (openSolids > 0)
                log.AppendLine($"  WARNING: {openSolids} solid(s) are not closed - inclusion may be unreliable");

            var cutters = solids.ToArray();

            int bi = 0;
            foreach (var entry in breps)
            {
                var brep = entry?.Value;
                if (brep == null) continue;
                bi++;

                // 1) Split, guarded.
                Brep[]? pieces = null;
                // A throwing or empty split falls back to the whole brep, which is then tested as
                // one piece.
                try { pieces = brep.Split(cutters, tolerance); }
                catch (Exception ex) { log.AppendLine($"  brep {bi}: split threw ({ex.Message})"); }
                bool didSplit = pieces != null && pieces.Length > 0;
                if (!didSplit) pieces = new[] { brep };

                log.AppendLine($"  brep {bi}: split -> {(didSplit ? $"{pieces.Length} piece(s)" : "no cut, whole brep")}");

                // Every piece adds exactly one point entry, null when dropped, so Point stays
                // index-aligned with the Log piece order.
                for (int j = 0; j < pieces.Length; j++)
                {
                    var piece = pieces[j];
                    if (piece == null)
                    {
                        points.Add(null);
                        log.AppendLine($"    piece {j}: null piece -> dropped");
                        continue;
                    }

                    // Compute can return null; area then logs as 0 and the centroid is absent.
                    var amp = AreaMassProperties.Compute(piece);
                    double area = amp?.Area ?? 0.0;

                    // 2) Representative point - robust to cutouts (centroid may be
                    //    in a hole / off-face even when the piece is genuinely inside).
                    if (!TryRepresentativePoint(piece, amp?.Centroid, out Point3d pt, out string method))
                    {
                        points.Add(null);
                        log.AppendLine($"    piece {j}: NO POINT (area={area:0.#####}) -> dropped");
                        continue;
                    }

                    points.Add(pt);

                    // 3) Inside test against every closed solid of the branch.
                    bool hit = InsideAny(pt, solids, tolerance);
                    // A piece is kept when its point is inside any one closed solid.
                    if (hit) kept.Add(piece);

                    log.AppendLine($"    piece {j}: {method} pt=({pt.X:0.###},{pt.Y:0.###},{pt.Z:0.###}) area={area:0.#####} inside={hit} -> {(hit ? "KEPT" : "dropped")}");
                }
            }

            log.Append($"  kept {kept.Count}");
            logByBranch[p] = log.ToString();
        });

        // Main thread: rebuild all output structures in the input's branch
        // order (Parallel.For completion order is nondeterministic), with
        // every input branch present even when it holds nothing.
        var kept2 = new GH_Structure<GH_Brep>();
        var pts = new GH_Structure<GH_Point>();
        var log2 = new GH_Structure<GH_String>();

        // Rebuilt in input path order so output branches match Brep branches one to one, including
        // empty ones.
        for (int i = 0; i < n; i++)
        {
            var path = brepTree.Paths[i];
            kept2.EnsurePath(path);
            pts.EnsurePath(path);
            log2.EnsurePath(path);

            if (keptByBranch[i] != null)
                foreach (var piece in keptByBranch[i])
                    kept2.Append(new GH_Brep(piece), path);
            if (pointsByBranch[i] != null)
                foreach (var pt in pointsByBranch[i])
                    pts.Append(pt.HasValue ? new GH_Point(pt.Value) : null, path);
            if (logByBranch[i] != null)
                log2.Append(new GH_String(logByBranch[i]), path);
        }

        DA.SetDataTree(0, kept2);   // R
        DA.SetDataTree(1, pts);   // P - diagnostics
        DA.SetDataTree(2, log2);   // Log
    }

    /// <summary>
    /// A point on the piece: the centroid when it lies on a face, otherwise a
    /// probe of each face's parameter space that keeps the first parameter
    /// IsPointOnFace reports as interior (on the face and outside every inner
    /// trim), falling back to the unverified centroid as a last resort.
    /// </summary>
    private static bool TryRepresentativePoint(Brep piece, Point3d? centroid, out Point3d pt, out string method)
    {
        pt = Point3d.Unset;
        method = "none";
        if (piece == null) return false;

        // 1) Centroid is usually the true interior point - use it only when
        //    it is verified ON a face.
        if (centroid.HasValue)
        {
            foreach (var face in piece.Faces)
            {
                // The closest point on a face must also be interior, so a centroid over a hole is
                // rejected.
                if (face.ClosestPoint(centroid.Value, out double cu, out double cv) &&
                    face.IsPointOnFace(cu, cv) == PointFaceRelation.Interior)
                {
                    pt = face.PointAt(cu, cv);
                    method = "centroid";
                    return true;
                }
            }
        }

        // 2) UV fallback: per face, the parameter-space centre first, then a
        //    grid so a cutout at the centre cannot hide the real material.
        foreach (var face in piece.Faces)
        {
            var du = face.Domain(0);
            var dv = face.Domain(1);

            if (TryInterior(face, du.Mid, dv.Mid, out pt)) { method = "midpoint"; return true; }
            if (GridProbe(face, du, dv, 12, out pt)) { method = "grid"; return true; }
        }

        // 3) dense-grid: when no face had material on the coarse grid, re-probe
        //    the same faces at a much finer grid so a thin sliver the coarse
        //    grid missed is recovered before reporting "no point".
        foreach (var face in piece.Faces)
            if (GridProbe(face, face.Domain(0), face.Domain(1), 40, out pt))
            {
                method = "dense-grid";
                return true;
            }

        // 4) Last resort, reported as such - an off-face centroid is better
        //    than dropping the piece silently, and the log marks it.
        if (centroid.HasValue)
        {
            pt = centroid.Value;
            method = "centroid-unverified";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Probes interior fractions i/n and j/n for 1..n-1, skipping the domain edges. Example: n=12
    /// tests 11x11=121 points per face.
    /// </summary>
    private static bool GridProbe(BrepFace face, Interval du, Interval dv, int n, out Point3d pt)
    {
        for (int i = 1; i < n; i++)
            for (int j = 1; j < n; j++)
                if (TryInterior(face, du.ParameterAt((double)i / n), dv.ParameterAt((double)j / n), out pt))
                    return true;

        pt = Point3d.Unset;
        return false;
    }

    /// <summary>
    /// A UV is "inside" only when it is on the face and NOT in a trimmed
    /// region (hole / cutout).
    /// </summary>
    private static bool TryInterior(BrepFace face, double u, double v, out Point3d pt)
    {
        pt = Point3d.Unset;
        // Only Interior counts; boundary and exterior parameters both fail.
        if (face.IsPointOnFace(u, v) != PointFaceRelation.Interior)
            return false;

        pt = face.PointAt(u, v);
        return true;
    }

    private static bool InsideAny(Point3d pt, List<Brep> solids, double tolerance)
    {
        foreach (var s in solids)
            if (s != null && s.IsSolid && s.IsPointInside(pt, tolerance, false))
                return true;

        return false;
    }
}
