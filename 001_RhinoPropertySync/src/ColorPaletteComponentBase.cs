/*
 * Keeps per-index color overrides for components that output a color list, applies them in
 * EmitColors, and stores them with the document. On each solve a derived component passes its
 * color list and a state key built from its inputs. When the key differs from the stored one, all
 * overrides are dropped; otherwise they replace the matching list entries. The result is copied
 * into DisplayColors for the swatch attributes, whose clicks return through SetOverride. Write and
 * Read carry the key and overrides, so a reopened file keeps its tweaks while the key still
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.UI;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    // Shared plumbing for the multi-color output components: every swatch on the component is
    // clickable to tweak that entry (saved with the file). Overrides survive re-solves and reset
    // only when the set's inputs actually change.
    public abstract class ColorPaletteComponentBase : FacadeComponentBase
    {
        /// <summary>
        /// Maps a position in the emitted list to its replacement color; an override at an index
        /// past the current list length is kept but has no effect.
        /// </summary>
        readonly Dictionary<int, Color> _overrides = new Dictionary<int, Color>();
        /// <summary>
        /// Null until the first EmitColors, or until Read finds a non-empty stored key.
        /// </summary>
        string _stateKey;

        internal readonly List<Color> DisplayColors = new List<Color>();

        protected ColorPaletteComponentBase(string name, string nickname, string description)
          : base(name, nickname, description, "Facet", " Gradient") { }

        internal bool IsOverridden(int index) => _overrides.ContainsKey(index);

        internal void SetOverride(int index, Color color)
        {
            // Undo is recorded before the change so undoing restores the earlier overrides; the
            // expiry re-runs the solve, which applies the new entry through EmitColors.
            RecordUndoEvent("Tweak Facet Color");
            _overrides[index] = color;
            ExpireSolution(true);
        }

        internal void ClearOverrides()
        {
            if (_overrides.Count == 0) return;
            RecordUndoEvent("Reset Facet Colors");
            _overrides.Clear();
            ExpireSolution(true);
        }

        public override void CreateAttributes()
        {
            m_attributes = new ColorPaletteAttributes(this);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Reset Tweaked Colors", (s, e) => ClearOverrides(), _overrides.Count > 0);
        }

        protected void EmitColors(IGH_DataAccess DA, int outputIndex, List<Color> colors, string stateKey)
        {
            if (!string.Equals(stateKey, _stateKey, StringComparison.Ordinal))
            {
                // The message appears only when tweaks existed under an earlier key; on the first
                // solve, or after reading a file with no stored key, overrides are dropped without
                // it.
                if (_stateKey != null && _overrides.Count > 0)
                {
                    RhinoApp.WriteLine("Facet: tweaked colors reset - the color set's inputs changed.");
                }
                _overrides.Clear();
                _stateKey = stateKey;
            }

            for (int i = 0; i < colors.Count; i++)
            {
                // Overrides are written into the caller's list in place.
                if (_overrides.TryGetValue(i, out var over)) colors[i] = over;
            }

            DisplayColors.Clear();
            DisplayColors.AddRange(colors);

            var output = new List<GH_Colour>();
            foreach (var c in colors) output.Add(new GH_Colour(c));
            DA.SetDataList(outputIndex, output);
        }

        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            writer.SetString("ColorSetStateKey", _stateKey ?? "");
            writer.SetInt32("ColorSetOverrideCount", _overrides.Count);
            int k = 0;
            foreach (var kv in _overrides)
            {
                writer.SetInt32("ColorSetOverrideIndex" + k, kv.Key);
                // Pairs are numbered 0 to count - 1 in dictionary order, and Read walks the same
                // numbers.
                writer.SetInt32("ColorSetOverrideArgb" + k, kv.Value.ToArgb());
                k++;
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            _stateKey = null;
            string key = "";
            if (reader.TryGetString("ColorSetStateKey", ref key) && key.Length > 0) _stateKey = key;
            _overrides.Clear();
            int count = 0;
            reader.TryGetInt32("ColorSetOverrideCount", ref count);
            for (int k = 0; k < count; k++)
            {
                int index = -1, argb = 0;
                // A pair missing either value, or with a negative index, is skipped and the read
                // continues.
                if (reader.TryGetInt32("ColorSetOverrideIndex" + k, ref index)
                  && reader.TryGetInt32("ColorSetOverrideArgb" + k, ref argb)
                  && index >= 0)
                    _overrides[index] = Color.FromArgb(argb);
            }
            return true;
        }
    }
}
