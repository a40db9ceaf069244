/*
 * Evaluates a scalar gradient at a tree of sample points and outputs Min + (Max - Min) × influence
 * per sample, tree-aligned with the input. Influence has three sources: distance to attractor
 * geometry, signed distance past ramp planes, or the brightness of a stored image laid over each
 * surface's flow space. SolveInstance builds a GradientContext from the inputs and the menu state,
 * and for Image mode it also builds one SurfaceMap per first path index. It caches the samples,
 * the context and the value range for a live preview. While the preview is on, a display conduit
 * draws colored dots and downstream expiry is held back; closing it re-solves only when the cached
 * field changed. Mode, mapping, falloff and the image bytes are persisted with the component.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.DocObjects;
using GH_IO.Serialization;
using Rhino;
using Rhino.Display;
using RhinoPropertySync.Licensing;
using Point = Rhino.Geometry.Point;


namespace RhinoPropertySync
{
    /// <summary>
    /// The component class. The GUID in this attribute is the same string ComponentGuid returns
    /// below.
    /// </summary>
    [System.Runtime.InteropServices.Guid("9C2E5F81-7A4D-4B36-8E19-D5B0A6C43F27")]
    public class ApplyGradientComponent : FacadeComponentBase
    {
        // Every enum is persisted as its int, so the values stay stable.
        internal enum GradientMode
        {
            Geometry = 0,
            Plane = 1,
            Image = 2
        }

        /// <summary>
        /// Stretch fits the image to one surface's flow extents. Repeat tiles it at the Image Size
        /// input's width.
        /// </summary>
        internal enum ImageMapping
        {
            Stretch = 0,
            Repeat = 1
        }

        /// <summary>
        /// This field and the next three are set from the right-click menu or by Read, not from
        /// inputs. Each change goes through ExpireSolution so the next solve picks it up.
        /// </summary>
        private GradientMode _mode = GradientMode.Geometry;
        private ImageMapping _imageMapping = ImageMapping.Stretch;
        private bool _smoothFalloff = true;
        /// <summary>
        /// The persisted source of the image. _image is decoded from these bytes lazily by
        /// ImageBitmap and is dropped whenever the bytes are replaced.
        /// </summary>
        private byte[] _imageBytes;
        private Bitmap _image;
        /// <summary>
        /// Holds the Apply value of the last solve, or the value just requested by
        /// SetGradientEnabled. UpdateMessage reads it to show "GRADIENT OFF".
        /// </summary>
        private bool _lastApply = true;
        private string _imageName = "";
        /// <summary>
        /// The Min of the last solve. It pairs with _cachedMaxValue further down to turn cached
        /// field values back into output values for CurrentValues and the preview labels.
        /// </summary>
        private double _cachedMinValue = 0.0;

        public ApplyGradientComponent()
            : base("Apply Gradient", "ApplyGradient",
                "Evaluates a gradient over sample points - GEOMETRY mode: radial falloff from attractors (max-combined); " +
                "PLANE mode: surfaces become ramp planes (min-combined); IMAGE mode: a black-and-white image mapped in " +
                "flow space (arc length along the facade + height, stretched or tiled by Scale). Outputs Min at zero " +
                "influence rising to Max at full influence; with Apply false every sample gets Min (the pass-through). " +
                "Edit Gradient shows the live field as colored dots while the script waits - Apply recomputes it once.",
                "Facet", " Gradient")
        {
        }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so it must keep matching the class
        /// attribute above.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9C2E5F81-7A4D-4B36-8E19-D5B0A6C43F27");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => FacetComponentIcons.Get("ApplyGradient");

        // -- mode / image state --------------------------------------------------------------------

        internal GradientMode Mode => _mode;
        internal ImageMapping Mapping => _imageMapping;
        internal bool GradientEnabled => _lastApply;
        internal string ImageName => _imageName;
        /// <summary>
        /// This is true as soon as bytes are present, even before they are decoded. If decoding
        /// fails, ImageBitmap clears the bytes, and this turns false.
        /// </summary>
        internal bool HasImage => _imageBytes != null && _imageBytes.Length > 0;

        /// <summary>
        /// Returns early when the mode is unchanged. A repeated menu click then records no undo
        /// entry and triggers no re-solve.
        /// </summary>
        internal void SetMode(GradientMode mode)
        {
            if (_mode == mode) return;
            RecordUndoEvent("Gradient Mode");
            _mode = mode;
            ExpireSolution(true);
        }

        /// <summary>
        /// Follows the same pattern as SetMode: no-op on an equal value, otherwise record undo,
        /// store, and expire.
        /// </summary>
        internal void SetImageMapping(ImageMapping mapping)
        {
            if (_imageMapping == mapping) return;
            RecordUndoEvent("Gradient Image Mapping");
            _imageMapping = mapping;
            ExpireSolution(true);
        }

        // Sets Apply through a GH_BooleanToggle wired into it when there is one, otherwise through the Apply param's
        // persistent data - so the document value genuinely changes and the next solve produces exactly that setting.
        internal void SetGradientEnabled(bool enabled)
        {
            // Stored before the document changes so the message and attributes reflect the request
            // right away. The next solve then overwrites it with the value actually read.
            _lastApply = enabled;
            // Input 1 is Apply; this relies on the registration order in RegisterInputParams. Only
            // the first boolean toggle found among its sources is set, and the method returns
            // there.
            foreach (var source in Params.Input[1].Sources)
            {
                // Going through GetTopLevel resolves a wired parameter to the object that owns it.
                // A toggle is itself top-level, so this matches it directly.
                if (source?.Attributes?.GetTopLevel?.DocObject is Grasshopper.Kernel.Special.GH_BooleanToggle toggle)
                {
                    toggle.RecordUndoEvent("Toggle Gradient");
                    toggle.Value = enabled;
                    // Expiring the toggle is enough, because its new value flows into this
                    // component and expires it too. That is why the method returns without calling
                    // its own ExpireSolution.
                    toggle.ExpireSolution(true);
                    return;
                }
            }
            // This path runs only when no toggle is wired. The persistent data is replaced with
            // exactly one value, so a stale list cannot leave several Apply values behind.
            if (Params.Input[1] is Grasshopper.Kernel.Parameters.Param_Boolean applyParam)
            {
                applyParam.RecordUndoEvent("Toggle Gradient");
                applyParam.PersistentData.Clear();
                applyParam.PersistentData.Append(new GH_Boolean(enabled));
                ExpireSolution(true);
            }
        }

        /// <summary>
        /// The order of registration fixes the input indices that SolveInstance, SetGradientEnabled
        /// (1) and UpstreamRefAttractors (2) use. Reordering these calls breaks those lookups.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("SamplePoints", "SamplePoints",
                "The points the gradient is evaluated at (e.g. fin baseplane origins) - Values comes back tree-matched to these.",
                GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Apply", "Apply",
                "True: evaluate the gradient. False: every sample gets Min - the single-value pass-through " +
                "(the controller's gradient button drives this).",
                GH_ParamAccess.item, true);
            pManager.AddGeometryParameter("Attractors", "Attractors",
                "Attractor geometry (RefAttractor's output). GEOMETRY mode reads any geometry as radial attractors; " +
                "PLANE mode reads surfaces/breps as ramp planes; IMAGE mode ignores this input. Optional.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Min", "Min",
                "Output value at zero influence - the base value the gradient departs from (and the uniform value while Apply is false).",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Max", "Max",
                "Output value at full influence (at an attractor / past every ramp plane's threshold / at white in the image).",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Threshold", "Threshold",
                "Influence distance in model units for the GEOMETRY and PLANE modes (ignored in IMAGE mode).",
                GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Image Size", "Image Size",
                "IMAGE mode with Repeat mapping: the tiled pattern's width in model units (height keeps the " +
                "image's aspect). Ignored in Stretch mapping and in the other modes.",
                GH_ParamAccess.item, 10.0);
            // Only Attractors is optional. Every other input has a default, so an unwired Min,
            // Max, Threshold or Image Size still yields a value.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Values", "Values",
                "The gradient value per sample point, tree-matched to SamplePoints.", GH_ParamAccess.tree);
        }

        public override void CreateAttributes()
        {
            m_attributes = new ApplyGradientAttributes(this);
        }

        // While the gradient editor is open, downstream objects are not expired.
        protected override void ExpireDownStreamObjects()
        {
            // Downstream objects stay unsolved while the preview is open. Attractors can be moved
            // and this component re-solved with only the dots updating, until EndPreview decides
            // whether to expire for real.
            if (PreviewOn) return;
            base.ExpireDownStreamObjects();
        }

        // -- image loading & persistence -------------------------------------------------------------

        private Bitmap ImageBitmap()
        {
            // The bitmap is decoded once, on first need, and then reused until LoadImage or Read
            // disposes it. Image-mode solves only call this after the mode is checked.
            if (_image == null && _imageBytes != null && _imageBytes.Length > 0)
            {
                try
                {
                    _image = new Bitmap(new MemoryStream(_imageBytes));
                }
                catch { _imageBytes = null; }
            }
            return _image;
        }

        internal void LoadImage(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The file is decoded once and thrown away before any state changes. An unreadable
                // file therefore falls through to the catch with the previous image, name and mode
                // untouched.
                using (var probe = new Bitmap(new MemoryStream(bytes))) { } // validates it really is an image
                // The undo entry is recorded before the fields change, so undoing restores the
                // earlier image.
                RecordUndoEvent("Load Gradient Image");
                // The old bitmap is released and cleared so ImageBitmap decodes the new bytes on
                // the next Image-mode solve.
                _image?.Dispose();
                _image = null;
                _imageBytes = bytes;
                _imageName = Path.GetFileName(path);
                // Loading an image also switches to Image mode, so the new picture takes effect in
                // this same solve.
                if (_mode != GradientMode.Image) _mode = GradientMode.Image;
                ExpireSolution(true);
            }
            catch (Exception ex)
            {
                // Any failure, from reading the file or from decoding it, ends here as a
                // command-line line. The component is not expired.
                RhinoApp.WriteLine($"Facet: could not load \"{path}\" as a gradient image - {ex.Message}");
            }
        }

        // The shareable image library: Documents/Facet/Gradient Images. Created on first use and then seeded with the
        // built-in template set; the images shipped inside the assembly are extracted into it as well.
        internal static string GradientImageFolder()
        {
            // The path is under the user's Documents folder and is returned even if creating it
            // failed. Every error inside the try is swallowed.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Facet", "Gradient Images");
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                    // The procedural templates are written only when the folder is newly created.
                    // Templates a user deleted or edited later are never regenerated.
                    SeedTemplateImages(folder);
                }
                // Extraction runs on every call, not only on creation. Newly embedded images still
                // appear in an existing folder, while files already there are skipped.
                ExtractShippedImages(folder);
            }
            catch { }
            return folder;
        }

        // Every embedded gradient image resource is extracted into the folder - existing files are never overwritten,
        // and any failure is ignored.
        private static void ExtractShippedImages(string folder)
        {
            try
            {
                var assembly = typeof(ApplyGradientComponent).Assembly;
                foreach (string resource in assembly.GetManifestResourceNames())
                {
                    // Only resources under this prefix count. The remainder of the resource name
                    // becomes the file name in the folder.
                    const string ns = "Facet.EmbeddedResources.GradientImages.";
                    if (!resource.StartsWith(ns, StringComparison.OrdinalIgnoreCase)) continue;
                    string target = Path.Combine(folder, resource.Substring(ns.Length));
                    // An existing file with the same name wins, so user edits to an extracted
                    // image survive.
                    if (File.Exists(target)) continue;
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    {
                        if (stream == null) continue;
                        using (var file = File.Create(target)) stream.CopyTo(file);
                    }
                }
            }
            catch { }
        }

        // The procedural templates, written as plain PNGs so artists have editable starting points in most image editors.
        private static void SeedTemplateImages(string folder)
        {
            // Renders one 256×256 grayscale PNG from a brightness function of normalized
            // coordinates. Each template is saved on its own, so one failure does not stop the
            // others.
            void Save(string name, Func<double, double, double> value)   // x,y in 0..1 -> brightness 0..1
            {
                try
                {
                    const int side = 256;
                    using (var img = new Bitmap(side, side))
                    {
                        for (int y = 0; y < side; y++)
                            for (int x = 0; x < side; x++)
                            {
                                // Coordinates run 0..1 inclusive across the 256 pixels, so pixel
                                // 255 maps to exactly 1. The brightness is clamped to 0..1 and
                                // truncated: 0.5 gives (int)127.5 = 127.
                                int v = (int)(Math.Min(Math.Max(value(x / (double)(side - 1), y / (double)(side - 1)), 0.0), 1.0) * 255);
                                img.SetPixel(x, y, Color.FromArgb(v, v, v));
                            }
                        img.Save(Path.Combine(folder, name), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch { }
            }
            Save("Linear Horizontal.png", (u, v) => u);
            // Bitmap row 0 is the top of the image, so 1 - v makes the top white. ImageField reads
            // images bottom-origin, so the field then rises with height on the facade.
            Save("Linear Vertical.png", (u, v) => 1.0 - v);
            // Brightness is 1 at the center and falls linearly to 0 at distance 0.5, the inscribed
            // circle. The corners, about 0.707 away, clamp to black.
            Save("Radial.png", (u, v) => 1.0 - Math.Min(1.0, 2.0 * Math.Sqrt((u - 0.5) * (u - 0.5) + (v - 0.5) * (v - 0.5))));
        }

        // -- gradient evaluation ---------------------------------------------------------------------

        private static double DistanceTo(GeometryBase geometry, Point3d p)
        {
            // Returns the distance to the nearest point of the attractor. Any case that cannot be
            // measured returns double.MaxValue, so that attractor never wins the minimum in Field.
            // That covers an empty cloud, a failed closest-point call, and unlisted geometry
            // types.
            switch (geometry)
            {
                case Point point:
                    return p.DistanceTo(point.Location);
                case PointCloud cloud:
                    // Starts at MaxValue so an empty cloud gives MaxValue and is ignored as an
                    // attractor.
                    double d = double.MaxValue;
                    foreach (PointCloudItem item in cloud) d = Math.Min(d, p.DistanceTo(item.Location));
                    return d;
                case Curve curve:
                    if (!curve.ClosestPoint(p, out double t)) return double.MaxValue;
                    return p.DistanceTo(curve.PointAt(t));
                case Brep brep:
                    Point3d cp = brep.ClosestPoint(p);
                    return cp.IsValid ? p.DistanceTo(cp) : double.MaxValue;
                case Mesh mesh:
                    Point3d mp = mesh.ClosestPoint(p);
                    return mp.IsValid ? p.DistanceTo(mp) : double.MaxValue;
                case Surface surface:
                    return surface.ClosestPoint(p, out double u, out double v) ? p.DistanceTo(surface.PointAt(u, v)) : double.MaxValue;
                default:
                    return double.MaxValue;
            }
        }

        // A geometry's ramp plane for Plane mode: the point and unit normal at the domain center of the surface (or of a
        // brep's first face). Point/curve geometry has no orientation: null.
        internal static Plane? PlaneFromGeometry(GeometryBase geometry)
        {
            Surface surface;
            // An extrusion is converted to a brep first, so it follows the brep branch below.
            if (geometry is Extrusion extrusion) geometry = extrusion.ToBrep();
            if (geometry is Brep brep)
            {
                // A brep without faces yields no plane, and AddAttractor counts it as skipped.
                if (brep.Faces.Count == 0) return null;
                // Only the first face is sampled. A multi-face brep ramps along that face's normal
                // at its domain center, whatever its other faces do.
                Surface face = brep.Faces[0];
                double u = face.Domain(0).Mid, v = face.Domain(1).Mid;
                Point3d origin = face.PointAt(u, v);
                Vector3d normal = face.NormalAt(u, v);
                // A zero normal cannot be unitized and yields null rather than a degenerate plane.
                return normal.Unitize() ? (Plane?)new Plane(origin, normal) : null;
            }
            surface = geometry as Surface;
            if (surface != null)
            {
                double u = surface.Domain(0).Mid, v = surface.Domain(1).Mid;
                Point3d origin = surface.PointAt(u, v);
                Vector3d normal = surface.NormalAt(u, v);
                return normal.Unitize() ? (Plane?)new Plane(origin, normal) : null;
            }
            // Points, curves, meshes and anything else that is neither a brep nor a surface end
            // here. Plane mode skips them and reports a warning.
            return null;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // Only the first iteration is evaluated. The whole sample tree is processed in one
            // pass with the first item of each item input, so extra iterations return without
            // producing output.
            if (DA.Iteration > 0) return;

            GH_Structure<GH_Point> samples = null;
            DA.GetDataTree(0, out samples);
            bool apply = true;
            DA.GetData(1, ref apply);
            var attractors = new List<IGH_GeometricGoo>();
            DA.GetDataList(2, attractors);
            double min = 0.0;
            double max = 1.0;
            double threshold = 10.0;
            double imageScale = 10.0;
            DA.GetData(3, ref min);
            DA.GetData(4, ref max);
            DA.GetData(5, ref threshold);
            DA.GetData(6, ref imageScale);
            // A zero or negative threshold is reset to 0. Field then returns influence 0, so every
            // sample gets Min. Image mode ignores Threshold and gets no warning.
            if (threshold <= 0.0 && _mode != GradientMode.Image)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Threshold must be positive - every sample gets Min.");
                threshold = 0.0;
            }
            // The solved Apply value overwrites any value SetGradientEnabled stored, so the
            // message always matches what was evaluated.
            _lastApply = apply;

            // Mode is set in this initializer before any AddAttractor call, and the order matters.
            // AddAttractor branches on Mode to sort geometry into Planes, Geometry or nothing. The
            // bitmap is only decoded in Image mode.
            var context = new GradientContext
            {
                Enabled = apply,
                Mode = _mode,
                Mapping = _imageMapping,
                Smooth = _smoothFalloff,
                Threshold = threshold,
                Scale = imageScale,
                Image = _mode == GradientMode.Image ? ImageBitmap() : null
            };
            // Every input attractor is passed on; conversion failures arrive as null, which
            // AddAttractor ignores. In Image mode nothing is added, not even to the preview
            // highlight.
            foreach (IGH_GeometricGoo goo in attractors)
                context.AddAttractor(GH_Convert.ToGeometryBase(goo));
            if (context.SkippedInPlaneMode > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{context.SkippedInPlaneMode} attractor(s) are not surfaces - ignored in Plane mode " +
                    "(points/curves need Geometry mode).");
            // This warns only when attractors were given but none became a plane. With no
            // attractors at all, Plane mode silently outputs Min.
            if (apply && attractors.Count > 0 && !context.HasDriver && _mode == GradientMode.Plane)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No usable ramp plane among the attractors - every sample gets Min.");
            if (apply && _mode == GradientMode.Image && context.Image == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "No gradient image loaded (right-click > Load Image, or Browse in the controller) - every sample gets Min.");

            // flatten + group by surface (the first path index), collecting one flow-space map per surface for IMAGE mode
            var branches = new List<(GH_Path path, int surface, List<Point3d?> points)>();
            // Each branch is reduced to its path, its surface key and an ordered list of points.
            // The list keeps a null wherever an item is missing or invalid, so both the flow maps
            // and the output can keep per-branch positions.
            if (samples != null)
            {
                foreach (GH_Path path in samples.Paths)
                {
                    // The first path index is the surface key. A branch with an empty path uses
                    // surface 0. For example, path {3;1;7} belongs to surface 3.
                    int surface = path.Indices.Length > 0 ? path.Indices[0] : 0;
                    var points = new List<Point3d?>();
                    foreach (var item in samples.get_Branch(path))
                    {
                        // A non-point item or a null item becomes Unset, which fails IsValid and
                        // is stored as null.
                        Point3d p = (item as GH_Point)?.Value ?? Point3d.Unset;
                        points.Add(p.IsValid ? (Point3d?)p : null);
                    }
                    branches.Add((path, surface, points));
                }
            }
            // Flow maps are only needed, and only built, when Image mode has a decodable image.
            // Otherwise Maps stays null and ImageField returns 0.
            if (context.Mode == GradientMode.Image && context.Image != null)
                context.Maps = BuildSurfaceMaps(branches);

            var tree = new GH_Structure<GH_Number>();
            var valid = new List<Point3d>();
            var validSurfaces = new List<int>();
            foreach (var (path, surface, points) in branches)
            {
                // The path is created even for a branch that ends up all nulls, so the output tree
                // has the same paths as SamplePoints.
                tree.EnsurePath(path);
                foreach (Point3d? sample in points)
                {
                    if (sample.HasValue)
                    {
                        // The field is in 0..1. The rank output only serves the preview, so it is
                        // discarded here.
                        double field = context.Field(sample.Value, surface, out _);
                        // Linear map from field to value: with Min 2, Max 6 and field 0.648 the
                        // value is 2 + 4 × 0.648 = 4.592. Max below Min simply inverts the ramp.
                        double value = min + (max - min) * field;
                        tree.Append(new GH_Number(value), path);
                        valid.Add(sample.Value);
                        validSurfaces.Add(surface);
                    }
                    else
                    {
                        tree.Append(null, path); // keep a null placeholder in the sample's own branch so output stays tree-aligned
                    }
                }
            }
            DA.SetDataTree(0, tree);

            // cache for the preview
            _cachedSamples = valid.ToArray();
            // The cached samples and surfaces are parallel arrays holding only valid samples.
            // Their indices therefore do not match output tree positions wherever nulls were
            // skipped.
            _cachedSampleSurfaces = validSurfaces.ToArray();
            _cachedContext = context;
            _cachedMinValue = min;
            _cachedMaxValue = max;
            // While the editor is open, each solve updates the dots from the new cache. Downstream
            // objects are still held back by ExpireDownStreamObjects.
            if (PreviewOn) RefreshPreview();
            UpdateMessage();
        }

        // Collects each surface's flow row - one position per row key, keeping the TOPMOST (max Z) sample there, so the
        // arc length runs along the outer facade - ordered by the path indices and sample index, with duplicate XY
        // positions dropped. The row's length is the map's s axis, Z the height axis. Surfaces with fewer than two
        // distinct row positions get no row: their s coordinate falls back to world X.
        private static Dictionary<int, SurfaceMap> BuildSurfaceMaps(
            List<(GH_Path path, int surface, List<Point3d?> points)> branches)
        {
            // Builds one map per surface key. Surfaces whose samples are all null still get an
            // entry, with no row and zero ranges.
            var maps = new Dictionary<int, SurfaceMap>();
            foreach (var group in Enumerable.GroupBy(branches, b => b.surface))
            {
                // Row key to topmost sample. Samples whose keys collide, whether from different
                // branches of the same surface or from different heights, collapse to one row
                // position.
                var topFacade = new Dictionary<string, (long[] order, Point3d top)>();
                var all = new List<Point3d>();
                foreach (var (path, _, points) in group)
                {
                    int[] pathIndices = path.Indices;
                    for (int j = 0; j < points.Count; j++)
                    {
                        Point3d? sample = points[j];
                        if (sample == null) continue;
                        all.Add(sample.Value);
                        var orderList = new List<long>();
                        // The key skips the surface index, and also index 1 whenever there are
                        // more than two indices. Path {0;1;2} sample 3 gives "2;3", and so does
                        // {0;4;2} sample 3, so those two branches compete for the same row slot.
                        for (int i = 2; i < pathIndices.Length; i++) orderList.Add(pathIndices[i]);
                        // With exactly two indices, index 1 becomes part of the key. Path {0;5}
                        // sample 3 gives "5;3". With a single index, only the sample index j
                        // remains.
                        if (pathIndices.Length == 2) orderList.Add(pathIndices[1]);
                        orderList.Add(j);
                        string key = string.Join(";", orderList);
                        // The comparison is >=, so when heights tie, the later sample in iteration
                        // order replaces the held one.
                        if (!topFacade.TryGetValue(key, out var held) || sample.Value.Z >= held.top.Z)
                            topFacade[key] = (orderList.ToArray(), sample.Value);
                    }
                }

                var map = new SurfaceMap();
                if (all.Count > 0)
                {
                    // Dictionary order is not meaningful, so the entries are sorted by their
                    // numeric order arrays. The string keys would sort "10" before "2".
                    var ordered = new List<(long[] order, Point3d top)>(topFacade.Values);
                    ordered.Sort((a, b) => CompareOrders(a.order, b.order));
                    var row = new Polyline();
                    foreach (var entry in ordered)
                    {
                        // The row is flattened to Z = 0. Arc length then measures plan distance
                        // only, and height is carried separately as the v axis.
                        Point3d pos = new Point3d(entry.top.X, entry.top.Y, 0.0);
                        bool duplicate = false;
                        // A position within 1e-3 of any earlier row point is dropped, so stacked
                        // or repeated samples do not add zero-length segments.
                        for (int i = 0; i < row.Count && !duplicate; i++)
                            if (row[i].DistanceTo(pos) < 1e-3) duplicate = true;
                        if (!duplicate) row.Add(pos);
                    }
                    if (row.Count >= 2)
                    {
                        map.Row = row;
                        map.Cumulative = new double[row.Count];
                        // Cumulative holds the arc length at each row vertex. For row (0,0),
                        // (3,0), (3,4) the array is 0, 3, 7.
                        for (int i = 1; i < row.Count; i++)
                            map.Cumulative[i] = map.Cumulative[i - 1] + row[i - 1].DistanceTo(row[i]);
                    }

                    // The s and h ranges cover every valid sample of the surface, not only the
                    // row. Stretch mapping spans the full extent of the points actually evaluated.
                    bool first = true;
                    foreach (Point3d p in all)
                    {
                        double s = map.SCoord(p);
                        double h = p.Z;
                        // The first point seeds both the minimum and the maximum, so no sentinel
                        // values are needed.
                        if (first) { map.SMin = map.SMax = s; map.HMin = map.HMax = h; first = false; continue; }
                        map.SMin = Math.Min(map.SMin, s); map.SMax = Math.Max(map.SMax, s);
                        map.HMin = Math.Min(map.HMin, h); map.HMax = Math.Max(map.HMax, h);
                    }
                }
                maps[group.Key] = map;
            }
            // Lexicographic comparison of order arrays, with a shorter array first when one is a
            // prefix of the other. For example, [2,3] sorts before [2,3,0], and [2,9] sorts before
            // [10,0].
            int CompareOrders(long[] a, long[] b)
            {
                int n = Math.Min(a.Length, b.Length);
                for (int i = 0; i < n; i++)
                    if (a[i] != b[i]) return a[i].CompareTo(b[i]);
                return a.Length.CompareTo(b.Length);
            }
            return maps;
        }

        private void UpdateMessage()
        {
            // Checked in priority order: the preview label beats the off state, which beats the
            // mode name.
            Message = PreviewOn
                ? "PREVIEW" :
                !_lastApply ? "GRADIENT OFF" :
                _mode == GradientMode.Plane ? "Mode: Plane" :
                _mode == GradientMode.Image ? "Mode: Image" : "Mode: Geometry";
        }

        // -- persistence -------------------------------------------------------------------------------

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            writer.SetBoolean("ApplyGradientSmooth", _smoothFalloff);
            writer.SetInt32("ApplyGradientMode", (int)_mode);
            writer.SetInt32("ApplyGradientImageMapping", (int)_imageMapping);
            // A null name is written as an empty string, because Read resets the name to empty
            // before reading.
            writer.SetString("ApplyGradientImageName", _imageName ?? "");
            // The image item is written only when bytes exist. Read treats a missing item as no
            // image.
            if (_imageBytes != null && _imageBytes.Length > 0)
                writer.SetByteArray("ApplyGradientImage", _imageBytes);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            // Defaults that apply when a file lacks an item: smooth falloff on and Stretch
            // mapping.
            _smoothFalloff = true;
            reader.TryGetBoolean("ApplyGradientSmooth", ref _smoothFalloff);
            int mode = 0;
            if (reader.TryGetInt32("ApplyGradientMode", ref mode))
            {
                // Out-of-range stored integers are clamped to the enum range. For example, 5
                // becomes Image (2) and -1 becomes Geometry.
                _mode = (GradientMode)Math.Min(Math.Max(mode, 0), (int)GradientMode.Image);
            }
            else
            {
                // Files that have no integer mode fall back to this boolean item, or to Geometry
                // when it is absent too.
                bool legacyPlane = false; // migrate the earlier boolean flag
                reader.TryGetBoolean("ApplyGradientPlaneMode", ref legacyPlane);
                _mode = legacyPlane ? GradientMode.Plane : GradientMode.Geometry;
            }
            int mapping = 0;
            reader.TryGetInt32("ApplyGradientImageMapping", ref mapping);
            _imageMapping = (ImageMapping)Math.Min(Math.Max(mapping, 0), (int)ImageMapping.Repeat);
            _imageName = "";
            reader.TryGetString("ApplyGradientImageName", ref _imageName);
            // The decoded bitmap is dropped on every read, so the next Image-mode solve decodes
            // the bytes read here.
            _image?.Dispose();
            _image = null;
            _imageBytes = reader.ItemExists("ApplyGradientImage") ? reader.GetByteArray("ApplyGradientImage") : null;
            // The message is cleared here and set again by UpdateMessage on the next solve.
            Message = null;
            return true;
        }

        // -- right-click submenus ------------------------------------------------------------------------

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);

            var modeMenu = GH_DocumentObject.Menu_AppendItem(menu, "Mode");
            GH_DocumentObject.Menu_AppendItem(modeMenu.DropDown, "Geometry (radial attractors)", (s, e) => SetMode(GradientMode.Geometry), true, _mode == GradientMode.Geometry);
            GH_DocumentObject.Menu_AppendItem(modeMenu.DropDown, "Plane (ramp)", (s, e) => SetMode(GradientMode.Plane), true, _mode == GradientMode.Plane);
            GH_DocumentObject.Menu_AppendItem(modeMenu.DropDown, "Image (flow-mapped)", (s, e) => SetMode(GradientMode.Image), true, _mode == GradientMode.Image);

            // The mapping submenu is enabled only in Image mode, and its items are checked from
            // the current mapping.
            var mappingMenu = GH_DocumentObject.Menu_AppendItem(menu, "Image Mapping", null, _mode == GradientMode.Image);
            GH_DocumentObject.Menu_AppendItem(mappingMenu.DropDown, "Stretch (span the surface)", (s, e) => SetImageMapping(ImageMapping.Stretch), true, _imageMapping == ImageMapping.Stretch);
            GH_DocumentObject.Menu_AppendItem(mappingMenu.DropDown, "Repeat (tile by Image Size)", (s, e) => SetImageMapping(ImageMapping.Repeat), true, _imageMapping == ImageMapping.Repeat);

            GH_DocumentObject.Menu_AppendItem(menu, string.IsNullOrEmpty(_imageName) ? "Load Image…" : $"Load Image… ({_imageName})", (s, e) => BrowseForImage(), true);
            // Flipping the falloff records undo first, then re-solves, so the change can be
            // undone.
            GH_DocumentObject.Menu_AppendItem(menu, "Smooth Falloff", (s, e) => { RecordUndoEvent("Toggle Gradient Falloff"); _smoothFalloff = !_smoothFalloff; ExpireSolution(true); }, true, _smoothFalloff);
        }

        private void BrowseForImage()
        {
            // The dialog opens in the gradient image folder, and calling GradientImageFolder also
            // makes sure that folder exists and is seeded.
            using (var dialog = new OpenFileDialog
            {
                Title = "Choose a gradient image (black and white)",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                InitialDirectory = GradientImageFolder()
            })
            {
                // A cancelled dialog changes nothing. LoadImage handles invalid files itself.
                if (dialog.ShowDialog() == DialogResult.OK) LoadImage(dialog.FileName);
            }
        }

        // -- live preview (colored dots + highlighted attractors until the script recomputes) ------------

        // The cached preview model - the sample points the gradient was last evaluated at, their surface indices, the
        // evaluation context and the value range, all cached at solve time.
        private Point3d[] _cachedSamples = Array.Empty<Point3d>();
        /// <summary>
        /// Parallel to _cachedSamples by index. CurrentValues and RefreshPreview fall back to
        /// surface 0 when this array is shorter.
        /// </summary>
        private int[] _cachedSampleSurfaces = Array.Empty<int>();
        private GradientContext _cachedContext = new GradientContext();
        private double _cachedMaxValue = 1.0;
        /// <summary>
        /// Non-null exactly while the preview is on. RefreshPreview does nothing when it is null.
        /// </summary>
        private GradientPreviewConduit _conduit;
        internal bool PreviewOn { get; private set; }
        /// <summary>
        /// These flags stop the same handler from being subscribed twice, and let EndPreview
        /// unsubscribe only what was actually hooked.
        /// </summary>
        private bool _addsHooked;
        private bool _idleHooked;
        /// <summary>
        /// Only the ids this preview locked are stored, so ending it unlocks those alone and leaves
        /// objects that were locked beforehand locked.
        /// </summary>
        private readonly List<Guid> _lockedByPreview = new List<Guid>();
        private readonly List<Guid> _pendingTagIds = new List<Guid>();
        /// <summary>
        /// The tags that mark attractor objects. AttractorTags always supplies at least one entry,
        /// and OnPreviewIdle names drawn objects with the first.
        /// </summary>
        private List<string> _previewTags = new List<string> { "GH_Facet Attractor" };
        /// <summary>
        /// Snapshot of CurrentValues when the preview began. It is null when the snapshot failed,
        /// which makes EndPreview treat the session as changed.
        /// </summary>
        private double[] _sessionStartValues;

        // The evaluated values at the cached samples - the session guard compares these to the end-of-session values.
        private double[] CurrentValues()
        {
            // Re-evaluates the cached context rather than re-solving, so the values reflect
            // whatever the last solve cached.
            double[] values = new double[_cachedSamples.Length];
            for (int i = 0; i < _cachedSamples.Length; i++)
            {
                int surface = i < _cachedSampleSurfaces.Length ? _cachedSampleSurfaces[i] : 0;
                values[i] = _cachedMinValue + (_cachedMaxValue - _cachedMinValue) * _cachedContext.Field(_cachedSamples[i], surface, out _);
            }
            return values;
        }

        /// <summary>
        /// Each call flips the editor on or off, then repaints the canvas so the attributes and
        /// message update.
        /// </summary>
        internal void TogglePreview()
        {
            if (PreviewOn) EndPreview();
            else BeginPreview();
            Instances.RedrawCanvas();
        }

        // RefAttractors wired directly into the Attractors input.
        internal List<RefAttractorComponent> UpstreamRefAttractors()
        {
            var list = new List<RefAttractorComponent>();
            foreach (var source in Params.Input[2].Sources)
            {
                // GetTopLevel maps a wired output parameter to its owning component, and each
                // RefAttractor is listed once even when several of its outputs are wired.
                if (source?.Attributes?.GetTopLevel?.DocObject is RefAttractorComponent ra && !list.Contains(ra)) list.Add(ra);
            }
            return list;
        }

        private List<string> AttractorTags()
        {
            var tags = UpstreamRefAttractors().Select(r => r.CurrentTag).Distinct().ToList();
            // With no RefAttractor wired, the default tag is used, matching the initial value of
            // _previewTags.
            if (tags.Count == 0) tags.Add("GH_Facet Attractor");
            return tags;
        }

        private bool IsTaggedAttractor(string objectName)
        {
            foreach (string tag in _previewTags)
                if (RefAttractorComponent.NameMatchesFilter(objectName, tag)) return true;
            return false;
        }

        private void BeginPreview()
        {
            // PreviewOn is set first so ExpireDownStreamObjects already holds back downstream
            // objects during any solve this triggers.
            PreviewOn = true;
            _previewTags = AttractorTags();
            // The session guard's baseline. A failure leaves null, and EndPreview then re-solves
            // unconditionally.
            try { _sessionStartValues = CurrentValues(); } catch { _sessionStartValues = null; }
            _conduit = new GradientPreviewConduit { Enabled = true };
            var doc = RhinoDoc.ActiveDoc;
            _lockedByPreview.Clear();
            // In Image mode nothing is locked and no drawing hooks are installed, because
            // attractors play no part there.
            if (doc != null && _mode != GradientMode.Image)
            {
                try
                {
                    foreach (var obj in doc.Objects)
                    {
                        // Objects that were already locked are skipped, so they are not recorded
                        // and EndPreview never unlocks them.
                        if (obj.IsLocked) continue;
                        if (IsTaggedAttractor(obj.Attributes?.Name)) continue;
                        _lockedByPreview.Add(obj.Id);
                    }
                    // Ids are collected first and locked afterwards, so the object table is not
                    // modified while it is being enumerated.
                    foreach (Guid id in _lockedByPreview) doc.Objects.Lock(id, true);
                }
                catch { }
            }
            _pendingTagIds.Clear();
            if (_mode != GradientMode.Image)
            {
                if (!_addsHooked) { RhinoDoc.AddRhinoObject += OnPreviewObjectAdded; _addsHooked = true; }
                if (!_idleHooked) { RhinoApp.Idle += OnPreviewIdle; _idleHooked = true; }
            }
            RefreshPreview();
            UpdateMessage();
            // An empty cache means no solve has produced valid samples yet, so the preview will
            // show no dots.
            if (_cachedSamples.Length == 0)
                RhinoApp.WriteLine("Facet: gradient editor - no sample points cached yet (wire SamplePoints and let the script solve once).");
            else if (_mode == GradientMode.Image)
                RhinoApp.WriteLine("Facet: gradient editor on - adjust the image, mapping and inputs for live feedback; the script applies everything on Apply.");
            else
                RhinoApp.WriteLine("Facet: gradient editor on - move the highlighted attractors or DRAW new ones (anything you draw is tagged automatically); the rest of the model is locked, and the script applies everything on Apply.");
            doc?.Views.Redraw();
        }

        private void EndPreview()
        {
            // Every subscription, lock and the conduit are torn down before the session guard
            // runs, so the re-solve below happens with PreviewOn false.
            if (_addsHooked) { RhinoDoc.AddRhinoObject -= OnPreviewObjectAdded; _addsHooked = false; }
            if (_idleHooked) { RhinoApp.Idle -= OnPreviewIdle; _idleHooked = false; }
            _pendingTagIds.Clear();
            if (_conduit != null) { _conduit.Enabled = false; _conduit = null; }
            var doc = RhinoDoc.ActiveDoc;
            // Each unlock is attempted separately, so one failure does not leave the rest of the
            // model locked.
            foreach (Guid id in _lockedByPreview)
            {
                try { doc?.Objects.Unlock(id, true); } catch { }
            }
            _lockedByPreview.Clear();
            PreviewOn = false;
            UpdateMessage();
            // The default is true: missing or mismatched snapshots, or an exception in
            // CurrentValues, all lead to a re-solve.
            bool changed = true;
            try
            {
                double[] now = CurrentValues();
                // The snapshots are compared element by element only when their counts match. A
                // difference above 1e-9 counts as a change.
                if (_sessionStartValues != null && _sessionStartValues.Length == now.Length)
                {
                    changed = false;
                    for (int i = 0; i < now.Length && !changed; i++)
                        if (Math.Abs(now[i] - _sessionStartValues[i]) > 1e-9) changed = true;
                }
            }
            catch { }
            _sessionStartValues = null;
            // With PreviewOn now false, this expiry also expires downstream objects, so the
            // held-back field finally propagates. When nothing changed, downstream keeps its
            // earlier results.
            if (changed) ExpireSolution(true);
            else RhinoApp.WriteLine("Facet: gradient editor closed - nothing changed, the script was left untouched.");
            doc?.Views.Redraw();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Ending the preview here unhooks the static Rhino events and unlocks the model before
            // the component leaves the document.
            if (PreviewOn) EndPreview();
            base.RemovedFromDocument(document);
        }

        // Unnamed objects drawn while the editor is open are queued here and named with the attractor tag on the next idle.
        private void OnPreviewObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (!PreviewOn || e?.TheObject == null) return;
            // Objects that already have a name are left alone, so existing tags and user names are
            // never overwritten.
            if (!string.IsNullOrEmpty(e.TheObject.Attributes?.Name)) return;
            var geometry = e.TheObject.Geometry;
            // These are the same geometry kinds DistanceTo or PlaneFromGeometry handle.
            // Annotations and other objects stay untagged.
            bool accepted = geometry is Point || geometry is PointCloud || geometry is Curve
                         || geometry is Brep || geometry is Extrusion || geometry is Surface || geometry is Mesh;
            if (!accepted) return;
            // Only the id is queued here. The attribute change happens in the Idle handler,
            // outside the add event.
            _pendingTagIds.Add(e.TheObject.Id);
        }

        private void OnPreviewIdle(object sender, EventArgs e)
        {
            if (!PreviewOn || _pendingTagIds.Count == 0) return;
            var doc = RhinoDoc.ActiveDoc;
            // Without an active document the queue is dropped rather than kept for later.
            if (doc == null) { _pendingTagIds.Clear(); return; }
            try
            {
                int tagged = 0;
                foreach (Guid id in _pendingTagIds)
                {
                    var rhObj = doc.Objects.FindId(id);
                    if (rhObj == null) continue;
                    // The name is checked again, because the object may have been named between
                    // the add event and this idle pass.
                    if (!string.IsNullOrEmpty(rhObj.Attributes?.Name)) continue;
                    var attributes = rhObj.Attributes.Duplicate();
                    attributes.Name = _previewTags[0];
                    if (doc.Objects.ModifyAttributes(id, attributes, quiet: true)) tagged++;
                }
                // The queue is cleared after each pass, whether or not every object could be found
                // or modified.
                _pendingTagIds.Clear();
                if (tagged > 0) RhinoApp.WriteLine($"Facet: {tagged} drawn object(s) tagged \"{_previewTags[0]}\" as attractor(s).");
            }
            catch { _pendingTagIds.Clear(); }
        }

        // The dots show the gradient while the script waits: the cached samples re-evaluated, ramping cool to warm by
        // value, with the lowest- and highest-ranked sample of each surface labelled.
        private void RefreshPreview()
        {
            // Reads the cached context, so the dots show the last solve's field. Calling it when
            // no conduit exists does nothing.
            var conduit = _conduit;
            if (conduit == null) return;
            var context = _cachedContext;
            // The two arrays are indexed like _cachedSamples. Fields drive color and labels; ranks
            // only choose which samples to label.
            double[] fields = new double[_cachedSamples.Length];
            double[] sortKeys = new double[_cachedSamples.Length];
            for (int i = 0; i < _cachedSamples.Length; i++)
            {
                int surface = i < _cachedSampleSurfaces.Length ? _cachedSampleSurfaces[i] : 0;
                // fields keep the evaluated value per sample (the dots ramp by it); the sort key is the rank Field reports
                fields[i] = context.Field(_cachedSamples[i], surface, out double rank);
                sortKeys[i] = rank;
            }
            var labels = new List<KeyValuePair<Point3d, string>>();
            var extremes = new Dictionary<int, (int min, int max)>();
            for (int i = 0; i < sortKeys.Length; i++)
            {
                int surface = i < _cachedSampleSurfaces.Length ? _cachedSampleSurfaces[i] : 0;
                // The first sample of each surface seeds both extremes. Later samples replace them
                // only on a strictly lower or higher rank, so the earliest sample wins ties.
                if (!extremes.TryGetValue(surface, out var pair)) extremes[surface] = (i, i);
                else
                {
                    if (sortKeys[i] < sortKeys[pair.min]) pair.min = i;
                    if (sortKeys[i] > sortKeys[pair.max]) pair.max = i;
                    extremes[surface] = pair;
                }
            }
            foreach (var pair in extremes.Values)
            {
                labels.Add(new KeyValuePair<Point3d, string>(_cachedSamples[pair.min], ValueLabel(fields[pair.min])));
                // A surface whose extremes are the same sample, such as one with a single sample,
                // gets one label, not two.
                if (pair.max != pair.min) labels.Add(new KeyValuePair<Point3d, string>(_cachedSamples[pair.max], ValueLabel(fields[pair.max])));
            }
            conduit.Points = _cachedSamples;
            conduit.Fields = fields;
            conduit.Labels = labels;
            conduit.Highlight = context.Highlight;
            conduit.RampPlanes = context.Planes;
            // The arrows are half the threshold long, with a floor of 0.5. Threshold 10 gives 5,
            // and a threshold of 0 gives 0.5.
            conduit.PlaneArrowLength = Math.Max(context.Threshold * 0.5, 0.5);
            conduit.Banner = context.Mode == GradientMode.Image ? "Mode: Image" :
                             context.Mode == GradientMode.Plane ? "Mode: Plane" : "Mode: Geometry Attractor";
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private string ValueLabel(double field)
        {
            // Turns a field into an output value with the cached range and shows up to two
            // decimals. With Min 0, Max 1 and field 0.648, the label reads "0.65".
            return (_cachedMinValue + (_cachedMaxValue - _cachedMinValue) * field).ToString("0.##");
        }

        // flow-space map of one surface: row + cumulative lengths + ranges
        private sealed class SurfaceMap
        {
            /// <summary>
            /// The plan-view polyline through the topmost samples. It is null when the surface had
            /// fewer than two distinct row positions.
            /// </summary>
            public Polyline Row;
            /// <summary>
            /// Arc length at each row vertex, parallel to Row.
            /// </summary>
            public double[] Cumulative;
            public double SMin, SMax;
            public double HMin, HMax;

            public double SCoord(Point3d p)
            {
                // With no usable row, world X stands in for arc length, so flow space becomes
                // plain X by height.
                if (Row == null || Row.Count < 2) return p.X;
                var xy = new Point3d(p.X, p.Y, 0.0);
                // The polyline parameter has an integer part that selects the segment and a
                // fractional part for the position within it.
                double t = Row.ClosestParameter(xy);
                int i = (int)Math.Floor(t);
                if (i < 0) i = 0;
                // A parameter at or past the last vertex returns the full length. For the row
                // (0,0), (3,0), (3,4) with t = 2, that is 7.
                if (i >= Row.Count - 1) return Cumulative[Row.Count - 1];
                // Interpolates within segment i. For the same row and t = 1.4, the result is 3 +
                // 0.4 × 4 = 4.6.
                return Cumulative[i] + (t - i) * Row[i].DistanceTo(Row[i + 1]);
            }
        }

        /// <summary>
        /// Holds everything Field needs for one solve. SolveInstance builds it, and the preview
        /// keeps it as _cachedContext.
        /// </summary>
        private sealed class GradientContext
        {
            public bool Enabled = true;
            public bool Smooth = true;             // mirrors _smoothFalloff at solve time
            public double Threshold = 10.0;   // GEOMETRY / PLANE modes only
            public double Scale = 10.0;            // IMAGE-mode Repeat size, model units
            public GradientMode Mode;
            public ImageMapping Mapping;
            public readonly List<GeometryBase> Geometry = new List<GeometryBase>();   // radial attractors (GEOMETRY mode)
            public readonly List<Plane> Planes = new List<Plane>();                   // ramp planes (PLANE mode)
            public readonly List<GeometryBase> Highlight = new List<GeometryBase>();  // preview-only: the attractors' own native geometry
            public Bitmap Image;                                                      // IMAGE mode
            public Dictionary<int, SurfaceMap> Maps;                                  // IMAGE mode: one flow map per surface
            public int SkippedInPlaneMode;
            /// <summary>
            /// Whether the current mode has anything to evaluate. Without it, Field returns 0 and
            /// every sample gets Min.
            /// </summary>
            public bool HasDriver => Mode == GradientMode.Image ? Image != null : Mode == GradientMode.Plane ? Planes.Count > 0 : Geometry.Count > 0;

            public void AddAttractor(GeometryBase geometry)
            {
                // Image mode and null geometry are ignored, so they add nothing to the highlight
                // or the drivers.
                if (geometry == null || Mode == GradientMode.Image) return;
                Highlight.Add(geometry);
                if (Mode == GradientMode.Plane)
                {
                    // In Plane mode each attractor contributes at most one plane. Geometry without
                    // a plane increments SkippedInPlaneMode but is still highlighted.
                    Plane? plane = PlaneFromGeometry(geometry);
                    if (plane.HasValue) Planes.Add(plane.Value);
                    else SkippedInPlaneMode++;
                }
                else
                {
                    // Extrusions are stored as breps so DistanceTo, which has no extrusion case,
                    // can measure them.
                    Geometry.Add(geometry is Extrusion extrusion ? extrusion.ToBrep() : geometry);
                }
            }

            // The influence 0..1 at p and its rank. Geometry mode: 1 - distance/Threshold to the nearest attractor
            // (0 at or past the threshold), rank = -distance. Plane mode: the smallest signed distance along the ramp
            // planes' normals over Threshold, clamped to 0..1, rank = that distance. Smooth Falloff applies a smoothstep
            // to both. Image mode returns the image brightness unchanged, rank = the brightness.
            public double Field(Point3d p, int surface, out double rank)
            {
                rank = 0.0;
                // Disabled or driverless contexts return 0 with rank 0, so all samples tie in the
                // preview.
                if (!Enabled || !HasDriver) return 0.0;
                double influence;
                if (Mode == GradientMode.Plane)
                {
                    // Guards against dividing by a zero threshold. SolveInstance resets
                    // non-positive thresholds to 0, so they end up here.
                    if (Threshold <= 1e-12) return 0.0;
                    double below = double.MaxValue;
                    // Takes the minimum over all planes. A sample gains influence only when it
                    // lies past every plane along its normal, and lying behind any plane gives 0.
                    foreach (Plane plane in Planes) below = Math.Min(below, (p - plane.Origin) * plane.ZAxis);
                    rank = below;
                    // Signed distance 3 with Threshold 10 gives 0.3, which smoothstep turns into
                    // 0.216. A distance of 12 clamps to 1, and -2 clamps to 0.
                    influence = Math.Min(Math.Max(below / Threshold, 0.0), 1.0);
                }
                else if (Mode == GradientMode.Image)
                {
                    // Returns before the smoothstep, so Smooth Falloff never alters image
                    // brightness.
                    influence = ImageField(p, surface);
                    rank = influence;
                    return influence;
                }
                else
                {
                    if (Threshold <= 1e-12) return 0.0;
                    double nearest = double.MaxValue;
                    // The nearest attractor decides the value, which makes the strongest influence
                    // win. Attractors DistanceTo cannot measure return MaxValue and never win.
                    foreach (GeometryBase geometry in Geometry) nearest = Math.Min(nearest, DistanceTo(geometry, p));
                    rank = -nearest;
                    // Distance 4 with Threshold 10 gives 0.6. A distance of 10 or more gives 0.
                    influence = nearest < Threshold ? 1.0 - nearest / Threshold : 0.0;
                }
                // Smoothstep 3x² - 2x³ keeps 0 and 1 fixed and flattens both ends. For example,
                // 0.6 becomes 0.36 × 1.8 = 0.648.
                if (Smooth) influence = influence * influence * (3.0 - 2.0 * influence);
                return influence;
            }

            // The brightness of the image as 0..1, bottom-origin: p's position along the surface's flow row maps to the
            // bitmap's horizontal axis, its height to the vertical axis. Stretch spans the surface's flow extents; Repeat
            // keeps the bitmap's aspect at Image Size and tiles. Surfaces without a map read 0.
            private double ImageField(Point3d p, int surface)
            {
                // Returns 0 when there is no image, no maps, or no map for this surface key.
                if (Image == null || Maps == null || !Maps.TryGetValue(surface, out SurfaceMap map))
                    return 0.0;
                double s = map.SCoord(p);
                double h = p.Z;
                double u, v;
                if (Mapping == ImageMapping.Stretch)
                {
                    // A degenerate range maps to the middle of that axis. For example, with s from
                    // 0 to 20, s = 5 gives u = 0.25.
                    u = map.SMax - map.SMin > 1e-9 ? (s - map.SMin) / (map.SMax - map.SMin) : 0.5;
                    v = map.HMax - map.HMin > 1e-9 ? (h - map.HMin) / (map.HMax - map.HMin) : 0.5;
                }
                else
                {
                    // The floor on Scale keeps a zero or negative Image Size from dividing by
                    // zero.
                    double scale = Math.Max(Scale, 1e-6);
                    // The tile height keeps the image's aspect. A 256×128 image at Scale 10 tiles
                    // every 10 along the row and every 5 in height.
                    double scaleV = scale * Image.Height / Math.Max(1, Image.Width);
                    // Tiling is measured from the surface's minimum s and h. With the tile above,
                    // s - SMin = 23 gives u = Frac(2.3) = 0.3, and h - HMin = 7 gives v =
                    // Frac(1.4) = 0.4.
                    u = Frac((s - map.SMin) / scale);
                    v = Frac((h - map.HMin) / scaleV);
                }
                // u and v are clamped, then rounded to the nearest pixel. On a 256-wide image, u =
                // 0.25 gives x = round(63.75) = 64.
                int x = (int)Math.Round(Math.Min(Math.Max(u, 0.0), 1.0) * (Image.Width - 1));
                // v is flipped because bitmap rows count from the top. On a 256-high image, v =
                // 0.25 gives y = round(191.25) = 191.
                int y = (int)Math.Round((1.0 - Math.Min(Math.Max(v, 0.0), 1.0)) * (Image.Height - 1));
                Color c = Image.GetPixel(x, y);
                // Weighted RGB luminance scaled to 0..1, so white reads 1 and black reads 0.
                return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;   // luminance of a B/W image
            }

            private static double Frac(double value)
            {
                // Keeps the fractional part in 0..1, so negative offsets such as -0.3 map to 0.7
                // and tiling continues below SMin.
                double f = value - Math.Floor(value);
                return f < 0 ? f + 1.0 : f;
            }
        }

        // -- preview conduit ------------------------------------------------------------------------------
        private sealed class GradientPreviewConduit : DisplayConduit
        {
            private static readonly Color LowColor = Color.FromArgb(65, 105, 225);     // royal blue: low influence
            private static readonly Color HighColor = Color.FromArgb(240, 90, 25);     // warm orange: high influence
            private static readonly Color HighlightColor = Color.FromArgb(255, 200, 0);
            private static readonly Color LabelColor = Color.FromArgb(40, 40, 40);

            /// <summary>
            /// Linear blend from the low color to the high color, clamped. At t = 0.5 it gives
            /// (152, 97, 125).
            /// </summary>
            private static Color Ramp(double t)
            {
                t = Math.Min(Math.Max(t, 0.0), 1.0);
                return Color.FromArgb((int)(LowColor.R + (HighColor.R - LowColor.R) * t),
                                      (int)(LowColor.G + (HighColor.G - LowColor.G) * t),
                                      (int)(LowColor.B + (HighColor.B - LowColor.B) * t));
            }

            public Point3d[] Points = Array.Empty<Point3d>();
            public double[] Fields = Array.Empty<double>();
            public List<KeyValuePair<Point3d, string>> Labels = new List<KeyValuePair<Point3d, string>>();
            public List<GeometryBase> Highlight = new List<GeometryBase>();
            public List<Plane> RampPlanes = new List<Plane>();
            public double PlaneArrowLength = 1.0;
            public string Banner = "";

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                base.PostDrawObjects(e);
                Point3d eyePosition = e.Viewport.CameraLocation;
                // Only as many dots are drawn as both arrays cover, so a length mismatch during an
                // update cannot index past either array.
                int n = Math.Min(Points.Length, Fields.Length);
                for (int i = 0; i < n; i++)
                {
                    double field = Fields[i];
                    // pull each dot a few percent toward the camera so it is not hidden by the surface it sits on
                    Point3d drawPosition = Points[i] + (eyePosition - Points[i]) * 0.03;
                    // Dot size grows with the field, from 8 pixels at 0 to 14 at 1, and the color
                    // follows the same ramp.
                    e.Display.DrawPoint(drawPosition, PointStyle.RoundControlPoint, (int)(8 + field * 6), Ramp(field));
                }
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                base.DrawForeground(e);
                // Only the listed geometry types are drawn. Anything else in Highlight is skipped
                // without error.
                foreach (GeometryBase geometry in Highlight)
                {
                    switch (geometry)
                    {
                        case Point point: e.Display.DrawPoint(point.Location, PointStyle.RoundControlPoint, 8, HighlightColor); break;
                        case Curve curve: e.Display.DrawCurve(curve, HighlightColor, 3); break;
                        case Brep brep: e.Display.DrawBrepWires(brep, HighlightColor, 1); break;
                        case Extrusion extrusion: e.Display.DrawBrepWires(extrusion.ToBrep(), HighlightColor, 1); break;
                        case Mesh mesh: e.Display.DrawMeshWires(mesh, HighlightColor); break;
                        case Surface surface: e.Display.DrawSurface(surface, HighlightColor, 1); break;
                        case PointCloud cloud:
                            foreach (PointCloudItem item in cloud) e.Display.DrawPoint(item.Location, PointStyle.RoundControlPoint, 6, HighlightColor);
                            break;
                    }
                }
                // Each ramp plane is drawn as an arrow along its normal, pointing toward rising
                // influence.
                foreach (Plane plane in RampPlanes)
                    e.Display.DrawArrow(new Line(plane.Origin, plane.Origin + plane.ZAxis * PlaneArrowLength), HighlightColor);
                foreach (KeyValuePair<Point3d, string> label in Labels)
                    e.Display.Draw2dText(label.Value, LabelColor, label.Key, false, height: 14);
                var doc = RhinoDoc.ActiveDoc;
                // The mode banner appears only in the active viewport, so it is not repeated in
                // every view.
                if (doc?.Views.ActiveView?.ActiveViewport.Id == e.Viewport.Id && !string.IsNullOrEmpty(Banner))
                {
                    var bounds = e.Viewport.Bounds;
                    // The text is centered horizontally, 26 pixels above the viewport's bottom
                    // edge.
                    e.Display.Draw2dText(Banner, Color.Red, new Point2d(bounds.Left + bounds.Width / 2.0, bounds.Bottom - 26), true, 16, "Segoe UI Semibold");
                }
            }
        }
    }
}
