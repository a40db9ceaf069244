using System;
using System.Collections.Generic;
using Facet.Solar.Geometry;
using Rhino.Geometry;

namespace RhinoPropertySync.Solar;

/// <summary>
/// Tessellation, triangle-soup and colouring utilities for the analysis bridge.
/// </summary>
internal static class SolarMeshUtil
{
    /// <summary>Max grid segments per surface edge. Guards analysis time and memory if the grid is
    /// made very tiny; hitting it means the surface gets fewer sensors than "grid size" would imply.</summary>
    private const int MaxGridPerEdge = 300;

    /// <summary>Meshing settings for glass: a fixed edge length around the requested grid pitch, so
    /// surfaces of any size tessellate to a consistent triangle size.</summary>
    public static MeshingParameters GlassParams(double edgeModel) => new MeshingParameters(0.0)
    {
        GridMinCount = 1, GridMaxCount = 0, GridAmplification = 0.0, GridAngle = 0.0, GridAspectRatio = 0.0,
        RefineGrid = true, SimplePlanes = false, JaggedSeams = false,
        MinimumEdgeLength = Math.Max(1e-6, edgeModel * 0.9),
        MaximumEdgeLength = edgeModel * 1.1,
    };

    /// <summary>Meshes for one glass input, tessellated uniformly to <paramref name="gridSizeModel"/> so
    /// the sensor pitch is controllable regardless of how the surface was built. Each Brep face is meshed
    /// separately; meshes pass through unchanged.</summary>
    public static IEnumerable<Mesh> UniformMeshes(GeometryBase g, double gridSizeModel)
    {
        switch (g)
        {
            case Mesh m: yield return m; yield break;
            case Brep b:
                {
                    foreach (var f in b.Faces)
                    {
                        // Trimmed faces skip the UV grid, because the grid covers the full
                        // untrimmed domain and would sample outside the trims.
                        var grid = f.IsSurface ? UvGrid(f.UnderlyingSurface(), gridSizeModel) : null;
                        if (grid != null) { if (f.OrientationIsReversed) grid.Flip(true, true, true); yield return grid; continue; }
                        // Trimmed faces are meshed alone with edge lengths near the grid pitch,
                        // which gives a looser size than the grid.
                        var ms = Mesh.CreateFromBrep(f.DuplicateFace(false), GlassParams(gridSizeModel));
                        if (ms != null) foreach (var x in ms) if (x != null) yield return x;
                    }
                    yield break;
                }
            // Extrusions are routed through the Brep path so their faces are handled the same way.
            case Extrusion e: foreach (var x in UniformMeshes(e.ToBrep(), gridSizeModel)) yield return x; yield break;
            case Surface s:
                { var um = UvGrid(s, gridSizeModel); if (um != null) { yield return um; yield break; }
                  var ms = Mesh.CreateFromBrep(s.ToBrep(), GlassParams(gridSizeModel));
                  if (ms != null) foreach (var x in ms) if (x != null) yield return x; yield break; }
        }
    }

    // ------------------------------------------------------------------
    // Uniform glass tessellation.
    // ------------------------------------------------------------------

    /// <summary>A quad grid over the surface's parameter domain with roughly <paramref name="gridSize"/>
    /// spacing (at least one cell and at most <see cref="MaxGridPerEdge"/> cells per edge); vertex normals
    /// come from <c>Surface.NormalAt</c>, so curved and planar windows alike are covered. Returns null
    /// when the surface has no usable size.</summary>
    private static Mesh? UvGrid(Surface? s, double gridSize)
    {
        if (s == null || gridSize <= 0) return null;
        if (!s.GetSurfaceSize(out double w, out double h) || w <= 1e-9 || h <= 1e-9) return null;
        // Cells per edge are rounded from the surface size and clamped to 1..300. A 2.4 m edge
        // with a 0.5 m grid gives 5 cells.
        int n = Math.Min(MaxGridPerEdge, Math.Max(1, (int)Math.Round(w / gridSize)));
        int m = Math.Min(MaxGridPerEdge, Math.Max(1, (int)Math.Round(h / gridSize)));
        var dU = s.Domain(0); var dV = s.Domain(1);
        var mesh = new Mesh(); int i;
        for (i = 0; i <= m; i++) { for (int j = 0; j <= n; j++)
        {
            // Sampling is uniform in parameter space, so cells are only roughly equal in size on
            // unevenly parameterised surfaces.
            double u = dU.ParameterAt((double)j / n); double v = dV.ParameterAt((double)i / m);
            mesh.Vertices.Add(s.PointAt(u, v)); var nn = s.NormalAt(u, v);
            // Invalid normals become zero vectors so the normal count stays equal to the vertex
            // count.
            mesh.Normals.Add(nn.IsValid ? (Vector3f)nn : Vector3f.Zero);
        }}
        int cols = n + 1;
        for (i = 0; i < m; i++) { for (int j = 0; j < n; j++)
        {
            // The vertex layout is row-major with n + 1 vertices per row. Each quad's corners go
            // right, then up, then back.
            int c = (i * cols) + j; mesh.Faces.AddFace(c, c + 1, c + 1 + cols, c + cols);
        }}
        return mesh;
    }

    // ------------------------------------------------------------------
    // Shared (any input type) tessellation utilities.
    // ------------------------------------------------------------------

    /// <summary>Tessellates one input with the given meshing parameters; meshes pass through unchanged.</summary>
    public static IEnumerable<Mesh> ToMeshes(GeometryBase g, MeshingParameters mp)
    {
        switch (g)
        {
            case Mesh m: yield return m; yield break;
            case Brep b: { var ms = Mesh.CreateFromBrep(b, mp); if (ms != null) foreach (var x in ms) if (x != null) yield return x; yield break; }
            case Extrusion e:
                {
                    var br = e.ToBrep();
                    if (br != null) { var ms = Mesh.CreateFromBrep(br, mp); if (ms != null) foreach (var x in ms) if (x != null) yield return x; }
                    yield break;
                }
            case Surface s:
                {
                    var br = s.ToBrep();
                    if (br != null) { var ms = Mesh.CreateFromBrep(br, mp); if (ms != null) foreach (var x in ms) if (x != null) yield return x; }
                    yield break;
                }
        }
    }

    public static TriangleSoup MeshToSoup(Mesh mesh, double scale)
    {
        var b = new TriangleSoup.Builder();
        AppendToSoup(b, mesh, scale);
        return b.Build();
    }

    public static void AppendToSoup(TriangleSoup.Builder builder, Mesh mesh, double scale)
    {
        if (mesh == null || mesh.Vertices.Count == 0) return;
        var map = new int[mesh.Vertices.Count];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var p = mesh.Vertices[i];
            map[i] = builder.AddVertex(new Facet.Solar.Vec3(p.X * scale, p.Y * scale, p.Z * scale));
        }
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            var f = mesh.Faces[i];
            builder.AddTriangle(map[f.A], map[f.B], map[f.C]);
            if (f.IsQuad) builder.AddTriangle(map[f.A], map[f.C], map[f.D]);
        }
    }

    /// <summary>Sum of vertex normals (face normals when vertex normals are missing), normalised;
    /// +Z when the sum is degenerate.</summary>
    public static Facet.Solar.Vec3 OutwardNormal(Mesh mesh)
    {
        var sum = Facet.Solar.Vec3.Zero;
        if (mesh.Normals.Count == mesh.Vertices.Count && mesh.Normals.Count > 0)
            for (int i = 0; i < mesh.Normals.Count; i++) { var n = mesh.Normals[i]; sum += new Facet.Solar.Vec3(n.X, n.Y, n.Z); }
        else
        {
            mesh.FaceNormals.ComputeFaceNormals();
            for (int i = 0; i < mesh.FaceNormals.Count; i++) { var n = mesh.FaceNormals[i]; sum += new Facet.Solar.Vec3(n.X, n.Y, n.Z); }
        }
        return sum.LengthSquared > 1e-18 ? sum.Normalized() : Facet.Solar.Vec3.UnitZ;
    }

    /// <summary>A vertex-coloured copy of a display mesh (sensor k of this mesh is <c>sensorStart + k</c>,
    /// one per triangle, two per quad). Each face takes its own sensor value when <paramref name="local"/>,
    /// otherwise the surface mean; each vertex takes the mean of its incident faces, mapped through
    /// <see cref="SolarColorRamp"/> between <paramref name="min"/> and <paramref name="max"/>.</summary>
    public static Mesh ColorSurfaceMesh(Mesh display, double[] perSensor, int sensorStart, double surfaceMean, bool local, double min, double max)
    {
        // The span floor stops a flat range from dividing by zero; every value then lands at one
        // end of the ramp.
        double span = max - min > 1e-9 ? max - min : 1e-9;
        var m = new Mesh();
        int nv = display.Vertices.Count;
        var sum = new double[nv];
        var cnt = new int[nv];
        // The sensor index must follow the same face order and quad split as AppendToSoup, or
        // colours shift between faces.
        int k = sensorStart;
        for (int i = 0; i < display.Faces.Count; i++)
        {
            var f = display.Faces[i];
            double v = local ? perSensor[k] : surfaceMean; k++;
            sum[f.A] += v; cnt[f.A]++; sum[f.B] += v; cnt[f.B]++; sum[f.C] += v; cnt[f.C]++;
            if (f.IsQuad)
            {
                double w = local ? perSensor[k] : surfaceMean; k++;
                sum[f.A] += w; cnt[f.A]++; sum[f.C] += w; cnt[f.C]++; sum[f.D] += w; cnt[f.D]++;
            }
        }
        for (int v = 0; v < nv; v++)
        {
            // A vertex with no incident faces takes the surface mean.
            double value = cnt[v] > 0 ? sum[v] / cnt[v] : surfaceMean;
            m.Vertices.Add(display.Vertices[v]);
            m.VertexColors.Add(SolarColorRamp.At((value - min) / span));
        }
        for (int i = 0; i < display.Faces.Count; i++)
        {
            var f = display.Faces[i];
            // Face indices are copied unchanged, so vertex order must match the display mesh,
            // which the loop above ensures.
            if (f.IsQuad) m.Faces.AddFace(f.A, f.B, f.C, f.D); else m.Faces.AddFace(f.A, f.B, f.C);
        }
        m.Normals.ComputeNormals();
        return m;
    }
}
