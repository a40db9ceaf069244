using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoPropertySync
{
    /// <summary>
    /// The window generator. Each glass part is developed along its plan path (accumulated plan
    /// length, height). Its boundary loops are offset by the frame thickness in that development
    /// and mapped back to 3d. The resulting outlines split the glass into panes and frame bands.
    /// Frame bands are thickened by the depth, centered on the surface.
    /// </summary>
    public static class WindowFrameEngine
    {
        /// <summary>
        /// IsSmoothManifoldEdge takes this angle in radians; edges folded by less than it keep
        /// their faces in one part.
        /// </summary>
        const double KinkAngle = 0.03490658503988659; // 2 degrees; above this a pleat is a real kink.

        public const string CollapseNote =
            "Frame offset collapsed - pane smaller than twice the thickness (glass passed through unframed).";

        /// <summary>
        /// Splits the shell at real kinks first, then frames every part independently. A part
        /// that cannot be framed is passed through as glass.
        /// </summary>
        public static bool BuildAll(Brep glass, double thickness, double depth, double tol,
                                    List<Brep> glassOut, List<Brep> frameOut,
                                    List<Curve> outlines, List<string> notes)
        {
            bool built = false;
            foreach (Brep part in SplitAtKinks(glass, tol))
            {
                // Each kink-free part is framed on its own, so a part that fails does not stop the
                // other parts from being framed.
                if (Build(part, thickness, depth, tol, glassOut, frameOut, outlines, out string note))
                {
                    built = true;
                    if (note != null) notes?.Add(note);
                }
                else
                {
                    // Parts that fail are still emitted as glass, so the total output always
                    // covers the whole input shell.
                    glassOut.Add(part); // unframed, never lost
                    if (note != null) notes?.Add(note);
                }
            }
            // True when at least one part was framed, even if other parts went through unframed.
            return built;
        }

        /// <summary>
        /// Faces are one shell where two faces share a smooth edge; breaks happen only at
        /// detected kinks. Union–find over smooth edges.
        /// </summary>
        public static List<Brep> SplitAtKinks(Brep glass, double tol)
        {
            if (glass == null) return new List<Brep>();
            // A single face has no shared edges to test, so it is returned whole without running
            // the union-find.
            if (glass.Faces.Count <= 1) return new List<Brep> { glass };
            int n = glass.Faces.Count;
            int[] parent = Enumerable.Range(0, n).ToArray();

            // Path halving keeps the trees shallow while the roots are looked up repeatedly.
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }

            foreach (BrepEdge edge in glass.Edges)
            {
                int[] faces = edge.AdjacentFaces();
                // Only manifold edges shared by exactly two faces can join faces; naked and
                // non-manifold edges always leave the faces apart.
                if (faces != null && faces.Length == 2 && edge.IsSmoothManifoldEdge(KinkAngle))
                    Union(faces[0], faces[1]);
            }

            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(i);
                if (!groups.TryGetValue(root, out List<int> grp)) groups[root] = grp = new List<int>();
                grp.Add(i);
            }

            var pieces = new List<Brep>();
            foreach (List<int> grp in groups.Values)
            {
                List<Brep> breps = grp.Select(f => glass.Faces[f].DuplicateFace(false)).Where(b => b != null).ToList();
                if (breps.Count == 0) continue;
                if (breps.Count == 1) { pieces.Add(breps[0]); continue; }
                // When the join fails, the faces are still returned as separate pieces rather than
                // dropped.
                Brep[] joined = Brep.JoinBreps(breps, Math.Max(tol * 10, 1e-6));
                if (joined != null && joined.Length > 0) pieces.AddRange(joined);
                else pieces.AddRange(breps);
            }
            return pieces;
        }

        public static bool Build(Brep glass, double thickness, double depth, double tol,
                                 List<Brep> glassOut, List<Brep> frameOut,
                                 List<Curve> outlines, out string note)
        {
            note = null;
            if (glass == null || glass.Faces.Count == 0) { note = "No glass geometry."; return false; }
            if (thickness <= tol) { note = "Thickness is zero - nothing to frame."; return false; }

            // 1. The plan development: the faces' horizontal isos projected and joined into an open path.
            Curve planPath = PlanPath(glass, tol, out note);
            if (planPath == null) return false;
            double planLength = planPath.GetLength();
            if (planLength < tol) { note = "Degenerate plan path."; return false; }

            // 2. The glass boundary loops (model space, 3d), longest first.
            Curve[] raw = glass.DuplicateNakedEdgeCurves(true, true) ?? new Curve[0];
            Curve[] joined = Curve.JoinCurves(raw, Math.Max(tol * 10, 1e-6)) ?? new Curve[0];
            List<Curve> loops = joined.Where(c => c != null && c.IsClosed).ToList();
            if (loops.Count == 0) { note = "No closed boundary loop found."; return false; }
            loops.Sort((a, b) => b.GetLength().CompareTo(a.GetLength()));

            // 3. Per loop: develop -> offset -> map back. The outer loop offsets inward, holes outward.
            var frameCurves = new List<Curve>();
            var region2d = new List<(Curve region, bool inward)>();
            for (int li = 0; li < loops.Count; li++)
            {
                // Loops are sorted longest first, so index 0 is taken as the outer boundary; every
                // later loop is treated as a hole and offset outward.
                bool inward = li == 0;
                // DevelopLoop flattens this loop through to2d, so its offset and the region tests
                // later run in the same development coordinates.
                Curve flat = DevelopLoop(loops[li], p => to2d(p));
                if (flat == null) continue;
                Curve offset = Offset2D(flat, thickness, inward, tol);
                if (offset == null)
                {
                    // Only a collapsed outer offset aborts the part; a hole whose offset fails is
                    // skipped and simply gets no frame band of its own.
                    if (inward) { note = CollapseNote; return false; }
                    continue;
                }
                Curve mapped = MapBack(offset, planPath, planLength, from2d, tol);
                if (mapped == null) continue;
                frameCurves.Add(mapped);
                region2d.Add((offset, inward));
                outlines?.Add(mapped);
            }
            if (frameCurves.Count == 0) { note = "No frame outline could be built."; return false; }

            // 4. Cut the glass with the outlines and classify by region in the 2d development.
            Brep[] pieces = glass.Split(frameCurves, Math.Max(tol * 2, 1e-6));
            // Fewer than two pieces means the outlines did not cut the surface, so there is
            // nothing to tell apart as glass and frame.
            if (pieces == null || pieces.Length < 2)
            {
                note = "Surface split by the frame outline failed.";
                return false;
            }

            var frameBands = new List<Brep>();
            var glassPieces = new List<Brep>();
            foreach (Brep piece in pieces)
            {
                if (piece == null) continue;
                // The probe is pulled onto the piece itself, so the containment test samples a
                // point that really lies on that piece.
                Point3d probe = ProbeOn(piece);
                Point3d flatProbe = to2d(probe);
                bool inGlass = true;
                foreach (var region in region2d)
                {
                    PointContainment c = region.region.Contains(flatProbe, Plane.WorldXY, tol);
                    // A piece is glass only when it lies inside the inward outer offset and
                    // outside every hole offset; anything else is a frame band.
                    if (region.inward && c != PointContainment.Inside) { inGlass = false; break; }
                    if (!region.inward && c == PointContainment.Inside) { inGlass = false; break; }
                }
                if (inGlass) glassPieces.Add(piece);
                else frameBands.Add(piece);
            }
            // The pieces become glass only once the part is framed; a failed part is passed
            // through whole by BuildAll.
            if (frameBands.Count == 0) { note = "Split produced no frame band."; return false; }
            glassOut.AddRange(glassPieces);

            // 5. Each band is thickened by depth, centered on the surface.
            Brep[] bandJoin = Brep.JoinBreps(frameBands, Math.Max(tol * 10, 1e-6)) ?? frameBands.ToArray();
            foreach (Brep band in bandJoin)
            {
                if (band == null) continue;
                // With a depth at or below tolerance the band is returned flat rather than
                // attempting a degenerate offset.
                if (depth <= tol) { frameOut.Add(band); continue; }
                var thick = ThickenCentered(band, depth, tol);
                if (thick != null) frameOut.Add(thick);
                else { frameOut.Add(band); note = note ?? "Frame thickening failed on a band - returned unthickened."; }
            }
            return true;

            // model (x, y, z) -> 2d development (accumulated plan length, z)
            Point3d to2d(Point3d p)
            {
                double t;
                planPath.ClosestPoint(new Point3d(p.X, p.Y, 0), out t);
                // The development x is the plan length from the path start to the closest point of
                // the point's plan projection; the height passes through unchanged.
                return new Point3d(planPath.GetLength(new Interval(planPath.Domain.T0, t)), p.Z, 0);
            }
            // 2d development (accumulated plan length, z) -> model (x, y, z)
            Point3d from2d(Point3d flat)
            {
                // The station is clamped to [0, planLength], so a point offset past either path
                // end maps onto the end point and not off the path.
                double s = Math.Max(0, Math.Min(planLength, flat.X));
                double t;
                planPath.LengthParameter(s, out t);
                Point3d pt = planPath.PointAt(t);
                return new Point3d(pt.X, pt.Y, flat.Y);
            }
        }

        /// <summary>
        /// Derives the plan path from the surface itself: every face's surface is evaluated at its
        /// domain mid; the more vertical of the two UV directions is taken as the vertical ruling,
        /// the iso across it is trimmed to the face, projected to XY and collected. The collected
        /// curves are joined and the longest result is the path. Fails (null) when a face is not
        /// vertical or the path is closed.
        /// </summary>
        public static Curve PlanPath(Brep glass, double tol, out string note)
        {
            note = null;
            var candidates = new List<Curve>();
            foreach (BrepFace face in glass.Faces)
            {
                Surface srf = face.UnderlyingSurface();
                double u = face.Domain(0).Mid;
                double v = face.Domain(1).Mid;
                Point3d unused;
                Vector3d[] derivs;
                if (!srf.Evaluate(u, v, 1, out unused, out derivs) || derivs.Length < 2)
                {
                    note = "Surface evaluation failed.";
                    return null;
                }
                Vector3d du = derivs[0];
                Vector3d dv = derivs[1];
                if (!du.Unitize() || !dv.Unitize()) { note = "Degenerate surface directions."; return null; }

                // Vertical ruling = the MORE vertical of the two directions. If even that one is
                // not (near) vertical, the development does not apply to this surface.
                bool isoIsV = Math.Abs(dv.Z) > Math.Abs(du.Z);
                Vector3d vert = isoIsV ? dv : du;
                // A ruling steeper than about 64 degrees from horizontal (|z| of 0.9) is accepted
                // as vertical; anything flatter rejects the whole part.
                if (Math.Abs(vert.Z) < 0.9)
                {
                    note = "Glass surface is not vertical - the development assumes vertical ruling.";
                    return null;
                }
                int d = isoIsV ? 0 : 1;
                // The iso at constant v runs along u (direction 0), i.e. across the vertical
                // ruling, giving the horizontal run of the face.
                Curve iso = srf.IsoCurve(d, isoIsV ? v : u);
                iso = iso.Trim(face.Domain(d)) ?? iso;
                Curve plan = Curve.ProjectToPlane(iso, Plane.WorldXY);
                // Isos that project to a point, such as on a flat horizontal face, contribute
                // nothing to the path.
                if (plan == null || plan.GetLength() <= tol) continue;
                candidates.Add(plan);
            }
            if (candidates.Count == 0) { note = "No plan path could be derived."; return null; }

            // The per-face plan isos are joined; the longest result is the path.
            Curve[] cjoined = Curve.JoinCurves(candidates, Math.Max(tol * 10, 1e-6));
            // Only the longest joined curve is kept; faces whose isos do not join to it are not
            // represented in the development.
            Curve path = cjoined?.OrderByDescending(c => c.GetLength()).FirstOrDefault();
            if (path == null) { note = "Plan isos would not join into one path."; return null; }
            // A closed path has no single start station, so the accumulated plan length would jump
            // at the seam.
            if (path.IsClosed) { note = "Closed plan loop (cylinder-like glass) has no seamless development."; return null; }
            return path;
        }

        static List<double> SampleParams(Curve curve, int count)
        {
            var ts = new List<double>();
            double[] div = curve.DivideByCount(count, true);
            if (div != null) ts.AddRange(div);
            double from = curve.Domain.T0;
            int guard = 0;
            // Adding the tangent kinks keeps the sharp corners of the loop, so the developed
            // polyline does not round them off; the guard caps the loop at 2048 steps.
            while (guard++ < 2048 && curve.GetNextDiscontinuity(Continuity.G1_locus_continuous,
                    from, curve.Domain.T1, out double t))
            {
                ts.Add(t);
                from = t;
            }
            ts.Sort();
            return ts;
        }

        static Curve DevelopLoop(Curve loop, Func<Point3d, Point3d> to2d)
        {
            var pts = new List<Point3d>();
            foreach (double t in SampleParams(loop, 64))
            {
                Point3d p = to2d(loop.PointAt(t));
                // Consecutive near-identical points are dropped, so a kink that coincides with a
                // division point is not added twice.
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-9) pts.Add(p);
            }
            if (pts.Count < 3) return null;
            if (pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9) pts.Add(pts[0]);
            else pts[pts.Count - 1] = pts[0];
            var flat = new PolylineCurve(pts);
            return flat.IsClosed ? flat : null;
        }

        static Curve Offset2D(Curve flat, double distance, bool inward, double tol)
        {
            double flatArea = AreaMassProperties.Compute(flat)?.Area ?? 0;
            if (flatArea <= 0) return null;
            Curve best = null;
            // Both offset sides are tried because the loop's orientation is not known; the inward
            // result must be smaller than the loop and the outward one larger.
            double bestArea = inward ? 0 : double.MaxValue;
            foreach (double sign in new double[] { 1.0, -1.0 })
            {
                Curve[] offset = flat.Offset(Plane.WorldXY, sign * distance, tol, CurveOffsetCornerStyle.Sharp);
                // An offset that splits into several curves or opens up counts as collapsed.
                if (offset == null || offset.Length != 1 || offset[0] == null || !offset[0].IsClosed) continue;
                double area = AreaMassProperties.Compute(offset[0])?.Area ?? 0;
                if (area <= 0) continue;
                if (inward && area < flatArea && area > bestArea) { best = offset[0]; bestArea = area; }
                if (!inward && area > flatArea && area < bestArea) { best = offset[0]; bestArea = area; }
            }
            return best;
        }

        /// <summary>
        /// Maps a flattened offset outline into 3d, segment by segment. A segment at one plan
        /// station becomes a straight line. A segment at one height becomes the plan-path piece
        /// between its stations, lifted to that height. Any other segment becomes a straight line
        /// where the plan-path piece is straight, otherwise an interpolated curve through mapped samples.
        /// </summary>
        static Curve MapBack(Curve flat, Curve planPath, double planLength,
                             Func<Point3d, Point3d> to3d, double tol)
        {
            Curve[] segs = flat.DuplicateSegments();
            if (segs == null || segs.Length == 0) segs = new Curve[] { flat };
            var mapped = new List<Curve>();
            foreach (Curve seg in segs)
            {
                if (seg == null) continue;
                Point3d a = seg.PointAtStart, b = seg.PointAtEnd;
                double dx = Math.Abs(a.X - b.X), dy = Math.Abs(a.Y - b.Y);
                Point3d to3a = to3d(a), to3b = to3d(b);
                bool linear = seg.IsLinear(Math.Max(tol, 1e-9));
                // A segment at one station maps to a vertical line: both ends share the same plan
                // point.
                if (linear && dx <= tol)
                {
                    // A vertical segment at one plan station.
                    mapped.Add(new LineCurve(to3a, to3b));
                    continue;
                }
                if (linear && dy <= tol)
                {
                    // A horizontal segment: a plan-path piece.
                    Curve piece = PlanPiece(planPath, planLength, a.X, b.X);
                    if (piece != null)
                    {
                        // In the development y is the height, so the plan piece is lifted by it.
                        piece.Translate(0, 0, a.Y);
                        mapped.Add(piece);
                        continue;
                    }
                }
                Curve onPath = PlanPiece(planPath, planLength, a.X, b.X);
                if (onPath == null || onPath.IsLinear(Math.Max(tol, 1e-9)))
                {
                    // A straight plan piece (or none): a straight line.
                    mapped.Add(new LineCurve(to3a, to3b));
                }
                else
                {
                    // A slanted piece over a curved plan: sample-follow the 3d map.
                    var polyPts = new List<Point3d>();
                    const int N = 16;
                    // For example, with N = 16 there are 17 samples including both ends of the
                    // segment, which keeps the mapped curve on the curved plan path.
                    for (int i = 0; i <= N; i++) polyPts.Add(to3d(seg.PointAtNormalizedLength(i / (double)N)));
                    Curve interp = Curve.CreateInterpolatedCurve(polyPts, 3);
                    mapped.Add(interp ?? (Curve)new PolylineCurve(polyPts));
                }
            }

            Curve[] joined = Curve.JoinCurves(mapped, Math.Max(tol * 2, 1e-6));
            if (joined == null || joined.Length == 0) return null;
            // A closed join is preferred; otherwise the longest open piece is returned, and it may
            // not fully close the outline.
            return joined.FirstOrDefault(c => c.IsClosed)
                ?? joined.OrderByDescending(c => c.GetLength()).FirstOrDefault();
        }

        /// <summary>The plan-path portion between two development stations.</summary>
        internal static Curve PlanPiece(Curve planPath, double planLength, double sA, double sB)
        {
            // Both stations are ordered and clamped to the path length, so reversed or
            // overshooting segments still give a valid sub-range.
            double s0 = Math.Max(0, Math.Min(planLength, Math.Min(sA, sB)));
            double s1 = Math.Max(0, Math.Min(planLength, Math.Max(sA, sB)));
            if (s1 - s0 < 1e-9) return null;
            if (!planPath.LengthParameter(s0, out double t0)) return null;
            if (!planPath.LengthParameter(s1, out double t1)) return null;
            return planPath.Trim(t0, t1);
        }

        static Point3d ProbeOn(Brep piece)
        {
            Point3d[] v = piece.DuplicateVertices();
            if (v == null || v.Length == 0)
            {
                BoundingBox bb = piece.GetBoundingBox(true);
                Point3d seed = bb.Center;
                return piece.ClosestPoint(seed);
            }
            Point3d mean = Point3d.Origin;
            foreach (Point3d p in v) mean += p;
            mean /= v.Length;
            // The vertex mean can fall outside a non-convex piece, so the centre of the piece's
            // largest mesh face is used instead; it lies inside the piece, away from its edges.
            Point3d seedPt = mean;
            double bestArea = 0;
            foreach (Mesh m in Mesh.CreateFromBrep(piece, MeshingParameters.Default) ?? new Mesh[0])
            {
                if (m == null) continue;
                for (int i = 0; i < m.Faces.Count; i++)
                {
                    MeshFace f = m.Faces[i];
                    Point3d a = m.Vertices[f.A], b = m.Vertices[f.B], c = m.Vertices[f.C];
                    double area = Vector3d.CrossProduct(b - a, c - a).Length;
                    if (f.IsQuad) { Point3d d = m.Vertices[f.D]; area += Vector3d.CrossProduct(c - a, d - a).Length; }
                    if (area > bestArea) { bestArea = area; seedPt = m.Faces.GetFaceCenter(i); }
                }
            }
            return piece.ClosestPoint(seedPt);
        }

        /// <summary>
        /// Thickens a shell by <paramref name="depth"/>, centered on it. A single-face shell first
        /// tries the centered band via Brep.CreateFromOffsetFace; otherwise the shell is offset by
        /// half the depth to one side and then offset into a solid by the full depth.
        /// </summary>
        static Brep ThickenCentered(Brep shell, double depth, double tol)
        {
            if (shell.Faces.Count == 1)
            {
                // One face, offset to both sides as a solid.
                Brep band = Brep.CreateFromOffsetFace(shell.Faces[0], depth * 0.5, tol, true, true);
                if (band != null && band.IsValid) return band;
            }

            // The shell is first moved half the depth to one side, then offset by the full depth
            // back across it, which centers the solid on the original surface.
            Brep[] outerArr = Brep.CreateOffsetBrep(shell, -depth * 0.5, false, true, tol, out _, out _);
            if (outerArr == null || outerArr.Length == 0) return null;
            Brep outer = outerArr[0];
            if (outerArr.Length > 1)
            {
                Brep[] j = Brep.JoinBreps(outerArr, tol);
                if (j != null && j.Length > 0) outer = j[0];
            }
            Brep[] thickArr = Brep.CreateOffsetBrep(outer, depth, true, true, tol, out _, out _);
            if (thickArr != null)
            {
                foreach (Brep thick in thickArr)
                    if (thick != null && thick.IsValid) return thick;
            }
            return null;
        }
    }
}
