/*
 * Defines a fixed palette of wall-layer materials, each with a thermal conductivity, embodied
 * carbon per cubic metre, display colour and hatch, and a separate list of two stud structures
 * with a fraction. Find and FindStructure look entries up by key after trimming it, ignoring case,
 * and return null for blank or unknown keys. The two stud keys appear in both lists, so the same
 * key resolves to a material through Find and to a structure through FindStructure.
 */
using System;
using Eto.Drawing;

namespace RhinoPropertySync
{
    /// <summary>
    /// Plain record with public mutable fields; the palette entries are shared instances, so a
    /// change to one is seen by every caller.
    /// </summary>
    internal sealed class LayerMaterial
    {
        /// <summary>
        /// Key is matched by Find; Name is the display text.
        /// </summary>
        public string Key;
        public string Name;

        /// <summary>Thermal conductivity, W/(m·K).</summary>
        public double Lambda;

        /// <summary>kgCO2e per cubic metre of this material, embodied
        /// carbon.</summary>
        public double Co2PerCbm;
        /// <summary>
        /// An Eto.Drawing colour, not a System.Drawing one.
        /// </summary>
        public Color Color;
        public LayerHatch Hatch;

        /// <summary>True for the insulation materials that can also carry a
        /// stud structure.</summary>
        public bool SupportsStructure;
    }

    /// <summary>
    /// Stud structure entry, looked up by Key through FindStructure.
    /// </summary>
    internal sealed class LayerStructure
    {
        public string Key;
        public string Name;
        public double Fraction;
    }

    internal static class FacetLayerPalette
    {
        /// <summary>
        /// Only mineral wool, wood fibre and EPS set SupportsStructure. Keys are unique within this
        /// array, and Find returns the first match in array order.
        /// </summary>
        public static readonly LayerMaterial[] All =
        {
            new LayerMaterial { Key = "plaster",       Name = "Gypsum plaster",       Lambda = 0.35,  Co2PerCbm = 150,  Color = Color.FromArgb(232, 228, 220, 255), Hatch = LayerHatch.Stipple },
            new LayerMaterial { Key = "render",        Name = "Render (lime-cement)", Lambda = 1.0,   Co2PerCbm = 250,  Color = Color.FromArgb(216, 212, 204, 255), Hatch = LayerHatch.Stipple },
            new LayerMaterial { Key = "concrete",      Name = "Concrete (reinforced)", Lambda = 2.3,   Co2PerCbm = 450,  Color = Color.FromArgb(173, 170, 164, 255), Hatch = LayerHatch.CrossDiagonal },
            new LayerMaterial { Key = "brick",         Name = "Brick",                Lambda = 0.6,   Co2PerCbm = 240,  Color = Color.FromArgb(176, 106,  78, 255), Hatch = LayerHatch.Diagonal },
            new LayerMaterial { Key = "rammed-earth",  Name = "Rammed earth",         Lambda = 1.0,   Co2PerCbm = 100,  Color = Color.FromArgb(176, 137, 104, 255), Hatch = LayerHatch.Strata },
            new LayerMaterial { Key = "mass-timber",   Name = "Mass timber (CLT)",    Lambda = 0.13,  Co2PerCbm = 140,  Color = Color.FromArgb(176, 142,  95, 255), Hatch = LayerHatch.Grain },
            new LayerMaterial { Key = "mineral-wool",  Name = "Mineral wool",         Lambda = 0.036, Co2PerCbm = 100,  Color = Color.FromArgb(232, 217, 138, 255), Hatch = LayerHatch.InsulationSoft, SupportsStructure = true },
            new LayerMaterial { Key = "wood-fibre",    Name = "Wood fibre insulation", Lambda = 0.04,  Co2PerCbm = 90,   Color = Color.FromArgb(201, 174, 124, 255), Hatch = LayerHatch.InsulationSoft, SupportsStructure = true },
            new LayerMaterial { Key = "eps",           Name = "EPS insulation",       Lambda = 0.035, Co2PerCbm = 90,   Color = Color.FromArgb(237, 237, 237, 255), Hatch = LayerHatch.InsulationRigid, SupportsStructure = true },
            new LayerMaterial { Key = "air",           Name = "Air cavity",           Lambda = 0.28,  Co2PerCbm = 0,    Color = Color.FromArgb(246, 248, 249, 255), Hatch = LayerHatch.None },
            new LayerMaterial { Key = "cladding",      Name = "Cladding (generic)",   Lambda = 0.2,   Co2PerCbm = 200,  Color = Color.FromArgb(181, 187, 191, 255), Hatch = LayerHatch.Diagonal },
            new LayerMaterial { Key = "timber-studs",  Name = "Timber studs",         Lambda = 0.13,  Co2PerCbm = 140,  Color = Color.FromArgb(176, 142,  95, 255), Hatch = LayerHatch.Grain },
            new LayerMaterial { Key = "steel-studs",   Name = "Steel studs",          Lambda = 0.26,  Co2PerCbm = 230,  Color = Color.FromArgb(155, 162, 168, 255), Hatch = LayerHatch.Diagonal },
        };

        /// <summary>
        /// Both keys also exist in All, and both entries use a fraction of 0.11.
        /// </summary>
        public static readonly LayerStructure[] Structures =
        {
            new LayerStructure { Key = "timber-studs",  Name = "Timber studs",  Fraction = 0.11 },
            new LayerStructure { Key = "steel-studs",   Name = "Steel studs",   Fraction = 0.11 },
        };

        /// <summary>
        /// Blank or whitespace keys return null. Otherwise the key is trimmed and compared without
        /// case, so " EPS " finds "eps". This is a linear scan over All.
        /// </summary>
        public static LayerMaterial Find(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            key = key.Trim();
            foreach (var m in All)
                if (m.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        /// <summary>
        /// Same rules as Find, applied to Structures.
        /// </summary>
        public static LayerStructure FindStructure(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            key = key.Trim();
            foreach (var s in Structures)
                if (s.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }
}
