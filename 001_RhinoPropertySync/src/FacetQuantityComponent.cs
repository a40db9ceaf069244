/*
 * Produces one "quantity" record per solve iteration: wired numbers plus measured geometry (curve
 * length, otherwise area) are summed into a single total, with each piece's measurement multiplied
 * by its matched instance count. The JSON records collect in _records, exposed through Records,
 * and are cleared before each solution. A static cache keyed by InstanceGuid stores each
 * iteration's result by iteration index. While ColorOnlySolutionDetector.Active is set, that cache
 * is kept and replayed instead of remeasuring; otherwise it is cleared before each solution.
 * Wiring a source into Name fills it with the reserved quantity names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Guid = System.Guid;

namespace RhinoPropertySync
{
    /// <summary>
    /// Reports a named standalone quantity into the Facet data model: all wired geometry is
    /// measured and summed together with all wired values into one total.
    /// </summary>
    [System.Runtime.InteropServices.Guid("F3A9C2D1-7E64-4B0F-8A15-D2C4B8E97A32")]
    public class FacetQuantityComponent : Licensing.FacadeComponentBase
    {
        public FacetQuantityComponent()
            : base("Facet Quantity", "FacetQuantity",
                "Reports a named standalone number to the Facet data model (e.g. Facade Area, Glass Area). Measures and sums all wired Geometry (curves = length, otherwise area) plus all wired Values into one flat total. Components sharing a name are summed again by the plugin.",
                "Facet", "Data")
        {
            // Input index 1 is Name; only a source change on that input triggers filling with the
            // reserved names.
            Params.ParameterSourcesChanged += (s, e) =>
            {
                if (e.ParameterSide == GH_ParameterSide.Input && e.ParameterIndex == 1)
                    FacetValueListHelper.PopulateIfFresh(e.Parameter, QuantityNameOptions);
            };
        }

        public override Guid ComponentGuid =>
            new Guid("F3A9C2D1-7E64-4B0F-8A15-D2C4B8E97A32");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => FacetComponentIcons.Get("FacetQuantity");
        /// <summary>
        /// Read-only view of the list rebuilt in every solution.
        /// </summary>
        internal IReadOnlyList<string> Records => _records;

        internal static readonly string[] QuantityNameOptions = { "Facade Area", "Glass Area" };
        private readonly List<string> _records = new List<string>();
        /// <summary>
        /// Static and shared by every instance; each component gets its own list through its
        /// InstanceGuid, indexed by DA.Iteration.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, List<SolveCacheEntry>> _cachesByInstance =
            new ConcurrentDictionary<Guid, List<SolveCacheEntry>>();

        /// <summary>
        /// GetOrAdd creates an empty list the first time an instance asks.
        /// </summary>
        private List<SolveCacheEntry> SolveCache =>
            _cachesByInstance.GetOrAdd(InstanceGuid, _ => new List<SolveCacheEntry>());

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G",
                "Geometry to measure and sum across all branches: curves report length, surfaces/solids report area.",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("Name", "N",
                "Quantity name. Reserved names the dashboard understands: 'Facade Area', 'Glass Area'.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Value", "V", "Values summed into the total (model units), instead of or in addition to Geometry.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Instances", "I",
                "Per-piece instance count for Geometry, tree-matched to G (same path, same item index; the branch's last value repeats; a single value anywhere applies to all pieces). Feed ONE representative piece per repeating unit and the number of placed instances - its measurement is multiplied instead of re-measured. Empty = 1. Does not affect Values.",
                GH_ParamAccess.tree);
            // Name stays required; SolveInstance returns early without it.
            pManager[0].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Value", "V", "The reported total: sum of all measured geometry plus all wired values.", GH_ParamAccess.item);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            _records.Clear();
            // The cache survives only colour-only solutions, where the previous results are
            // replayed.
            if (!ColorOnlySolutionDetector.Active) SolveCache.Clear();
            FacetValueListHelper.PopulateIfFresh(Params.Input[1], QuantityNameOptions);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;

            var cache = SolveCache;
            // Replay happens only when a non-null entry exists for this iteration; a missing or
            // null slot falls through to a full measurement.
            if (ColorOnlySolutionDetector.Active && DA.Iteration < cache.Count)
            {
                var entry = cache[DA.Iteration];
                if (entry != null)
                {
                    // A cached empty result repeats the same warning and sets no output.
                    if (!entry.Anything)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Wire Geometry to measure and/or Values to sum.");
                        return;
                    }
                    _records.Add(entry.Record);
                    DA.SetData(0, entry.Total);
                    return;
                }
            }

            string name = null;
            // A missing or whitespace name produces no output, no record, no cache entry and no
            // warning.
            if (!DA.GetData(1, ref name) || string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            // values first: simple numbers summed directly
            double total = 0.0;
            bool measuredAnything = false;
            GH_Structure<GH_Number> valueTree = null;
            if (DA.GetDataTree(2, out valueTree) && valueTree != null)
                foreach (var branch in valueTree.Branches)
                    foreach (var value in branch)
                        if (value != null) { total += value.Value; measuredAnything = true; }

            // geometry measured per piece (curves/surfaces/solids)
            GH_Structure<IGH_GeometricGoo> geometry = null;
            GH_Structure<GH_Number> instanceTree = null;
            // The return value is ignored; a null tree is passed on to MultiplierFor as is.
            DA.GetDataTree(3, out instanceTree);
            if (DA.GetDataTree(0, out geometry) && geometry != null)
                foreach (var path in geometry.Paths)
                {
                    var branch = geometry.get_Branch(path);
                    for (int i = 0; i < branch.Count; i++)
                    {
                        var goo = branch[i] as IGH_GeometricGoo;
                        if (goo == null) continue;
                        var geom = new List<GeometryBase>();
                        // The goo may expand to several geometries, but only the first is
                        // measured.
                        MainDockablePanel.AppendGooGeometry(goo, geom);
                        var measure = MeasureQuantity(geom.Count > 0 ? geom[0] : null);
                        // Unmeasurable pieces such as points are skipped and do not count as
                        // measured.
                        if (!measure.HasValue) continue;
                        // For example, a piece measuring 2.5 with a multiplier of 4 adds 10 to the
                        // total.
                        total += measure.Value * FacetElementComponent.MultiplierFor(instanceTree, path, i);
                        measuredAnything = true;
                    }
                }

            // Pads with nulls so that this iteration's index is valid; with an empty cache and
            // iteration 2, three nulls are added.
            if (cache.Count <= DA.Iteration)
                while (cache.Count <= DA.Iteration) cache.Add(null);
            if (!measuredAnything)
            {
                // The empty result is cached too, so colour-only replays warn the same way.
                cache[DA.Iteration] = new SolveCacheEntry { Anything = false };
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Wire Geometry to measure and/or Values to sum.");
                return;
            }

            // Compact one-line JSON, e.g. {"type":"quantity","name":"Glass Area","value":12.5}.
            string record = new JObject
            {
                ["type"] = "quantity",
                ["name"] = name,
                ["value"] = total
            }.ToString(Formatting.None);
            // Cached before it is added, so a replay yields the identical record and total.
            cache[DA.Iteration] = new SolveCacheEntry { Record = record, Total = total, Anything = true };
            _records.Add(record);
            DA.SetData(0, total);
        }

        // curve -> length; brep, mesh and surface -> area; anything else -> none
        private static double? MeasureQuantity(GeometryBase geometry)
        {
            try
            {
                switch (geometry)
                {
                    case null:
                        return null;
                    case Curve curve:
                        return curve.GetLength();
                    case Brep brep:
                        return BrepArea(brep);
                    case Mesh mesh:
                        // The null-conditional gives null when Compute returns null.
                        return AreaMassProperties.Compute(mesh, true, false, false, false)?.Area;
                    case Surface surface:
                    {
                        // A surface that cannot convert to a brep yields no measurement.
                        var brep = surface.ToBrep();
                        return brep == null ? (double?)null : BrepArea(brep);
                    }
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        // measurement mesh when one is available; otherwise the brep itself
        private static double? BrepArea(Brep brep)
        {
            var brepMesh = FacetElementComponent.MeshForMeasurement(brep);
            if (brepMesh != null)
                return AreaMassProperties.Compute(brepMesh, true, false, false, false)?.Area;
            return AreaMassProperties.Compute(brep, true, false, false, false)?.Area;
        }

        /// <summary>
        /// One entry per iteration; when Anything is false, Record and Total are left unset and
        /// only the warning is replayed.
        /// </summary>
        private sealed class SolveCacheEntry
        {
            public string Record;
            public double Total;
            public bool Anything;
        }
    }
}
