namespace RhinoPropertySync;

using System;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

/// <summary>
/// Distributes panels into sub-branches by matching each panel's parameter value against a
/// target Domain. One Domain per branch (typically grafted); one output branch per Domain,
/// collecting the panels (Breps) whose associated value falls inside it.
/// </summary>
[System.Runtime.InteropServices.Guid("058ED11F-C8F6-4596-9914-81E6A1363FA0")]
public class SortPanelsComponent : FacadeComponentBase
{
    public SortPanelsComponent()
        : base(
            name: "Sort Panels",
            nickname: "SortPanels",
            description: "Distributes panels into branches by matching each panel's parameter value against a target domain per branch.",
            category: "Facet",
            subCategory: "  Division")
    {
    }

    public override Guid ComponentGuid => new Guid("058ED11F-C8F6-4596-9914-81E6A1363FA0");

    /// <summary>
    /// Hidden exposure keeps the component off the toolbar while saved definitions still load it.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("SortPanels");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // Only the first interval of each Domains branch is used; extra intervals on a branch are
        // ignored.
        pManager.AddIntervalParameter("Domains", "Domains", "One target domain per (grafted) branch, e.g. {0;0;0}.", GH_ParamAccess.tree);
        pManager.AddBrepParameter("Panels", "Panels", "Panels tree, one branch per parent group (one level shallower than Domains).", GH_ParamAccess.tree);
        pManager.AddNumberParameter("Params", "Params", "Parameter value per panel, matching Panels' tree structure.", GH_ParamAccess.tree);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("SortedPanels", "SortedPanels", "Panels whose parameter falls inside each domain, organized under that domain's own branch path.", GH_ParamAccess.tree);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // ---- LICENSE GATE ----
        if (!EnsureLicensed()) return;

        // Any input that fails to read aborts the solve with no output set.
        if (!DA.GetDataTree(0, out GH_Structure<GH_Interval> domainsGoo)) return;
        if (!DA.GetDataTree(1, out GH_Structure<GH_Brep> panelsGoo)) return;
        if (!DA.GetDataTree(2, out GH_Structure<GH_Number> paramsGoo)) return;

        var tDomains = ToIntervalTree(domainsGoo);
        var tPanels = ToBrepTree(panelsGoo);
        var tParams = ToNumberTree(paramsGoo);

        DataTree<Brep> result = RunSortPanels(tDomains, tPanels, tParams);
        DA.SetDataTree(0, ToBrepStructure(result));
    }

    /// <summary>
    /// A null goo becomes Interval.Unset, so a Domain branch keeps its item count.
    /// </summary>
    private static DataTree<Interval> ToIntervalTree(GH_Structure<GH_Interval>? src)
    {
        var t = new DataTree<Interval>();
        if (src == null) return t;
        for (int i = 0; i < src.PathCount; i++)
            foreach (var g in src.Branches[i])
                t.Add(g != null ? g.Value : Interval.Unset, src.Paths[i]);
        return t;
    }

    /// <summary>
    /// Null goo is kept as a null entry so panel indices stay aligned with Params by position.
    /// </summary>
    private static DataTree<Brep> ToBrepTree(GH_Structure<GH_Brep>? src)
    {
        var t = new DataTree<Brep>();
        if (src == null) return t;
        for (int i = 0; i < src.PathCount; i++)
            foreach (GH_Brep g in src.Branches[i])
                t.Add(g != null ? g.Value : null, src.Paths[i]);
        return t;
    }

    /// <summary>
    /// A null number becomes 0, so a missing parameter still pairs and can fall inside a domain
    /// that includes 0.
    /// </summary>
    private static DataTree<double> ToNumberTree(GH_Structure<GH_Number>? src)
    {
        var t = new DataTree<double>();
        if (src == null) return t;
        for (int i = 0; i < src.PathCount; i++)
            foreach (var g in src.Branches[i])
                t.Add(g != null ? g.Value : 0d, src.Paths[i]);
        return t;
    }

    private static GH_Structure<GH_Brep> ToBrepStructure(DataTree<Brep> tree)
    {
        var s = new GH_Structure<GH_Brep>();
        for (int b = 0; b < tree.BranchCount; b++)
        {
            var path = tree.Path(b);
            var branch = tree.Branch(b);
            // An empty branch is kept as an empty path so output branch count matches input.
            if (branch.Count == 0)
            {
                s.EnsurePath(path);
                continue;
            }
            foreach (var item in branch)
                s.Append(item != null ? new GH_Brep(item) : null, path);
        }
        return s;
    }

    /// <summary>
    /// For each input interval (i.e. each target Domain), collect every panel whose associated
    /// parameter value falls inside it. Panels paths are expected to be one element shallower than
    /// each Domain's own branch; we walk the Domains' branch indices and look up the corresponding
    /// parent path in the Panels tree (the same path with the last index dropped), giving a
    /// "filtered" tree keyed by the Domain's own branch path.
    /// </summary>
    private static DataTree<Brep> RunSortPanels(DataTree<Interval> Domains, DataTree<Brep> Panels, DataTree<double> Params)
    {
        var outTree = new DataTree<Brep>();

        for (int i = 0; i < Domains.BranchCount; i++)
        {
            var path = Domains.Path(i);
            var intervals = Domains.Branch(i);

            // An empty Domain branch still yields an empty output branch to keep alignment.
            if (intervals.Count == 0)
            {
                outTree.EnsurePath(path);
                continue;
            }

            var myDomain = intervals[0];

            // Panels live one level shallower than the Domain's branch: the parent of `path` is the
            // Panels branch holding that Domain's matching group.
            GH_Path parentPath;
            // Dropping the last index gives the parent. Example: {1;3} becomes {1}.
            if (path.Length > 1)
            {
                int[] parentIndices = new int[path.Length - 1];
                Array.Copy(path.Indices, parentIndices, parentIndices.Length);
                parentPath = new GH_Path(parentIndices);
            }
            else
            {
                // Root-level domain: look the panels up on the domain's own path.
                parentPath = path;
            }

            // A missing Panels or Params parent gives an empty branch rather than skipping the
            // path.
            if (!Panels.PathExists(parentPath))
            {
                outTree.EnsurePath(path);
                continue;
            }

            var bricks = Panels.Branch(parentPath);

            if (!Params.PathExists(parentPath))
            {
                // Couldn't find a matching param branch -> no reliable pairing.
                outTree.EnsurePath(path);
                continue;
            }

            var paramsHere = Params.Branch(parentPath);

            // Pairing is by index; surplus panels or params on the longer list are ignored.
            // Example: 5 panels and 3 params test only the first 3.
            int count = Math.Min(bricks.Count, paramsHere.Count);
            bool any = false;
            for (int j = 0; j < count; j++)
            {
                double v = paramsHere[j];
                // IncludesParameter takes either order of the interval ends; several Domains can
                // claim the same panel, so one panel can appear in several branches.
                if (myDomain.IncludesParameter(v))
                {
                    outTree.Add(bricks[j], path);
                    any = true;
                }
            }

            // No match still leaves an empty branch on the Domain's path.
            if (!any)
                outTree.EnsurePath(path);
        }

        return outTree;
    }
}
