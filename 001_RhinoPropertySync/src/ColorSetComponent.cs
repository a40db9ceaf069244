/*
 * Produces a facade color list from one base color and a count. A count of 1 returns the base
 * color, and larger counts expand it in the style chosen from the context menu. The style is an
 * index into StyleNames and is saved with the document. SetStyle and Read both call
 * MatchVaryParams, so the three Vary number inputs exist only in Custom style. SolveInstance
 * clamps the inputs, builds the list, and passes it to EmitColors with a key made from count, base
 * color, style and amounts, so clicked tweaks last until one of those changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace RhinoPropertySync
{
    // The facade color: a single color (the base alone), or a base expanded into a styled set
    // with a right-click style (Variations / Pastel / Shades / Highlight / Muted / Custom).
    // With style = Custom, three optional inputs (hue / saturation / brightness vary amounts)
    // appear on the component.
    [Guid("5D8A3F16-9C42-4E7B-A1D5-83B6F0C92E48")]
    public class ColorSetComponent : ColorPaletteComponentBase
    {
        /// <summary>
        /// Index into StyleNames; SetStyle and Read clamp it to 0..5, and Write stores it.
        /// </summary>
        int _style;

        public ColorSetComponent()
          : base("Color", "Color", "The facade color: ONE base color, optionally expanded into a "
                + "designed set (Count > 1; Count 1 outputs exactly the base color - the single-color "
                + "mode). The set's style lives in the right-click menu (Colorset Style): Variations, "
                + "Pastel, Shades, Highlight, Muted, or Custom - Custom reveals three Vary inputs "
                + "(hue/saturation/brightness amounts). Click any swatch on the component to tweak "
                + "that color (saved with the file); changing an input resets the tweaks.") { }

        public override Guid ComponentGuid => new Guid("5D8A3F16-9C42-4E7B-A1D5-83B6F0C92E48");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("Colors");

        // Variations, Pastel, Shades, Highlight, Muted, Custom - order stored with the document.
        internal static readonly string[] StyleNames =
        { "Variations", "Pastel", "Shades", "Highlight", "Muted", "Custom" };
        /// <summary>
        /// Custom is the last name, index 5; MatchVaryParams and SolveInstance compare against
        /// this.
        /// </summary>
        internal static int CustomStyle => StyleNames.Length - 1;

        internal int LastStyle => _style;

        internal void SetStyle(int style)
        {
            // An out-of-range request is clamped, and an unchanged style returns before any undo
            // record or re-solve.
            style = Math.Max(0, Math.Min(style, StyleNames.Length - 1));
            if (_style == style) return;
            RecordUndoEvent("Colorset Style");
            _style = style;
            // The inputs are matched before the expiry so that the re-solve sees the Vary inputs
            // the new style needs.
            MatchVaryParams();
            ExpireSolution(true);
        }

        // The Vary inputs exist in Custom style only; add or remove them on a style change.
        void MatchVaryParams()
        {
            bool wantCustom = _style == CustomStyle;
            // The component registers two inputs of its own, so more than two means the Vary
            // inputs are present.
            bool hasCustom = Params.Input.Count > 2;
            if (wantCustom == hasCustom) return;
            if (wantCustom)
            {
                foreach (var (name, seed) in new (string, double)[]
                {
                    ("Vary Hue", 0.08),
                    ("Vary Saturation", 0.0),
                    ("Vary Brightness", 0.10),
                })
                {
                    var p = new Param_Number
                    {
                        Name = name, NickName = name,
                        Description = name == "Vary Hue"
                            ? "Maximum hue drift in 0-1 hue units (0.08 = ~29 degrees)."
                            : "Maximum " + name.Substring(5).ToLowerInvariant() + " drift (0-1).",
                        Access = GH_ParamAccess.item,
                        Optional = true,
                    };
                    // These defaults equal the values SolveInstance uses when the inputs are
                    // absent: 0.08, 0.0 and 0.10.
                    p.SetPersistentData(seed);
                    Params.RegisterInputParam(p);
                }
            }
            else
            {
                // Removing from the last input downward keeps the indices of the inputs not yet
                // removed valid.
                for (int k = Params.Input.Count - 1; k >= 2; k--)
                    Params.UnregisterInputParameter(Params.Input[k]);
            }
            Params.OnParametersChanged();
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddColourParameter("Color", "Color",
              "The base color (wire a color swatch). With Count 1 this IS the output - the "
              + "single-color mode.",
              GH_ParamAccess.item, Color.FromArgb(70, 110, 220));
            pManager.AddIntegerParameter("Count", "Count",
              "How many colors to generate (1-32). 1 = the base color alone; more expands it into "
              + "the styled set (right-click: Colorset Style).",
              GH_ParamAccess.item, 1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
          => pManager.AddColourParameter("Colors", "Colors",
               "The color(s): the base color alone at Count 1, else the styled set (with any "
               + "clicked-in tweaks applied) - feed the downstream random/gradient color "
               + "assignment.", GH_ParamAccess.list);

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            var item = Menu_AppendItem(menu, "Colorset Style");
            for (int k = 0; k < StyleNames.Length; k++)
            {
                // Copies the loop index so each menu handler keeps its own style value instead of
                // sharing the loop variable.
                int style = k;
                Menu_AppendItem(item.DropDown,
                  k == CustomStyle ? "Custom…" : StyleNames[k],
                  (s, e) => SetStyle(style), true, _style == k);
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed()) return;
            Color seed = Color.FromArgb(70, 110, 220);
            DA.GetData(0, ref seed);
            int count = 1;
            DA.GetData(1, ref count);
            // Count is held to 1..32: 0 or a negative value gives the single base color, and 40
            // gives 32.
            count = Math.Max(1, Math.Min(count, 32));
            double dh = 0.08, ds = 0.0, db = 0.1;
            // The Vary inputs are read only in Custom style with all three registered; otherwise
            // the defaults feed both the generator and the state key.
            if (_style == CustomStyle && Params.Input.Count > 4)
            {
                DA.GetData(2, ref dh);
                DA.GetData(3, ref ds);
                DA.GetData(4, ref db);
                // Hue drift is capped at half a turn, while saturation and brightness drifts may
                // use the full 0-1 range.
                dh = ColorMath.Clamp(dh, 0.0, 0.5);
                ds = ColorMath.Clamp(ds, 0.0, 1.0);
                db = ColorMath.Clamp(db, 0.0, 1.0);
            }
            // Count 1 skips every style, so the style only matters from two colors up.
            var colors = count == 1 ? new List<Color> { seed }
              : (_style == CustomStyle ? ColorMath.Variations(seed, count, dh, ds, db)
                                       : Generate(seed, count, _style));
            // Amounts are rounded to four decimals, so a Vary change smaller than 0.0001 keeps the
            // tweaks; count 5, style 1 and base (70, 110, 220) give "5|-12161316|1|0.08|0|0.1",
            // with the decimal separator taken from the current culture.
            string key = count + "|" + seed.ToArgb() + "|" + _style
                       + "|" + dh.ToString("0.####") + "|" + ds.ToString("0.####")
                       + "|" + db.ToString("0.####");
            EmitColors(DA, 0, colors, key);
        }

        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            writer.SetInt32("ColorStyle", _style);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            // A missing ColorStyle value leaves style 0, Variations.
            int style = 0;
            reader.TryGetInt32("ColorStyle", ref style);
            _style = Math.Max(0, Math.Min(style, StyleNames.Length - 1));
            // The Vary inputs are added or removed before base.Read, so the input list matches the
            // stored style when the base class reads the rest.
            MatchVaryParams();
            return base.Read(reader);
        }

        // ---- generation engine --------
        internal static List<Color> Generate(Color seed, int count, int style)
        {
            // Style 0, and any index without a case including Custom, falls to the default
            // variations; SolveInstance sends Custom straight to ColorMath.Variations with the
            // Vary amounts instead.
            switch (style)
            {
                case 1: return Pastel(seed, count);
                case 2: return Shades(seed, count);
                case 3: return Highlight(seed, count);
                case 4: return Muted(seed, count);
                default: return ColorMath.Variations(seed, count, 0.08, 0.0, 0.1);
            }
        }

        // Shades of the seed's hue and saturation, brightness stepping from light to dark.
        private static List<Color> Shades(Color seed, int count)
        {
            ColorMath.ToHsv(seed, out double hue, out double seedSat, out _);
            var shades = new List<Color>(count);
            for (int k = 0; k < count; k++)
            {
                // t runs from 0 to 1 over the list, so brightness falls from 0.92 to 0.42 and the
                // clamp never binds; count 3 gives 0.92, 0.67 and 0.42, and a single entry gets
                // 0.67.
                double t = count == 1 ? 0.5 : (double)k / (count - 1);
                shades.Add(ColorMath.FromHsv(hue, seedSat,
                    ColorMath.Clamp(0.92 - t * 0.5, 0.25, 0.95)));
            }
            return shades;
        }

        // Pastel rows: hue offset, saturation, brightness. Entries past the table repeat it
        // with jittered brightness and saturation.
        static readonly (double, double, double)[] PastelRecipe =
        {
            (8, 0.10, 0.90), (-15, 0.18, 0.69), (12, 0.04, 0.66),
            (0, 0.09, 0.56), (-11, 0.24, 0.73), (0, 0.07, 0.96),
        };

        private static List<Color> Pastel(Color seed, int count)
        {
            ColorMath.ToHsv(seed, out double hue, out double seedSat, out double seedVal);
            // A more saturated seed raises every row's saturation, and seed brightness shifts
            // every row's brightness; with seed saturation 0.68 and value 0.86, satMult is 1.28
            // and pivotAdjust about +0.005, so row 0 has saturation 0.128 and brightness about
            // 0.905.
            double satMult = 0.6 + seedSat;
            double pivotAdjust = (seedVal - 0.85) * 0.35;
            var pastels = new List<Color>(count);
            int n = PastelRecipe.Length;
            for (int k = 0; k < count; k++)
            {
                var row = PastelRecipe[k % n];
                // repeatPass is 0 for the first six entries; entry 6 reuses row 0 with pass 1 and
                // so adds the jitter terms.
                int repeatPass = k / n;
                double bright = ColorMath.Clamp(row.Item3 + pivotAdjust
                    + (repeatPass > 0 ? ColorMath.Jitter(k, 37) * 0.1 : 0.0), 0.3, 0.97);
                double sat = ColorMath.Clamp(row.Item2 * satMult
                    + (repeatPass > 0 ? ColorMath.Jitter(k, 23) * 0.06 : 0.0), 0.02, 0.55);
                pastels.Add(ColorMath.FromHsv(hue + row.Item1, sat, bright));
            }
            return pastels;
        }

        // Close variations of the seed, then one high-chroma accent 150 degrees around the wheel.
        private static List<Color> Highlight(Color seed, int count)
        {
            // The accent is appended last, after count - 1 close variations; with count 1 the list
            // holds only the accent.
            var colors = count > 1
                ? ColorMath.Variations(seed, count - 1, 0.04, 0.05, 0.08)
                : new List<Color>();
            ColorMath.ToHsv(seed, out double hue, out double seedSat, out _);
            // The accent's saturation is at least 0.65 and its brightness is fixed at 0.8,
            // whatever the seed's.
            colors.Add(ColorMath.FromHsv(hue + 150.0, Math.Max(seedSat, 0.65), 0.8));
            return colors;
        }

        // Muted six-color combinations: the seed's brightness picks a combination, which is
        // rotated so its saturation-weighted average hue lands on the seed's hue.
        static readonly Color[][] MutedCombos =
        {
            // charcoal / clay / sage
            new[] { Color.FromArgb(72, 76, 82), Color.FromArgb(104, 86, 78), Color.FromArgb(90, 96, 88),
                    Color.FromArgb(58, 62, 66), Color.FromArgb(120, 104, 92), Color.FromArgb(86, 74, 70) },
            // earthy oranges and browns
            new[] { Color.FromArgb(130, 105, 96), Color.FromArgb(168, 147, 125), Color.FromArgb(94, 98, 106),
                    Color.FromArgb(158, 126, 110), Color.FromArgb(120, 120, 112), Color.FromArgb(184, 168, 150) },
            // concrete with wild plants
            new[] { Color.FromArgb(155, 167, 151), Color.FromArgb(120, 134, 140), Color.FromArgb(190, 192, 180),
                    Color.FromArgb(96, 110, 104), Color.FromArgb(174, 158, 132), Color.FromArgb(210, 206, 190) },
            // warm beige / grey-rose
            new[] { Color.FromArgb(230, 221, 207), Color.FromArgb(176, 151, 144), Color.FromArgb(168, 166, 162),
                    Color.FromArgb(143, 136, 130), Color.FromArgb(186, 154, 141), Color.FromArgb(245, 236, 228) },
        };

        private static List<Color> Muted(Color seed, int count)
        {
            ColorMath.ToHsv(seed, out double seedHue, out _, out double seedVal);
            // The seed's brightness picks a combination by quarter: a value of 0.3 gives index 1,
            // 0.86 gives 3, and 1.0 would give 4, which Min holds at 3.
            var combo = MutedCombos[Math.Min((int)(seedVal * MutedCombos.Length), MutedCombos.Length - 1)];

            double sumX = 0.0, sumY = 0.0;
            foreach (var entry in combo)
            {
                ColorMath.ToHsv(entry, out double entryHue, out double entrySat, out _);
                // Each hue is added as a vector scaled by its saturation, so grey entries count
                // for little and hues on either side of 0/360 average correctly instead of
                // cancelling.
                sumX += Math.Cos(entryHue * Math.PI / 180.0) * entrySat;
                sumY += Math.Sin(entryHue * Math.PI / 180.0) * entrySat;
            }
            double averageHue = Math.Atan2(sumY, sumX) * 180.0 / Math.PI;
            // Atan2 returns -180 to 180, so the average is normalized before subtracting; adding
            // hueOffset to each entry then rotates the combination onto the seed's hue.
            double hueOffset = seedHue - ColorMath.Normalize360(averageHue);

            var muted = new List<Color>(count);
            for (int k = 0; k < count; k++)
            {
                ColorMath.ToHsv(combo[k % combo.Length], out double h, out double s, out double v);
                // k / combo.Length becomes 1 from entry 6 on, when the combination starts
                // repeating.
                if (k / combo.Length > 0)
                    // Repeat pass: jitter the brightness.
                    v = ColorMath.Clamp(v + ColorMath.Jitter(k, 37) * 0.08, 0.10, 0.97);
                muted.Add(ColorMath.FromHsv(h + hueOffset, s, v));
            }
            return muted;
        }
    }
}
