using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json.Linq;

namespace RhinoPropertySync
{
    // Parses the "structured data" written to a Rhino object's User Text (one JSON record per line) into an in-memory
    // model of building elements, material rates and facade quantities, and evaluates it into quantities, cost, CO2
    // and U-values.
    internal sealed class FacadeDataModel
    {
        // Defaults that stand in when the export leaves a dimension out.
        public const double DefaultPanelThicknessM = 0.30;    // assumed wall depth when nothing is measured
        public const double DefaultCavityR = 0.18;            // resistance of the ventilated cavity behind a second skin
        public const double DefaultGapFillDepth = 0.20;       // assumed depth of the continuity behind glass when no assembly depth is known
        private const double SurfaceFilmR = 0.17;             // indoor + outdoor surface resistances

        // A structural profile that carries no section and whose material names none.
        public const double DefaultProfileSectionSqm = 0.020; // 200 cm²
        public const double DefaultProfileGaugeM = 0.004;     // 4 mm wall thickness

        public static FacadeDataModel Parse(string rawText, double unitsToMeters)
        {
            var model = new FacadeDataModel();
            if (string.IsNullOrWhiteSpace(rawText)) return model;
            // A zero or negative scale falls back to 1, meaning the model is already in metres, so
            // every size stays finite and positive.
            if (unitsToMeters <= 0) unitsToMeters = 1.0;
            // Areas scale by the square and volumes by the cube. For example, millimetres (0.001)
            // give 1e-6 for area and 1e-9 for volume.
            double unitsSq = unitsToMeters * unitsToMeters;
            double unitsCube = unitsSq * unitsToMeters;

            foreach (string line in rawText.Split('\n'))
            {
                string trimmed = line.Trim();
                // Only lines that start with '{' are tried as JSON. Any other User Text is skipped
                // without parsing.
                if (trimmed.Length == 0 || trimmed[0] != '{') continue;

                JObject record;
                try { record = JObject.Parse(trimmed); }
                catch { continue; }  // not our record — User Text is free-form

                string type = ((string)record["type"] ?? "").Trim().ToLowerInvariant();
                switch (type)
                {
                    case "element":
                    {
                        string name = ((string)record["name"])?.Trim();
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        FacadeElementRecord element;
                        // Element names are matched without regard to case. Records with the same
                        // name merge into one element, and the first spelling is kept.
                        if (!model._elementsByName.TryGetValue(name, out element))
                        {
                            element = new FacadeElementRecord { Name = name };
                            model._elementsByName[name] = element;
                            model.Elements.Add(element);
                        }

                        // Count records how many records merged into this element.
                        element.Count++;
                        string material = (string)record["material"];
                        // For the material and parent, the first non-blank value wins and later
                        // records cannot overwrite it.
                        if (string.IsNullOrEmpty(element.Material) && !string.IsNullOrWhiteSpace(material))
                            element.Material = material.Trim();
                        string parent = (string)record["parent"];
                        if (string.IsNullOrEmpty(element.Parent) && !string.IsNullOrWhiteSpace(parent))
                            element.Parent = parent.Trim();

                        // Additive sizes are summed across merged records. A key that is missing
                        // leaves the total untouched, and if no record has the key the total stays
                        // null.
                        AddTo(ref element.AreaSqm, Scaled(ReadDouble(record, "area"), unitsSq));
                        AddTo(ref element.FaceAreaSqm, Scaled(ReadDouble(record, "faceArea"), unitsSq));
                        AddTo(ref element.LengthM, Scaled(ReadDouble(record, "length"), unitsToMeters));
                        AddTo(ref element.VolumeCbm, Scaled(ReadDouble(record, "volume"), unitsCube));
                        AddTo(ref element.BoxLengthM, Scaled(ReadDouble(record, "boxLength"), unitsToMeters));
                        // Thickness and section are not summed. The first record that carries one
                        // sets it.
                        if (!element.ThicknessM.HasValue)
                            element.ThicknessM = Scaled(ReadDouble(record, "thickness"), unitsToMeters);
                        if (!element.SectionSqm.HasValue)
                            element.SectionSqm = Scaled(ReadDouble(record, "section"), unitsSq);
                        break;
                    }
                    case "quantity":
                    {
                        string name = CanonicalQuantityName(((string)record["name"])?.Trim());
                        double? value = ReadDouble(record, "value");
                        if (string.IsNullOrWhiteSpace(name) || !value.HasValue) continue;

                        // The suffix decides the scaling, so "GlassArea" is converted to m² while
                        // a plain count stays as given.
                        double factor = name.EndsWith("area", StringComparison.OrdinalIgnoreCase) ? unitsSq
                                      : name.EndsWith("volume", StringComparison.OrdinalIgnoreCase) ? unitsCube
                                      : 1.0;
                        double existing;
                        model.Quantities.TryGetValue(name, out existing);
                        // Repeated quantity names accumulate rather than replace, and TryGetValue
                        // yields 0 for a new key.
                        model.Quantities[name] = existing + value.Value * factor;
                        break;
                    }
                    case "material":
                    {
                        string name = ((string)record["name"])?.Trim();
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        // A later material with the same name, ignoring case, replaces the earlier
                        // one.
                        model.Materials[name] = ParseMaterial(name, record);
                        break;
                    }
                    case "info":
                    {
                        // Only the currency matters to the numbers.
                        string currency = (string)record["currency"];
                        // A blank currency keeps the previous value, which starts as the default.
                        if (!string.IsNullOrWhiteSpace(currency)) model.Currency = currency.Trim();
                        break;
                    }
                }
            }
            return model;
        }

        // ------------------------------------------------------------------------- material library

        // One material record → a FacadeMaterialRecord.
        //
        // The rate is per characteristic quantity — per square metre, per metre or per cubic metre — and
        // `basis` says which. `defaultThickness` / `defaultSection` stand in when the element carries no
        // size of its own. `category` decides how an area-priced element resolves its quantity.
        // `uValue` is the stated performance of a finished layer; `lambda` derives it from the thickness.
        public static FacadeMaterialRecord ParseMaterial(string name, JObject record)
        {
            var material = new FacadeMaterialRecord
            {
                Name = name,
                Cost = ReadDouble(record, "cost"),
                Co2 = ReadDouble(record, "co2"),
                ThicknessM = ReadDouble(record, "defaultThickness") ?? ReadDouble(record, "thickness"),
                SectionSqm = ReadDouble(record, "defaultSection") ?? ReadDouble(record, "section"),
                Transparency = ReadDouble(record, "transparency"),
                Density = ReadDouble(record, "density"),
                UValue = ReadDouble(record, "uValue"),
                Lambda = ReadDouble(record, "lambda"),
                MaxSize = ReadDouble(record, "maxSize"),
                Color = ParseHexColor((string)record["color"]),
                SecondSkin = ParseBool(record["secondSkin"]),
                CavityR = ReadDouble(record, "cavityR"),
                FillGap = ParseBool(record["fillGap"])
            };

            // Accepted values are normalised here; anything else is ignored so a typo can
            // never invent a rate basis out of thin air.
            string basis = ((string)record["basis"])?.Trim().ToLowerInvariant();
            // Any unrecognised basis leaves Basis unset, and Evaluate then treats it as per m².
            if (basis == "m" || basis == "m2" || basis == "m3") material.Basis = basis;
            string category = ((string)record["category"])?.Trim().ToLowerInvariant();
            if (category == "assembly" || category == "glazing" || category == "material" || category == "profile" || category == "massive")
                material.Category = category;

            // Legacy keys — a per-length rate. Honoured only where no `basis` is named, so the
            // rate is never read twice.
            double? costPerM = ReadDouble(record, "costPerM");
            double? co2PerM = ReadDouble(record, "co2PerM");
            // Any non-null basis, even an invalid one, suppresses the legacy keys.
            if (basis == null && (costPerM.HasValue || co2PerM.HasValue))
            {
                material.Basis = "m";
                // An explicit cost or co2 is kept, and the per-metre key only fills a value that
                // is missing.
                if (!material.Cost.HasValue) material.Cost = costPerM;
                if (!material.Co2.HasValue) material.Co2 = co2PerM;
            }
            return material;
        }

        // ------------------------------------------------------------------------- evaluation

        // Resolves every element against the material library: produces the priced quantity plus cost, CO2 and
        // U-value. A cost is produced only when the material carries one — an unrated material simply contributes
        // nothing rather than inventing a price.
        public List<FacadeElementEvaluation> Evaluate()
        {
            var result = new List<FacadeElementEvaluation>();
            foreach (FacadeElementRecord element in Elements)
            {
                var evaluation = new FacadeElementEvaluation { Element = element };
                result.Add(evaluation);

                FacadeMaterialRecord material;
                if (!string.IsNullOrWhiteSpace(element.Material) && Materials.TryGetValue(element.Material, out material))
                    evaluation.Material = material;

                // The rate's own basis decides which size is priced. For area rates the material's category
                // decides how the area resolves:
                //   * profile  → both faces (2·A), or the sheet area from volume / gauge,
                //   * assembly → volume / panel depth, or the plane as modelled,
                //   * anything else → the plane as modelled, or volume / thickness.
                evaluation.Basis = evaluation.Material?.Basis ?? "m2";
                switch (evaluation.Basis)
                {
                    case "m3":
                        evaluation.Quantity = element.VolumeCbm;
                        if (!evaluation.Quantity.HasValue)
                            evaluation.Warning = element.Name + ": material '" + element.Material + "' prices per m³, but no volume was measured (open geometry?).";
                        break;
                    case "m":
                        if (element.LengthM.HasValue) evaluation.Quantity = element.LengthM;
                        else if (element.BoxLengthM.HasValue) evaluation.Quantity = element.BoxLengthM;
                        else if (element.VolumeCbm.HasValue)
                        {
                            // Length from volume over cross-section.
                            double section = element.SectionSqm ?? evaluation.Material?.SectionSqm ?? DefaultProfileSectionSqm;
                            // With a volume of 0.1 m³ and the default section of 0.020 m², the
                            // length is 5 m.
                            if (section > 0) evaluation.Quantity = element.VolumeCbm.Value / section;
                        }
                        if (!evaluation.Quantity.HasValue)
                            evaluation.Warning = element.Name + ": material '" + element.Material + "' prices per meter, but neither length nor volume was measured.";
                        break;
                    default:
                        // Area and faceArea are added together, so an element that exports both
                        // counts both.
                        double faceArea = (element.AreaSqm ?? 0) + (element.FaceAreaSqm ?? 0);
                        string kind = evaluation.Material?.ResolvedCategory() ?? "material";
                        if (kind == "profile")
                        {
                            // An area measured on a profile counts as one face, so it is doubled.
                            // For example, 1.5 m² gives 3.0 m² of sheet.
                            if (faceArea > 0) evaluation.Quantity = faceArea * 2.0;                     // both faces
                            else if (element.VolumeCbm.HasValue)
                            {
                                double gauge = element.ThicknessM ?? evaluation.Material?.ThicknessM ?? DefaultProfileGaugeM;
                                // With a volume of 0.008 m³ and the 4 mm default gauge, the sheet
                                // area is 2.0 m².
                                if (gauge > 0) evaluation.Quantity = element.VolumeCbm.Value / gauge;   // sheet area from volume
                            }
                        }
                        else if (kind == "assembly")
                        {
                            if (element.VolumeCbm.HasValue)
                            {
                                // Prefer the export's measured depth over the material's declared panel
                                // depth; fall back to the declared depth, then to a sensible default.
                                double depth = element.ThicknessM
                                               ?? evaluation.Material?.ThicknessM ?? DefaultPanelThicknessM;
                                if (depth > 0) evaluation.Quantity = element.VolumeCbm.Value / depth;
                            }
                            else if (faceArea > 0)
                                evaluation.Quantity = faceArea;                                          // plane as modelled
                        }
                        else if (faceArea > 0)
                            evaluation.Quantity = faceArea;
                        else if (element.VolumeCbm.HasValue)
                        {
                            double thickness = element.ThicknessM ?? evaluation.Material?.ThicknessM ?? DefaultPanelThicknessM;
                            if (thickness > 0) evaluation.Quantity = element.VolumeCbm.Value / thickness;
                        }
                        // An element with no material name gets no warning, so untagged geometry
                        // stays silent.
                        if (!evaluation.Quantity.HasValue
                            && !string.IsNullOrWhiteSpace(element.Material))
                            evaluation.Warning = element.Name + ": material '" + element.Material + "' prices per m², but neither volume nor area was measured.";
                        break;
                }

                if (evaluation.Quantity.HasValue && evaluation.Material != null)
                {
                    if (evaluation.Material.Cost.HasValue)
                        evaluation.Cost = evaluation.Quantity.Value * evaluation.Material.Cost.Value;
                    if (evaluation.Material.Co2.HasValue)
                        evaluation.Co2 = evaluation.Quantity.Value * evaluation.Material.Co2.Value;
                }
                else if (evaluation.Warning == null && evaluation.Material == null && !string.IsNullOrWhiteSpace(element.Material))
                {
                    evaluation.Warning = element.Name + ": material '" + element.Material + "' is not in the rate library - excluded from cost/CO2.";
                }

                // With `lambda` the U-value is derived as 1 / (surface films + d / λ), the depth being the element's
                // measurement, then the material's declared depth, then the default. Otherwise the stated U-value holds.
                if (evaluation.Basis == "m2" && evaluation.Material != null)
                {
                    if (evaluation.Material.Lambda.HasValue && evaluation.Material.Lambda.Value > 0)
                    {
                        double thickness = element.ThicknessM ?? evaluation.Material.ThicknessM ?? DefaultPanelThicknessM;
                        if (thickness > 0)
                            evaluation.UValue = 1.0 / (SurfaceFilmR + thickness / evaluation.Material.Lambda.Value);
                    }
                    else
                        evaluation.UValue = evaluation.Material.UValue;
                }
            }
            // Order matters: the gap filler needs the assembly depths and the skin pass needs
            // final quantities, so both run only after every element has its base quantity and
            // U-value. The gap filler runs before the skin pass because the skin pass weights by
            // quantity.
            ApplyGapFiller(result);
            ApplyDoubleSkin(result);
            return result;
        }

        // Materials flagged `fillGap` are priced on the plane area they back: their volume over the deepest
        // assembly depth found in the model, or the default depth when there is none.
        private static void ApplyGapFiller(List<FacadeElementEvaluation> evals)
        {
            // The panel depth the glazing sits in: read it before any quantity is rewritten.
            double wallDepth = 0.0;
            foreach (var e in evals)
            {
                // Only assembly elements set the wall depth, and the deepest one is used.
                if (e.Material == null || !string.Equals(e.Material.ResolvedCategory(), "assembly", StringComparison.OrdinalIgnoreCase)) continue;
                double? stated = e.Element.ThicknessM;
                // An element's measured thickness, even 0, takes precedence. The material depth is
                // used only when the element has none.
                double thickness = stated.HasValue ? stated.Value : (e.Material.ThicknessM ?? 0);
                if (thickness > wallDepth) wallDepth = thickness;
            }
            double fillDepth = wallDepth > 0 ? wallDepth : DefaultGapFillDepth;
            // DefaultGapFillDepth is positive, so this return is reached only if that constant is
            // changed to zero or below.
            if (fillDepth <= 0) return;
            foreach (var e in evals)
            {
                if (e.Material == null || !e.Material.FillGap || !e.Element.VolumeCbm.HasValue) continue;
                // The filler's own thickness plays no part here. With a volume of 0.6 m³ and a
                // deepest assembly depth of 0.30 m, the priced area is 2.0 m², replacing whatever
                // the category switch produced.
                e.Quantity = e.Element.VolumeCbm.Value / fillDepth;   // V / depth = the plane area the filler backs
                e.Cost = e.Material.Cost.HasValue ? e.Quantity * e.Material.Cost.Value : (double?)null;
                e.Co2 = e.Material.Co2.HasValue ? e.Quantity * e.Material.Co2.Value : (double?)null;
            }
        }

        // A second skin is embedded in the glazing behind it and reports no U-value of its own.
        //   R_entity = 1/U_glass + 1/U_skin,mean + R_cavity,mean − R_films
        //   share    = skin area / inner glazing area (at most 1)
        //   U_glass  = share·(1/R_entity) + (1−share)·U_glass
        private static void ApplyDoubleSkin(List<FacadeElementEvaluation> evals)
        {
            double skinArea = 0, skinUSum = 0, skinRSum = 0;
            double innerArea = 0;
            foreach (var e in evals)
            {
                // Zero or missing quantities are ignored on both sides, so they add no weight and
                // no coverage.
                if (e.Material == null || !e.Quantity.HasValue || e.Quantity.Value <= 0) continue;
                if (e.Material.SecondSkin)
                {
                    // A skin without a U-value is left out of both sums, so it affects neither the
                    // mean nor the covered area.
                    if (!e.UValue.HasValue) continue;
                    skinUSum += e.UValue.Value * e.Quantity.Value;
                    skinRSum += (e.Material.CavityR ?? DefaultCavityR) * e.Quantity.Value;
                    skinArea += e.Quantity.Value;
                    continue;
                }
                if (!IsInnerGlazing(e.Material)) continue;
                // Glazing without a U-value adds nothing to the covered area, so the share rises
                // as a result.
                if (e.UValue.HasValue) innerArea += e.Quantity.Value;   // a layer without U-value does not count
            }
            if (skinArea <= 0) return;   // no second skin

            double uSkin = skinUSum / skinArea;
            double reverseAir = skinRSum / skinArea;
            // When no inner glazing with a U-value exists, share is 0 and the loop below only
            // clears the skins' own U-values.
            double share = innerArea > 0 ? Math.Min(1.0, skinArea / innerArea) : 0.0;
            foreach (var e in evals)
            {
                if (e.Material == null) continue;
                // The skin's U-value is now folded into the glazing. Clearing it keeps
                // TryGetUValue from counting it a second time.
                if (e.Material.SecondSkin) { e.UValue = null; continue; }
                if (!IsInnerGlazing(e.Material) || !e.UValue.HasValue || e.UValue.Value <= 0) continue;
                double u = e.UValue.Value;
                // Worked example: U_glass 1.1 and U_skin 5.0 with the default cavity 0.18 give R =
                // 0.909 + 0.2 + 0.18 − 0.17 = 1.119, so U_entity ≈ 0.894. Films are subtracted
                // once because each of the two U-values already includes a pair of them.
                double rEntity = 1.0 / u + 1.0 / uSkin + reverseAir - SurfaceFilmR;
                double uEntity = rEntity > 0 ? 1.0 / rEntity : u;
                // Blends by how much of the inner glazing is covered. For example, 30 m² of skin
                // over 60 m² of glazing gives share 0.5, so U = 0.5·0.894 + 0.5·1.1 ≈ 0.997.
                e.UValue = share * uEntity + (1.0 - share) * u;
            }
        }

        private static bool IsInnerGlazing(FacadeMaterialRecord m)
        {
            return !m.SecondSkin
                && string.Equals(m.ResolvedCategory(), "glazing", StringComparison.OrdinalIgnoreCase)
                && m.Transparency.GetValueOrDefault() > 0;
        }

        // Mean transmission of the envelope: the quantity-weighted mean U-value over the elements that have one.
        // False when no U-value exists.
        public bool TryGetUValue(out double value)
        {
            value = 0;
            double weighted = 0, totalArea = 0;
            // Calls Evaluate afresh, so the result always reflects the current records. The same
            // holds for the other aggregates.
            foreach (FacadeElementEvaluation evaluation in Evaluate())
            {
                if (!evaluation.UValue.HasValue || !evaluation.Quantity.HasValue) continue;
                weighted += evaluation.Quantity.Value * evaluation.UValue.Value;
                totalArea += evaluation.Quantity.Value;
            }
            // Returns false when nothing carries both a U-value and a quantity.
            if (totalArea <= 0) return false;
            value = weighted / totalArea;
            return true;
        }

        // The glazed area. An explicit "GlassArea" quantity wins; otherwise it is summed from the transparent,
        // area-priced glazing elements that are not a second skin. `derived` reports that the value came from
        // the elements.
        public bool TryGetGlassArea(out double area, out bool derived)
        {
            derived = false;
            // An explicit GlassArea is returned even when it is zero or negative. The derived
            // path, by contrast, requires a positive sum.
            if (Quantities.TryGetValue("GlassArea", out area)) return true;
            area = 0;
            foreach (FacadeElementEvaluation evaluation in Evaluate())
            {
                if (evaluation.Material == null || evaluation.Basis != "m2" || !evaluation.Quantity.HasValue) continue;
                if (evaluation.Material.SecondSkin) continue;
                if (!string.Equals(evaluation.Material.ResolvedCategory(), "glazing", StringComparison.OrdinalIgnoreCase)) continue;
                if (evaluation.Material.Transparency.GetValueOrDefault() <= 0) continue;
                area += evaluation.Quantity.Value;
                derived = true;
            }
            return derived && area > 0;
        }

        // Glazed area as a percentage of the reference (facade) area.
        // Glazing without a reference area has no percentage.
        public bool TryGetGlazingPercent(out double percent)
        {
            percent = 0;
            double glassArea, referenceArea;
            bool derived;
            if (!TryGetGlassArea(out glassArea, out derived)) return false;
            // A missing or non-positive reference area yields no percentage, even when glass is
            // present.
            if (!Quantities.TryGetValue("ReferenceArea", out referenceArea) || referenceArea <= 0) return false;
            percent = glassArea / referenceArea * 100.0;
            return true;
        }

        // Aggregate cost. Reported per square metre when the reference area is known; otherwise the raw total.
        public bool TryGetCost(out double value, out bool perSquareMeter)
        {
            return TryAggregate(e => e.Cost, out value, out perSquareMeter);
        }

        public bool TryGetCo2(out double value, out bool perSquareMeter)
        {
            return TryAggregate(e => e.Co2, out value, out perSquareMeter);
        }

        private bool TryAggregate(Func<FacadeElementEvaluation, double?> selector, out double value, out bool perSquareMeter)
        {
            value = 0;
            perSquareMeter = false;
            bool any = false;
            foreach (FacadeElementEvaluation evaluation in Evaluate())
            {
                double? part = selector(evaluation);
                // Elements with no value are skipped. The result is false only when no element has
                // one at all.
                if (!part.HasValue) continue;
                value += part.Value;
                any = true;
            }
            if (!any) return false;

            double refArea;
            // When the reference area is missing or not positive, the total is returned unscaled
            // and the flag stays false.
            if (Quantities.TryGetValue("ReferenceArea", out refArea) && refArea > 0.0)
            {
                value /= refArea;
                perSquareMeter = true;
            }
            return true;
        }

        // ------------------------------------------------------------------------- helpers

        static double? ReadDouble(JObject record, string key)
        {
            JToken token = record[key];
            if (token == null || token.Type == JTokenType.Null) return null;
            // A value that cannot be read as a number counts as absent, for example text that does
            // not parse.
            try { return (double)token; } catch { return null; }
        }

        // Quantity names are alias-normalised independently of case and spaces: Facade Area and
        // Reference Area are the same tag.
        public static string CanonicalQuantityName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Only spaces are removed. Underscores and other separators keep a name distinct.
            string key = name.Replace(" ", "");
            if (key.Equals("ReferenceArea", StringComparison.OrdinalIgnoreCase)
                || key.Equals("FacadeArea", StringComparison.OrdinalIgnoreCase)) return "ReferenceArea";
            if (key.Equals("GlassArea", StringComparison.OrdinalIgnoreCase)) return "GlassArea";
            // Names that are not aliases are returned as given, with their original spacing and
            // case.
            return name;
        }

        // Display names for the canonical quantity keys; any other name keeps its exported spelling.
        public static string DisplayQuantityName(string key)
        {
            if (string.Equals(key, "ReferenceArea", StringComparison.OrdinalIgnoreCase)) return "Facade Area";
            if (string.Equals(key, "GlassArea", StringComparison.OrdinalIgnoreCase)) return "Glass Area";
            return key;
        }

        static double? Scaled(double? value, double scale)
        {
            return value.HasValue ? (double?)(value.Value * scale) : null;
        }

        // Accepts JSON booleans and the quoted forms Grasshopper tends to emit.
        static bool ParseBool(JToken token)
        {
            if (token == null) return false;
            if (token.Type == JTokenType.Boolean) return token.Value<bool>();
            bool parsed;
            // Text that parses as true counts as true. Anything else, including numbers, counts as
            // false.
            return bool.TryParse(token.ToString(), out parsed) && parsed;
        }

        // "#rrggbb" → an opaque Color.
        public static Color? ParseHexColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            // The leading '#' is optional. Exactly six hex digits are required, so no alpha
            // channel is read.
            hex = hex.Trim().TrimStart('#');
            if (hex.Length != 6) return null;
            try
            {
                return Color.FromArgb(255,
                    Convert.ToInt32(hex.Substring(0, 2), 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16),
                    Convert.ToInt32(hex.Substring(4, 2), 16));
            }
            catch { return null; }
        }

        static void AddTo(ref double? target, double? addition)
        {
            if (!addition.HasValue) return;
            // A null target becomes the addition itself, so a single value of 0 still marks the
            // size as measured.
            target = (target ?? 0.0) + addition.Value;
        }

        public readonly List<FacadeElementRecord> Elements = new List<FacadeElementRecord>();
        /// <summary>
        /// Material and quantity keys ignore case, matching how element names are compared.
        /// </summary>
        public readonly Dictionary<string, FacadeMaterialRecord> Materials = new Dictionary<string, FacadeMaterialRecord>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, double> Quantities = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public string Currency = "€";

        private readonly Dictionary<string, FacadeElementRecord> _elementsByName =
            new Dictionary<string, FacadeElementRecord>(StringComparer.OrdinalIgnoreCase);
    }
}
