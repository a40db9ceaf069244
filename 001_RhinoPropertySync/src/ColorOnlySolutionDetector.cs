using System;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace RhinoPropertySync
{
    // Tells the measuring components whether the running solution was started by colour edits
    // alone (a swatch, a colour input, a colour set's tweak): then their geometry is unchanged
    // and cached measurements may be replayed. Active holds from SolutionStart to SolutionEnd.
    internal static class ColorOnlySolutionDetector
    {
        private static GH_Document _doc;

        internal static bool Active { get; private set; }

        // Called on every idle; follows the active document, moving the handlers on a switch.
        internal static void EnsureInstalled()
        {
            GH_Document doc = null;
            try { doc = Instances.ActiveDocument; } catch { }
            if (doc == _doc) return;
            if (_doc != null)
            {
                _doc.SolutionStart -= OnSolutionStart;
                _doc.SolutionEnd -= OnSolutionEnd;
            }
            _doc = doc;
            Active = false;
            if (_doc != null)
            {
                _doc.SolutionStart += OnSolutionStart;
                _doc.SolutionEnd += OnSolutionEnd;
            }
        }

        private static bool Expired(IGH_DocumentObject obj) => obj is IGH_ActiveObject a && a.Phase == GH_SolutionPhase.Blank;

        private static bool IsColourSource(IGH_DocumentObject obj) => obj is GH_ColourSwatch || obj is Param_Colour || obj is ColorPaletteComponentBase;

        // The solution is colour-only when every object that expired without an expired source
        // (the edits that started it) is a colour source; everything else expired downstream.
        private static void OnSolutionStart(object sender, GH_SolutionEventArgs e)
        {
            bool anyRoot = false, colourOnly = true;
            try
            {
                foreach (var obj in ((GH_Document)sender).Objects)
                {
                    if (!Expired(obj)) continue;
                    if (obj is GH_Component comp)
                    {
                        foreach (var input in comp.Params.Input)
                            if (Expired(input) && !input.Sources.Any(Expired))
                            {
                                anyRoot = true;
                                colourOnly &= input is Param_Colour;
                            }
                        if (!comp.Params.Input.Any(Expired))
                        {
                            anyRoot = true;
                            colourOnly &= IsColourSource(comp);
                        }
                    }
                    else if (obj is IGH_Param param && !param.Sources.Any(Expired))
                    {
                        anyRoot = true;
                        colourOnly &= IsColourSource(param);
                    }
                }
            }
            catch { colourOnly = false; }
            Active = anyRoot && colourOnly;
        }

        private static void OnSolutionEnd(object sender, GH_SolutionEventArgs e) => Active = false;
    }
}
