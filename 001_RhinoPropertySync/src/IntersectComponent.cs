/*
 * Intersects every solid in each X branch with every solid in the Y branch at the same path, and
 * handles the whole trees in one pass. On the main thread, SolveInstance creates a Job for each
 * pair whose bounding boxes overlap and gives that job its own duplicated breps. BooleanJob then
 * runs on all jobs in parallel. Each job writes only its own Result and Log fields. Results and
 * log lines are then appended in job order onto X's paths, so the output mirrors X branch for
 * branch. BooleanJob repairs open inputs, runs the boolean and checks the result with
 * ResultPlausible, falling back to an IsBrepInside containment test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    [Guid("A3F6C2E1-7B48-4D9A-9E15-2C6B8D4F0A73")]
    public class IntersectComponent : FacadeComponentBase
    {
        public IntersectComponent()
          : base("Intersect 3D", "Intersect3D",
                "Solid intersection of every X against every Y within each branch " +
                "(cartesian) that PRESERVES the tree structure: every X branch is " +
                "present in the output, empty when nothing intersects. Disjoint " +
                "pairs are skipped by a bounding-box test; a brep fully inside the " +
                "other is returned as the intersection.",
                "Facet", "  Solids")
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("A3F6C2E1-7B48-4D9A-9E15-2C6B8D4F0A73"); }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.hidden; }
        }

        protected override Bitmap Icon
        {
            get { return FacetComponentIcons.Get("Intersect"); }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Only X's paths are enumerated, so a Y branch whose path is absent from X never
            // produces output.
            pManager.AddBrepParameter("X", "X", "First solids, tree-structured. The output mirrors THIS tree's branches one to one.", GH_ParamAccess.tree);
            pManager.AddBrepParameter("Y", "Y", "Second solids, tree-matched to X by path.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Tolerance", "Tolerance", "Boolean tolerance. 0 or unwired: the document's absolute tolerance.", GH_ParamAccess.item, 0.0);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Result", "Result", "Intersection solids per pair, on X's paths - empty branches retained.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Log", "Log", "DIAGNOSTIC: one line per pair - solidity, orientation, naked edges, boolean outcome, plausibility verdict and containment probes - on X's paths.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed())
            {
                return;
            }

            // The whole trees are handled in the first iteration.
            if (DA.Iteration > 0)
            {
                return;
            }

            GH_Structure<GH_Brep> xTree = null;
            GH_Structure<GH_Brep> yTree = null;
            // A missing X tree stops the solve. Y may be missing, in which case every X branch
            // comes out empty.
            if (!DA.GetDataTree(0, out xTree) || xTree == null)
            {
                return;
            }
            DA.GetDataTree(1, out yTree);

            double tolerance = 0.0;
            DA.GetData(2, ref tolerance);
            // Negative values are also replaced, so only a positive tolerance is used as given.
            if (tolerance <= 0.0)
            {
                // 0.001 applies only when there is no active document.
                tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            }

            var resultTree = new GH_Structure<GH_Brep>();

            // Collect every pair up front on the main thread; each pair gets its
            // own duplicates, handed to exactly one work item.
            var jobs = new List<Job>();
            int skipped = 0;
            for (int b = 0; b < xTree.PathCount; b++)
            {
                GH_Path path = xTree.Paths[b];
                // The path is created before any continue below, so an X branch with nothing to
                // intersect still appears as an empty branch.
                resultTree.EnsurePath(path);

                var aList = new List<Brep>();
                foreach (GH_Brep g in xTree.Branches[b])
                {
                    // Null items are kept in the list and skipped in the pair loop.
                    aList.Add(g?.Value);
                }

                var bList = new List<Brep>();
                if (yTree != null && yTree.PathExists(path))
                {
                    foreach (object item in yTree.get_Branch(path))
                    {
                        // Items that are not GH_Brep become null and are skipped like missing
                        // breps.
                        bList.Add(((item as GH_Brep)?.Value));
                    }
                }

                if (aList.Count == 0 || bList.Count == 0)
                {
                    // Empty branch structure preserved; nothing to boolean.
                    continue;
                }

                // Counts only the pairs that become jobs in this branch. With 2 X items, 3 Y items
                // and one disjoint pair, the log is numbered #0 to #4 and skips no number.
                int itemIndex = 0;
                for (int i = 0; i < aList.Count; i++)
                {
                    Brep a = aList[i];
                    if (a == null)
                    {
                        continue;
                    }

                    BoundingBox aBox = a.GetBoundingBox(false);
                    // Only A's box is widened, so boxes up to one tolerance apart still count as
                    // overlapping.
                    aBox.Inflate(tolerance);

                    for (int j = 0; j < bList.Count; j++)
                    {
                        Brep bSolid = bList[j];
                        if (bSolid == null)
                        {
                            continue;
                        }

                        BoundingBox bBox = bSolid.GetBoundingBox(false);
                        // A disjoint pair gives an invalid intersection box and is counted for the
                        // remark instead of becoming a job.
                        if (!BoundingBox.Intersection(aBox, bBox).IsValid)
                        {
                            skipped++;
                            continue;
                        }

                        // Each job gets its own duplicates, so the parallel work never touches the
                        // input trees' breps.
                        jobs.Add(new Job
                        {
                            PathIndex = b,
                            ItemIndex = itemIndex++,
                            A = a.DuplicateBrep(),
                            B = bSolid.DuplicateBrep()
                        });
                    }
                }
            }

            // A stray exception in one pair is caught inside BooleanJob and
            // becomes that pair's diagnostic.
            Parallel.ForEach(jobs, job => BooleanJob(job, tolerance));

            // Ordered assembly on the calling thread: every X branch stays
            // present, results and log entries follow job order.
            var logTree = new GH_Structure<GH_String>();
            // Pre-creating every path keeps branches with no jobs present in the log output.
            foreach (GH_Path path in xTree.Paths)
            {
                logTree.EnsurePath(path);
            }

            foreach (Job job in jobs)
            {
                // PathIndex maps the job back to its X path, so output lands on X's structure.
                GH_Path path = xTree.Paths[job.PathIndex];

                if (job.Log != null)
                {
                    logTree.Append(new GH_String(job.Log), path);
                }

                if (job.Result != null)
                {
                    foreach (Brep r in job.Result)
                    {
                        if (r == null)
                        {
                            continue;
                        }
                        // Orient the result outward like the operands.
                        BrepSolidRepair.EnsureOutward(r);
                        resultTree.Append(new GH_Brep(r), path);
                    }
                }
            }

            if (skipped > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{skipped} pair(s) skipped - bounding boxes don't overlap.");
            }

            DA.SetDataTree(0, resultTree);
            DA.SetDataTree(1, logTree);
        }

        /// <summary>
        /// Holds one pair's inputs and, once BooleanJob has run, its output. Result stays null when
        /// nothing is produced.
        /// </summary>
        private sealed class Job
        {
            public int PathIndex;
            public int ItemIndex;
            public Brep A;
            public Brep B;
            public Brep[] Result;
            public string Log;
        }

        // Runs one pair and stores its result and log line on the job.
        private static void BooleanJob(Job job, double tolerance)
        {
            var log = new System.Text.StringBuilder();
            try
            {
                Brep a = job.A;
                Brep bSolid = job.B;
                // Every log line starts with the per-branch job number, then a summary of each
                // operand.
                log.Append($"#{job.ItemIndex} ");
                log.Append($"A[solid={a.IsSolid} orient={a.SolidOrientation} faces={a.Faces.Count}");
                if (!a.IsSolid) { log.Append($" naked={CountNakedEdges(a)}"); }
                log.Append("] ");
                log.Append($"B[solid={bSolid.IsSolid} orient={bSolid.SolidOrientation} faces={bSolid.Faces.Count}");
                if (!bSolid.IsSolid) { log.Append($" naked={CountNakedEdges(bSolid)}"); }
                log.Append("] ");

                // Repair open (non-solid) inputs before the boolean: cap planar
                // holes first, otherwise try a solid repair.
                if (!a.IsSolid)
                {
                    // CapPlanarHoles can succeed yet still leave an open brep, so the result is
                    // kept only if it is solid. Otherwise TryMakeSolid is tried. If both fail, the
                    // open brep goes on to the boolean.
                    Brep capped = a.CapPlanarHoles(tolerance);
                    if (capped != null && capped.IsSolid) { a = capped; log.Append("cappedA "); }
                    else
                    {
                        Brep repaired = BrepSolidRepair.TryMakeSolid(a, tolerance);
                        if (repaired != null) { a = repaired; log.Append("repairedA "); }
                        else { log.Append("capA-failed "); }
                    }
                }
                if (!bSolid.IsSolid)
                {
                    Brep capped = bSolid.CapPlanarHoles(tolerance);
                    if (capped != null && capped.IsSolid) { bSolid = capped; log.Append("cappedB "); }
                    else
                    {
                        Brep repaired = BrepSolidRepair.TryMakeSolid(bSolid, tolerance);
                        if (repaired != null) { bSolid = repaired; log.Append("repairedB "); }
                        else { log.Append("capB-failed "); }
                    }
                }
                // A true return is logged as a flip. Both operands are oriented before the
                // boolean.
                if (BrepSolidRepair.EnsureOutward(a)) { log.Append("flippedA "); }
                if (BrepSolidRepair.EnsureOutward(bSolid)) { log.Append("flippedB "); }

                // A null or empty result, or one that ResultPlausible rejects, drops through to
                // the containment fallback.
                Brep[] res = Brep.CreateBooleanIntersection(new[] { a }, new[] { bSolid }, tolerance);
                log.Append(res == null ? "bool=null " : $"bool={res.Length} ");

                // A result reaching beyond the overlap of the inputs is rejected
                // and the fallback is tried instead.
                if (res != null && res.Length > 0)
                {
                    bool plausible = ResultPlausible(res, a, bSolid, tolerance);
                    log.Append(plausible ? "plausible " : "REJECTED(bbox-exceeds-overlap) ");
                    if (plausible)
                    {
                        job.Result = res;
                        log.Append($"-> {res.Length} brep(s)");
                        job.Log = log.ToString();
                        return;
                    }
                }

                // Fallback (when the boolean fails or is implausible): if one
                // solid lies entirely inside the other, return that inner solid
                // directly. Only valid when both inputs are true solids.
                if (a.IsSolid && bSolid.IsSolid)
                {
                    // A is tested first, so if each solid is judged inside the other, A is
                    // returned.
                    if (IsBrepInside(a, bSolid, tolerance, log, "AinB")) { job.Result = new[] { a }; }
                    else if (IsBrepInside(bSolid, a, tolerance, log, "BinA")) { job.Result = new[] { bSolid }; }
                }
                else
                {
                    log.Append("fallback-skipped(not-solid) ");
                }
                log.Append(job.Result != null ? $"-> {job.Result.Length} brep(s)" : "-> EMPTY");
            }
            catch (Exception ex)
            {
                // An exception leaves Result null, so the pair contributes only this log line.
                log.Append($"EXCEPTION: {ex.Message} -> EMPTY");
            }
            job.Log = log.ToString();
        }

        /// <summary>
        /// Counts edges used by exactly one face. Only open operands are logged with this count.
        /// </summary>
        private static int CountNakedEdges(Brep brep)
        {
            int n = 0;
            foreach (BrepEdge edge in brep.Edges)
            {
                if (edge.Valence == EdgeAdjacency.Naked) { n++; }
            }
            return n;
        }

        /// <summary>
        /// Uses accurate boxes. For example, A spans x 0..10 and B spans x 5..15, so the limit is
        /// 5..10, widened to 4.99..10.01 at tolerance 0.001. A result spanning 4..10 is rejected.
        /// </summary>
        private static bool ResultPlausible(Brep[] result, Brep a, Brep b, double tolerance)
        {
            // Every result's bounding box must lie inside the overlap of the
            // inputs' bounding boxes, widened by ten tolerances.
            BoundingBox limit = BoundingBox.Intersection(a.GetBoundingBox(true), b.GetBoundingBox(true));
            // Accurately disjoint inputs make any result implausible.
            if (!limit.IsValid) { return false; }
            limit.Inflate(tolerance * 10);
            foreach (Brep r in result)
            {
                // Null entries are skipped, so an array of only nulls passes.
                if (r == null) { continue; }
                BoundingBox rb = r.GetBoundingBox(true);
                if (!limit.Contains(rb.Min) || !limit.Contains(rb.Max)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Decides containment in steps. First a quick box check, then interior probe points, and
        /// finally single-point tests when no probe is verified. Each step appends a labelled note
        /// when a log is given.
        /// </summary>
        private static bool IsBrepInside(Brep inner, Brep outer, double tolerance, System.Text.StringBuilder log = null, string label = null)
        {
            BoundingBox innerBox = inner.GetBoundingBox(true);
            BoundingBox outerBox = outer.GetBoundingBox(true);
            // The outer box is widened by one tolerance so that touching boundaries still pass the
            // box check.
            outerBox.Inflate(tolerance);
            if (!(outerBox.Contains(innerBox.Min) && outerBox.Contains(innerBox.Max)))
            {
                if (log != null) { log.Append($"{label}:bbox-out "); }
                return false;
            }

            // Prefer a probe point verified to be inside within tolerance:
            // the box centre first, then the vertex average.
            var probes = new List<Point3d> { innerBox.Center };
            if (inner.Vertices.Count > 0)
            {
                Point3d sum = Point3d.Origin;
                foreach (BrepVertex vertex in inner.Vertices)
                {
                    sum += vertex.Location;
                }
                // The vertex average is a second candidate when the box centre falls outside a
                // non-convex inner solid.
                probes.Add(sum / inner.Vertices.Count);
            }

            foreach (Point3d probe in probes)
            {
                // A probe is used only if it is strictly inside the inner solid, so it cannot lie
                // on that solid's surface.
                if (inner.IsPointInside(probe, tolerance, true))
                {
                    // The outer test is not strict, so points on the outer surface within
                    // tolerance count as inside.
                    bool inside = outer.IsPointInside(probe, tolerance, false);
                    if (log != null) { log.Append($"{label}:probe-verified={inside} "); }
                    if (!inside) { return false; }

                    // Every vertex of the inner solid must lie inside the
                    // outer one too, so the fallback never returns a solid
                    // that pokes out of its container.
                    foreach (BrepVertex vertex in inner.Vertices)
                    {
                        if (!outer.IsPointInside(vertex.Location, tolerance, false))
                        {
                            if (log != null) { log.Append($"{label}:vertex-outside "); }
                            return false;
                        }
                    }

                    return true;
                }
            }

            // No verified-interior probe: test the first vertex, else a point
            // in the middle of the first face.
            if (log != null) { log.Append($"{label}:no-verified-probe "); }
            // Without a verified probe, one vertex decides the whole result.
            if (inner.Vertices.Count > 0)
            {
                bool vertexInside = outer.IsPointInside(inner.Vertices[0].Location, tolerance, false);
                if (log != null) { log.Append($"{label}:vertex-probe={vertexInside} "); }
                return vertexInside;
            }
            if (inner.Faces.Count > 0)
            {
                BrepFace face = inner.Faces[0];
                // Uses the face at the middle of both parameter domains, which may be trimmed away
                // on a trimmed face.
                bool faceInside = outer.IsPointInside(face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid), tolerance, false);
                if (log != null) { log.Append($"{label}:face-probe={faceInside} "); }
                return faceInside;
            }
            // A brep with neither vertices nor faces is never treated as inside.
            return false;
        }

    }
}
