/*
 * Serializes a SolarAnalysisResult to text by hand with StringBuilder, producing either a
 * semicolon-separated table with one row per surface per period, or a JSON document. The JSON
 * holds the settings, timings, per-period surface arrays and warnings. Both formats walk Periods
 * in the dictionary's enumeration order. Every number goes through N with the invariant culture,
 * so output does not depend on the machine's locale, and Csv and Str handle quoting for their
 * respective formats.
 */
using System;
using System.Globalization;
using System.Text;

namespace Facet.Solar.Analysis
{
    public static class SolarExport
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ToCsv(SolarAnalysisResult result)
        {
            StringBuilder sb = new StringBuilder();
            // Uses a semicolon delimiter, and only the surface id is quoted; the period name and
            // the role enum name are written as they are.
            sb.AppendLine("Period;SurfaceId;Role;Area_m2;Mean_kWh_m2;Min_kWh_m2;Max_kWh_m2;Incident_kWh;Exposure;Sensors");
            foreach (System.Collections.Generic.KeyValuePair<string, PeriodResult> p in result.Periods)
            {
                foreach (SurfaceResult s in p.Value.Surfaces)
                {
                    sb.Append(p.Key).Append(';').Append(Csv(s.SurfaceId)).Append(';').Append(s.Role).Append(';')
                      .Append(N(s.AreaSqm)).Append(';').Append(N(s.MeanIrradiation)).Append(';')
                      .Append(N(s.MinIrradiation)).Append(';').Append(N(s.MaxIrradiation)).Append(';')
                      .Append(N(s.IncidentEnergy)).Append(';').Append(N(s.ExposureFactor)).Append(';').Append(s.SensorCount).Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Settings are passed separately because the result does not carry them.
        /// </summary>
        public static string ToJson(SolarAnalysisResult result, AnalysisSettings settings)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"settings\": {")
              .Append("\"albedo\":").Append(N(settings.Albedo)).Append(",")
              .Append("\"gridSize\":").Append(N(settings.GridSize)).Append(",")
              .Append("\"sensorOffset\":").Append(N(settings.SensorOffset)).Append(",")
              .Append("\"defaultGValue\":").Append(N(settings.DefaultGValue)).Append("},\n");
            sb.Append("  \"timings\": {")
              .Append("\"sensorMs\":").Append(N(result.Timings.SensorMs)).Append(",")
              .Append("\"visibilityMs\":").Append(N(result.Timings.VisibilityMs)).Append(",")
              .Append("\"irradiationMs\":").Append(N(result.Timings.IrradiationMs)).Append(",")
              .Append("\"totalMs\":").Append(N(result.Timings.TotalMs)).Append("},\n");

            sb.Append("  \"periods\": {\n");
            bool firstPeriod = true;
            foreach (System.Collections.Generic.KeyValuePair<string, PeriodResult> p in result.Periods)
            {
                // A comma is written before every period except the first, whereas surfaces and
                // warnings append a comma after every item but the last.
                if (!firstPeriod) sb.Append(",\n");
                firstPeriod = false;
                sb.Append("    ").Append(Str(p.Key)).Append(": [\n");
                for (int i = 0; i < p.Value.Surfaces.Count; i++)
                {
                    SurfaceResult s = p.Value.Surfaces[i];
                    sb.Append("      {")
                      .Append("\"id\":").Append(Str(s.SurfaceId)).Append(",")
                      .Append("\"role\":").Append(Str(s.Role.ToString())).Append(",")
                      .Append("\"area_m2\":").Append(N(s.AreaSqm)).Append(",")
                      .Append("\"mean_kWh_m2\":").Append(N(s.MeanIrradiation)).Append(",")
                      .Append("\"min_kWh_m2\":").Append(N(s.MinIrradiation)).Append(",")
                      .Append("\"max_kWh_m2\":").Append(N(s.MaxIrradiation)).Append(",")
                      .Append("\"incident_kWh\":").Append(N(s.IncidentEnergy)).Append(",")
                      .Append("\"exposure\":").Append(N(s.ExposureFactor)).Append(",")
                      .Append("\"sensors\":").Append(s.SensorCount).Append("}");
                    if (i < p.Value.Surfaces.Count - 1) sb.Append(',');
                    sb.Append('\n');
                }
                sb.Append("    ]");
            }
            // Closes the periods object, which is left empty when there are no periods.
            sb.Append("\n  },\n");

            sb.Append("  \"warnings\": [");
            for (int i = 0; i < result.Warnings.Count; i++)
            {
                AnalysisWarning w = result.Warnings[i];
                sb.Append("{").Append("\"code\":").Append(Str(w.Code)).Append(",\"message\":").Append(Str(w.Message)).Append("}");
                if (i < result.Warnings.Count - 1) sb.Append(',');
            }
            sb.Append("]\n}");
            return sb.ToString();
        }

        /// <summary>
        /// Writes up to six decimals with trailing zeros dropped and '.' as the decimal point, so
        /// 1234.5678901 gives 1234.56789 and 2.0 gives 2.
        /// </summary>
        private static string N(double v) { return v.ToString("0.######", Inv); }

        private static string Csv(string s)
        {
            // Wraps the value in double quotes and doubles any inner quotes, so a"b becomes
            // "a""b"; null becomes an empty quoted field.
            return "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        }

        private static string Str(string s)
        {
            // Builds a JSON string literal by escaping the quote, backslash, newline, carriage
            // return and tab characters; null yields an empty literal.
            StringBuilder sb = new StringBuilder("\"");
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
