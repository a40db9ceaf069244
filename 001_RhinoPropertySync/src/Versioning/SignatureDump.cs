/*
 * Builds a JSON snapshot of each component type in this assembly by creating it through its
 * parameterless constructor and reading the inputs and outputs it registers, and can also write
 * that snapshot to disk. BuildJson collects one ComponentRecord per type, with each parameter
 * described by DescribeParam, and wraps them in a SnapshotRecord stamped with FacetVersion.Full.
 * Components are sorted by name and then Guid, so the same assembly yields the same order; only
 * GeneratedUtc differs between runs. A component that cannot be constructed aborts the whole dump
 * with an exception naming its type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Newtonsoft.Json;

namespace RhinoPropertySync.Versioning
{
    /// <summary>
    /// Build-time extractor of a deterministic JSON snapshot of every component's
    /// inputs and outputs in this assembly.
    ///
    /// GH components can be constructed and have their parameters registered without
    /// a Grasshopper document (AddInput/AddOutput touch no host), which lets a
    /// headless build box produce the snapshot.
    /// </summary>
    public static class SignatureDump
    {
        /// <summary>Deterministic JSON snapshot of every component in this assembly.</summary>
        public static string WriteJson(string outputPath)
        {
            var json = BuildJson();
            // The target folder is created first, so writing into a folder that does not exist yet
            // still succeeds. The absolute path is returned for the caller to report.
            var outDir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            Directory.CreateDirectory(outDir);
            File.WriteAllText(outputPath, json);
            return Path.GetFullPath(outputPath);
        }

        public static string BuildJson()
        {
            var components = new List<ComponentRecord>();

            // GetLoadableTypes tolerates types that fail to load, so one broken dependency does
            // not hide every other component.
            foreach (var type in GetLoadableTypes(typeof(SignatureDump).Assembly))
            {
                // Only concrete types implementing IGH_Component that have a public parameterless
                // constructor are dumped; all other types are skipped without notice.
                if (type == null || type.IsAbstract) continue;
                if (!typeof(IGH_Component).IsAssignableFrom(type)) continue;
                if (type.GetConstructor(Type.EmptyTypes) == null) continue;

                IGH_Component instance;
                try
                {
                    // A construction failure is rethrown rather than skipped, so a snapshot never
                    // quietly leaves out a component. The message carries the innermost
                    // exception's text.
                    instance = (IGH_Component)Activator.CreateInstance(type);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Could not instantiate component '{type.Name}' outside Rhino: {ex.GetBaseException().Message}", ex);
                }

                // The Guid is written in the lowercase hyphenated "D" form, so it compares as a
                // plain string and sorts ordinally.
                components.Add(new ComponentRecord
                {
                    Guid = instance.ComponentGuid.ToString("D").ToLowerInvariant(),
                    Name = instance.Name,
                    ClassName = type.Name,
                    Inputs = instance.Params.Input.Select(DescribeParam).ToArray(),
                    Outputs = instance.Params.Output.Select(DescribeParam).ToArray()
                });
            }

            // Ordinal sorting by name, with the Guid breaking ties between components of the same
            // name, makes the order independent of reflection order and of culture.
            var snapshot = new SnapshotRecord
            {
                // FULL version (e.g. 1.2.0-beta.1), not the numeric one.
                Version = FacetVersion.Full,
                GeneratedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ComponentCount = components.Count,
                Components = components
                    .OrderBy(c => c.Name, StringComparer.Ordinal)
                    .ThenBy(c => c.Guid, StringComparer.Ordinal)
                    .ToArray()
            };

            // Indented output keeps each field on its own line, which suits line-based comparison
            // of successive snapshots.
            var settings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            return JsonConvert.SerializeObject(snapshot, settings);
        }

        private static ParamRecord DescribeParam(IGH_Param param)
        {
            return new ParamRecord
            {
                Name = param.Name,
                Type = param.TypeName,
                Access = param.Access.ToString(),
                Optional = param.Optional,
                HasDefault = HasPersistentDefault(param)
            };
        }

        // A parameter counts as having a default when it exposes a positive
        // PersistentDataCount; anything unreadable counts as no default.
        private static bool HasPersistentDefault(IGH_Param param)
        {
            try
            {
                // The property is looked up by name on the runtime parameter type, so any
                // parameter class with a public int PersistentDataCount qualifies. A missing
                // property, a different type or a getter that throws all yield false.
                var member = param.GetType().GetProperty(
                    "PersistentDataCount", BindingFlags.Public | BindingFlags.Instance);
                if (member == null || member.PropertyType != typeof(int)) return false;

                return (int)member.GetValue(param) > 0;
            }
            catch
            {
                return false;
            }
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // On a partial load the exception's Types array holds null for each type that
                // failed; those are filtered out and the rest are returned.
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// Public fields with explicit JSON names keep the output keys fixed and camelCase whatever
        /// the C# field names are.
        /// </summary>
        private sealed class ParamRecord
        {
            [JsonProperty("name")] public string Name;
            [JsonProperty("type")] public string Type;
            [JsonProperty("access")] public string Access;
            [JsonProperty("optional")] public bool Optional;
            [JsonProperty("hasDefault")] public bool HasDefault;
        }

        private sealed class ComponentRecord
        {
            [JsonProperty("guid")] public string Guid;
            [JsonProperty("name")] public string Name;
            [JsonProperty("className")] public string ClassName;
            [JsonProperty("inputs")] public ParamRecord[] Inputs;
            [JsonProperty("outputs")] public ParamRecord[] Outputs;
        }

        private sealed class SnapshotRecord
        {
            [JsonProperty("version")] public string Version;
            [JsonProperty("generatedUtc")] public string GeneratedUtc;
            [JsonProperty("componentCount")] public int ComponentCount;
            [JsonProperty("components")] public ComponentRecord[] Components;
        }
    }
}
