/*
 * Computes cumulative solar irradiation for each item of a geometry tree and returns the results
 * in trees shaped like the input. SolveInstance runs once per solution and meshes each item twice.
 * A uniform sampling mesh becomes an AnalysisSurface, while render meshes, together with the
 * context geometry, feed one shared occluder soup scaled to meters. It then loads sky vectors for
 * the EPW file through a disk cache and runs SolarAnalysis with a Rhino ray engine. Finally it
 * maps each surface result back to its tree position through the parallel paths and
 * meshSurfIndices lists. _perSampleColor, toggled from the menu and saved by Write and Read,
 * chooses how the meshes are coloured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;
using RhinoPropertySync.Solar;
using Facet.Solar;
using Facet.Solar.Analysis;
using Facet.Solar.Occlusion;
using Facet.Solar.Sensors;
using Facet.Solar.Sky;
using Facet.Solar.Weather;

namespace RhinoPropertySync
{
    /// <summary>
    /// Cumulative solar irradiation (kWh/m²) for a set of analysis surfaces
    /// using Facet.Solar with Rhino mesh ray tracing over a Tregenza sky.
    ///
    /// Input geometry is a tree; every per-surface output mirrors that tree
    /// exactly (one branch per input branch, one item per input item). Context
    /// geometry (optional input 4) is still merged as occluders, just not reported on.
    /// </summary>
    [Guid("F2A7C4E9-8B31-4D06-9E52-1C7A4F3B6D28")]
    public class SolarRadiationComponent : Licensing.FacadeComponentBase
    {
        /// <summary>
        /// When false, each mesh is coloured by its surface mean; when true, by a gradient of
        /// per-sensor values. Only the menu changes it, and it is saved under "PerSampleColor".
        /// </summary>
        private bool _perSampleColor;

        /// <summary>
        /// One static scheme is shared by every instance and passed both to the sky cache and to
        /// the request, so the sky vectors and the analysis use the same patch layout.
        /// </summary>
        private static readonly TregenzaScheme Scheme = new TregenzaScheme();

        public SolarRadiationComponent()
          : base("Solar Radiation", "Solar",
              "Cumulative solar irradiation (kWh/m²) on input geometry for an EPW climate. Outputs per-surface mean, incident energy, exposure and a coloured mesh, mirroring the input tree. Right-click to switch Average / Per-sample colouring.",
              "Facet", " Solar")
        {
        }

        public override Guid ComponentGuid => new Guid("F2A7C4E9-8B31-4D06-9E52-1C7A4F3B6D28");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("SolarRadiation");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Glazing to analyse (surface, polysurface, mesh or extrusion). Outputs mirror this tree.", GH_ParamAccess.tree);
            pManager.AddTextParameter("EPW", "EPW", "Path to an EnergyPlus Weather (.epw) file.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Grid Size", "Grid", "Sample / mesh edge length in model units (the sampling resolution).", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Albedo", "Alb", "Ground reflectance 0-1 (how much sun the ground bounces back onto the surfaces).", GH_ParamAccess.item, 0.2);
            pManager.AddGeometryParameter("Context", "Ctx", "Optional surrounding geometry that shades the analysis (occluders only).", GH_ParamAccess.tree);
            pManager.AddTextParameter("Period", "P", "Period: Annual, Cooling or Heating.", GH_ParamAccess.item, "Annual");
            pManager.AddNumberParameter("North", "N", "Project north rotation in degrees (0 = +Y).", GH_ParamAccess.item, 0.0);
            // Only Context is optional; when it is absent, no extra occluders are added.
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Mean", "Mean", "Area-weighted mean irradiation, kWh/m² over the period.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Incident", "Inc", "Incident energy = mean × area, kWh over the period.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Exposure", "Exp", "Exposure factor 0-1 (1 = full sun/sky access, 0 = fully blocked).", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Area", "A", "Surface area, m².", GH_ParamAccess.tree);
            pManager.AddMeshParameter("Mesh", "M", "False-colour result mesh per surface.", GH_ParamAccess.tree);

            pManager.AddTextParameter("Info", "i", "Warnings and notes.", GH_ParamAccess.list);
            // Daily is registered after Info, which puts it at index 6 and Info at index 5; the
            // SetDataTree and SetDataList calls rely on these indices.
            pManager.AddNumberParameter("Daily", "Day", "Daily insolation = mean ÷ days in period, kWh/m²·day (standard solar-resource rate).", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;

            // Inputs are read as whole trees, so only the first iteration runs.
            if (DA.Iteration > 0) return;

            GH_Structure<IGH_GeometricGoo> geomTree;
            if (!DA.GetDataTree(0, out geomTree) || geomTree == null || geomTree.IsEmpty)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No geometry.");
                return;
            }

            string epwPath = null;
            DA.GetData(1, ref epwPath);
            // A null, blank or missing path ends the solve with an error before any meshing.
            if (string.IsNullOrWhiteSpace(epwPath) || !File.Exists(epwPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "EPW file not found.");
                return;
            }

            double gridSize = 0.5;
            DA.GetData(2, ref gridSize);
            double albedo = 0.2;
            DA.GetData(3, ref albedo);
            GH_Structure<IGH_GeometricGoo> ctxTree;
            DA.GetDataTree(4, out ctxTree);

            string periodRaw = "Annual";
            DA.GetData(5, ref periodRaw);
            double northDeg = 0.0;
            DA.GetData(6, ref northDeg);

            string period = NormalizePeriod(periodRaw);

            // This is the factor from model units to meters, for example 0.001 for millimetres. It
            // keeps the soup and the areas in meters so the kWh/m² figures stay consistent. A
            // non-positive value is replaced by 1.
            double unitsToMeters = RhinoMath.UnitScale(
                RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters,
                UnitSystem.Meters);
            if (unitsToMeters <= 0) unitsToMeters = 1.0;

            // A non-positive grid size falls back to 0.5 for meshing, while settings.GridSize
            // still receives the value as entered.
            double sampleSpacing = gridSize > 0 ? gridSize : 0.5;
            var meshParams = MeshingParameters.FastRenderMesh;

            // ---- Build surfaces from the main tree (one AnalysisSurface per item
            // that meshes) and add every item's render meshes to the occluder soup.
            // The combined sampling meshes are kept for the colouring pass.
            var analysisSurfaces = new List<AnalysisSurface>();
            // meshes runs parallel to analysisSurfaces, while paths and meshSurfIndices run
            // parallel to the input items in tree order; the output loop depends on both pairings.
            var meshes = new List<Mesh>();
            var paths = new List<GH_Path>();
            var meshSurfIndices = new List<int>();
            var soupBuilder = new Facet.Solar.Geometry.TriangleSoup.Builder();

            for (int b = 0; b < geomTree.PathCount; b++)
            {
                GH_Path path = geomTree.Paths[b];
                var branch = geomTree.Branches[b];

                for (int i = 0; i < branch.Count; i++)
                {
                    var goo = branch[i] as IGH_GeometricGoo;
                    var geom = goo?.ScriptVariable() as GeometryBase;

                    // The value stays -1 when the item has no geometry or its sampling mesh has no
                    // faces, and the output then writes nulls for that item.
                    int soupSurfIdx = -1;
                    if (geom != null)
                    {
                        var combined = new Mesh();
                        // Null pieces are skipped, and Compact removes unused vertices before the
                        // mesh is converted to a soup.
                        foreach (var pm in SolarMeshUtil.UniformMeshes(geom, sampleSpacing))
                            if (pm != null) combined.Append(pm);
                        combined.Compact();

                        // Render meshes go into the occluder soup even when the item gets no
                        // analysis surface, so it still shades the others.
                        foreach (var m in SolarMeshUtil.ToMeshes(geom, meshParams))
                            SolarMeshUtil.AppendToSoup(soupBuilder, m, unitsToMeters);

                        if (combined.Faces.Count > 0)
                        {
                            // Every item of the input tree is its own AnalysisSurface, even
                            // if an outer tree branch holds several items - each mirrors its
                            // own entry in every output tree rather than being merged.
                            soupSurfIdx = analysisSurfaces.Count;
                            // The surface id combines the branch path and item index, for example
                            // "{0;1}[2]".
                            analysisSurfaces.Add(new AnalysisSurface(
                                $"{path}[{i}]",
                                SurfaceRole.Opaque,
                                SolarMeshUtil.MeshToSoup(combined, unitsToMeters),
                                SolarMeshUtil.OutwardNormal(combined)));
                            meshes.Add(combined);
                        }
                    }

                    paths.Add(path);
                    meshSurfIndices.Add(soupSurfIdx);
                }
            }

            if (analysisSurfaces.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No meshable geometry.");
                return;
            }

            // Context geometry only adds occluders; it records no paths or indices, so it never
            // appears in the outputs.
            bool hasCtx = ctxTree != null;
            if (hasCtx)
            {
                for (int cb = 0; cb < ctxTree.PathCount; cb++)
                {
                    var branch = ctxTree.Branches[cb];
                    for (int i = 0; i < branch.Count; i++)
                    {
                        var goo = branch[i] as IGH_GeometricGoo;
                        var geom = goo?.ScriptVariable() as GeometryBase;
                        if (geom == null) continue;
                        foreach (var m in SolarMeshUtil.ToMeshes(geom, meshParams))
                            SolarMeshUtil.AppendToSoup(soupBuilder, m, unitsToMeters);
                    }
                }
            }

            // ---- Load/cache the sky vectors ----
            SkyVectorSet skyVectors;
            try
            {
                // Sky vectors are cached under the user's application-data folder. Any exception
                // from parsing or caching ends the solve with its message.
                string cacheDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Facet", "skycache");
                skyVectors = EpwSkyCache.GetOrBuild(epwPath, Scheme, cacheDir);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "EPW parse failed: " + ex.Message);
                return;
            }

            // ---- Trace once, in memory ----
            var settings = new AnalysisSettings
            {
                Albedo = albedo,
                GridSize = gridSize,
            };
            var request = new SolarAnalysisRequest(
                analysisSurfaces,
                soupBuilder.Build(),
                skyVectors,
                Scheme,
                northDeg,
                settings,
                new[] { period });
            var result = SolarAnalysis.Run(request, new RhinoMeshRayEngine());

            // If the requested period has no result, the Annual result is used instead.
            PeriodResult pr = result.Get(period) ?? result.Get("Annual");
            if (pr == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No result.");
                return;
            }

            var grid = result.Grid;

            // ---- First sensor of each analysis surface, and the colour range
            // (per-surface means or per-sample values) ----
            var firstSensorBySurf = new int[analysisSurfaces.Count];
            // This records the index of the first sensor for each surface, or -1 if the surface
            // has none. For example, SurfaceIndex values [0,0,1,1,1] give [0,2]. ColorSurfaceMesh
            // uses that index as its starting offset into SensorValues.
            for (int i = 0; i < firstSensorBySurf.Length; i++) firstSensorBySurf[i] = -1;
            for (int s = 0; s < grid.Count; s++)
            {
                int surf = grid.SurfaceIndex[s];
                if (firstSensorBySurf[surf] < 0) firstSensorBySurf[surf] = s;
            }

            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
            if (_perSampleColor)
            {
                for (int s = 0; s < grid.Count; s++)
                {
                    // Sensors with area at or below 1e-12 are left out of the per-sample range.
                    if (grid.Areas[s] <= 1e-12) continue;
                    double v = pr.SensorValues[s];
                    if (v < minV) minV = v;
                    if (v > maxV) maxV = v;
                }
            }
            else
            {
                foreach (var sr in pr.Surfaces)
                {
                    double mean = sr.MeanIrradiation;
                    if (mean < minV) minV = mean;
                    if (mean > maxV) maxV = mean;
                }
            }
            // The ramp bounds are computed once and shared by every mesh, so colours are
            // comparable across surfaces.
            SolarColorRamp.ComputeRange(minV, maxV, out double rampMin, out double rampMax, 1000.0);

            double periodDays = PeriodDays(period, skyVectors);

            // ---- Outputs mirror the inputs: same tree, same branches, same item every
            // position maps back to exactly one mesh face set. Non-mesh items stay null.
            var meanOut = new GH_Structure<GH_Number>();
            var incOut = new GH_Structure<GH_Number>();
            var expOut = new GH_Structure<GH_Number>();
            var areaOut = new GH_Structure<GH_Number>();
            var meshOut = new GH_Structure<GH_Mesh>();
            var dailyOut = new GH_Structure<GH_Number>();

            for (int i = 0; i < paths.Count; i++)
            {
                GH_Path path = paths[i];
                int grp = meshSurfIndices[i];
                // An item without a surface gets a null in each output, which keeps item positions
                // aligned with the input tree.
                if (grp < 0)
                {
                    meanOut.Append(null, path);
                    incOut.Append(null, path);
                    expOut.Append(null, path);
                    areaOut.Append(null, path);
                    meshOut.Append(null, path);
                    dailyOut.Append(null, path);
                    continue;
                }

                // grp indexes pr.Surfaces in the same order in which analysisSurfaces was filled.
                SurfaceResult sr = pr.Surfaces[grp];
                meanOut.Append(new GH_Number(sr.MeanIrradiation), path);
                incOut.Append(new GH_Number(sr.IncidentEnergy), path);
                expOut.Append(new GH_Number(sr.ExposureFactor), path);
                areaOut.Append(new GH_Number(sr.AreaSqm), path);
                // Example: a mean of 900 kWh/m² over an Annual period gives 900 / 365 ≈ 2.47
                // kWh/m² per day.
                dailyOut.Append(new GH_Number(sr.MeanIrradiation / periodDays), path);

                Mesh colored = SolarMeshUtil.ColorSurfaceMesh(
                    meshes[grp],
                    pr.SensorValues,
                    firstSensorBySurf[grp],
                    sr.MeanIrradiation,
                    _perSampleColor,
                    rampMin,
                    rampMax);
                meshOut.Append(new GH_Mesh(colored), path);
            }

            DA.SetDataTree(0, meanOut);
            DA.SetDataTree(1, incOut);
            DA.SetDataTree(2, expOut);
            DA.SetDataTree(3, areaOut);
            DA.SetDataTree(4, meshOut);
            DA.SetDataTree(6, dailyOut);

            var info = new List<string>();
            foreach (var w in result.Warnings)
                info.Add(w.ToString());
            // A summary line follows the analysis warnings.
            info.Add($"{analysisSurfaces.Count} surface(s), {grid.Count} sensors, {period}, {result.Timings.TotalMs:0} ms.");
            DA.SetDataList(5, info);
        }

        /// <summary>
        /// The comparison ignores case; anything else, including null, becomes "Annual".
        /// </summary>
        private static string NormalizePeriod(string p)
        {
            if (string.Equals(p, "Cooling", StringComparison.OrdinalIgnoreCase)) return "Cooling";
            if (string.Equals(p, "Heating", StringComparison.OrdinalIgnoreCase)) return "Heating";
            return "Annual";
        }

        // Days the selected period spans on the calendar: Annual = 365, Cooling/Heating
        // = days in SkyVectorSet.CoolingMonths/HeatingMonths.
        private static double PeriodDays(string period, SkyVectorSet sky)
        {
            if (string.Equals(period, "Cooling", StringComparison.OrdinalIgnoreCase))
                return SkyVectorSet.DaysIn(sky.CoolingMonths);
            if (string.Equals(period, "Heating", StringComparison.OrdinalIgnoreCase))
                return SkyVectorSet.DaysIn(sky.HeatingMonths);
            // Annual always counts 365 days.
            return 365;
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Each item sets the flag and re-solves; the check mark shows the current mode.
            Menu_AppendItem(menu, "Average colour (per surface)", (s, e) =>
            {
                _perSampleColor = false;
                ExpireSolution(true);
            }, true, !_perSampleColor);
            Menu_AppendItem(menu, "Per-sample colour (gradient)", (s, e) =>
            {
                _perSampleColor = true;
                ExpireSolution(true);
            }, true, _perSampleColor);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("PerSampleColor", _perSampleColor);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            bool ps = false;
            // A file without the key leaves the flag at false.
            if (reader.TryGetBoolean("PerSampleColor", ref ps)) _perSampleColor = ps;
            return base.Read(reader);
        }
    }
}
