/*
 * Converts text items into numbers branch by branch. Tokenize splits each string into tokens, and
 * each token is parsed with the invariant culture, so a dot is the decimal mark. Parsed numbers
 * keep their input path and order. Tokens that fail are counted and reported once as a remark
 * quoting the first one.
 */
using System;
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    /// <summary>Minimal text-to-number parser - newline-separated panel numbers become plain numbers.</summary>
    [System.Runtime.InteropServices.Guid("B94E7A20-3D56-4F18-9C6B-E82D5A01F7C3")]
    public class ParseNumbersComponent : FacadeComponentBase
    {
        public ParseNumbersComponent()
          : base("Parse Numbers", "Parser",
            "Parses panel text into plain numbers - newline-separated (preferred), semicolons or " +
            "comma lists alike; a token with a single comma and no dot reads as a decimal " +
            "(3,5 = 3.5). Tree paths pass through; empty lines are skipped.",
            "Facet", "Data")
        { }

        public override Guid ComponentGuid => new Guid("B94E7A20-3D56-4F18-9C6B-E82D5A01F7C3");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("Parser");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Text", "T", "The text to parse - wire a panel (single- or " +
                "multiline-data, numbers on lines or comma-separated).", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Numbers", "N", "The parsed numbers, on the input's paths.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            // The input is read as a whole tree, so only the first iteration runs.
            if (DA.Iteration > 0) return;
            GH_Structure<GH_String> textTree = null;
            if (!DA.GetDataTree(0, out textTree) || textTree == null) return;

            var output = new GH_Structure<GH_Number>();
            int skipped = 0;
            string firstJunk = null;
            foreach (var path in textTree.Paths)
            {
                // Created for every input path, so a branch with no parsable text still comes out
                // as an empty branch.
                output.EnsurePath(path);
                foreach (var item in textTree.get_Branch(path))
                {
                    var raw = (item as GH_String)?.Value;
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    foreach (var token in Tokenize(raw))
                    {
                        // NumberStyles.Float accepts a sign, surrounding whitespace, a decimal
                        // point and an exponent such as 1e3, but no thousands separators.
                        if (double.TryParse(token, System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out var number))
                            output.Append(new GH_Number(number), path);
                        else
                        {
                            skipped++;
                            if (firstJunk == null) firstJunk = token;
                        }
                    }
                }
            }
            // The count covers the whole tree; only the first failing token is quoted.
            if (skipped > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"{skipped} token(s) did not parse as numbers (first: \"{firstJunk}\") - skipped.");
            DA.SetDataTree(0, output);
        }

        // Per line: one comma + no dot means a decimal (3,5); otherwise commas separate numbers.
        internal static IEnumerable<string> Tokenize(string raw)
        {
            // Carriage returns, line feeds and semicolons all separate entries, and empty segments
            // are dropped. Per segment, "3,5" becomes "3.5", "1,2,3" yields "1", "2" and "3", and
            // "1.5,2" has a dot, so it yields "1.5" and "2". A segment with no comma, such as "7",
            // passes through unchanged.
            foreach (var line in raw.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var s = line.Trim();
                // Skips segments that were only whitespace before trimming.
                if (s.Length == 0) continue;
                int comma = 0;
                foreach (var c in s) if (c == ',') comma++;
                if (comma == 1 && s.IndexOf('.') < 0)
                    yield return s.Replace(',', '.');
                else if (comma > 0)
                {
                    // Empty pieces between adjacent commas are dropped, as are pieces that are
                    // blank after trimming.
                    foreach (var part in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var p = part.Trim();
                        if (p.Length > 0) yield return p;
                    }
                }
                else
                    yield return s;
            }
        }
    }
}
