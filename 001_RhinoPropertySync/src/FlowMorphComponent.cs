/*
 * Morphs panel geometry laid out along straight source lines onto bent plan targets while keeping
 * Z, across whole data trees. SolveInstance pairs every geometry branch with a source line and a
 * target by longest path prefix (BuildLookup and Resolve). It shares one MorphContext per distinct
 * source-target pair and records each panel's span along the source line in that context. A
 * second, parallel pass builds each context's plan lookup table, fit mapping and kink positions
 * from all recorded spans. A third, parallel pass morphs every panel against its finished context.
 * Results are written back in input order, and problems are gathered as warnings.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    [Guid("C8F31A76-5E29-4B84-A0D6-93B7E2C45F18")]
    public class FlowMorphComponent : FacadeComponentBase
    {
        public FlowMorphComponent()
            : base("Flow Morph", "FlowMorph",
                   "Morphs 3D panels drawn against a straight source line onto a bent VERTICAL target (plan curve or vertical surface) - the fast, bounded-complexity Sporph replacement: the panel is knot-densified only where the target actually turns (kinks get sharp creases), then morphed by moving its existing control points through the analytic vertical flow map. Fit modes match the flow engine; Z is preserved.",
                   "Facet", "  Profiles")
        {
        }

        public override Guid ComponentGuid => new Guid("C8F31A76-5E29-4B84-A0D6-93B7E2C45F18");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => FacetComponentIcons.Get("FlowMorph");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Source", "Source",
                "The straight reference line(s) the panels were built against (start = origin, direction = along). " +
                "TREE-matched to Geometry by longest path prefix: exact path, then {surface; floor}, then {surface}; a sole " +
                "wired line serves everything.", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Target", "Target",
                "The bent target(s): plan curves OR vertical (poly)surfaces whose plan paths are extracted automatically. " +
                "Tree-matched like Source.", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Geometry", "Geometry",
                "The 3D panels to morph (breps, meshes, extrusions), any tree. Output mirrors this structure.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Fit", "Fit",
                "Fit mode: 0 = Rigid-Start (1:1 from the target start), 1 = Stretch (layout spans the whole target), " +
                "2 = Rigid-Gaps (panels true size, gaps absorb the difference).", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Resolution", "Resolution",
                "Degrees of target turning per inserted knot span (smaller = smoother = heavier). Bounds the output complexity. " +
                "Mesh inputs morph vertex-wise as-is - mesh complex geometry yourself at the resolution you want and feed it in.", GH_ParamAccess.item, 2.0);
            // Fit and Resolution are optional and fall back to 1 (Stretch) and 2 degrees.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Morphed", "Morphed",
                "The morphed panels, same tree structure as Geometry (nulls where a panel could not be processed).",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // All three trees are processed whole on the first iteration; later iterations return,
            // so the output tree is set only once.
            if (DA.Iteration > 0) return;

            GH_Structure<GH_Curve> sourceTree = null;
            GH_Structure<IGH_GeometricGoo> targetTree = null;
            GH_Structure<IGH_GeometricGoo> geometryTree = null;
            int fitValue = 1;
            double resolutionDegrees = 2.0;
            // If any of the three trees cannot be read, the solve ends without output.
            if (!DA.GetDataTree(0, out sourceTree) || sourceTree == null) return;
            if (!DA.GetDataTree(1, out targetTree) || targetTree == null) return;
            if (!DA.GetDataTree(2, out geometryTree) || geometryTree == null) return;
            DA.GetData(3, ref fitValue);
            DA.GetData(4, ref resolutionDegrees);

            // Without an active document, 0.001 is used as the tolerance.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // Values 0 and below select RigidStart, 1 selects Stretch, and 2 or more selects
            // RigidGaps.
            FlowFitMode fit = fitValue <= 0 ? FlowFitMode.RigidStart
                            : (fitValue == 1 ? FlowFitMode.Stretch : FlowFitMode.RigidGaps);
            // The resolution is clamped to 0.1-45 degrees before conversion. The default 2 becomes
            // about 0.0349 radians, and an input of 90 is treated as 45.
            double radiansPerSpan = RhinoMath.ToRadians(Math.Max(0.1, Math.Min(45.0, resolutionDegrees)));

            // A set, so a context error hit by many branches is reported once.
            var missing = new HashSet<string>();
            var sources = BuildLookup(sourceTree, out GH_Curve soleSource, out string soleSourceKey);
            var targets = BuildLookup(targetTree, out IGH_GeometricGoo soleTarget, out string soleTargetKey);

            // The key joins the matched source and target branch keys. Branches that resolve to
            // the same pair share one context, and their spans go into one Occupied list.
            var contexts = new Dictionary<string, MorphContext>(); // shared by the geometry in one source|target cell
            var outPaths = new List<GH_Path>();
            // Resolve every job (item + context) serially, collecting the per-item work into a list so it can
            // run in parallel below.
            var jobGeometry = new List<GeometryBase>();
            var jobContexts = new List<MorphContext>();
            // Pass 1 runs serially: it resolves source and target per branch, creates contexts and
            // records occupied spans.
            foreach (var path in geometryTree.Paths)
            {
                // Matching tries the exact branch, then shorter prefixes, then the sole item. The
                // returned key names the branch that matched.
                GH_Curve sourceCell = Resolve(sources, soleSource, soleSourceKey, path.Indices, out string sourceKey);
                Curve sourceLine = sourceCell?.Value;
                IGH_GeometricGoo targetGoo = Resolve(targets, soleTarget, soleTargetKey, path.Indices, out string targetKey);

                MorphContext context = null;
                // A missing match is only reported when the branch actually holds geometry. Its
                // items still get job slots with a null context, so they output null.
                if (sourceLine == null || targetGoo == null)
                {
                    bool anyGeometry = false;
                    foreach (object item in geometryTree.get_Branch(path))
                        if (item is IGH_GeometricGoo) { anyGeometry = true; break; }
                    if (anyGeometry)
                        missing.Add(sourceLine == null
                            ? $"No Source line matched branch {path} (exact path / prefix / sole item)."
                            : $"No Target matched branch {path} (exact path / prefix / sole item).");
                }
                else
                {
                    string cellKey = sourceKey + "|" + targetKey;
                    if (!contexts.TryGetValue(cellKey, out context))
                        contexts[cellKey] = context = BuildContext(sourceLine, targetGoo, tolerance);
                    if (context.Error != null) { missing.Add(context.Error); context = null; }
                }

                // morph every geometry item found DIRECTLY on this branch, preserving it
                foreach (object item in geometryTree.get_Branch(path))
                {
                    // Every item, geometric or not, takes a job slot. This keeps jobGeometry,
                    // jobContexts and outPaths aligned index by index; non-geometric items produce
                    // null.
                    var goo = item as IGH_GeometricGoo;
                    GeometryBase geometry = goo != null ? GH_Convert.ToGeometryBase(goo) : null;
                    outPaths.Add(path);
                    jobGeometry.Add(geometry);
                    jobContexts.Add(context);

                    // Register this panel's span along the source line as occupied in its context.
                    if (geometry != null && context != null)
                    {
                        var bboxOccupy = geometry.GetBoundingBox(false);
                        if (bboxOccupy.IsValid)
                        {
                            double minOccupy = double.MaxValue, maxOccupy = double.MinValue;
                            foreach (var corner in bboxOccupy.GetCorners())
                            {
                                // Corners are projected onto the unit Along direction from Origin,
                                // giving distances along the source line. With origin (0,0,0),
                                // Along = X and a panel spanning x 2 to 5, the recorded interval
                                // is [2,5].
                                double planParamOccupy = (corner - context.Origin) * context.Along;
                                if (planParamOccupy < minOccupy) minOccupy = planParamOccupy;
                                if (planParamOccupy > maxOccupy) maxOccupy = planParamOccupy;
                            }
                            // A panel with no extent along the line, for example one perpendicular
                            // to it, records no span.
                            if (maxOccupy > minOccupy) context.Occupied.Add(new Interval(minOccupy, maxOccupy));
                        }
                    }
                }
            }

            // PASS 2 (independent, so parallel): build each unique context once: the plan lookup table, the
            // flow mapping and the kink positions as source parameters. The occupied lists are fully populated
            // by the first pass.
            Parallel.ForEach(contexts.Values, context =>
            {
                // Contexts that already failed in BuildContext are skipped. Each context is
                // handled by only one worker, so writing its fields needs no locking.
                if (context.Error != null) return;
                try
                {
                    context.Lut = FlowMorphLut.Build(context.Plan);
                    context.PlanLength = context.Lut.Length;
                    // The plan length is taken from the lookup table; a plan shorter than
                    // tolerance marks the context as failed.
                    if (context.PlanLength < tolerance) { context.Error = "A matched Target plan path is degenerate."; return; }
                    // The mapping uses every span recorded in pass 1, which is why this pass must
                    // wait until pass 1 has finished.
                    FlowEngine.BuildMapping(fit, context.Occupied, context.SourceLength, context.PlanLength, out context.Src, out context.Dst);
                    context.KinkS = new List<double>();
                    // Each kink is converted from a plan curve parameter to arc length through the
                    // lookup table, then through the inverse mapping to a source-line position
                    // stored in KinkS.
                    foreach (double kinkParam in FlowEngine.TargetKinkParams(context.Plan))
                    {
                        double kinkArc = context.Lut.ArcAtParam(kinkParam);
                        context.KinkS.Add(FlowEngine.EvalMappingInverse(context.Src, context.Dst, kinkArc));
                    }
                }
                catch (Exception ex) { context.Error = "Context setup failed: " + ex.Message; }
            });
            // Errors are moved into the warning set after the parallel loop because HashSet is not
            // safe for concurrent writes.
            foreach (var context in contexts.Values)
                if (context.Error != null) missing.Add(context.Error);

            // PASS 3 (independent, so parallel): morph each panel against its (now immutable) context.
            var results = new GeometryBase[jobGeometry.Count];
            var notes = new string[jobGeometry.Count];
            var diagnostics = new string[jobGeometry.Count];
            Parallel.For(0, jobGeometry.Count, i =>
            {
                MorphContext context = jobContexts[i];
                // Jobs without geometry, without a context, or whose context never got a mapping
                // are left null.
                if (jobGeometry[i] == null || context == null || context.Src == null) return;
                try
                {
                    // Each job gets its own copy of the plan curve, so parallel morphs never share
                    // one curve instance.
                    var planCopy = context.Plan.DuplicateCurve();
                    results[i] = FlowMorphEngine.Morph(
                        jobGeometry[i], context.Origin, context.Along, context.Normal,
                        planCopy, context.Src, context.Dst, context.KinkS, radiansPerSpan, tolerance,
                        false, context.Lut, out notes[i], out diagnostics[i]);
                }
                catch (Exception ex) { notes[i] = "Morph failed: " + ex.Message; }
            });

            var outTree = new GH_Structure<IGH_GeometricGoo>();
            // All input paths are created first, so empty branches survive and branch order
            // follows the input.
            foreach (var path in geometryTree.Paths) outTree.EnsurePath(path);
            for (int i = 0; i < results.Length; i++)
            {
                // Results are appended in job order, matching each branch's item order; failed
                // jobs add a null item.
                outTree.Append(results[i] != null ? GH_Convert.ToGeometricGoo(results[i]) : null, outPaths[i]);
                if (notes[i] != null) missing.Add(notes[i]);
            }

            // Warnings are raised once at the end, after all parallel work is done.
            foreach (string message in missing)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            DA.SetDataTree(0, outTree);
        }

        // One in-memory cell per source|target pairing - shared by every geometry item resolving to it.
        private sealed class MorphContext
        {
            /// <summary>
            /// Start point of the source line; all panel positions are measured from here.
            /// </summary>
            public Point3d Origin;
            /// <summary>
            /// Unit direction from the source start to its end.
            /// </summary>
            public Vector3d Along;
            /// <summary>
            /// Horizontal unit vector perpendicular to Along, from Along × Z.
            /// </summary>
            public Vector3d Normal;
            /// <summary>
            /// Straight distance from the source start to its end, not the curve's own length.
            /// </summary>
            public double SourceLength;
            /// <summary>
            /// Target path flattened to the world XY plane.
            /// </summary>
            public Curve Plan;
            public double PlanLength;
            /// <summary>
            /// Mapping arrays produced by FlowEngine.BuildMapping; null until pass 2 succeeds.
            /// </summary>
            public double[] Src;
            public double[] Dst;
            public List<double> KinkS;               // kink positions as SOURCE-line params (split points)
            public FlowMorphLut Lut;
            /// <summary>
            /// Filled only in pass 1 and read in pass 2.
            /// </summary>
            public readonly List<Interval> Occupied = new List<Interval>();   // occupied span params
            public string Error;
        }

        // Maps each branch path to its first matching item; the sole item is set only when exactly one exists.
        private static Dictionary<string, T> BuildLookup<T>(GH_Structure<T> tree, out T sole, out string soleKey)
            where T : class, IGH_Goo
        {
            // Keys are the branch paths as text. Only the first matching item of a branch is
            // stored, and count counts branches, not items.
            var map = new Dictionary<string, T>();
            sole = null; soleKey = null;
            int count = 0;
            if (tree == null) return map;
            foreach (var path in tree.Paths)
                foreach (object item in tree.get_Branch(path))
                    if (item is T cell)
                    {
                        string key = path.ToString();
                        map[key] = cell;
                        if (++count == 1) { sole = cell; soleKey = key; }
                        break;   // one cell per branch
                    }
            // The sole item survives only when exactly one branch held a match, so it can serve as
            // a fallback for every path.
            if (count != 1) { sole = null; soleKey = null; }
            return map;
        }

        private static TGoo Resolve<TGoo>(Dictionary<string, TGoo> map, TGoo sole, string soleKey, int[] indices, out string key)
            where TGoo : class
        {
            // For path {2;5;1} the candidates are "{2;5;1}", "{2;5}" and "{2}", in that order.
            // These must match the text form used by BuildLookup's path keys.
            for (int take = indices.Length; take >= 1; take--)
            {
                string candidate = "{" + string.Join(";", indices.Take(take)) + "}";
                if (map.TryGetValue(candidate, out TGoo found)) { key = candidate; return found; }
            }
            // The sole item is used only when no prefix matched.
            if (sole != null) { key = soleKey; return sole; }
            key = null;
            return null;
        }

        private static MorphContext BuildContext(Curve source, IGH_GeometricGoo targetGoo, double tolerance)
        {
            var context = new MorphContext();
            context.Origin = source.PointAtStart;
            // Only the chord from start to end is used, so a curved source is treated as a
            // straight line.
            var sourceLine = source.PointAtEnd - context.Origin;
            context.SourceLength = sourceLine.Length;
            // The line is rejected when it is shorter than tolerance or cannot be unitized.
            if (context.SourceLength < tolerance || !sourceLine.Unitize())
            { context.Error = "A matched Source line is degenerate."; return context; }
            context.Along = sourceLine;
            // For a vertical line the cross product with Z is zero and cannot be unitized, so the
            // context is marked failed.
            var normal = Vector3d.CrossProduct(sourceLine, Vector3d.ZAxis);
            if (!normal.Unitize())
            { context.Error = "A matched Source line is vertical; a roughly horizontal reference is needed."; return context; }
            context.Normal = normal;

            // the target goo is either a plan curve or a vertical (poly)surface - accept both directly
            Curve plan = null;
            // Curve conversion is tried first; any curve found is flattened onto the world XY
            // plane.
            if (GH_Convert.ToCurve(targetGoo, ref plan, GH_Conversion.Both) && plan != null)
            {
                context.Plan = Curve.ProjectToPlane(plan, Plane.WorldXY);
            }
            else
            {
                Brep surface = null;
                // Otherwise the target is converted to a brep, and WindowFrameEngine.PlanPath
                // supplies the plan path.
                if (GH_Convert.ToBrep(targetGoo, ref surface, GH_Conversion.Both) && surface != null)
                    context.Plan = WindowFrameEngine.PlanPath(surface, tolerance, out string _);
            }
            // A null plan or one with an invalid bounding box leaves Error set. SolveInstance then
            // reports it and gives this pair's panels no context.
            if (context.Plan == null || !context.Plan.GetBoundingBox(false).IsValid)
                context.Error = "A matched Target could not be resolved into a plan path (wire a plan curve or a vertical surface).";
            return context;
        }
    }
}
