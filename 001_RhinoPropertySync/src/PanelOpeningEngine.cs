using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace RhinoPropertySync
{
    /// <summary>
    /// Panelised envelope — splits ONE panel brep around a rectangular opening. The opening is
    /// measured along the panel's plan path (arc length) and in Z, so it follows whatever the
    /// panel stands on — a straight wall, a straight bay, or an angled bay. The pieces are
    /// sorted into glass and wall (or header / parapet / sides).
    /// </summary>
    static class PanelOpeningEngine
    {
        /// <summary>Split one PLACED panel around its opening. v1..v4 are the top, bottom, left
        /// and right margins; in opening mode they are sill, opening height, opening width and
        /// side position (0..1). bottomEdge (optional) orients the plan path and gives the sill
        /// datum; null falls back to the panel's bounding box. A panel that can't be split is
        /// passed through as wall.</summary>
        public static void Build(Brep panel, Curve bottomEdge, bool flip, bool openingMode,
                                 double v1, double v2, double v3, double v4,
                                 PanelOpeningComponent.SplitScheme scheme, double tol,
                                 Result result)
        {
            double tol0 = tol;
            string cut;
            var outline = WindowFrameEngine.PlanPath(panel, tol0, out cut);
            result.Note = cut;
            if (outline == null) { result.Wall.Add(panel); return; }
            // Orient the plan path along the bottom edge (against it when flipped).
            if (bottomEdge != null)
            {
                var edgeDir = bottomEdge.PointAtEnd - bottomEdge.PointAtStart;
                edgeDir.Z = 0;
                if (flip) edgeDir.Reverse();
                var pathDir = outline.TangentAt(outline.Domain.Mid);
                // Flips the path only when the bottom edge has a real plan direction and points
                // against the path's mid tangent. A vertical or zero-length edge leaves the path
                // as is.
                if (edgeDir.Length > tol0 && pathDir * edgeDir < 0) outline.Reverse();
            }
            double planLength = outline.GetLength();
            // Hole levels come from the panel's Z extent; the sill datum is the bottom edge's
            // start when one is given.
            var pb = panel.GetBoundingBox(true);
            // The sill datum may sit above or below the panel's true bottom, so panel height is
            // measured from it rather than from the bounding box.
            double oz0 = bottomEdge != null ? bottomEdge.PointAtStart.Z : pb.Min.Z;
            double oz1 = pb.Max.Z;
            double panelHeightP = oz1 - oz0;
            if (planLength < tol0 * 4 || panelHeightP < tol0 * 4) { result.Note = "Degenerate panel extent - passed through as wall."; result.Wall.Add(panel); return; }
            // Resolve the opening mode into the same four insets the manual mode uses —
            // every path below works from insets.
            if (openingMode)
            {
                // Clamp inputs that exceed the panel so the hole stays inside it.
                double sill = v1, head = v2, openW = v3;
                double side = System.Math.Min(System.Math.Max(v4, 0), 1);
                if (openW > planLength) { openW = planLength; result.Note = "Opening wider than the panel - clamped to full width."; }
                // If the sill alone exceeds the panel, head clamps to 0 and the zero-size check
                // below returns solid wall.
                if (sill + head > panelHeightP) { head = System.Math.Max(0, panelHeightP - sill); result.Note = "Sill + opening height exceed the panel - opening height clamped."; }
                var slack = planLength - openW;
                var left = slack * side;
                var right = slack - left;
                // Converts to insets: top = panel height - sill - head, bottom = sill. Example:
                // height 3.0, sill 0.9, head 1.5 gives top 0.6, bottom 0.9. With slack 2.0 and
                // side 0.25, left is 0.5 and right is 1.5.
                v1 = panelHeightP - sill - head; v2 = sill; v3 = left; v4 = right;
                if (openW < tol0 * 2 || head < tol0 * 2) {
                    // Keeps any clamp note already set rather than overwriting it.
                    result.Note = result.Note ?? "Opening dimensions are zero - solid wall.";
                    result.Wall.Add(panel); return;
                }
            }
            double insetL = v3, insetR = v4, insetT = v1, insetB = v2;
            // Anything under two tolerances is a hair-width strip — drop it to 0 so that edge
            // counts as open.
            if (insetL < tol0 * 2) insetL = 0; if (insetR < tol0 * 2) insetR = 0;
            if (insetT < tol0 * 2) insetT = 0; if (insetB < tol0 * 2) insetB = 0;
            // Rejects only when some margin is set on that axis and what remains is under four
            // tolerances. Zero margins on both sides leave the whole extent as the opening.
            if ((insetL + insetR > 0 && planLength - insetL - insetR < tol0 * 4) || (insetT + insetB > 0 && panelHeightP - insetT - insetB < tol0 * 4)) { result.Note = "Margins consumed the whole panel - no opening (solid wall)."; result.Wall.Add(panel); return; }
            // Hole along the OUTLINE path.
            double sL = insetL, sR = planLength - insetR, z0 = oz0 + insetB, z1 = oz1 - insetT;
            bool hasLeft = insetL > 0, hasRight = insetR > 0, hasTop = insetT > 0, hasBottom = insetB > 0;
            result.OpeningWidth = sR - sL;
            result.OpeningHeight = z1 - z0;
            // No margins at all means the whole panel is the opening, so it goes to glass uncut.
            if (!hasLeft && !hasRight && !hasTop && !hasBottom) { result.Glass.Add(panel); return; }
            var a = new OpeningFrame { planPath = outline, planLength = planLength, hasLeft = hasLeft, sL = sL, tol = tol0, hasRight = hasRight, sR = sR, hasBottom = hasBottom,
                z0 = z0, hasTop = hasTop, z1 = z1 };
            // Vertical cutters overshoot the panel top and bottom by this much so a post cut fully
            // crosses the brep. The floor of 0.001 keeps the overshoot usable when tol is tiny.
            var cTol = System.Math.Max(tol0 * 10, 0.001);
            if (scheme == PanelOpeningComponent.SplitScheme.Ring)
            {
                // RING — ONE glazed pane cut out by one joined frame of sill, head and posts;
                // everything outside it is wall.
                var cutters = new List<Curve>();
                if (hasBottom) cutters.Add(AtLevel(z0, hasLeft ? sL : 0, hasRight ? sR : planLength, ref a));
                if (hasTop)    cutters.Add(AtLevel(z1, hasLeft ? sL : 0, hasRight ? sR : planLength, ref a));
                // A missing sill or head lets the post run past the panel edge by cTol, so the
                // post still cuts clean through that edge.
                if (hasLeft)  cutters.Add(new LineCurve(PlanPt(sL, hasBottom ? z0 : oz0 - cTol, ref a), PlanPt(sL, hasTop ? z1 : oz1 + cTol, ref a)));
                if (hasRight) cutters.Add(new LineCurve(PlanPt(sR, hasBottom ? z0 : oz0 - cTol, ref a), PlanPt(sR, hasTop ? z1 : oz1 + cTol, ref a)));
                // Sill, head and posts are joined into one frame curve so the split yields a
                // single pane inside it. If joining fails, the loose cutters are used instead.
                var joinedC = Curve.JoinCurves(cutters.Where(c => c != null), System.Math.Max(a.tol * 2, 1e-6));
                if (joinedC == null) joinedC = cutters.Where(c => c != null).ToArray();
                var cutC = joinedC.ToList();
                var cagePieces = PanelSplit(new[] { panel }, cutC, ref a);
                // Fewer than two pieces means the split did not happen (PanelSplit returns the
                // source unchanged).
                if (cagePieces.Count < 2) { result.Note = "Opening split failed - panel passed through as wall."; result.Wall.Add(panel); return; }
                var cageWalls = new List<Brep>();
                foreach (var p in cagePieces)
                {
                    var (pcx, pcz) = Centroid(p, ref a);
                    if (InWIN(pcx, pcz, ref a)) result.Glass.Add(p);
                    else cageWalls.Add(p);
                }
                // Join the wall remainder back into connected pieces.
                var cageClean = Brep.JoinBreps(cageWalls, System.Math.Max(a.tol * 10, 1e-6)) ?? cageWalls.ToArray();
                result.Wall.AddRange(cageClean);
                return;
            }
            List<Brep> panes;
            if (scheme == PanelOpeningComponent.SplitScheme.Posts)
            {
                // POSTS — full-height post cuts first; the sill and head then cut only the
                // piece between the posts.
                var cutters = new List<Curve>();
                if (hasLeft)  cutters.Add(new LineCurve(PlanPt(sL, oz0 - cTol, ref a), PlanPt(sL, oz1 + cTol, ref a)));
                if (hasRight) cutters.Add(new LineCurve(PlanPt(sR, oz0 - cTol, ref a), PlanPt(sR, oz1 + cTol, ref a)));
                panes = PanelSplit(new[] { panel }, cutters, ref a);
                var cutters2 = new List<Curve>();
                // Sill and head span only between the posts, or out to the panel ends where a post
                // is absent. These cuts are applied only to the middle pane below.
                if (hasBottom) { var bb = AtLevel(z0, hasLeft ? sL : 0, hasRight ? sR : planLength, ref a); if (bb != null) cutters2.Add(bb); }
                if (hasTop)    { var bt = AtLevel(z1, hasLeft ? sL : 0, hasRight ? sR : planLength, ref a); if (bt != null) cutters2.Add(bt); }
                var finalPanes = new List<Brep>();
                foreach (var pane in panes)
                {
                    var (pcx, _) = Centroid(pane, ref a);
                    // Only the pane whose interior lies between the posts is cut again. Side panes
                    // stay whole.
                    if ((!hasLeft || pcx > sL) && (!hasRight || pcx < sR)) finalPanes.AddRange(PanelSplit(new[] { pane }, cutters2, ref a));
                    else finalPanes.Add(pane);
                }
                panes = finalPanes;
            }
            else
            {
                // BANDS — full-width sill and head cuts first; the posts then cut only the
                // band between them.
                var cutters = new List<Curve>();
                if (hasBottom) { var b = AtLevel(z0, 0, planLength, ref a); if (b != null) cutters.Add(b); }
                if (hasTop)    { var b = AtLevel(z1, 0, planLength, ref a); if (b != null) cutters.Add(b); }
                panes = PanelSplit(new[] { panel }, cutters, ref a);
                var cutters2 = new List<Curve>();
                // Posts overshoot the sill and head by cTol so they cross the band fully. They are
                // applied only to the band between the levels.
                if (hasLeft)  cutters2.Add(new LineCurve(PlanPt(sL, z0 - cTol, ref a), PlanPt(sL, z1 + cTol, ref a)));
                if (hasRight) cutters2.Add(new LineCurve(PlanPt(sR, z0 - cTol, ref a), PlanPt(sR, z1 + cTol, ref a)));
                var finalPanes = new List<Brep>();
                foreach (var pane in panes)
                {
                    var (_, pcz) = Centroid(pane, ref a);
                    // Only the middle band is cut by the posts, so header and parapet stay full
                    // width.
                    if ((!hasBottom || pcz > z0) && (!hasTop || pcz < z1)) finalPanes.AddRange(PanelSplit(new[] { pane }, cutters2, ref a));
                    else finalPanes.Add(pane);
                }
                panes = finalPanes;
            }
            {
                bool anyGlass = false;
                var classified = new List<(Brep piece, List<Brep> dest)>();
                foreach (var pane in panes)
                {
                    var (pcx, pcz) = Centroid(pane, ref a);
                    if (InWIN(pcx, pcz, ref a)) { result.Glass.Add(pane); anyGlass = true; continue; }
                    List<Brep> wallDest;
                    // In Bands, header and parapet run full width, so height is tested first. In
                    // the other schemes the sides are full or partial height, so plan position is
                    // tested first.
                    if (scheme == PanelOpeningComponent.SplitScheme.Bands)
                    {
                        if (hasTop && pcz > z1) wallDest = result.Header;
                        else if (hasBottom && pcz < z0) wallDest = result.Parapet;
                        else wallDest = result.Sides;
                    }
                    else
                    {
                        if (hasLeft && pcx < sL) wallDest = result.Sides;
                        else if (hasRight && pcx > sR) wallDest = result.Sides;
                        else if (hasTop && pcz > z1) wallDest = result.Header;
                        else wallDest = result.Parapet;
                    }
                    classified.Add((pane, wallDest));
                }
                // Bail ONLY when nothing split at all (no glass and at most one wall piece).
                if (!anyGlass && classified.Count <= 1)
                {
                    result.Glass.Clear(); result.Header.Clear(); result.Parapet.Clear(); result.Sides.Clear();
                    result.Note = "Opening split failed - panel passed through as wall."; result.Wall.Add(panel); result.OpeningWidth = result.OpeningHeight = 0; return;
                }
                foreach (var (pane, dest) in classified) dest.Add(pane);
            }
        }

        /// <summary>The plan path between plan distances sFrom and sTo, lifted to z
        /// (or null).</summary>
        static Curve AtLevel(double z, double sFrom, double sTo, ref OpeningFrame a)
        {
            var c = WindowFrameEngine.PlanPiece(a.planPath, a.planLength, sFrom, sTo);
            if (c == null) return null;
            c.Translate(0, 0, z);
            return c;
        }
        static Point3d PlanPt(double s, double z, ref OpeningFrame a)
        {
            // Clamps to the path so post cutters at 0 or planLength stay valid.
            s = System.Math.Max(0, System.Math.Min(a.planLength, s));
            a.planPath.LengthParameter(s, out double t);
            var p = a.planPath.PointAt(t);
            return new Point3d(p.X, p.Y, z);
        }

        static List<Brep> PanelSplit(IEnumerable<Brep> sources, List<Curve> cutters, ref OpeningFrame a)
        {
            var outp = new List<Brep>();
            foreach (var b in sources)
            {
                Brep[] pieces = null;
                if (cutters.Count > 0)
                {
                    // Split exceptions are swallowed. The source then passes through unchanged,
                    // and callers detect this by piece count.
                    try { pieces = b.Split(cutters, System.Math.Max(a.tol * 2, 1e-6)); } catch { }
                }
                // A result of one piece, or none, counts as no split, and the original brep is
                // kept.
                if (pieces != null && pieces.Length > 1) outp.AddRange(pieces.Where(p => (object)p != null));
                else outp.Add(b);
            }
            return outp;
        }
        /// <summary>Plan distance + Z of an interior point on a piece's largest FACE —
        /// not the solid bbox, so pieces ON a band's outer edge classify by interior.</summary>
        static (double, double) Centroid(Brep piece, ref OpeningFrame a)
        {
            // The largest face is chosen by area of its duplicated face. Faces that fail to
            // duplicate score 0, and an empty ordering falls back to the first face.
            var face = piece.Faces.OrderByDescending(f => f.DuplicateFace(false)?.GetArea() ?? 0).FirstOrDefault() ?? piece.Faces[0];
            // An INTERIOR point on the face, not the parameter centre: the domain centre of a
            // trimmed face can land outside its trim. IsPointOnFace filters a growing grid of
            // domain samples so `flat` is a point the face actually contains.
            var flat = Point3d.Unset;
            var fd0 = face.Domain(0); var fd1 = face.Domain(1);
            // The grids are 3, 5, 7 and 9 divisions, interior samples only, so domain edges are
            // never tested. The loop stops at the first point found.
            for (int n = 3; n <= 9 && !flat.IsValid; n += 2)
                for (int i = 1; i < n && !flat.IsValid; i++)
                    for (int j = 1; j < n && !flat.IsValid; j++)
                    {
                        double u = fd0.ParameterAt(i / (double)n), v = fd1.ParameterAt(j / (double)n);
                        if (face.IsPointOnFace(u, v) == Rhino.Geometry.PointFaceRelation.Interior) flat = face.PointAt(u, v);
                    }
            if (!flat.IsValid)
            {
                // No grid point strictly inside: take the vertex average (or the bbox centre)
                // and pull it back onto the piece.
                var verts = piece.DuplicateVertices();
                if (verts != null && verts.Length > 0) { var acc = Point3d.Origin; foreach (var v in verts) acc += v; flat = acc / verts.Length; }
                else flat = piece.GetBoundingBox(true).Center;
                flat = piece.ClosestPoint(flat);
            }
            // The point is projected to Z=0, which assumes the plan path lies at Z=0.
            a.planPath.ClosestPoint(new Point3d(flat.X, flat.Y, 0), out double t);
            // Length-measured along the outline — the path's raw parameter is NOT arc
            // length through an arc segment.
            return (a.planPath.GetLength(new Interval(a.planPath.Domain.T0, t)), flat.Z);
        }
        /// <summary>
        /// A point counts as glass only when it lies more than tol inside every present cut line.
        /// Sides with no cut impose no limit, so a piece on a cut line classifies as wall.
        /// </summary>
        static bool InWIN(double s, double z, ref OpeningFrame a) => !((a.hasLeft && s <= a.sL + a.tol) || (a.hasRight && s >= a.sR - a.tol) || (a.hasBottom && z <= a.z0 + a.tol) || (a.hasTop && z >= a.z1 - a.tol));

        internal sealed class Result
        {
            public readonly List<Brep> Glass = new List<Brep>(), Wall = new List<Brep>(), Header = new List<Brep>(),
                                      Parapet = new List<Brep>(), Sides = new List<Brep>();
            public double OpeningWidth, OpeningHeight;
            public string Note;
            /// <summary>
            /// Resets every output so a reused Result starts empty.
            /// </summary>
            public void Clear() { Glass.Clear(); Wall.Clear(); Header.Clear(); Parapet.Clear(); Sides.Clear(); OpeningWidth = OpeningHeight = 0; Note = null; }
        }
        /// <summary>
        /// Passed by ref only to avoid copying. None of the helpers shown writes to it.
        /// </summary>
        struct OpeningFrame { public Curve planPath; public double planLength; public bool hasLeft; public double sL; public double tol;
                    public bool hasRight; public double sR; public bool hasBottom; public double z0; public bool hasTop; public double z1; }
    }
}
