/*
 * Bends one geometry along a plan curve with FlowMorph, choosing a strategy by type. Morph works
 * on a converted or duplicated copy, so the caller's geometry is not modified, and returns meshes
 * morphed directly. A brep whose path extent avoids every kink is first rebuilt face by face
 * through EdgeFlowRebuild, which uses MorphLoop, MorphCurve and PlanOffsetPiece. When that rebuild
 * returns null, Densify adds knots sized by plan turning from Turning before the space morph runs.
 * Each call reports a failure through note and a timing and control-point summary through
 * diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;

namespace RhinoPropertySync
{
    // Applies FlowMorph to one geometry: meshes (or geometry meshed on request) morph directly; a Brep
    // that does not straddle a kink is rebuilt face by face (edge-flow); otherwise, or if that rebuild
    // fails, the Brep gets adaptive knot densification before a plain spacemorph.
    public static class FlowMorphEngine
    {
        // Safety ceiling on the number of knot spans inserted per surface direction.
        private const int MaxSpansPerDirection = 200;

        /// <summary>
        /// Returns the morphed copy, or null with note set when conversion, meshing or morphing
        /// fails; a null geometry returns null with both outputs left null. kinkS holds positions
        /// in the same projected along-axis units as the point coordinates. radiansPerSpan caps how
        /// much plan turning one sample span or knot span may cover.
        /// </summary>
        public static GeometryBase Morph(GeometryBase geometry, Point3d origin, Vector3d along,
                                         Vector3d normal, Curve plan, double[] src, double[] dst,
                                         List<double> kinkS, double radiansPerSpan, double tol,
                                         bool toMesh, FlowMorphLut lut, out string note, out string diagnostics)
        {
            note = null;
            diagnostics = null;
            if (geometry == null)
                return null;
            Stopwatch hostSw = Stopwatch.StartNew();
            GeometryBase morphInput;
            if (geometry is Extrusion extrusion)
                morphInput = extrusion.ToBrep(splitKinkyFaces: true);
            else
                morphInput = geometry.Duplicate();
            if (morphInput == null)
            {
                note = "Extrusion conversion failed.";
                return null;
            }

            var morph = new FlowMorph(origin, along, normal, plan, src, dst, lut);
            // PreserveStructure makes the morph move only control points, which is why the brep
            // path adds knots through Densify beforehand.
            morph.PreserveStructure = true; morph.QuickPreview = false; morph.Tolerance = tol;
            // If toMesh is set but the input is neither mesh nor brep, mesh stays null and control
            // falls through to the brep and spacemorph path below.
            if (toMesh || morphInput is Mesh)
            {
                Mesh mesh = morphInput as Mesh;
                if (mesh == null && morphInput is Brep brep)
                {
                    // Brep meshing can return several meshes, so they are appended into one mesh
                    // before morphing.
                    Mesh[] parts = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                    if (parts == null || parts.Length == 0)
                    {
                        note = "Meshing failed on one geometry.";
                        return null;
                    }
                    mesh = new Mesh();
                    foreach (Mesh part in parts)
                        mesh.Append(part);
                }
                if (mesh != null)
                {
                    bool ok = morph.Morph(mesh);
                    hostSw.Stop();
                    diagnostics = $"mesh verts={mesh.Vertices.Count} {hostSw.ElapsedMilliseconds}ms";
                    if (!ok)
                    {
                        note = "Morph failed on one mesh.";
                        return null;
                    }
                    return mesh;
                }
            }

            // Prefer the face-by-face rebuild when no kink lies inside the brep's extent along the path.
            if (morphInput is Brep sourceBrep && !SpansKink(sourceBrep, origin, along, kinkS))
            {
                // A null result falls through to densify plus spacemorph on the same morphInput,
                // which the rebuild only reads.
                Brep rebuilt = EdgeFlowRebuild(sourceBrep, origin, along, normal, morph, src, dst,
                                               radiansPerSpan, tol);
                if (rebuilt != null)
                {
                    hostSw.Stop();
                    diagnostics = $"edgeflow faces={rebuilt.Faces.Count} CP {CountControlPoints(morphInput)}->{CountControlPoints(rebuilt)} {hostSw.ElapsedMilliseconds}ms";
                    return rebuilt;
                }
            }

            // The before and after counts feed only the diagnostics string.
            int controlPointsBefore = CountControlPoints(morphInput);
            int knotsAdded = 0;
            if (morphInput is Brep brepToDensify)
                knotsAdded = Densify(brepToDensify, origin, along, morph, src, dst, kinkS, radiansPerSpan);
            int controlPointsAfter = CountControlPoints(morphInput);

            // The morph works in place on the private copy, so morphInput itself is what gets
            // returned.
            bool spaceMorphOk = morph.Morph(morphInput);
            hostSw.Stop();

            var finalBrep = morphInput as Brep;
            int faces = finalBrep != null ? finalBrep.Faces.Count : 0;
            diagnostics = $"spacemorph faces={faces} knots+{knotsAdded} CP {controlPointsBefore}->{controlPointsAfter} {hostSw.ElapsedMilliseconds}ms";
            if (!spaceMorphOk)
            {
                note = "Morph failed on one geometry.";
                return null;
            }
            return morphInput;
        }

        // True when a kink position lies strictly inside the brep's bounding-box extent along the path axis.
        private static bool SpansKink(Brep brep, Point3d origin, Vector3d along, List<double> kinkS)
        {
            if (kinkS == null || kinkS.Count == 0)
                return false;
            // Uses the loose box and projects all eight corners, so a rotated brep can report a
            // wider extent than it has.
            BoundingBox bb = brep.GetBoundingBox(accurate: false);
            if (!bb.IsValid)
                return false;
            double sLow = double.MaxValue, sHigh = double.MinValue;
            foreach (Point3d c in bb.GetCorners())
            {
                double v = ((c - origin)) * along;
                if (v < sLow) sLow = v;
                if (v > sHigh) sHigh = v;
            }
            foreach (double k in kinkS)
                if (k > sLow + 1e-9 && k < sHigh - 1e-9)
                    return true;
            return false;
        }

        // Rebuilds a planar-faced brep face by face: faces facing along the path are carried rigidly,
        // horizontal faces are rebuilt from their morphed loops, and the remaining faces become edge
        // surfaces over their morphed edges. Returns null when any step fails.
        private static Brep EdgeFlowRebuild(Brep source, Point3d origin, Vector3d along, Vector3d normal,
                                            FlowMorph morph, double[] src, double[] dst,
                                            double radiansPerSpan, double tol)
        {
            var pieces = new List<Brep>();
            foreach (BrepFace face in source.Faces)
            {
                Surface surface = face.UnderlyingSurface();
                // One non-planar face aborts the whole rebuild; the plane fit allows ten times
                // tol.
                if (surface == null || !surface.TryGetPlane(out Plane facePlane, tol * 10.0))
                    return null;
                Vector3d fn = facePlane.ZAxis;
                // A normal within about 8 degrees of along (|cos| > 0.99) marks a cross-section
                // face, which is copied as a rigid piece instead of being bent.
                if (Math.Abs(fn * along) > 0.99)
                {
                    double so = (facePlane.Origin - origin) * along;
                    Point3d sourcePlanPoint = origin + along * so;
                    Point3d mappedPlanPoint = morph.MorphPoint(sourcePlanPoint);
                    // Repeats MorphPoint's clamped station lookup to get the plan perpendicular at
                    // the face's station.
                    double arc = Math.Max(0.0, Math.Min(morph.PlanLength, FlowEngine.EvalMapping(src, dst, so)));
                    Vector3d tanP = morph.Plan.TangentAt(morph.ParamAtArc(arc));
                    Vector3d perp = new Vector3d(tanP.Y, -tanP.X, 0.0);
                    if (!perp.Unitize())
                        return null;
                    // Mapping the (normal, Z) frame onto (perp, Z) at the mapped station keeps the
                    // section's shape and stands it across the plan tangent.
                    var localFrame = new Plane(sourcePlanPoint, normal, Vector3d.ZAxis);
                    var target = new Plane(mappedPlanPoint, perp, Vector3d.ZAxis);
                    Brep tilted = face.DuplicateFace(duplicateMeshes: false);
                    if (tilted == null)
                        return null;
                    tilted.Transform(Transform.PlaneToPlane(localFrame, target));
                    pieces.Add(tilted);
                }
                else if (Math.Abs(fn.Z) > 0.99)
                {
                    var mappedLoops = new List<Curve>();
                    foreach (BrepLoop loop in face.Loops)
                    {
                        Curve sourceLoop = loop.To3dCurve();
                        if (sourceLoop == null)
                            return null;
                        Curve mappedLoop = MorphLoop(sourceLoop, origin, along, normal, morph, src, dst,
                                                    radiansPerSpan, tol);
                        if (mappedLoop == null || !mappedLoop.IsClosed)
                            return null;
                        mappedLoops.Add(mappedLoop);
                    }
                    // Outer and inner loops go in together so that inner loops can become holes;
                    // every resulting brep is kept.
                    Brep[] planar = Brep.CreatePlanarBreps(mappedLoops, tol);
                    if (planar == null || planar.Length == 0)
                        return null;
                    pieces.AddRange(planar);
                }
                else
                {
                    // Other faces need one loop and two to four usable edges, the curve count
                    // CreateEdgeSurface accepts.
                    if (face.Loops.Count != 1)
                        return null;
                    var trims = new List<Curve>();
                    foreach (BrepTrim trim in face.Loops[0].Trims)
                    {
                        Curve edge = trim.Edge?.DuplicateCurve();
                        // Edges no longer than tol are skipped, so degenerate edges do not count
                        // toward that limit.
                        if (edge == null || edge.GetLength() <= tol)
                            continue;
                        trims.Add(edge);
                    }
                    if (trims.Count < 2 || trims.Count > 4)
                        return null;
                    var morphedTrims = new List<Curve>();
                    foreach (Curve trim in trims)
                    {
                        Curve morphed = MorphCurve(trim, origin, along, normal, morph, src, dst,
                                                     radiansPerSpan, tol);
                        if (morphed == null)
                            return null;
                        morphedTrims.Add(morphed);
                    }
                    Brep sail = Brep.CreateEdgeSurface(morphedTrims);
                    if (sail == null || !sail.IsValid)
                        return null;
                    pieces.Add(sail);
                }
            }
            // The join tolerance is at least 1e-6. The rebuild counts as failed unless exactly one
            // valid brep comes out.
            Brep[] joined = Brep.JoinBreps(pieces, Math.Max(tol * 2.0, 1e-6));
            if (joined == null || joined.Length != 1 || !joined[0].IsValid)
                return null;
            return joined[0];
        }

        /// <summary>
        /// Morphs a closed loop piece by piece and rejoins it. If joining leaves several curves,
        /// the longest is returned and the caller's IsClosed check decides.
        /// </summary>
        private static Curve MorphLoop(Curve loop, Point3d origin, Vector3d along, Vector3d normal,
                                       FlowMorph morph, double[] src, double[] dst,
                                       double radiansPerSpan, double tol)
        {
            Curve[] pieces = loop.DuplicateSegments();
            // A loop that yields no segments is morphed as one piece.
            if (pieces == null || pieces.Length == 0)
                pieces = new[] { loop };
            var mapped = new List<Curve>();
            foreach (Curve piece in pieces)
            {
                Curve morphedPiece = MorphCurve(piece, origin, along, normal, morph, src, dst,
                                               radiansPerSpan, tol);
                if (morphedPiece == null)
                    return null;
                mapped.Add(morphedPiece);
            }
            Curve[] joined = Curve.JoinCurves(mapped, Math.Max(tol * 2.0, 1e-6));
            if (joined == null || joined.Length == 0)
                return null;
            return joined.OrderByDescending(c => c.GetLength()).First();
        }

        /// <summary>
        /// Morphs one curve, with exact shortcuts for straight pieces and sampled interpolation
        /// otherwise; null means the caller's rebuild fails.
        /// </summary>
        private static Curve MorphCurve(Curve curve, Point3d origin, Vector3d along, Vector3d normal,
                                       FlowMorph morph, double[] src, double[] dst,
                                       double radiansPerSpan, double tol)
        {
            Point3d start = curve.PointAtStart, end = curve.PointAtEnd;
            double s0 = (start - origin) * along, s1 = (end - origin) * along;
            double n0 = (start - origin) * normal, n1 = (end - origin) * normal;
            if (curve.IsLinear(Math.Max(tol, 1e-9)))
            {
                // All points of a line at one station share the plan foot and perpendicular, so it
                // stays straight. A line from (s=0, n=2) to (s=0, n=5) maps to a segment along the
                // perpendicular.
                if (Math.Abs(s1 - s0) <= tol)
                    return new LineCurve(morph.MorphPoint(start), morph.MorphPoint(end));
                // A level line at constant offset maps onto a parallel offset of the plan at that
                // offset and height; its ends are then snapped to the exact morphed points.
                if (Math.Abs(end.Z - start.Z) <= tol && Math.Abs(n1 - n0) <= tol)
                {
                    Curve shifted = PlanOffsetPiece(morph, src, dst, s0, s1, 0.5 * (n0 + n1), start.Z, tol);
                    if (shifted != null)
                    {
                        shifted.SetStartPoint(morph.MorphPoint(start));
                        shifted.SetEndPoint(morph.MorphPoint(end));
                        return shifted;
                    }
                }
            }
            // Otherwise the curve is sampled, with span count growing with plan turning over its
            // station range, clamped to 4..64. For example, 1.0 rad at radiansPerSpan 0.25 gives
            // ceil(4)+2 = 6 spans, 7 points.
            double turning = TurningPublic(morph, FlowEngine.EvalMapping(src, dst, Math.Min(s0, s1)), FlowEngine.EvalMapping(src, dst, Math.Max(s0, s1)));
            int spans = Math.Max(4, Math.Min(64, (int)Math.Ceiling(turning / radiansPerSpan) + 2));
            var points = new List<Point3d>();
            for (int i = 0; i <= spans; i++)
                points.Add(morph.MorphPoint(curve.PointAtNormalizedLength(i / (double)spans)));
            // Cubic interpolation through the samples; if that fails, a polyline through them is
            // returned.
            return Curve.CreateInterpolatedCurve(points, 3) ?? new PolylineCurve(points);
        }

        /// <summary>
        /// Builds the plan stretch between two mapped stations, offset horizontally by d and lifted
        /// by z. It returns null when the stretch is under 1e-9 or trimming or offsetting fails.
        /// </summary>
        private static Curve PlanOffsetPiece(FlowMorph morph, double[] src, double[] dst,
                                             double s0, double s1, double d, double z, double tol)
        {
            double dayHigh = morph.PlanLength;
            double f0 = Math.Max(0.0, Math.Min(dayHigh, FlowEngine.EvalMapping(src, dst, s0)));
            double f1 = Math.Max(0.0, Math.Min(dayHigh, FlowEngine.EvalMapping(src, dst, s1)));
            // The mapping can run backwards; the stretch is built in increasing arc order and
            // reversed at the end to run from the s0 end to the s1 end.
            bool reversed = f1 < f0;
            double a = Math.Min(f0, f1), b = Math.Max(f0, f1);
            if (b - a < 1e-9)
                return null;
            Curve segment = morph.Plan.Trim(morph.ParamAtArc(a), morph.ParamAtArc(b));
            if (segment == null)
                return null;
            Curve shifted;
            if (Math.Abs(d) > tol)
            {
                // Offset both ways and keep the result nearest the requested side.
                Point3d midpoint = segment.PointAtNormalizedLength(0.5);
                Vector3d tangent = segment.TangentAt(segment.Domain.Mid);
                Vector3d normalSide = new Vector3d(tangent.Y, -tangent.X, 0.0);
                if (!normalSide.Unitize())
                    return null;
                // The target side uses MorphPoint's (Y,-X) perpendicular, so the kept offset
                // matches where morphed points land whatever sign convention Curve.Offset uses.
                Point3d requestedSide = midpoint + normalSide * d;
                shifted = null;
                double bestDistance = double.MaxValue;
                foreach (double side in new[] { 1.0, -1.0 })
                {
                    Curve[] offsets = segment.Offset(Plane.WorldXY, side * d, tol, CurveOffsetCornerStyle.None);
                    // An offset that comes back as several curves is rejected for that side.
                    if (offsets == null || offsets.Length != 1 || offsets[0] == null)
                        continue;
                    double distance = offsets[0].PointAtNormalizedLength(0.5).DistanceTo(requestedSide);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        shifted = offsets[0];
                    }
                }
                if (shifted == null)
                    return null;
            }
            else
            {
                shifted = segment.DuplicateCurve();
            }
            // MorphPoint also keeps the source Z, and MorphCurve resets both endpoints afterwards
            // to the exact morphed points.
            shifted.Translate(0.0, 0.0, z);
            if (reversed)
                shifted.Reverse();
            return shifted;
        }

        // Cumulative turning of the plan tangent between two arc positions.
        private static double TurningPublic(FlowMorph morph, double arc0, double arc1) =>
            Turning(morph, arc0, arc1);

        /// <summary>
        /// Counts mesh vertices, or NURBS control points summed over brep faces, with non-NURBS
        /// faces counted as 4 and other geometry as 0; used only in diagnostics.
        /// </summary>
        private static int CountControlPoints(GeometryBase geometry)
        {
            if (geometry is Mesh mesh)
                return mesh.Vertices.Count;
            if (geometry is not Brep brep)
                return 0;
            int total = 0;
            foreach (BrepFace face in brep.Faces)
            {
                if (face.UnderlyingSurface() is NurbsSurface nurbs)
                    total += nurbs.Points.CountU * nurbs.Points.CountV;
                else
                    total += 4;
            }
            return total;
        }

        // Adaptive per-direction knot insertion for accurate spacemorph interpolation on bent
        // geometry, plus full-multiplicity knots at kink positions.
        private static int Densify(Brep brep, Point3d origin, Vector3d along, FlowMorph morph,
                                   double[] src, double[] dst, List<double> kinkS, double radiansPerSpan)
        {
            double SAt(Point3d p) => ((p - origin)) * along;
            // Shrinking first fits each face's surface to its trims, so inserted knots fall where
            // the face actually is.
            brep.Faces.ShrinkFaces();
            int knotsAdded = 0;
            for (int fi = 0; fi < brep.Faces.Count; fi++)
            {
                BrepFace face = brep.Faces[fi];
                // Works on a NURBS copy, and the face switches to it only when a knot was
                // inserted.
                NurbsSurface nurbs = face.UnderlyingSurface()?.ToNurbsSurface();
                if (nurbs == null)
                    continue;
                bool changed = false;
                for (int dir = 0; dir < 2; dir++)
                {
                    Interval paramInterval = face.Domain(dir);
                    Interval other = face.Domain(1 - dir);
                    // A direction's path extent is measured along the mid-isocurve of the other
                    // direction.
                    Point3d p0 = dir == 0 ? nurbs.PointAt(paramInterval.T0, other.Mid) : nurbs.PointAt(other.Mid, paramInterval.T0);
                    Point3d p1 = dir == 0 ? nurbs.PointAt(paramInterval.T1, other.Mid) : nurbs.PointAt(other.Mid, paramInterval.T1);
                    double s0 = SAt(p0), s1 = SAt(p1);
                    // A direction with no extent along the path, such as one running across it,
                    // gets no knots.
                    if (Math.Abs(s1 - s0) < 1e-9)
                        continue;
                    double sLow = Math.Min(s0, s1), sHigh = Math.Max(s0, s1);

                    double turning = Turning(morph, FlowEngine.EvalMapping(src, dst, sLow), FlowEngine.EvalMapping(src, dst, sHigh));
                    // Zero turning gives one span and no knots. 1.0 rad at radiansPerSpan 0.25
                    // gives ceil(4)+1 = 5 spans, with knots at 0.2, 0.4, 0.6 and 0.8 of the
                    // domain.
                    int spans = Math.Min(MaxSpansPerDirection, (int)Math.Ceiling(turning / radiansPerSpan) + 1);

                    var knots = dir == 0 ? nurbs.KnotsU : nurbs.KnotsV;
                    int degree = nurbs.Degree(dir);

                    if (spans > 1)
                    {
                        for (int i = 1; i < spans; i++)
                        {
                            double candidate = paramInterval.ParameterAt(i / (double)spans);
                            if (NearExistingKnot(knots, candidate, paramInterval.Length)) continue;
                            knots.InsertKnot(candidate);
                            knotsAdded++;
                            changed = true;
                        }
                    }

                    if (kinkS != null)
                    {
                        foreach (double k in kinkS)
                        {
                            if (k <= sLow + 1e-9 || k >= sHigh - 1e-9)
                                continue;
                            // Places the kink by linear interpolation between the end stations: a
                            // kink 30% of the way from s0 to s1 lands at 30% of the domain, held
                            // inside 0.001..0.999.
                            double astr = (k - s0) / (s1 - s0);
                            if (astr < 0) astr = -astr;
                            double candidate = paramInterval.ParameterAt(Math.Max(.001, Math.Min(.999, astr)));
                            if (NearExistingKnot(knots, candidate, paramInterval.Length)) continue;
                            // Inserting degree copies of the knot lets the surface carry a crease
                            // at the kink after morphing.
                            knots.InsertKnot(candidate, Math.Max(1, degree));
                            knotsAdded += Math.Max(1, degree);
                            changed = true;
                        }
                    }
                }
                if (!changed)
                    continue;
                // The modified surface is added to the brep and the face is repointed to it by
                // index.
                int nsi = brep.AddSurface(nurbs);
                if (nsi >= 0)
                    face.ChangeSurface(nsi);
            }
            return knotsAdded;
        }

        private static bool NearExistingKnot(Rhino.Geometry.Collections.NurbsSurfaceKnotList knots, double value, double domainLength)
        {
            // The tolerance scales as 1e-6 of the domain length, with a 1e-9 floor.
            double tol = Math.Max(1e-9, domainLength * 1e-6);
            for (int i = 0; i < knots.Count; i++)
                if (Math.Abs(knots[i] - value) < tol)
                    return true;
            return false;
        }

        /// <summary>
        /// Sums the angles between tangents at probes + 1 evenly spaced arc positions, in radians.
        /// A straight plan gives 0 and a half circle about pi; arcs are clamped to the plan first.
        /// </summary>
        private static double Turning(FlowMorph morph, double arc0, double arc1, int probes = 16)
        {
            double dayHigh = morph.PlanLength;
            double lo = Math.Max(0.0, Math.Min(dayHigh, Math.Min(arc0, arc1)));
            double hi = Math.Max(0.0, Math.Min(dayHigh, Math.Max(arc0, arc1)));
            if (hi - lo < 1e-9)
                return 0.0;
            double total = 0.0;
            Vector3d prev = Vector3d.Unset;
            for (int i = 0; i <= probes; i++)
            {
                double arc = lo + (hi - lo) * i / probes;
                double t = morph.ParamAtArc(arc);
                Vector3d d = morph.Plan.TangentAt(t);
                if (prev.IsValid)
                    total += Vector3d.VectorAngle(prev, d);
                prev = d;
            }
            return total;
        }
    }

    // Shared geometry helpers.
    public static class PanelPackage
    {
        /// <summary>
        /// Null counts as empty, and a geometry group is empty only when every member is, checked
        /// recursively, so a group with no members is empty. Any other non-null goo is not empty.
        /// </summary>
        public static bool IsEmpty(Grasshopper.Kernel.Types.IGH_GeometricGoo goo)
        {
            if (goo == null)
                return true;
            if (goo is Grasshopper.Kernel.Types.GH_GeometryGroup group)
            {
                foreach (var member in group.Objects)
                    if (!IsEmpty(member))
                        return false;
                return true;
            }
            return false;
        }
    }
}
