using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Facet;
using Control = Eto.Forms.Control;
using TextBox = Eto.Forms.TextBox;
using Orientation = Eto.Forms.Orientation;
using Panel = Eto.Forms.Panel;
using Button = Eto.Forms.Button;
using ColorDialog = Eto.Forms.ColorDialog;

namespace RhinoPropertySync
{
    // ============================================================
    // FACADE CONTROLLER — SERIALIZABLE SCHEMA
    // ============================================================

    // material library entry. Nullable properties: a missing value means
    // "not reported", not zero.
    internal sealed class FacadeMaterialRecord
    {
        public string Name;
        /// <summary>
        /// Basis selects which quantity of an element the Cost and Co2 rates multiply.
        /// </summary>
        public string Basis = "m2";               // "m2" = Euro/m2, "m" = Euro/m, "m3" = Euro/m3
        public double? Cost, Co2;                 // EUR / kg CO2 per basis unit
        /// <summary>
        /// Null means "not reported", never zero. Code must test HasValue and not treat a missing
        /// value as 0.
        /// </summary>
        public double? ThicknessM, SectionSqm, Transparency;
        public double? Density;                   // density [kg/m3] (optional)
        public double? UValue, Lambda, MaxSize;
        public System.Drawing.Color? Color;
        public string Category;                     // explicit assembly|profile|massive|glazing|material.
                                                    // NULL/empty -> ResolvedCategory() falls back to
                                                    // basis/name heuristics
        // Two-layer assembly options: extra outer layer, cavity R-value [m2K/W]
        // and whether the cavity is filled.
        public bool SecondSkin;
        /// <summary>
        /// Only has meaning together with SecondSkin. Null means no cavity value is reported.
        /// </summary>
        public double? CavityR;
        public bool FillGap;

        // Category of the entry, kept separate from the cost/CO2 Basis.
        public string ResolvedCategory()
        {
            // An explicit Category always wins. After that the order matters: a basis of "m" or
            // "m3" decides before the name or the U-value is checked.
            if (!string.IsNullOrEmpty(Category)) return Category;
            if (Basis == "m")  return "profile";
            if (Basis == "m3") return "massive";
            // Name match ignores case and may sit anywhere, so "Wall assembly A" counts. A null
            // Name is treated as empty.
            if ((Name ?? "").IndexOf("Assembly", StringComparison.OrdinalIgnoreCase) >= 0) return "assembly";
            // Any entry with a U-value and no earlier match counts as glazing.
            if (UValue.HasValue) return "glazing";
            return "material";
        }
    }

    // one building element's evaluation against the material library.
    internal sealed class FacadeElementEvaluation
    {
        public FacadeElementRecord Element;
        public FacadeMaterialRecord Material;     // null if unknown
        public string Basis;
        public double? Quantity;
        /// <summary>
        /// Null when the quantity or the material rate is missing, not zero.
        /// </summary>
        public double? Cost, Co2;                 // cost / CO2 of this element
        public double? UValue;                    // null = not applicable
        public string Warning;                    // null = clean
    }

    // Baked element record with its measured quantities.
    internal sealed class FacadeElementRecord
    {
        public string Name, Parent, Material;
        public double? AreaSqm, FaceAreaSqm, LengthM, VolumeCbm;
        public double? BoxLengthM;                 // local x-extent of the element box
        public double? ThicknessM;
        public double? SectionSqm;
        /// <summary>
        /// Number of merged instances. Zero is possible, since no default is set.
        /// </summary>
        public int Count;
    }

    // Thresholds for the facade-evaluation status colors.
    internal sealed class FacadeThresholds
    {
        /// <summary>
        /// Both default to 0, so the lower glazing bounds start open unless they are set.
        /// </summary>
        public double GlazingGreenLow, GlazingYellowLow;
        /// <summary>
        /// Values at or below Co2Green are green and values at or above Co2Red are red. Co2Green
        /// must stay below Co2Red.
        /// </summary>
        public double Co2Green = 100.0, Co2Red = 200.0;
        public double UGreen = 1.0, URed = 1.6;
        public double GlazingGreenHigh = 40.0, GlazingYellowHigh = 60.0;
    }
}
