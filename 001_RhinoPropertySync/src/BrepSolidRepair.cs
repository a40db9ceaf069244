using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RhinoPropertySync
{
    /// <summary>
    /// Mesh-free solid repair for open shells: joins naked edges and caps
    /// planar holes first, then rebuilds the shell from its duplicated faces.</summary>
    internal static class BrepSolidRepair
    {
        internal static Brep TryMakeSolid(Brep shell, double tolerance)
        {
            if (shell == null) return null;
            // Already-closed input is returned as the same instance, not a copy and not
            // reoriented.
            if (shell.IsSolid) return shell;
            // 1) join naked edges at growing tolerances, then cap planar holes
            foreach (double m in new[] { 1.0, 2.0, 5.0, 10.0 })
            {
                try
                {
                    // Each attempt works on a fresh duplicate, so a failed join at one tolerance
                    // never leaves the caller's shell or the next attempt partly joined.
                    var d = shell.DuplicateBrep();
                    // Zero joined edges at this tolerance means nothing changed; the next, larger
                    // multiplier is tried instead.
                    if (d.JoinNakedEdges(tolerance * m) == 0)
                        continue;
                    if (d.IsSolid) return Oriented(d);
                    // Capping uses the base tolerance even when the join needed a larger one.
                    var cap = d.CapPlanarHoles(tolerance);
                    if (cap != null && cap.IsSolid) return Oriented(cap);
                }
                catch { }
            }
            // 2) rebuild topology from the duplicated faces
            foreach (double m in new[] { 1.0, 5.0 })
            {
                try
                {
                    var faces = new List<Brep>();
                    for (int i = 0; i < shell.Faces.Count; i++)
                    {
                        var f = shell.Faces[i].DuplicateFace(false);
                        if (f != null) faces.Add(f);
                    }
                    // A shell with no duplicable faces cannot be rebuilt, so there is no point
                    // trying the second multiplier.
                    if (faces.Count == 0) return null;
                    var j = Brep.JoinBreps(faces, tolerance * m);
                    // Only a join into exactly one brep counts; several pieces mean the faces did
                    // not close up at this tolerance.
                    if (j == null || j.Length != 1 || j[0] == null) continue;
                    if (j[0].IsSolid) return Oriented(j[0]);
                    var cap = j[0].CapPlanarHoles(tolerance);
                    if (cap != null && cap.IsSolid) return Oriented(cap);
                }
                catch { }
            }
            // Null means every strategy failed; callers must handle it rather than expect the open
            // shell back.
            return null;
        }
        static Brep Oriented(Brep brep)
        {
            EnsureOutward(brep);
            return brep;
        }

        /// <summary>Solids whose orientation is Outward are left untouched,
        /// Inward ones are flipped; otherwise the solid is probed from points
        /// outside its bounding box and flipped when the hit face's normal
        /// points inward. Returns true when the brep was flipped.</summary>
        internal static bool EnsureOutward(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return false;
            var o = brep.SolidOrientation;
            if (o == BrepSolidOrientation.Outward) return false;
            if (o == BrepSolidOrientation.Inward) { brep.Flip(); return true; }
            // Unknown orientation: probe along a few diagonals from outside;
            // the first probe that lands on a face with a clear normal decides.
            try
            {
                var box = brep.GetBoundingBox(true);
                double d = box.Diagonal.Length;
                // A degenerate bounding box gives no usable probe distance, so orientation is left
                // as is.
                if (d < 1e-12) return false;
                var dirs = new[]
                {
                    new Vector3d(1, 1, 1),
                    new Vector3d(-1, 1, 1),
                    new Vector3d(1, -1, 1),
                    new Vector3d(1, 1, -1)
                };
                foreach (Vector3d dir in dirs)
                {
                    dir.Unitize();
                    // Stepping a full diagonal length from the center puts the probe outside the
                    // box whatever the direction.
                    Point3d probe = box.Center + dir * d;
                    Point3d cp;
                    ComponentIndex ci;
                    double s, t;
                    Vector3d n;
                    if (brep.ClosestPoint(probe, out cp, out ci, out s, out t, 0.0, out n) &&
                        ci.ComponentIndexType == ComponentIndexType.BrepFace && n.Unitize())
                    {
                        // Positive when the face normal points toward the outside probe; for
                        // example a normal of (0,0,1) with the probe above the hit point gives a
                        // positive value, so no flip.
                        double side = n * (probe - cp);
                        // A probe almost tangent to the face gives no clear side, so the next
                        // direction decides.
                        if (Math.Abs(side) < 1e-9) continue;
                        if (side < 0)
                        {
                            brep.Flip();
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch { }
            // If no probe hits a face clearly, the brep is left unflipped and false is returned.
            return false;
        }
    }
}
