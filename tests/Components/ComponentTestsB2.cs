/*
 * Runs each facade component in a document through the helpers imported statically from
 * ComponentsB, then checks its output branches, flags, message and remarks against values worked
 * out by hand. Most tests solve once, change one or two inputs with Set, and call Resolve on the
 * same run to check a second case in the same document. The components covered are Override,
 * PanelZones, ParseNumbers, PickPanels, ProcessParam, PanelGap, PanelOpening and PanelZone. Hidden
 * modes such as the split scheme, opening mode and from-bottom are switched by calling private
 * members by name.
 */
using System;
using System.IO;
using System.Linq;
using Facet.Tests.Support;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync;
using Xunit;
using static Facet.Tests.Components.ComponentsB;

namespace Facet.Tests.Components
{
    public class ComponentTestsB2
    {
        /// <summary>
        /// Branch 0 parses to 5, 0.6, 0.6. The blank text on branch 1 and the partly numeric "4,x"
        /// on branch 2 both fall back to the whole default list 1, 2, so a single bad token voids
        /// the branch rather than keeping the 4. Output 1 holds one flag per branch, true only
        /// where the user text was used.
        /// </summary>
        [Fact]
        public void FacetOverride_ParsesUserTextPerBranch_FallsBackToDefaults()
        {
            var comp = new OverrideComponent();
            var t = Tree<GH_String>(P(0), new GH_String("5"), new GH_String("0.6, 0.6"), P(1), new GH_String(" "), P(2), new GH_String("4,x"));
            // The defaults sit only on path 0, yet they still reach T's branches 1 and 2.
            var d = Tree<IGH_Goo>(P(0), new GH_String("1, 2"));
            using (var s = Solve(comp, t, d))
            {
                Assert.Equal(new[] { 5, 0.6, 0.6 }, Nums(comp, 0, 0));
                Assert.Equal(new[] { 1.0, 2.0 }, Nums(comp, 0, 1));
                Assert.Equal(new[] { 1.0, 2.0 }, Nums(comp, 0, 2));
                Assert.Equal(new[] { true, false, false }, new[] { 0, 1, 2 }.Select(p => Bools(comp, 1, p).Single()));
            }
        }

        [Fact]
        public void FacetOverride_RawTextAndMissingUserText()
        {
            var comp = new OverrideComponent();
            // Both a number and a numeric string on D come out as numbers on output 0.
            var d = Tree<IGH_Goo>(P(0), new GH_Number(7), P(3), new GH_String("8"));
            using (var s = Solve(comp, null, d))
            {
                // No user text: D passes through on its own paths, flagged false.
                Assert.Equal(new[] { 7.0 }, Nums(comp, 0, 0));
                Assert.Equal(new[] { 8.0 }, Nums(comp, 0, 3));
                Assert.False(Bools(comp, 1, 3).Single());
                // Once text is supplied and input 2 is turned off, the text comes out as a trimmed
                // raw string, " 2,5 " becoming "2,5", and is not split into numbers.
                Set(comp.Params.Input[0], Tree<GH_String>(P(0), new GH_String(" 2,5 ")));
                Set(comp.Params.Input[2], false);
                s.Resolve();
                Assert.Equal("2,5", ((GH_String)Out(comp, 0, 0).Single()).Value);
                Assert.True(Bools(comp, 1, 0).Single());
                // With user text only T's paths appear.
                Assert.False(comp.Params.Output[0].VolatileData.PathExists(P(3)));
            }
        }

        /// <summary>
        /// Floors 3.6 and 4.0, parapet 0.9 and header 0.6. Glass and header heights come from the
        /// floor, not the panel: glass is 3.6 − 0.9 − 0.6 = 2.1 and the header starts at 3.6 − 0.6
        /// = 3.0. Output 5 shrinks the header to fit the panel, 0.6 for the 3.6 panel and 3.2 − 3.0
        /// = 0.2 for the 3.2 panel. Branch {0;1} reads floor 4.0, giving glass 4.0 − 1.5 = 2.5 and
        /// a header start of 3.4.
        /// </summary>
        [Fact]
        public void PanelZones_GivesParapetGlassHeaderVectorsPerPanel()
        {
            var comp = new PanelZonesComponent();
            var floors = Tree<GH_Number>(P(0), N(3.6), N(4.0));
            var panels = Tree<GH_Number>(P(0, 0), N(3.6), N(3.2), P(0, 1), N(4.0));
            using (var s = Solve(comp, floors, panels, 0.9, 0.6))
            {
                Assert.Equal(new[] { 0.0, 0.0 }, Zs(comp, 0, 0, 0));
                Assert.Equal(new[] { 0.9, 0.9 }, Zs(comp, 1, 0, 0));
                Assert.Equal(new[] { 0.9, 0.9 }, Zs(comp, 2, 0, 0));
                Assert.Equal(new[] { 2.1, 2.1 }, Zs(comp, 3, 0, 0));
                Assert.Equal(new[] { 3.0, 3.0 }, Zs(comp, 4, 0, 0));
                Assert.Equal(new[] { 0.6, 0.2 }, Zs(comp, 5, 0, 0));
                Assert.Equal(new[] { 2.5 }, Zs(comp, 3, 0, 1));
                Assert.Equal(new[] { 3.4 }, Zs(comp, 4, 0, 1));
            }
        }

        /// <summary>
        /// A panel of 2.9 keeps glass 2.9 − 0.9 = 2.0 and gets a null header. A panel of 0.5 is cut
        /// to a 0.5 parapet and gets null glass. Paths with no usable floor give one null per
        /// output.
        /// </summary>
        [Fact]
        public void PanelZones_ShortPanelsMissingFloorsAndFlatPaths_GiveNulls()
        {
            var comp = new PanelZonesComponent();
            var floors = Tree<GH_Number>(P(0), N(3.6), N(0));
            var panels = Tree<GH_Number>(P(0, 0), N(2.9), N(0.5), P(0, 1), N(3.0), P(5), N(3.0));
            using (var s = Solve(comp, floors, panels, 0.9, 0.6))
            {
                // 2.9 stops below the header start 3.0; 0.5 is shorter than the parapet.
                Assert.Equal(new double?[] { null, null }, ZsN(comp, 5, 0, 0));
                Assert.Equal(new double?[] { 2.0, null }, ZsN(comp, 3, 0, 0));
                Assert.Equal(new double?[] { 0.9, 0.5 }, ZsN(comp, 1, 0, 0));
                // Floor 1 has height 0, and {5} carries no floor index.
                foreach (var p in new[] { P(0, 1), P(5) })
                    for (int o = 0; o < 6; o++)
                        Assert.Null(comp.Params.Output[o].VolatileData.get_Branch(p).Cast<object>().Single());
                // Clearing input 3, the header height, removes the header. With the panel reset to
                // 3.6, the glass becomes 3.6 − 0.9 = 2.7.
                Set(comp.Params.Input[3], new object[0]);
                Set(comp.Params.Input[1], Tree<GH_Number>(P(0, 0), N(3.6)));
                s.Resolve();
                // No header: the glass runs up to the floor height.
                Assert.Null(ZsN(comp, 5, 0, 0).Single());
                Assert.Equal(2.7, ZsN(comp, 3, 0, 0).Single().Value, 9);
            }
        }

        /// <summary>
        /// Newlines, commas and semicolons all separate tokens, yet "3,5" is read as 3.5. The
        /// unparseable "2*4.5" is skipped and reported in one remark that gives the count and
        /// quotes the first failure, while "3.5" beside it still parses.
        /// </summary>
        [Fact]
        public void ParseNumbers_TokenizesLinesCommasAndSemicolons()
        {
            var comp = new ParseNumbersComponent();
            var t = Tree<GH_String>(P(0), new GH_String("1\n3,5;7"), P(1), new GH_String("2*4.5,3.5"));
            using (var s = Solve(comp, t))
            {
                Assert.Equal(new[] { 1, 3.5, 7 }, Nums(comp, 0, 0));
                Assert.Equal(new[] { 3.5 }, Nums(comp, 0, 1));
                Assert.Equal("1 token(s) did not parse as numbers (first: \"2*4.5\") - skipped.", comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
            }
        }

        [Fact]
        public void ParseNumbers_ThousandsCommaSplits_EmptyPartsDrop_EmptyBranchKept()
        {
            var comp = new ParseNumbersComponent();
            // "1,000.5" splits at the comma into 1 and 000.5, which reads as 0.5. ",,2," keeps
            // only 2. The blank branch 2 stays as an empty branch. Nothing failed to parse, so no
            // remark is raised.
            var t = Tree<GH_String>(P(0), new GH_String("1,000.5"), P(1), new GH_String(",,2,"), P(2), new GH_String("  "));
            using (var s = Solve(comp, t))
            {
                Assert.Equal(new[] { 1, 0.5 }, Nums(comp, 0, 0));
                Assert.Equal(new[] { 2.0 }, Nums(comp, 0, 1));
                Assert.Empty(Nums(comp, 0, 2));
                Assert.Empty(comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
            }
        }

        /// <summary>
        /// There are two floors of four panels on {0;f;i}, with the pattern true, false, false and
        /// shift on. Floor 0 reads the pattern at i mod 3, so i = 3 wraps to true, giving ABBA.
        /// Floor 1 reads it one place on, so i = 2 lands on index 0 and gives BBAB.
        /// </summary>
        [Fact]
        public void PickPanels_DispatchesBranchesByPattern_ShiftStaggersOddFloors()
        {
            var comp = new PickPanelsComponent();
            var panels = new GH_Structure<IGH_GeometricGoo>();
            for (int f = 0; f < 2; f++)
                for (int i = 0; i < 4; i++) panels.Append(new GH_Point(new Point3d(i, 0, f)), P(0, f, i));
            using (var s = Solve(comp, panels, new object[] { true, false, false }, true))
            {
                // A panel counts as "A" when output 1 carries a non-null item at its path, "B"
                // when output 2 does, and "-" when neither does.
                Func<int, int, string> pick = (f, i) => Out(comp, 1, 0, f, i).Single() != null ? "A" : Out(comp, 2, 0, f, i).Single() != null ? "B" : "-";
                Assert.Equal("ABBA", string.Concat(Enumerable.Range(0, 4).Select(i => pick(0, i))));
                Assert.Equal("BBAB", string.Concat(Enumerable.Range(0, 4).Select(i => pick(1, i))));
                Assert.Equal(new Point3d(2, 0, 1), ((GH_Point)Out(comp, 1, 0, 1, 2).Single()).Value);
                Assert.Equal("Step 1", comp.Message);
                // Output 0 holds an item for all eight panels, whichever pattern output each one
                // went to.
                Assert.Equal(8, comp.Params.Output[0].VolatileDataCount);
            }
        }

        [Fact]
        public void PickPanels_DetectsIndexStep_EmptyPackagesGoNowhere()
        {
            var comp = new PickPanelsComponent();
            var panels = new GH_Structure<IGH_GeometricGoo>();
            // Panel indices 0, 2 and 4 make the component detect a step of 2, so each index is
            // divided by 2 before the pattern is looked up. The empty geometry group at index 6
            // reaches neither output.
            foreach (int i in new[] { 0, 2, 4 }) panels.Append(new GH_Point(new Point3d(i, 0, 0)), P(0, 0, i));
            panels.Append(new GH_GeometryGroup(), P(0, 0, 6));
            using (var s = Solve(comp, panels, new object[] { true, false, false }, false))
            {
                Assert.Equal("Step 2", comp.Message);
                // Index 4 / step 2 reads column 2 (false); index 0 reads column 0 (true).
                Assert.NotNull(Out(comp, 1, 0, 0, 0).Single());
                Assert.NotNull(Out(comp, 2, 0, 0, 4).Single());
                Assert.Null(Out(comp, 1, 0, 0, 4).Single());
                Assert.Null(Out(comp, 1, 0, 0, 6).Single());
                Assert.Null(Out(comp, 2, 0, 0, 6).Single());
            }
        }

        /// <summary>
        /// The discontinuities sort to 1, 2, 4, 9 and act as the spans 1–2 and 4–9. Only the
        /// divisions 5 and 6, which lie in 4–9, survive; 0.5, 3 and 9.5 are dropped. Both outputs
        /// share one sorted sequence of six slots, 1, 2, 4, 5, 6, 9, padded with nulls where the
        /// other list owns the value.
        /// </summary>
        [Fact]
        public void ProcessParameters_DropsTrappedDivisions_MergesAligned()
        {
            var comp = new ProcessParamComponent();
            using (var s = Solve(comp, new object[] { 0.5, 3.0, 5.0, 9.5, 6.0 }, new object[] { 2.0, 4.0, 9.0, 1.0 }, new Interval(0, 10)))
            {
                Assert.Equal(new double?[] { null, null, null, 5, 6, null }, NumsN(comp, 0, 0));
                Assert.Equal(new double?[] { 1, 2, 4, null, null, 9 }, NumsN(comp, 1, 0));
            }
        }

        /// <summary>
        /// Three discontinuities cannot pair up, so both outputs end up empty.
        /// </summary>
        [Fact]
        public void ProcessParameters_OddDiscontinuitiesGiveNothing_NoneKeepAll()
        {
            var comp = new ProcessParamComponent();
            using (var s = Solve(comp, new object[] { 3.0, 1.0 }, new object[] { 2.0, 4.0, 6.0 }, new Interval(0, 10)))
            {
                Assert.Equal(0, comp.Params.Output[0].VolatileDataCount + comp.Params.Output[1].VolatileDataCount);
                // With no discontinuities, every division is kept in sorted order, 3 and 1
                // becoming 1, 3, and the discontinuity output is all nulls.
                Set(comp.Params.Input[1], new object[0]);
                s.Resolve();
                Assert.Equal(new double?[] { 1, 3 }, NumsN(comp, 0, 0));
                Assert.Equal(new double?[] { null, null }, NumsN(comp, 1, 0));
            }
        }
            /// <summary>
            /// Two joined edges: the first runs along +X to (10,0,0) and the second turns to
            /// (18,turnY,0). With turnY = ±6 the second edge has length 10 and direction (0.8,
            /// ∓0.6). A negative turnY turns right and a positive one turns left.
            /// </summary>
            private static GH_Structure<GH_Curve> GapEdges(double turnY) =>
            Tree<GH_Curve>(P(0, 0, 0), new GH_Curve(Ln(0, 0, 0, 10, 0, 0)), P(0, 0, 1), new GH_Curve(Ln(10, 0, 0, 18, turnY, 0)));

        [Fact]
        public void PanelGap_PullsBackBothPanelsAtConcaveKink_BuildsFiller()
        {
            var comp = new PanelGapComponent();
            // Kink of acos(0.8) = 36.87 degrees turning right: concave on the +1 side; tan(theta/2) = 1/3.
            using (var s = Solve(comp, GapEdges(-6), null, 0.3, 0.02, 45.0))
            {
                // Joint/2 + Depth * tan(theta/2) = 0.01 + 0.1.
                Assert.Equal(new[] { 0.11 }, Nums(comp, 0, 0, 0, 0));
                Assert.Equal(new[] { 0.11 }, Nums(comp, 0, 0, 0, 1));
                Assert.Equal(new[] { 0.02 }, Nums(comp, 2, 0, 0));
                Near(36.8698976, Nums(comp, 3, 0).Single());
                Near(36.8698976, Nums(comp, 6, 0, 0).Single());
                // The filler is a closed six-point polyline. It starts at 10 − 0.11 = 9.89 on the
                // first edge and steps 0.11 along (0.8,−0.6) to (10.088,−0.066). It then drops 0.3
                // along the normal (−0.6,−0.8) to (9.908,−0.306), and 0.3 below the first edge to
                // (9.89,−0.3).
                Assert.True(((GH_Curve)Out(comp, 1, 0, 0).Single()).Value.TryGetPolyline(out Polyline pl));
                var expected = new[] { Pt(9.89, 0), Pt(10, 0), Pt(10.088, -0.066), Pt(9.908, -0.306), Pt(9.89, -0.3), Pt(9.89, 0) };
                Assert.Equal(expected.Length, pl.Count);
                for (int i = 0; i < pl.Count; i++) Near(expected[i], pl[i]);
            }
        }

        [Fact]
        public void PanelGap_CornersBeyondLimit_ConvexKinks_FlipDir_EndFillers()
        {
            var comp = new PanelGapComponent();
            // The corner limit drops to 30 degrees, below the 36.87 degree kink.
            using (var s = Solve(comp, GapEdges(-6), null, 0.3, 0.02, 30.0))
            {
                // 36.87 > 30: a building corner, no term and no filler.
                Assert.Equal(new[] { 0.01 }, Nums(comp, 0, 0, 0, 0));
                Assert.Empty(Out(comp, 1, 0, 0));
                Assert.Equal(new[] { 0.0 }, Nums(comp, 3, 0));
                // Turning left is convex (no Setout: no term) - until FlipDir -1 puts the filler on the other side.
                Set(comp.Params.Input[0], GapEdges(6));
                Set(comp.Params.Input[4], 45.0);
                s.Resolve();
                Assert.Equal(new[] { 0.01 }, Nums(comp, 0, 0, 0, 1));
                Assert.Equal(new[] { 0.02 }, Nums(comp, 2, 0, 0));
                // Input 5 set to −1 flips the side, so the left turn gets the full 0.01 + 0.1
                // pull-back on its second panel.
                Set(comp.Params.Input[5], -1.0);
                s.Resolve();
                Assert.Equal(new[] { 0.11 }, Nums(comp, 0, 0, 0, 1));
                // With input 12 on, the branch gains fillers at both open ends, each pulled back
                // 0.11. The ends carry null angles because they have no kink.
                Set(comp.Params.Input[12], true);
                s.Resolve();
                Assert.Equal(new[] { 0.11, 0.02, 0.11 }, Nums(comp, 2, 0, 0));
                Assert.Equal(new double?[] { null, 36.869897646, null }, NumsN(comp, 6, 0, 0));
            }
        }

        /// <summary>
        /// A vertical 4 × 3 face in the XZ plane at y = 0, with area 12.
        /// </summary>
        private static Brep Panel4x3() => Rect(Pt(0, 0, 0), Pt(4, 0, 0), Pt(4, 0, 3), Pt(0, 0, 3));

        /// <summary>
        /// Fills the first three inputs: the panel on {0;0;0}, its bottom edge as a curve on the
        /// same path, and a third input left unset. The given values go to inputs 3 onward.
        /// </summary>
        private static Run SolveOpening(PanelOpeningComponent comp, params object[] values) =>
            Solve(comp, new object[] { Tree<GH_Brep>(P(0, 0, 0), new GH_Brep(Panel4x3())), Tree<GH_Curve>(P(0, 0, 0), new GH_Curve(Ln(0, 0, 0, 4, 0, 0))), null }.Concat(values).ToArray());

        [Fact]
        public void PanelOpening_CutsRingOpeningFromMargins()
        {
            var comp = new PanelOpeningComponent();
            // The margins put the glass at x 0.5–3.5 and z 0.9–2.5, an area of 3 × 1.6 = 4.8. The
            // remaining ring of wall is 12 − 4.8 = 7.2, and output 5 reports the opening as 3 by
            // 1.6.
            using (var s = SolveOpening(comp, 0.5, 0.9, 0.5, 0.5))
            {
                var glass = Breps(comp, 0, 0, 0, 0).Single();
                Box(glass.GetBoundingBox(true), 0.5, 0, 0.9, 3.5, 0, 2.5);
                Near(4.8, glass.GetArea());
                Near(12 - 4.8, Breps(comp, 1, 0, 0, 0).Single().GetArea());
                Assert.Equal(new[] { 3.0, 1.6 }, Nums(comp, 5, 0, 0, 0));
                Assert.Equal("Ring · Margins", comp.Message);
            }
        }

        [Fact]
        public void PanelOpening_BandsScheme_SortsWallPiecesIntoHeaderParapetSides()
        {
            var comp = new PanelOpeningComponent();
            using (var s = SolveOpening(comp, 0.5, 0.9, 0.5, 0.5))
            {
                // Calls the private SetScheme with value 1 of the non-public nested SplitScheme
                // enum, which switches to Bands.
                Call(comp, "SetScheme", Enum.ToObject(typeof(PanelOpeningComponent).GetNestedType("SplitScheme", System.Reflection.BindingFlags.NonPublic), 1));
                s.Resolve();
                Assert.Equal("Bands · Margins", comp.Message);
                // The Bands scheme splits the same 7.2 of wall into a full-width header 4 × 0.5 =
                // 2.0, a parapet 4 × 0.9 = 3.6 and two sides of 0.5 × 1.6 = 0.8 each, leaving the
                // ring output empty.
                Near(4.8, Breps(comp, 0, 0, 0, 0).Single().GetArea());
                Assert.Empty(Out(comp, 1, 0, 0, 0));
                Near(2.0, Breps(comp, 2, 0, 0, 0).Single().GetArea());
                Near(3.6, Breps(comp, 3, 0, 0, 0).Single().GetArea());
                Assert.Equal(new[] { 0.8, 0.8 }, Breps(comp, 4, 0, 0, 0).Select(b => Math.Round(b.GetArea(), 6)));
            }
        }

        [Fact]
        public void PanelOpening_OpeningModePlacesTrueWindow_ConsumedMarginsGiveWall()
        {
            var comp = new PanelOpeningComponent();
            // Side margins of 2 each use up the full width of 4, so the whole 12 of the panel
            // becomes wall and the opening size is 0 by 0.
            using (var s = SolveOpening(comp, 0.5, 0.9, 2.0, 2.0))
            {
                Assert.Equal("Margins consumed the whole panel - no opening (solid wall).", comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
                Near(12, Breps(comp, 1, 0, 0, 0).Single().GetArea());
                Assert.Equal(new[] { 0.0, 0.0 }, Nums(comp, 5, 0, 0, 0));
                // Opening mode renames inputs 3 to 6, so the same slots take sill, height, width
                // and alignment instead of margins.
                Call(comp, "SetOpeningMode", true);
                Assert.Equal(new[] { "Sill", "Opening Height", "Opening Width", "Alignment" }, comp.Params.Input.Skip(3).Select(p => p.Name));
                // Sill 0.9, height 1.5, width 2, alignment 0.25: the slack 2 splits 0.5 / 1.5.
                foreach (var (i, v) in new[] { (3, 0.9), (4, 1.5), (5, 2.0), (6, 0.25) }) Set(comp.Params.Input[i], v);
                s.Resolve();
                Assert.Equal("Ring · Opening", comp.Message);
                Assert.Equal(new[] { 2.0, 1.5 }, Nums(comp, 5, 0, 0, 0));
                // The opening spans x 0.5–2.5 and z 0.9–0.9 + 1.5 = 2.4.
                Box(Breps(comp, 0, 0, 0, 0).Single().GetBoundingBox(true), 0.5, 0, 0.9, 2.5, 0, 2.4);
            }
        }

        [Fact]
        public void PanelZone_SplitsBandOffTheTop()
        {
            var comp = new PanelZoneComponent();
            // A 0.6 zone from the top covers z 2.4–3 with area 4 × 0.6 = 2.4. The rest keeps z
            // 0–2.4.
            using (var s = Solve(comp, Tree<GH_Brep>(P(0, 0, 0), new GH_Brep(Panel4x3())), 0.6))
            {
                var zone = Breps(comp, 0, 0, 0, 0).Single();
                Box(zone.GetBoundingBox(true), 0, 0, 2.4, 4, 0, 3);
                Near(2.4, zone.GetArea());
                Box(Breps(comp, 1, 0, 0, 0).Single().GetBoundingBox(true), 0, 0, 0, 4, 0, 2.4);
                Assert.Equal("from Top", comp.Message);
            }
        }

        [Fact]
        public void PanelZone_ZeroFullDegenerateAndTiltedPanels_PassThrough()
        {
            var comp = new PanelZoneComponent();
            var flat = Rect(Pt(0, 0, 0), Pt(4, 0, 0), Pt(4, 2, 0), Pt(0, 2, 0));
            // A zero zone height leaves Zone empty and passes the whole panel as Rest.
            using (var s = Solve(comp, Tree<GH_Brep>(P(0), new GH_Brep(Panel4x3()), P(1), new GH_Brep(flat)), 0.0))
            {
                Assert.Empty(Out(comp, 0, 0));
                Near(12, Breps(comp, 1, 0).Single().GetArea());
                // A height of 3 consumes the vertical panel, which passes whole as Zone. The
                // horizontal panel on {1} has no height, so it goes to Rest. Each case raises its
                // own remark.
                Set(comp.Params.Input[1], 3.0);
                s.Resolve();
                Near(12, Breps(comp, 0, 0).Single().GetArea());
                Assert.Empty(Out(comp, 1, 0));
                Assert.Single(Out(comp, 1, 1));
                Assert.Equal(new[] { "Degenerate panel height - passed through as Rest.", "Zone height consumes the whole panel - it passed through as Zone." },
                    comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark).OrderBy(m => m));
                // A panel leaning back has no vertical ruling to develop.
                Set(comp.Params.Input[0], Tree<GH_Brep>(P(2), new GH_Brep(Rect(Pt(0, 0, 0), Pt(4, 0, 0), Pt(4, 3, 1), Pt(0, 3, 1)))));
                Set(comp.Params.Input[1], 0.5);
                s.Resolve();
                Assert.Single(Out(comp, 1, 2));
                Assert.Equal("Glass surface is not vertical - the development assumes vertical ruling.", comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
            }
        }

        [Fact]
        public void PanelZone_FromBottomSurvivesSaveAndReopen()
        {
            var comp = new PanelZoneComponent();
            // A unique temporary file name, so parallel or repeated runs do not collide; the
            // finally block deletes it.
            string file = Path.Combine(Path.GetTempPath(), "facet-zone-" + Guid.NewGuid().ToString("N") + ".gh");
            using (var s = Solve(comp, Tree<GH_Brep>(P(0, 0, 0), new GH_Brep(Panel4x3())), 0.6))
            {
                // Sets the private from-bottom mode on the component, then saves the document
                // quietly.
                Call(comp, "SetFromBottom", true);
                Assert.True(new GH_DocumentIO(s.Doc).SaveQuiet(file));
            }
            // Reopens the saved file as a separate document after the first run has been disposed.
            var io = new GH_DocumentIO();
            try
            {
                Assert.True(io.Open(file));
                var reopened = io.Document.Objects.OfType<PanelZoneComponent>().Single();
                // Reads the non-public FromBottom property of the reopened component to show that
                // the mode was restored from the file.
                Assert.True((bool)typeof(PanelZoneComponent).GetProperty("FromBottom", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(reopened));
                // The reopened document is registered with the document server before the new Run
                // resolves it.
                Grasshopper.Instances.DocumentServer.AddDocument(io.Document);
                using (var run = new Run { Doc = io.Document })
                {
                    run.Resolve();
                    Assert.Equal("from Bottom", reopened.Message);
                    // Measured from the bottom, the 0.6 zone now covers z 0–0.6.
                    Box(Breps(reopened, 0, 0, 0, 0).Single().GetBoundingBox(true), 0, 0, 0, 4, 0, 0.6);
                }
            }
            finally { File.Delete(file); }
        }
    }
}
