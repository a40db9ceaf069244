/*
 * Holds the facade material library in memory, built from the shipped JSON constant plus a user
 * JSON file in the roaming application-data folder. Every lookup first calls EnsureLoaded. It
 * creates the user file from the small template when the file is absent and reparses only when the
 * file's last-write time changes. Parsing loads the shipped materials, merges the user entries
 * over them, and reads thresholds and currency from the user file. The lookups then read the
 * cached dictionary by trimmed, case-insensitive name, and ApplyTo copies entries into a model. A
 * failed load keeps the previous state and logs once per file version.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RhinoPropertySync
{
    /// <summary>
    /// User-editable per-material facade library. The built-in materials ship inside the plugin; a minimal user file
    /// is seeded on first run to %AppData%\Facet\rates.json where users add custom entries and settings. Re-read
    /// automatically when that file changes; if it fails to parse we keep the previous good materials and note it
    /// in Rhino's command history.
    /// </summary>
    internal static class FacadeRateLibrary
    {
        /// <summary>
        /// Per-user location of the editable file; WriteDefaults creates its folder and writes the
        /// template here when the file does not exist.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Facet", "rates.json");

        /// <summary>
        /// Null until the first successful load, and every lookup treats null as "nothing known".
        /// On each reload a new dictionary replaces it as a whole and is never edited in place, so
        /// a failed reload leaves the previous one intact. Keys compare case-insensitively.
        /// </summary>
        private static Dictionary<string, FacadeMaterialRecord> _rates;
        /// <summary>
        /// Read only from the user file's root; it is null when that key is missing, and ApplyTo
        /// then leaves the model's currency alone.
        /// </summary>
        private static string _currency;
        /// <summary>
        /// Last-write time of the file at the last successful load; MinValue means no load has
        /// succeeded yet. It is compared for exact equality with the file's current stamp to decide
        /// whether to reparse.
        /// </summary>
        private static DateTime _loadedStampUtc = DateTime.MinValue;
        /// <summary>
        /// Starts with the defaults of FacadeThresholds and is replaced by a fresh object on each
        /// successful load.
        /// </summary>
        private static FacadeThresholds _thresholds = new FacadeThresholds();
        /// <summary>
        /// Stamp of the file version whose load last failed, so the error is written to the command
        /// history once per version rather than on every lookup.
        /// </summary>
        private static DateTime _lastParseErrorStamp = DateTime.MinValue;

        /// <summary>Minimal custom rates.json template (readme + currency + thresholds + empty materials) - what the
        /// user file starts from: built-ins live in the plugin, so the user file stays tiny.</summary>
        internal const string UserFileTemplate =
            "{\n" +
            "  \"_readme\": \"Facet material library - custom entries and settings. Built-in materials live in the plugin and update with it; " +
            "edit everything with the FacetMaterials command in Rhino. All values are metric; CO2 is cradle-to-gate A1-A3, indicative for early design. " +
            "Optional 'cost' values (per unit, in 'currency') can be added and appear in the FacetQuantities table.\",\n" +
            "  \"currency\": \"€\",\n" +
            "  \"thresholds\": { \"co2Green\": 100, \"co2Red\": 200, \"uGreen\": 1.0, \"uRed\": 1.6, " +
            "\"glazingGreenLow\": 0, \"glazingGreenHigh\": 40, \"glazingYellowLow\": 0, \"glazingYellowHigh\": 60 },\n" +
            "  \"materials\": {}\n" +
            "}";

        /// <summary>Whole shipped library as one self-contained document - thresholds + every built-in assembly / glazing
        /// / opaque material inline.</summary>
        internal const string DefaultFileContent =
            "{\n" +
            "  \"_readme\": \"Facet material library - edit with the FacetMaterials command in Rhino. All values are metric; CO2 is cradle-to-gate A1-A3, indicative for early design - verify against product EPDs for anything contractual. Optional 'cost' values (per unit, in 'currency') can be added here and appear in the FacetQuantities table.\",\n" +
            "  \"currency\": \"€\",\n" +
            "  \"thresholds\": { \"co2Green\": 100, \"co2Red\": 200, \"uGreen\": 1.0, \"uRed\": 1.6, \"glazingGreenLow\": 0, \"glazingGreenHigh\": 40, \"glazingYellowLow\": 0, \"glazingYellowHigh\": 60 },\n" +
            "  \"materials\": {\n" +
            // Assemblies - with component layers -------------------------------------------------------------------
            "    \"Assembly Concrete + Insulation - Finished\": { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 115, \"uValue\": 0.19, \"defaultThickness\": 0.40, \"color\": \"#C9C4BC\", \"extrasCo2\": 3, \"extrasNote\": \"Adhesive + dowels (ETICS)\",\n" +
            "      \"layers\": [ { \"material\": \"plaster\", \"thickness\": 0.01 }, { \"material\": \"concrete\", \"thickness\": 0.20 }, { \"material\": \"mineral-wool\", \"thickness\": 0.18 }, { \"material\": \"render\", \"thickness\": 0.01 } ] },\n" +
            "    \"Assembly Concrete + Insulation - Base\":     { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 120, \"uValue\": 0.19, \"defaultThickness\": 0.39, \"color\": \"#C9C4BC\", \"extrasCo2\": 10, \"extrasNote\": \"Cladding substructure (brackets + rails)\",\n" +
            "      \"layers\": [ { \"material\": \"plaster\", \"thickness\": 0.01 }, { \"material\": \"concrete\", \"thickness\": 0.20 }, { \"material\": \"mineral-wool\", \"thickness\": 0.18 } ] },\n" +
            "    \"Assembly Brick + Insulation - Finished\":    { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 85, \"uValue\": 0.18, \"defaultThickness\": 0.45, \"color\": \"#C2A594\", \"extrasCo2\": 3, \"extrasNote\": \"Wall ties + dowels\",\n" +
            "      \"layers\": [ { \"material\": \"plaster\", \"thickness\": 0.01 }, { \"material\": \"brick\", \"thickness\": 0.24 }, { \"material\": \"mineral-wool\", \"thickness\": 0.18 }, { \"material\": \"render\", \"thickness\": 0.02 } ] },\n" +
            "    \"Assembly Brick + Insulation - Base\":        { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 87, \"uValue\": 0.18, \"defaultThickness\": 0.43, \"color\": \"#C2A594\", \"extrasCo2\": 10, \"extrasNote\": \"Cladding substructure (brackets + rails)\",\n" +
            "      \"layers\": [ { \"material\": \"plaster\", \"thickness\": 0.01 }, { \"material\": \"brick\", \"thickness\": 0.24 }, { \"material\": \"mineral-wool\", \"thickness\": 0.18 } ] },\n" +
            "    \"Assembly Timber Stud Insulated - Finished\": { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 36, \"uValue\": 0.15, \"defaultThickness\": 0.30, \"color\": \"#C7B597\", \"extrasCo2\": 4, \"extrasNote\": \"Membranes + fixings\",\n" +
            "      \"layers\": [ { \"material\": \"plaster\", \"thickness\": 0.01 }, { \"material\": \"mineral-wool\", \"thickness\": 0.22, \"structure\": \"timber-studs\" }, { \"material\": \"wood-fibre\", \"thickness\": 0.06 }, { \"material\": \"render\", \"thickness\": 0.01 } ] },\n" +
            "    \"Assembly Timber Stud Insulated - Base\":     { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 40, \"uValue\": 0.16, \"defaultThickness\": 0.29, \"color\": \"#C7B597\", \"extrasCo2\": 10, \"extrasNote\": \"Membranes + cladding substructure\",\n" +
            "      \"layers\": [ { \"material\": \"plaster\", \"thickness\": 0.01 }, { \"material\": \"mineral-wool\", \"thickness\": 0.22, \"structure\": \"timber-studs\" }, { \"material\": \"wood-fibre\", \"thickness\": 0.06 } ] },\n" +
            "    \"Assembly Steel Frame System + Insulation - Finished\": { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 37, \"uValue\": 0.20, \"defaultThickness\": 0.25, \"color\": \"#C6C9CC\", \"extrasCo2\": 8, \"extrasNote\": \"Sheathing + fixings\",\n" +
            "      \"layers\": [ { \"material\": \"plaster\", \"thickness\": 0.01 }, { \"material\": \"mineral-wool\", \"thickness\": 0.15, \"structure\": \"steel-studs\" }, { \"material\": \"mineral-wool\", \"thickness\": 0.08 }, { \"material\": \"render\", \"thickness\": 0.01 } ] },\n" +
            "    \"Assembly Steel Frame System + Insulation - Base\":     { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 41, \"uValue\": 0.20, \"defaultThickness\": 0.24, \"color\": \"#C6C9CC\", \"extrasCo2\": 14, \"extrasNote\": \"Sheathing + cladding substructure\",\n" +
            "      \"layers\": [ { \"material\": \"plaster\", \"thickness\": 0.01 }, { \"material\": \"mineral-wool\", \"thickness\": 0.15, \"structure\": \"steel-studs\" }, { \"material\": \"mineral-wool\", \"thickness\": 0.08 } ] },\n" +
            "    \"Assembly Rammed Earth Insulated - Finished\": { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 58, \"uValue\": 0.25, \"defaultThickness\": 0.55, \"color\": \"#B08968\", \"extrasCo2\": 3, \"extrasNote\": \"Fixings + membranes\",\n" +
            "      \"layers\": [ { \"material\": \"rammed-earth\", \"thickness\": 0.40 }, { \"material\": \"wood-fibre\", \"thickness\": 0.14 }, { \"material\": \"render\", \"thickness\": 0.01 } ] },\n" +
            "    \"Assembly Rammed Earth Insulated - Base\":     { \"category\": \"assembly\", \"basis\": \"m2\", \"co2\": 63, \"uValue\": 0.25, \"defaultThickness\": 0.54, \"color\": \"#B08968\", \"extrasCo2\": 10, \"extrasNote\": \"Fixings + cladding substructure\",\n" +
            "      \"layers\": [ { \"material\": \"rammed-earth\", \"thickness\": 0.40 }, { \"material\": \"wood-fibre\", \"thickness\": 0.14 } ] },\n" +
            // Glazing ------------------------------------------------------------------------------------------
            "    \"Double Glazing\":  { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 55,  \"uValue\": 1.1, \"defaultThickness\": 0.028, \"transparency\": 0.8, \"color\": \"#A8C8D8\" },\n" +
            "    \"Triple Glazing\":  { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 80,  \"uValue\": 0.7, \"defaultThickness\": 0.044, \"transparency\": 0.7, \"color\": \"#9BBFD2\" },\n" +
            "    \"Double Glazing incl. Alu Frame\":              { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 160, \"uValue\": 1.3, \"defaultThickness\": 0.028, \"transparency\": 0.8, \"color\": \"#9FB9C8\" },\n" +
            "    \"Double Glazing incl. Alu Frame - Low Carbon\": { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 120, \"uValue\": 1.3, \"defaultThickness\": 0.028, \"transparency\": 0.8, \"color\": \"#9FB9C8\" },\n" +
            "    \"Double Glazing incl. Alu Frame - Recycled\":   { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 105, \"uValue\": 1.3, \"defaultThickness\": 0.028, \"transparency\": 0.8, \"color\": \"#9FB9C8\" },\n" +
            "    \"Triple Glazing incl. Alu Frame\":              { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 195, \"uValue\": 0.9, \"defaultThickness\": 0.044, \"transparency\": 0.7, \"color\": \"#93AEBE\" },\n" +
            "    \"Triple Glazing incl. Alu Frame - Low Carbon\": { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 150, \"uValue\": 0.9, \"defaultThickness\": 0.044, \"transparency\": 0.7, \"color\": \"#93AEBE\" },\n" +
            "    \"Triple Glazing incl. Alu Frame - Recycled\":   { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 135, \"uValue\": 0.9, \"defaultThickness\": 0.044, \"transparency\": 0.7, \"color\": \"#93AEBE\" },\n" +
            "    \"Spandrel Panel\":                  { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 90,  \"uValue\": 0.7, \"defaultThickness\": 0.15, \"color\": \"#96A2A9\" },\n" +
            "    \"Second Skin Glazing\":             { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 65, \"uValue\": 5.4, \"defaultThickness\": 0.017, \"transparency\": 0.88, \"secondSkin\": true, \"cavityR\": 0.18, \"color\": \"#B7D2DE\", \"note\": \"Outer skin of a DOUBLE-SKIN facade (NOT an IGU - that's 'Double Glazing'). LAMINATED SAFETY glass: at 5+ storeys the outer skin is a fall risk, so it must be laminated (holds together, does not shatter free) - monolithic 12 mm is marginal; ~17 mm (e.g. 8-8-2 lam.) is realistic in a European context. That safety glass carries ~65 kgCO2/m2 - similar to or above a DGU, because it is thick monolithic-equivalent glass, not a thin single pane. Excluded from glazing %/coverage/area; instead it IMPROVES the inner glazing's U via resistances in series (sealed-cavity estimate; lower cavityR for a naturally-ventilated cavity). Cost & CO2 still count. U ~5.4 = single laminated pane.\" },\n" +
            "    \"Second Skin Glazing incl. Alu\":   { \"category\": \"glazing\", \"basis\": \"m2\", \"co2\": 135, \"uValue\": 5.4, \"defaultThickness\": 0.017, \"transparency\": 0.88, \"secondSkin\": true, \"cavityR\": 0.18, \"color\": \"#AEC7D4\", \"note\": \"As 'Second Skin Glazing' but including the outer-skin aluminium support (slim mullions / brackets / point fixings) in CO2 - lighter than a full curtain-wall frame, hence below 'Double Glazing incl. Alu'.\" },\n" +
            // Opaque / panel / membrane ------------------------------------------------------------------------
            "    \"Stone\":                { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 80, \"defaultThickness\": 0.03,  \"color\": \"#A99E8E\" },\n" +
            "    \"Fibre Concrete Panel\": { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 30, \"defaultThickness\": 0.013, \"color\": \"#C4C1BA\" },\n" +
            "    \"Timber\":               { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 15, \"defaultThickness\": 0.025, \"color\": \"#9A7B4F\" },\n" +
            "    \"Metal Sheet\":          { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 45, \"defaultThickness\": 0.004, \"color\": \"#B5BBBF\" },\n" +
            "    \"Panel Joint\":          { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 15, \"uValue\": 2.7, \"fillGap\": true, \"color\": \"#4A4A4A\", \"note\": \"Unitised-panel joint seal - GASKETS + backer only (the aluminium split mullions are already counted in an 'incl. Alu' glazing material, so they are NOT here - avoids double-counting; co2 ~15 for EPDM/silicone). Feed the filler SOLID straight into a Facet Element with this material: its face area is derived as solid VOLUME / joint depth = the thickest assembly in play (the filler fills the gap to the wall build-up), else 0.20 m - so the modelled fill depth / measured skin does NOT distort the area. uValue is the joint FRAME U-value (Uf): non-thermal raw-alu 3.5-5.5; STANDARD THERMALLY BROKEN 2.2-3.2 (default 2.7); high-performance/passive 0.8-1.6. Opaque; contributes to cost/CO2/U/coverage, never to glazing.\" },\n" +
            "    \"ETFE\":                 { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 25, \"defaultThickness\": 0.20, \"transparency\": 0.85, \"color\": \"#DCE8EE\" },\n" +
            "    \"Decorative Glass\":     { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 40, \"defaultThickness\": 0.013, \"transparency\": 0.7, \"color\": \"#9BBFD2\", \"note\": \"Non-vision decorative / reflective facade glass - e.g. the exterior pane over a spandrel, or a glazed design element - that should READ like the vision glass (same transparency/tint) but is NOT part of the daylight or thermal envelope. Category 'material' (NOT 'glazing') so it is EXCLUDED from glazing %/glass area, and it carries NO uValue so it stays out of the U-value average - model the insulated back-pan/wall (Spandrel Panel or an Assembly) separately to carry U. CO2 basis: a SINGLE laminated safety pane (VSG), not an IGU - a blind facing needs no insulating cavity, and laminated is the safe facade spec (holds together if broken). ~6.6.2 heat-strengthened + reflective coating (~13 mm): float ~2.4 kgCO2/m2 per mm (Guardian ExtraClear EPD) x ~12 mm + PVB + coating ~= 40 kgCO2/m2 A1-A3. Cost & CO2 count; glazing % and U do not.\" },\n" +
            "    \"Terracotta\":           { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 30, \"defaultThickness\": 0.03, \"color\": \"#C26E4B\" },\n" +
            "    \"PV Panel\":             { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 130, \"defaultThickness\": 0.01, \"color\": \"#3A4A5C\" },\n" +
            // ACP ----------------------------------------------------------------------------------------------
            "    \"Aluminium Composite Panel (ACP)\":              { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 30, \"defaultThickness\": 0.004, \"color\": \"#C4C8CB\" },\n" +
            "    \"Aluminium Composite Panel (ACP) - Low Carbon\": { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 20, \"defaultThickness\": 0.004, \"color\": \"#C4C8CB\" },\n" +
            "    \"Aluminium Composite Panel (ACP) - Recycled\":   { \"category\": \"material\", \"basis\": \"m2\", \"co2\": 15, \"defaultThickness\": 0.004, \"color\": \"#C4C8CB\" },\n" +
            "    \"Alu Profile\":              { \"category\": \"profile\", \"basis\": \"m2\", \"co2\": 45, \"defaultThickness\": 0.004, \"color\": \"#8F969B\" },\n" +
            "    \"Alu Profile - Low Carbon\": { \"category\": \"profile\", \"basis\": \"m2\", \"co2\": 25, \"defaultThickness\": 0.004, \"color\": \"#8F969B\" },\n" +
            "    \"Alu Profile - Recycled\":   { \"category\": \"profile\", \"basis\": \"m2\", \"co2\": 15, \"defaultThickness\": 0.004, \"color\": \"#8F969B\" },\n" +
            // Volumetric (m3) ----------------------------------------------------------------------------------
            "    \"Stone Massive\":                { \"category\": \"massive\", \"basis\": \"m3\", \"co2\": 200, \"color\": \"#A99E8E\" },\n" +
            "    \"Fibre Concrete Panel Massive\": { \"category\": \"massive\", \"basis\": \"m3\", \"co2\": 300, \"color\": \"#C4C1BA\" },\n" +
            "    \"Timber Massive\":               { \"category\": \"massive\", \"basis\": \"m3\", \"co2\": 140, \"color\": \"#B08E5F\" }\n" +
            "  }\n" +
            "}";

        // ---- load / apply ---------------------------------------------------------------------

        /// <summary>Apply the library to a model: add missing materials, and refresh each existing material's basis
        /// plus every value the library supplies; values the library leaves empty keep the model's own.</summary>
        public static void ApplyTo(FacadeDataModel model)
        {
            // Any exception ends the apply quietly, and entries already copied stay in the model.
            try
            {
                EnsureLoaded();
                // If no load has ever succeeded, the model is left untouched, including its
                // currency.
                if (_rates == null) return;
                foreach (var kv in _rates)
                {
                    if (!model.Materials.TryGetValue(kv.Key, out var existing))
                    {
                        // A name the model lacks receives the library's record as is, with no
                        // field-by-field merge.
                        model.Materials[kv.Key] = kv.Value; // new catalogue entry
                        continue;
                    }
                    // Basis is always overwritten, while the other values change only when the
                    // library has one. For example, a library record with co2 115 and no cost
                    // gives the model co2 115 and keeps the model's own cost.
                    existing.Basis = kv.Value.Basis;
                    if (kv.Value.Cost.HasValue) existing.Cost = kv.Value.Cost;
                    if (kv.Value.Co2.HasValue) existing.Co2 = kv.Value.Co2;
                    if (kv.Value.ThicknessM.HasValue) existing.ThicknessM = kv.Value.ThicknessM;
                    if (kv.Value.SectionSqm.HasValue) existing.SectionSqm = kv.Value.SectionSqm;
                    if (kv.Value.Transparency.HasValue) existing.Transparency = kv.Value.Transparency;
                    if (kv.Value.Density.HasValue) existing.Density = kv.Value.Density;
                    if (kv.Value.UValue.HasValue) existing.UValue = kv.Value.UValue;
                    if (kv.Value.Lambda.HasValue) existing.Lambda = kv.Value.Lambda;
                    if (kv.Value.MaxSize.HasValue) existing.MaxSize = kv.Value.MaxSize;
                    if (kv.Value.Color.HasValue) existing.Color = kv.Value.Color;
                    // An empty category in the library does not wipe the model's category.
                    if (!string.IsNullOrEmpty(kv.Value.Category)) existing.Category = kv.Value.Category;
                }
                // Blank or whitespace currency, including a missing key, keeps the model's
                // currency.
                if (!string.IsNullOrWhiteSpace(_currency))
                    model.Currency = _currency;
            }
            catch { }
        }

        /// <summary>File last-write stamp of the last successful load.</summary>
        internal static DateTime LibraryStamp { get { EnsureLoaded(); return _loadedStampUtc; } }

        /// <summary>Transparency (0..1) carried by a material, or null if unknown.
        /// Transparency drives the % glazing of opening percentage.</summary>
        public static double? TransparencyOf(string materialName)
        {
            // Returns null for a blank name, an unknown name, a load that never succeeded, or a
            // record without transparency. The name is trimmed and matched case-insensitively.
            if (string.IsNullOrWhiteSpace(materialName)) return null;
            try
            {
                EnsureLoaded();
                if (_rates != null && _rates.TryGetValue(materialName.Trim(), out var rate)) return rate.Transparency;
            }
            catch { }
            return null;
        }

        /// <summary>True when a material resolves to a transparent glazing surface (glazing category with a
        /// transparency above zero). Non-resolvable names read as opaque.</summary>
        public static bool IsGlassMaterial(string materialName)
        {
            // Both conditions must hold. With the shipped data, "Double Glazing" (glazing, 0.8) is
            // glass, "Spandrel Panel" (glazing, no transparency) is not, and "Decorative Glass"
            // (transparency 0.7 but category material) is not either.
            if (string.IsNullOrWhiteSpace(materialName)) return false;
            try
            {
                EnsureLoaded();
                if (_rates != null && _rates.TryGetValue(materialName.Trim(), out var rec))
                    return rec.ResolvedCategory() == "glazing" && (rec.Transparency ?? 0) > 0;
            }
            catch { }
            return false;
        }

        /// <summary>Glazing-picker ordering rank: 0 = parametric assemblies, then vision glass, envelope backers
        /// (glazing category without transparency), profiles, materials, massive, and unknown last.</summary>
        internal static int PickerRank(string materialName)
        {
            // Blank names, unknown names and any category outside the switch all get 9, so they
            // sort after every known rank.
            if (string.IsNullOrWhiteSpace(materialName)) return 9;
            try
            {
                EnsureLoaded();
                if (_rates != null && _rates.TryGetValue(materialName.Trim(), out var rec))
                    switch (rec.ResolvedCategory())
                    {
                        case "assembly": return 0;   // parametric assemblies first
                        // Glazing splits in two: glazing with transparency above zero ranks 1, and
                        // glazing without it ranks 2, as the shipped "Spandrel Panel" does.
                        case "glazing":  return (rec.Transparency ?? 0) > 0 ? 1 : 2;
                        case "profile":  return 3;
                        case "material": return 4;
                        case "massive":  return 5;
                    }
            }
            catch { }
            return 9;
        }

        /// <summary>Orders item indices by their names' place in the shipped library, the designed order of
        /// variants (plain, then Low Carbon, then Recycled; Finished before Base); names not shipped come last.</summary>
        internal static IComparer<int> OrderKeyComparer(Func<int, string> nameOf)
        {
            // The rank map is rebuilt on each call from the shipped document only, so names that
            // exist only in the user file never get a rank.
            var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (ShippedRoot["materials"] is JObject mats)
                foreach (var p in mats.Properties()) rank[p.Name] = rank.Count;
            // Null names become the empty string and, like any unshipped name, get int.MaxValue.
            // Unshipped items therefore tie with each other, and their relative order depends on
            // the sort that uses this comparer.
            int Key(int i) => rank.TryGetValue(nameOf(i)?.Trim() ?? "", out var r) ? r : int.MaxValue;
            // Compares item indices rather than names. With nameOf mapping 0 to "Timber" and 1 to
            // "Double Glazing", index 1 sorts first because glazing appears earlier in the shipped
            // document.
            return Comparer<int>.Create((a, b) => Key(a).CompareTo(Key(b)));
        }

        /// <summary>Nominal thickness for a material from the library. Null if unknown - the caller keeps the
        /// row's own thickness.</summary>
        public static double? ThicknessOf(string materialName)
        {
            // Shipped "massive" entries carry no defaultThickness, so they return null unless a
            // user entry adds one.
            if (string.IsNullOrWhiteSpace(materialName)) return null;
            try
            {
                EnsureLoaded();
                if (_rates != null && _rates.TryGetValue(materialName.Trim(), out var rec)) return rec.ThicknessM;
            }
            catch { }
            return null;
        }

        /// <summary>User-editable preview color for a material (or assembly preset). Null = caller decides.</summary>
        public static Color? ColorOf(string materialName)
        {
            // Returns whatever Color value the parsed record holds; converting the JSON colour
            // string is left to ParseMaterial.
            if (string.IsNullOrWhiteSpace(materialName)) return null;
            try
            {
                EnsureLoaded();
                if (_rates != null && _rates.TryGetValue(materialName.Trim(), out var rec)) return rec.Color;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Each read rechecks the file stamp and returns the current thresholds object; a reload
        /// replaces this object and never edits it.
        /// </summary>
        public static FacadeThresholds Thresholds { get { EnsureLoaded(); return _thresholds; } }

        /// <summary>Names in the library, sorted - drives the editor dropdown (falls back to a minimal set).</summary>
        public static IReadOnlyList<string> MaterialNames()
        {
            try
            {
                EnsureLoaded();
                // A fresh sorted list is built on each call. The fallback below is used only when
                // no load has succeeded or the merged dictionary is empty.
                if (_rates != null && _rates.Count > 0)
                {
                    var names = new List<string>(_rates.Keys);
                    names.Sort(StringComparer.OrdinalIgnoreCase);
                    return names;
                }
            }
            catch { }
            // These fallback names are not library entries, so the other lookups here return null
            // or defaults for them unless the file defines them.
            return new[] { "Aluminum", "Steel", "Glass", "Timber" };
        }

        internal static string RatesFilePath => FilePath;

        /// <summary>Names of the materials shipped with the plugin (built-in), compared case-insensitively.</summary>
        internal static HashSet<string> ShippedMaterialNames()
        {
            // Parsed once, separately from ShippedRoot. A parse failure yields an empty set that
            // stays cached, after which no user entry is treated as shipped.
            if (_shippedNames == null)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var root = JObject.Parse(DefaultFileContent);
                    if (root["materials"] is JObject mats)
                        foreach (var p in mats.Properties()) set.Add(p.Name);
                }
                catch { }
                _shippedNames = set;
            }
            return _shippedNames;
        }
        /// <summary>
        /// Lazy cache for ShippedMaterialNames, filled on first call and never reset.
        /// </summary>
        private static HashSet<string> _shippedNames;

        // The shipped JSON document (parsed once).
        private static JObject _shippedRoot;
        /// <summary>
        /// Parsed once and reused by the loader, the order comparer and the entry lookup. On a
        /// parse failure it becomes an empty object, so its indexers return null instead of
        /// throwing.
        /// </summary>
        internal static JObject ShippedRoot
        {
            get
            {
                if (_shippedRoot == null)
                { try { _shippedRoot = JObject.Parse(DefaultFileContent); } catch { _shippedRoot = new JObject(); } }
                return _shippedRoot;
            }
        }

        /// <summary>The shipped record for a material NAME (own object - caller clones) or null if not shipped.</summary>
        internal static JObject ShippedMaterialEntry(string name)
        {
            if (String.IsNullOrWhiteSpace(name)) return null;
            // Returns the live node inside the cached shipped document. Editing it would change
            // ShippedRoot for every later load, which is why the merge in EnsureLoaded deep-clones
            // it first.
            return ShippedRoot["materials"]?[name] as JObject;
        }

        /// <summary>
        /// Reloads only when needed and never throws. Every field is assigned together at the end,
        /// so a failure at any step keeps the previous materials, currency and thresholds.
        /// </summary>
        private static void EnsureLoaded()
        {
            try
            {
                // Seeding the file happens before the stamp read, so a missing file is recreated
                // from the template on the next lookup after it is deleted.
                if (!File.Exists(FilePath)) WriteDefaults();
                var stamp = File.GetLastWriteTimeUtc(FilePath);
                // Only the last-write time is checked, so an edit that leaves the stamp unchanged
                // is not picked up.
                if (_rates != null && stamp == _loadedStampUtc) return; // cached

                // The whole file is parsed at once, and malformed JSON jumps to the catch block
                // before any state changes.
                var root = JObject.Parse(File.ReadAllText(FilePath));

                // Built-ins live in the plugin and are loaded FIRST; entries in the user file then override them.
                // A user entry for a shipped name is merged onto a clone of the shipped record (user keys win),
                // so a slimmed user entry keeps the shipped values it does not override.
                var rates = new Dictionary<string, FacadeMaterialRecord>(StringComparer.OrdinalIgnoreCase);
                // Loads one document's "materials" object into the local dictionary; later calls
                // overwrite earlier entries of the same name. Only the user pass sets
                // overrideShippedFlags.
                void LoadSlim(JObject section, bool overrideShippedFlags)
                {
                    if (!(section["materials"] is JObject mats)) return;
                    foreach (var p in mats.Properties())
                        if (p.Value is JObject o)
                        {
                            // A user entry for a shipped name is overlaid on the shipped record.
                            // For example, a user entry "Timber": { "co2": 12 } keeps the shipped
                            // thickness 0.025 and colour and takes co2 12.
                            if (overrideShippedFlags && ShippedMaterialNames().Contains(p.Name))
                            {
                                // SLIM-aware merge: start from the SHIPPED record (own clone), user keys override.
                                var merged = ShippedMaterialEntry(p.Name);
                                var own = merged != null ? (JObject)merged.DeepClone() : new JObject();
                                // The overlay works key by key at the top level only, so a user
                                // "layers" array replaces the shipped array entirely. Values are
                                // cloned so the user document's tokens are not re-parented.
                                foreach (var up in o.Properties()) own[up.Name] = up.Value.DeepClone();
                                rates[p.Name] = FacadeDataModel.ParseMaterial(p.Name, own);
                            }
                            else rates[p.Name] = FacadeDataModel.ParseMaterial(p.Name, o);
                        }
                }
                var shipped = ShippedRoot;
                // The shipped entries go in first so that the user pass that follows can overwrite
                // them by name.
                LoadSlim(shipped, false);   // built-ins: full parse

                LoadSlim(root, true);   // user entries (slim-aware for shipped names)

                // Thresholds start from the defaults on every load and are read only from the user
                // file; the thresholds inside the shipped document are not consulted. A missing
                // key keeps its default, but a value that cannot be cast to a number throws and
                // discards the whole load.
                var thr = new FacadeThresholds();
                if (root["thresholds"] is JObject thrObj)
                {
                    thr.Co2Green = (double?)thrObj["co2Green"] ?? thr.Co2Green;
                    thr.Co2Red = (double?)thrObj["co2Red"] ?? thr.Co2Red;
                    thr.UGreen = (double?)thrObj["uGreen"] ?? thr.UGreen;
                    thr.URed = (double?)thrObj["uRed"] ?? thr.URed;
                    thr.GlazingGreenLow = (double?)thrObj["glazingGreenLow"] ?? thr.GlazingGreenLow;
                    thr.GlazingGreenHigh = (double?)thrObj["glazingGreenHigh"] ?? thr.GlazingGreenHigh;
                    thr.GlazingYellowLow = (double?)thrObj["glazingYellowLow"] ?? thr.GlazingYellowLow;
                    thr.GlazingYellowHigh = (double?)thrObj["glazingYellowHigh"] ?? thr.GlazingYellowHigh;
                }

                // Commits only after every step has succeeded, keeping materials, currency,
                // thresholds and stamp consistent with one file version.
                _rates = rates;
                // A missing "currency" key casts to null.
                _currency = (string)root["currency"];
                _thresholds = thr;
                // The stamp is set last, so a failed load leaves the old stamp, and the next
                // lookup retries the parse.
                _loadedStampUtc = stamp;
            }
            catch (Exception ex)
            {
                // Never throw out of a load. Keep the previous good materials on a parse error - but say so
                // (once per file version) in Rhino's command history, because a silent fallback is
                // indistinguishable from "my edit didn't take" otherwise.
                var stamp = DateTime.MinValue;
                // If the stamp itself cannot be read, it stays MinValue. That equals the initial
                // error stamp, so in that case no message is written.
                try { stamp = File.GetLastWriteTimeUtc(FilePath); } catch { }
                if (stamp != _lastParseErrorStamp)
                {
                    _lastParseErrorStamp = stamp;
                    RhinoApp.WriteLine("Facet: rates.json could not be read (" + ex.Message + ") - keeping the previous material library until the file parses again.");
                }
            }
        }

        /// <summary>
        /// Writes the small template rather than the full library, because the built-ins are always
        /// loaded from the plugin; CreateDirectory does nothing if the folder already exists.
        /// </summary>
        private static void WriteDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, UserFileTemplate);
        }
    }
}
