/*
 * Resolves per-surface values by overriding a tree of defaults with user text, branch by branch,
 * and reports which branches were overridden. The Default branch at a path is used as that
 * branch's fallback, and the first Default branch is used when the path has no match. The output
 * paths follow the user-text tree. When parsing is on, string defaults are expanded into numbers
 * the same way user text is, so either source gives the same value shape downstream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace RhinoPropertySync
{
    // Per-surface user-text override with safe fallback:
    //  - empty/whitespace/null user text -> Default
    //  - invalid text (any typo, e.g. "A.60, 0.60") -> Default  <- the safety net
    //  - T paths that don't exist in D -> D's first branch
    //  - Parse=true: user text split on commas into a NUMBER list (values may
    //    span multiple items), any typo fallback. Parse=false: raw text passes
    //    through (for floor-stack notation like "5, 0.60(corridor), AG, 0.60").
    [Guid("B95D3E71-6C28-4F4A-A0D9-84E2C7F1B356")]
    public class OverrideComponent : RhinoPropertySync.Licensing.FacadeComponentBase
    {
        public OverrideComponent()
            : base("Facet Override", "Override",
                "Per-surface user-text override with safe fallback: empty or invalid user text yields the defaults. Parse=true splits comma-separated numbers (typos fall back); Parse=false passes raw text (e.g. floor-stack notation).",
                "Facet", "Data")
        {
        }

        /// <summary>
        /// Must stay equal to the Guid attribute on the class, because saved definitions find the
        /// component by this identifier.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B95D3E71-6C28-4F4A-A0D9-84E2C7F1B356");
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => FacetComponentIcons.Get("Override");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("UserText", "T",
                "User text value(s), one branch per surface. Empty/whitespace/null items are ignored; a branch with no real value falls back to Default.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter("Default", "D",
                "Default value(s): the branch at the same path as T serves as that branch's fallback, else the first branch (one global default).",
                GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Parse", "P",
                "True: parse comma-separated numbers from the user text (any typo falls back to Default). False: pass the raw text through.",
                GH_ParamAccess.item, true);
            // Only T is optional: a missing D ends the solve, and P falls back to true.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Values", "V",
                "Resolved values per branch: parsed numbers or raw text where overridden, Default otherwise.",
                GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Overridden", "O",
                "Per branch: true when user text replaced the defaults (typo fallbacks read false).",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            GH_Structure<GH_String> tTree = null;
            DA.GetDataTree(0, out tTree); // optional input
            GH_Structure<IGH_Goo> defaultTree;
            // Without defaults nothing is output, even when user text is present.
            if (!DA.GetDataTree(1, out defaultTree) || defaultTree == null) return;
            bool parse = true;

            List<IGH_Goo> ParseStringDefaults(List<IGH_Goo> branch)
            {
                // The same list instance is returned unchanged.
                if (!parse) return branch;
                // "5, 0.60, 0.60" survived the Default round-trip as a single
                // GH_String; expand it into the resolved-value shape so downstream
                // consumers see the same parsed numbers a user-text override would.
                var expanded = new List<IGH_Goo>();
                foreach (var item in branch)
                {
                    if (item is GH_String gs && !string.IsNullOrWhiteSpace(gs.Value))
                    {
                        var nums = new List<double>();
                        bool ok = true;
                        // Only spaces are removed, so a tab or other whitespace inside a number
                        // makes the parse fail. Empty pieces from ",," or a trailing comma are
                        // skipped.
                        foreach (var p in gs.Value.Replace(" ", "").Split(','))
                        {
                            if (p.Length == 0) continue;
                            // One bad piece keeps that whole string as its original GH_String
                            // rather than keeping a partial list of numbers. For example, "5,
                            // 0.60, 0.60" becomes 5, 0.6, 0.6, while "5, AG" stays as text.
                            if (!double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) { ok = false; break; }
                            nums.Add(v);
                        }
                        if (ok && nums.Count > 0)
                        {
                            foreach (double v in nums) expanded.Add(new GH_Number(v));
                            continue;
                        }
                    }
                    expanded.Add(item);
                }
                return expanded;
            }
            // For example, if D has {0;0} and {0;1} and T asks for {0;2}, the fallback is {0;0}'s
            // items. When D has no branches, the fallback is an empty list.
            List<IGH_Goo> DefaultsFor(GH_Path path) =>
                defaultTree.PathExists(path)
                    ? ParseStringDefaults(defaultTree.get_Branch(path).Cast<IGH_Goo>().ToList())
                    : (defaultTree.PathCount > 0
                        ? ParseStringDefaults(defaultTree.Branches[0].Cast<IGH_Goo>().ToList())
                        : new List<IGH_Goo>());

            DA.GetData(2, ref parse);

            var result = new GH_Structure<IGH_Goo>();
            var flags = new GH_Structure<GH_Boolean>();
            // The output takes D's paths here, and every flag is false.
            if (tTree == null || tTree.IsEmpty)
            {
                // No override text at all: pure defaults pass-through.
                foreach (var p in defaultTree.Paths)
                {
                    result.AppendRange(ParseStringDefaults(defaultTree.get_Branch(p).Cast<IGH_Goo>().ToList()), p);
                    flags.Append(new GH_Boolean(false), p);
                }
                DA.SetDataTree(0, result);
                DA.SetDataTree(1, flags);
                return;
            }

            // The result tree mirrors T's paths, so a D branch whose path is not in T is dropped.
            foreach (var path in tTree.Paths)
            {
                // Collect real values; empties/nulls are ignored outright.
                var texts = new List<string>();
                foreach (var goo in tTree.get_Branch(path))
                {
                    // Any item that is not a GH_String becomes null and is ignored the same way
                    // blanks are.
                    string t = (goo as GH_String)?.Value;
                    if (!string.IsNullOrWhiteSpace(t)) texts.Add(t.Trim());
                }

                bool overridden = false;
                if (texts.Count == 0)
                {
                    result.AppendRange(DefaultsFor(path), path);
                }
                else if (!parse)
                {
                    // Each non-blank item is kept trimmed and is not split on commas.
                    foreach (var t in texts) result.Append(new GH_String(t), path);
                    overridden = true;
                }
                else
                {
                    var nums = new List<double>();
                    bool ok = true;
                    foreach (var t in texts)
                    {
                        // Items are merged into one list, so the texts ["1,2", "3"] give 1, 2, 3
                        // on that path.
                        foreach (var p in t.Replace(" ", "").Split(','))
                        {
                            if (p.Length == 0) continue;
                            if (!double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) { ok = false; break; }
                            nums.Add(v);
                        }
                        // A typo in any item sends the whole branch to the fallback. For example,
                        // ["1", "A"] gives the defaults, not 1.
                        if (!ok) break;
                    }
                    // Text made only of commas parses as zero numbers and also falls back.
                    if (ok && nums.Count > 0)
                    {
                        foreach (double v in nums) result.Append(new GH_Number(v), path);
                        overridden = true;
                    }
                    else
                    {
                        result.AppendRange(DefaultsFor(path), path);
                    }
                }
                // Exactly one flag per T branch, at the same path as its values.
                flags.Append(new GH_Boolean(overridden), path);
            }
            DA.SetDataTree(0, result);
            DA.SetDataTree(1, flags);
        }
    }
}
