/*
 * Builds and draws a viewport preview of selected Grasshopper objects inside Rhino, with an
 * optional sun-exposure overlay on glazing. Idle ticks and solution ends queue a rebuild, and
 * RebuildNow then runs it. RebuildNow detaches the conduit's per-source entries and restores each
 * source whose fingerprint is unchanged. For the other sources it collects geometry, meshes
 * pending breps in parallel through a static value-hashed mesh cache, and merges meshes and
 * straight wires for drawing. PreviewConduit holds all drawable state and draws opaque fills,
 * wires, translucent fills, sun patches and text tags, in that order. The sun overlay scores the
 * snapshot's glass against its opaque meshes, so it is computed after a rebuild.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RhinoPropertySync
{
    /// <summary>
    /// Static entry point holding one shared conduit and the static state for rebuild scheduling,
    /// per-source fingerprints and sun mode. Rhino's idle event and the tracked document's solution
    /// events drive all of it.
    /// </summary>
    internal static class FacetPreview
    {
        /// <summary>
        /// Display conduit that owns every drawable list; the outer class rebuilds, restores or
        /// adopts its per-source entries between draws. Its mesh cache is static, so it outlives
        /// any single rebuild.
        /// </summary>
        private sealed class PreviewConduit : DisplayConduit
        {
            /// <summary>
            /// One cached meshing result for a brep value, stored under its value hash. The counts
            /// and box are kept so that a hash hit can be checked against the incoming brep before
            /// its meshes are reused.
            /// </summary>
            private sealed class MeshCacheItem
            {
                public Mesh[] Meshes;
                public Curve[] Edges;
                /// <summary>
                /// Generation of the last rebuild that served or produced this item; SweepMeshCache
                /// removes items that are more than one generation old.
                /// </summary>
                public int LastUsedGeneration;
                public BoundingBox Box;
                public int FaceCount;
                public int EdgeCount;
                public int VertexCount;

                /// <summary>
                /// Compares only the face, edge and vertex counts and the exact bounding-box
                /// corners; the sampled vertex positions that went into the hash are not checked
                /// again.
                /// </summary>
                public bool Matches(Brep brep)
                {
                    if (FaceCount != brep.Faces.Count || EdgeCount != brep.Edges.Count || VertexCount != brep.Vertices.Count) return false;
                    var b = brep.GetBoundingBox(false);
                    return b.Min == Box.Min && b.Max == Box.Max;
                }
            }
            /// <summary>
            /// Screen-space text anchored at a world point; SourceId lets DetachAllBySource regroup
            /// the tag with its source's entries.
            /// </summary>
            internal sealed class Tag2d
            {
                public string Text;
                public Point3d Location;
                public Color Color;
                public Guid SourceId;
            }
            /// <summary>
            /// World-space text. The Text3d is native geometry that Clear or DisposeCache disposes;
            /// detaching a tag does not dispose it.
            /// </summary>
            internal sealed class Tag3d
            {
                public Text3d Text;
                public Color Color;
                public Guid SourceId;
            }

            /// <summary>
            /// Vertex-colored grid copies of glass meshes built by BuildScoredMesh, drawn with
            /// false colors.
            /// </summary>
            private readonly List<Mesh> _sunPatches = new List<Mesh>();
            /// <summary>
            /// Context blocker meshes, drawn with a fixed translucent material under the sun
            /// patches.
            /// </summary>
            private readonly List<Mesh> _sunContext = new List<Mesh>();
            /// <summary>
            /// Draw list in insertion order; several entries may share one SourceId, for example
            /// one per material bucket of a cluster.
            /// </summary>
            private readonly List<Entry> _entries = new List<Entry>();
            private readonly List<Tag2d> _tags2d = new List<Tag2d>();
            private readonly List<Tag3d> _tags3d = new List<Tag3d>();
            /// <summary>
            /// Union of everything added or restored, handed to the viewport in
            /// CalculateBoundingBox; reset whenever the lists are emptied.
            /// </summary>
            private BoundingBox _bbox = BoundingBox.Empty;

            /// <summary>
            /// When true, only the sun overlay is drawn; OnIdle sets it while the Grasshopper
            /// editor is visible.
            /// </summary>
            public bool SuppressEntries;

            /// <summary>
            /// All drawables from one Add call. Brep geometry starts in PendingBreps and moves into
            /// ShadedMeshes and Curves after meshing. ConsolidateEntries later merges the meshes
            /// and moves straight curves into Lines.
            /// </summary>
            internal sealed class Entry
            {
                public Color Color;              // wire color
                public DisplayMaterial Material; // shaded-mode fill material
                /// <summary>
                /// Selects which CollectMeshes list the entry's fills join for the sun check.
                /// </summary>
                public bool IsGlass;
                public Guid SourceId;
                /// <summary>
                /// Skipped by drawing and by CollectMeshes; it comes from the source's lock state,
                /// or from SetSourceVisibility without any rebuild.
                /// </summary>
                public bool Hidden;
                public readonly List<Mesh> ShadedMeshes = new List<Mesh>(); // meshes made from breps
                public readonly List<Mesh> NativeMeshes = new List<Mesh>(); // real meshes: fill + wires
                public readonly List<Curve> Curves = new List<Curve>();     // curves and brep edges
                public readonly List<Line> Lines = new List<Line>();        // merged DrawLines batch per source
                public readonly List<Point3d> Points = new List<Point3d>();
                public BoundingBox BBox = BoundingBox.Empty;
                /// <summary>
                /// Breps still waiting for meshing, each with its value hash; the list is emptied
                /// at the end of MeshPendingEntriesInParallel.
                /// </summary>
                public readonly List<KeyValuePair<Brep, long>> PendingBreps = new List<KeyValuePair<Brep, long>>();
            }
            public int SunPatchCount { get { return _sunPatches.Count; } }

            public void ClearSunOverlay() { _sunPatches.Clear(); _sunContext.Clear(); }

            public void AddSunPatch(Mesh coloredMesh) { _sunPatches.Add(coloredMesh); }

            public void AddSunContext(Mesh mesh) { _sunContext.Add(mesh); }

            /// <summary>
            /// Gathers the fills of visible entries with the requested glass flag; after
            /// consolidation that is usually one merged mesh per list. The sun check uses the glass
            /// set for scoring and the rest as blockers.
            /// </summary>
            public List<Mesh> CollectMeshes(bool glass)
            {
                var result = new List<Mesh>();
                foreach (var e in _entries)
                {
                    if (!e.Hidden && e.IsGlass == glass)
                    {
                        result.AddRange(e.ShadedMeshes);
                        result.AddRange(e.NativeMeshes);
                    }
                }
                return result;
            }

            /// <summary>
            /// Sun patches are not counted here; OnIdle checks SunPatchCount separately when
            /// deciding whether to draw.
            /// </summary>
            public bool HasGeometry
            {
                get { return _entries.Count > 0 || _tags2d.Count > 0 || _tags3d.Count > 0; }
            }

            /// <summary>
            /// Runs mesh merging and line batching over every current entry.
            /// </summary>
            internal void ConsolidateEntries() { Consolidate(_entries); }

            /// <summary>
            /// Full reset that also disposes 3D text. DetachAllBySource, by contrast, keeps the
            /// objects alive so they can be reused.
            /// </summary>
            public void Clear()
            {
                _entries.Clear();
                _tags2d.Clear();
                foreach (var t in _tags3d) t.Text?.Dispose();
                _tags3d.Clear();
                ClearSunOverlay();
                _bbox = BoundingBox.Empty;
            }

            /// <summary>
            /// The tag's location widens the preview box; 3D tags add only their plane origin.
            /// </summary>
            public void AddTag2d(string text, Point3d location, Color color, Guid sourceId)
            {
                _tags2d.Add(new Tag2d { Text = text, Location = location, Color = color, SourceId = sourceId });
                _bbox.Union(location);
            }

            public void AddTag3d(string text, Plane plane, double height, Color color, Guid sourceId)
            {
                // A Text3d that fails to construct is dropped silently: no tag is added and the
                // box is unchanged.
                try
                {
                    _tags3d.Add(new Tag3d { Text = new Text3d(text, plane, height), Color = color, SourceId = sourceId });
                    _bbox.Union(plane.Origin);
                }
                catch { }
            }

            // Group by source WITHOUT destroying anything: the caller keeps
            // these caches and restores them in place if the source's
            // geometry hasn't changed since the snapshot that produced them.
            internal Dictionary<Guid, SourceCache> DetachAllBySource()
            {
                // One bucket per SourceId. Entries, 2D tags and 3D tags land in the same bucket,
                // so a source can be restored as a whole.
                var bySource = new Dictionary<Guid, SourceCache>();
                SourceCache CacheFor(Guid id)
                {
                    SourceCache c;
                    if (!bySource.TryGetValue(id, out c)) bySource[id] = c = new SourceCache();
                    return c;
                }
                foreach (var e in _entries) CacheFor(e.SourceId).Entries.Add(e);
                foreach (var t in _tags2d) CacheFor(t.SourceId).Tags2d.Add(t);
                foreach (var t in _tags3d) CacheFor(t.SourceId).Tags3d.Add(t);
                _entries.Clear();
                _tags2d.Clear();
                _tags3d.Clear();
                // The sun patches go as well, so an active overlay has to be recomputed after the
                // rebuild that follows.
                ClearSunOverlay();
                _bbox = BoundingBox.Empty;
                return bySource;
            }

            // Color-only rebuild: a cached source whose new entries would
            // still need meshing takes back its OLD, already meshed entry
            // objects, and only their color, material, glass flag and
            // visibility are updated - a recolor never re-meshes. Sources
            // already served from the mesh cache keep their new entries.
            internal int AdoptCachedGeometry(Dictionary<Guid, SourceCache> previous)
            {
                int adopted = 0;
                // Indices of the new entries per source, in the order AddEntry appended them, so
                // they can be paired by position with the cached entries.
                var newBySource = new Dictionary<Guid, List<int>>();
                for (int i = 0; i < _entries.Count; i++)
                {
                    List<int> l;
                    if (!newBySource.TryGetValue(_entries[i].SourceId, out l)) newBySource[_entries[i].SourceId] = l = new List<int>();
                    l.Add(i);
                }
                foreach (var kv in newBySource)
                {
                    SourceCache cache;
                    // A source without a cached snapshot, or whose entry count changed, keeps its
                    // new entries and is meshed normally.
                    if (!previous.TryGetValue(kv.Key, out cache) || cache.Entries.Count != kv.Value.Count) continue;
                    bool needsMeshing = false;
                    foreach (var ni in kv.Value)
                        if (_entries[ni].PendingBreps.Count > 0) { needsMeshing = true; break; }
                    // A source with nothing pending was fully served by the mesh cache, so there
                    // is no meshing to avoid.
                    if (!needsMeshing) continue;
                    for (int k = 0; k < kv.Value.Count; k++)
                    {
                        var ne = _entries[kv.Value[k]];
                        // The pairing is by position: the k-th new entry's slot takes the k-th
                        // cached entry. Example: two cached and two new entries, one still
                        // pending, means both slots are replaced. The old entries' PendingBreps
                        // were emptied when they were meshed, so nothing of this source reaches
                        // the meshing step.
                        var oe = cache.Entries[k];
                        oe.Color = ne.Color; oe.Material = ne.Material; oe.IsGlass = ne.IsGlass; oe.Hidden = ne.Hidden;
                        // The old entry already holds one merged mesh per list and converted
                        // lines; a second ConsolidateEntries pass leaves single meshes and
                        // curved-only Curves unchanged.
                        _entries[kv.Value[k]] = oe;
                        // The cached box is reused as is; only appearance fields were copied from
                        // the new entry.
                        if (oe.BBox.IsValid) _bbox.Union(oe.BBox);
                    }
                    cache.Entries.Clear(); // the old objects now live in _entries
                    adopted++;
                }
                return adopted;
            }

            /// <summary>
            /// Re-inserts a detached source whose fingerprint is unchanged; only the hidden flag is
            /// refreshed, from the object's current lock state.
            /// </summary>
            internal void RestoreSource(SourceCache cache, bool hidden)
            {
                foreach (var e in cache.Entries)
                {
                    e.Hidden = hidden;
                    _entries.Add(e);
                    if (e.BBox.IsValid) _bbox.Union(e.BBox);
                }
                foreach (var t in cache.Tags2d) { _tags2d.Add(t); _bbox.Union(t.Location); }
                foreach (var t in cache.Tags3d) _tags3d.Add(t);
            }

            // Text3d holds unmanaged native geometry; only disposed caches
            // (deleted/changed sources) should ever pay that cost.
            internal static void DisposeCache(SourceCache cache)
            {
                foreach (var t in cache.Tags3d) t.Text?.Dispose();
            }

            // Brep-value hash -> shared meshes. Instances of one design with
            // the same value share one mesh set; entries not used for a
            // generation are dropped by the sweep.
            private static readonly ConcurrentDictionary<long, MeshCacheItem> _meshCache = new ConcurrentDictionary<long, MeshCacheItem>();

            /// <summary>
            /// Same test as MeshCacheItem.Matches, applied between two live breps that share a hash
            /// inside one meshing batch.
            /// </summary>
            private static bool SameValue(Brep a, Brep b)
            {
                if (a.Faces.Count != b.Faces.Count || a.Edges.Count != b.Edges.Count || a.Vertices.Count != b.Vertices.Count) return false;
                var ba = a.GetBoundingBox(false); var bb = b.GetBoundingBox(false);
                return ba.Min == bb.Min && ba.Max == bb.Max;
            }

            /// <summary>
            /// Short label for log lines: face count and bounding-box center to two decimals.
            /// </summary>
            private static string Describe(Brep brep)
            {
                var c = brep.GetBoundingBox(false).Center;
                return $"{brep.Faces.Count} face(s) at ({c.X:0.##}, {c.Y:0.##}, {c.Z:0.##})";
            }
            /// <summary>
            /// Incremented once per RebuildNow; stamped on cache items when they are hit or
            /// created.
            /// </summary>
            private static int _meshGeneration;
            /// <summary>
            /// Hits counted during the current generation, used only for the rebuild log line.
            /// </summary>
            internal static int CacheHits;
            /// <summary>
            /// Text signature of the meshing parameters the cache was built with; null until the
            /// first RefreshQuality.
            /// </summary>
            private static string _qualityKey;
            internal static int CacheSize { get { return _meshCache.Count; } }
            internal static void BeginMeshCacheGeneration()
            {
                _meshGeneration++;
                CacheHits = 0;
            }

            internal static void SweepMeshCache()
            {
                // Keep one extra generation: source deletion/recreation under
                // Grasshopper can retire hashes briefly and immediately mint
                // them again; losing that window gives a deterministic full
                // remesh on every such bounce.
                foreach (var kv in _meshCache)
                    if (kv.Value.LastUsedGeneration < _meshGeneration - 1)
                    {
                        // ConcurrentDictionary allows removal while it is being enumerated.
                        // Example: in generation 7, items last used in generation 5 or earlier are
                        // removed and items from 6 stay. Entries that hold the mesh arrays keep
                        // their own references, so removal only affects later lookups.
                        MeshCacheItem removed;
                        _meshCache.TryRemove(kv.Key, out removed);
                    }
            }

            // A Brep's cache key is a VALUE hash of its counts, bounding box
            // and sampled vertices; mixing is splitmix-style. Collisions are
            // caught at lookup time by Matches and sent to the meshing queue.
            private static long BrepValueHash(Brep brep)
            {
                // Inputs are mixed in a fixed order: three counts, six box coordinates as raw
                // bits, then the sampled vertex coordinates. Equal inputs therefore give equal
                // keys.
                long hash;
                {
                    const ulong prime = 1469598103934665603ul; // FNV-1a offset basis as a seed
                    hash = unchecked((long)prime);
                    // Each value is first scrambled on its own by shift-xor and multiply steps. It
                    // is then folded into the running hash by an xor, a multiply and an unsigned
                    // shift that brings high bits down. unchecked keeps the overflowing multiplies
                    // from throwing in checked builds.
                    void Mix(long value)
                    {
                        ulong z = unchecked((ulong)value);
                        z ^= z >> 33; z *= 0xff51afd7ed558ccdul;
                        z ^= z >> 33; z *= 0xc4ceb9fe1a85ec53ul;
                        z ^= z >> 33;
                        hash = unchecked((hash ^ (long)z) * 1099511628211L);
                        // >>> is an unsigned shift, so the long's sign bit is not copied into the
                        // top bits.
                        hash = hash ^ (hash >>> 29);
                    }
                    Mix(brep.Faces.Count);
                    Mix(brep.Edges.Count);
                    Mix(brep.Vertices.Count);
                    var box = brep.GetBoundingBox(false);
                    // Raw bit patterns make the key exact: a box differing in the last bit of one
                    // coordinate gets a different key, as do 0.0 and -0.0.
                    Mix(BitConverter.DoubleToInt64Bits(box.Min.X)); Mix(BitConverter.DoubleToInt64Bits(box.Min.Y)); Mix(BitConverter.DoubleToInt64Bits(box.Min.Z));
                    Mix(BitConverter.DoubleToInt64Bits(box.Max.X)); Mix(BitConverter.DoubleToInt64Bits(box.Max.Y)); Mix(BitConverter.DoubleToInt64Bits(box.Max.Z));
                    // Samples about 256 vertices at most. Example: 1000 vertices gives step 3 and
                    // samples indices 0, 3, ..., 999, which is 334 points; up to 511 vertices,
                    // every vertex is used.
                    int step = Math.Max(1, brep.Vertices.Count / 256);
                    for (int i = 0; i < brep.Vertices.Count; i += step)
                    {
                        var p = brep.Vertices[i].Location;
                        Mix(BitConverter.DoubleToInt64Bits(p.X)); Mix(BitConverter.DoubleToInt64Bits(p.Y)); Mix(BitConverter.DoubleToInt64Bits(p.Z));
                    }
                }
                return hash;
            }

            /// <summary>
            /// Color overload: the fill transparency comes from the alpha. Example: alpha 102 gives
            /// (255 - 102) / 255 = 0.6, and alpha 255 gives 0, an opaque fill.
            /// </summary>
            public void Add(List<GeometryBase> geometry, Color color, Guid sourceId, bool sourceHidden, bool isGlass = false)
            { AddEntry(geometry, color, new DisplayMaterial(color, (255 - color.A) / 255.0), isGlass, sourceId, sourceHidden); }
            /// <summary>
            /// Material overload: the wires take the material's diffuse color.
            /// </summary>
            public void Add(List<GeometryBase> geometry, DisplayMaterial material, Guid sourceId, bool sourceHidden, bool isGlass = false)
            { AddEntry(geometry, material.Diffuse, material, isGlass, sourceId, sourceHidden); }

            /// <summary>
            /// Changes visibility with no geometry work; a source missing from the dictionary keeps
            /// its current flag.
            /// </summary>
            public void SetSourceVisibility(Dictionary<Guid, bool> hiddenBySource)
            {
                foreach (var e in _entries)
                {
                    bool h;
                    if (hiddenBySource.TryGetValue(e.SourceId, out h)) e.Hidden = h;
                }
            }

            /// <summary>
            /// Builds one Entry from mixed geometry and adds it only if it ended up with something
            /// to draw or to mesh, so a list of unsupported types adds nothing. Pending breps are
            /// meshed later in one batch by MeshPendingEntriesInParallel.
            /// </summary>
            private void AddEntry(List<GeometryBase> geometry, Color wireColor, DisplayMaterial material, bool isGlass, Guid sourceId, bool sourceHidden)
            {
                var entry = new Entry { Color = wireColor, Material = material, IsGlass = isGlass, SourceId = sourceId, Hidden = sourceHidden };

                // Breps are served from the mesh cache or queued for meshing:
                // Rhino's DisplayPipeline refuses Brep objects, so every solid is
                // drawn as meshes plus edge curves. Solids with identical value
                // (the classic grid of one facade type) share one cache key.

                void QueueBrep(Brep brep)
                {
                    // Exact value lookup only. Fresh values queue one real
                    // CreateFromBrep, and the rebuilt cache serves every later
                    // instance of that design.
                    long key = BrepValueHash(brep);
                    MeshCacheItem cachedItem;
                    // A cached item with neither meshes nor edges counts as a miss; the only
                    // writer, in MeshPendingEntriesInParallel, stores non-empty results only.
                    if (_meshCache.TryGetValue(key, out cachedItem) && (cachedItem.Meshes?.Length > 0 || cachedItem.Edges?.Length > 0))
                    {
                        // A hash hit whose counts or box differ is logged as a collision and
                        // meshed afresh instead of borrowing another shape's meshes.
                        if (!cachedItem.Matches(brep))
                        {
                            FacetDebugLog.Log("preview", "mesh-cache hash collision: " + Describe(brep) + " vs cached " + cachedItem.FaceCount + " face(s) at " + cachedItem.Box.Center);
                            entry.PendingBreps.Add(new KeyValuePair<Brep, long>(brep, key));
                            return;
                        }
                        cachedItem.LastUsedGeneration = _meshGeneration;
                        CacheHits++;
                        // The cached Mesh objects are added by reference, so every instance of one
                        // design draws the same objects; Consolidate sorts out entries that share
                        // them.
                        if (cachedItem.Meshes != null) entry.ShadedMeshes.AddRange(cachedItem.Meshes);
                        if (cachedItem.Edges != null) entry.Curves.AddRange(cachedItem.Edges);
                    }
                    else
                        entry.PendingBreps.Add(new KeyValuePair<Brep, long>(brep, key));
                }

                foreach (var g in geometry)
                {
                    // Meshes draw as they are, breps and surfaces go through the
                    // mesh cache, curves and points are drawn directly; anything
                    // else is skipped and adds nothing to the bounding box.
                    if (g is Mesh m) entry.NativeMeshes.Add(m);
                    else if (g is Brep brep) QueueBrep(brep);
                    else if (g is Surface srf) { var b = srf.ToBrep(); if (b != null) QueueBrep(b); }
                    else if (g is Curve c) entry.Curves.Add(c);
                    else if (g is Rhino.Geometry.Point p) entry.Points.Add(p.Location);
                    else continue;
                    // The box comes from the source geometry, not from its meshes, so a brep
                    // counts toward the bounds before it is meshed.
                    var gb = g.GetBoundingBox(false);
                    entry.BBox.Union(gb);
                    _bbox.Union(gb);
                }

                if (entry.PendingBreps.Count > 0 || entry.ShadedMeshes.Count > 0 || entry.NativeMeshes.Count > 0 ||
                    entry.Curves.Count > 0 || entry.Points.Count > 0)
                    _entries.Add(entry);
            }

            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                // Adds the preview box to Rhino's scene bounds, so zoom extents and view clipping
                // take the preview into account.
                base.CalculateBoundingBox(e);
                if (_bbox.IsValid) e.IncludeBoundingBox(_bbox);
            }

            /// <summary>
            /// Everything one source contributed, detached between rebuilds and then restored,
            /// adopted or disposed.
            /// </summary>
            internal sealed class SourceCache
            {
                public readonly List<Entry> Entries = new List<Entry>();
                public readonly List<Tag2d> Tags2d = new List<Tag2d>();
                public readonly List<Tag3d> Tags3d = new List<Tag3d>();
            }

            /// <summary>
            /// One meshing task per distinct brep value in a batch. Consumers lists every entry
            /// that receives the results, with repeats when an entry queued the brep more than
            /// once.
            /// </summary>
            private sealed class MeshJob
            {
                public Brep Brep;
                public long Hash;
                public Mesh[] Meshes = Array.Empty<Mesh>();
                public Curve[] Edges = Array.Empty<Curve>();
                public readonly List<Entry> Consumers = new List<Entry>();
            }

            /// <summary>
            /// Identity equality, so dictionaries and sets key on object instances rather than on
            /// any value equality the geometry types might define.
            /// </summary>
            private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
            {
                public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();
                public bool Equals(T x, T y) { return ReferenceEquals(x, y); }
                public int GetHashCode(T obj) { return RuntimeHelpers.GetHashCode(obj); }
            }

            /// <summary>
            /// Grey-blue material with 0.55 transparency for the context blockers under the sun
            /// patches.
            /// </summary>
            private static readonly DisplayMaterial SunContextMaterial = new DisplayMaterial(Color.FromArgb(110, 140, 160), 0.55);
            /// <summary>
            /// Preview meshing parameters; RefreshQuality replaces them from the document's preview
            /// settings.
            /// </summary>
            private static MeshingParameters _previewQuality = FallbackQuality();
            /// <summary>
            /// Setting FACET_PREVIEW_SEQUENTIAL to exactly "1" runs meshing and consolidation on
            /// one thread; the variable is read once, when the type is initialized.
            /// </summary>
            private static readonly bool SequentialMeshing = string.Equals(
                Environment.GetEnvironmentVariable("FACET_PREVIEW_SEQUENTIAL"), "1", StringComparison.Ordinal);

            private static MeshingParameters FallbackQuality()
            {
                // Used when the document offers no preview mesh settings or reading them throws;
                // each call returns a fresh instance.
                return new MeshingParameters(0.5)
                {
                    SimplePlanes = true, JaggedSeams = true, ComputeCurvature = false
                };
            }

            internal static MeshingParameters PreviewQuality { get { return _previewQuality; } }

            /// <summary>
            /// Compares a text signature of the relevant settings with the last one. Any change
            /// clears the whole mesh cache, so no mesh made at another quality is served; the first
            /// call always differs from the null key.
            /// </summary>
            internal static void RefreshQuality(GH_Document doc)
            {
                MeshingParameters quality = null;
                try { quality = doc?.PreviewCurrentMeshParameters(); } catch { }
                if (quality == null) quality = FallbackQuality();
                // The six-decimal format makes differences below about 1e-6 compare as equal.
                var signature = $"{quality.RelativeTolerance:0.######}|{quality.MinimumEdgeLength:0.######}|{quality.MaximumEdgeLength:0.######}|{quality.GridAngle:0.######}|{quality.GridAspectRatio:0.######}|{quality.GridAmplification:0.######}|{quality.SimplePlanes}|{quality.JaggedSeams}|{quality.RefineGrid}";
                if (string.Equals(signature, _qualityKey, StringComparison.Ordinal)) return;
                _qualityKey = signature;
                _previewQuality = quality;
                _meshCache.Clear();
            }

            private static ParallelOptions MeshingOptions()
            {
                // Example: an 8-core machine gets up to 8 threads, while the environment switch
                // gives 1.
                int degree = SequentialMeshing ? 1 : Math.Max(1, Environment.ProcessorCount);
                return new ParallelOptions { MaxDegreeOfParallelism = degree };
            }

            /// <summary>
            /// Each meshing thread gets its own copy, so no MeshingParameters instance is shared
            /// between threads.
            /// </summary>
            private static MeshingParameters CloneQuality(MeshingParameters source)
            {
                var copy = new MeshingParameters();
                copy.CopyFrom(source);
                return copy;
            }


            /// <summary>
            /// Collects the pending breps of all entries, merges duplicates into jobs and meshes
            /// the jobs in parallel. Results go into the static cache and back to every consumer
            /// entry as meshes and edge curves. It must run after all Add calls and after
            /// AdoptCachedGeometry, and before ConsolidateEntries.
            /// </summary>
            internal void MeshPendingEntriesInParallel()
            {
                var jobs = new List<MeshJob>();
                var jobsByBrep = new Dictionary<Brep, MeshJob>(ReferenceComparer<Brep>.Instance);
                var jobsByHash = new Dictionary<long, MeshJob>();
                int exactReuse = 0, queuedDuplicates = 0;
                foreach (var e in _entries)
                    foreach (var pending in e.PendingBreps)
                    {
                        MeshJob job;
                        // The same brep object seen again reuses its job with no comparison.
                        if (jobsByBrep.TryGetValue(pending.Key, out job))
                            exactReuse++;
                        else if (jobsByHash.TryGetValue(pending.Value, out job) && SameValue(job.Brep, pending.Key))
                        {
                            // A different object with the same hash, counts and box is treated as
                            // the same design and meshed once.
                            queuedDuplicates++;
                            jobsByBrep[pending.Key] = job;
                        }
                        else
                        {
                            // job is non-null here only when the hash matched but SameValue
                            // failed; the new job then takes over the hash slot for later lookups.
                            if (job != null) FacetDebugLog.Log("preview", "value-hash collision between " + Describe(pending.Key) + " and " + Describe(job.Brep));
                            job = new MeshJob { Brep = pending.Key, Hash = pending.Value };
                            jobs.Add(job);
                            jobsByBrep[pending.Key] = job;
                            jobsByHash[pending.Value] = job;
                        }
                        job.Consumers.Add(e);
                    }
                // Nothing is pending, for example because everything came from the mesh cache or
                // was restored.
                if (jobs.Count == 0) return;

                var quality = PreviewQuality;
                var failures = new ConcurrentBag<MeshJob>();
                // trackAllValues is true so that the per-thread copies can be reached through
                // Values and disposed after the loop.
                using (var threadQuality = new ThreadLocal<MeshingParameters>(() => CloneQuality(quality), true))
                {
                    Parallel.ForEach(jobs, MeshingOptions(), job =>
                    {
                        Mesh[] meshes = null;
                        Curve[] edges = null;
                        try
                        {
                            // A null or empty first result for a brep with at least one face is
                            // retried once with Rhino's default meshing parameters.
                            meshes = Mesh.CreateFromBrep(job.Brep, threadQuality.Value);
                            if (meshes == null || meshes.Length == 0)
                                if (job.Brep.Faces.Count > 0) meshes = Mesh.CreateFromBrep(job.Brep, MeshingParameters.Default);
                            edges = job.Brep.DuplicateEdgeCurves();
                        }
                        catch { }
                        // Null meshes and null edges are filtered out. After an exception, the
                        // arrays hold only what was produced before it, possibly nothing.
                        var meshList = new List<Mesh>();
                        var edgeList = new List<Curve>();
                        if (meshes != null) foreach (var mesh in meshes) if (mesh != null) meshList.Add(mesh);
                        if (edges != null) foreach (var edge in edges) if (edge != null) edgeList.Add(edge);
                        job.Meshes = meshList.ToArray();
                        job.Edges = edgeList.ToArray();

                        // ConcurrentDictionary's indexer accepts writes from several meshing
                        // threads at once; only non-empty results are cached, stamped with the
                        // current generation.
                        if (job.Meshes.Length > 0 || job.Edges.Length > 0)
                            _meshCache[job.Hash] = new MeshCacheItem { Meshes = job.Meshes, Edges = job.Edges, LastUsedGeneration = _meshGeneration,
                                Box = job.Brep.GetBoundingBox(false), FaceCount = job.Brep.Faces.Count, EdgeCount = job.Brep.Edges.Count, VertexCount = job.Brep.Vertices.Count };
                        else failures.Add(job);
                    });
                    foreach (var value in threadQuality.Values) value.Dispose();
                }
                // Failures are logged after the parallel loop, on the calling thread.
                foreach (var failed in failures)
                {
                    var c = failed.Brep.GetBoundingBox(false).Center;
                    var where = c.X.ToString("0.##") + ", " + c.Y.ToString("0.##") + ", " + c.Z.ToString("0.##");
                    var shape = failed.Brep.Faces.Count + " face(s) at (" + where + "), valid=" + failed.Brep.IsValid;
                    FacetDebugLog.Log("preview", "meshing produced nothing for a brep: " + shape);
                }
                // Results reach entries only after all meshing has finished; an empty job adds
                // nothing, so its brep is not drawn.
                foreach (var job in jobs)
                    foreach (var e in job.Consumers)
                    {
                        e.ShadedMeshes.AddRange(job.Meshes);
                        e.Curves.AddRange(job.Edges);
                    }
                // Emptied pending lists mark these entries as meshed, which AdoptCachedGeometry
                // relies on in the next color-only rebuild.
                foreach (var e in _entries) e.PendingBreps.Clear();
            }

            private static void Consolidate(List<Entry> entries)
            {
                // Entries that share a mesh instance with another entry are
                // collapsed one after another; all others in parallel.
                var shared = new HashSet<Mesh>(ReferenceComparer<Mesh>.Instance);
                // A mesh enters duplicated at its second occurrence, whether that is in another
                // entry or in the same one.
                var duplicated = new HashSet<Mesh>(ReferenceComparer<Mesh>.Instance);
                foreach (var e in entries)
                    foreach (var m in e.ShadedMeshes)
                        if (!shared.Add(m)) duplicated.Add(m);

                // Example: if entries A and B hold the same cached mesh M and C holds none of it,
                // A and B are collapsed one after the other and C in the parallel batch.
                var isolated = new List<Entry>();
                var candidates = new List<Entry>();
                foreach (var e in entries)
                    (e.ShadedMeshes.Any(duplicated.Contains) ? isolated : candidates).Add(e);
                Parallel.ForEach(candidates, MeshingOptions(), CollapseEntry);
                foreach (var e in isolated) CollapseEntry(e);
            }

            /// <summary>
            /// Leaves at most one mesh in each mesh list and moves every curve that can be drawn as
            /// straight segments into Lines.
            /// </summary>
            private static void CollapseEntry(Entry entry)
            {
                CollapseMeshes(entry.ShadedMeshes);
                CollapseMeshes(entry.NativeMeshes);

                // Straight curves and wires built from straight segments go in as ONE DrawLines batch
                // per source instead of per-segment DrawLine calls. Curved wires stay as curves.
                for (int i = entry.Curves.Count - 1; i >= 0; i--)
                {
                    // Walking backwards lets RemoveAt run without skipping a curve. Lines ends up
                    // in reverse curve order, which does not change the drawing.
                    var c = entry.Curves[i];
                    var lc = c as LineCurve;
                    if (lc != null) { entry.Lines.Add(lc.Line); entry.Curves.RemoveAt(i); continue; }
                    // A curve that is linear within 0.001 model units is replaced by its chord
                    // from start to end.
                    if (c.IsLinear(0.001)) { entry.Lines.Add(new Line(c.PointAtStart, c.PointAtEnd)); entry.Curves.RemoveAt(i); continue; }
                    Polyline pl;
                    // A polyline contributes every segment; curves that are neither kind stay in
                    // Curves and are drawn with DrawCurve.
                    if (c.TryGetPolyline(out pl))
                    {
                        for (int s = 0; s < pl.SegmentCount; s++) entry.Lines.Add(pl.SegmentAt(s));
                        entry.Curves.RemoveAt(i);
                    }
                }
            }

            // One mesh per list: concatenating per source cuts the per-view
            // draw counts while keeping entries separate per source.
            private static void CollapseMeshes(List<Mesh> meshes)
            {
                // Zero or one mesh is left alone, so a single cached mesh stays the same shared
                // object.
                if (meshes.Count <= 1) return;
                // Append copies the listed meshes into a new mesh; the originals, possibly shared
                // through the cache, are only removed from this list.
                var merged = new Mesh();
                merged.Append(meshes);
                meshes.Clear();
                meshes.Add(merged);
            }

            /// <summary>
            /// Draws each visible entry's opaque fills, wires, lines, curves and points, then the
            /// translucent fills with depth writing off. The sun overlay follows, then the text
            /// tags. Fills appear only in Shaded preview mode; other modes show wires only.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                base.PostDrawObjects(e);
                bool shaded = _mode == GH_PreviewMode.Shaded;

                // Opaque fills go FIRST so they write depth before the wires,
                // curves and points are drawn; translucent materials follow
                // once everything opaque is down, with depth writing off.
                if (!SuppressEntries)
                {
                    foreach (var entry in _entries)
                    {
                        if (entry.Hidden) continue;
                        // A transparency at or below 0.001 counts as opaque.
                        if (shaded && entry.Material.Transparency <= 0.001)
                        {
                            foreach (var mesh in entry.ShadedMeshes)
                                e.Display.DrawMeshShaded(mesh, entry.Material);
                            foreach (var mesh in entry.NativeMeshes)
                                e.Display.DrawMeshShaded(mesh, entry.Material);
                        }
                        // Native meshes get their mesh wireframe; meshes made from breps show
                        // their brep edges through Curves and Lines instead.
                        foreach (var mesh in entry.NativeMeshes) e.Display.DrawMeshWires(mesh, entry.Color);
                        if (entry.Lines.Count > 0) e.Display.DrawLines(entry.Lines, entry.Color, 1);
                        foreach (var curve in entry.Curves) e.Display.DrawCurve(curve, entry.Color, 1);
                        foreach (var p in entry.Points) e.Display.DrawPoint(p, PointStyle.RoundSimple, 3, entry.Color);
                    }
                }

                if (shaded && !SuppressEntries)
                {
                    // With depth writing off, translucent fills still test against the opaque
                    // depth but do not hide each other.
                    e.Display.EnableDepthWriting(false);
                    foreach (var entry in _entries)
                    {
                        if (entry.Hidden) continue;
                        // Fills at 0.999 or above are skipped entirely, so near-invisible
                        // materials show only their wires.
                        if (entry.Material.Transparency <= 0.001 || entry.Material.Transparency >= 0.999) continue;
                        foreach (var mesh in entry.ShadedMeshes)
                            e.Display.DrawMeshShaded(mesh, entry.Material);
                        foreach (var mesh in entry.NativeMeshes)
                            e.Display.DrawMeshShaded(mesh, entry.Material);
                    }
                    e.Display.EnableDepthWriting(true);
                }

                if (_sunPatches.Count > 0)
                {
                    var vp = e.Display.Viewport;
                    var cam = vp.CameraDirection; cam.Unitize();
                    double dist = vp.CameraLocation.DistanceTo(vp.CameraTarget);
                    if (dist < RhinoMath.SqrtEpsilon) dist = 10.0;
                    // Example: a camera 50 units from its target shifts the overlay 0.005 units
                    // toward the camera, which lets the patches pass the depth test against the
                    // coplanar glass fill. A degenerate distance falls back to 10.
                    e.Display.PushModelTransform(Transform.Translation(-cam * dist * 1e-4));
                    try
                    {
                        foreach (var m in _sunContext) e.Display.DrawMeshShaded(m, SunContextMaterial);
                        foreach (var m in _sunPatches) e.Display.DrawMeshFalseColors(m);
                    }
                    finally { e.Display.PopModelTransform(); }
                }

                if (!SuppressEntries)
                {
                    // 2D tags are drawn at size 12 in screen space; 3D tags use their own Text3d
                    // height.
                    foreach (var t in _tags2d)
                        e.Display.Draw2dText(t.Text, t.Color, t.Location, true, 12);
                    foreach (var t in _tags3d)
                        e.Display.Draw3dText(t.Text, t.Color);
                }
            }
        }

        /// <summary>
        /// Guards Install against attaching OnIdle twice.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// A rebuild is owed but could not run, because the editor was visible or no panel was
        /// open; OnIdle queues it once conditions allow.
        /// </summary>
        private static bool _snapshotDirty;
        /// <summary>
        /// Document whose solution events are subscribed; switching documents unsubscribes the old
        /// one first.
        /// </summary>
        private static GH_Document _trackedDoc;
        /// <summary>
        /// True while the sun overlay is active; any solution start turns it off.
        /// </summary>
        private static bool _sunMode;
        private static bool _sunDetailed;
        /// <summary>
        /// Set by Rebuild; OnIdle calls RebuildNow once MainDockablePanel.IsUserEngaged returns
        /// false.
        /// </summary>
        private static bool _rebuildPending;
        /// <summary>
        /// Counts as an open panel in OnIdle and OnSolutionEnd.
        /// </summary>
        internal static bool TestMode;
        /// <summary>
        /// Whether the pending rebuild may adopt cached geometry; it stays true only if every
        /// coalesced request asked for color only.
        /// </summary>
        private static bool _rebuildColorOnly;
        /// <summary>
        /// User-text key that marks Rhino objects as sun-check blockers; only the key's presence is
        /// tested, not its value.
        /// </summary>
        internal const string ContextUserTextKey = "facet:context";

        /// <summary>
        /// Only document objects whose trimmed nickname equals one of these, ignoring case, are
        /// previewed.
        /// </summary>
        private static readonly string[] PreviewComponentNames = { "Bake Preview", "FacadeGrid", "BaseCurve" };

        private static readonly PreviewConduit Conduit = new PreviewConduit();
        private static GH_PreviewMode _mode = GH_PreviewMode.Shaded; // matches GH default; corrected on first idle

        /// <summary>
        /// Last library stamp seen; a change triggers a material list sync.
        /// </summary>
        private static DateTime _ratesStamp = DateTime.MinValue;

        /// <summary>
        /// Sun sample density multiplier, read from settings and written back by SetSunDensity.
        /// </summary>
        private static int _sunDensityFactor = FacetSettings.SunDensityFactor;
        /// <summary>
        /// Time of the last visibility-only change; OnSolutionEnd skips one rebuild within 3
        /// seconds of it.
        /// </summary>
        private static DateTime _visibilityChangeUtc = DateTime.MinValue;
        /// <summary>
        /// Fingerprints from the last completed rebuild, keyed by instance Guid; a source is
        /// restored only when its new fingerprint equals the stored one.
        /// </summary>
        private static readonly Dictionary<Guid, int> _sourceFingerprints = new Dictionary<Guid, int>();

        /// <summary>
        /// Idempotent; everything else is driven from the idle handler.
        /// </summary>
        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            RhinoApp.Idle += OnIdle;
        }

        /// <summary>
        /// Each idle tick runs a pending rebuild and keeps the Grasshopper document enabled only
        /// while a panel is open. It also re-subscribes when the active document changes, syncs
        /// material lists, queues any owed rebuild and decides whether the conduit draws. Every
        /// exception is swallowed inside the handler.
        /// </summary>
        private static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                ColorOnlySolutionDetector.EnsureInstalled();
                // The queued rebuild runs before the document tracking below; a document switch in
                // the same tick queues another one.
                if (_rebuildPending && !MainDockablePanel.IsUserEngaged())
                {
                    _rebuildPending = false;
                    RebuildNow();
                }
                GH_Document doc = null;
                try { doc = Instances.ActiveDocument; } catch { }
                bool panelOpen = MainDockablePanel.IsAnyPanelOpen || TestMode;
                if (doc != null && !GhEditorWindow.IsVisible())
                {
                    try
                    {
                        // Opening a panel re-enables the document and starts a solution; closing
                        // the last panel disables it and redraws the views.
                        if (panelOpen && !doc.Enabled)
                        {
                            doc.Enabled = true;
                            doc.NewSolution(false);
                        }
                        else if (!panelOpen && doc.Enabled)
                        {
                            doc.Enabled = false;
                            RhinoDoc.ActiveDoc?.Views.Redraw();
                        }
                    }
                    catch { }
                }
                // Detection is by reference, so a different or newly null active document counts
                // as a change.
                bool docChanged = doc != _trackedDoc;
                if (docChanged)
                {
                    MainDockablePanel.MarkGhDirty();
                    if (_trackedDoc != null)
                    {
                        _trackedDoc.SolutionEnd -= OnSolutionEnd;
                        _trackedDoc.SolutionStart -= OnSolutionStart;
                    }
                    _trackedDoc = doc;
                    if (_trackedDoc != null)
                    {
                        _trackedDoc.SolutionEnd += OnSolutionEnd;
                        _trackedDoc.SolutionStart += OnSolutionStart;
                    }
                    // A document switch drops the sun overlay, the drawables and all fingerprints,
                    // so the next rebuild collects every source anew; the mesh cache may still
                    // hold their meshes.
                    _sunMode = false;
                    Conduit.Clear();
                    _sourceFingerprints.Clear();
                    // While the editor is visible or no panel is open, the rebuild is only marked
                    // as owed.
                    if (GhEditorWindow.IsVisible() || !panelOpen)
                        _snapshotDirty = true;
                    else
                    {
                        _snapshotDirty = false;
                        Rebuild(false);
                    }
                    FacetHud.OnFacadeDataChanged();
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }
                var ratesStamp = FacadeRateLibrary.LibraryStamp;
                // Material lists resync on a document switch or when the rate library stamp
                // changes.
                if (doc != null && (docChanged || ratesStamp != _ratesStamp))
                {
                    _ratesStamp = ratesStamp;
                    FacetValueListHelper.SyncMaterialLists(doc, 0);
                }
                // An owed rebuild is queued once a panel is open, the editor is hidden and the
                // user is not engaged.
                if (_snapshotDirty && panelOpen && !GhEditorWindow.IsVisible() && !MainDockablePanel.IsUserEngaged())
                {
                    _snapshotDirty = false;
                    Rebuild(false);
                }
                // A null document maps to Disabled, which keeps entries from drawing through the
                // enable test below.
                var mode = doc?.PreviewMode ?? GH_PreviewMode.Disabled;
                if (mode != _mode)
                {
                    _mode = mode;
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }
                bool editorVisible = GhEditorWindow.IsVisible();
                // Drawing needs a document and an open panel, plus either a sun overlay, or a
                // hidden editor, a preview mode other than Disabled and something to draw.
                // Example: with the editor open and a sun overlay active the conduit stays on, but
                // SuppressEntries limits it to the overlay.
                bool enable = doc != null && panelOpen &&
                              (Conduit.SunPatchCount > 0 || !editorVisible && _mode != GH_PreviewMode.Disabled && Conduit.HasGeometry);
                Conduit.SuppressEntries = editorVisible;
                if (Conduit.Enabled != enable)
                {
                    Conduit.Enabled = enable;
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }
            }
            catch { }
        }

        /// <summary>
        /// Updates hidden flags in place and records the time, so the solution that follows does
        /// not trigger a full rebuild.
        /// </summary>
        internal static void ApplyVisibilityOnlyChange(Dictionary<Guid, bool> hiddenBySource)
        {
            try
            {
                Conduit.SetSourceVisibility(hiddenBySource);
                _visibilityChangeUtc = DateTime.UtcNow;
            }
            catch { }
        }

        /// <summary>
        /// After each solution, marks the panel dirty, syncs lists and refreshes the HUD, then
        /// defers, skips or queues a rebuild.
        /// </summary>
        private static void OnSolutionEnd(object sender, GH_SolutionEventArgs e)
        {
            try
            {
                MainDockablePanel.MarkGhDirty();
                FacetValueListHelper.SyncMaterialLists(_trackedDoc, 0);
                FacetHud.OnFacadeDataChanged();
                // The solution that follows a visibility-only change needs no rebuild.
                if ((DateTime.UtcNow - _visibilityChangeUtc).TotalSeconds < 3.0)
                {
                    // The stamp is reset, so only one solution is skipped per visibility change.
                    _visibilityChangeUtc = DateTime.MinValue;
                    return;
                }
                // By operator precedence the test reads: editor visible, or no panel open and not
                // in test mode.
                if (GhEditorWindow.IsVisible() || !MainDockablePanel.IsAnyPanelOpen && !TestMode)
                {
                    _snapshotDirty = true;
                    return;
                }
                _snapshotDirty = false;
                Rebuild(false);
            }
            catch { }
        }

        /// <summary>
        /// Synchronous rebuild that bypasses the idle queue. It re-tracks the active document if
        /// that changed, rebuilds an active sun overlay and enables the conduit only if there is
        /// something to draw. With the editor visible it instead hides the preview and marks the
        /// rebuild as owed.
        /// </summary>
        internal static void RebuildForCapture()
        {
            if (GhEditorWindow.IsVisible())
            {
                _rebuildPending = false;
                _snapshotDirty = true;
                Conduit.SuppressEntries = true;
                Conduit.Enabled = false;
                return;
            }
            _rebuildPending = false;
            _snapshotDirty = false;
            var doc = Instances.ActiveDocument;
            if (doc != _trackedDoc)
            {
                if (_trackedDoc != null)
                {
                    _trackedDoc.SolutionEnd -= OnSolutionEnd;
                    _trackedDoc.SolutionStart -= OnSolutionStart;
                }
                _trackedDoc = doc;
                if (_trackedDoc != null)
                {
                    _trackedDoc.SolutionEnd += OnSolutionEnd;
                    _trackedDoc.SolutionStart += OnSolutionStart;
                }
                Conduit.Clear();
                _sourceFingerprints.Clear();
            }
            // A null document defaults to Shaded here, unlike OnIdle, which maps it to Disabled.
            _mode = doc?.PreviewMode ?? GH_PreviewMode.Shaded;
            // Forces a full rebuild with no adoption of cached entries.
            _rebuildColorOnly = false;
            RebuildNow();
            if (_sunMode) RebuildSunOverlay();
            Conduit.SuppressEntries = false;
            Conduit.Enabled = Conduit.HasGeometry;
        }

        /// <summary>
        /// Queues instead of rebuilding, so repeated calls before the idle tick coalesce into one.
        /// Color-only survives only if every request asked for it. Example: Rebuild(true) followed
        /// by Rebuild(false) leaves a full rebuild pending.
        /// </summary>
        private static void Rebuild(bool colorOnly = false)
        {
            if (_rebuildPending)
            {
                _rebuildColorOnly &= colorOnly;
                return;
            }
            _rebuildColorOnly = colorOnly;
            _rebuildPending = true;
            MainDockablePanel.SetPreviewStatus("Preparing preview meshes…");
        }

        // Identity of the source's current data: the rate library, the
        // document's preview color and every goo instance it carries.
        private static int SourceFingerprint(IGH_DocumentObject obj)
        {
            // Combines values in order as hash * 31 + x, with wrap-around int arithmetic. Goo
            // items contribute their identity hash, not their value. A solution that produces new
            // goo objects therefore changes the fingerprint even when the values are equal, while
            // the same objects keep it.
            int hash = 17;
            hash = hash * 31 + FacadeRateLibrary.LibraryStamp.GetHashCode();
            hash = hash * 31 + (_trackedDoc == null ? 0 : _trackedDoc.PreviewColour.ToArgb());
            // Components contribute their inputs and outputs, bare parameters their own data, and
            // any other object only the library stamp and preview colour.
            var comp = obj as GH_Component;
            if (comp != null)
            {
                foreach (var p in comp.Params.Input)
                    foreach (var goo in p.VolatileData.AllData(true))
                        hash = hash * 31 + RuntimeHelpers.GetHashCode(goo);
                foreach (var p in comp.Params.Output)
                    foreach (var goo in p.VolatileData.AllData(true))
                        hash = hash * 31 + RuntimeHelpers.GetHashCode(goo);
            }
            else
            {
                var param = obj as IGH_Param;
                if (param != null)
                    foreach (var goo in param.VolatileData.AllData(true))
                        hash = hash * 31 + RuntimeHelpers.GetHashCode(goo);
            }
            return hash;
        }

        /// <summary>
        /// Checks meshing quality, starts a new cache generation and detaches the previous
        /// snapshot. Each source is then restored or collected, followed by optional adoption,
        /// parallel meshing, consolidation and a cache sweep. Finally stale snapshots are disposed
        /// and the new fingerprints stored; the timings feed a debug log line, plus a console line
        /// when the run exceeds one second.
        /// </summary>
        private static void RebuildNow()
        {
            // The flag is consumed here, so it cannot carry over into the next rebuild.
            bool colorOnly = _rebuildColorOnly;
            _rebuildColorOnly = false;
            var watch = Stopwatch.StartNew();
            // The quality refresh must come before any lookup, because a changed quality empties
            // the cache before AddEntry consults it.
            PreviewConduit.RefreshQuality(_trackedDoc);
            PreviewConduit.BeginMeshCacheGeneration();
            // From here the conduit stays empty until sources are restored or re-added; an
            // exception inside the try below clears it entirely.
            var previous = Conduit.DetachAllBySource();
            var fingerprints = new Dictionary<Guid, int>();
            int reused = 0, remeshed = 0, recolored = 0;
            long collectMs = 0, meshMs = 0, mergeMs = 0;
            var doc = _trackedDoc;
            // Without a document, every detached snapshot is disposed and the preview stays empty.
            if (doc == null)
            {
                foreach (var cache in previous.Values) PreviewConduit.DisposeCache(cache);
                _sourceFingerprints.Clear();
                MainDockablePanel.SetPreviewStatus(null);
                return;
            }
            try
            {
                var previewColour = doc.PreviewColour;
                foreach (var obj in doc.Objects)
                {
                    var nick = obj.NickName?.Trim();
                    // Example: the nickname " bake preview " passes after trimming and a
                    // case-insensitive match; an object with no nickname is skipped.
                    if (string.IsNullOrEmpty(nick) || !PreviewComponentNames.Any(n => nick.Equals(n, StringComparison.OrdinalIgnoreCase))) continue;
                    var active = obj as IGH_ActiveObject;
                    // Locked objects are collected even when their preview is off, and are added
                    // with Hidden set; unlocked objects whose preview is off are skipped.
                    bool locked = active != null && active.Locked;
                    if (!locked)
                    {
                        var preview = obj as IGH_PreviewObject;
                        if (preview != null && preview.Hidden) continue;
                    }
                    int fingerprint = SourceFingerprint(obj);
                    var id = obj.InstanceGuid;
                    PreviewConduit.SourceCache cached;
                    int oldFingerprint;
                    // Reuse needs both a detached snapshot and an unchanged fingerprint; the
                    // snapshot is taken out of previous so that it is not disposed below.
                    if (previous != null && previous.TryGetValue(id, out cached) &&
                        _sourceFingerprints.TryGetValue(id, out oldFingerprint) && oldFingerprint == fingerprint)
                    {
                        Conduit.RestoreSource(cached, locked);
                        previous.Remove(id);
                        fingerprints[id] = fingerprint;
                        reused++;
                        continue;
                    }
                    fingerprints[id] = fingerprint;
                    remeshed++;

                    // Clusters get a transparency and a glass flag from the rate library, based on
                    // their Material input; other objects keep the preview colour's own alpha and
                    // are not glass.
                    double? transparency = null;
                    bool isGlass = false;
                    var cluster = obj as GH_Cluster;
                    if (cluster != null)
                    {
                        string material = ClusterMaterialName(cluster);
                        transparency = FacadeRateLibrary.TransparencyOf(material);
                        isGlass = FacadeRateLibrary.IsGlassMaterial(material);
                    }
                    // A cluster with visible Custom Preview geometry is handled entirely there,
                    // bucketed by its own materials, and skips the generic path.
                    if (cluster != null && TryAddClusterCustomPreviews(cluster, transparency, isGlass, id, locked)) continue;

                    // A cluster's "ObjectColor" input counts only when it is fed
                    // by a real colour swatch.
                    var color = previewColour;
                    // Only a colour swatch wired as the first source of ObjectColor replaces the
                    // preview colour; other sources are ignored.
                    if (cluster != null)
                    {
                        var colorInput = cluster.Params.Input.FirstOrDefault(p => p.NickName != null && p.NickName.Trim().Equals("ObjectColor", StringComparison.OrdinalIgnoreCase));
                        var swatch = colorInput?.Sources.FirstOrDefault() as GH_ColourSwatch;
                        if (swatch != null) color = swatch.SwatchColour;
                    }
                    // Example: transparency 0.6 gives alpha round(0.4 * 255) = 102, which
                    // Conduit.Add turns back into a fill transparency of 0.6.
                    if (transparency.HasValue) color = Color.FromArgb(AlphaFor(transparency.Value), color);

                    var geometry = new List<GeometryBase>();
                    bool isBakePreview = nick.Equals("Bake Preview", StringComparison.OrdinalIgnoreCase);
                    // Clusters other than Bake Preview first try their visible internal objects;
                    // Bake Preview clusters and non-clusters use their own data.
                    if (cluster == null || isBakePreview || !TryCollectClusterInternalPreview(cluster, geometry))
                    {
                        var comp = obj as GH_Component;
                        if (comp != null)
                        {
                            foreach (var p in comp.Params.Output)
                                foreach (var goo in p.VolatileData.AllData(true))
                                    MainDockablePanel.AppendGooGeometry(goo, geometry);
                            // A cluster whose outputs hold no geometry falls back to its input
                            // data.
                            if (obj is GH_Cluster && geometry.Count == 0)
                                foreach (var p in comp.Params.Input)
                                    foreach (var goo in p.VolatileData.AllData(true))
                                        MainDockablePanel.AppendGooGeometry(goo, geometry);
                        }
                        else
                        {
                            var param = obj as IGH_Param;
                            if (param != null)
                                foreach (var goo in param.VolatileData.AllData(true))
                                    MainDockablePanel.AppendGooGeometry(goo, geometry);
                        }
                    }
                    // The source's fingerprint was already recorded above, even when no geometry
                    // is added here.
                    if (geometry.Count > 0) Conduit.Add(geometry, color, id, locked, isGlass);
                }
                collectMs = watch.ElapsedMilliseconds;
                // Adoption must come before meshing, because it replaces entries whose breps are
                // still pending with already meshed ones.
                if (colorOnly) recolored = Conduit.AdoptCachedGeometry(previous);
                Conduit.MeshPendingEntriesInParallel();
                meshMs = watch.ElapsedMilliseconds - collectMs;
                Conduit.ConsolidateEntries();
                mergeMs = watch.ElapsedMilliseconds - collectMs - meshMs;
                // The sweep runs after meshing, so items created in this generation already carry
                // the current stamp.
                PreviewConduit.SweepMeshCache();
                // Snapshots not restored by fingerprint belong to deleted or changed sources; only
                // their 3D text needs releasing.
                foreach (var cache in previous.Values) PreviewConduit.DisposeCache(cache);
                // Fingerprints are replaced as a whole, so sources missing from this rebuild are
                // forgotten.
                _sourceFingerprints.Clear();
                foreach (var kv in fingerprints) _sourceFingerprints[kv.Key] = kv.Value;
            }
            catch
            {
                // On any failure the preview is emptied and all fingerprints are dropped, so the
                // next rebuild starts from scratch.
                Conduit.Clear();
                foreach (var cache in previous.Values) PreviewConduit.DisposeCache(cache);
                _sourceFingerprints.Clear();
            }
            MainDockablePanel.SetPreviewStatus(null);
            watch.Stop();
            FacetDebugLog.Log("preview", $"rebuild {watch.ElapsedMilliseconds} ms (collect {collectMs} + mesh {meshMs} + merge {mergeMs}); {remeshed} element(s) re-meshed, {reused} reused; {PreviewConduit.CacheHits} piece cache hit(s), cache holds {PreviewConduit.CacheSize} piece(s)");
            if (watch.ElapsedMilliseconds > 1000)
                RhinoApp.WriteLine($"Facet: preview meshes rebuilt in {watch.ElapsedMilliseconds} ms (collect {collectMs} + mesh {meshMs} + merge {mergeMs}; {remeshed} element(s) re-meshed, {reused} reused"
                                   + (recolored > 0 ? $", {recolored} recolored without re-meshing" : "") + ").");
            // Views are not redrawn while the editor is visible.
            if (!GhEditorWindow.IsVisible()) RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        internal static bool SunModeActive { get { return _sunMode; } }
        internal static int SunDensityFactor { get { return _sunDensityFactor; } }
        /// <summary>
        /// Values below 1 become 1; the value is persisted and an active overlay is recomputed.
        /// </summary>
        internal static void SetSunDensity(int factor)
        {
            _sunDensityFactor = Math.Max(1, factor);
            FacetSettings.SunDensityFactor = _sunDensityFactor;
            RefreshSunOverlayIfActive();
        }

        /// <summary>
        /// Any new solution turns sun mode off and clears the overlay, which stays off until it is
        /// activated again.
        /// </summary>
        private static void OnSolutionStart(object sender, GH_SolutionEventArgs e)
        {
            try
            {
                if (!_sunMode) return;
                _sunMode = false;
                Conduit.ClearSunOverlay();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
            catch { }
        }

        /// <summary>
        /// Toggle logic: the same detail level turns sun mode off, and a different level recomputes
        /// while it is on. When it is off, a latitude is required first; without one, Rhino's Sun
        /// command is started and sun mode stays off.
        /// </summary>
        internal static void ActivateSunMode(bool detailed)
        {
            if (_sunMode && _sunDetailed == detailed) // second click on the active mode turns it off
            {
                _sunMode = false;
                Conduit.ClearSunOverlay();
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return;
            }
            if (_sunMode)
            {
                // Same mode, different detail level: the overlay simply regenerates.
                _sunDetailed = detailed;
                RefreshSunOverlayIfActive();
                return;
            }
            _sunDetailed = detailed;
            double latitude;
            if (!TryGetLatitude(RhinoDoc.ActiveDoc, out latitude))
            {
                RhinoApp.WriteLine("Facet: the sun check needs a project location - turn ON the sun and pick the location in Rhino's Sun panel (opening now), then click the sun icon again.");
                RhinoApp.RunScript("_Sun", false);
                return;
            }
            _sunMode = true;
            // Pending work is cleared because RebuildNow runs right here, synchronously.
            _snapshotDirty = false; _rebuildPending = false;
            // Rebuild the snapshot BEFORE computing: the overlay intersects glass
            // against the same meshes the draw walk uses.
            RebuildNow();
            RebuildSunOverlay();
            RhinoDoc.ActiveDoc?.Views.Redraw();
            RhinoApp.WriteLine("Facet: sun exposure check ON (" + (_sunDetailed ? "detailed" : "averaged") + ", density x" + _sunDensityFactor + ", latitude " + latitude.ToString("0.#") + "°) - coloring " + Conduit.SunPatchCount + " glass mesh(es) of " + Conduit.CollectMeshes(true).Count + " in the snapshot. Warm-season sun (equinox to solstice); blue = shaded, red = as exposed as the worst-case unshaded facade at this latitude. Any script change clears the overlay; click the sun icon to re-run.");
        }

        /// <summary>
        /// Uses the sun panel's latitude when the sun is enabled, otherwise the earth anchor
        /// point's latitude when a location is set. An exception from either lookup counts as not
        /// found.
        /// </summary>
        private static bool TryGetLatitude(RhinoDoc doc, out double latitudeDeg)
        {
            latitudeDeg = 0.0;
            if (doc == null) return false;
            try { var sun = doc.Lights.Sun; if (sun != null && sun.Enabled) { latitudeDeg = sun.Latitude; return true; } } catch { }
            try { var eap = doc.EarthAnchorPoint; if (eap != null && eap.EarthLocationIsSet()) { latitudeDeg = eap.EarthBasepointLatitude; return true; } } catch { }
            return false;
        }

        // Warm-season solar tracks, sun-above-horizon weighted, with the
        // snapshot's opaque meshes and the tagged context objects as blockers.
        private static void RebuildSunOverlay()
        {
            Conduit.ClearSunOverlay();
            if (!_sunMode) return;
            var doc = RhinoDoc.ActiveDoc;
            var dirs = SunDirections(doc);
            // The direction list is empty when no latitude is available.
            if (dirs.Count == 0) return;
            double reference = ReferenceExposure(dirs);
            // A zero reference, with no usable sun sample, would make every score a division by
            // zero, so the overlay stays empty.
            if (reference < 1e-9) return;
            var glass = Conduit.CollectMeshes(true);
            if (glass.Count == 0)
            {
                RhinoApp.WriteLine("Facet: no glass found - the sun check colors elements whose Bake Preview material is a transparent glazing type (e.g. Double Glazing).");
                return;
            }
            var opaque = Conduit.CollectMeshes(false);
            // All opaque snapshot meshes and context meshes are appended into one occluder, so
            // each ray takes a single intersection call; glass meshes never block.
            Mesh occluder = null;
            foreach (var m in opaque)
            {
                if (occluder == null) occluder = new Mesh();
                occluder.Append(m);
            }
            foreach (var m in CollectContextMeshes(doc))
            {
                if (occluder == null) occluder = new Mesh();
                occluder.Append(m);
                Conduit.AddSunContext(m);
            }
            // Example: a model in millimetres gives 0.001, so face areas are scaled by 1e-6 to
            // square metres.
            double unitsToMeters = RhinoMath.UnitScale(doc?.ModelUnitSystem ?? UnitSystem.Meters, UnitSystem.Meters);
            if (unitsToMeters <= 0) unitsToMeters = 1.0;
            foreach (var mesh in glass)
            {
                // The ray start is pushed off the surface along the sun direction by 0.1% of the
                // mesh diagonal, at least 0.001; example: a diagonal of 5 gives 0.005.
                double offset = Math.Max(0.001, mesh.GetBoundingBox(false).Diagonal.Length * 0.001);
                var recolored = BuildScoredMesh(mesh, unitsToMeters, occluder, dirs, reference, offset,
                                                _sunDetailed, _sunDensityFactor);
                if (recolored != null && recolored.Faces.Count > 0) Conduit.AddSunPatch(recolored);
            }
        }
        /// <summary>
        /// Does nothing when sun mode is off; otherwise it recomputes from the current snapshot and
        /// redraws.
        /// </summary>
        internal static void RefreshSunOverlayIfActive()
        {
            if (!_sunMode) return;
            Conduit.ClearSunOverlay();
            RebuildSunOverlay();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Finds every Rhino object that carries the context key. Meshes are used as they are, and
        /// breps, extrusions and surfaces are meshed at fast render quality; objects that throw are
        /// skipped.
        /// </summary>
        private static List<Mesh> CollectContextMeshes(RhinoDoc doc)
        {
            var result = new List<Mesh>();
            if (doc == null) return result;
            foreach (var ro in doc.Objects)
            {
                try
                {
                    if (ro == null || ro.Attributes?.GetUserString(ContextUserTextKey) == null) continue;
                    var m = ro.Geometry as Mesh;
                    if (m != null) result.Add(m);
                    else
                    {
                        var b = ro.Geometry as Brep;
                        if (b != null) AppendBrepContext(b, result);
                        else
                        {
                            var e = ro.Geometry as Extrusion;
                            if (e != null) { var eb = e.ToBrep(); if (eb != null) AppendBrepContext(eb, result); }
                            else
                            {
                                var s = ro.Geometry as Surface;
                                if (s != null) { var sb = s.ToBrep(); if (sb != null) AppendBrepContext(sb, result); }
                            }
                        }
                    }
                }
                catch { }
            }
            return result;
        }

        private static void AppendBrepContext(Brep brep, List<Mesh> into)
        {
            // A null result adds nothing, and null items inside the array are skipped.
            var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
            if (meshes == null) return;
            foreach (var m in meshes) if (m != null) into.Add(m);
        }

        /// <summary>
        /// Replaces a glass mesh with a finer grid whose vertices carry exposure colors. The sample
        /// count scales with the element's area in square metres and is spread over the faces by
        /// area.
        /// </summary>
        private static Mesh BuildScoredMesh(Mesh glass, double unitsToMeters, Mesh occluder, List<SunDir> sunDirections,
            double reference, double offset, bool detailed, int densityFactor)
        {
            int faceCount = glass.Faces.Count;
            if (faceCount == 0) return null;
            if (glass.FaceNormals.Count != faceCount) glass.FaceNormals.ComputeFaceNormals();
            var faceAreas = new double[faceCount];
            double totalArea = 0.0;
            for (int f = 0; f < faceCount; f++) { faceAreas[f] = FaceArea(glass, f); totalArea += faceAreas[f]; }
            if (totalArea <= 0.0) return null;
            double elementArea = totalArea * unitsToMeters * unitsToMeters;
            // Example: 3 m² at density 1 gives round(6) = 6, raised to the minimum of 10; 500 m²
            // would give 1000 but is capped at 200.
            int targetCount = Math.Max(10, Math.Min(200 * densityFactor, (int)Math.Round(elementArea * 2.0 * densityFactor)));
            double edgeInset = (0.1 / unitsToMeters); // measure 0.1 m from the glass edge
            var result = new Mesh();
            var vertexScores = new List<double>();
            for (int f = 0; f < faceCount; f++)
            {
                // Example: a single face with a target of 10 gets subdivs 10 and g =
                // ceil(sqrt(10)) = 4, a 5 x 5 vertex grid of 16 quads.
                int subdivs = Math.Max(1, (int)Math.Round(targetCount * faceAreas[f] / totalArea));
                int g = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(subdivs))); // quad grid resolution per side (min 2, so no 1x1 cells in isolated faces)
                var meshFace = glass.Faces[f];
                var normal = (Vector3d)glass.FaceNormals[f];
                if (meshFace.IsQuad)
                    AppendScoredQuad(result, glass, meshFace, normal, g, occluder, sunDirections, reference, offset, edgeInset, vertexScores);
                else
                    AppendScoredTriangle(result, glass, meshFace, normal, g, occluder, sunDirections, reference, offset, edgeInset, vertexScores);
            }
            // Averaged mode colors every vertex with the mean score, so each glass element shows
            // one flat color.
            double panelScore = 0.0;
            if (!detailed && vertexScores.Count > 0)
            {
                foreach (var s in vertexScores) panelScore += s;
                panelScore /= vertexScores.Count;
            }
            // Colors line up with vertices because the scores were appended in the same order as
            // the vertices.
            foreach (var s in vertexScores) result.VertexColors.Add(SunRampColor(detailed ? s : panelScore));
            return result;
        }

        /// <summary>
        /// A quad is split along the A-C diagonal into triangles ABC and ACD.
        /// </summary>
        private static double FaceArea(Mesh mesh, int faceIndex)
        {
            var face = mesh.Faces[faceIndex];
            var a = (Point3d)mesh.Vertices[face.A]; var b = (Point3d)mesh.Vertices[face.B];
            var c = (Point3d)mesh.Vertices[face.C];
            double area = Vector3d.CrossProduct(b - a, c - a).Length * 0.5;
            if (face.IsQuad)
            {
                var d = (Point3d)mesh.Vertices[face.D];
                area += Vector3d.CrossProduct(c - a, d - a).Length * 0.5;
            }
            return area;
        }

        /// <summary>
        /// Sums cos(incidence) times weight over unblocked sun samples and divides by the
        /// reference. Samples more than about 87 degrees from the normal (cos &lt; 0.05) are
        /// dropped, and a ray hit at parameter 0 or more counts as shaded. The result is capped at
        /// 1.
        /// </summary>
        private static double EvaluateExposure(Point3d point, Vector3d normal, Mesh occluder,
            List<SunDir> sunDirections, double reference, double offset)
        {
            double exposure = 0.0;
            foreach (var s in sunDirections)
            {
                double cos = normal * s.Direction;
                if (cos < 0.05) continue;
                if (occluder != null && Intersection.MeshRay(occluder, new Ray3d(point + s.Direction * offset, s.Direction)) >= 0.0) continue;
                exposure += cos * s.Weight;
            }
            return Math.Min(1.0, exposure / reference);
        }

        /// <summary>
        /// Builds a (g+1) x (g+1) grid over a quad. Display vertices span the full face, but each
        /// score is sampled at a matching point pulled inwards by edgeInset, so edge vertices
        /// report exposure slightly inside the glass.
        /// </summary>
        private static void AppendScoredQuad(Mesh into, Mesh glass, MeshFace face, Vector3d normal, int g, Mesh occluder,
            List<SunDir> sunDirections, double reference, double offset, double edgeInset, List<double> scores)
        {
            var p0 = (Point3d)glass.Vertices[face.A]; var p1 = (Point3d)glass.Vertices[face.B];
            var p2 = (Point3d)glass.Vertices[face.C]; var p3 = (Point3d)glass.Vertices[face.D];
            int start = into.Vertices.Count;
            double edge1Len = ((p1 - p0).Length + (p2 - p3).Length) * 0.5;
            double edge2Len = ((p3 - p0).Length + (p2 - p1).Length) * 0.5;
            // The inset is a fraction of edge length, capped at 0.45 so the sampled range never
            // vanishes. Example: a 1000 mm edge with a 100 mm inset gives 0.1, so samples run from
            // 0.1 to 0.9 along that edge.
            double inset1 = Math.Min(0.45, edgeInset / Math.Max(edge1Len, 1e-9));
            double inset2 = Math.Min(0.45, edgeInset / Math.Max(edge2Len, 1e-9));
            for (int i = 0; i <= g; i++) // walk along the first pair of edges, g segments
            {
                double rawV = i / (double)g, v = inset1 + rawV * (1.0 - 2.0 * inset1);
                var left = p0 + (p1 - p0) * rawV; var right = p3 + (p2 - p3) * rawV;
                var anchorLeft = p0 + (p1 - p0) * v; var anchorRight = p3 + (p2 - p3) * v;
                for (int j = 0; j <= g; j++) // walk across, g segments
                {
                    double rawU = j / (double)g, u = inset2 + rawU * (1.0 - 2.0 * inset2);
                    into.Vertices.Add(left + (right - left) * rawU);
                    scores.Add(EvaluateExposure(anchorLeft + (anchorRight - anchorLeft) * u, normal, occluder, sunDirections, reference, offset));
                }
            }
            for (int i = 0; i < g; i++)
                for (int j = 0; j < g; j++)
                {
                    // Row-major index: vertex (i, j) is start + i*(g+1) + j, and each cell links
                    // (i,j), (i+1,j), (i+1,j+1) and (i,j+1).
                    int a = start + i * (g + 1) + j;
                    into.Faces.AddFace(a, a + (g + 1), a + (g + 1) + 1, a + 1);
                }
        }

        /// <summary>
        /// Triangular grid in barycentric steps, where row i holds g-i+1 vertices. Example: g = 2
        /// gives 3+2+1 = 6 vertices and 4 triangles.
        /// </summary>
        private static void AppendScoredTriangle(Mesh into, Mesh glass, MeshFace face, Vector3d normal, int g, Mesh occluder,
            List<SunDir> sunDirections, double reference, double offset, double edgeInset, List<double> scores)
        {
            var p0 = (Point3d)glass.Vertices[face.A]; var p1 = (Point3d)glass.Vertices[face.B]; var p2 = (Point3d)glass.Vertices[face.C];
            int start = into.Vertices.Count;
            double edgeLen = ((p1 - p0).Length + (p2 - p1).Length + (p0 - p2).Length) / 3.0;
            // The 0.3 cap keeps the inset sample points inside the triangle: where rawA + rawB =
            // 1, a + b = 1 - inset.
            double inset = Math.Min(0.3, edgeInset / Math.Max(edgeLen, 1e-9));
            var rowStarts = new int[g + 1];
            int idx = 0;
            for (int i = 0; i <= g; i++)
            {
                rowStarts[i] = idx;
                for (int j = 0; j <= g - i; j++)
                {
                    double rawA = i / (double)g, a = inset + rawA * (1.0 - 3.0 * inset);
                    double rawB = j / (double)g, b = inset + rawB * (1.0 - 3.0 * inset);
                    into.Vertices.Add(p0 + (p1 - p0) * rawA + (p2 - p0) * rawB);
                    scores.Add(EvaluateExposure(p0 + (p1 - p0) * a + (p2 - p0) * b, normal, occluder, sunDirections, reference, offset));
                    idx++;
                }
            }
            for (int i = 0; i < g; i++)
                for (int j = 0; j < g - i; j++)
                {
                    int a = start + rowStarts[i] + j, b = start + rowStarts[i + 1] + j;
                    into.Faces.AddFace(a, a + 1, b);
                    // The second triangle of a cell is added only where the next row still has a
                    // vertex to the right.
                    if (j < g - i - 1) into.Faces.AddFace(a + 1, b + 1, b);
                }
        }

        /// <summary>
        /// Unit direction toward the sun and the weight of that sample.
        /// </summary>
        private struct SunDir { public Vector3d Direction; public double Weight; }

        // Equinox, and half/full declination toward the project's hemisphere
        // (capped at the solstice declination): only the warm half of the
        // year is sampled.
        private static List<SunDir> SunDirections(RhinoDoc doc)
        {
            var result = new List<SunDir>();
            double lat;
            if (!TryGetLatitude(doc, out lat)) return result;
            double latRad = RhinoMath.ToRadians(lat);
            // Example: latitude 52 gives arcs at 0, 11.72 and 23.44 degrees, and latitude -10
            // gives 0, -5 and -10. Within 0.5 degrees of the equator only the equinox arc is used.
            double declination = Math.Max(-23.44, Math.Min(23.44, lat)); // never track beyond the solstice declination
            var decls = new List<double> { 0.0 };
            if (Math.Abs(declination) > 0.5) { decls.Add(declination * 0.5); decls.Add(declination); }
            foreach (double dec in decls)
                AddSunArc(result, latRad, RhinoMath.ToRadians(dec));
            return result;
        }

        // Hour angles -75..75 degrees in 15 degree steps; sun positions below
        // 8 degrees altitude are skipped, the rest weighted by sqrt(sin(altitude)).
        private static void AddSunArc(List<SunDir> into, double lat, double declination)
        {
            // World frame: +Z is vertical, and the horizontal part is an azimuth measured from +Y
            // toward +X.
            var up = Vector3d.YAxis; var horizHat = Vector3d.XAxis; var normH = Vector3d.ZAxis;
            // Eleven hour angles per arc, before the altitude filter.
            for (double h = -75; h <= 75; h += 15)
            {
                double hourAngle = RhinoMath.ToRadians(h);
                // Solar altitude from latitude, declination and hour angle, clamped before Asin
                // against rounding just outside [-1, 1].
                double sinAlt = Math.Sin(lat) * Math.Sin(declination) + Math.Cos(lat) * Math.Cos(declination) * Math.Cos(hourAngle);
                double alt = Math.Asin(Math.Max(-1.0, Math.Min(1.0, sinAlt)));
                if (alt < RhinoMath.ToRadians(8)) continue;
                Vector3d dir;
                double cosA = Math.Cos(alt) * Math.Cos(lat);
                // At the zenith or at a polar latitude the azimuth is undefined, so the sun is
                // taken as straight up.
                if (Math.Abs(cosA) < 1e-6 || Math.Cos(alt) < 1e-6) dir = normH;
                else
                {
                    double walpha = Math.Acos(Math.Max(-1.0, Math.Min(1.0, (Math.Sin(declination) - sinAlt * Math.Sin(lat)) / cosA)));
                    // Acos yields 0 to π, so afternoon hour angles are mirrored to the other side.
                    if (hourAngle > 0) walpha = 2.0 * Math.PI - walpha;
                    dir = horizHat * (Math.Sin(walpha) * Math.Cos(alt)) + up * (Math.Cos(walpha) * Math.Cos(alt)) + normH * sinAlt;
                    dir.Unitize();
                }
                // Example: latitude 0, declination 0 and hour angle 0 put the sun at the zenith,
                // with direction +Z and weight 1.
                into.Add(new SunDir { Direction = dir, Weight = Math.Sqrt(Math.Max(0.0, sinAlt)) });
            }
        }

        // The best unobstructed exposure any vertical facade orientation gets
        // from the sampled sun track; scores are relative to it.
        private static double ReferenceExposure(List<SunDir> sunDirections)
        {
            // Tries 72 horizontal facing directions in 5-degree steps, using the same +Y-toward-+X
            // azimuth as the sun directions.
            double best = 0.0;
            for (int a = 0; a < 360; a += 5)
            {
                double az = RhinoMath.ToRadians(a);
                var facing = new Vector3d(Math.Sin(az), Math.Cos(az), 0.0);
                double raw = 0.0;
                foreach (var s in sunDirections)
                {
                    double c = facing * s.Direction;
                    if (c > 0) raw += c * s.Weight;
                }
                if (raw > best) best = raw;
            }
            return best;
        }

        /// <summary>
        /// Example: 0 gives (70,130,255), 0.5 gives (255,220,40) and 1 gives (230,40,30); 0.25
        /// gives (162,175,147) after truncation.
        /// </summary>
        private static Color SunRampColor(double score) // blue -> yellow -> red
        {
            score = Math.Max(0.0, Math.Min(1.0, score));
            int r, g, b;
            if (score < 0.5) { double u = score * 2.0; r = (int)(70 + u * (255 - 70)); g = (int)(130 + u * (220 - 130)); b = (int)(255 + u * (40 - 255)); }
            else { double u = (score - 0.5) * 2.0; r = (int)(255 + u * (230 - 255)); g = (int)(220 + u * (40 - 220)); b = (int)(40 + u * (30 - 40)); }
            return Color.FromArgb(r, g, b);
        }


        /// <summary>
        /// Returns the first non-blank string in the Material input's data, trimmed; null when
        /// there is no such input or string, or on any exception.
        /// </summary>
        internal static string ClusterMaterialName(GH_Cluster cluster)
        {
            try
            {
                var input = cluster.Params.Input.FirstOrDefault(p => p.NickName != null && p.NickName.Trim().Equals("Material", StringComparison.OrdinalIgnoreCase)) as IGH_Param;
                if (input == null) return null;
                foreach (var goo in input.VolatileData.AllData(true))
                {
                    var s = goo?.ScriptVariable() as string;
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Transparency 0 to 1 maps to alpha 255 to 0, clamped to the byte range.
        /// </summary>
        private static int AlphaFor(double transparency)
        {
            return Math.Max(0, Math.Min(255, (int)Math.Round((1.0 - transparency) * 255.0)));
        }

        /// <summary>
        /// Gathers the non-material input data of visible Custom Preview components inside a
        /// cluster; returns true only when at least one geometry was appended.
        /// </summary>
        internal static bool CollectClusterCustomPreviewGeometry(GH_Cluster cluster, List<GeometryBase> into)
        {
            try
            {
                var doc = cluster.Document(""); if (doc == null) return false;
                int before = into.Count;
                foreach (var obj in doc.Objects)
                {
                    var comp = obj as GH_Component;
                    if (comp == null) continue;
                    if (comp is IGH_PreviewObject hp && hp.Hidden) continue;
                    if (!comp.Name.Equals("Custom Preview", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var p in comp.Params.Input)
                        foreach (var goo in p.VolatileData.AllData(true))
                            if (!(goo is GH_Material))
                                MainDockablePanel.AppendGooGeometry(goo, into);
                }
                return into.Count > before;
            }
            catch { return false; }
        }

        /// <summary>
        /// Gathers the output data of visible, unlocked components and the data of visible,
        /// unlocked parameters inside the cluster, skipping its input and output hooks. Returns
        /// false only when the inner document is missing or an exception occurs.
        /// </summary>
        private static bool TryCollectClusterInternalPreview(GH_Cluster cluster, List<GeometryBase> into)
        {
            try
            {
                var doc = cluster.Document(""); if (doc == null) return false;
                foreach (var obj in doc.Objects)
                {
                    if (obj is GH_ClusterInputHook || obj is GH_ClusterOutputHook) continue;
                    if (obj is IGH_PreviewObject hidden && hidden.Hidden) continue;
                    if (obj is IGH_ActiveObject locked && locked.Locked) continue;
                    if (obj is GH_Component comp)
                    {
                        foreach (var p in comp.Params.Output)
                            foreach (var goo in p.VolatileData.AllData(true))
                                MainDockablePanel.AppendGooGeometry(goo, into);
                        continue;
                    }
                    var pp = obj as IGH_Param;
                    if (pp != null)
                        foreach (var goo in pp.VolatileData.AllData(true))
                            MainDockablePanel.AppendGooGeometry(goo, into);
                }
                return true;
            }
            catch { return false; }
        }

        // Draws a cluster's visible internal Custom Preview components with
        // their own materials (bucketed per material) and collects its Text
        // Tags. Returns true when any preview geometry was added.
        private static bool TryAddClusterCustomPreviews(GH_Cluster cluster, double? transparencyOverride, bool isGlass, Guid sourceId, bool sourceHidden)
        {
            try
            {
                var doc = cluster.Document(""); if (doc == null) return false;
                bool any = false;
                foreach (var obj in doc.Objects)
                {
                    var comp = obj as GH_Component;
                    if (comp == null) continue;
                    if (comp is IGH_PreviewObject hp && hp.Hidden) continue;
                    // Text tags are collected as a side effect and do not make the method return
                    // true, so a cluster with only tags also goes through the generic path.
                    if (comp.Name.Equals("Text Tag", StringComparison.OrdinalIgnoreCase) || comp.Name.Equals("Text Tag 3D", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!sourceHidden) CollectTextTags(comp, sourceId);
                        continue;
                    }
                    if (!comp.Name.Equals("Custom Preview", StringComparison.OrdinalIgnoreCase)) continue;
                    // One material lane per branch of the first input that carries
                    // materials; geometry is matched to them by branch and item
                    // position, the last lane/item repeating for the rest.
                    var materialBranches = new List<List<DisplayMaterial>>();
                    DisplayMaterial MaterialFor(int branchIndex, int itemIndex)
                    {
                        // Without material lanes the default preview colour is used. Example: with
                        // lanes [m1] and [m2, m3], item 5 of branch 3 gets m3.
                        if (materialBranches.Count == 0) return null;
                        var b = materialBranches[Math.Min(branchIndex, materialBranches.Count - 1)];
                        return b[Math.Min(itemIndex, b.Count - 1)];
                    }
                    foreach (var p in comp.Params.Input)
                    {
                        var tree = p.VolatileData;
                        bool hasMat = false;
                        // Only the first non-null item decides whether an input carries materials.
                        foreach (var goo in tree.AllData(true)) { if (goo is GH_Material) { hasMat = true; break; } if (goo != null) break; }
                        if (!hasMat) continue;
                        foreach (var path in tree.Paths)
                        {
                            var lane = new List<DisplayMaterial>();
                            foreach (var mp in tree.get_Branch(path))
                            {
                                var gm = mp as GH_Material; if (gm == null) continue;
                                if (gm.Value != null) lane.Add(gm.Value);
                            }
                            if (lane.Count > 0) materialBranches.Add(lane);
                        }
                        // Only the first input that carries materials is read.
                        break;
                    }
                    var books = new Dictionary<string, KeyValuePair<DisplayMaterial, List<GeometryBase>>>();
                    foreach (var p in comp.Params.Input)
                    {
                        var tree = p.VolatileData; bool hasMat = false, hasGeo = false;
                        // Geometry inputs are those whose first non-null item is not a material;
                        // inputs with no non-null item are skipped.
                        foreach (var goo in tree.AllData(true)) { if (goo is GH_Material) { hasMat = true; break; } if (goo != null) { hasGeo = true; break; } }
                        if (hasMat || !hasGeo) continue;
                        // branchIndex counts paths in order, to line up with the lanes built from
                        // the material input.
                        int branchIndex = 0;
                        foreach (var path in tree.Paths)
                        {
                            IList branch = tree.get_Branch(path);
                            for (int i = 0; i < branch.Count; i++)
                            {
                                var gg = new List<GeometryBase>();
                                if (branch[i] is IGH_Goo goo) MainDockablePanel.AppendGooGeometry(goo, gg);
                                if (gg.Count == 0) continue;
                                var mat = MaterialFor(branchIndex, i);
                                // Bucket key is the diffuse ARGB plus the transparency to four
                                // decimals, or "-" without a material; each bucket becomes one
                                // conduit entry.
                                var k = mat != null ? mat.Diffuse.ToArgb() + "|" + mat.Transparency.ToString("0.####") : "-";
                                KeyValuePair<DisplayMaterial, List<GeometryBase>> b;
                                if (!books.TryGetValue(k, out b)) books[k] = b = new KeyValuePair<DisplayMaterial, List<GeometryBase>>(mat, new List<GeometryBase>());
                                b.Value.AddRange(gg);
                            }
                            branchIndex++;
                        }
                    }
                    foreach (var kv in books.Values)
                    {
                        var useMat = kv.Key;
                        if (useMat != null)
                        {
                            // A cluster transparency from the rate library replaces the material's
                            // own transparency and keeps its diffuse color.
                            if (transparencyOverride.HasValue) useMat = new DisplayMaterial(useMat.Diffuse, transparencyOverride.Value);
                            Conduit.Add(kv.Value, useMat, sourceId, sourceHidden, isGlass);
                        }
                        else
                        {
                            var col = _trackedDoc?.PreviewColour ?? Color.Gray;
                            if (transparencyOverride.HasValue) col = Color.FromArgb(AlphaFor(transparencyOverride.Value), col);
                            Conduit.Add(kv.Value, col, sourceId, sourceHidden, isGlass);
                        }
                        any = true;
                    }
                }
                return any;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the Location, Text, Size and Colour/Color inputs by parameter name into flat
        /// lists; item i uses index i, or the last item of a shorter list. Example: three locations
        /// and one text give three tags with the same text.
        /// </summary>
        private static void CollectTextTags(GH_Component comp, Guid sourceId)
        {
            bool is3dTag = comp.Name.Equals("Text Tag 3D", StringComparison.OrdinalIgnoreCase);
            var locs = new List<object>(); var texts = new List<string>(); var sizes = new List<double>(); var colors = new List<Color>();
            foreach (var p in comp.Params.Input)
            {
                string pn = p.Name;
                foreach (var goo in p.VolatileData.AllData(true))
                {
                    var v = goo?.ScriptVariable(); if (v == null) continue;
                    if (pn.Equals("Location", StringComparison.OrdinalIgnoreCase)) locs.Add(v);
                    else if (pn.Equals("Text", StringComparison.OrdinalIgnoreCase)) texts.Add(v.ToString());
                    else if (pn.Equals("Size", StringComparison.OrdinalIgnoreCase)) { if (v is double dv) sizes.Add(dv); else if (v is int iv) sizes.Add(iv); }
                    else if (pn.StartsWith("Colour", StringComparison.OrdinalIgnoreCase) || pn.StartsWith("Color", StringComparison.OrdinalIgnoreCase)) { if (v is Color cv) colors.Add(cv); }
                }
            }
            int n = Math.Max(locs.Count, texts.Count);
            for (int i = 0; i < n; i++)
            {
                var l = locs.Count > 0 ? locs[Math.Min(i, locs.Count - 1)] : null;
                var t = texts.Count > 0 ? texts[Math.Min(i, texts.Count - 1)] : null;
                // Items without a location or with an empty text are skipped.
                if (l == null || string.IsNullOrEmpty(t)) continue;
                var c = colors.Count > 0 ? colors[Math.Min(i, colors.Count - 1)] : Color.Black;
                Plane plane; Point3d pt;
                // A point becomes a plane with a +Z normal; other location types are skipped.
                if (l is Plane pl) { plane = pl; pt = pl.Origin; }
                else if (l is Point3d p3) { plane = new Plane(p3, Vector3d.ZAxis); pt = p3; }
                else continue;
                if (is3dTag)
                {
                    // The height defaults to 1.0 model unit and the colour to black.
                    double size = sizes.Count > 0 ? sizes[Math.Min(i, sizes.Count - 1)] : 1.0;
                    Conduit.AddTag3d(t, plane, size, c, sourceId);
                }
                else Conduit.AddTag2d(t, pt, c, sourceId);
            }
        }
    }
}
