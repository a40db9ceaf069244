using System;
using System.Collections.Generic;
using System.Globalization;
using Facet.Solar;
using Facet.Solar.Analysis;
using Facet.Solar.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoPropertySync.Solar;

/// <summary>
/// Rhino + Grasshopper geometry into the analysis scene. GLASS arrives via each
/// <see cref="SolarSourceComponent"/>'s first input (analyzed at exactly the wired geometry);
/// CONTEXT arrives via its second input. A <c>Bake Preview</c> cluster's preview geometry always
/// casts shadows and, when its material is glass, is analyzed when no Solar Source supplies glass.
/// Both components are read directly off the GH canvas.
/// </summary>
internal static class SolarGeometryBridge
{
    public static SolarScene BuildScene(GH_Document? ghDoc, RhinoDoc? rhinoDoc, double gridSizeMeters, IList<AnalysisWarning> warnings)
    {
        var scene = new SolarScene();
        // This factor converts model units to metres, for example 0.001 for millimetres. With no
        // Rhino document, coordinates are taken as metres.
        double u2m = RhinoMath.UnitScale(rhinoDoc?.ModelUnitSystem ?? UnitSystem.Meters, UnitSystem.Meters);
        // A zero factor would later divide the grid size by zero, so fall back to 1.
        if (u2m <= 0) u2m = 1.0;
        scene.UnitsToMeters = u2m;

        if (ghDoc == null)
        {
            warnings.Add(new AnalysisWarning("scene.no-document", "No active Grasshopper document to read the facade from."));
            return scene;
        }

        // The grid is given in metres but tessellation runs in model units. For example, 0.5 m in
        // a millimetre model becomes 500.
        double gridModel = gridSizeMeters / u2m;
        var mp = MeshingParameters.FastRenderMesh;
        var soupBuilder = new TriangleSoup.Builder();

        var rawPanes = new List<RawPane>();
        int meshGlassInputs = 0, surfaceGlassInputs = 0;

        // 1) Every unlocked Solar Source on the canvas: its first input is glass to analyze, its
        //    second input is context geometry that casts shadows.
        var glassInputs = new List<GeometryBase>();
        var contextInputs = new List<GeometryBase>();
        foreach (IGH_DocumentObject obj in ghDoc.Objects)
        {
            // Locked sources are skipped entirely, contributing neither glass nor context.
            if (obj is not SolarSourceComponent src || src.Locked) continue;
            CollectSource(src, glassInputs, contextInputs);
        }

        // 2) Every unlocked cluster nicknamed "Bake Preview": its preview geometry joins the
        //    occluders, and a glass-material bake is also a glazing candidate.
        var novelGlassRegions = new List<GeometryBase>();
        foreach (IGH_DocumentObject obj in ghDoc.Objects)
        {
            if (obj is not GH_Cluster bake || bake.Locked) continue;
            string nick = bake.NickName?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(nick) || !nick.Equals("Bake Preview", StringComparison.OrdinalIgnoreCase))
                continue;

            var bakeGeom = new List<GeometryBase>();
            // Custom preview geometry is preferred. The cluster's input data is used only when
            // none can be collected.
            if (!FacetPreview.CollectClusterCustomPreviewGeometry(bake, bakeGeom))
            {
                foreach (var bIn in bake.Params.Input)
                    foreach (IGH_Goo goo in bIn.VolatileData.AllData(true)) MainDockablePanel.AppendGooGeometry(goo, bakeGeom);
            }
            // An empty bake adds nothing to the occluders and cannot be a glazing candidate.
            if (bakeGeom.Count == 0) continue;

            foreach (GeometryBase g in bakeGeom)
                foreach (Mesh m in ToMeshes(g, mp)) AppendToSoup(soupBuilder, m, u2m);

            // A glass bake is analyzed when no Solar Source supplies glass; Solar Sources nested
            // inside it contribute their glass and context as well.
            if (FacadeRateLibrary.IsGlassMaterial(FacetPreview.ClusterMaterialName(bake)))
            {
                novelGlassRegions.AddRange(bakeGeom);
                // Nested sources are collected only for glass-material bakes. They feed the same
                // lists, so their glass suppresses bake analysis.
                CollectSourcesInside(bake.Document(""), glassInputs, contextInputs, 0);
            }
        }

        // Also pick up building geometry tagged as context directly in the Rhino document.
        if (rhinoDoc != null)
        {
            foreach (RhinoObject ro in rhinoDoc.Objects)
            {
                // Only the presence of the user string matters; its value is never read.
                if (ro == null || ro.Attributes?.GetUserString("facet:context") == null) continue;
                foreach (Mesh m in ToMeshes(ro.Geometry, mp)) AppendToSoup(soupBuilder, m, u2m);
            }
        }

        // 3) Context always occludes; Solar Source glass (when any) is analyzed and occludes too,
        //    otherwise the glass bakes are analyzed.
        foreach (GeometryBase g in contextInputs) foreach (Mesh m in ToMeshes(g, mp)) AppendToSoup(soupBuilder, m, u2m);

        // Solar Source glass takes precedence. When any exists, glass bakes are never analysed,
        // though they still occlude.
        bool analyzeFromSources = glassInputs.Count > 0;
        var glazingList = analyzeFromSources ? glassInputs : novelGlassRegions;
        if (analyzeFromSources)
            foreach (GeometryBase g in glassInputs) foreach (Mesh m in ToMeshes(g, mp)) AppendToSoup(soupBuilder, m, u2m);

        foreach (GeometryBase g in glazingList)
        {
            // Anything that is not a Mesh counts as a surface input, including types that
            // UniformMeshes ignores.
            if (g is Mesh) meshGlassInputs++; else surfaceGlassInputs++;
            foreach (Mesh um in SolarMeshUtil.UniformMeshes(g, gridModel))
            {
                if (um == null) continue;
                // The mesh is duplicated so Compact and the split do not modify geometry owned by
                // the canvas.
                var disjointMesh = um.DuplicateMesh();
                disjointMesh.Compact();
                if (disjointMesh.Faces.Count == 0) continue;
                // One pane is produced per face-connected piece, so a host surface with several
                // windows yields several analysis surfaces.
                foreach (var pane in SplitPanes(disjointMesh))
                {
                    pane.Compact();
                    if (pane.Faces.Count == 0) continue;
                    var raw = new RawPane { Mesh = pane };
                    Stats(pane, out raw.Normal, out raw.Centroid, out raw.Area);
                    // Outward is the averaged mesh normal as it stands; no orientation check is
                    // made here.
                    raw.Outward = raw.Normal;
                    rawPanes.Add(raw);
                }
            }
        }

        scene.Occluders = soupBuilder.Build();
        // The occluder mesh is converted back to model units so it can be displayed over the
        // model.
        scene.OccluderMesh = SoupToRhinoMesh(scene.Occluders, u2m);

        int gn = 0;
        foreach (var rp in rawPanes)
        {
                // Surfaces, display meshes and label anchors are added in the same order and must
                // stay index-aligned.
                scene.Surfaces.Add(new AnalysisSurface(
                    "Glass " + (++gn).ToString("000", CultureInfo.InvariantCulture),
                    SurfaceRole.Glass,
                    MeshToSoup(rp.Mesh, u2m),
                    rp.Outward));
                scene.DisplayMeshes.Add(rp.Mesh); scene.LabelAnchors.Add(new Point3d(rp.Centroid.X, rp.Centroid.Y, rp.Centroid.Z));
            }

        if (meshGlassInputs > 0)
            warnings.Add(new AnalysisWarning("scene.mesh-glass", $"{meshGlassInputs} glass input(s) arrived as meshes (not surfaces), so their sampling uses the baked tessellation - grid size can't re-mesh them consistently. Wire the glass SURFACES into a 'Solar Source' component for uniform, grid-controlled sampling."));
        if (!scene.HasGlass)
            warnings.Add(new AnalysisWarning("scene.no-glass", "No glazing found. Wire glass surfaces into a 'Solar Source' component, or tag facade elements with a transparent glazing material in a 'Bake Preview' cluster."));
        return scene;
    }

    /// <summary>One Solar Source's inputs: input 0 geometry is analyzed as glass; input 1 geometry
    /// casts shadows on the analyzed glass.</summary>
    private static void CollectSource(SolarSourceComponent src, List<GeometryBase> glass, List<GeometryBase> context)
    {
        if (src.Params.Input.Count > 0)
            foreach (IGH_Goo goo in src.Params.Input[0].VolatileData.AllData(true))
                MainDockablePanel.AppendGooGeometry(goo, glass);
        if (src.Params.Input.Count > 1)
            foreach (IGH_Goo goo in src.Params.Input[1].VolatileData.AllData(true))
                MainDockablePanel.AppendGooGeometry(goo, context);
    }

    /// <summary>Collects the unlocked Solar Sources nested inside a cluster document, recursing into
    /// nested clusters up to a fixed depth.</summary>
    private static void CollectSourcesInside(GH_Document doc, List<GeometryBase> glass, List<GeometryBase> context, int depth)
    {
        // The recursion limit guards against deeply nested or self-referencing cluster documents.
        if (doc == null || depth > 4) return;
        foreach (IGH_DocumentObject obj in doc.Objects)
        {
            if (obj is SolarSourceComponent src && !src.Locked) CollectSource(src, glass, context);
            else if (obj is GH_Cluster cluster && !cluster.Locked) CollectSourcesInside(cluster.Document(""), glass, context, depth + 1);
        }
    }

    /// <summary>Area-weighted centroid, area and averaged (normalised) normal of a mesh, in model
    /// units.</summary>
    private static void Stats(Mesh tri, out Vec3 normal, out Vec3 centroid, out double area)
    {
        Vec3 cen = Vec3.Zero;
        double totalArea = 0;
        for (int i = 0; i < tri.Faces.Count; i++)
        {
            var f = tri.Faces[i];
            AccumTri(P(tri, f.A), P(tri, f.B), P(tri, f.C), ref cen, ref totalArea);
            // Quads are split along the A–C diagonal, matching how AppendToSoup splits them.
            if (f.IsQuad) AccumTri(P(tri, f.A), P(tri, f.C), P(tri, f.D), ref cen, ref totalArea);
        }
        // A zero-area mesh yields the origin as its centroid rather than dividing by zero.
        centroid = totalArea > 1e-12 ? cen / totalArea : Vec3.Zero;
        area = totalArea;
        var avgN = Vec3.Zero;
        // Vertex normals are used only when there is exactly one per vertex. UvGrid meshes supply
        // these, so curved panes use true surface normals.
        if (tri.Normals.Count == tri.Vertices.Count && tri.Normals.Count > 0)
            for (int i = 0; i < tri.Normals.Count; i++) { var n = tri.Normals[i]; avgN += new Vec3(n.X, n.Y, n.Z); }
        else
        {
            tri.FaceNormals.ComputeFaceNormals();
            for (int i = 0; i < tri.FaceNormals.Count; i++) { var n = tri.FaceNormals[i]; avgN += new Vec3(n.X, n.Y, n.Z); }
        }
        // Opposing normals that cancel, for example on a closed shell, fall back to +Z.
        normal = avgN.LengthSquared > 1e-18 ? avgN.Normalized() : Vec3.UnitZ;
    }

    /// <summary>Triangle-soup occluder mesh → a Rhino display mesh in model units.</summary>
    private static Mesh SoupToRhinoMesh(TriangleSoup soup, double u2m)
    {
        var mesh = new Mesh();
        double m2u = u2m > 0 ? 1.0 / u2m : 1.0;
        for (int i = 0; i < soup.VertexCount; i++) { var p = soup.Vertex(i); mesh.Vertices.Add(p.X * m2u, p.Y * m2u, p.Z * m2u); }
        for (int t = 0; t < soup.TriangleCount; t++) mesh.Faces.AddFace(soup.Indices[3 * t], soup.Indices[3 * t + 1], soup.Indices[3 * t + 2]);
        mesh.Compact();
        return mesh;
    }

    private static void AccumTri(Vec3 a, Vec3 b, Vec3 c, ref Vec3 cen, ref double area)
    {
        const double half = 0.5;
        // Half the cross-product length is the triangle area. A 1×1 right triangle gives 0.5.
        Vec3 n = (b - a).Cross(c - a); double ta = half * n.Length;
        // The triangle's centroid is weighted by its area, and the sum is divided by the total
        // area afterwards.
        cen += (a + b + c) * (ta / 3.0); area += ta;
    }

    private static Vec3 P(Mesh m, int i) { var p = m.Vertices[i]; return new Vec3(p.X, p.Y, p.Z); }

    private sealed class RawPane { public Mesh Mesh = null!; public Vec3 Normal, Centroid, Outward; public double Area; }

    /// <summary>Splits a mesh into its disjoint face-connected pieces (one per separate pane), so a single
    /// hosting surface containing several windows becomes one analysis surface per window. Falls back to
    /// the whole mesh if splitting yields nothing.</summary>
    private static Mesh[] SplitPanes(Mesh m)
    {
        var parts = m.SplitDisjointPieces();
        // If splitting returns null or nothing, the whole mesh is used as a single pane.
        return parts == null || parts.Length == 0 ? new[] { m } : parts;
    }

    private static IEnumerable<Mesh> ToMeshes(GeometryBase g, MeshingParameters mp)
    {
        switch (g)
        {
            case Mesh m: yield return m; break;
            case Brep b: { var ms = Mesh.CreateFromBrep(b, mp); if (ms != null) foreach (var x in ms) if (x != null) yield return x; break; }
            case Extrusion e:
                { var br = e.ToBrep(); if (br != null) { var ms = Mesh.CreateFromBrep(br, mp); if (ms != null) foreach (var x in ms) if (x != null) yield return x; } break; }
            case Surface s:
                { var br = s.ToBrep(); if (br != null) { var ms = Mesh.CreateFromBrep(br, mp); if (ms != null) foreach (var x in ms) if (x != null) yield return x; } break; }
        }
    }

    /// <summary>A Rhino mesh as a triangle soup, its coordinates multiplied by <paramref name="scale"/>.</summary>
    private static TriangleSoup MeshToSoup(Mesh mesh, double scale)
    {
        var b = new TriangleSoup.Builder();
        AppendToSoup(b, mesh, scale);
        return b.Build();
    }

    /// <summary>Appends a Rhino mesh's vertices (scaled by <paramref name="scale"/>) and triangles
    /// (quads split in two) to the soup builder.</summary>
    private static void AppendToSoup(TriangleSoup.Builder builder, Mesh mesh, double scale)
    {
        if (mesh == null || mesh.Vertices.Count == 0) return;
        var map = new int[mesh.Vertices.Count];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var p = mesh.Vertices[i];
            map[i] = builder.AddVertex(new Vec3(p.X * scale, p.Y * scale, p.Z * scale));
        }
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            var f = mesh.Faces[i];
            builder.AddTriangle(map[f.A], map[f.B], map[f.C]);
            // A quad yields two triangles, A-B-C and A-C-D, in the same order that sensors are
            // numbered.
            if (f.IsQuad) builder.AddTriangle(map[f.A], map[f.C], map[f.D]);
        }
    }
}
