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
/// Fin Baseplanes: build fin baseplanes along each floor curve. One plane per station
/// (origin on the curve, X outward-horizontal, Y true direction, Z world-up). At
/// kinks Mode 1 inserts two side-oriented planes per outward-bending kink and Mode 2 one
/// averaged bisector plane per kink, plus a CornerLengthFactor so corner fins
/// keep their full length.
/// </summary>
[Guid("2A6D4F83-9B15-4E7C-8D02-C5F1A73B9E46")]
public class FinAverageAngleComponent : FacadeComponentBase
{
    protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("FinAverageAngle");
    // Miter-stretch cap, ~80 deg half-turn: past this the fin factor numbers go silly.
    private const double MaxHalfAngle = 80.0 * Math.PI / 180.0;

    public override Guid ComponentGuid => new("2A6D4F83-9B15-4E7C-8D02-C5F1A73B9E46");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    public FinAverageAngleComponent()
        : base("Fin Baseplanes", "Fin Baseplanes",
               "Fin baseplanes along each floor curve (X outward, Y along the "
               + "true basecurve direction, Z up), with kink handling: Mode 0 "
               + "inserts nothing, Mode 1 inserts TWO planes at each "
               + "OUTWARD-bending kink oriented to either side (a perfect corner "
               + "at 90 deg; inward bends are skipped - the pair would "
               + "self-intersect), Mode 2 inserts one AVERAGED bisector plane per "
               + "kink "
               + "(CornerLengthFactor = the miter stretch, 1 elsewhere). Output is {surface; floor; element} - "
               + "one plane per element branch, indices shifted where corners "
               + "were inserted.",
               "Facet", "  Profiles")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("Floor Curve Parameters", "t",
            "Fin stations as curve parameters, tree {surface; floor} - a list of t values per floor curve.",
            GH_ParamAccess.tree);
        pManager.AddCurveParameter("Floor Curves", "Crv",
            "The floor basecurves, tree-matched to the parameters by path "
            + "{surface; floor} (first curve per branch).", GH_ParamAccess.tree);
        pManager.AddBooleanParameter("FlipDirection", "Flip",
            "Per-surface direction convention, tree {surface} (a single value "
            + "applies to all): true = the floor curve runs against the "
            + "facade's true direction, so tangents are negated to keep Y "
            + "(green) pointing the true way and X (red) outside.",
            GH_ParamAccess.tree);
        pManager.AddIntegerParameter("Mode", "Mode",
            "Kink handling: 0 = None (no insertions), 1 = Corner (two "
            + "side-oriented planes inserted per OUTWARD-bending kink; inward "
            + "bends skipped), 2 = Average angle (one bisector plane per kink + "
            + "CornerLengthFactor).",
            GH_ParamAccess.item, 0);
        pManager.AddIntegerParameter("Axis", "Axis",
            "Station plane orientation: 0 = Normal (Y along the curve tangent at "
            + "each station), 1 = Bisector (Y along the bisector of the "
            + "neighbouring station-to-station segments - centres each fin "
            + "between its neighbours on faceted curves). Corner insertions are "
            + "unaffected.",
            GH_ParamAccess.item, 0);
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddPlaneParameter("Baseplane", "Baseplane",
            "Fin baseplanes at {surface; floor; element}: origin on the curve, "
            + "X outward, Y along the true direction, Z world-up. Corner "
            + "insertions shift the element indices.", GH_ParamAccess.tree);
        pManager.AddNumberParameter("CornerLengthFactor", "CornerLengthFactor",
            "Per element: 1 everywhere except Mode 2's inserted bisector planes, where it is the "
            + "miter stretch (1/cos of half the turn angle) - multiply a "
            + "fin's depth by it so the corner fin reaches where a plain "
            + "offset's corner would land.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!EnsureLicensed()) return;
        // The component reads whole trees and writes whole trees, so only the first iteration does
        // any work. Later iterations would emit duplicate output.
        if (DA.Iteration > 0) return;
        if (!DA.GetDataTree(0, out GH_Structure<GH_Number>? tParams) || tParams == null) return;
        if (!DA.GetDataTree(1, out GH_Structure<GH_Curve>? tCurves) || tCurves == null) return;
        // Per-surface flip convention: either a tree matching the surface paths,
        // or a single value for the lot. Folded to one nullable override per run
        // so the per-branch lookup below stays a one-liner.
        bool? uniformFlip = null;
        DA.GetDataTree(2, out GH_Structure<GH_Boolean>? flipTree);
        int mode = 0;
        DA.GetData(3, ref mode);
        // Out-of-range Mode and Axis values are clamped rather than rejected. A Mode of 5 acts as
        // 2, and a negative Axis acts as 0.
        mode = Math.Max(0, Math.Min(mode, 2));
        int axis = 0;
        DA.GetData(4, ref axis);
        axis = Math.Max(0, Math.Min(axis, 1));
        // A flip tree holding exactly one value applies to every surface, whatever its path.
        // Larger trees are looked up per surface by FlipFor.
        if (flipTree != null && flipTree.DataCount == 1)
            uniformFlip = flipTree.AllData(true).OfType<GH_Boolean>().FirstOrDefault()?.Value;

        var outPlanes = new GH_Structure<GH_Plane>();
        var outFactors = new GH_Structure<GH_Number>();
        int missingCurve = 0, badTangent = 0, inwardKink = 0;

        // Shared per-element emitter: collect (t, plane, factor), order by t,
        // append at path.AppendElement(index).
        void Emit(GH_Path path, List<(double t, Plane pl, double f)> items)
        {
            int j = 0;
            // The sort keeps corner insertions in curve order among the stations, so element
            // indices follow position along the curve. A Mode 1 pair shares one t. OrderBy is
            // stable, so entry stays before exit.
            foreach (var it in items.OrderBy(e => e.t))
            {
                // Element indices restart at 0 on every branch. A station dropped for a bad
                // tangent leaves no gap in the numbering.
                var elem = path.AppendElement(j++);
                outPlanes.EnsurePath(elem);
                outPlanes.Append(new GH_Plane(it.pl), elem);
                outFactors.EnsurePath(elem);
                outFactors.Append(new GH_Number(it.f), elem);
            }
        }

        foreach (GH_Path path in tParams.Paths)
        {
            // Only the first non-null curve in the matching branch is used. Extra curves in that
            // branch are ignored.
            var first = tCurves.PathExists(path) ? tCurves.get_Branch(path) : null;
            Curve? curve = first?.OfType<GH_Curve>().Select(g => g.Value).FirstOrDefault(c => c != null);
            if (curve == null) { missingCurve++; continue; }
            bool flip = FlipFor(path, flipTree, uniformFlip);
            var items = new List<(double t, Plane pl, double f)>();

            // One plane per station, in ascending parameter order.
            List<double> ts = tParams.get_Branch(path).OfType<GH_Number>().Select(n => n.Value)
                .OrderBy(v => v).ToList();
            List<Point3d> pts = ts.Select(t => curve.PointAt(t)).ToList();
            for (int i = 0; i < ts.Count; i++)
            {
                var y = Vector3d.Unset;
                // The bisector axis is only tried when Axis is 1. If it fails, or Axis is 0, the
                // station falls back to the curve tangent. A station is dropped only when both
                // fail.
                bool ok = axis == 1 && TryBisectorY(pts, i, flip, out y)
                          || TryTangent(curve, ts[i], flip, CurveEvaluationSide.Default, out y);
                if (!ok) { badTangent++; continue; }
                items.Add((ts[i], PlaneFrom(pts[i], y), 1.0));
            }

            if (mode != 0)
            {
                foreach (double kinkT in KinkParameters(curve))
                {
                    // Incoming and outgoing headings either side of the kink.
                    bool haveEntry = TryTangent(curve, kinkT, flip, CurveEvaluationSide.Below, out Vector3d entry);
                    bool haveExit = TryTangent(curve, kinkT, flip, CurveEvaluationSide.Above, out Vector3d exit);
                    if (!haveEntry || !haveExit) { badTangent++; continue; }
                    Point3d pt = curve.PointAt(kinkT);
                    if (mode == 2)  // one bisector plane + the miter stretch
                    {
                        var sum = entry + exit;
                        // Entry and exit pointing opposite ways (a 180 deg reversal) sum to zero
                        // and cannot be unitized, so that kink is skipped and counted as a bad
                        // tangent.
                        if (!sum.Unitize()) { badTangent++; continue; }
                        double halfTurn = Vector3d.VectorAngle(entry, exit) * 0.5;
                        // Cosine of the clamped half-turn, so the factor never passes 1/cos 80 deg
                        // (about 5.76). Example: a 90 deg turn gives a 45 deg half-turn and a
                        // factor of 1/cos 45 deg, about 1.414.
                        double factor = 1.0 / Math.Cos(Math.Min(halfTurn, MaxHalfAngle));
                        items.Add((kinkT, PlaneFrom(pt, sum), factor));
                    }
                    else   // Mode 1: two corner planes, one per side - only on an
                    {      // outward-bending kink; on an inward bend the pair would
                           // self-intersect.
                        bool outward = (flip ? -1.0 : 1.0) * Vector3d.CrossProduct(entry, exit).Z > RhinoMath.ZeroTolerance;
                        if (!outward) { inwardKink++; continue; }
                        items.Add((kinkT, PlaneFrom(pt, entry), 1.0));
                        items.Add((kinkT, PlaneFrom(pt, exit), 1.0));
                    }
                }
            }
            Emit(path, items);
        }

        if (missingCurve > 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"{missingCurve} parameter branch(es) found no floor curve at their path - skipped.");
        if (badTangent > 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"{badTangent} station(s)/kink(s) had a degenerate (vertical or zero) tangent - skipped.");
        if (inwardKink > 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                $"{inwardKink} inward-bending kink(s) got no corner pair - the fins would self-intersect there.");

        DA.SetDataTree(0, outPlanes);
        DA.SetDataTree(1, outFactors);
    }

    // Parameters of the curve's interior G1 discontinuities (the ends excluded).
    private static IEnumerable<double> KinkParameters(Curve curve)
    {
        double start = curve.Domain.T0;
        // Each search starts at the previous kink. This relies on GetNextDiscontinuity returning a
        // parameter strictly past start, or the loop would not advance.
        while (curve.GetNextDiscontinuity(Continuity.G1_locus_continuous, start, curve.Domain.T1, out double kink))
        {
            // Discontinuities within ZeroTolerance of either end are excluded. This keeps the
            // curve's own start and end out of the corner handling.
            if (kink > curve.Domain.T0 + RhinoMath.ZeroTolerance && kink < curve.Domain.T1 - RhinoMath.ZeroTolerance)
                yield return kink;
            start = kink;
        }
    }

    // Horizontal unit tangent of the curve at t (Z zeroed), reversed when flip is set.
    // Side=Above/Below give the outgoing/incoming heading at a kink.
    private static bool TryTangent(Curve curve, double t, bool flip, CurveEvaluationSide side, out Vector3d y)
    {
        y = Vector3d.Unset;
        // DerivativeAt returns the point at index 0 and the first derivative at index 1. The side
        // argument picks the one-sided limit needed at a kink.
        Vector3d[] derivative = curve.DerivativeAt(t, 1, side);
        if (derivative == null || derivative.Length < 2) return false;
        // Only the horizontal part of the tangent is used, so Z stays world-up on sloped curves. A
        // purely vertical tangent unitizes to nothing and is rejected.
        y = new Vector3d(derivative[1].X, derivative[1].Y, 0);
        if (!y.Unitize()) return false;   // vertical or zero tangent - no direction
        if (flip) y.Reverse();           // reversed along: the true direction is -T too
        return true;
    }

    // Bisector-axis Y: the horizontal unit bisector of the segments to the neighbouring
    // stations (only the one segment at the ends); false when both are degenerate.
    private static bool TryBisectorY(List<Point3d> pts, int i, bool flip, out Vector3d y)
    {
        y = Vector3d.Unset;
        Vector3d a = Vector3d.Zero, b = Vector3d.Zero;
        bool hasA = false, hasB = false;
        if (i > 0)
        {
            a = pts[i] - pts[i - 1]; a.Z = 0;
            hasA = a.Unitize();
        }
        if (i < pts.Count - 1)
        {
            b = pts[i + 1] - pts[i]; b.Z = 0;
            hasB = b.Unitize();
        }
        // Both unit segments count equally, however far apart the neighbours are. A straight
        // back-track between neighbours cancels to zero and fails at the Unitize below.
        if (hasA && hasB) y = a + b;
        else if (hasA) y = a;
        else if (hasB) y = b;
        else return false;
        if (!y.Unitize()) return false;
        if (flip) y.Reverse();
        return true;
    }

    private static Plane PlaneFrom(Point3d origin, Vector3d y)
    {
        // X is Y crossed with world Z, which is horizontal and to the right of Y when viewed from
        // above. For Y = (0,1,0) this gives X = (1,0,0).
        var x = Vector3d.CrossProduct(y, Vector3d.ZAxis);  // X = Y x Z = (yy, -yx, 0)
        x.Unitize();
        return new Plane(origin, x, y);
    }

    // Per-surface flip value for this branch {surface; floor}: a uniform single
    // value overrides everything; otherwise first matching {surface} entry wins.
    private static bool FlipFor(GH_Path path, GH_Structure<GH_Boolean>? flips, bool? uniformFlip)
    {
        if (uniformFlip != null) return uniformFlip.Value;
        // With no flip data, or an empty path, the default is not flipped.
        if (flips == null || path.Indices.Length == 0) return false;
        var surfacePath = new GH_Path(path.Indices[0]);
        if (!flips.PathExists(surfacePath)) return false;
        // Non-boolean or null entries are skipped, and the first boolean found decides the flip.
        foreach (object item in flips.get_Branch(surfacePath))
            if (item is GH_Boolean b) return b.Value;
        return false;
    }
}
