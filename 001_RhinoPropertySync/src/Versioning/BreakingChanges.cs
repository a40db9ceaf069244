/*
 * Lazily loads the embedded breaking-changes journal once, under a lock, into a map from component
 * Guid to its entries, then answers lookups by Guid and reports whether any entry exists. Entries
 * with an empty Guid or an unparseable ChangedIn are dropped. A missing resource or a failed read
 * leaves an empty map, so callers see no entries rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace RhinoPropertySync.Versioning
{
    internal sealed class BreakingChangeEntry
    {
        [JsonProperty("guid")] public Guid Guid { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("changedIn")] public string ChangedIn { get; set; }
        [JsonProperty("note")] public string Note { get; set; }

        // Numeric form of ChangedIn for comparison against saved versions.
        [JsonIgnore] public Version ChangedInNumeric { get; set; }
    }

    /// <summary>
    /// The per-component behaviour journal (breaking-changes.json), embedded as a
    /// resource. "Breaking" here means "this component's observable behaviour
    /// changed", not the strict code definition.
    /// </summary>
    internal static class BreakingChanges
    {
        /// <summary>
        /// Null until the first load completes; after that it is assigned once and only read.
        /// </summary>
        private static Dictionary<Guid, List<BreakingChangeEntry>> _byGuid;
        private static readonly object _gate = new object();

        public static IReadOnlyList<BreakingChangeEntry> For(Guid componentId)
        {
            EnsureLoaded();
            // An unknown Guid gets the shared empty array rather than null, so callers can
            // enumerate the result directly.
            return _byGuid.TryGetValue(componentId, out var entries) ? entries : None;
        }

        public static bool AnyRecorded
        {
            get
            {
                EnsureLoaded();
                return _byGuid.Count > 0;
            }
        }

        private static void EnsureLoaded()
        {
            // Double-checked locking: the unlocked test skips the lock once the map is loaded, and
            // the second test inside the lock stops two threads from both building it.
            if (_byGuid != null) return;
            lock (_gate)
            {
                if (_byGuid != null) return;

                var byGuid = new Dictionary<Guid, List<BreakingChangeEntry>>();
                try
                {
                    var assembly = typeof(BreakingChanges).Assembly;
                    using (var stream = assembly.GetManifestResourceStream("Facet.breaking-changes.json"))
                    {
                        if (stream != null)
                        {
                            string json;
                            using (var reader = new StreamReader(stream)) json = reader.ReadToEnd();
                            var entries = JsonConvert.DeserializeObject<List<BreakingChangeEntry>>(json)
                                          ?? new List<BreakingChangeEntry>();
                            foreach (var rawEntry in entries)
                            {
                                // An entry without a Guid cannot be matched to any component, so
                                // it is skipped.
                                if (rawEntry == null || rawEntry.Guid == Guid.Empty) continue;
                                // ParseNumeric reduces "1.2.0-beta.1" to 1.2.0. Entries it
                                // rejects, such as a single part like "1", are skipped, so every
                                // stored entry has a non-null ChangedInNumeric for VersionGuard to
                                // compare against saved versions.
                                rawEntry.ChangedInNumeric = FacetVersion.ParseNumeric(rawEntry.ChangedIn);
                                if (rawEntry.ChangedInNumeric == null) continue;

                                // Several entries can share one Guid; each is appended to that
                                // component's list in journal order.
                                if (!byGuid.TryGetValue(rawEntry.Guid, out var list))
                                    byGuid[rawEntry.Guid] = list = new List<BreakingChangeEntry>();
                                list.Add(rawEntry);
                            }
                        }
                    }
                }
                catch
                {
                    // A missing/unreadable journal must never break component load -
                    // worst case the runtime guard has nothing to reason over yet.
                }

                // Assigned even when the resource is missing or reading threw, so a failed load is
                // not retried and AnyRecorded reports false from then on.
                _byGuid = byGuid;
            }
        }

        private static readonly BreakingChangeEntry[] None = new BreakingChangeEntry[0];
    }
}
