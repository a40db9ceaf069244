// Stand-in for Grasshopper: the goo wrappers for plain data (numbers, integers, text, booleans, colours, domains, paths, materials, any object), with casting.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        IGH_Goo Duplicate();
        string ToString();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo()
        {
        }

        protected GH_Goo(T internal_data)
        {
            m_value = internal_data;
        }

        public virtual T Value
        {
            get => m_value;
            set => m_value = value;
        }

        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();

        /// <summary>
        /// In this stub the base cast accepts another goo of the same type or a raw value of T.
        /// Grasshopper's own GH_Goo base cast returns false for any source and leaves conversion to
        /// each derived type.
        /// </summary>
        public virtual bool CastFrom(object source)
        {
            if (source is GH_Goo<T> same)
            {
                m_value = same.m_value;
                return true;
            }
            if (source is T raw)
            {
                m_value = raw;
                return true;
            }
            return false;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            if (GH_Convert.TryConvert(this, typeof(Q), out object result))
            {
                target = (Q)result;
                return true;
            }
            target = default(Q);
            return false;
        }

        public virtual object ScriptVariable() => m_value;

        public virtual bool Write(GH_IWriter writer) => true;

        public virtual bool Read(GH_IReader reader) => true;
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number()
        {
        }

        public GH_Number(double number) : base(number)
        {
        }

        public override bool IsValid => RhinoMath.IsValidDouble(m_value);
        public override string TypeName => "Number";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
        public override string ToString() => GH_Convert.FormatDouble(m_value);

        public override bool CastFrom(object source)
        {
            if (!GH_Convert.ToDouble(source, out double v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("number", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetDouble("number");
            return true;
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer()
        {
        }

        public GH_Integer(int number) : base(number)
        {
        }

        public override bool IsValid => true;
        public override string TypeName => "Integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

        public override bool CastFrom(object source)
        {
            if (!GH_Convert.ToInt32(source, out int v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("number", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetInt32("number");
            return true;
        }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String()
        {
            m_value = string.Empty;
        }

        public GH_String(string text) : base(text)
        {
        }

        public override bool IsValid => m_value != null;
        public override string TypeName => "Text";
        public override IGH_Goo Duplicate() => new GH_String(m_value);
        public override string ToString() => m_value ?? "<null>";

        public override bool CastFrom(object source)
        {
            if (!GH_Convert.ToString(source, out string v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("string", m_value ?? "");
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetString("string");
            return true;
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean()
        {
        }

        public GH_Boolean(bool value) : base(value)
        {
        }

        public override bool IsValid => true;
        public override string TypeName => "Boolean";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override string ToString() => m_value ? "True" : "False";

        public override bool CastFrom(object source)
        {
            if (!GH_Convert.ToBoolean(source, out bool v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("boolean", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetBoolean("boolean");
            return true;
        }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour()
        {
            m_value = Color.Black;
        }

        public GH_Colour(Color colour) : base(colour)
        {
        }

        public override bool IsValid => true;
        public override string TypeName => "Colour";
        public override IGH_Goo Duplicate() => new GH_Colour(m_value);
        public override string ToString() => GH_Convert.FormatColour(m_value);

        public override bool CastFrom(object source)
        {
            if (!GH_Convert.ToColor(source, out Color v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDrawingColor("color", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetDrawingColor("color");
            return true;
        }
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval()
        {
        }

        public GH_Interval(Interval domain) : base(domain)
        {
        }

        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Domain";
        public override IGH_Goo Duplicate() => new GH_Interval(m_value);
        public override string ToString() => GH_Convert.FormatDouble(m_value.T0) + " To " + GH_Convert.FormatDouble(m_value.T1);

        public override bool CastFrom(object source)
        {
            Interval v = Interval.Unset;
            if (!GH_Convert.ToInterval(source, ref v, GH_Conversion.Both)) return false;
            m_value = v;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("t0", m_value.T0);
            writer.SetDouble("t1", m_value.T1);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = new Interval(reader.GetDouble("t0"), reader.GetDouble("t1"));
            return true;
        }
    }

    public class GH_StructurePath : GH_Goo<GH_Path>
    {
        public GH_StructurePath()
        {
            m_value = new GH_Path();
        }

        public GH_StructurePath(GH_Path path) : base(path == null ? null : new GH_Path(path))
        {
        }

        public override bool IsValid => m_value != null && m_value.Length > 0 && m_value.Indices.All(i => i >= 0);
        public override string TypeName => "Path";
        public override IGH_Goo Duplicate() => new GH_StructurePath(m_value);
        public override string ToString() => m_value == null ? "<null>" : m_value.ToString();

        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo goo && !(source is GH_StructurePath)) source = goo.ScriptVariable();
            switch (source)
            {
                case GH_StructurePath sp:
                    m_value = sp.m_value == null ? null : new GH_Path(sp.m_value);
                    return true;
                case GH_Path p:
                    m_value = new GH_Path(p);
                    return true;
                case int i:
                    m_value = new GH_Path(i);
                    return true;
                case string s when GH_Path.TryParse(s, out GH_Path parsed):
                    m_value = parsed;
                    return true;
            }
            return false;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("path", m_value?.ToString() ?? "");
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            GH_Path.TryParse(reader.GetString("path"), out GH_Path p);
            m_value = p;
            return true;
        }
    }

    public class GH_Material : GH_Goo<DisplayMaterial>
    {
        public GH_Material()
        {
        }

        public GH_Material(DisplayMaterial material) : base(material)
        {
        }

        public override bool IsValid => m_value != null;
        public override string TypeName => "Shader";
        public override IGH_Goo Duplicate() => new GH_Material(m_value);
        public override string ToString() => m_value == null ? "<null>" : "Material (" + GH_Convert.FormatColour(m_value.Diffuse) + ")";

        public override bool CastFrom(object source)
        {
            if (base.CastFrom(source)) return true;
            if (!GH_Convert.ToColor(source, out Color c, GH_Conversion.Both)) return false;
            m_value = new DisplayMaterial(Color.FromArgb(255, c), (255 - c.A) / 255.0);
            return true;
        }
    }

    // Any object that has no goo of its own.
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper()
        {
        }

        public GH_ObjectWrapper(object internal_data) : base(internal_data)
        {
        }

        public override bool IsValid => m_value != null;
        public override string TypeName => m_value == null ? "Null" : m_value.GetType().Name;
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value is IGH_Goo g ? g.Duplicate() : m_value);
        public override string ToString() => m_value == null ? "<null>" : m_value.ToString();

        public override bool CastFrom(object source)
        {
            m_value = source is GH_ObjectWrapper w ? w.m_value : source;
            return true;
        }

        public override object ScriptVariable() => m_value is IGH_Goo g ? g.ScriptVariable() : m_value;
    }
}
