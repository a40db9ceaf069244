// Stand-in for Grasshopper: GH_Convert, the conversions between goo, plain values and Rhino geometry that goo casting and parameters use.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using Point = Rhino.Geometry.Point;

namespace Grasshopper.Kernel
{
    [Flags]
    public enum GH_Conversion
    {
        Primary = 1,
        Secondary = 2,
        Both = Primary | Secondary
    }

    public static class GH_Convert
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static object Unwrap(object data) => data is IGH_Goo goo ? goo.ScriptVariable() : data;

        private static bool Secondary(GH_Conversion level) => (level & GH_Conversion.Secondary) != 0;

        private static bool Primary(GH_Conversion level) => (level & GH_Conversion.Primary) != 0;

        internal static string FormatDouble(double v) => v.ToString(Inv);

        internal static string FormatPoint(Point3d p) => "{" + FormatDouble(p.X) + ", " + FormatDouble(p.Y) + ", " + FormatDouble(p.Z) + "}";

        internal static string FormatColour(Color c) => c.A == 255 ? $"{c.R},{c.G},{c.B}" : $"{c.A},{c.R},{c.G},{c.B}";

        // Numbers from text: invariant culture first, then the user's culture.
        private static bool ParseDouble(string text, out double value)
        {
            value = 0;
            if (text == null) return false;
            string t = text.Trim();
            if (t.Length == 0) return false;
            if (double.TryParse(t, NumberStyles.Float, Inv, out value)) return true;
            return double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        private static double[] ParseNumbers(string text)
        {
            if (text == null) return null;
            string t = text.Trim().TrimStart('{', '(', '[').TrimEnd('}', ')', ']');
            string[] parts = t.Split(new[] { ',', ';' }, StringSplitOptions.None);
            var result = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!ParseDouble(parts[i], out result[i])) return null;
            }
            return result;
        }

        public static bool ToDouble(object data, out double target, GH_Conversion conversion_level)
        {
            target = 0;
            object v = Unwrap(data);
            if (Primary(conversion_level))
            {
                switch (v)
                {
                    case double d: target = d; return true;
                    case float f: target = f; return true;
                    case int i: target = i; return true;
                    case long l: target = l; return true;
                    case decimal m: target = (double)m; return true;
                }
            }
            if (Secondary(conversion_level))
            {
                switch (v)
                {
                    case bool b: target = b ? 1 : 0; return true;
                    case short s: target = s; return true;
                    case string text: return ParseDouble(text, out target);
                }
            }
            return false;
        }

        public static bool ToInt32(object data, out int target, GH_Conversion conversion_level)
        {
            target = 0;
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is int i)
            {
                target = i;
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            switch (v)
            {
                case bool b: target = b ? 1 : 0; return true;
                case short s: target = s; return true;
                case string text:
                    if (int.TryParse(text.Trim(), NumberStyles.Integer, Inv, out target)) return true;
                    return ParseDouble(text, out double pd) && FromDouble(pd, out target);
            }
            return ToDouble(v, out double d, GH_Conversion.Primary) && FromDouble(d, out target);
        }

        private static bool FromDouble(double d, out int target)
        {
            target = 0;
            if (double.IsNaN(d) || d > int.MaxValue || d < int.MinValue) return false;
            target = (int)Math.Round(d);
            return true;
        }

        public static bool ToString(object data, out string target, GH_Conversion conversion_level)
        {
            target = null;
            object v = Unwrap(data);
            if (v is string s)
            {
                target = s;
                return Primary(conversion_level) || Secondary(conversion_level);
            }
            if (!Secondary(conversion_level) || v == null) return false;
            switch (v)
            {
                case double d: target = FormatDouble(d); break;
                case float f: target = f.ToString(Inv); break;
                case bool b: target = b ? "True" : "False"; break;
                case Color c: target = FormatColour(c); break;
                case Point3d p: target = FormatPoint(p); break;
                case Vector3d vec: target = FormatPoint(new Point3d(vec)); break;
                case IFormattable fm: target = fm.ToString(null, Inv); break;
                default: target = data is IGH_Goo goo ? goo.ToString() : v.ToString(); break;
            }
            return true;
        }

        public static bool ToBoolean(object data, out bool target, GH_Conversion conversion_level)
        {
            target = false;
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is bool b)
            {
                target = b;
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            if (v is string text)
            {
                switch (text.Trim().ToLowerInvariant())
                {
                    case "true": case "yes": case "y": case "t": case "on": target = true; return true;
                    case "false": case "no": case "n": case "f": case "off": target = false; return true;
                }
                if (!ParseDouble(text, out double pd)) return false;
                target = pd != 0;
                return true;
            }
            if (ToDouble(v, out double d, GH_Conversion.Primary) && !double.IsNaN(d))
            {
                target = d != 0;
                return true;
            }
            return false;
        }

        public static bool ToColor(object data, out Color target, GH_Conversion conversion_level)
        {
            target = Color.Empty;
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Color c)
            {
                target = c;
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            switch (v)
            {
                case int argb:
                    target = Color.FromArgb(argb);
                    return true;
                case DisplayMaterial m:
                    target = Color.FromArgb((int)Math.Round(255 * (1 - m.Transparency)), m.Diffuse);
                    return true;
                case string text:
                    return ParseColour(text, out target);
            }
            return false;
        }

        private static bool ParseColour(string text, out Color target)
        {
            target = Color.Empty;
            string t = text.Trim();
            if (t.Length == 0) return false;
            if (t.StartsWith("#"))
            {
                string hex = t.Substring(1);
                if ((hex.Length != 6 && hex.Length != 8) || !int.TryParse(hex, NumberStyles.HexNumber, Inv, out int argb)) return false;
                target = Color.FromArgb(hex.Length == 6 ? unchecked((int)0xFF000000) | argb : argb);
                return true;
            }
            double[] parts = ParseNumbers(t);
            if (parts != null && (parts.Length == 3 || parts.Length == 4) && parts.All(p => p >= 0 && p <= 255))
            {
                int[] n = parts.Select(p => (int)Math.Round(p)).ToArray();
                target = n.Length == 3 ? Color.FromArgb(n[0], n[1], n[2]) : Color.FromArgb(n[0], n[1], n[2], n[3]);
                return true;
            }
            if (parts != null && parts.Length == 1)
            {
                target = Color.FromArgb((int)parts[0]);
                return true;
            }
            Color named = Color.FromName(t);
            if (!named.IsKnownColor) return false;
            target = named;
            return true;
        }

        public static bool ToPoint3d(object data, ref Point3d target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level))
            {
                switch (v)
                {
                    case Point3d p: target = p; return true;
                    case Point pt: target = pt.Location; return true;
                    case Point3f pf: target = pf; return true;
                }
            }
            if (!Secondary(conversion_level)) return false;
            switch (v)
            {
                case Vector3d vec: target = new Point3d(vec); return true;
                case Plane pl: target = pl.Origin; return true;
                case Circle c: target = c.Center; return true;
                case string text:
                    double[] n = ParseNumbers(text);
                    if (n == null || n.Length < 2 || n.Length > 3) return false;
                    target = new Point3d(n[0], n[1], n.Length == 3 ? n[2] : 0);
                    return true;
            }
            return false;
        }

        public static bool ToVector3d(object data, ref Vector3d target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Vector3d vec)
            {
                target = vec;
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            switch (v)
            {
                case Point3d p: target = new Vector3d(p); return true;
                case Line l: target = l.Direction; return true;
                case Plane pl: target = pl.ZAxis; return true;
                case string text:
                    Point3d parsed = Point3d.Unset;
                    if (!ToPoint3d(text, ref parsed, GH_Conversion.Secondary)) return false;
                    target = new Vector3d(parsed);
                    return true;
            }
            return false;
        }

        public static bool ToPlane(object data, ref Plane target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Plane pl)
            {
                target = pl;
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            switch (v)
            {
                case Point3d p:
                    target = new Plane(p, Vector3d.XAxis, Vector3d.YAxis);
                    return true;
                case Point pt:
                    target = new Plane(pt.Location, Vector3d.XAxis, Vector3d.YAxis);
                    return true;
                case Circle c:
                    target = c.Plane;
                    return true;
                case Arc a:
                    target = a.Plane;
                    return true;
                case Box b:
                    target = b.Plane;
                    return true;
                case Curve crv when crv.TryGetPlane(out Plane cp):
                    target = cp;
                    return true;
            }
            return false;
        }

        public static bool ToLine(object data, ref Line target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level))
            {
                if (v is Line l)
                {
                    target = l;
                    return true;
                }
                if (v is LineCurve lc)
                {
                    target = lc.Line;
                    return true;
                }
            }
            if (Secondary(conversion_level) && v is Curve c && c.IsLinear())
            {
                target = new Line(c.PointAtStart, c.PointAtEnd);
                return true;
            }
            return false;
        }

        public static bool ToCircle(object data, ref Circle target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Circle c)
            {
                target = c;
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            if (v is ArcCurve ac && ac.IsCompleteCircle)
            {
                target = new Circle(ac.Arc.Plane, ac.Arc.Radius);
                return true;
            }
            if (v is Arc arc && arc.IsCircle)
            {
                target = new Circle(arc.Plane, arc.Radius);
                return true;
            }
            return false;
        }

        public static bool ToInterval(object data, ref Interval target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Interval iv)
            {
                target = iv;
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            if (v is string text)
            {
                string[] parts = text.Split(new[] { " to ", " To ", " TO " }, StringSplitOptions.None);
                if (parts.Length == 2 && ParseDouble(parts[0], out double a) && ParseDouble(parts[1], out double b))
                {
                    target = new Interval(a, b);
                    return true;
                }
                if (!ParseDouble(text, out double single)) return false;
                target = new Interval(0, single);
                return true;
            }
            if (ToDouble(v, out double d, GH_Conversion.Primary))
            {
                target = new Interval(0, d);
                return true;
            }
            return false;
        }

        public static bool ToCurve(object data, ref Curve target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Curve c)
            {
                target = c.DuplicateCurve();
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            switch (v)
            {
                case Line l when l.IsValid: target = new LineCurve(l); return true;
                case Circle ci when ci.IsValid: target = new ArcCurve(ci); return true;
                case Arc a when a.IsValid: target = new ArcCurve(a); return true;
                case Polyline pl when pl.Count > 1: target = new PolylineCurve(pl); return true;
                case Rectangle3d r when r.IsValid: target = r.ToNurbsCurve(); return true;
            }
            return false;
        }

        public static bool ToSurface(object data, ref Surface target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Surface s)
            {
                target = (Surface)s.Duplicate();
                return true;
            }
            if (Secondary(conversion_level) && v is Brep b && b.Faces.Count == 1)
            {
                target = b.Faces[0].DuplicateSurface();
                return target != null;
            }
            return false;
        }

        public static bool ToBrep(object data, ref Brep target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Brep b)
            {
                target = b.DuplicateBrep();
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            Brep made = null;
            switch (v)
            {
                case Extrusion e: made = e.ToBrep(true); break;
                case Surface s: made = Brep.CreateFromSurface(s); break;
                case Box bx when bx.IsValid: made = Brep.CreateFromBox(bx); break;
                case BoundingBox bb when bb.IsValid: made = bb.ToBrep(); break;
            }
            if (made == null) return false;
            target = made;
            return true;
        }

        public static bool ToMesh(object data, ref Mesh target, GH_Conversion conversion_level)
        {
            object v = Unwrap(data);
            if (Primary(conversion_level) && v is Mesh m)
            {
                target = m.DuplicateMesh();
                return true;
            }
            if (!Secondary(conversion_level)) return false;
            Brep b = null;
            if (!ToBrep(v, ref b, GH_Conversion.Both) || b == null) return false;
            Mesh[] parts = Mesh.CreateFromBrep(b, MeshingParameters.Default);
            if (parts == null || parts.Length == 0) return false;
            var joined = new Mesh();
            foreach (Mesh part in parts) joined.Append(part);
            target = joined;
            return true;
        }

        public static GeometryBase ToGeometryBase(object data)
        {
            object v = Unwrap(data);
            switch (v)
            {
                case GeometryBase g: return g;
                case Point3d p: return new Point(p);
                case Line l: return new LineCurve(l);
                case Circle c: return new ArcCurve(c);
                case Arc a: return new ArcCurve(a);
                case Polyline pl: return new PolylineCurve(pl);
                case Rectangle3d r: return r.ToNurbsCurve();
                case Box b: return Brep.CreateFromBox(b);
            }
            return null;
        }

        public static IGH_GeometricGoo ToGeometricGoo(object data)
        {
            if (data == null) return null;
            if (data is IGH_GeometricGoo goo) return goo;
            object v = Unwrap(data);
            switch (v)
            {
                case IGH_GeometricGoo inner: return inner;
                case Point3d p: return new GH_Point(p);
                case Point pt: return new GH_Point(pt.Location);
                case Vector3d vec: return new GH_Vector(vec);
                case Plane pl: return new GH_Plane(pl);
                case Line l: return new GH_Line(l);
                case Circle c: return new GH_Circle(c);
                case Box b: return new GH_Box(b);
                case Arc a: return new GH_Curve(new ArcCurve(a));
                case Polyline poly: return new GH_Curve(new PolylineCurve(poly));
                case Rectangle3d r: return new GH_Curve(r.ToNurbsCurve());
                case Curve crv: return new GH_Curve(crv);
                case Extrusion e: return new GH_Brep(e.ToBrep(true));
                case Surface s: return new GH_Surface(s);
                case Brep br: return new GH_Brep(br);
                case Mesh m: return new GH_Mesh(m);
            }
            return null;
        }

        // The goo a plain value travels in: numbers, text, colours, paths, geometry; anything else wrapped.
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case int i: return new GH_Integer(i);
                case string s: return new GH_String(s);
                case bool b: return new GH_Boolean(b);
                case Color c: return new GH_Colour(c);
                case Interval iv: return new GH_Interval(iv);
                case GH_Path p: return new GH_StructurePath(p);
                case DisplayMaterial m: return new GH_Material(m);
            }
            return (IGH_Goo)ToGeometricGoo(data) ?? new GH_ObjectWrapper(data);
        }

        // Goo casting: the target may be a goo type, a plain value or a geometry type.
        internal static bool TryConvert(IGH_Goo source, Type target, out object result)
        {
            result = null;
            if (source == null) return false;
            if (target.IsInstanceOfType(source))
            {
                result = source;
                return true;
            }
            object raw = source.ScriptVariable();
            if (raw != null && target.IsInstanceOfType(raw))
            {
                result = raw;
                return true;
            }
            if (typeof(IGH_Goo).IsAssignableFrom(target))
            {
                if (target.IsAbstract || target.IsInterface)
                {
                    result = typeof(IGH_GeometricGoo).IsAssignableFrom(target) ? ToGeometricGoo(source) : null;
                    return result != null && target.IsInstanceOfType(result);
                }
                if (target.GetConstructor(Type.EmptyTypes) == null) return false;
                var goo = (IGH_Goo)Activator.CreateInstance(target);
                if (!goo.CastFrom(source)) return false;
                result = goo;
                return true;
            }
            bool ok = false;
            if (target == typeof(double)) { ok = ToDouble(source, out double v, GH_Conversion.Both); result = v; }
            else if (target == typeof(int)) { ok = ToInt32(source, out int v, GH_Conversion.Both); result = v; }
            else if (target == typeof(string)) { ok = ToString(source, out string v, GH_Conversion.Both); result = v; }
            else if (target == typeof(bool)) { ok = ToBoolean(source, out bool v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Color)) { ok = ToColor(source, out Color v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Point3d)) { Point3d v = Point3d.Unset; ok = ToPoint3d(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Vector3d)) { Vector3d v = Vector3d.Unset; ok = ToVector3d(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Plane)) { Plane v = Plane.Unset; ok = ToPlane(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Line)) { Line v = default(Line); ok = ToLine(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Circle)) { Circle v = default(Circle); ok = ToCircle(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Interval)) { Interval v = Interval.Unset; ok = ToInterval(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Curve)) { Curve v = null; ok = ToCurve(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Surface)) { Surface v = null; ok = ToSurface(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Brep)) { Brep v = null; ok = ToBrep(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(Mesh)) { Mesh v = null; ok = ToMesh(source, ref v, GH_Conversion.Both); result = v; }
            else if (target == typeof(GeometryBase)) { result = ToGeometryBase(source); ok = result != null; }
            else if (target == typeof(object)) { result = raw; ok = raw != null; }
            return ok && result != null;
        }
    }
}
