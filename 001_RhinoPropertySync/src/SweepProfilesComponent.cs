/*
 * Sweeps each profile curve on its own along the rail chosen for its branch and writes the
 * resulting breps under the profile's own path. A rail is taken from the rail branch with the same
 * path. Failing that, a single rail is used when exactly one rail branch holds a curve. Each sweep
 * tries SweepOneRail on a smoothed copy of the rail, then on the rail itself, then
 * Brep.CreateFromSweep. The results are then split at kinks, joined, optionally capped or repaired
 * into solids, and oriented outward. Failure counters gathered in the loop become warnings at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync;

/// <summary>
/// Facet Sweep - sweeps every profile independently along the SAME rail
/// (the rail of the matching branch, or the sole wired rail). Sweep1 would
/// morph multiple sections into one surface; here each profile keeps its
/// own gap from the rail - touching or distant both work.
/// </summary>
[Guid("4E8B2C67-91D3-4A5F-B8E2-6C7A94D1F035")]
public class SweepProfilesComponent : FacadeComponentBase
{
    public SweepProfilesComponent()
        : base("Facet Sweep", "Sweep",
            "Sweeps EACH profile independently along the same rail (unlike Sweep1, which morphs multiple sections into one surface). Profiles keep their own offset from the rail - touching or distant both work. Closed profiles can be capped into solids.",
            "Facet", "  Profiles") { }

    public override Guid ComponentGuid => new Guid("4E8B2C67-91D3-4A5F-B8E2-6C7A94D1F035");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("Sweep");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddCurveParameter("Rail", "Rail",
            "The rail basecurve per branch, tree-matched to Profile by path. A single wired rail serves every branch.", GH_ParamAccess.tree);
        pManager.AddCurveParameter("Profile", "Profile",
            "The profile curves (e.g. the Facet Profile output) - EVERY curve in a branch is swept separately along that branch's rail.", GH_ParamAccess.tree);
        pManager.AddBooleanParameter("Cap", "Cap",
            "True: cap the planar openings of each swept result (closed profiles become solids).", GH_ParamAccess.item, true);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Swept", "Swept",
            "The swept breps, one (or more) per profile, structure-matched to Profile; empty branches preserved.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!EnsureLicensed()) return;
        // The trees are read whole in one pass, so only the first iteration produces output and
        // only the first Cap value is used.
        if (DA.Iteration > 0) return;

        GH_Structure<GH_Curve>? rails = null;
        if (!DA.GetDataTree(0, out rails) || rails is null) return;
        GH_Structure<GH_Curve>? profiles = null;
        if (!DA.GetDataTree(1, out profiles) || profiles is null) return;
        bool cap = true;
        DA.GetData(2, ref cap);

        // Without an active document the sweep falls back to 0.001 model units and 1 degree.
        double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        double angleTol = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);

        var result = new GH_Structure<GH_Brep>();
        int failed = 0, noRail = 0, capFailed = 0;

        // Rail lookup per branch - exact path, else the sole wired rail.
        Curve? soleRail = null;
        // Returns the first non-null curve on the matching path. A path that exists but holds no
        // usable curve still falls back to soleRail, which is null unless exactly one rail branch
        // qualified.
        Curve? RailAt(GH_Path path)
        {
            if (rails.PathExists(path))
                foreach (var railGoo in rails.get_Branch(path))
                    if ((railGoo as GH_Curve)?.Value is Curve railCurve) return railCurve;
            return soleRail;
        }

        // Only the first rail of each branch counts towards the sole rail.
        int railCount = 0;
        // Counts rail branches holding at least one curve, keeping the first such curve. For
        // example, {0}:[A,B] gives railCount 1 and soleRail A, while {0}:[A] plus {1}:[C] gives 2
        // and clears soleRail.
        foreach (var b in rails.Branches)
            foreach (var g in b)
            {
                var c = g?.Value;
                if (c is null) continue;
                if (++railCount == 1) soleRail = c;
                break;
            }
        if (railCount != 1) soleRail = null;

        foreach (var path in profiles.Paths)
        {
            // The branch is created before any skip, so profile branches with no curves, or with
            // no rail, still appear as empty output branches.
            result.EnsurePath(path);
            var profList = new List<Curve>();
            foreach (var g in profiles.get_Branch(path))
                if ((g as GH_Curve)?.Value is Curve c) profList.Add(c);
            if (profList.Count == 0) continue;

            var rail = RailAt(path);
            // noRail counts branches, not individual profiles.
            if (rail is null) { noRail++; continue; }

            foreach (var profile in profList)
            {
                Brep[]? breps = null;
                try
                {
                    var sweeper = new SweepOneRail
                    {
                        SweepTolerance = tol,
                        AngleToleranceRadians = angleTol,
                        ClosedSweep = rail.IsClosed,
                        GlobalShapeBlending = false
                    };

                    // A non-linear rail without G1 breaks is swept along a
                    // smooth refit first; the original rail is the retry.
                    Curve flatRail = rail;
                    // Only a curved rail that stays G1-continuous over its whole domain is refit,
                    // as a degree-3 curve within tol. Rails with kinks keep their exact shape.
                    if (!rail.IsLinear(tol)
                        && !rail.GetNextDiscontinuity(Continuity.G1_locus_continuous,
                            rail.Domain.T0, rail.Domain.T1, out _))
                    {
                        var fit = rail.Fit(3, tol, 0.0);
                        if (fit is not null) flatRail = fit;
                    }

                    breps = sweeper.PerformSweep(flatRail, profile);
                    // The original rail is tried again only when a refit actually replaced it.
                    // Otherwise the same call would simply repeat.
                    if ((breps is null || breps.Length == 0) && !ReferenceEquals(flatRail, rail))
                        breps = sweeper.PerformSweep(rail, profile);
                }
                catch { }

                // Fallback sweep when SweepOneRail yields nothing.
                if (breps is null || breps.Length == 0)
                {
                    // The rail's closedness is passed on here just as it is to SweepOneRail.
                    try { breps = Brep.CreateFromSweep(rail, profile, rail.IsClosed, tol); }
                    catch { }
                }

                if (breps is null || breps.Length == 0)
                {
                    failed++;
                    continue;
                }

                foreach (var sb in breps)
                {
                    // Faces are split at kinks sharper than 1 degree before joining, and any
                    // failure is ignored for that brep.
                    try { sb?.Faces.SplitKinkyFaces(RhinoMath.ToRadians(1.0), true); }
                    catch { }
                }

                // JoinBreps may return null, in which case the unjoined sweep results are used as
                // they are.
                foreach (var b in Brep.JoinBreps(breps, tol) ?? breps)
                {
                    if (b is null) continue;
                    Brep b2 = b;
                    // Planar capping is tried first. Only a result that is still open goes on to
                    // BrepSolidRepair, and capFailed counts those that stay open after it. With
                    // Cap false, neither step runs.
                    if (cap && !b.IsSolid)
                    {
                        b2 = b.CapPlanarHoles(tol) ?? b;
                    }
                    if (cap && !b2.IsSolid)
                    {
                        var solid = BrepSolidRepair.TryMakeSolid(b2, tol);
                        if (solid is not null) b2 = solid; else capFailed++;
                    }
                    try { b2.Faces.SplitKinkyFaces(RhinoMath.ToRadians(1.0), true); }
                    catch { }
                    // Orientation is fixed for every result, capped or not, after the final kink
                    // split.
                    BrepSolidRepair.EnsureOutward(b2);
                    result.Append(new GH_Brep(b2), path);
                }
            }
        }

        if (noRail > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{noRail} profile branch(es) found no rail (no matching path and not exactly one rail wired).");
        if (failed > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{failed} profile(s) could not be swept along their rail.");
        if (capFailed > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{capFailed} swept result(s) kept open edges after repair - downstream booleans may fail on them.");

        DA.SetDataTree(0, result);
    }
}
