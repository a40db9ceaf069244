// Stand-in for Grasshopper: the path mapper, moving items between data tree paths by source and target masks such as {A;B}(i) -> {B}(i).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    // One side of a mapping: path elements (names bind, numbers must match) and an optional item index.
    public class GH_PathMask
    {
        public GH_PathMask(string mask)
        {
            Mask = mask ?? "";
            string text = Mask.Trim();
            int open = text.IndexOf('{'), close = text.IndexOf('}');
            if (open < 0 || close < open) throw new FormatException("A path mask is written as {A;B}, optionally followed by (i).");
            Elements = text.Substring(open + 1, close - open - 1).Split(';').Select(e => e.Trim()).ToList();
            string rest = text.Substring(close + 1).Trim();
            if (rest.StartsWith("(") && rest.EndsWith(")")) Index = rest.Substring(1, rest.Length - 2).Trim();
        }

        public string Mask { get; }
        public List<string> Elements { get; }
        public string Index { get; }

        public bool Match(GH_Path path, int item, Dictionary<string, int> bound)
        {
            if (Elements.Count == 1 && Elements[0] == "*") return true;
            if (path.Length != Elements.Count) return false;
            for (int k = 0; k < Elements.Count; k++)
            {
                if (!Bind(Elements[k], path[k], bound)) return false;
            }
            return Index == null || Bind(Index, item, bound);
        }

        private static bool Bind(string element, int value, Dictionary<string, int> bound)
        {
            if (element == "?" || element == "*") return true;
            if (int.TryParse(element, NumberStyles.Integer, CultureInfo.InvariantCulture, out int literal)) return literal == value;
            if (bound.TryGetValue(element, out int existing)) return existing == value;
            bound[element] = value;
            return true;
        }

        // Each target element is a bound name or number, optionally plus or minus a number (A+1, B-2).
        public GH_Path Apply(Dictionary<string, int> bound)
        {
            var indices = new int[Elements.Count];
            for (int k = 0; k < Elements.Count; k++) indices[k] = Evaluate(Elements[k], bound);
            return new GH_Path(indices);
        }

        /// <summary>
        /// A target element such as i\3 or i%3 throws here, because only names, numbers, + and -
        /// are understood. Grasshopper's Path Mapper evaluates such elements.
        /// </summary>
        private static int Evaluate(string element, Dictionary<string, int> bound)
        {
            int split = Math.Max(element.LastIndexOf('+'), element.LastIndexOf('-'));
            if (split > 0)
                return Evaluate(element.Substring(0, split).Trim(), bound) + (element[split] == '-' ? -1 : 1) * Evaluate(element.Substring(split + 1).Trim(), bound);
            if (int.TryParse(element, NumberStyles.Integer, CultureInfo.InvariantCulture, out int literal)) return literal;
            if (bound.TryGetValue(element, out int value)) return value;
            throw new FormatException($"The target mask names '{element}', which the source mask does not bind.");
        }
    }

    public class GH_LexerCombo
    {
        public GH_LexerCombo(string source, string target)
        {
            Source = new GH_PathMask(source);
            Target = new GH_PathMask(target);
        }

        public GH_PathMask Source { get; }
        public GH_PathMask Target { get; }
    }

    public class GH_PathMapper : GH_Component
    {
        public GH_PathMapper()
            : base("Path Mapper", "PMapper", "Perform lexical operations on data trees", "Sets", "Tree")
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00030");

        public List<GH_LexerCombo> Lexers { get; } = new List<GH_LexerCombo>();

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "D", "Data to map", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "D", "Mapped data", GH_ParamAccess.tree);
        }

        // Each item goes to the target of the first mapping whose source matches its path; unmatched items are dropped.
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo> data)) return;
            var result = new GH_Structure<IGH_Goo>();
            foreach (GH_Path path in data.Paths)
            {
                List<IGH_Goo> branch = data.get_Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    foreach (GH_LexerCombo lexer in Lexers)
                    {
                        var bound = new Dictionary<string, int>();
                        if (!lexer.Source.Match(path, i, bound)) continue;
                        result.Append(branch[i], lexer.Target.Apply(bound));
                        break;
                    }
                }
            }
            DA.SetDataTree(0, result);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("LexerCount", Lexers.Count);
            for (int i = 0; i < Lexers.Count; i++)
            {
                writer.SetString("Source", i, Lexers[i].Source.Mask);
                writer.SetString("Target", i, Lexers[i].Target.Mask);
            }
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            int count = 0;
            Lexers.Clear();
            if (reader.TryGetInt32("LexerCount", ref count))
            {
                for (int i = 0; i < count; i++) Lexers.Add(new GH_LexerCombo(reader.GetString("Source", i), reader.GetString("Target", i)));
            }
            return base.Read(reader);
        }
    }
}
