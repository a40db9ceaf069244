/*
 * Holds a mesh as two flat arrays, three coordinates per vertex and three vertex indices per
 * triangle, and reads triangles back as Vec3 corners. The nested builder collects vertices and
 * triangles in lists and copies them into a new soup on Build. Construction only checks that both
 * arrays are non-null and that their lengths are multiples of three.
 */
using System;
using System.Collections.Generic;

namespace Facet.Solar.Geometry
{
    /// <summary>
    /// The single mesh interchange type: flat vertex buffer (x,y,z per vertex) + 3 vertex indices per triangle,
    /// counter-clockwise winding → outward normal. Immutable once built.
    /// </summary>
    public sealed class TriangleSoup
    {
        public double[] Vertices { get; }
        public int[] Indices { get; }

        /// <summary>
        /// Integer division; the constructor's multiple-of-three checks make both counts exact.
        /// </summary>
        public int TriangleCount => Indices.Length / 3;
        public int VertexCount => Vertices.Length / 3;

        public TriangleSoup(double[] vertices, int[] indices)
        {
            Vertices = vertices ?? throw new ArgumentNullException(nameof(vertices));
            Indices = indices ?? throw new ArgumentNullException(nameof(indices));
            if (vertices.Length % 3 != 0) throw new ArgumentException("vertices length must be a multiple of 3");
            if (indices.Length % 3 != 0) throw new ArgumentException("indices length must be a multiple of 3");
        }

        /// <summary>
        /// Vertex i occupies slots 3i..3i+2, e.g. vertex 4 reads Vertices[12], [13] and [14].
        /// </summary>
        public Vec3 Vertex(int i) => new Vec3(Vertices[3 * i], Vertices[3 * i + 1], Vertices[3 * i + 2]);

        /// <summary>
        /// Triangle tri's entries sit at Indices[3·tri..3·tri+2]; each is a vertex number, not an
        /// offset into Vertices.
        /// </summary>
        public void Triangle(int tri, out Vec3 a, out Vec3 b, out Vec3 c)
        {
            a = Vertex(Indices[3 * tri]);
            b = Vertex(Indices[3 * tri + 1]);
            c = Vertex(Indices[3 * tri + 2]);
        }

        /// <summary>
        /// Shared instance with zero triangles and zero vertices.
        /// </summary>
        public static readonly TriangleSoup Empty =
            new TriangleSoup(Array.Empty<double>(), Array.Empty<int>());

        /// <summary>Mutable builder; produces immutable soups.</summary>
        public sealed class Builder
        {
            private readonly List<double> _v = new List<double>();
            private readonly List<int> _i = new List<int>();

            public int AddVertex(Vec3 p)
            {
                // Computed before the three coordinates are appended, so ids run 0, 1, 2, … in
                // call order.
                int id = _v.Count / 3;
                _v.Add(p.X); _v.Add(p.Y); _v.Add(p.Z);
                return id;
            }

            public void AddTriangle(int a, int b, int c) { _i.Add(a); _i.Add(b); _i.Add(c); }

            /// <summary>
            /// Appends three new vertices each time; corners shared with other triangles are
            /// duplicated, not merged.
            /// </summary>
            public void AddTriangle(Vec3 a, Vec3 b, Vec3 c)
            {
                int ia = AddVertex(a), ib = AddVertex(b), ic = AddVertex(c);
                AddTriangle(ia, ib, ic);
            }

            public void AddQuad(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
            {
                int ia = AddVertex(a), ib = AddVertex(b), ic = AddVertex(c), id = AddVertex(d);
                // Splits the quad along the a–c diagonal, keeping the a→b→c→d winding in both
                // halves: 4 vertices, 2 triangles.
                AddTriangle(ia, ib, ic);
                AddTriangle(ia, ic, id);
            }

            /// <summary>
            /// Adds 24 vertices and 12 triangles, four unshared vertices per face.
            /// </summary>
            public void AddBox(Vec3 min, Vec3 max)
            {
                var corners = new[]
                {
                    new Vec3(min.X, min.Y, min.Z), new Vec3(max.X, min.Y, min.Z),
                    new Vec3(max.X, max.Y, min.Z), new Vec3(min.X, max.Y, min.Z),
                    new Vec3(min.X, min.Y, max.Z), new Vec3(max.X, min.Y, max.Z),
                    new Vec3(max.X, max.Y, max.Z), new Vec3(min.X, max.Y, max.Z)
                };
                // bottom 0123, top 4567
                AddQuad(corners[0], corners[3], corners[2], corners[1]); // bottom
                // The bottom face lists its corners reversed (0,3,2,1) so its counter-clockwise
                // normal points −Z; this order gives +Z when max lies above min.
                AddQuad(corners[4], corners[5], corners[6], corners[7]); // top
                AddQuad(corners[0], corners[1], corners[5], corners[4]); // front
                AddQuad(corners[1], corners[2], corners[6], corners[5]); // right
                AddQuad(corners[2], corners[3], corners[7], corners[6]); // back
                AddQuad(corners[3], corners[0], corners[4], corners[7]); // left
            }

            /// <summary>
            /// ToArray copies the lists, so the builder can keep adding without changing soups
            /// already built.
            /// </summary>
            public TriangleSoup Build() => new TriangleSoup(_v.ToArray(), _i.ToArray());
        }
    }
}
