/*
 * Keeps user preferences and a recent-scripts list in memory, mirrored to a JSON settings file in
 * the user's application data folder. Every public getter and setter first calls EnsureLoaded,
 * which re-reads the file only when its last-write timestamp differs from the one stored at the
 * last load or save, so edits made outside the program are picked up. Setters clamp or normalise
 * the incoming value, return early when nothing changes, and otherwise rewrite the whole file
 * through Save. The Solar setters also raise SolarSettingsChanged. Read and write failures are
 * swallowed, and the in-memory values stay in use; FacetSettingsCommand opens the settings window
 * from Rhino.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoPropertySync
{
    // Small user preferences and the recent-scripts list, persisted
    // together as JSON in the user's application data folder.
    static class FacetSettings
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Facet", "settings.json");

        private static bool _applyMaterialColor = true;
        /// <summary>
        /// Only 1, 2 or 4 is ever held here; on disk the value is the word low, medium or high,
        /// mapped by EnsureLoaded and Save.
        /// </summary>
        private static int _sunDensityFactor = 1;   // 1 low, 2 medium, 4 high
        private static string _lastEpwPath = "";
        private static string _toolbarShownForVersion = "";
        private static double _solarAlbedo = 0.2;
        private static bool _solarColorLocal = true;
        private static bool _solarSamplePoints = false;
        private static bool _solarLabels = true;
        private static bool _solarLabelsOccluded = true;
        /// <summary>
        /// Most recent first and capped at MaxRecentScripts. RecentScripts hands out this list
        /// object itself, and a reload assigns a new list rather than refilling this one.
        /// </summary>
        private static System.Collections.Generic.List<string> _recentScripts
            = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Set even when the file is missing or fails to parse, so callers get the field defaults
        /// instead of an error.
        /// </summary>
        private static bool _loadedOnce;
        /// <summary>
        /// Timestamp of the file as last read or written here; it stays DateTime.MinValue until the
        /// first successful load or save.
        /// </summary>
        private static DateTime _loadedStampUtc = DateTime.MinValue;
        private const int MaxRecentScripts = 8;

        /// <summary>Facet scripts as last saved, most recent first.
        /// Entries are filtered to those whose file still exists at
        /// read time - files get moved, renamed, deleted.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> RecentScripts
        {
            get
            {
                EnsureLoaded();
                // Pruning runs on every read, and the file is rewritten only when at least one
                // missing path was actually dropped.
                if (_recentScripts.RemoveAll(p => !File.Exists(p)) > 0) Save();
                return _recentScripts;
            }
        }

        /// <summary>Drops a path from the list - used the moment a
        /// plain Grasshopper definition is (re)saved under it, so a
        /// saved-as-definition file stops masquerading as a Facet.</summary>
        public static void RemoveRecentScript(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            EnsureLoaded();
            // The comparison ignores case, the same way OpenPath matches an open document's path.
            if (_recentScripts.RemoveAll(p => string.Equals(
                    p, path, StringComparison.OrdinalIgnoreCase)) > 0) Save();
        }

        /// <summary>Remembers a Facet script, most recent first.</summary>
        public static void AddRecentScript(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            EnsureLoaded();
            // Removing any existing copy before inserting at the front moves a reopened script to
            // the top instead of listing it twice: with [a, b, c], adding b gives [b, a, c].
            _recentScripts.RemoveAll(p => string.Equals(
                p, path, StringComparison.OrdinalIgnoreCase));
            _recentScripts.Insert(0, path);
            // With 8 entries already stored, adding a new path makes 9, and RemoveRange drops the
            // single oldest entry at index 8.
            if (_recentScripts.Count > MaxRecentScripts)
                _recentScripts.RemoveRange(MaxRecentScripts,
                    _recentScripts.Count - MaxRecentScripts);
            Save();
        }

        public static bool ApplyMaterialColor
        {
            get { EnsureLoaded(); return _applyMaterialColor; }
            set { EnsureLoaded(); if (_applyMaterialColor == value) return;
                  _applyMaterialColor = value; Save(); }
        }

        public static int SunDensityFactor
        {
            get { EnsureLoaded(); return _sunDensityFactor; }
            set { EnsureLoaded();
                  // Rounds down to the nearest allowed factor: 3 becomes 2, 10 becomes 4, and 0 or
                  // any negative value becomes 1.
                  int clamped = value >= 4 ? 4 : (value >= 2 ? 2 : 1);
                  if (_sunDensityFactor == clamped) return;
                  _sunDensityFactor = clamped; Save(); }
        }

        public static string LastEpwPath
        {
            get { EnsureLoaded(); return _lastEpwPath; }
            // Null is stored as an empty string, so both the comparison and the JSON output always
            // see a string.
            set { EnsureLoaded(); var v = value ?? "";
                  if (_lastEpwPath == v) return;
                  _lastEpwPath = v; Save(); }
        }

        /// <summary>Version the "Add Facet buttons" toolbar was last
        /// shown for.</summary>
        public static string ToolbarShownForVersion
        {
            get { EnsureLoaded(); return _toolbarShownForVersion; }
            set { EnsureLoaded(); var v = value ?? "";
                  if (_toolbarShownForVersion == v) return;
                  _toolbarShownForVersion = v; Save(); }
        }

        // ---- Solar viewport overlay (FacetSolarViewport) ---------

        /// <summary>Fired after any Solar setting changed here, so
        /// the overlay updates without re-running the sun bake.</summary>
        public static event Action SolarSettingsChanged;

        /// <summary>Ground albedo, clamped to 0-1.</summary>
        public static double SolarAlbedo
        {
            get { EnsureLoaded(); return _solarAlbedo; }
            set { EnsureLoaded();
                  // Out-of-range input is pinned to the nearest bound: -0.5 becomes 0 and 1.3
                  // becomes 1.
                  double clamped = value < 0 ? 0 : (value > 1 ? 1 : value);
                  if (_solarAlbedo == clamped) return;
                  _solarAlbedo = clamped; Save();
                  SolarSettingsChanged?.Invoke(); }
        }

        /// <summary>Scale color bands to the local range of results
        /// rather than a fixed range.</summary>
        public static bool SolarColorLocal
        {
            get { EnsureLoaded(); return _solarColorLocal; }
            set { EnsureLoaded(); if (_solarColorLocal == value) return;
                  _solarColorLocal = value; Save();
                  SolarSettingsChanged?.Invoke(); }
        }

        public static bool SolarSamplePoints
        {
            get { EnsureLoaded(); return _solarSamplePoints; }
            set { EnsureLoaded(); if (_solarSamplePoints == value) return;
                  _solarSamplePoints = value; Save();
                  SolarSettingsChanged?.Invoke(); }
        }

        public static bool SolarLabels
        {
            get { EnsureLoaded(); return _solarLabels; }
            set { EnsureLoaded(); if (_solarLabels == value) return;
                  _solarLabels = value; Save();
                  SolarSettingsChanged?.Invoke(); }
        }

        public static bool SolarLabelsOccluded
        {
            get { EnsureLoaded(); return _solarLabelsOccluded; }
            set { EnsureLoaded(); if (_solarLabelsOccluded == value) return;
                  _solarLabelsOccluded = value; Save();
                  SolarSettingsChanged?.Invoke(); }
        }

        /// <summary>Re-reads the file whenever its timestamp changes -
        /// settings can be edited while the application runs. Writes
        /// re-stamp via Save().</summary>
        private static void EnsureLoaded()
        {
            try
            {
                // With no file yet, the field initialisers stay in force and nothing is written
                // until a setter calls Save.
                if (!File.Exists(FilePath)) { _loadedOnce = true; return; }
                var stamp = File.GetLastWriteTimeUtc(FilePath);
                // The re-read is skipped when the file's timestamp matches the last load or the
                // last Save, which re-stamps it.
                if (_loadedOnce && stamp == _loadedStampUtc) return;

                // Each key falls back to the same default as its field initialiser when it is
                // absent or null. If a cast throws, fields assigned before it keep their new
                // values, and because the stamp is not updated, the file is parsed again on the
                // next call.
                var json = JObject.Parse(File.ReadAllText(FilePath));
                _applyMaterialColor = (bool?)json["applyMaterialColor"] ?? true;
                var density = ((string)json["sunDensity"] ?? "low").Trim().ToLowerInvariant();
                // Any word other than high or medium, including a missing key, maps to factor 1.
                _sunDensityFactor = density == "high" ? 4 : (density == "medium" ? 2 : 1);
                // Null and blank entries are dropped here; whether each file still exists is
                // checked later, when RecentScripts is read.
                _recentScripts = (json["recentScripts"] as JArray)
                    ?.Select(t => (string)t).Where(p => !string.IsNullOrWhiteSpace(p)).ToList()
                    ?? new System.Collections.Generic.List<string>();
                _lastEpwPath = (string)json["lastEpwPath"] ?? "";
                _toolbarShownForVersion = (string)json["toolbarShownForVersion"] ?? "";
                _solarAlbedo = (double?)json["solarAlbedo"] ?? 0.2;
                _solarColorLocal = (bool?)json["solarColorLocal"] ?? true;
                _solarSamplePoints = (bool?)json["solarSamplePoints"] ?? false;
                _solarLabels = (bool?)json["solarLabels"] ?? true;
                _solarLabelsOccluded = (bool?)json["solarLabelsOccluded"] ?? true;
                _loadedStampUtc = stamp;
                _loadedOnce = true;
            }
            catch { _loadedOnce = true; }
        }

        private static void Save()
        {
            try
            {
                // Creates the Facet folder on the first save; the call does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The entire state is written each time, not just the changed key, so the file
                // always holds every setting.
                var json = new JObject
                {
                    ["applyMaterialColor"] = _applyMaterialColor,
                    ["sunDensity"] = _sunDensityFactor >= 4 ? "high"
                        : (_sunDensityFactor >= 2 ? "medium" : "low"),
                    ["recentScripts"] = new JArray(_recentScripts),
                    ["lastEpwPath"] = _lastEpwPath,
                    ["toolbarShownForVersion"] = _toolbarShownForVersion,
                    ["solarAlbedo"] = _solarAlbedo,
                    ["solarColorLocal"] = _solarColorLocal,
                    ["solarSamplePoints"] = _solarSamplePoints,
                    ["solarLabels"] = _solarLabels,
                    ["solarLabelsOccluded"] = _solarLabelsOccluded,
                };
                File.WriteAllText(FilePath, json.ToString(Formatting.Indented));
                // Recording the new timestamp stops the next EnsureLoaded from re-parsing the file
                // that was just written.
                try { _loadedStampUtc = File.GetLastWriteTimeUtc(FilePath); } catch { }
            }
            catch { }
        }
    }

    /// <summary>Rhino command that shows the Facet settings window,
    /// or brings it to the front if it is already open.</summary>
    public class FacetSettingsCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Instance points at the most recently constructed command object.
        /// </summary>
        public FacetSettingsCommand() { Instance = this; }
        public static FacetSettingsCommand Instance { get; private set; }
        public override string EnglishName => "FacetSettings";

        protected override Rhino.Commands.Result RunCommand(
            Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // The command always reports success, whether the window was newly shown or only
            // brought forward.
            FacetSettingsWindow.ShowOrActivate();
            return Rhino.Commands.Result.Success;
        }
    }
}
