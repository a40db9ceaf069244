/*
 * Turns a list of panel inputs into shifted and optionally thickened breps. SolveInstance first
 * reduces each input to breps through ResolveOuterPanelItem and ResolveInnerPanelItem, then joins
 * them at the document tolerance. Each joined brep goes down one of two paths: the planar path
 * moves a single flat face along its normal, and the non-planar path makes an open offset. Both
 * paths then add thickness with a solid offset through OffsetBrep. All results of one solve
 * iteration go into a single branch chosen by GetCurrentPath, and nothing is kept between solves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Geometry;
using Rhino;
using Rhino.Geometry;
using System.Drawing;
using System.Runtime.InteropServices;

namespace RhinoPropertySync
{
    /// <summary>
    /// The attribute value matches ComponentGuid below; Grasshopper identifies saved components by
    /// ComponentGuid, so the two must change together.
    /// </summary>
    [Guid("29772B11-C8F9-4CBC-BBA5-266EF6C6A5EE")]
    public class SimplePanelComponent : Licensing.FacadeComponentBase
    {
        public SimplePanelComponent()
          : base("Simple Panel", "SimplePanel",
              "Builds a shifted, optionally-thickened panel from a base surface.",
              "Facet", "  Panels")
        {
        }

        public override Guid ComponentGuid => new Guid("29772B11-C8F9-4CBC-BBA5-266EF6C6A5EE");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => FacetComponentIcons.Get("SimplePanel");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // A generic list lets breps, surfaces, extrusions and geometry groups arrive together;
            // ResolveOuterPanelItem reduces them to breps.
            pManager.AddGenericParameter("Panel", "Panel", "Base panel geometry.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Work Line Offset", "Work Line Offset",
                "Offset used as the base positional shift when ReferenceLine is 0.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Panel Thickness", "Panel Thickness",
                "Thickness to give the panel; zero leaves it as a surface.", GH_ParamAccess.item);
            // Any nonzero value turns off the base shift, not only 1.
            pManager.AddIntegerParameter("ReferenceLine", "ReferenceLine",
                "0 = shift from -Work Line Offset, otherwise no base shift.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Relative Shift", "Relative Shift",
                "Additional shift added on top of the reference-line base shift.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Panel", "Panel", "Resulting panel brep(s).", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // When EnsureLicensed returns false the solve ends before any input is read, so no
            // output is set.
            if (!EnsureLicensed()) return;

            var items = new List<IGH_Goo>();
            if (!DA.GetDataList(0, items)) return;

            var outerBreps = new List<Brep>();
            foreach (var goo in items)
                ResolveOuterPanelItem(goo, outerBreps);

            // If no item resolved to a brep, the solve ends without setting the output.
            if (outerBreps.Count == 0) return;

            // These zero defaults stay in effect for any number input that supplies no value.
            double workLineOffset = 0.0;
            double panelThickness = 0.0;
            int reference = 0;
            double relativeShift = 0.0;
            DA.GetData(1, ref workLineOffset);
            DA.GetData(2, ref panelThickness);
            DA.GetData(3, ref reference);
            DA.GetData(4, ref relativeShift);

            var doc = RhinoDoc.ActiveDoc;
            // Falls back to 1e-3 when no document is active.
            double tol = doc?.ModelAbsoluteTolerance ?? 1e-3;

            // If joining returns null or an empty array, the unjoined breps are processed instead
            // so the input is not lost.
            var joinedArray = Brep.JoinBreps(outerBreps, tol);
            var candidates = joinedArray != null && joinedArray.Length > 0
                ? joinedArray.ToList()
                : outerBreps;

            // Example: offset 0.1, ReferenceLine 0 and relative shift 0.05 give baseShift -0.1 and
            // shift -0.05; with ReferenceLine 2 the shift is 0.05.
            double baseShift = reference == 0 ? -workLineOffset : 0.0;
            double shift = baseShift + relativeShift;

            var resultBreps = new List<Brep>();
            foreach (var joined in candidates)
            {
                if (joined == null) continue;

                // Only a brep with exactly one face that is planar takes the translation path; a
                // flat polysurface with several faces goes through the offset path.
                bool isSinglePlanar = joined.Faces.Count == 1 && joined.Faces[0].IsPlanar(tol);

                var panelBreps = isSinglePlanar
                    ? BuildPlanarPanel(joined, shift, panelThickness, tol)
                    : BuildNonPlanarPanel(joined, shift, panelThickness, tol);

                resultBreps.AddRange(panelBreps);
            }

            var resultTree = new GH_Structure<GH_Brep>();
            // Every brep from this iteration lands in the same branch.
            var path = GetCurrentPath(DA);
            foreach (var b in resultBreps)
                resultTree.Append(new GH_Brep(b), path);

            DA.SetDataTree(0, resultTree);
        }

        /// <summary>
        /// Raw unit normal of the first face at the middle of its domain.
        /// No OrientationIsReversed is applied here.
        /// </summary>
        private static Vector3d RawNormal(Brep brep)
        {
            // The normal at the parameter midpoint stands for the whole face, which holds here
            // because the planar path only passes single planar faces.
            var face = brep.Faces[0];
            var normal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
            normal.Unitize();
            return normal;
        }

        private static double RawNormalSign(Brep brep)
        {
            // -1 when the first face's orientation is reversed, otherwise +1.
            return brep.Faces[0].OrientationIsReversed ? -1.0 : 1.0;
        }

        // --------------------------------------------------------------------
        // Planar path: single planar face
        // Step 1: translate the face along its raw normal by the shift.
        // Step 2: if thickness != 0, build a solid with Brep.CreateOffsetBrep;
        //          if that yields nothing, fall back to Brep.CreateFromOffsetFace.
        // --------------------------------------------------------------------
        private static List<Brep> BuildPlanarPanel(Brep joined, double shift, double panelThickness, double tol)
        {
            var workingBrep = joined;
            var rawNormal = RawNormal(workingBrep);

            // With a zero normal the brep comes back unchanged, with neither shift nor thickness.
            if (rawNormal.IsZero)
                return new List<Brep> { workingBrep };

            // Step 1: shift the face by the offset distance along the raw normal.
            if (shift != 0.0)
            {
                // The brep is duplicated so that the translation does not move the brep held in
                // the caller's candidate list.
                workingBrep = workingBrep.DuplicateBrep();
                // The move follows the underlying surface normal and ignores
                // OrientationIsReversed, so a reversed face is shifted against its displayed side.
                var transform = Transform.Translation(rawNormal * shift);
                workingBrep.Transform(transform);
            }

            // Step 2: apply thickness as a solid offset of the (now shifted) face.
            if (panelThickness != 0.0)
            {
                // Solids that come back inward-facing are flipped so that every returned solid
                // points outward.
                var solid = OffsetBrep(workingBrep, panelThickness, solid: true, extend: true, tol);
                var candidates = new List<Brep>();
                if (solid != null)
                    foreach (var s in solid)
                    {
                        if (s == null) continue;
                        if (s.IsSolid && s.SolidOrientation == BrepSolidOrientation.Inward)
                            s.Flip();
                        candidates.Add(s);
                    }

                if (candidates.Count > 0) return candidates;

                // Fallback: offset of the single face
                var fallback = Brep.CreateFromOffsetFace(
                    workingBrep.Faces[0],
                    RawNormalSign(workingBrep) * panelThickness,
                    tol,
                    bothSides: false,
                    createSolid: true);

                // If both offsets fail, the shifted surface is returned without thickness.
                return fallback != null ? new List<Brep> { fallback } : new List<Brep> { workingBrep };
            }

            return new List<Brep> { workingBrep };
        }

        // --------------------------------------------------------------------
        // Non-planar path: shift by an open offset of the whole brep,
        // then apply thickness with a solid offset.
        // --------------------------------------------------------------------
        private static List<Brep> BuildNonPlanarPanel(Brep joined, double shift, double panelThickness, double tol)
        {
            // Step 1: shift by offset distance; keep the input if the offset fails.
            var shiftedSurfaces = new List<Brep>();
            // An open offset moves each point along its local normal instead of translating the
            // whole brep.
            if (shift != 0.0)
            {
                var moved = OffsetBrep(joined, shift, solid: false, extend: true, tol);
                if (moved != null) shiftedSurfaces.AddRange(moved.Where(b => b != null));
                // If the offset yields nothing, the unshifted input is kept and the shift is
                // dropped.
                if (shiftedSurfaces.Count == 0) shiftedSurfaces.Add(joined);
            }
            else
            {
                shiftedSurfaces.Add(joined);
            }

            if (panelThickness == 0.0)
                return shiftedSurfaces;

            // Step 2: apply panel thickness via a solid offset of each shifted surface.
            var result = new List<Brep>();
            // Unlike the planar path there is no fallback here: a surface whose solid offset fails
            // adds nothing to the result.
            foreach (var b in shiftedSurfaces)
            {
                var panel = OffsetBrep(b, panelThickness, solid: true, extend: true, tol);
                if (panel != null)
                    foreach (var x in panel)
                    {
                        if (x == null) continue;
                        if (x.IsSolid && x.SolidOrientation == BrepSolidOrientation.Inward)
                            x.Flip();
                        result.Add(x);
                    }
            }

            return result;
        }

        /// <summary>
        /// A group of exactly two items contributes only its first item. A group of any other size
        /// contributes every item. Anything that is not a group is passed straight to
        /// ResolveInnerPanelItem.
        /// </summary>
        private static void ResolveOuterPanelItem(IGH_Goo goo, List<Brep> result)
        {
            if (goo == null) return;

            // 2-item group: only item 0 is used as the base panel geometry.
            if (goo is not GH_GeometryGroup group)
            {
                ResolveInnerPanelItem(goo, result);
                return;
            }

            var objects = group.Objects;
            if (objects == null || objects.Count == 0) return;

            if (objects.Count == 2)
            {
                ResolveInnerPanelItem(objects[0], result);
            }
            else
            {
                foreach (var obj in objects)
                    ResolveInnerPanelItem(obj, result);
            }
        }

        /// <summary>
        /// Recurses through nested groups at any depth, then tries casts in order: brep, extrusion,
        /// surface. An item that fits none of them is dropped.
        /// </summary>
        private static void ResolveInnerPanelItem(IGH_Goo goo, List<Brep> result)
        {
            if (goo == null) return;

            // Flatten nested groups
            if (goo is GH_GeometryGroup group)
            {
                var objects = group.Objects;
                if (objects == null) return;
                foreach (var obj in objects)
                    ResolveInnerPanelItem(obj, result);
                return;
            }

            Brep brep = null;
            goo.CastTo(out brep);
            // Passing true to ToBrep splits kinky faces.
            if (brep == null && goo.CastTo(out Extrusion ext) && ext != null)
                brep = ext.ToBrep(true);
            if (brep == null && goo.CastTo(out Surface srf) && srf != null)
                brep = srf.ToBrep();
            if (brep != null)
                result.Add(brep);
        }

        /// <summary>
        /// Returns only the main offset array and discards the outward and inward arrays; a null
        /// brep yields null, which callers treat as failure.
        /// </summary>
        private static Brep[] OffsetBrep(Brep brep, double distance, bool solid, bool extend, double tol)
        {
            if (brep == null) return null;

            Brep[] outward;
            Brep[] inward;

            var offset = Brep.CreateOffsetBrep(brep, distance, solid, extend, tol, out outward, out inward);
            return offset;
        }

        /// <summary>
        /// Uses the path at index DA.Iteration from the first input that has that many paths; if no
        /// input does, it falls back to {0}.
        /// </summary>
        private GH_Path GetCurrentPath(IGH_DataAccess DA)
        {
            foreach (var p in Params.Input)
                if (p.VolatileData.PathCount > DA.Iteration)
                    return p.VolatileData.Paths[DA.Iteration];
            return new GH_Path(0);
        }
    }
}
