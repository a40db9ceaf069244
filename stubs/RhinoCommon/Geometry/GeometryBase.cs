// Stand-in for Rhino (RhinoCommon): the geometry base class, points, point clouds, component indices, SubD and space morphs, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        public virtual ObjectType ObjectType => (ObjectType)0;
        public virtual bool IsValid => true;
        public virtual bool HasBrepForm => false;

        public abstract bool Transform(Transform xform);

        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));

        public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(x, y, z));

        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            return Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));
        }

        public bool Scale(double scaleFactor) => Transform(Geometry.Transform.Scale(Point3d.Origin, scaleFactor));

        // Corner/extreme points used for bounding boxes; each kind of geometry supplies its own.
        internal abstract IEnumerable<Point3d> BoundingPoints();

        /// <summary>
        /// The accurate flag is ignored in this stub, and the box is always built from the same
        /// bounding points; in RhinoCommon, passing false may return a faster, looser box.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoundingPoints());

        public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(BoundingPoints(), xform);

        public BoundingBox GetBoundingBox(Plane plane)
        {
            return new BoundingBox(BoundingPoints(), Geometry.Transform.ChangeBasis(Plane.WorldXY, plane));
        }

        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
        {
            BoundingBox local = GetBoundingBox(plane);
            worldBox = local.IsValid ? new Box(plane, local) : new Box(plane, Interval.Unset, Interval.Unset, Interval.Unset);
            return local;
        }

        public abstract GeometryBase Duplicate();

        /// <summary>
        /// Dispose does nothing in this stub, whereas RhinoCommon releases the native geometry it
        /// wraps.
        /// </summary>
        public void Dispose() { }
    }

    public enum ComponentIndexType
    {
        InvalidType = 0,
        BrepVertex = 1,
        BrepEdge = 2,
        BrepFace = 3,
        BrepTrim = 4,
        BrepLoop = 5,
        MeshVertex = 11,
        MeshTopologyVertex = 12,
        MeshTopologyEdge = 13,
        MeshFace = 14,
        PolycurveSegment = 31,
        NoType = 0xFFFF
    }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index)
        {
            ComponentIndexType = type; Index = index;
        }

        public ComponentIndexType ComponentIndexType { get; private set; }
        public int Index { get; private set; }

        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);

    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override bool IsValid => Location.IsValid;

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            return true;
        }

        internal override IEnumerable<Point3d> BoundingPoints()
        {
            yield return Location;
        }

        public override GeometryBase Duplicate() => new Point(Location);
    }

    public class PointCloudItem
    {
        internal PointCloudItem(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }
        public double X => Location.X;
        public double Y => Location.Y;
        public double Z => Location.Z;
    }

    public class PointCloud : GeometryBase, IEnumerable<PointCloudItem>
    {
        private readonly List<PointCloudItem> _items = new List<PointCloudItem>();

        public PointCloud() { }

        public PointCloud(IEnumerable<Point3d> points)
        {
            AddRange(points);
        }

        public int Count => _items.Count;
        public PointCloudItem this[int index] => _items[index];
        public override ObjectType ObjectType => ObjectType.PointSet;

        public void Add(Point3d point) => _items.Add(new PointCloudItem(point));

        public void AddRange(IEnumerable<Point3d> points)
        {
            foreach (Point3d p in points) Add(p);
        }

        public Point3d[] GetPoints() => _items.Select(i => i.Location).ToArray();

        public int ClosestPoint(Point3d testPoint)
        {
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < _items.Count; i++)
            {
                double d = _items[i].Location.DistanceToSquared(testPoint);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var item in _items) item.Location = xform * item.Location;
            return true;
        }

        internal override IEnumerable<Point3d> BoundingPoints() => _items.Select(i => i.Location);

        public override GeometryBase Duplicate() => new PointCloud(GetPoints());

        public IEnumerator<PointCloudItem> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Subdivision surfaces are not modelled here; a SubD holds nothing and cannot be meshed.
    public class SubD : GeometryBase
    {
        /// <summary>
        /// This SubD stub is never valid and refuses every transform, while a real Rhino SubD can
        /// be valid and can be transformed.
        /// </summary>
        public override bool IsValid => false;
        public override bool Transform(Transform xform) => false;
        internal override IEnumerable<Point3d> BoundingPoints() => Enumerable.Empty<Point3d>();
        public override GeometryBase Duplicate() => new SubD();
    }

    // A space morph maps points; geometry is morphed through its control points and vertices.
    public abstract class SpaceMorph
    {
        public double Tolerance { get; set; }
        public bool QuickPreview { get; set; }
        public bool PreserveStructure { get; set; }

        public abstract Point3d MorphPoint(Point3d point);

        /// <summary>
        /// Tolerance, QuickPreview and PreserveStructure are never read here, and each point is
        /// simply mapped; RhinoCommon's morph uses these settings to control refinement and
        /// structure.
        /// </summary>
        public bool Morph(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Point p:
                    p.Location = MorphPoint(p.Location);
                    return true;
                case PointCloud cloud:
                    foreach (PointCloudItem item in cloud) item.Location = MorphPoint(item.Location);
                    return true;
                case Mesh mesh:
                    for (int i = 0; i < mesh.Vertices.Count; i++) mesh.Vertices.SetVertex(i, MorphPoint(mesh.Vertices[i]));
                    if (mesh.Normals.Count > 0) mesh.Normals.ComputeNormals();
                    return true;
                case Curve curve:
                    return curve.MorphControlPoints(this);
                case Surface surface:
                    return surface.MorphControlPoints(this);
                case Brep brep:
                    return brep.MorphControlPoints(this);
                default:
                    return false;
            }
        }
    }
}
