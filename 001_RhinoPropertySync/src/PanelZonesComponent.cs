/*
 * Turns a tree of panel heights into three vertical bands per panel: a parapet from the base, a
 * header ending at the floor height, and vision glass between them. Each band is emitted as a
 * world-Z move vector to its base plus an extent vector of its height. The floor height comes from
 * FloorHeights, found by the facade and floor indices of each panel's {facade; floor} path.
 * Parapet and header sizes come from their own trees through fallback lookups. Every output gets
 * the panel tree's paths and one item per panel, null where a band is absent, so all six trees
 * stay item-aligned.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Splits each panel into parapet / vision-glass / header zones per floor.
    /// Outputs move + extent vector trees (world Z) tree-matched to PanelHeight.
    /// </summary>
    [System.Runtime.InteropServices.Guid("7C3F9A21-4E85-4B6D-9A2C-1F5E8D3B7A60")]
    public class PanelZonesComponent : FacadeComponentBase
    {
        public PanelZonesComponent()
          : base("Panel Zones", "Panel Zones",
            "Splits each unitized panel into parapet / vision-glass / header zones per floor, as " +
            "move + extent vectors (world Z) to extrude from the panel base. Parapet and header " +
            "are the opaque spandrel bands at the slabs; glass is the vision area between them.",
            "Facet", "  Panels")
        { }

        public override Guid ComponentGuid => new Guid("7C3F9A21-4E85-4B6D-9A2C-1F5E8D3B7A60");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("PanelZones");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("FloorHeights", "FloorHeights", "Floor-to-floor height per floor, tree {facade}" +
                " (one value per floor, indexed by the floor index of the PanelHeight path). A single wired branch serves every facade.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("PanelHeight", "PanelHeight", "Panel heights, tree {facade; floor} - one value per panel. " +
                "Each panel's zones clip to its own height. The output structure matches this.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("ParapetHeight", "ParapetHeight", "Bottom spandrel band height, from the panel base up " +
                "(per facade tree {facade} indexed by panel, or one value for all). Glass starts above it.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("HeaderHeight", "HeaderHeight", "Top spandrel band height, below the floor height " +
                "(per facade tree {facade} indexed by panel, or one value for all). Glass stops below it.", GH_ParamAccess.tree);
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddVectorParameter("ParaMove", "ParaMove", "Move vector (world Z) to the parapet zone base, " +
                "tree-matched to PanelHeight; null where the zone is absent.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("ParaExt", "ParaExt", "Extrusion vector (world Z height) of the parapet zone; " +
                "null where absent. Item-aligned with ParaMove.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("GlassMove", "GlassMove", "Move vector to the vision-glass base; null where absent.",
                GH_ParamAccess.tree);
            pManager.AddVectorParameter("GlassExt", "GlassExt", "Extrusion vector of the vision-glass zone; null where absent.",
                GH_ParamAccess.tree);
            pManager.AddVectorParameter("HeadMove", "HeadMove", "Move vector to the header zone base; null where absent.",
                GH_ParamAccess.tree);
            pManager.AddVectorParameter("HeadExt", "HeadExt", "Extrusion vector of the header zone; null where absent.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Appends to the move and extent trees together at one path. A band that is absent or
            // not taller than zero becomes a null pair instead of being skipped, so positions
            // still match the panels.
            void AddZone(GH_Structure<GH_Vector> move, GH_Structure<GH_Vector> ext, GH_Path v, bool present, double start, double height)
            {
                if (present && height > 0)
                {
                    move.Append(new GH_Vector(new Vector3d(0, 0, start)), v);
                    ext.Append(new GH_Vector(new Vector3d(0, 0, height)), v);
                }
                else
                {
                    move.Append(null, v);
                    ext.Append(null, v);
                }
            }

            if (!EnsureLicensed()) return;

            GH_Structure<GH_Number> floorHeights = null;
            GH_Structure<GH_Number> panelHeights = null;
            GH_Structure<GH_Number> parapetTree = null;
            GH_Structure<GH_Number> headerTree = null;
            if (!DA.GetDataTree(0, out floorHeights) || floorHeights == null) return;
            // With no panel heights the solve returns before setting any output.
            if (!DA.GetDataTree(1, out panelHeights) || panelHeights == null || panelHeights.IsEmpty) return;
            DA.GetDataTree(2, out parapetTree);
            DA.GetDataTree(3, out headerTree);

            var outParaMove = new GH_Structure<GH_Vector>();
            var outParaExt = new GH_Structure<GH_Vector>();
            var outGlassMove = new GH_Structure<GH_Vector>();
            var outGlassExt = new GH_Structure<GH_Vector>();
            var outHeadMove = new GH_Structure<GH_Vector>();
            var outHeadExt = new GH_Structure<GH_Vector>();

            // Writes count null pairs into all three bands, keeping each panel's slot when the
            // floor height cannot be determined.
            void FillNulls(int count, GH_Path w)
            {
                for (int i = 0; i < count; i++)
                {
                    AddZone(outParaMove, outParaExt, w, false, 0, 0);
                    AddZone(outGlassMove, outGlassExt, w, false, 0, 0);
                    AddZone(outHeadMove, outHeadExt, w, false, 0, 0);
                }
            }

            foreach (var path in panelHeights.Paths)
            {
                // Paths are created before the empty-branch check, so an empty input branch still
                // appears, empty, in every output.
                outParaMove.EnsurePath(path);
                outParaExt.EnsurePath(path);
                outGlassMove.EnsurePath(path);
                outGlassExt.EnsurePath(path);
                outHeadMove.EnsurePath(path);
                outHeadExt.EnsurePath(path);

                var branch = panelHeights.get_Branch(path);
                int count = branch?.Count ?? 0;
                if (count == 0)
                    continue;

                // {facade; floor} paths carry the floor index in the second index.
                if (path.Indices.Length < 2)
                {
                    FillNulls(count, path);
                    continue;
                }
                int facadeIdx = path.Indices[0];
                int floorIdx = path.Indices[1];

                double floorH = FloorHeightFor(floorHeights, facadeIdx, floorIdx);
                // A floor height of zero or less, including when FloorHeights has no usable
                // branch, turns every panel on this path into nulls.
                if (floorH <= 0)
                {
                    FillNulls(count, path);
                    continue;
                }

                for (int i = 0; i < count; i++)
                {
                    double panelH = (branch[i] as GH_Number)?.Value ?? 0;
                    double parapet = ZoneValue(parapetTree, path, i);
                    double header = ZoneValue(headerTree, path, i);

                    // Zones clip to this panel's height: a short panel loses its top zone first.
                    double paraH = Math.Min(parapet, panelH);
                    AddZone(outParaMove, outParaExt, path, paraH > 0, 0, paraH);

                    // Example: floorH 4.0, panel 4.0, parapet 0.9 and header 0.6 give hasHead
                    // true, with the header at 3.4 of height 0.6 and glass from 0.9 of height 2.5.
                    // A 3.0 panel keeps the parapet and gets glass of 2.1, but its header height
                    // of 3.0 − 3.4 is negative, so that header is null. When parapet plus header
                    // reach the floor height, there is no header and glass runs up to the floor
                    // height, clipped to the panel.
                    bool hasHead = floorH > parapet + header;
                    double headStart = floorH - header;
                    double headH = hasHead ? (Math.Min(floorH, panelH) - headStart) : 0;
                    AddZone(outHeadMove, outHeadExt, path, hasHead && headH > 0, headStart, headH);

                    // Computed after the header because it depends on hasHead and headStart.
                    double glassTop = Math.Min(hasHead ? headStart : floorH, panelH);
                    // Glass starts at the full parapet value, not the clipped paraH, so a panel
                    // lower than its parapet gets a negative glass height and a null glass band.
                    double glassH = glassTop - parapet;
                    AddZone(outGlassMove, outGlassExt, path, glassH > 0, parapet, glassH);
                }
            }

            DA.SetDataTree(0, outParaMove);
            DA.SetDataTree(1, outParaExt);
            DA.SetDataTree(2, outGlassMove);
            DA.SetDataTree(3, outGlassExt);
            DA.SetDataTree(4, outHeadMove);
            DA.SetDataTree(5, outHeadExt);
        }

        static double FloorHeightFor(GH_Structure<GH_Number> tree, int facadeIndex, int floorIndex)
        {
            // Takes the {facade} branch, or the only branch when the tree has a single path, and
            // reads the floor index clamped to the last entry. So [4.0, 3.5] gives floor 5 the
            // height 3.5. Returns 0 when no branch matches or the item is not a number.
            if (tree == null || tree.IsEmpty) return 0;
            System.Collections.IList branch = null;
            var p = new GH_Path(facadeIndex);
            if (tree.PathExists(p))
                branch = tree.get_Branch(p);
            else if (tree.PathCount == 1)
                branch = tree.get_Branch(tree.Paths[0]);
            if (branch == null || branch.Count == 0) return 0;
            return (branch[Math.Min(floorIndex, branch.Count - 1)] as GH_Number)?.Value ?? 0;
        }

        static double ZoneValue(GH_Structure<GH_Number> tree, GH_Path panelPath, int itemIndex)
        {
            // An exact panel-path match is read at the panel's item index. The fallbacks are read
            // at the path's last index when it has three or more indices, else at the item index.
            // So {0;2} item 3 reads {0} at 3, and {0;2;7} item 3 reads {0} at 7. A branch with one
            // value serves every panel, since the index clamps to 0.
            if (tree == null || tree.IsEmpty) return 0;
            if (tree.PathExists(panelPath))
                return NumAt(tree.get_Branch(panelPath), itemIndex);
            // Otherwise fall back to the {facade} branch, then to a single wired branch.
            int floorIdx = panelPath.Indices.Length >= 3 ? panelPath.Indices[panelPath.Indices.Length - 1] : itemIndex;
            if (panelPath.Indices.Length >= 1)
            {
                var facadePath = new GH_Path(panelPath.Indices[0]);
                if (tree.PathExists(facadePath))
                    return NumAt(tree.get_Branch(facadePath), floorIdx);
            }
            if (tree.PathCount == 1)
                return NumAt(tree.get_Branch(tree.Paths[0]), floorIdx);
            return 0;
        }

        static double NumAt(System.Collections.IList branch, int index)
        {
            // Clamps the index to the last entry, and yields 0 for a null or empty branch or a
            // non-number item.
            if (branch == null || branch.Count == 0) return 0;
            return (branch[Math.Min(index, branch.Count - 1)] as GH_Number)?.Value ?? 0;
        }
    }
}
