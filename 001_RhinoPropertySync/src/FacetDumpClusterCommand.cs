/*
 * Serialises the one selected Grasshopper cluster into an indented JSON file. RunCommand first
 * requires an active document with exactly one selected top-level cluster. It then wraps
 * BuildNode's result in a header object and writes it next to the saved .gh file, or into "Facet
 * Dumps" under My Documents. BuildNode records identity and canvas position for every object. It
 * adds wiring, script text and expressions for components, values for parameters and member GUIDs
 * for groups, and recurses into each nested cluster's inner document so the whole hierarchy ends
 * up in one tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;

namespace RhinoPropertySync
{
    public class FacetDumpClusterCommand : Command
    {
        public FacetDumpClusterCommand()
        {
            Instance = this;
        }

        public static FacetDumpClusterCommand Instance
        {
            get;
            private set;
        }

        public override string EnglishName => "FacetDumpCluster";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GH_Document ghDoc = Instances.ActiveDocument;
            if (ghDoc == null)
            {
                RhinoApp.WriteLine("Facet: no active Grasshopper document. Open your script first.");
                return Result.Failure;
            }

            // Only top-level objects of the active document are searched, so a cluster nested
            // inside another cluster cannot be chosen.
            List<GH_Cluster> selected = ghDoc.Objects
                .OfType<GH_Cluster>()
                .Where(c => c.Attributes.Selected)
                .ToList();

            if (selected.Count == 0)
            {
                RhinoApp.WriteLine("Facet: select exactly one cluster on the Grasshopper canvas, then run this command again.");
                return Result.Failure;
            }
            if (selected.Count > 1)
            {
                RhinoApp.WriteLine("Facet: multiple clusters are selected - select just the one you want to dump.");
                return Result.Failure;
            }

            GH_Cluster cluster = selected[0];
            JObject root = new JObject
            {
                ["facetDumpVersion"] = 1,
                ["generatedUtc"] = DateTime.UtcNow.ToString("o"),
                ["sourceFile"] = ghDoc.FilePath,
                ["cluster"] = BuildNode(cluster)
            };

            // An unsaved document has an empty FilePath, which sends the output to the My
            // Documents fallback. CreateDirectory does nothing if the folder already exists.
            string outDir = !string.IsNullOrEmpty(ghDoc.FilePath)
                ? Path.GetDirectoryName(ghDoc.FilePath)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Facet Dumps");
            Directory.CreateDirectory(outDir);

            // Splitting on invalid file-name characters and rejoining with underscores replaces
            // each such character, so "Bay/Type A" becomes "Bay_Type A" and "a//b" becomes "a__b".
            // A null nickname becomes "Cluster".
            string invalid = string.Join("_", (cluster.NickName ?? "Cluster").Split(Path.GetInvalidFileNameChars()));
            // The stamp uses local time to the second, while the header records UTC. Two dumps of
            // the same cluster within one second get the same name, and WriteAllText replaces the
            // earlier file.
            string fileName = $"{invalid}_dump_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            string outPath = Path.Combine(outDir, fileName);

            File.WriteAllText(outPath, root.ToString(Formatting.Indented));

            RhinoApp.WriteLine($"Facet: dumped cluster '{cluster.NickName}' to {outPath}");
            return Result.Success;
        }

        /// <summary>
        /// The order of checks decides the kind: groups first, then components, then parameters,
        /// and anything else is tagged "other" with only the common fields. GH_Cluster is a
        /// component, so clusters take the component branch.
        /// </summary>
        private JObject BuildNode(IGH_DocumentObject obj)
        {
            var pivot = obj.Attributes.Pivot;
            var node = new JObject
            {
                ["guid"] = obj.InstanceGuid.ToString(),
                ["clrType"] = obj.GetType().FullName,
                ["name"] = obj.Name,
                ["nickname"] = obj.NickName,
                ["pivot"] = new JObject { ["x"] = pivot.X, ["y"] = pivot.Y }
            };

            if (obj is GH_Group gp)
            {
                node["kind"] = "group";
                node["groupObjectGuids"] = new JArray(gp.ObjectIDs.Select(g => g.ToString()));
                return node;
            }

            if (obj is IGH_Component comp)
            {
                node["kind"] = "component";

                // Each input lists the InstanceGuids of its source parameters. These match the
                // "guid" written for outputs and for parameter nodes, so the wiring can be rebuilt
                // by GUID lookup across the dump.
                node["inputs"] = new JArray(comp.Params.Input.Select(p => new JObject
                {
                    ["guid"] = p.InstanceGuid.ToString(),
                    ["nickname"] = p.NickName,
                    ["typeName"] = p.TypeName,
                    ["sources"] = new JArray(p.Sources.Select(s => s.InstanceGuid.ToString()))
                }));

                node["outputs"] = new JArray(comp.Params.Output.Select(p => new JObject
                {
                    ["guid"] = p.InstanceGuid.ToString(),
                    ["nickname"] = p.NickName,
                    ["typeName"] = p.TypeName
                }));

                JObject scriptSource = TryExtractScriptSource(obj);
                if (scriptSource != null)
                    node["scriptSource"] = scriptSource;

                // Any component type with a public string Expression property is covered through
                // reflection. A missing or empty expression adds no key.
                var exprProp = obj.GetType().GetProperty("Expression", BindingFlags.Public | BindingFlags.Instance);
                if (exprProp?.GetValue(obj) is string expr && !string.IsNullOrEmpty(expr))
                    node["expression"] = expr;

                if (obj is GH_Cluster innerCluster)
                {
                    // The recursion through BuildNode visits every inner object, including
                    // clusters nested further down.
                    GH_Document innerDoc = innerCluster.Document(null);
                    if (innerDoc != null)
                        node["nestedDocument"] = new JArray(innerDoc.Objects.Select(BuildNode));
                    else
                        node["nestedDocumentError"] = "Could not open cluster contents (it may be password-protected).";
                }
                return node;
            }

            if (obj is IGH_Param param)
            {
                node["kind"] = "param";
                node["typeName"] = param.TypeName;
                node["sources"] = new JArray(param.Sources.Select(s => s.InstanceGuid.ToString()));
                // This key is always present for parameters; types that ExtractPersistentData does
                // not match give an empty object.
                node["persistentData"] = ExtractPersistentData(param);
                return node;
            }

            node["kind"] = "other";
            return node;
        }

        private JObject ExtractPersistentData(IGH_Param obj)
        {
            var pd = new JObject();

            // Only the special parameter types listed below contribute values, and the first case
            // matching the runtime type wins.
            switch (obj)
            {
                case GH_NumberSlider slider:
                    // Slider bounds and value are stored as ToString text, while decimal places
                    // stay numeric.
                    pd["min"] = slider.Slider.Minimum.ToString();
                    pd["max"] = slider.Slider.Maximum.ToString();
                    pd["value"] = slider.CurrentValue.ToString();
                    pd["decimalPlaces"] = slider.Slider.DecimalPlaces;
                    break;

                case GH_BooleanToggle toggle:
                    pd["value"] = toggle.Value;
                    break;

                case GH_Panel panel:
                    pd["text"] = panel.UserText;
                    break;

                case GH_ValueList valueList:
                    pd["items"] = new JArray(valueList.ListItems.Select(i => new JObject
                    {
                        ["name"] = i.Name,
                        ["expression"] = i.Expression,
                        ["selected"] = i.Selected
                    }));
                    break;

                case GH_ColourSwatch swatch:
                    // ToArgb packs alpha, red, green and blue into one signed 32-bit integer.
                    pd["argb"] = swatch.SwatchColour.ToArgb();
                    break;

                case GH_PathMapper pm:
                    // A null source or target lexer becomes JSON null instead of throwing.
                    pd["mappings"] = new JArray(pm.Lexers.Select(l => new JObject
                    {
                        ["source"] = l.Source?.Mask,
                        ["target"] = l.Target?.Mask
                    }));
                    break;
            }

            return pd;
        }

        private JObject TryExtractScriptSource(object obj)
        {
            // Classic script components are tried first; the unified lookup runs only when no
            // ScriptSource value is found.
            JObject legacy = TryExtractClassicScriptSource(obj);
            if (legacy != null)
                return legacy;

            return TryExtractUnifiedScriptSource(obj);
        }

        private JObject TryExtractClassicScriptSource(object obj)
        {
            var type = obj.GetType();
            // Every value here is read by property name, so a missing property gives a null JSON
            // value rather than an exception.
            var scriptSourceProp = type.GetProperty("ScriptSource", BindingFlags.Public | BindingFlags.Instance);
            object scriptSource = scriptSourceProp?.GetValue(obj);
            if (scriptSource == null)
                return null;

            var sourceType = scriptSource.GetType();
            string Get(string name) =>
                sourceType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(scriptSource) as string;

            string language = type.GetProperty("Language", BindingFlags.Public | BindingFlags.Instance)?.GetValue(obj)?.ToString();

            return new JObject
            {
                ["language"] = language,
                ["usingCode"] = Get("UsingCode"),
                ["scriptCode"] = Get("ScriptCode"),
                ["additionalCode"] = Get("AdditionalCode")
            };
        }

        private JObject TryExtractUnifiedScriptSource(object obj)
        {
            // The interface is matched by its full name, so no compile-time reference to its
            // assembly is needed. A component that does not implement it returns null.
            Type scriptInterface = obj.GetType().GetInterfaces()
                .FirstOrDefault(i => i.FullName == "RhinoCodePlatform.GH.IScriptComponent");
            if (scriptInterface == null)
                return null;

            string text = scriptInterface.GetProperty("Text")?.GetValue(obj) as string;
            var langSpec = scriptInterface.GetProperty("LanguageSpec")?.GetValue(obj);

            return new JObject
            {
                ["language"] = langSpec?.ToString(),
                ["scriptCode"] = text
            };
        }
    }
}
