// Stand-in for Grasshopper: the goo wrappers for geometry (points, vectors, planes, lines, circles, boxes, curves, surfaces, breps, meshes, groups) with bounding boxes, transforms and casting.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        IGH_GeometricGoo DuplicateGeometry();
        IGH_GeometricGoo Transform(Transform xform);
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo()
        {
        }

        protected GH_GeometricGoo(T internal_data) : base(internal_data)
        {
        }

        public abstract BoundingBox Boundingbox { get; }

        public abstract IGH_GeometricGoo DuplicateGeometry();
        public abstract IGH_GeometricGoo Transform(Transform xform);
        public override IGH_Goo Duplicate() => DuplicateGeometry();
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point()
        {
            m_value = Point3d.Origin;
        }

        public GH_Point(Point3d point) : base(point)
        {
        }

        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Point";
        public override string ToString() => GH_Convert.FormatPoint(m_value);
        public override BoundingBox Boundingbox => new BoundingBox(m_value, m_value);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Point(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Point3d p = m_value;
            p.Transform(xform);
            m_value = p;
            return this;
        }

        public override bool CastFrom(object source)
        {
            Point3d v = Point3d.Unset;
            if (!GH_Convert.ToPoint3d(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDoubleArray("point", GeometryArchive.Pack(m_value));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = GeometryArchive.ToPoint(reader.GetDoubleArray("point"), 0);
            return true;
        }
    }

    public class GH_Vector : GH_GeometricGoo<Vector3d>
    {
        public GH_Vector()
        {
            m_value = Vector3d.Zero;
        }

        public GH_Vector(Vector3d vector) : base(vector)
        {
        }

        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Vector";
        public override string ToString() => GH_Convert.FormatPoint(new Point3d(m_value));
        public override BoundingBox Boundingbox => new BoundingBox(new[] { Point3d.Origin, new Point3d(m_value) });
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Vector(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Vector3d v = m_value;
            v.Transform(xform);
            m_value = v;
            return this;
        }

        public override bool CastFrom(object source)
        {
            Vector3d v = Vector3d.Unset;
            if (!GH_Convert.ToVector3d(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDoubleArray("vector", GeometryArchive.Pack(new Point3d(m_value)));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = new Vector3d(GeometryArchive.ToPoint(reader.GetDoubleArray("vector"), 0));
            return true;
        }
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane()
        {
            m_value = Plane.WorldXY;
        }

        public GH_Plane(Plane plane) : base(plane)
        {
        }

        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Plane";
        public override string ToString() => "O" + GH_Convert.FormatPoint(m_value.Origin) + " Z" + GH_Convert.FormatPoint(new Point3d(m_value.ZAxis));
        public override BoundingBox Boundingbox => new BoundingBox(m_value.Origin, m_value.Origin);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Plane(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Plane p = m_value;
            p.Transform(xform);
            m_value = p;
            return this;
        }

        // Drawing is left to the host; the stand-in draws nothing.
        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
        }

        public override bool CastFrom(object source)
        {
            Plane v = Plane.Unset;
            if (!GH_Convert.ToPlane(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDoubleArray("plane", GeometryArchive.Pack(m_value));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = GeometryArchive.ToPlane(reader.GetDoubleArray("plane"), 0);
            return true;
        }
    }

    public class GH_Line : GH_GeometricGoo<Line>
    {
        public GH_Line()
        {
        }

        public GH_Line(Line line) : base(line)
        {
        }

        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Line";
        public override string ToString() => "Line (L:" + GH_Convert.FormatDouble(m_value.Length) + ")";
        public override BoundingBox Boundingbox => new BoundingBox(new[] { m_value.From, m_value.To });
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Line(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Point3d a = m_value.From, b = m_value.To;
            a.Transform(xform);
            b.Transform(xform);
            m_value = new Line(a, b);
            return this;
        }

        public override bool CastFrom(object source)
        {
            Line v = default(Line);
            if (!GH_Convert.ToLine(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDoubleArray("line", GeometryArchive.Pack(m_value.From).Concat(GeometryArchive.Pack(m_value.To)).ToArray());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            double[] d = reader.GetDoubleArray("line");
            m_value = new Line(GeometryArchive.ToPoint(d, 0), GeometryArchive.ToPoint(d, 3));
            return true;
        }
    }

    public class GH_Circle : GH_GeometricGoo<Circle>
    {
        public GH_Circle()
        {
        }

        public GH_Circle(Circle circle) : base(circle)
        {
        }

        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Circle";
        public override string ToString() => "Circle (R:" + GH_Convert.FormatDouble(m_value.Radius) + ")";
        public override BoundingBox Boundingbox => new ArcCurve(m_value).GetBoundingBox(true);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Circle(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Circle c = m_value;
            if (!c.Transform(xform)) return new GH_Curve(new ArcCurve(m_value)).Transform(xform);
            m_value = c;
            return this;
        }

        public override bool CastFrom(object source)
        {
            Circle v = default(Circle);
            if (!GH_Convert.ToCircle(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDoubleArray("plane", GeometryArchive.Pack(m_value.Plane));
            writer.SetDouble("radius", m_value.Radius);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = new Circle(GeometryArchive.ToPlane(reader.GetDoubleArray("plane"), 0), reader.GetDouble("radius"));
            return true;
        }
    }

    public class GH_Box : GH_GeometricGoo<Box>
    {
        public GH_Box()
        {
        }

        public GH_Box(Box box) : base(box)
        {
        }

        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Box";
        public override string ToString() => "Box";
        public override BoundingBox Boundingbox => m_value.BoundingBox;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Box(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Box b = m_value;
            if (b.Transform(xform))
            {
                m_value = b;
                return this;
            }
            Brep brep = m_value.ToBrep();
            return brep == null ? null : new GH_Brep(brep).Transform(xform);
        }

        public override bool CastFrom(object source)
        {
            if (base.CastFrom(source)) return true;
            object raw = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            if (raw is BoundingBox bb && bb.IsValid)
            {
                m_value = new Box(bb);
                return true;
            }
            return false;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDoubleArray("plane", GeometryArchive.Pack(m_value.Plane));
            writer.SetDoubleArray("size", new[] { m_value.X.T0, m_value.X.T1, m_value.Y.T0, m_value.Y.T1, m_value.Z.T0, m_value.Z.T1 });
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            double[] s = reader.GetDoubleArray("size");
            m_value = new Box(GeometryArchive.ToPlane(reader.GetDoubleArray("plane"), 0),
                new Interval(s[0], s[1]), new Interval(s[2], s[3]), new Interval(s[4], s[5]));
            return true;
        }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve()
        {
        }

        public GH_Curve(Curve curve) : base(curve)
        {
        }

        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Curve";
        public override string ToString() => m_value == null ? "Null Curve" : (m_value.IsClosed ? "Closed Curve" : "Curve");
        public override BoundingBox Boundingbox => m_value == null ? BoundingBox.Empty : m_value.GetBoundingBox(true);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Curve(m_value?.DuplicateCurve());

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            if (m_value == null || !m_value.Transform(xform)) return null;
            return this;
        }

        public override bool CastFrom(object source)
        {
            Curve v = null;
            if (!GH_Convert.ToCurve(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        /// <summary>
        /// The curve is written through GeometryArchive as a chunk of plain numbers, whereas
        /// Grasshopper stores it as Rhino's binary object data.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            if (m_value == null) return true;
            return GeometryArchive.WriteCurve(writer.CreateChunk("curve"), m_value);
        }

        public override bool Read(GH_IReader reader)
        {
            GH_IReader chunk = reader.FindChunk("curve");
            m_value = chunk == null ? null : GeometryArchive.ReadCurve(chunk);
            return chunk == null || m_value != null;
        }
    }

    // A surface goo holds a single-face brep, as in Grasshopper.
    public class GH_Surface : GH_GeometricGoo<Brep>
    {
        public GH_Surface()
        {
        }

        public GH_Surface(Brep brep) : base(brep)
        {
        }

        public GH_Surface(Surface surface) : base(surface == null ? null : Brep.CreateFromSurface(surface))
        {
        }

        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Surface";
        public override string ToString() => m_value == null ? "Null Surface" : "Surface";
        public override BoundingBox Boundingbox => m_value == null ? BoundingBox.Empty : m_value.GetBoundingBox(true);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Surface(m_value?.DuplicateBrep());

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            if (m_value == null || !m_value.Transform(xform)) return null;
            return this;
        }

        // Anything that makes a single-face brep: a surface, or a brep of one face.
        public override bool CastFrom(object source)
        {
            Brep b = null;
            if (!GH_Convert.ToBrep(source, ref b, GH_Conversion.Both) || b == null || b.Faces.Count != 1) return false;
            m_value = b;
            return true;
        }

        public override bool Write(GH_IWriter writer) => m_value == null || GeometryArchive.WriteBrep(writer.CreateChunk("brep"), m_value);

        public override bool Read(GH_IReader reader)
        {
            GH_IReader chunk = reader.FindChunk("brep");
            m_value = chunk == null ? null : GeometryArchive.ReadBrep(chunk);
            return chunk == null || m_value != null;
        }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep()
        {
        }

        public GH_Brep(Brep brep) : base(brep)
        {
        }

        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Brep";
        public override string ToString() => m_value == null ? "Null Brep" : (m_value.IsSolid ? "Closed Brep" : "Open Brep");
        public override BoundingBox Boundingbox => m_value == null ? BoundingBox.Empty : m_value.GetBoundingBox(true);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Brep(m_value?.DuplicateBrep());

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            if (m_value == null || !m_value.Transform(xform)) return null;
            return this;
        }

        public override bool CastFrom(object source)
        {
            Brep v = null;
            if (!GH_Convert.ToBrep(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer) => m_value == null || GeometryArchive.WriteBrep(writer.CreateChunk("brep"), m_value);

        public override bool Read(GH_IReader reader)
        {
            GH_IReader chunk = reader.FindChunk("brep");
            m_value = chunk == null ? null : GeometryArchive.ReadBrep(chunk);
            return chunk == null || m_value != null;
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh()
        {
        }

        public GH_Mesh(Mesh mesh) : base(mesh)
        {
        }

        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Mesh";
        public override string ToString() => m_value == null ? "Null Mesh" : $"Mesh (V:{m_value.Vertices.Count} F:{m_value.Faces.Count})";
        public override BoundingBox Boundingbox => m_value == null ? BoundingBox.Empty : m_value.GetBoundingBox(true);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Mesh(m_value?.DuplicateMesh());

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            if (m_value == null || !m_value.Transform(xform)) return null;
            return this;
        }

        public override bool CastFrom(object source)
        {
            Mesh v = null;
            if (!GH_Convert.ToMesh(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer) => m_value == null || GeometryArchive.WriteMesh(writer.CreateChunk("mesh"), m_value);

        public override bool Read(GH_IReader reader)
        {
            GH_IReader chunk = reader.FindChunk("mesh");
            m_value = chunk == null ? null : GeometryArchive.ReadMesh(chunk);
            return chunk == null || m_value != null;
        }
    }

    // A bundle of geometric goo that moves as one.
    public class GH_GeometryGroup : GH_GeometricGoo<List<IGH_GeometricGoo>>
    {
        public GH_GeometryGroup()
        {
            m_value = new List<IGH_GeometricGoo>();
        }

        public List<IGH_GeometricGoo> Objects => m_value;

        public override bool IsValid => m_value != null && m_value.Count > 0 && m_value.All(o => o != null && o.IsValid);
        public override string TypeName => "Group";
        public override string ToString() => $"Group ({m_value.Count} objects)";

        public override BoundingBox Boundingbox
        {
            get
            {
                BoundingBox box = BoundingBox.Empty;
                foreach (IGH_GeometricGoo o in m_value)
                {
                    if (o == null) continue;
                    BoundingBox b = o.Boundingbox;
                    if (b.IsValid) box.Union(b);
                }
                return box;
            }
        }

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            var copy = new GH_GeometryGroup();
            foreach (IGH_GeometricGoo o in m_value) copy.Objects.Add(o?.DuplicateGeometry());
            return copy;
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            for (int i = 0; i < m_value.Count; i++) m_value[i] = m_value[i]?.Transform(xform);
            return this;
        }

        public override object ScriptVariable() => this;

        public override bool CastFrom(object source)
        {
            if (source is GH_GeometryGroup g)
            {
                m_value = g.Objects.ToList();
                return true;
            }
            return false;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("count", m_value.Count);
            for (int i = 0; i < m_value.Count; i++)
            {
                if (m_value[i] == null) continue;
                GH_IWriter chunk = writer.CreateChunk("object", i);
                chunk.SetString("type", m_value[i].GetType().FullName);
                if (!m_value[i].Write(chunk)) return false;
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = new List<IGH_GeometricGoo>();
            int count = reader.GetInt32("count");
            for (int i = 0; i < count; i++)
            {
                GH_IReader chunk = reader.FindChunk("object", i);
                Type t = chunk == null ? null : typeof(GH_GeometryGroup).Assembly.GetType(chunk.GetString("type"));
                var item = t == null ? null : Activator.CreateInstance(t) as IGH_GeometricGoo;
                if (item != null && !item.Read(chunk)) item = null;
                m_value.Add(item);
            }
            return true;
        }
    }
}
