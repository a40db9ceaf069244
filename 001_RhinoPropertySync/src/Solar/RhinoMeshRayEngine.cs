using Facet.Solar;
using Facet.Solar.Geometry;
using Facet.Solar.Occlusion;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RhinoPropertySync.Solar;

/// <summary>
/// Occlusion engine backed by RhinoCommon's <c>Intersection.MeshRay</c> over a mesh built from the
/// analysis's occluder triangles.
/// </summary>
internal sealed class RhinoMeshRayEngine : IOcclusionEngine
{
    /// <summary>
    /// Starts as an empty mesh, so IsOccluded is well defined before Build is called.
    /// </summary>
    private Mesh _mesh = new Mesh();

    public void Build(TriangleSoup occluders)
    {
        var mesh = new Mesh();
        if (occluders != null)
        {
            int vc = occluders.VertexCount, tc = occluders.TriangleCount;
            for (int i = 0; i < vc; i++) { var p = occluders.Vertex(i); mesh.Vertices.Add(p.X, p.Y, p.Z); }
            for (int t = 0; t < tc; t++) mesh.Faces.AddFace(occluders.Indices[3 * t], occluders.Indices[3 * t + 1], occluders.Indices[3 * t + 2]);
            mesh.Compact();
        }
        // The new mesh is swapped in only after it is fully built; a null soup clears all
        // occluders.
        _mesh = mesh;
    }

    public bool IsOccluded(in Vec3 origin, in Vec3 direction, double tMin, double tMax)
    {
        // Nothing to hit, so no ray is blocked; this also skips the intersection call on an empty
        // mesh.
        if (_mesh.Faces.Count == 0) return false;
        // The ray starts at tMin when tMin is positive, so hits before it cannot hide farther ones.
        double start = tMin > 0 ? tMin : 0;
        var ray = new Rhino.Geometry.Ray3d(new Rhino.Geometry.Point3d(origin.X + start * direction.X, origin.Y + start * direction.Y, origin.Z + start * direction.Z),
                                           new Rhino.Geometry.Vector3d(direction.X, direction.Y, direction.Z));
        double t = Intersection.MeshRay(_mesh, ray);
        if (t >= 0) t += start;
        // MeshRay returns a negative value on a miss, which fails tMin when tMin is not negative.
        // The hit counts only inside [tMin, tMax), measured in direction lengths.
        return t >= tMin && t < tMax;
    }

    public void Dispose() => _mesh = new Mesh();
}
