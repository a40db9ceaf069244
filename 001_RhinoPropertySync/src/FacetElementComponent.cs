/*
 * Turns a tree of geometry pieces, an element name, an optional material and parent, and optional
 * per-piece instance counts into JSON element records plus UserText key/value trees laid out on
 * the same paths as the geometry. Each solve iteration walks every branch of the geometry tree and
 * measures each piece by its runtime type through Measure and its brep and mesh helpers. It
 * serializes one record per piece, adds it once per instance, and writes matching key/value pairs
 * under that piece's path. BeforeSolveInstance clears the shared record list and, unless a
 * color-only solution is running, this instance's cache. SolveInstance then either replays the
 * cached outputs for its iteration or recomputes and stores them. The cache sits in a static
 * dictionary keyed by InstanceGuid, so it outlives single solutions of the same component.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;
namespace RhinoPropertySync
{
    /// <summary>
    /// Reports one design element to the Facet data model: each geometry piece is
    /// measured by type and becomes one JSON data record (repeated per instance
    /// multiplier). The same facts are output as Keys/Values trees, path-aligned with
    /// the geometry, for UserText stamping at bake.
    /// </summary>
    [System.Runtime.InteropServices.Guid("8B1D0A6E-4C1B-4E1B-9E86-3C33B7D5A9F1")]
    public class FacetElementComponent : Licensing.FacadeComponentBase
    {
        /// <summary>
        /// Passed to the face planarity test in AllFacesPlanar; a brep with any face outside this
        /// tolerance skips the first exact-measurement pass and goes to meshing.
        /// </summary>
        private const double PlanarTolerance = 1e-6;

        // Solve caches per component instance, keyed by the instance guid.
        private static readonly ConcurrentDictionary<Guid, List<SolveCacheEntry>> _cachesByInstance = new ConcurrentDictionary<Guid, List<SolveCacheEntry>>();

        /// <summary>
        /// Outputs of one solve iteration, replayed when a color-only solution runs.
        /// </summary>
        private sealed class SolveCacheEntry
        {
            /// <summary>
            /// Stored as new structures built from this iteration's output trees, so SolveInstance
            /// can replay the key and value trees later.
            /// </summary>
            public GH_Structure<GH_String> Keys;
            public GH_Structure<GH_String> Values;
            /// <summary>The exact JSON data records this iteration added, in order -
            /// replayed into Records on a color-only solution.</summary>
            public List<string> Records;
        }

        /// <summary>
        /// Holds the records of the current solution across all iterations; cleared in
        /// BeforeSolveInstance and appended to by SolveInstance, from fresh measurements or from
        /// the cache.
        /// </summary>
        private readonly List<string> _records = new List<string>();

        public FacetElementComponent()
            : base(
                name: "Facet Element",
                nickname: "FacetElement",
                description: "Reports one facade design element to the Facet data model, one record per geometry piece. Measures by geometry type (curves = length, surfaces = area, closed solids = volume); the material's basis in the rate library decides how the number is priced. The Keys/Values outputs carry the same facts per piece, path-aligned with Geometry, for UserText stamping at bake.",
                category: "Facet",
                subCategory: "Data")
        {
            // Index 2 is the Material input, so this must stay in step with the order in
            // RegisterInputParams; a newly wired source is handed to the helper together with the
            // rate library's material names.
            Params.ParameterSourcesChanged += (sender, e) =>
            {
                if (e.ParameterSide == GH_ParameterSide.Input && e.ParameterIndex == 2)
                {
                    FacetValueListHelper.PopulateIfFresh(e.Parameter, FacadeRateLibrary.MaterialNames());
                }
            };
        }

        /// <summary>
        /// Must match the Guid attribute on the class, because Grasshopper uses this id to map
        /// saved components back to this type.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8B1D0A6E-4C1B-4E1B-9E86-3C33B7D5A9F1");

        /// <summary>Primary toolbar section.</summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("FacetElement");

        /// <summary>The data records reported by the last solution - one JSON data object per
        /// reported piece instance: name, material, parent, measures.</summary>
        internal IReadOnlyList<string> Records => _records;

        /// <summary>
        /// Per-instance solution cache, created on first use under the instance's own
        /// guid, one entry per solve iteration.
        /// </summary>
        private List<SolveCacheEntry> SolveCache
        {
            // GetOrAdd creates an empty list the first time an instance asks, so each component
            // instance gets its own list even though the dictionary is static.
            get { return _cachesByInstance.GetOrAdd(InstanceGuid, _ => new List<SolveCacheEntry>()); }
        }

        // Meshing settings for measurement meshes.
        private static readonly MeshingParameters MeasureMeshingParameters = MeshingParameters.QualityRenderMesh;

        /// <summary>
        /// Inputs are used by index elsewhere: 0 Geometry, 1 Name, 2 Material, 3 Parent, 4
        /// InstanceMultiplier. SolveInstance, the sources-changed handler and the Optional flags
        /// below all rely on this order.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Tree access gives one iteration the whole geometry tree, whose paths are reused for
            // the output trees.
            pManager.AddGeometryParameter("Geometry", "G", "Geometry pieces belonging to this element - one data record is reported per piece.", GH_ParamAccess.tree);
            // No default value: a missing or blank name makes SolveInstance return without output.
            pManager.AddTextParameter("Name", "N", "Design element name, e.g. 'Fin'. Doubles as the element's identity in the data model.", GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M", "Material/assembly name - wire the element's material value list here.", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Parent", "P", "Optional parent element name, for subelements.", GH_ParamAccess.item, "");
            // Tree access lets MultiplierFor match multiplier branches against the geometry's own
            // paths.
            pManager.AddNumberParameter("InstanceMultiplier", "IM", "Per-piece instance count, tree-matched to G (same path, same item index; the branch's last value repeats; a single value anywhere applies to all pieces). Feed ONE representative piece per repeating unit and the number of placed instances: the piece is measured once and reported that many times - rigid instances share area/length/volume exactly, so the repeated measurements are skipped without any loss. Empty = 1. A value of 0 reports nothing for that piece.", GH_ParamAccess.tree);
            // Indices 2 to 4 are Material, Parent and InstanceMultiplier; Geometry and Name stay
            // required.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        /// <summary>
        /// Keys/Values are path-aligned with G: the baker zips them positionally, so one
        /// stamp set per geometry piece, riding G's own routing.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Declared with list access, but SolveInstance writes complete trees to both outputs
            // with SetDataTree.
            pManager.AddTextParameter("Keys", "K", "UserText keys per piece (facet:element, facet:material, measured metrics), path-aligned with Geometry and with V.", GH_ParamAccess.list);
            pManager.AddTextParameter("Values", "V", "UserText values per piece, aligned with K.", GH_ParamAccess.list);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Runs once per solution before any iteration, so Records only ever holds the current
            // solution's records.
            _records.Clear();
            // A color-only solution keeps the cache so SolveInstance can replay it; any other
            // solution discards it and forces recomputation.
            if (!ColorOnlySolutionDetector.Active) SolveCache.Clear();
            // Keep the material value list in step with the rate library.
            FacetValueListHelper.PopulateIfFresh(Params.Input[2], FacadeRateLibrary.MaterialNames());
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // When EnsureLicensed returns false, the iteration produces no output and stores no
            // cache entry.
            if (!EnsureLicensed()) return;
            var cache = SolveCache;
            // Replay happens only when this iteration index already has a stored entry; a missing
            // or null slot falls through to a full computation.
            if (ColorOnlySolutionDetector.Active && DA.Iteration < cache.Count && cache[DA.Iteration] != null)
            {
                var hit = cache[DA.Iteration];
                // Appending the cached records rebuilds Records exactly as the solution that
                // filled the cache left it.
                _records.AddRange(hit.Records);
                // The outputs receive new structures built from the cached trees, not the cached
                // instances themselves.
                DA.SetDataTree(0, new GH_Structure<GH_String>(hit.Keys, false));
                DA.SetDataTree(1, new GH_Structure<GH_String>(hit.Values, false));
                return;
            }
            GH_Structure<IGH_GeometricGoo> geometry = null;
            // Returning here, before the caching step, leaves this iteration without a cache
            // entry.
            if (!DA.GetDataTree(0, out geometry) || geometry == null) return;

            string name = null;
            string materialName = "";
            string parentName = "";
            // A null, empty or whitespace name ends the iteration.
            if (!DA.GetData(1, ref name) || string.IsNullOrWhiteSpace(name)) return;
            // The return values are ignored, so material and parent stay "" when nothing is
            // supplied.
            DA.GetData(2, ref materialName);
            DA.GetData(3, ref parentName);
            name = name.Trim();
            GH_Structure<GH_Number> instanceMultiplierTree = null;
            // An absent or empty multiplier tree is handled later, where MultiplierFor returns 1.
            DA.GetDataTree(4, out instanceMultiplierTree);

            // Records added by this iteration start here; they are cached below.
            int recordsBefore = _records.Count;
            var keyTree = new GH_Structure<GH_String>();
            var valueTree = new GH_Structure<GH_String>();
            int unmeasurable = 0;
            int noMeasures = 0;
            string lastUnmeasurableType = null;
            // Only decides whether the multiplier summary and the missing-branch warning are
            // shown.
            bool multipliersAttached = instanceMultiplierTree != null && !instanceMultiplierTree.IsEmpty;
            int records = 0;
            int recordsReported = 0;
            int branchesWithoutMultiplier = 0;
            GH_Path firstBranchWithoutMultiplier = null;
            foreach (var path in geometry.Paths)
            {
                var branch = geometry.get_Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    // A single-item branch keeps its own path; several items each get a sub-path,
                    // e.g. three pieces at {0;1} go to {0;1;0}, {0;1;1} and {0;1;2}.
                    var target = branch.Count == 1 ? path : path.AppendElement(i);
                    // Paths are created before any skip, so a skipped piece still leaves an empty
                    // branch and the output stays aligned with Geometry.
                    keyTree.EnsurePath(target);
                    valueTree.EnsurePath(target);

                    var geoms = new List<GeometryBase>();
                    var goo = branch[i] as IGH_GeometricGoo;
                    // Only the first geometry the helper appends is measured; any further ones are
                    // ignored.
                    if (goo != null) MainDockablePanel.AppendGooGeometry(goo, geoms);
                    var geom = geoms.Count > 0 ? geoms[0] : null;
                    // Pieces without usable geometry are counted and skipped: no record, no
                    // key/value pairs and no multiplier check.
                    if (geom == null)
                    {
                        unmeasurable++;
                        continue;
                    }

                    double? area, length, volume, faceArea;
                    Measure(geom, out area, out length, out volume, out faceArea);
                    // A piece with no measure is still recorded; only the type name of the last
                    // such piece is kept for the warning.
                    if (area == null && length == null && volume == null)
                    {
                        noMeasures++;
                        lastUnmeasurableType = geom.GetType().Name;
                    }

                    // Bounding box diagonal, recorded only when no length was measured.
                    double? boxLength = null;
                    // Pieces with no length get a boxLength instead, the diagonal of their
                    // bounding box, e.g. a 3 by 4 by 0 box gives 5.
                    if (length == null)
                    {
                        var boundingBox = geom.GetBoundingBox(false);
                        if (boundingBox.IsValid) boxLength = boundingBox.Diagonal.Length;
                    }

                    // One record per piece.
                    var record = new JObject { ["type"] = "element", ["name"] = name };
                    // The blank test uses the raw text, while the stored value is trimmed.
                    if (!string.IsNullOrWhiteSpace(materialName)) record["material"] = materialName.Trim();
                    if (!string.IsNullOrWhiteSpace(parentName)) record["parent"] = parentName.Trim();
                    // Measures are written only when present, so a missing field, not a zero,
                    // means not applicable.
                    if (area != null) record["area"] = area.Value;
                    // faceArea goes into the record only; no UserText pair is written for it
                    // below.
                    if (faceArea != null) record["faceArea"] = faceArea.Value;
                    if (length != null) record["length"] = length.Value;
                    if (volume != null) record["volume"] = volume.Value;
                    if (boxLength != null) record["boxLength"] = boxLength.Value;

                    // Per-piece instance count: the measurement above is reused for every copy.
                    int multiplier = MultiplierFor(instanceMultiplierTree, path, i);
                    // Serialize once, add one copy per instance.
                    string recordSerialized = record.ToString(Formatting.None);
                    // The same string is added once per instance, e.g. multiplier 3 adds it three
                    // times; 0 adds none, yet the piece still counts in records and still gets its
                    // key/value pairs.
                    for (int instance = 0; instance < multiplier; instance++) _records.Add(recordSerialized);
                    records++;
                    recordsReported += multiplier;
                    // A piece counts as unmatched only when IM has data, is not one single value,
                    // and has no branch at the piece's own path; an index past the branch end is
                    // not unmatched because MultiplierFor clamps it.
                    if (multipliersAttached && instanceMultiplierTree.DataCount != 1 && !instanceMultiplierTree.PathExists(path))
                    {
                        branchesWithoutMultiplier++;
                        if (firstBranchWithoutMultiplier == null) firstBranchWithoutMultiplier = path;
                    }

                    // Every recorded piece gets the element pair first; the others follow only
                    // when their value exists.
                    AddPair(keyTree, valueTree, target, "facet:element", name);
                    if (!string.IsNullOrWhiteSpace(materialName)) AddPair(keyTree, valueTree, target, "facet:material", materialName.Trim());
                    if (!string.IsNullOrWhiteSpace(parentName)) AddPair(keyTree, valueTree, target, "facet:parent", parentName.Trim());
                    // Invariant culture with up to four decimals, e.g. 2.345678 becomes "2.3457"
                    // and 5.0 becomes "5".
                    if (area != null) AddPair(keyTree, valueTree, target, "facet:area", area.Value.ToString("0.####", CultureInfo.InvariantCulture));
                    if (length != null) AddPair(keyTree, valueTree, target, "facet:length", length.Value.ToString("0.####", CultureInfo.InvariantCulture));
                    if (volume != null) AddPair(keyTree, valueTree, target, "facet:volume", volume.Value.ToString("0.####", CultureInfo.InvariantCulture));
                }
            }

            if (unmeasurable > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{unmeasurable} piece(s) had an unsupported geometry type and were skipped.");
            // Only the last failing type name appears, even when several different types yielded
            // no measures.
            if (noMeasures > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{noMeasures} piece(s) ({lastUnmeasurableType}) yielded no measurable area/length/volume - they count toward Count but not toward quantities, cost or CO2.");
            if (multipliersAttached)
            {
                // Blank level shows the count as a plain remark rather than a warning.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                    $"InstanceMultiplier: {records} measured piece(s) reported as {recordsReported} record(s).");
                if (branchesWithoutMultiplier > 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"{branchesWithoutMultiplier} piece(s) found NO matching InstanceMultiplier branch and counted once (first: G path {firstBranchWithoutMultiplier}). "
                        + "IM paths must equal G paths exactly (or supply one single global value).");
            }

            while (cache.Count <= DA.Iteration) cache.Add(null);
            // The list is padded with nulls above so the iteration index maps directly to a slot;
            // Records keeps only what this iteration added, from recordsBefore onward.
            cache[DA.Iteration] = new SolveCacheEntry { Keys = new GH_Structure<GH_String>(keyTree, false), Values = new GH_Structure<GH_String>(valueTree, false), Records = _records.GetRange(recordsBefore, _records.Count - recordsBefore) };

            DA.SetDataTree(0, keyTree);
            DA.SetDataTree(1, valueTree);
        }

        /// <summary>
        /// Appends to both trees at the same path, keeping K and V aligned item by item; every pair
        /// must go through here.
        /// </summary>
        private static void AddPair(GH_Structure<GH_String> keys, GH_Structure<GH_String> values, GH_Path path, string key, string value)
        {
            keys.Append(new GH_String(key), path);
            values.Append(new GH_String(value), path);
        }

        /// <summary>
        /// Multiplier resolver: an exact G-path branch wins (the item index is clamped to
        /// the branch's last value); otherwise a single global tree value applies
        /// everywhere; otherwise, and with IM empty/absent, 1 instance per piece.
        /// Negative values count as 0.
        /// </summary>
        internal static int MultiplierFor(GH_Structure<GH_Number> tree, GH_Path path, int index)
        {
            // A null or empty tree means one instance per piece.
            if (tree == null || tree.IsEmpty) return 1;
            if (tree.PathExists(path))
            {
                var branch = tree.get_Branch(path);
                // The item index is clamped to the branch end, e.g. branch [2, 5] at index 4 uses
                // 5; Math.Round uses banker's rounding, so 2.5 gives 2, and negatives become 0.
                if (branch != null && branch.Count > 0 && branch[Math.Min(index, branch.Count - 1)] is GH_Number number) return Math.Max(0, (int)Math.Round(number.Value));
            }
            // A tree holding exactly one value in total applies it to every piece whose own path
            // has no branch.
            if (tree.DataCount == 1)
                foreach (var datum in tree.AllData(true))
                    if (datum is GH_Number number) return Math.Max(0, (int)Math.Round(number.Value));
            // An unmatched path in a tree with several values counts once.
            return 1;
        }

        /// <summary>
        /// Geometry-type rules; null = not applicable / not computable. Curves: length.
        /// Breps, extrusions and surfaces: measured as breps (area, or volume plus half
        /// the surface area for solids). Meshes: area, or volume for closed meshes. SubD:
        /// measured via a mesh conversion.
        /// </summary>
        private static void Measure(GeometryBase geometry, out double? area, out double? length, out double? volume, out double? faceArea)
        {
            // Starting from null means a thrown exception or an unhandled type leaves no measures.
            area = null;
            length = null;
            volume = null;
            faceArea = null;
            try
            {
                if (geometry is Curve curve)
                {
                    // Curves get only a length, even when closed.
                    length = curve.GetLength();
                }
                else if (geometry is Brep brep)
                {
                    MeasureBrep(brep, ref area, ref volume, ref faceArea);
                }
                else if (geometry is Mesh mesh)
                {
                    // A mesh is treated as solid only when it reports itself closed.
                    MeasureMesh(mesh, mesh.IsClosed, ref area, ref volume, ref faceArea);
                }
                else if (geometry is Extrusion extrusion)
                {
                    // Extrusion derives from Surface in RhinoCommon, so this test has to come
                    // before the Surface test.
                    var eb = extrusion.ToBrep();
                    if (eb == null) return;
                    MeasureBrep(eb, ref area, ref volume, ref faceArea);
                    return;
                }
                else if (geometry is Surface surface)
                {
                    // A surface that cannot convert to a brep leaves every measure null.
                    var sb = surface.ToBrep();
                    if (sb == null) return;
                    MeasureBrep(sb, ref area, ref volume, ref faceArea);
                }
                else if (geometry is SubD subd)
                {
                    // A SubD is measured through a mesh built from it; a null conversion leaves
                    // every measure null.
                    var smesh = Mesh.CreateFromSubD(subd, 2);
                    if (smesh != null) MeasureMesh(smesh, smesh.IsClosed, ref area, ref volume, ref faceArea);
                }
            }
            catch
            {
                // Measurement is best-effort: a failed computation leaves the
                // dimensions null rather than emitting bogus numbers.
            }
        }

        /// <summary>
        /// Up to three attempts: exact for all-planar breps, then a measurement mesh, then exact as
        /// the last resort.
        /// </summary>
        private static void MeasureBrep(Brep brep, ref double? area, ref double? volume, ref double? faceArea)
        {
            // All-planar breps are measured exactly first; otherwise a measurement mesh
            // is tried before falling back to exact measurement.
            if (AllFacesPlanar(brep))
            {
                MeasureBrepExact(brep, ref area, ref volume, ref faceArea);
                // The exact result is accepted only when it produced an area or a volume.
                if (area != null || volume != null) return;
            }
            var mesh = MeshForMeasurement(brep);
            if (mesh != null)
            {
                // Solidity comes from the brep, not from the joined mesh.
                MeasureMesh(mesh, brep.IsSolid, ref area, ref volume, ref faceArea);
                if (area != null || volume != null) return;
            }
            // Mesh creation or mesh measurement failed - exact measurement.
            MeasureBrepExact(brep, ref area, ref volume, ref faceArea);
        }

        private static void MeasureBrepExact(Brep brep, ref double? area, ref double? volume, ref double? faceArea)
        {
            // A solid with positive volume gets volume and half its surface area as faceArea, and
            // area stays null, e.g. a 2 by 3 by 4 box gives volume 24 and faceArea 26.
            if (brep.IsSolid)
            {
                double vol = VolumeMassProperties.Compute(brep, true, false, false, false)?.Volume ?? 0;
                // A solid whose volume is at or below this threshold is measured by area instead.
                if (vol > 1e-12)
                {
                    volume = vol;
                    double sa = AreaMassProperties.Compute(brep, true, false, false, false)?.Area ?? 0;
                    if (sa > 1e-12) faceArea = sa / 2;
                    return;
                }
            }
            // Non-solid or zero-volume breps get area only, which stays null if the computation
            // returns null.
            area = AreaMassProperties.Compute(brep, true, false, false, false)?.Area;
        }

        private static bool AllFacesPlanar(Brep brep)
        {
            // A null or faceless brep does not count as planar, so it skips the first exact pass.
            if (brep == null || brep.Faces.Count == 0) return false;
            foreach (var face in brep.Faces)
                if (!face.IsPlanar(PlanarTolerance)) return false;
            return true;
        }

        /// <summary>
        /// Joined mesh of a brep, built with the measurement meshing parameters; null
        /// when meshing fails or yields no faces.
        /// </summary>
        internal static Mesh MeshForMeasurement(Brep brep)
        {
            try
            {
                var parts = Mesh.CreateFromBrep(brep, MeasureMeshingParameters);
                if (parts == null || parts.Length == 0) return null;
                var whole = new Mesh();
                // All parts are joined into one mesh, so the measures cover every face of the
                // brep.
                foreach (var part in parts) if (part != null) whole.Append(part);
                return whole.Faces.Count > 0 ? whole : null;
            }
            catch { return null; }
        }

        private static void MeasureMesh(Mesh mesh, bool treatAsSolid, ref double? area, ref double? volume, ref double? faceArea)
        {
            // The absolute value keeps a mesh with inward normals from giving a negative volume; a
            // non-solid yields 0 and takes the area branch.
            double vol = treatAsSolid ? Math.Abs(VolumeMassProperties.Compute(mesh, true, false, false, false)?.Volume ?? 0) : 0;
            if (vol > 1e-12)
            {
                volume = vol;
                double sa = AreaMassProperties.Compute(mesh, true, false, false, false)?.Area ?? 0;
                // Half of the total surface area is stored as faceArea, mirroring the brep rule.
                if (sa > 1e-12) faceArea = sa / 2;
            }
            else area = AreaMassProperties.Compute(mesh, true, false, false, false)?.Area;
        }
    }
}
