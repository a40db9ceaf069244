/*
 * Bends closed 2D profile curves laid out beside a straight source line so that they follow a
 * target curve, as if the strip along the source line were wrapped along the target. Run measures
 * each profile point by its distance s along the source line and its signed offset d across it.
 * BuildMapping turns s into a target arc length, and the nested FlowFrame places the point at that
 * arc length, moved by d along the target's sideways normal. Each profile is split where the
 * target's tangent jumps, flowed piece by piece through FlowSegment, and the gaps or overlaps at
 * those kinks are closed by fillet, miter or boolean-union corner handling. FlowFrame carries a
 * span bias that callers set before flowing a piece and clear afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RhinoPropertySync
{
    public static class FlowEngine
    {
        public const string Version = "v34";

        /// <summary>
        /// Cosine threshold for treating a straight segment as parallel to the source line; 0.9995
        /// is about 1.8 degrees. Such segments are rebuilt by offsetting the target rather than as
        /// a straight chord.
        /// </summary>
        private const double ParallelDot = 0.9995;
        /// <summary>
        /// In union mode, when the two bridging lines of an apex meet at less than this angle, they
        /// are replaced by one direct line.
        /// </summary>
        private const double ApexCollapseAngleDeg = 30.0;
        /// <summary>
        /// Absolute distance, in model units, below which a convex bridge apex is too close to a
        /// gap end to draw; the gap is then tied with one line.
        /// </summary>
        private const double ConvexCollapse = 0.05;

        /// <summary>
        /// Flows every profile onto the target and returns one result per input index, with null
        /// where a profile is missing or lies wholly past the target end. info gets one line per
        /// profile. cornerMode 0 only joins pieces, 1 fillets, 3 takes the union path, and other
        /// positive values keep sharp miter apexes. trace, when not null, receives the flowed
        /// pieces and debug geometry.
        /// </summary>
        public static List<Curve> Run(Curve source, List<Curve> profiles, Curve target,
            FlowFitMode fit, double tolIn, int cornerMode,
            out List<string> info, out List<string> warnings, out List<string> errors,
            FlowTrace trace)
        {
            info = new List<string>();
            warnings = new List<string>();
            errors = new List<string>();
            var results = new List<Curve>();

            // Any missing input ends the run with one error and an empty result list.
            if (source == null || target == null || profiles == null || profiles.Count == 0)
            { errors.Add("Missing input (source line, target curve, or profiles)."); return results; }

            // A non-positive tolerance falls back to the active document's absolute tolerance, or
            // to 0.001 when no document is open.
            double tol = tolIn > 0 ? tolIn : ((RhinoDoc.ActiveDoc != null) ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.001);

            Point3d p0 = source.PointAtStart;
            Vector3d A = source.PointAtEnd - p0;
            double Ls = A.Length;
            // The length is kept in Ls before A is unitized, so every later dot product with A
            // gives a true distance along the source line.
            if (Ls < tol || !A.Unitize())
            { errors.Add("SourceLine is degenerate (zero length)."); return results; }
            // U = A x Z is the across direction in the XY plane. FlowFrame.Flow offsets by Tangent
            // x Z, which follows the same rule, so a positive d lands on the same side of the
            // target as it was of the source line. U has zero length when the source line is
            // vertical.
            Vector3d U = Vector3d.CrossProduct(A, Vector3d.ZAxis);
            if (!U.Unitize())
            { errors.Add("SourceLine is vertical; need a roughly horizontal reference."); return results; }

            double Lt = target.GetLength();
            if (Lt < tol) { errors.Add("TargetCurve is degenerate."); return results; }

            // Each profile is sampled at 25 points to get its s-range. maxDepth, the largest
            // absolute offset of any profile, later sizes cutters, clip rectangles and corner
            // bridges.
            double maxDepth = 0.0;
            var srcMin = new double[profiles.Count];
            var srcMax = new double[profiles.Count];
            var occupied = new List<Interval>();
            for (int i = 0; i < profiles.Count; i++)
            {
                // A null profile, or one whose samples all share one s, keeps srcMax not above
                // srcMin; later checks read that as "skip".
                srcMin[i] = double.MaxValue; srcMax[i] = double.MinValue;
                if (profiles[i] == null) continue;
                foreach (Point3d p in SamplePoints(profiles[i], 24))
                {
                    Vector3d r = p - p0;
                    double s = r * A, d = r * U;
                    if (Math.Abs(d) > maxDepth) maxDepth = Math.Abs(d);
                    if (s < srcMin[i]) srcMin[i] = s;
                    if (s > srcMax[i]) srcMax[i] = s;
                }
                if (srcMax[i] > srcMin[i]) occupied.Add(new Interval(srcMin[i], srcMax[i]));
            }

            // occupied holds one s-interval per usable profile; BuildMapping merges the ones that
            // overlap.
            BuildMapping(fit, occupied, Ls, Lt, out double[] src, out double[] dst);
            var frame = new FlowFrame(p0, A, U, target, Lt, src, dst);

            var sources = new List<Curve>(profiles);
            var cutTarget = new bool[profiles.Count];
            var rigidCut = new bool[profiles.Count];
            // Stretch maps the whole source line onto the whole target, so only the rigid modes
            // are checked for profiles running past the target end.
            if (fit != FlowFitMode.Stretch)
            {
                // sEnd is the source s that lands exactly on the target end. span is a margin that
                // makes the clip rectangle clear every profile sideways and behind its start.
                double sEnd = frame.InvMapS(Lt);
                double span = 1.1 * maxDepth + 1.0;
                for (int i = 0; i < profiles.Count; i++)
                {
                    if (profiles[i] == null || srcMax[i] <= srcMin[i]) continue;
                    double sLo = frame.MapS(srcMin[i]);
                    // A profile whose mapped start is already at or past the target end is dropped
                    // and marked. One whose mapped end stays within tol of the end is flowed
                    // uncut.
                    if (sLo >= Lt - tol)
                    { sources[i] = null; cutTarget[i] = true; continue; }
                    if (frame.MapS(srcMax[i]) <= Lt + tol) continue;
                    // The rectangle is drawn in source coordinates, from just before the profile
                    // to sEnd. Intersecting with it keeps only the part that fits on the target,
                    // and the longest resulting piece is used.
                    var rect = new PolylineCurve(new[]
                    {
                        p0 + A * (srcMin[i] - span) - U * span,
                        p0 + A * sEnd - U * span,
                        p0 + A * sEnd + U * span,
                        p0 + A * (srcMin[i] - span) + U * span,
                        p0 + A * (srcMin[i] - span) - U * span
                    });
                    var pieces = Curve.CreateBooleanIntersection(profiles[i], rect, tol);
                    Curve best = pieces?.OrderByDescending(c => c.GetLength()).FirstOrDefault();
                    if (best != null)
                    {
                        sources[i] = best;
                        rigidCut[i] = true;
                    }
                    else
                    {
                        warnings.Add($"Rigid overflow cut failed for profile {i}; flowed uncut.");
                    }
                }
            }

            // With no corner handling, a profile deeper than the tightest radius of curvature
            // folds over on the inside of that bend. The radius is only sampled, so a tight spot
            // between samples can go unnoticed.
            if (cornerMode == 0)
            {
                double rMin = MinRadiusOfCurvature(target);
                if (rMin > 0 && maxDepth > rMin)
                    warnings.Add($"Offset depth ({maxDepth:0.###}) exceeds the target's tightest radius ({rMin:0.###}); the concave side may self-intersect. Set CornerMode to Fillet or Miter.");
            }

            // shortestSeg is the full target length for a one-segment target, otherwise the
            // shortest segment. ResolveCornersFull compares it with maxDepth to decide whether to
            // warn.
            double shortestSeg = Lt;
            var segs = target.DuplicateSegments();
            if (segs != null && segs.Length > 1) shortestSeg = segs.Min(s => s.GetLength());
            var kinkS = new List<double>();
            var kinkPts = new List<Point3d>();
            var kinkParams = new List<double>();
            // Kinks are collected only when corner handling is on; with cornerMode 0, kinkS stays
            // empty and no profile segment is split.
            if (cornerMode > 0)
            {
                foreach (double t in TargetKinkParams(target))
                {
                    kinkParams.Add(t);
                    // Each kink is kept three ways: its target parameter, the source s that maps
                    // onto it (where profiles are cut), and its target point (the corner used for
                    // bridging).
                    kinkS.Add(frame.SourceSAtParam(t));
                    kinkPts.Add(target.PointAt(t));
                }
            }

            // Half-length of the cutter lines at kink stations; it exceeds every sampled offset,
            // so a cutter crosses the full depth of any profile.
            double farAway = 10.0 * maxDepth + Lt;
            for (int i = 0; i < sources.Count; i++)
            {
                var profile = sources[i];
                if (profile == null)
                {
                    results.Add(null);
                    info.Add(cutTarget[i] ? "outside target (rigid overflow) - dropped" : "null");
                    continue;
                }
                var res = new List<string>();
                var pieces = new List<Curve>();
                // Union mode (3) flows whole regions inside ResolveByUnion, so it skips the
                // per-segment flow below.
                if (cornerMode != 3)
                {
                    var pcs = profile.DuplicateSegments();
                    // A curve that reports no segments is flowed as one piece.
                    if (pcs == null || pcs.Length == 0) pcs = new[] { profile };
                    foreach (var seg in pcs)
                    {
                        if (seg == null) continue;
                        foreach (var half in SplitAtKinkS(seg, kinkS, frame, farAway, tol))
                        {
                            // The bias is the s-range between the piece's two ends, so the normals
                            // at its ends come from the piece's own side of a kink. A closed piece
                            // has equal end s, which gives an empty range and leaves the bias off.
                            // The bias is cleared right after, so the next piece starts unbiased.
                            frame.Decompose(half.PointAtStart, out double sA, out _);
                            frame.Decompose(half.PointAtEnd, out double sB, out _);
                            frame.SetSpanBias(Math.Min(sA, sB), Math.Max(sA, sB));
                            var fl = FlowSegment(half, frame, tol, out string route);
                            frame.ClearSpanBias();
                            // Flowed pieces of length tol or less are discarded together with
                            // their route label.
                            if (fl != null && fl.GetLength() > tol)
                            {
                                pieces.Add(fl);
                                res.Add(route);
                            }
                        }
                    }
                    if (trace != null) trace.Pieces.AddRange(pieces.Where(p => p != null));
                }
                string note = "";
                Curve resolved;
                if (cornerMode == 3)
                {
                    resolved = ResolveByUnion(profile, target, kinkParams, kinkS, frame, maxDepth, tol,
                        out int picks, out string unionNote,
                        trace != null ? trace.Marks : null, trace != null ? trace.Junctions : null, trace != null ? trace.Types : null,
                        trace != null ? trace.NormalGeo : null, trace != null ? trace.ApexGeo : null, trace != null ? trace.UnionGeo : null);
                    // Union-mode notes go to warnings, and the number of handled kinks is appended
                    // to the info line.
                    if (unionNote != null) warnings.Add(unionNote);
                    if (picks > 0) note = $" +union{picks}";
                }
                else if (cornerMode > 0)
                {
                    resolved = ResolveCornersFull(pieces, cornerMode, maxDepth, shortestSeg, kinkPts, tol, out int picks, out string cornerNote,
                        trace != null ? trace.Marks : null, trace != null ? trace.Junctions : null);
                    if (cornerNote != null) warnings.Add(cornerNote);
                    if (picks > 0)
                        note = cornerMode == 1 ? $" +fillet{picks}" : $" +miter{picks}";
                }
                else
                {
                    // Without corner handling the pieces are only joined and the longest joined
                    // curve is kept; if joining yields nothing, the first piece is returned
                    // instead.
                    var joined = pieces.Count == 1 ? pieces[0] : Curve.JoinCurves(pieces, tol)?.OrderByDescending(c => c.GetLength()).FirstOrDefault();
                    resolved = joined;
                    if (resolved == null && pieces.Count > 0) resolved = pieces[0];
                }
                results.Add(resolved);
                string cut = rigidCut[i] ? " (cut at target end)" : "";
                // The control-point count of the result's NURBS form goes into info; a null result
                // counts as 0.
                int cpN = resolved == null ? 0 : (resolved.ToNurbsCurve()?.Points.Count ?? 0);
                if (cornerMode == 3)
                    info.Add($"{cpN} CP{note}{cut}");
                else
                {
                    // Route labels are tallied in order of first appearance; for example, three
                    // straight pieces and one arc give "linex3, arcx1".
                    var groups = res.GroupBy(r => r).Select(g => $"{g.Key}x{g.Count()}");
                    info.Add($"{pieces.Count} piece -> {cpN} CP  [{string.Join(", ", groups)}]{note}{cut}");
                }
            }
            return results;
        }

        /// <summary>
        /// Builds a piecewise-linear map from source s to target arc length as matching knot
        /// arrays. Stretch scales 0..Ls onto 0..Lt; RigidStart keeps unit scale; otherwise occupied spans
        /// keep unit scale and only the gaps stretch or shrink.
        /// </summary>
        internal static void BuildMapping(FlowFitMode fit, List<Interval> occupied, double Ls, double Lt, out double[] src, out double[] dst)
        {
            // Stretch is one linear segment with slope Lt/Ls.
            if (fit == FlowFitMode.Stretch)
            {
                src = new[] { 0.0, Ls };
                dst = new[] { 0.0, Lt };
                return;
            }
            // RigidStart keeps slope 1, so anything past Lt runs off the target end, and Run clips
            // it.
            if (fit == FlowFitMode.RigidStart)
            {
                src = new[] { 0.0, Ls };
                dst = new[] { 0.0, Ls };
                return;
            }
            // Occupied intervals are clipped to [0, Ls], sorted by start, and merged when they
            // touch or overlap.
            var iv = new List<Interval>();
            foreach (var o in occupied.OrderBy(i => i.T0))
            {
                double a = Math.Max(0.0, o.T0), b = Math.Min(Ls, o.T1);
                if (b <= a) continue;
                if (iv.Count > 0 && a <= iv[iv.Count - 1].T1)
                {
                    var last = iv[iv.Count - 1];
                    iv[iv.Count - 1] = new Interval(last.T0, Math.Max(last.T1, b));
                }
                else
                {
                    iv.Add(new Interval(a, b));
                }
            }
            double occ = iv.Sum(i => i.Length);
            double gap = Ls - occ;
            // Example: Ls 10, Lt 16, occupied [2,4] and [3,6] merge to [2,6]; occ is 4, gap is 6
            // and slope is (16-4)/6 = 2, giving knots s 0,2,6,10 mapped to 0,4,8,16. When the
            // profiles alone are longer than Lt, the slope is clamped to 0, the gaps collapse and
            // the last dst exceeds Lt. With no gap at all the slope is 1.
            double slope = gap > 1e-9 ? (Lt - occ) / gap : 1.0;
            if (slope < 0.0) slope = 0.0;
            var s = new List<double> { 0.0 };
            var d = new List<double> { 0.0 };
            double pos = 0.0;
            foreach (var iv0 in iv)
            {
                // A gap before an interval is added only when it has positive width; each occupied
                // span always advances pos by its own length.
                if (iv0.T0 > s[s.Count - 1] + 1e-12)
                {
                    pos += (iv0.T0 - s[s.Count - 1]) * slope;
                    s.Add(iv0.T0); d.Add(pos);
                }
                pos += iv0.T1 - s[s.Count - 1];
                s.Add(iv0.T1); d.Add(pos);
            }
            // The trailing gap up to Ls is stretched with the same slope, so with a positive slope
            // the map ends exactly at Lt.
            if (Ls > s[s.Count - 1] + 1e-12)
            {
                pos += (Ls - s[s.Count - 1]) * slope;
                s.Add(Ls); d.Add(pos);
            }
            src = s.ToArray();
            dst = d.ToArray();
        }

        /// <summary>
        /// Piecewise-linear lookup of the source-to-target map. Beyond the first or last knot it
        /// extends that end segment's slope, so positions before 0 or past Ls still map. A knot
        /// pair with no width returns its later dst value.
        /// </summary>
        internal static double EvalMapping(double[] src, double[] dst, double s)
        {
            int n = src.Length;
            if (s <= src[0]) return dst[0] + (s - src[0]) * SegmentSlope(src, dst, 0);
            if (s >= src[n - 1]) return dst[n - 1] + (s - src[n - 1]) * SegmentSlope(src, dst, n - 2);
            for (int i = 1; i < n; i++)
            {
                if (s <= src[i])
                {
                    double span = src[i] - src[i - 1];
                    if (span <= 1e-12) return dst[i];
                    return dst[i - 1] + (s - src[i - 1]) / span * (dst[i] - dst[i - 1]);
                }
            }
            return dst[n - 1];
        }

        /// <summary>
        /// Inverse of EvalMapping: finds the dst interval that holds sp and interpolates back. A
        /// flat interval, from a gap squeezed to slope 0, returns its start s, so when many sources
        /// share one target position the lowest is chosen. Extrapolation divides by the end slope,
        /// with a near-zero slope replaced by 1.
        /// </summary>
        internal static double EvalMappingInverse(double[] src, double[] dst, double sp)
        {
            int n = dst.Length;
            if (sp <= dst[0]) return src[0] + (sp - dst[0]) / SegmentSlopeSafe(src, dst, 0);
            if (sp >= dst[n - 1]) return src[n - 1] + (sp - dst[n - 1]) / SegmentSlopeSafe(src, dst, n - 2);
            for (int i = 1; i < n; i++)
            {
                if (sp <= dst[i])
                {
                    double span = dst[i] - dst[i - 1];
                    if (span <= 1e-12) return src[i - 1];
                    return src[i - 1] + (sp - dst[i - 1]) / span * (src[i] - src[i - 1]);
                }
            }
            return src[n - 1];
        }

        /// <summary>
        /// Slope of knot segment i, or 1 when i is out of range or the segment has no source width.
        /// </summary>
        private static double SegmentSlope(double[] src, double[] dst, int i)
        {
            if (i < 0 || i + 1 >= src.Length) return 1.0;
            double sspan = src[i + 1] - src[i];
            return sspan <= 1e-12 ? 1.0 : (dst[i + 1] - dst[i]) / sspan;
        }

        /// <summary>
        /// The same slope, but never near zero, so callers can divide by it.
        /// </summary>
        private static double SegmentSlopeSafe(double[] src, double[] dst, int i)
        {
            double m = SegmentSlope(src, dst, i);
            return Math.Abs(m) <= 1e-9 ? 1.0 : m;
        }

        /// <summary>
        /// Collects each parameter where the target's tangent direction jumps (a G1 discontinuity),
        /// searching forward from the last kink found; the 1000-step guard bounds the loop.
        /// </summary>
        internal static List<double> TargetKinkParams(Curve target)
        {
            var outList = new List<double>();
            double t1 = target.Domain.T1;
            double t0 = target.Domain.T0;
            int safety = 0;
            while (safety++ < 1000 && target.GetNextDiscontinuity(Continuity.G1_continuous, t0, t1, out double t))
            {
                outList.Add(t);
                t0 = t;
            }
            return outList;
        }

        /// <summary>
        /// Cuts a curve with a line across the source strip at each kink station s, so no returned
        /// piece crosses a station. Each station is applied to every piece left by the earlier
        /// ones. Only point crossings count, so a piece running along a cutter is not split there.
        /// </summary>
        private static List<Curve> SplitAtKinkS(Curve seg, List<double> kinkS, FlowFrame frame, double span, double tol)
        {
            var pieces = new List<Curve> { seg };
            if (kinkS == null || kinkS.Count == 0) return pieces;
            foreach (double sCorner in kinkS)
            {
                var pCorner = frame.Origin + frame.Along * sCorner;
                var cutter = new LineCurve(pCorner - frame.Normal * span, pCorner + frame.Normal * span);
                var next = new List<Curve>();
                foreach (var cur in pieces)
                {
                    var xs = Intersection.CurveCurve(cur, cutter, tol, tol);
                    var ts = new List<double>();
                    if (xs != null)
                        foreach (var ev in xs)
                            if (ev.IsPoint) ts.Add(ev.ParameterA);
                    if (ts.Count == 0)
                    {
                        next.Add(cur);
                        continue;
                    }
                    ts.Sort();
                    var parts = cur.Split(ts);
                    if (parts != null && parts.Length > 0)
                        next.AddRange(parts);
                    else
                        next.Add(cur);
                }
                pieces = next;
            }
            return pieces;
        }

        /// <summary>
        /// Closes one profile's flowed pieces into a single curve. The pieces form a cyclic chain,
        /// and each gap above tol between one piece's end and the next piece's start is resolved in
        /// one of three ways: both pieces are trimmed at a crossing near the corner, both are
        /// replaced by a tight cap when they are short, or the gap is bridged. Trimmed pieces, caps
        /// and bridges are joined, closed and cleared of self-loops, then filleted at every
        /// recorded corner point in mode 1.
        /// </summary>
        private static Curve ResolveCornersFull(List<Curve> piecesIn, int mode, double maxDepth, double shortestSeg, List<Point3d> kinkPts, double tol, out int resolved, out string note,
            List<Point3d> dbgMarks, List<string> dbgJunctions)
        {
            resolved = 0;
            note = null;
            // Copies are taken so that trimming never changes the caller's pieces.
            var pieces = piecesIn.Where(p => p != null && p.GetLength() > tol).Select(p => p.DuplicateCurve()).ToList();
            int n = pieces.Count;
            if (n == 0) return null;
            if (maxDepth > shortestSeg) note = $"Profile depth ({maxDepth:0.###}) exceeds the shortest target span ({shortestSeg:0.###}) near a corner; miter/fillet may be unreliable there.";
            // heads and tails start as each piece's own ends; they move to the crossing point when
            // a junction is trimmed.
            var heads = pieces.Select(p => p.PointAtStart).ToArray();
            var tails = pieces.Select(p => p.PointAtEnd).ToArray();
            var closed = new Curve[n];
            var extras = new List<Curve>();
            var allMarks = new List<Point3d>();
            for (int j = 0; j < n; j++)
            {
                int jn = (j + 1) % n;
                Point3d e1 = pieces[j].PointAtEnd;
                Point3d s2 = pieces[jn].PointAtStart;
                double gap = e1.DistanceTo(s2);
                if (gap <= tol) continue;
                // The corner is the target kink nearest the gap's midpoint; with no kinks, the
                // midpoint itself is used.
                Point3d corner = NearestPoint(kinkPts, e1 + (s2 - e1) * 0.5);
                var xs = Intersection.CurveCurve(pieces[j], pieces[jn], tol, tol);
                IntersectionEvent far = xs?.Where(e => e.IsPoint).OrderBy(e => e.PointA.DistanceTo(corner)).FirstOrDefault();
                // A crossing within 3*maxDepth of the corner means the two pieces overlap on the
                // inside of the turn, so both are cut back to that point.
                if (far != null && far.PointA.DistanceTo(corner) <= 3.0 * maxDepth + tol)
                {
                    Point3d apex = far.PointA;
                    tails[j] = apex; heads[jn] = apex;
                    allMarks.Add(apex);
                    dbgMarks?.Add(apex);
                    dbgJunctions?.Add($"J{j}: gap {gap:0.###} CONCAVE trim @({apex.X:0.#},{apex.Y:0.#}) xDist {far.PointA.DistanceTo(corner):0.###}");
                    resolved++;
                    continue;
                }
                // crownH is the mean distance of the two gap ends from the corner. When both
                // pieces are shorter than that, they are replaced outright by two lines meeting
                // where their end normals cross.
                double crownH = 0.5 * (e1.DistanceTo(corner) + s2.DistanceTo(corner));
                if (pieces[j].GetLength() < crownH - tol && pieces[jn].GetLength() < crownH - tol && TryTightCap(pieces[j], pieces[jn], tol, out Point3d capPt, out Curve cap1, out Curve cap2))
                {
                    closed[j] = cap1;
                    closed[jn] = cap2;
                    allMarks.Add(capPt);
                    dbgMarks?.Add(capPt);
                    dbgJunctions?.Add($"J{j}: gap {gap:0.###} TIGHT cap apex @({capPt.X:0.#},{capPt.Y:0.#})");
                    resolved++;
                    continue;
                }
                // Otherwise the gap is bridged, through an apex unless that apex would sit almost
                // on a gap end.
                extras.AddRange(ConvexBridge(e1, s2, corner, out Point3d bridgeApex, out bool didApex));
                if (didApex) { allMarks.Add(bridgeApex); dbgMarks?.Add(bridgeApex); }
                string far2 = far == null ? "" : $" (far xing {far.PointA.DistanceTo(corner):0.###})";
                dbgJunctions?.Add($"J{j}: gap {gap:0.###} CONVEX {(didApex ? $"apex @({bridgeApex.X:0.#},{bridgeApex.Y:0.#})" : "direct-tie")}{far2}");
                resolved++;
            }
            // Each uncapped piece is trimmed between the parameters closest to its head and tail.
            // A piece whose parameter range is tol or less is dropped, and a piece that is not
            // shortened is used as it is.
            var pool = new List<Curve>(extras);
            for (int j = 0; j < n; j++)
            {
                if (closed[j] != null) { pool.Add(closed[j]); continue; }
                var p = pieces[j];
                if (!p.ClosestPoint(heads[j], out double t0))
                    t0 = p.Domain.T0;
                if (!p.ClosestPoint(tails[j], out double t1))
                    t1 = p.Domain.T1;
                if (t1 - t0 <= tol) continue;
                var tr = (t0 <= p.Domain.T0 + 1e-9 && t1 >= p.Domain.T1 - 1e-9) ? p : p.Trim(t0, t1);
                if (tr != null) pool.Add(tr);
            }
            // Only the longest joined curve is kept, and it is forced closed.
            var joinedAll = Curve.JoinCurves(pool, tol);
            Curve result = joinedAll?.OrderByDescending(c => c.GetLength()).FirstOrDefault();
            if (result == null) { note = note ?? "Could not close the flowed profile."; return null; }
            if (!result.IsClosed) result.MakeClosed(tol);
            // The points where loops are cut off become fillet locations too.
            result = RemoveSelfLoops(result, tol, out var loopCrossings, out bool hitCap);
            allMarks.AddRange(loopCrossings);
            if (hitCap && note == null) note = "Corner resolution hit its iteration cap; result may be incomplete.";
            if (mode == 1)
                foreach (var cp in allMarks)
                {
                    // The fillet radius starts at 1.2 times maxDepth and is reduced inside
                    // FilletAtPoint; a failed fillet leaves the curve as it was.
                    var fil = FilletAtPoint(result, cp, maxDepth * 1.2, tol);
                    if (fil != null) result = fil;
                }
            return result;
        }

        /// <summary>
        /// Union corner mode. The profile is cut into spans between kink stations. Spans meeting at
        /// kinks where the flowed legs pull apart are flowed into one panel with an apex fill.
        /// Panels meeting at kinks where the legs overlap are trimmed by the band behind the other
        /// leg and then boolean-unioned.
        /// </summary>
        private static Curve ResolveByUnion(Curve profile, Curve target, List<double> kinkParams, List<double> kinkSIn, FlowFrame frame,
            double maxDepth, double tol, out int resolved, out string note,
            List<Point3d> dbgMarks, List<string> dbgJunctions, List<string> dbgTypes,
            List<Curve> dbgNormalGeo, List<Curve> dbgApexGeo, List<Curve> dbgUnionGeo)
        {
            resolved = 0; note = null;

            // osign is the sign of the summed sample offsets, taken as the side of the source line
            // where the profile mostly lies; it decides which side of the target counts as front.
            double sMin = double.MaxValue, sMax = double.MinValue, areaSigned = 0;
            foreach (Point3d p in SamplePoints(profile, 48))
            {
                frame.Decompose(p, out double s, out double d);
                if (s < sMin) sMin = s;
                if (s > sMax) sMax = s;
                areaSigned += d;
            }
            double osign = areaSigned >= 0 ? 1.0 : -1.0;
            // bnds lists sMin, the kink stations lying inside the profile's s-range by more than
            // tol, and sMax, so span i runs from bnds[i] to bnds[i+1]. With a single span there is
            // no corner, and the profile is flowed whole.
            var bnds = new List<double> { sMin };
            bnds.AddRange(kinkSIn.Where(s => s > sMin + tol && s < sMax - tol).OrderBy(s => s));
            bnds.Add(sMax);
            int M = bnds.Count - 1;
            if (M <= 1)
            {
                dbgTypes?.Add("NORMAL");
                var oneLeg = FlowClosedRegion(profile, frame, double.NegativeInfinity, double.PositiveInfinity, tol);
                if (oneLeg != null) dbgNormalGeo?.Add(oneLeg);
                return oneLeg;
            }

            Point3d O = frame.Origin;
            Vector3d Along = frame.Along;
            Vector3d V = frame.Normal;
            // farAway sizes the clip rectangles and station cutters beyond the deepest offset.
            // delta is the parameter step for reading tangents just before and after each kink.
            // near is the join tolerance for bridging lines.
            double farAway = 1.1 * maxDepth + 1.0;
            double delta = Math.Max(1e-9, target.Domain.Length * 1e-6);
            double near = Math.Max(tol, 1e-6);

            // Kink parameters pass the same s test as bnds and are sorted by s, so cut[i] is the
            // kink between span i and span i+1.
            var cut = kinkParams.Zip(kinkSIn, (t, s) => new { t, s })
                .Where(x => x.s > sMin + tol && x.s < sMax - tol)
                .OrderBy(x => x.s).Select(x => x.t).ToList();
            int kk = Math.Min(M - 1, cut.Count);
            var kinkOk = new bool[kk];
            var afterBack = new bool[kk];
            var uniform = new bool[kk];
            var kPt = new Point3d[kk];
            var vAfter = new Vector3d[kk];
            var vBefore = new Vector3d[kk];
            for (int i = 0; i < kk; i++)
            {
                double t = cut[i];
                Vector3d tIn = target.TangentAt(Math.Max(target.Domain.T0, t - delta));
                Vector3d tOut = target.TangentAt(Math.Min(target.Domain.T1, t + delta));
                Vector3d uIn = Vector3d.CrossProduct(tIn, Vector3d.ZAxis);
                Vector3d uOut = Vector3d.CrossProduct(tOut, Vector3d.ZAxis);
                if (!tIn.Unitize() || !tOut.Unitize() || !uIn.Unitize() || !uOut.Unitize())
                    continue;
                kinkOk[i] = true;
                // afterBack is true when the turn direction (sign of tIn x tOut) agrees with the
                // profile side. Positive d lies right of travel, so a left turn with osign
                // positive makes the two offset legs spread apart, and that kink gets an apex
                // fill. uniform marks turns where the tangents point more than 90 degrees apart.
                afterBack[i] = Vector3d.CrossProduct(tIn, tOut).Z * osign > 0;
                uniform[i] = (tIn * tOut) < 0;
                kPt[i] = target.PointAt(t);
                // vAfter holds the incoming leg's normal and vBefore the outgoing leg's normal;
                // they place the two legs' offset ends at the corner.
                vAfter[i] = uIn;
                vBefore[i] = uOut;
            }

            // bnd[i] is the panel index of span i. A new panel starts after every kink that failed
            // or is not an apex kink. Example: three spans, with kink 0 apex and kink 1 overlap,
            // give bnd 0,0,1 and two panels.
            var bnd = new int[M];
            int Lc = 0;
            for (int i = 0; i < M; i++)
            {
                if (i > 0 && (!kinkOk[i - 1] || !afterBack[i - 1])) Lc++;
                bnd[i] = Lc;
            }
            int NL = Lc + 1;
            // sLegLo and sLegHi hold the first and last span of each panel.
            var sLegLo = new int[NL];
            var sLegHi = new int[NL];
            for (int L = 0; L < NL; L++) sLegLo[L] = int.MaxValue;
            for (int i = 0; i < M; i++)
            {
                sLegHi[bnd[i]] = i;
                if (i < sLegLo[bnd[i]]) sLegLo[bnd[i]] = i;
            }
            var legVis = new List<Curve>[M];
            for (int i = 0; i < M; i++) legVis[i] = new List<Curve>();
            for (int L = 0; L < NL; L++)
            {
                int i0 = sLegLo[L];
                int i1 = sLegHi[L];
                double sLo = bnds[i0];
                if (bnds[i1 + 1] - sLo <= tol) continue;
                List<Curve> fullLeg;
                // A panel covering every span uses the whole profile. Otherwise the profile is
                // clipped by a source-space rectangle over the panel's s-range, pushed out by
                // farAway at the profile's outer ends so nothing there is cut off.
                if (i0 == 0 && i1 == M - 1)
                {
                    fullLeg = new List<Curve> { profile };
                }
                else
                {
                    double xLo = (i0 == 0) ? (sLo - farAway) : sLo;
                    double xHi = (i1 == M - 1) ? (bnds[M] + farAway) : bnds[i1 + 1];
                    var rect = new PolylineCurve(new[] {
                            O + Along * xLo - V * farAway, O + Along * xHi - V * farAway,
                            O + Along * xHi + V * farAway, O + Along * xLo + V * farAway, O + Along * xLo - V * farAway });
                    var pieces = Curve.CreateBooleanIntersection(profile, rect, tol);
                    fullLeg = pieces == null ? new List<Curve>() : pieces.ToList();
                }
                // Inside a panel, the clipped region is split at its interior apex stations. Each
                // piece goes to the span that holds its midpoint's s and is flowed with that
                // span's bias.
                var redLines = new List<double>();
                for (int i = i0; i < i1; i++) redLines.Add(bnds[i + 1]);
                foreach (var full in fullLeg)
                    foreach (var vel in SplitAtStations(full, redLines, frame, farAway, tol))
                    {
                        frame.Decompose(vel.PointAtNormalizedLength(0.5), out double s, out _);
                        int i = i0;
                        while (i < i1 && s > bnds[i + 1]) i++;
                        legVis[i].AddRange(FlowRegionPieces(vel, frame, bnds[i], bnds[i + 1], tol));
                    }
            }
            // Only the first empty span is noted, since a note is never overwritten here.
            for (int i = 0; i < M; i++)
                if (legVis[i].Count == 0 && bnds[i + 1] - bnds[i] > tol && note == null)
                    note = $"Leg span {i} produced no flowed pieces.";

            // mini[L] gathers every flowed piece of panel L, plus the bridging lines added below.
            var mini = new List<Curve>[NL];
            for (int L = 0; L < NL; L++) mini[L] = new List<Curve>();
            for (int i = 0; i < M; i++) mini[bnd[i]].AddRange(legVis[i]);

            var usedBridge = new List<int>();
            for (int i = 0; i < kk; i++)
            {
                if (!kinkOk[i]) continue;
                Point3d corner = kPt[i];
                if (afterBack[i])
                {
                    // Hf is the profile's furthest front offset across the station, or maxDepth
                    // when there is none. e1 and s2 are the corner pushed out by Hf along the
                    // incoming and outgoing normals. The apex lies on their bisector at distance
                    // Hf from the corner, or at the midpoint of e1 and s2 when the normals cancel.
                    double Hf = FrontOffsetAtS(profile, frame, bnds[i + 1], osign, farAway, tol);
                    if (Hf <= tol) Hf = maxDepth;
                    Point3d e1 = corner + vAfter[i] * (osign * Hf);
                    Point3d s2 = corner + vBefore[i] * (osign * Hf);
                    Vector3d mid = (e1 - corner) + (s2 - corner);
                    Point3d apex = mid.Unitize() ? corner + mid * Hf : e1 + (s2 - e1) * 0.5;
                    // A0 and B0 are the open piece ends nearest the outer offset points; Cc and Dd
                    // are those nearest the corner on the inner side. ClosestFreeEnd returns the
                    // guess itself when a span has no open piece.
                    Point3d A0 = ClosestFreeEnd(legVis[i], e1);
                    Point3d B0 = ClosestFreeEnd(legVis[i + 1], s2);
                    Point3d Cc = ClosestFreeEnd(legVis[i], corner);
                    Point3d Dd = ClosestFreeEnd(legVis[i + 1], corner);
                    Vector3d dIn = apex - A0, dOut = B0 - apex;
                    // If either bridging line is shorter than near, or they bend by less than 30
                    // degrees, the apex adds nothing and a single A0-B0 line is used.
                    bool collapse = dIn.Length <= near || dOut.Length <= near || Vector3d.VectorAngle(dIn, dOut) < RhinoMath.ToRadians(ApexCollapseAngleDeg);
                    int L = bnd[i];
                    if (collapse)
                    {
                        if (A0.DistanceTo(B0) > near) mini[L].Add(new LineCurve(A0, B0));
                    }
                    else
                    {
                        mini[L].Add(new LineCurve(A0, apex));
                        mini[L].Add(new LineCurve(apex, B0));
                    }
                    // The inner ends are tied as well, so the panel can join into a closed ring
                    // across the kink; when one span has no pieces, one more line closes that
                    // side.
                    if (Cc.DistanceTo(Dd) > near) mini[L].Add(new LineCurve(Cc, Dd));
                    if (dbgMarks != null && !collapse) dbgMarks.Add(apex);
                    dbgTypes?.Add("APEX");
                    bool noLeg1 = legVis[i].Count == 0;
                    bool noLeg2 = legVis[i + 1].Count == 0;
                    if (noLeg2 && !noLeg1) mini[L].Add(new LineCurve(B0, Cc));
                    if (noLeg1 && !noLeg2) mini[L].Add(new LineCurve(Dd, A0));
                    dbgJunctions?.Add($"kink {i}: A-type apex @({apex.X:0.#},{apex.Y:0.#}) L={Hf:0.##} {(collapse ? "apex-collapsed (lines ~parallel) direct-tie" : "draw+join")}{(noLeg1 ? " BEFORE-side missing!" : "")}{(noLeg2 ? " AFTER-side missing!" : "")}");
                    if (dbgApexGeo != null)
                    {
                        dbgApexGeo.AddRange(legVis[i].Select(p => p.DuplicateCurve()));
                        dbgApexGeo.AddRange(legVis[i + 1].Select(p => p.DuplicateCurve()));
                        if (collapse) dbgApexGeo.Add(new LineCurve(A0, B0));
                        else { dbgApexGeo.Add(new LineCurve(A0, apex)); dbgApexGeo.Add(new LineCurve(apex, B0)); dbgApexGeo.Add(new LineCurve(corner, apex)); }
                    }
                }
                else
                {
                    // Overlap kinks are marked for backside trimming only when the tangents are
                    // more than 90 degrees apart; other overlap kinks are left to the union alone.
                    dbgTypes?.Add("UNION");
                    dbgJunctions?.Add($"kink {i}: B-type {(uniform[i] ? "trim-by-other-backside + union" : "shallow (legs > 90deg apart), trim skipped")} (offsetSign {osign:+0;-0})");
                    if (uniform[i]) usedBridge.Add(i);
                }
                resolved++;
            }

            // Each panel's pieces are joined with the looser near tolerance; rings that still do
            // not close are dropped, with a note.
            var cleaned = new List<Curve>[NL];
            for (int L = 0; L < NL; L++)
            {
                cleaned[L] = new List<Curve>();
                if (mini[L].Count == 0) continue;
                var mp = Curve.JoinCurves(mini[L], near);
                if (mp == null || mp.Length == 0) continue;
                foreach (var ring in mp)
                {
                    if (!ring.IsClosed) ring.MakeClosed(near);
                    if (!ring.IsClosed) { if (note == null) note = "An apex join did not close; an open piece was dropped."; continue; }
                    cleaned[L].Add(ring);
                }
            }

            // At each marked overlap kink, the panel before it is cut by the band behind the leg
            // after it, and the panel after by the band behind the leg before it. This removes the
            // parts that poke out behind the other leg before the union.
            double tFar = 2.0 * maxDepth;
            double bigU = Math.Max(1.1 * maxDepth, tol * 10.0);
            foreach (int i in usedBridge)
            {
                var backAfter = BacksideRegion(FlowLegRegion(i + 1), osign, tFar, bigU, tol);
                var backBefore = BacksideRegion(FlowLegRegion(i), osign, tFar, bigU, tol);
                int L = bnd[i], L2 = bnd[i + 1];
                if (dbgUnionGeo != null)
                {
                    dbgUnionGeo.AddRange(cleaned[L].Select(p => p.DuplicateCurve()));
                    dbgUnionGeo.AddRange(cleaned[L2].Select(p => p.DuplicateCurve()));
                    if (backAfter != null) dbgUnionGeo.Add(backAfter);
                    if (backBefore != null) dbgUnionGeo.Add(backBefore);
                }
                if (backAfter != null)
                    cleaned[L] = cleaned[L].Select(p => DiffOne(p, backAfter, tol)).Where(p => p != null).ToList();
                if (backBefore != null)
                    cleaned[L2] = cleaned[L2].Select(p => DiffOne(p, backBefore, tol)).Where(p => p != null).ToList();
            }

            var pool = new List<Curve>();
            for (int L = 0; L < NL; L++) pool.AddRange(cleaned[L]);
            // A single panel is returned as it is; several are unioned and the longest outline
            // kept, or on failure the longest panel.
            if (pool.Count == 0) { note = note ?? "No panels built."; return null; }

            Curve result;
            if (pool.Count == 1)
            {
                result = pool[0];
            }
            else
            {
                var union = Curve.CreateBooleanUnion(pool, tol);
                result = union?.OrderByDescending(c => c.GetLength()).FirstOrDefault();
                if (result == null)
                {
                    note = "Boolean union failed; returned the largest piece.";
                    result = pool.OrderByDescending(c => c.GetLength()).FirstOrDefault();
                }
            }
            return result;

            // Target piece under span leg: both span ends are mapped to target parameters and the
            // target is trimmed between them. Returns null if either mapping fails or the range is
            // empty.
            Curve FlowLegRegion(int leg)
            {
                if (!frame.ParamAt(bnds[leg], out double tLeg0) || !frame.ParamAt(bnds[leg + 1], out double tLeg1)) return null;
                double tMin = Math.Min(tLeg0, tLeg1);
                double tMax = Math.Max(tLeg0, tLeg1);
                if (tMax - tMin < 1e-9) return null;
                return target.Trim(tMin, tMax);
            }
        }

        /// <summary>
        /// Flows a region's segments with the span bias set to [sLo, sHi] and returns every joined
        /// result, or the unjoined flowed segments if joining gives nothing. The finally block
        /// clears the bias even when flowing throws.
        /// </summary>
        private static List<Curve> FlowRegionPieces(Curve region, FlowFrame frame, double sLo, double sHi, double tol)
        {
            var pieces = new List<Curve>();
            if (region == null) return pieces;
            frame.SetSpanBias(sLo, sHi);
            try
            {
                var segs = region.DuplicateSegments();
                if (segs == null || segs.Length == 0) segs = new[] { region };
                var flowed = new List<Curve>();
                foreach (var sg in segs)
                {
                    if (sg == null) continue;
                    var fl = FlowSegment(sg, frame, tol, out _);
                    if (fl != null && fl.GetLength() > tol) flowed.Add(fl);
                }
                var joined = Curve.JoinCurves(flowed, tol);
                if (joined != null && joined.Length > 0) pieces.AddRange(joined);
                else pieces.AddRange(flowed);
            }
            finally { frame.ClearSpanBias(); }
            return pieces;
        }

        /// <summary>
        /// Like SplitAtKinkS, but gathers the crossing parameters of all stations first and splits
        /// once. Pieces of length tol or less are dropped; if none remain, the region is returned
        /// whole.
        /// </summary>
        private static List<Curve> SplitAtStations(Curve region, List<double> stations, FlowFrame frame, double H, double tol)
        {
            if (region == null) return new List<Curve>();
            if (stations == null || stations.Count == 0) return new List<Curve> { region };
            var ts = new List<double>();
            foreach (double sv in stations)
            {
                var pc = frame.Origin + frame.Along * sv;
                var cutter = new LineCurve(pc - frame.Normal * H, pc + frame.Normal * H);
                var xs = Intersection.CurveCurve(region, cutter, tol, tol);
                if (xs != null)
                    foreach (var ev in xs)
                        if (ev.IsPoint) ts.Add(ev.ParameterA);
            }
            if (ts.Count == 0) return new List<Curve> { region };
            ts.Sort();
            var parts = region.Split(ts);
            var kept = new List<Curve>();
            if (parts != null)
                foreach (var p in parts)
                    if (p != null && p.GetLength() > tol) kept.Add(p);
            return kept.Count > 0 ? kept : new List<Curve> { region };
        }

        /// <summary>
        /// Nearest start or end point, among the open curves in the list, to guess; closed curves
        /// have no free ends and are skipped.
        /// </summary>
        private static Point3d ClosestFreeEnd(List<Curve> pieces, Point3d guess)
        {
            Point3d best = guess;
            double bd = double.MaxValue;
            if (pieces != null)
                foreach (var p in pieces)
                {
                    if (p == null || p.IsClosed) continue;
                    foreach (var q in new[] { p.PointAtStart, p.PointAtEnd })
                    {
                        double dq = q.DistanceTo(guess);
                        if (dq < bd) { bd = dq; best = q; }
                    }
                }
            return best;
        }

        /// <summary>
        /// Largest offset on the profile's own side (offsetSign times d) among the profile's
        /// crossings with a cutter across station sKink. It is 0 when there are no crossings or all
        /// lie on the other side.
        /// </summary>
        private static double FrontOffsetAtS(Curve profile, FlowFrame frame, double sKink, double offsetSign, double H, double tol)
        {
            var pc = frame.Origin + frame.Along * sKink;
            var cut = new LineCurve(pc - frame.Normal * H, pc + frame.Normal * H);
            var xs = Intersection.CurveCurve(profile, cut, tol, tol);
            double span = 0.0;
            if (xs != null)
                foreach (var ev in xs)
                    if (ev.IsPoint) { frame.Decompose(ev.PointA, out double a, out double d); span = Math.Max(span, offsetSign * d); }
            return span;
        }

        /// <summary>
        /// Builds a closed polygon covering the band behind a target leg. The leg is extended
        /// straight by extend at both ends and sampled at 25 points, and each point is pushed by
        /// big along the normal, away from the profile side. The forward points followed by the
        /// reversed pushed points form the outline; fewer than two usable samples give null.
        /// </summary>
        private static Curve BacksideRegion(Curve leg, double offsetSign, double extend, double big, double tol)
        {
            if (leg == null) return null;
            var ext = leg.Extend(CurveEnd.Both, extend, CurveExtensionStyle.Line) ?? leg;
            int N = 24;
            var fwd = new List<Point3d>();
            var fwdBig = new List<Point3d>();
            for (int k = 0; k <= N; k++)
            {
                double tp = ext.Domain.ParameterAt(k / (double)N);
                var P = ext.PointAt(tp);
                var nrm = Vector3d.CrossProduct(ext.TangentAt(tp), Vector3d.ZAxis);
                if (!nrm.Unitize()) continue;
                fwd.Add(P);
                fwdBig.Add(P + nrm * (-offsetSign * big));
            }
            if (fwd.Count < 2) return null;
            fwdBig.Reverse();
            fwd.AddRange(fwdBig);
            fwd.Add(fwd[0]);
            return new PolylineCurve(fwd);
        }

        /// <summary>
        /// Boolean difference of a panel minus region, keeping the longest result; when the
        /// difference returns nothing, the panel is kept unchanged.
        /// </summary>
        private static Curve DiffOne(Curve panel, Curve region, double tol)
        {
            var d = Curve.CreateBooleanDifference(panel, region, tol);
            if (d == null || d.Length == 0) return panel;
            return d.OrderByDescending(c => c.GetLength()).FirstOrDefault();
        }

        /// <summary>
        /// Flows every segment of a region and returns the longest joined curve, or null when
        /// nothing joins. The bias applies only when both bounds are finite, so infinite bounds
        /// flow with plain normals.
        /// </summary>
        private static Curve FlowClosedRegion(Curve region, FlowFrame frame, double sLo, double sHi, double tol)
        {
            if (region == null) return null;
            bool bias = !double.IsInfinity(sLo) && !double.IsInfinity(sHi);
            if (bias) frame.SetSpanBias(sLo, sHi);
            try
            {
                var segs = region.DuplicateSegments();
                if (segs == null || segs.Length == 0) segs = new[] { region };
                var flowed = new List<Curve>();
                foreach (var seg in segs)
                {
                    var fl = FlowSegment(seg, frame, tol, out _);
                    if (fl != null && fl.GetLength() > tol) flowed.Add(fl);
                }
                var joined = Curve.JoinCurves(flowed, tol);
                if (joined == null) return null;
                return joined.OrderByDescending(c => c.GetLength()).FirstOrDefault();
            }
            finally { if (bias) frame.ClearSpanBias(); }
        }

        /// <summary>
        /// Builds a cap from the start of a to the end of b: each end gets the normal of its
        /// tangent, the two infinite normal lines are intersected, and two lines meet at that apex.
        /// Returns false when a normal is degenerate or the lines do not meet, as with parallel
        /// normals.
        /// </summary>
        private static bool TryTightCap(Curve a, Curve b, double tol, out Point3d apex, out Curve capIn, out Curve capOut)
        {
            apex = Point3d.Unset; capIn = null; capOut = null;
            Point3d A = a.PointAtStart;
            Point3d B = b.PointAtEnd;
            Vector3d nA = Vector3d.CrossProduct(a.TangentAtStart, Vector3d.ZAxis);
            Vector3d nB = Vector3d.CrossProduct(b.TangentAtEnd, Vector3d.ZAxis);
            if (!nA.Unitize() || !nB.Unitize()) return false;
            var lineA = new Rhino.Geometry.Line(A, A + nA);
            var lineB = new Rhino.Geometry.Line(B, B + nB);
            if (!Rhino.Geometry.Intersect.Intersection.LineLine(lineA, lineB, out double ta, out _, tol, false)) return false;
            apex = lineA.PointAt(ta);
            capIn = new LineCurve(A, apex);
            capOut = new LineCurve(apex, B);
            return true;
        }

        /// <summary>
        /// Bridges a convex gap from e0 to e1 around corner. The apex sits on the bisector of the
        /// directions from corner to each end, at their mean distance H. Example: corner at the
        /// origin, e0 (2,0) and e1 (0,2) give H 2 and an apex near (1.414,1.414), 1.53 from each
        /// end, so two lines come back. An apex within ConvexCollapse of an end gives one straight
        /// line, and hasApex stays false.
        /// </summary>
        private static Curve[] ConvexBridge(Point3d e0, Point3d e1, Point3d corner, out Point3d apex, out bool hasApex)
        {
            apex = Point3d.Unset;
            hasApex = false;
            double H = 0.5 * (e0.DistanceTo(corner) + e1.DistanceTo(corner));
            Vector3d uA = e0 - corner; Vector3d uB = e1 - corner;
            uA.Unitize(); uB.Unitize();
            var sum = uA + uB;
            Point3d e = sum.Unitize() ? corner + sum * H : e0 + (e1 - e0) * 0.5;
            if (e.DistanceTo(e0) < ConvexCollapse || e.DistanceTo(e1) < ConvexCollapse)
                return new Curve[] { new LineCurve(e0, e1) };
            apex = e;
            hasApex = true;
            return new Curve[] { new LineCurve(e0, e), new LineCurve(e, e1) };
        }

        /// <summary>
        /// Point of pts nearest q; a null or empty list returns q itself.
        /// </summary>
        private static Point3d NearestPoint(List<Point3d> pts, Point3d q)
        {
            if (pts == null || pts.Count == 0) return q;
            Point3d best = pts[0];
            double bd = best.DistanceTo(q);
            foreach (var pt in pts)
            {
                double dq = pt.DistanceTo(q);
                if (dq < bd) { bd = dq; best = pt; }
            }
            return best;
        }

        /// <summary>
        /// Repeatedly finds the first point self-intersection and splits the curve at its two
        /// parameters a and b. It keeps the piece whose middle lies farthest from the middle of the
        /// a-to-b stretch, so that stretch, the loop, is thrown away. Stops when no crossing
        /// remains, the parameters are within tol, a split fails, or the 64-pass guard is reached,
        /// which sets hitCap.
        /// </summary>
        private static Curve RemoveSelfLoops(Curve curve, double tol, out List<Point3d> crossings, out bool hitCap)
        {
            crossings = new List<Point3d>();
            Curve cur = curve.DuplicateCurve();
            int hops = 0;
            while (hops++ < 64)
            {
                var self = Intersection.CurveSelf(cur, tol);
                if (self == null || self.Count == 0) break;
                IntersectionEvent ev = self.FirstOrDefault(e => e.IsPoint);
                if (ev == null) break;
                double a = Math.Min(ev.ParameterA, ev.ParameterB);
                double b = Math.Max(ev.ParameterA, ev.ParameterB);
                if (b - a < tol) break;
                var cross = cur.PointAt(a);
                var loopMid = cur.PointAt(0.5 * (a + b));
                var parts = cur.Split(new[] { a, b });
                if (parts == null || parts.Length < 2) break;
                var keep = parts.OrderByDescending(p => p.PointAt(p.Domain.Mid).DistanceTo(loopMid)).First();
                keep.MakeClosed(tol);
                cur = keep;
                crossings.Add(cross);
            }
            hitCap = hops >= 64;
            return cur;
        }

        /// <summary>
        /// Rounds the corner at cp of a closed curve. It finds the segment ending at cp and the one
        /// starting there (within 10*tol), fillets them with a radius capped at 45 percent of the
        /// shorter one, and rejoins the result with the other segments. Example: radius 1.2 and
        /// segments of length 2 and 5 give r = min(1.2, 0.9) = 0.9. Returns null when no such
        /// corner is found, r is tol or less, filleting fails or the joined curve is open.
        /// </summary>
        private static Curve FilletAtPoint(Curve closed, Point3d cp, double radius, double tol)
        {
            var segs = closed.DuplicateSegments();
            if (segs == null || segs.Length < 2) return null;
            int iEnd = -1, iStart = -1;
            for (int i = 0; i < segs.Length; i++)
            {
                if (segs[i].PointAtEnd.DistanceTo(cp) <= tol * 10) iEnd = i;
                if (segs[i].PointAtStart.DistanceTo(cp) <= tol * 10) iStart = i;
            }
            if (iEnd < 0 || iStart < 0 || iEnd == iStart) return null;
            double r = Math.Min(radius, 0.45 * Math.Min(segs[iEnd].GetLength(), segs[iStart].GetLength()));
            if (r <= tol) return null;
            var fillets = Curve.CreateFilletCurves(segs[iEnd], cp, segs[iStart], cp, r, true, true, false, tol, RhinoMath.ToRadians(1.0));
            if (fillets == null || fillets.Length == 0) return null;
            var all = new List<Curve>();
            for (int i = 0; i < segs.Length; i++)
            {
                if (i == iEnd || i == iStart) continue;
                all.Add(segs[i]);
            }
            all.AddRange(fillets);
            var joined = Curve.JoinCurves(all, tol);
            var best = joined?.OrderByDescending(c => c.GetLength()).FirstOrDefault();
            if (best == null || !best.IsClosed) return null;
            return best;
        }

        /// <summary>
        /// Chooses how to rebuild one flowed segment and names the choice in route. Arcs try
        /// FlowArc. Lines nearly parallel to the source line follow an offset of the target. Other
        /// lines become the chord between their flowed ends. Everything else, including failed arc
        /// or offset attempts, is resampled into an interpolated curve. A zero-length line returns
        /// null with route "point".
        /// </summary>
        private static Curve FlowSegment(Curve seg, FlowFrame frame, double tol, out string route)
        {
            if (seg.TryGetArc(out Arc arc, tol) && arc.IsValid && !seg.IsLinear(tol))
            {
                var fa = FlowArc(arc, frame, tol);
                if (fa != null)
                {
                    route = "arc";
                    return fa;
                }
                route = "nurbs";
                return FlowToNurbs(seg, frame, tol);
            }
            if (seg.IsLinear(tol))
            {
                Point3d A = seg.PointAtStart;
                Point3d B = seg.PointAtEnd;
                Vector3d d = B - A;
                if (!d.Unitize())
                {
                    route = "point"; return null;
                }
                if (Math.Abs(d * frame.Along) >= ParallelDot)
                {
                    var par = FlowParallelByOffset(A, B, frame, tol);
                    if (par != null) { route = "offset"; return par; }
                    route = "nurbs";
                    return FlowToNurbs(seg, frame, tol);
                }
                // A non-parallel line is rebuilt from its two flowed ends only, so any bending of
                // the target along it is not followed.
                route = "line";
                return new LineCurve(frame.Flow(A), frame.Flow(B));
            }
            route = "nurbs";
            return FlowToNurbs(seg, frame, tol);
        }

        /// <summary>
        /// Rebuilds a line running along the source direction as the target span between its mapped
        /// ends, offset by the ends' mean d. Offset is tried with both signs because the side it
        /// moves to depends on the span's direction, and the candidate whose midpoint is nearest
        /// the flowed midpoint is kept. The copy is reversed when the line runs against the target,
        /// and its ends are set exactly on the flowed end points.
        /// </summary>
        private static Curve FlowParallelByOffset(Point3d p0, Point3d p1, FlowFrame frame, double tol)
        {
            frame.Decompose(p0, out double sA, out double dA);
            frame.Decompose(p1, out double sB, out double dB);
            double offs = 0.5 * (dA + dB);
            if (!frame.ParamAt(sA, out double tA) || !frame.ParamAt(sB, out double tB)) return null;
            bool rev = tB < tA;
            double lo = Math.Min(tA, tB);
            double hi = Math.Max(tA, tB);
            if (hi - lo < 1e-9) return null;
            var lakSpan = frame.Target.Trim(lo, hi);
            if (lakSpan == null) return null;
            var midIn = frame.Flow(0.5 * (p0 + p1));
            Curve best = null;
            if (Math.Abs(offs) < tol)
            {
                best = lakSpan;
            }
            else
            {
                var cands = new List<Curve>();
                foreach (double sign in new[] { offs, -offs })
                {
                    var results = lakSpan.Offset(Plane.WorldXY, sign, tol, CurveOffsetCornerStyle.None);
                    if (results != null) cands.AddRange(results.Where(c => c != null));
                }
                double bestDist = double.MaxValue;
                foreach (var c in cands)
                {
                    var mid = c.PointAtNormalizedLength(0.5);
                    double dist = mid.DistanceTo(midIn);
                    if (dist < bestDist) { bestDist = dist; best = c; }
                }
            }
            if (best == null) return null;
            best = best.DuplicateCurve();
            if (rev) best.Reverse();
            best.SetStartPoint(frame.Flow(p0));
            best.SetEndPoint(frame.Flow(p1));
            return best;
        }

        /// <summary>
        /// Passes a new arc through the flowed start, middle and end, then checks four more flowed
        /// samples; if any lies farther than tol from that arc, null is returned so the caller
        /// resamples instead.
        /// </summary>
        private static Curve FlowArc(Arc arc, FlowFrame frame, double tol)
        {
            var ac = new ArcCurve(arc);
            Point3d s = frame.Flow(ac.PointAtNormalizedLength(0.0));
            Point3d m = frame.Flow(ac.PointAtNormalizedLength(0.5));
            Point3d e = frame.Flow(ac.PointAtNormalizedLength(1.0));
            var fa = new Arc(s, m, e);
            if (!fa.IsValid) return null;
            var fc = new ArcCurve(fa);
            foreach (double k in new[] { 0.2, 0.35, 0.65, 0.8 })
            {
                var pp = frame.Flow(ac.PointAtNormalizedLength(k));
                if (fc.ClosestPoint(pp, out double tt) && fc.PointAt(tt).DistanceTo(pp) > tol)
                    return null;
            }
            return fc;
        }

        /// <summary>
        /// Samples the segment at its NURBS Greville points. When those are fewer than TurnSamples
        /// asks for, it uses nn+1 points spaced evenly by length instead. Every sample is flowed
        /// and a degree-3 curve is interpolated through them, with a polyline as the fallback.
        /// </summary>
        private static Curve FlowToNurbs(Curve seg, FlowFrame frame, double tol)
        {
            var nc = seg.ToNurbsCurve();
            var src = new List<Point3d>();
            if (nc != null)
            {
                var grev = nc.GrevilleParameters();
                if (grev != null) foreach (double t in grev) src.Add(nc.PointAt(t));
            }
            frame.Decompose(seg.PointAtStart, out double s0, out _);
            frame.Decompose(seg.PointAtEnd, out double s1, out _);
            int need = frame.TurnSamples(s0, s1);
            if (src.Count < Math.Max(2, need))
            {
                int nn = Math.Max(2, need);
                src.Clear();
                for (int i = 0; i <= nn; i++) src.Add(seg.PointAtNormalizedLength(i / (double)nn));
            }
            var pts = new List<Point3d>(src.Count);
            foreach (var p in src) pts.Add(frame.Flow(p));
            var ci = pts.Count >= 2 ? Curve.CreateInterpolatedCurve(pts, 3) : null;
            if (ci != null) return ci;
            if (pts.Count < 2) return null;
            return new PolylineCurve(pts);
        }

        /// <summary>
        /// Yields n+1 points spaced evenly by length, both ends included.
        /// </summary>
        private static IEnumerable<Point3d> SamplePoints(Curve c, int n)
        {
            for (int i = 0; i <= n; i++) yield return c.PointAtNormalizedLength(i / (double)n);
        }

        /// <summary>
        /// Smallest radius of curvature among 65 evenly spaced parameters; returns -1 when every
        /// sample is essentially straight.
        /// </summary>
        internal static double MinRadiusOfCurvature(Curve target)
        {
            double rMin = double.MaxValue;
            for (int k = 0; k <= 64; k++)
            {
                var kk = target.CurvatureAt(target.Domain.ParameterAt(k / 64.0));
                double len = kk.Length;
                if (len > 1e-9) rMin = Math.Min(rMin, 1.0 / len);
            }
            return rMin == double.MaxValue ? -1 : rMin;
        }

        /// <summary>
        /// Holds the source frame (Origin, Along, Normal), the knot map and the target, and turns
        /// any point into its flowed position. Its only changing state is the span bias, so whoever
        /// sets the bias must clear it before an unrelated flow.
        /// </summary>
        private sealed class FlowFrame
        {
            public Vector3d Along { get; }
            public Vector3d Normal { get; }
            public Curve Target { get; }
            public Point3d Origin => _origin;
            /// <summary>
            /// lo 1 above hi 0 marks the bias as off, because Flow applies it only when hi exceeds
            /// lo.
            /// </summary>
            private double _biasLo = 1.0, _biasHi = 0.0;

            private readonly Point3d _origin;
            private readonly double _targetLen;
            private readonly double[] _srcKnots, _dstKnots;
            private readonly double _loSlope, _hiSlope;

            public FlowFrame(Point3d origin, Vector3d along, Vector3d normal, Curve target, double targetLen, double[] srcKnots, double[] dstKnots)
            {
                _origin = origin; Along = along; Normal = normal; Target = target; _targetLen = targetLen;
                _srcKnots = srcKnots; _dstKnots = dstKnots;
                int n = srcKnots.Length;
                // The end slopes for extrapolation are computed once. SegSlope never returns a
                // near-zero value, so InvMapS can divide by them.
                _loSlope = SegSlope(0);
                _hiSlope = SegSlope(n - 2);
            }

            private double SegSlope(int i)
            {
                if (i < 0 || i + 1 >= _srcKnots.Length) return 1.0;
                double sspan = _srcKnots[i + 1] - _srcKnots[i];
                if (sspan <= 1e-12) return 1.0;
                double m = (_dstKnots[i + 1] - _dstKnots[i]) / sspan;
                return Math.Abs(m) <= 1e-9 ? 1.0 : m;
            }

            /// <summary>
            /// The same piecewise map as EvalMapping, from source s to target arc length, using the
            /// cached end slopes.
            /// </summary>
            public double MapS(double s)
            {
                int n = _srcKnots.Length;
                if (s <= _srcKnots[0]) return _dstKnots[0] + (s - _srcKnots[0]) * _loSlope;
                if (s >= _srcKnots[n - 1]) return _dstKnots[n - 1] + (s - _srcKnots[n - 1]) * _hiSlope;
                for (int i = 1; i < n; i++)
                    if (s <= _srcKnots[i])
                    {
                        double span = _srcKnots[i] - _srcKnots[i - 1];
                        if (span <= 1e-12) return _dstKnots[i];
                        double f = (s - _srcKnots[i - 1]) / span;
                        return _dstKnots[i - 1] + f * (_dstKnots[i] - _dstKnots[i - 1]);
                    }
                return _dstKnots[n - 1];
            }

            /// <summary>
            /// Target arc length back to source s, as in EvalMappingInverse.
            /// </summary>
            public double InvMapS(double sp)
            {
                int n = _dstKnots.Length;
                if (sp <= _dstKnots[0]) return _srcKnots[0] + (sp - _dstKnots[0]) / _loSlope;
                if (sp >= _dstKnots[n - 1]) return _srcKnots[n - 1] + (sp - _dstKnots[n - 1]) / _hiSlope;
                for (int i = 1; i < n; i++)
                    if (sp <= _dstKnots[i])
                    {
                        double span = _dstKnots[i] - _dstKnots[i - 1];
                        if (span <= 1e-12) return _srcKnots[i - 1];
                        double f = (sp - _dstKnots[i - 1]) / span;
                        return _srcKnots[i - 1] + f * (_srcKnots[i] - _srcKnots[i - 1]);
                    }
                return _srcKnots[n - 1];
            }

            /// <summary>
            /// Arc length from the target start to t, turned back into source s; Run uses it to
            /// place kink stations on the source line.
            /// </summary>
            public double SourceSAtParam(double t)
            {
                double acc = Target.GetLength(new Interval(Target.Domain.T0, t));
                return InvMapS(acc);
            }

            /// <summary>
            /// s is the distance along the source line from Origin; d is the signed distance across
            /// it, along Normal.
            /// </summary>
            public void Decompose(Point3d p, out double s, out double d)
            {
                var r = p - _origin;
                s = r * Along;
                d = r * Normal;
            }

            /// <summary>
            /// Target parameter for source s. The mapped arc length is clamped to the target, so
            /// everything before its start or past its end lands on an end point. Returns false
            /// when the length lookup fails.
            /// </summary>
            public bool ParamAt(double s, out double t)
            {
                double desired = Math.Max(0.0, Math.Min(_targetLen, MapS(s)));
                return Target.LengthParameter(desired, out t);
            }

            public void SetSpanBias(double lo, double hi) { _biasLo = lo; _biasHi = hi; }
            public void ClearSpanBias() { _biasLo = 1.0; _biasHi = 0.0; }

            /// <summary>
            /// Maps p to the target point at its mapped arc length, moved by d along Tangent x Z
            /// there. With the bias active, the tangent is read at s clamped inside the bias span
            /// by lim (1e-4, or a quarter of the span if smaller), so a point at a kink station
            /// takes the normal of its own leg. Example: bias [5,8] and s 8 read the tangent at
            /// 7.9999. A failed lookup returns p unchanged; a degenerate normal drops the offset.
            /// </summary>
            public Point3d Flow(Point3d p)
            {
                Decompose(p, out double s, out double d);
                double tCur;
                if (!ParamAt(s, out tCur)) return p;
                var onT = Target.PointAt(tCur);
                double sForN = s;
                double tForN = tCur;
                if (_biasHi > _biasLo)
                {
                    double lim = Math.Min(1e-4, 0.25 * (_biasHi - _biasLo));
                    sForN = Math.Min(Math.Max(s, _biasLo + lim), _biasHi - lim);
                }
                // If the biased lookup fails, the unbiased parameter is used.
                if (sForN != s && !ParamAt(sForN, out tForN)) tForN = tCur;
                Vector3d n = Vector3d.CrossProduct(Target.TangentAt(tForN), Vector3d.ZAxis);
                if (!n.Unitize()) return onT;
                return onT + n * d;
            }

            /// <summary>
            /// Estimates how many samples a segment needs from how far the target turns between its
            /// mapped ends. Tangent angles are summed over 12 steps, and the count is one sample
            /// per 2 degrees plus one, clamped to 2..300. Example: a 90 degree turn gives 46.
            /// Returns 8 when a parameter lookup fails.
            /// </summary>
            public int TurnSamples(double s0, double s1)
            {
                if (!ParamAt(s0, out double tA) || !ParamAt(s1, out double tB)) return 8;
                double ta = Math.Min(tA, tB), tb = Math.Max(tA, tB);
                double turn = 0.0;
                Vector3d prev = Vector3d.Unset;
                int M = 12;
                for (int k = 0; k <= M; k++)
                {
                    var ti = ta + (tb - ta) * k / (double)M;
                    var cur = Target.TangentAt(ti);
                    if (prev.IsValid) turn += Vector3d.VectorAngle(prev, cur);
                    prev = cur;
                }
                int extra = (int)Math.Ceiling(turn * 180.0 / Math.PI / 2.0) + 1;
                return Math.Max(2, Math.Min(300, extra));
            }
        }
    }
}
