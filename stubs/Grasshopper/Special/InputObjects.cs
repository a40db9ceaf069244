// Stand-in for Grasshopper: the canvas input objects (number slider, boolean toggle, colour swatch, button, panel, value list) that output the value they hold.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy
    {
        Float = 0,
        Integer = 1,
        Even = 2,
        Odd = 3
    }

    // The range and value of a slider: every value set is rounded to the accuracy and clamped to the range.
    public class GH_SliderBase
    {
        private decimal m_min = 0m;
        private decimal m_max = 1m;
        private decimal m_value = 0.25m;
        private int m_decimals = 3;
        private GH_SliderAccuracy m_type = GH_SliderAccuracy.Float;

        public decimal Minimum
        {
            get => m_min;
            set
            {
                m_min = value;
                if (m_max < m_min) m_max = m_min;
                m_value = Fit(m_value);
            }
        }

        public decimal Maximum
        {
            get => m_max;
            set
            {
                m_max = value;
                if (m_min > m_max) m_min = m_max;
                m_value = Fit(m_value);
            }
        }

        public decimal Value
        {
            get => m_value;
            set => m_value = Fit(value);
        }

        public int DecimalPlaces
        {
            get => m_type == GH_SliderAccuracy.Float ? m_decimals : 0;
            set
            {
                m_decimals = Math.Max(0, Math.Min(12, value));
                m_value = Fit(m_value);
            }
        }

        public GH_SliderAccuracy Type
        {
            get => m_type;
            set
            {
                m_type = value;
                m_value = Fit(m_value);
            }
        }

        private decimal Fit(decimal v)
        {
            switch (m_type)
            {
                case GH_SliderAccuracy.Integer:
                    v = Math.Round(v, 0, MidpointRounding.AwayFromZero);
                    break;
                case GH_SliderAccuracy.Even:
                    v = 2 * Math.Round(v / 2, 0, MidpointRounding.AwayFromZero);
                    break;
                case GH_SliderAccuracy.Odd:
                    v = 2 * Math.Round((v - 1) / 2, 0, MidpointRounding.AwayFromZero) + 1;
                    break;
                default:
                    v = Math.Round(v, m_decimals, MidpointRounding.AwayFromZero);
                    break;
            }
            if (v < m_min) v = m_min;
            if (v > m_max) v = m_max;
            return v;
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider()
            : base(new GH_InstanceDescription("Number Slider", "", "Numeric slider for single values", "Params", "Input"))
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00001");

        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        // Setting the value changes the slider only; the caller expires the solution.
        public decimal CurrentValue
        {
            get => Slider.Value;
            set => SetSliderValue(value);
        }

        public bool SetSliderValue(decimal value)
        {
            decimal before = Slider.Value;
            Slider.Value = value;
            return Slider.Value != before;
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            m_data.Append(new GH_Number((double)Slider.Value), new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            GH_IWriter chunk = writer.CreateChunk("Slider");
            chunk.SetDecimal("Min", Slider.Minimum);
            chunk.SetDecimal("Max", Slider.Maximum);
            chunk.SetInt32("Digits", Slider.DecimalPlaces);
            chunk.SetInt32("Type", (int)Slider.Type);
            chunk.SetDecimal("Value", Slider.Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            GH_IReader chunk = reader.FindChunk("Slider");
            if (chunk == null) return true;
            Slider.Type = (GH_SliderAccuracy)chunk.GetInt32("Type");
            Slider.Minimum = chunk.GetDecimal("Min");
            Slider.Maximum = chunk.GetDecimal("Max");
            Slider.DecimalPlaces = chunk.GetInt32("Digits");
            Slider.Value = chunk.GetDecimal("Value");
            return true;
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        private bool m_value;

        public GH_BooleanToggle()
            : base(new GH_InstanceDescription("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input"))
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00002");

        public bool Value
        {
            get => m_value;
            set => m_value = value;
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            m_data.Append(new GH_Boolean(m_value), new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("ToggleValue", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            reader.TryGetBoolean("ToggleValue", ref m_value);
            return true;
        }
    }

    public class GH_ColourSwatch : GH_Param<GH_Colour>
    {
        private Color m_colour = Color.Black;

        public GH_ColourSwatch()
            : base(new GH_InstanceDescription("Colour Swatch", "Swatch", "Colour (palette) swatch", "Params", "Input"))
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00003");

        public Color SwatchColour
        {
            get => m_colour;
            set => m_colour = value;
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            m_data.Append(new GH_Colour(m_colour), new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetDrawingColor("SwatchColour", m_colour);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            reader.TryGetDrawingColor("SwatchColour", ref m_colour);
            return true;
        }
    }

    // Outputs true while held down, false otherwise.
    public class GH_ButtonObject : GH_Param<GH_Boolean>
    {
        public GH_ButtonObject()
            : base(new GH_InstanceDescription("Button", "Button", "Button object with two values", "Params", "Input"))
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00004");

        public bool ButtonDown { get; set; }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            // In this stub a button always gives the boolean false when up and true when held
            // down. Grasshopper's button instead evaluates its configurable normal and pressed
            // expressions, so its two output values need not be booleans.
            m_data.Append(new GH_Boolean(ButtonDown), new GH_Path(0));
        }
    }

    public class GH_PanelProperties
    {
        // With Multiline on the whole text is one item; off, every line is an item of its own.
        public bool Multiline { get; set; } = true;
    }

    // A panel shows what is wired into it, or outputs its own text when nothing is.
    public class GH_Panel : GH_Param<GH_String>
    {
        private string m_text = "";

        public GH_Panel()
            : base(new GH_InstanceDescription("Panel", "", "A panel for custom notes and text values", "Params", "Input"))
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00005");

        public GH_PanelProperties Properties { get; } = new GH_PanelProperties();

        public string UserText
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            var path = new GH_Path(0);
            if (string.IsNullOrEmpty(m_text)) return;
            if (Properties.Multiline)
            {
                m_data.Append(new GH_String(m_text), path);
                return;
            }
            foreach (string line in m_text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                m_data.Append(new GH_String(line), path);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("UserText", m_text);
            writer.SetBoolean("Multiline", Properties.Multiline);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            reader.TryGetString("UserText", ref m_text);
            bool multiline = true;
            if (reader.TryGetBoolean("Multiline", ref multiline)) Properties.Multiline = multiline;
            return true;
        }
    }

    public enum GH_ValueListMode
    {
        CheckList = 0,
        DropDown = 1,
        Sequence = 2,
        Cycle = 3
    }

    // One named constant of a value list; its value is its expression evaluated.
    public class GH_ValueListItem
    {
        private string m_expression;
        private string m_evaluated;
        private IGH_Goo m_value;

        public GH_ValueListItem()
        {
        }

        public GH_ValueListItem(string name, string expression)
        {
            Name = name;
            m_expression = expression;
        }

        public string Name { get; set; }
        public bool Selected { get; set; }

        public string Expression
        {
            get => m_expression;
            set => m_expression = value;
        }

        public IGH_Goo Value
        {
            get
            {
                if (m_value == null || m_evaluated != m_expression)
                {
                    m_evaluated = m_expression;
                    m_value = ValueListExpression.Evaluate(m_expression);
                }
                return m_value;
            }
        }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        private readonly List<GH_ValueListItem> m_items = new List<GH_ValueListItem>();

        public GH_ValueList()
            : base(new GH_InstanceDescription("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input"))
        {
            string[] names = { "One", "Two", "Three", "Four" };
            for (int i = 0; i < names.Length; i++) m_items.Add(new GH_ValueListItem(names[i], (i + 1).ToString(CultureInfo.InvariantCulture)));
            m_items[0].Selected = true;
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00006");

        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;

        public List<GH_ValueListItem> ListItems => m_items;

        public List<GH_ValueListItem> SelectedItems => m_items.Where(i => i.Selected).ToList();

        public GH_ValueListItem FirstSelectedItem => m_items.FirstOrDefault(i => i.Selected);

        public int FirstSelectedIndex => m_items.FindIndex(i => i.Selected);

        // Selects one item and clears the others; the caller expires the solution.
        public void SelectItem(int index)
        {
            if (index < 0 || index >= m_items.Count) return;
            for (int i = 0; i < m_items.Count; i++) m_items[i].Selected = i == index;
        }

        public void ToggleItem(int index)
        {
            if (index < 0 || index >= m_items.Count) return;
            if (ListMode == GH_ValueListMode.CheckList) m_items[index].Selected = !m_items[index].Selected;
            else SelectItem(index);
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            var path = new GH_Path(0);
            IEnumerable<GH_ValueListItem> chosen = ListMode == GH_ValueListMode.CheckList
                ? SelectedItems
                : (FirstSelectedItem == null ? Enumerable.Empty<GH_ValueListItem>() : new[] { FirstSelectedItem });
            foreach (GH_ValueListItem item in chosen)
            {
                IGH_Goo value = item.Value;
                if (value == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Expression of item '{item.Name}' could not be evaluated: {item.Expression}");
                    continue;
                }
                m_data.Append(value.Duplicate(), path);
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ListMode", (int)ListMode);
            writer.SetInt32("ListCount", m_items.Count);
            for (int i = 0; i < m_items.Count; i++)
            {
                GH_IWriter chunk = writer.CreateChunk("ListItem", i);
                chunk.SetString("Name", m_items[i].Name ?? "");
                chunk.SetString("Expression", m_items[i].Expression ?? "");
                chunk.SetBoolean("Selected", m_items[i].Selected);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int mode = (int)ListMode, count = 0;
            if (reader.TryGetInt32("ListMode", ref mode)) ListMode = (GH_ValueListMode)mode;
            if (!reader.TryGetInt32("ListCount", ref count)) return true;
            m_items.Clear();
            for (int i = 0; i < count; i++)
            {
                GH_IReader chunk = reader.FindChunk("ListItem", i);
                if (chunk == null) continue;
                m_items.Add(new GH_ValueListItem(chunk.GetString("Name"), chunk.GetString("Expression")) { Selected = chunk.GetBoolean("Selected") });
            }
            return true;
        }
    }

    // Value-list expressions: a quoted text, true/false, or arithmetic on numbers (+ - * / % ^, brackets, pi, e).
    internal static class ValueListExpression
    {
        public static IGH_Goo Evaluate(string expression)
        {
            if (expression == null) return null;
            string t = expression.Trim();
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"' && t.IndexOf('"', 1) == t.Length - 1)
                return new GH_String(t.Substring(1, t.Length - 2));
            if (t.Equals("true", StringComparison.OrdinalIgnoreCase)) return new GH_Boolean(true);
            if (t.Equals("false", StringComparison.OrdinalIgnoreCase)) return new GH_Boolean(false);
            // Anything else goes to this stub's small parser. It knows arithmetic, brackets and
            // the names pi and e, so any function call or other name makes it give null.
            // Grasshopper instead evaluates value-list expressions with its full expression
            // language, which also has functions.
            var parser = new Parser(t);
            double? v = parser.Run();
            return v.HasValue ? new GH_Number(v.Value) : null;
        }

        private sealed class Parser
        {
            private readonly string m_text;
            private int m_pos;

            public Parser(string text)
            {
                m_text = text;
            }

            public double? Run()
            {
                try
                {
                    double v = Sum();
                    Skip();
                    return m_pos == m_text.Length && !double.IsNaN(v) ? v : (double?)null;
                }
                catch (FormatException)
                {
                    return null;
                }
            }

            private void Skip()
            {
                while (m_pos < m_text.Length && char.IsWhiteSpace(m_text[m_pos])) m_pos++;
            }

            private bool Eat(char c)
            {
                Skip();
                if (m_pos < m_text.Length && m_text[m_pos] == c)
                {
                    m_pos++;
                    return true;
                }
                return false;
            }

            private double Sum()
            {
                double v = Product();
                while (true)
                {
                    if (Eat('+')) v += Product();
                    else if (Eat('-')) v -= Product();
                    else return v;
                }
            }

            private double Product()
            {
                double v = Power();
                while (true)
                {
                    if (Eat('*')) v *= Power();
                    else if (Eat('/')) v /= Power();
                    else if (Eat('%')) v %= Power();
                    else return v;
                }
            }

            private double Power()
            {
                double b = Unary();
                return Eat('^') ? Math.Pow(b, Power()) : b;
            }

            private double Unary()
            {
                if (Eat('-')) return -Unary();
                if (Eat('+')) return Unary();
                return Atom();
            }

            private double Atom()
            {
                if (Eat('('))
                {
                    double v = Sum();
                    if (!Eat(')')) throw new FormatException();
                    return v;
                }
                Skip();
                int start = m_pos;
                if (m_pos < m_text.Length && char.IsLetter(m_text[m_pos]))
                {
                    while (m_pos < m_text.Length && char.IsLetter(m_text[m_pos])) m_pos++;
                    switch (m_text.Substring(start, m_pos - start).ToLowerInvariant())
                    {
                        case "pi": return Math.PI;
                        case "e": return Math.E;
                        default: throw new FormatException();
                    }
                }
                while (m_pos < m_text.Length && (char.IsDigit(m_text[m_pos]) || m_text[m_pos] == '.'
                    || ((m_text[m_pos] == 'e' || m_text[m_pos] == 'E') && m_pos + 1 < m_text.Length && (char.IsDigit(m_text[m_pos + 1]) || m_text[m_pos + 1] == '-' || m_text[m_pos + 1] == '+'))
                    || ((m_text[m_pos] == '-' || m_text[m_pos] == '+') && m_pos > start && (m_text[m_pos - 1] == 'e' || m_text[m_pos - 1] == 'E'))))
                {
                    m_pos++;
                }
                if (m_pos == start) throw new FormatException();
                return double.Parse(m_text.Substring(start, m_pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }
    }
}
