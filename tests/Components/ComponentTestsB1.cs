/*
 * Xunit tests that place one Grasshopper component at a time in a new document, feed its inputs as
 * persistent data, solve it and check its outputs branch by branch. ComponentsB builds the inputs:
 * trees, lines, rectangles and boxes. It also sets parameter data by reflection and reads typed
 * values back from an output branch. Each test gets a Run from Solve and disposes it to remove the
 * document. Between assertions a test may Set new inputs and call Resolve again, which recomputes
 * the same component on the same document. Expected values are worked from the input geometry:
 * stretch ratios, volumes, level heights and station lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Facet.Tests.Support;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync;
using Xunit;
using static Facet.Tests.Components.ComponentsB;

namespace Facet.Tests.Components
{
    /// <summary>File-local helpers of ComponentTestsB1/B2: place, feed and solve one component.</summary>
    internal static class ComponentsB
    {
        /// <summary>
        /// Holds the document a component was solved in; Dispose removes it from the document
        /// server, so every test keeps its Run in a using block and no document outlives its test.
        /// </summary>
        internal sealed class Run : IDisposable
        {
            public GH_Document Doc;
            /// <summary>
            /// NewSolution(true) expires every object first, so a component whose inputs were just
            /// replaced by Set is recomputed rather than served from its last result.
            /// </summary>
            public void Resolve() { using (new Licensed()) Doc.NewSolution(true); }
            public void Dispose() => Instances.DocumentServer.RemoveDocument(Doc);
        }

        // Input i gets inputs[i] as persistent data (a tree, a list as object[], or one value); null leaves it empty.
        public static Run Solve(GH_Component comp, params object[] inputs)
        {
            var run = new Run { Doc = TestHost.NewDocument() };
            run.Doc.AddObject(comp, false);
            // Inputs are assigned by position, so inputs[i] must match the component's i-th input.
            // A shorter array leaves the remaining inputs untouched, and a longer one throws on
            // Params.Input[i].
            for (int i = 0; i < inputs.Length; i++) if (inputs[i] != null) Set(comp.Params.Input[i], inputs[i]);
            run.Resolve();
            return run;
        }

        /// <summary>
        /// Picks the SetPersistentData overload by reflection, since the parameter's Goo type isn't
        /// known here. A structure goes to the overload taking its exact runtime type, and anything
        /// else goes through the object[] overload.
        /// </summary>
        public static void Set(IGH_Param p, object data)
        {
            // A lone value such as 2.0 is wrapped as a one-item array, while new object[0] passes
            // an empty list; tests use the latter to clear an input.
            if (data is IGH_Structure) p.GetType().GetMethod("SetPersistentData", new[] { data.GetType() }).Invoke(p, new[] { data });
            else p.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }).Invoke(p, new object[] { data as object[] ?? new[] { data } });
        }

        /// <summary>
        /// GetMethod by name alone finds a single method, so a name with several overloads throws
        /// AmbiguousMatchException.
        /// </summary>
        public static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

        /// <summary>
        /// P(0, 1) gives the path {0;1}.
        /// </summary>
        public static GH_Path P(params int[] i) => new GH_Path(i);
        public static GH_Number N(double v) => new GH_Number(v);

        // Items after a GH_Path go on that path.
        public static GH_Structure<T> Tree<T>(params object[] items) where T : IGH_Goo
        {
            // Items before any GH_Path go on {0}. EnsurePath creates each named branch even when
            // nothing follows it, so Tree<GH_Curve>(P(0), a, P(1)) yields {0} holding a and an
            // empty {1}.
            var tree = new GH_Structure<T>();
            GH_Path path = P(0);
            foreach (var o in items)
                if (o is GH_Path p) tree.EnsurePath(path = p);
                else tree.Append((T)o, path);
            return tree;
        }

        /// <summary>
        /// A missing path gives an empty list rather than null, so Assert.Empty passes for both a
        /// missing and an empty branch. Null items are kept in their slots, which lets tests check
        /// a dropped entry by its index.
        /// </summary>
        public static List<IGH_Goo> Out(GH_Component c, int o, params int[] path) =>
            c.Params.Output[o].VolatileData.get_Branch(P(path))?.Cast<IGH_Goo>().ToList() ?? new List<IGH_Goo>();
        /// <summary>
        /// Rounds to 9 decimals so exact array comparisons survive floating noise, and keeps null
        /// items as null. The cast throws if the branch holds anything but GH_Number.
        /// </summary>
        public static double?[] NumsN(GH_Component c, int o, params int[] path) => Out(c, o, path).Select(g => g == null ? (double?)null : Math.Round(((GH_Number)g).Value, 9)).ToArray();
        /// <summary>
        /// Reads .Value on each entry, so a null item throws here instead of being skipped.
        /// </summary>
        public static double[] Nums(GH_Component c, int o, params int[] path) => NumsN(c, o, path).Select(v => v.Value).ToArray();
        public static bool[] Bools(GH_Component c, int o, params int[] path) => Out(c, o, path).Select(g => ((GH_Boolean)g).Value).ToArray();
        /// <summary>
        /// Same as NumsN, but reads the Z of each GH_Vector.
        /// </summary>
        public static double?[] ZsN(GH_Component c, int o, params int[] path) => Out(c, o, path).Select(g => g == null ? (double?)null : Math.Round(((GH_Vector)g).Value.Z, 9)).ToArray();
        public static double[] Zs(GH_Component c, int o, params int[] path) => ZsN(c, o, path).Select(v => v.Value).ToArray();
        public static List<Brep> Breps(GH_Component c, int o, params int[] path) => Out(c, o, path).Select(g => ((GH_Brep)g).Value).ToList();
        /// <summary>
        /// Joins the branch's strings with '|' so one assertion can check a whole report; tests
        /// needing a single entry split on '|'.
        /// </summary>
        public static string Texts(GH_Component c, int o, params int[] path) => string.Join("|", Out(c, o, path).Select(g => ((GH_String)g).Value));

        public static Point3d Pt(double x, double y, double z = 0) => new Point3d(x, y, z);
        public static LineCurve Ln(double x0, double y0, double z0, double x1, double y1, double z1) => new LineCurve(Pt(x0, y0, z0), Pt(x1, y1, z1));
        /// <summary>
        /// Corners are joined in the order given with tolerance 0.001. The direction tests vary
        /// only this order to build a wall facing the other way.
        /// </summary>
        public static Brep Rect(Point3d a, Point3d b, Point3d c, Point3d d) => Brep.CreateFromCornerPoints(a, b, c, d, 0.001);
        public static Brep Box(double x0, double y0, double z0, double x1, double y1, double z1) => Brep.CreateFromBox(new BoundingBox(x0, y0, z0, x1, y1, z1));

        /// <summary>
        /// Compares by distance, so the tolerance bounds the whole 3D error rather than each
        /// coordinate.
        /// </summary>
        public static void Near(Point3d expected, Point3d actual, double tol = 1e-6) => Assert.True(expected.DistanceTo(actual) <= tol, $"expected {expected}, got {actual}");
        public static void Near(double expected, double actual, double tol = 1e-6) => Assert.True(Math.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");
        /// <summary>
        /// This Box overload asserts a bounding box instead of building one: Min and Max must each
        /// lie within 1e-6 of the given corners.
        /// </summary>
        public static void Box(BoundingBox b, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            Near(Pt(x0, y0, z0), b.Min);
            Near(Pt(x1, y1, z1), b.Max);
        }
    }

    /// <summary>
    /// Each test solves one component and asserts its outputs. Several tests re-Set inputs on the
    /// same Run to cover edge cases without a new document.
    /// </summary>
    public class ComponentTestsB1
    {
        [Fact]
        public void FlowProfileProto_StretchesProfileOntoTarget()
        {
            var comp = new FlowProfileProtoComponent();
            // Inputs by position: a source line along X from 0 to 10, a profile from (2,0) to
            // (4,-1), and a target line at y 5 from 0 to 20.
            using (var s = Solve(comp, Ln(0, 0, 0, 10, 0, 0), Ln(2, 0, 0, 4, -1, 0), Ln(0, 5, 0, 20, 5, 0)))
            {
                // Stretch doubles s (10 -> 20); depth -y is kept off the target's normal (0,-1,0).
                var flowed = ((GH_Curve)Out(comp, 0, 0).Single()).Value;
                // The start (2,0) sits at s 2 on the source, which doubles to 4 on the target at y
                // 5. The end (4,-1) goes to s 8, one unit below the target, at y 4.
                Near(Pt(4, 5), flowed.PointAtStart);
                Near(Pt(8, 4), flowed.PointAtEnd);
                Assert.Equal("1 piece -> 2 CP  [linex1]", Texts(comp, 1, 0));
                Assert.Equal("v34 · Off · Stretch", comp.Message);
                // The third output holds one item for the one profile.
                Assert.Single(Out(comp, 2, 0));
            }
        }

        [Fact]
        public void FlowProfileProto_ParallelSegmentFollowsTargetByOffset()
        {
            var comp = new FlowProfileProtoComponent();
            // The second segment, (4,-1) to (8,-1), runs parallel to the source at a constant
            // depth of 1.
            var profile = new PolylineCurve(new[] { Pt(2, 0), Pt(4, -1), Pt(8, -1) });
            using (var s = Solve(comp, Ln(0, 0, 0, 10, 0, 0), profile, Ln(0, 5, 0, 20, 5, 0)))
            {
                var flowed = ((GH_Curve)Out(comp, 0, 0).Single()).Value;
                Assert.True(flowed.TryGetPolyline(out Polyline pl));
                Assert.Equal(3, pl.Count);
                Near(Pt(4, 5), pl[0]);
                Near(Pt(8, 4), pl[1]);
                // (8,-1) maps like the other points: s 8 doubles to 16, kept 1 below the target.
                // The report tags this piece as an offset rather than a line.
                Near(Pt(16, 4), pl[2]);
                Assert.Equal("2 piece -> 3 CP  [linex1, offsetx1]", Texts(comp, 1, 0));
            }
        }

        [Fact]
        public void FlowProfileProto_RigidDropsOverflow_DegenerateSourcesWarn()
        {
            var comp = new FlowProfileProtoComponent();
            var profiles = new object[] { Ln(2, 0, 0, 4, -1, 0), Ln(12, 0, 0, 14, -1, 0) };
            // Here the target is as long as the source, and the fourth input is 0, which the
            // message reports as RigidStart. The first profile lands unscaled at s 2 to 4. The
            // second, at s 12 to 14, lies past the target's end at 10.
            using (var s = Solve(comp, Ln(0, 0, 0, 10, 0, 0), profiles, Ln(0, 5, 0, 10, 5, 0), 0))
            {
                var flowed = Out(comp, 0, 0);
                Near(Pt(2, 5), ((GH_Curve)flowed[0]).Value.PointAtStart);
                Near(Pt(4, 4), ((GH_Curve)flowed[0]).Value.PointAtEnd);
                // The dropped profile keeps its slot as a null item, so output indices still line
                // up with the profiles, and the report's second entry gives the reason.
                Assert.Null(flowed[1]);
                Assert.Equal("outside target (rigid overflow) - dropped", Texts(comp, 1, 0).Split('|')[1]);
                Assert.Equal("v34 · Off · RigidStart", comp.Message);
                // Two bad sources run on the same document, a zero-length line and a vertical one.
                // Each must raise exactly one warning and leave the curve output empty.
                foreach (var (src, warning) in new[] { (Ln(1, 1, 0, 1, 1, 0), "SourceLine is degenerate (zero length)."), (Ln(0, 0, 0, 0, 0, 5), "SourceLine is vertical; need a roughly horizontal reference.") })
                {
                    // Only input 0 changes; the profiles, target and fourth input keep their
                    // values.
                    Set(comp.Params.Input[0], src);
                    s.Resolve();
                    Assert.Equal(warning, comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
                    Assert.Empty(Out(comp, 0, 0));
                }
            }
        }

        [Fact]
        public void MatchSurfaceDirection_FlipsCurveRunningAgainstSurface()
        {
            var comp = new MatchSurfaceDirectionComponent();
            // u along +X, v along +Z: the normal is -Y.
            var wall = Rect(Pt(0, 0, 0), Pt(10, 0, 0), Pt(10, 0, 5), Pt(0, 0, 5));
            // The curve runs from x 10 to 0, against the wall's u direction, so the output is the
            // same line reversed.
            using (var s = Solve(comp, Ln(10, 0, 0, 0, 0, 0), wall))
            {
                var result = ((GH_Curve)Out(comp, 0, 0).Single()).Value;
                Near(Pt(0, 0, 0), result.PointAtStart);
                Near(Pt(10, 0, 0), result.PointAtEnd);
            }
        }

        [Fact]
        public void MatchSurfaceDirection_KeepsAlignedMissingAndNonSurfaceInputs()
        {
            var comp = new MatchSurfaceDirectionComponent();
            var wall = Rect(Pt(0, 0, 0), Pt(10, 0, 0), Pt(10, 0, 5), Pt(0, 0, 5));
            // The same rectangle with its corners listed from x 10, so its u runs along -X and an
            // X-running curve gets reversed.
            var flipped = Rect(Pt(10, 0, 0), Pt(0, 0, 0), Pt(0, 0, 5), Pt(10, 0, 5));
            // Each case gives the curve, the second input, and whether the output should start at
            // the curve's end. The third curve lies 3 off the wall plane and is kept as it runs,
            // even though it opposes u. The fourth passes a line instead of a surface.
            var cases = new (Curve crv, object geo, bool reversed)[]
            {
                (Ln(0, 0, 0, 10, 0, 0), wall, false),
                (Ln(0, 0, 0, 10, 0, 0), flipped, true),
                (Ln(10, 3, 0, 0, 3, 0), wall, false),
                (Ln(10, 0, 0, 0, 0, 0), new LineCurve(Pt(0, 0, 1), Pt(10, 0, 1)), false),
            };
            // The component is solved once with the first case, then every case, the first
            // included, is Set and resolved on that document.
            using (var s = Solve(comp, cases[0].crv, cases[0].geo))
                foreach (var (crv, geo, reversed) in cases)
                {
                    Set(comp.Params.Input[0], crv);
                    Set(comp.Params.Input[1], geo);
                    s.Resolve();
                    var result = ((GH_Curve)Out(comp, 0, 0).Single()).Value;
                    // Only the start point is checked, since a reversed curve starts where the
                    // input ended.
                    Near(reversed ? crv.PointAtEnd : crv.PointAtStart, result.PointAtStart);
                }
        }

        [Fact]
        public void Intersect3D_IntersectsPairsPerBranch_KeepsEmptyBranches()
        {
            var comp = new IntersectComponent();
            // Input A has boxes on {0} and {1}, but input B has a box only on {0}, so {1} has no
            // partner.
            var x = Tree<GH_Brep>(P(0), new GH_Brep(Box(0, 0, 0, 2, 2, 2)), P(1), new GH_Brep(Box(10, 10, 10, 11, 11, 11)));
            var y = Tree<GH_Brep>(P(0), new GH_Brep(Box(1, 1, 1, 3, 3, 3)));
            using (var s = Solve(comp, x, y))
            {
                var result = Breps(comp, 0, 0).Single();
                // The cubes 0..2 and 1..3 overlap in the unit cube 1..2, so its volume is 1.
                Box(result.GetBoundingBox(true), 1, 1, 1, 2, 2, 2);
                Near(1.0, result.GetVolume());
                Assert.True(result.IsSolid);
                // The unpaired branch {1} still exists in the result but holds nothing, and the
                // report output is empty there too.
                Assert.Empty(Out(comp, 0, 1));
                Assert.True(comp.Params.Output[0].VolatileData.PathExists(P(1)));
                Assert.Equal("#0 A[solid=True orient=Outward faces=6] B[solid=True orient=Outward faces=6] bool=1 plausible -> 1 brep(s)", Texts(comp, 1, 0));
                Assert.Empty(Out(comp, 1, 1));
            }
        }

        [Fact]
        public void Intersect3D_SkipsDisjointPairs_CapsOpenInput()
        {
            var comp = new IntersectComponent();
            // A 2x2x2 box without its top face: five rectangles joined into one open brep, which
            // the report shows with 5 faces and 4 naked edges.
            var open = Brep.JoinBreps(new[]
            {
                Rect(Pt(0, 0, 0), Pt(0, 2, 0), Pt(2, 2, 0), Pt(2, 0, 0)), Rect(Pt(0, 0, 0), Pt(2, 0, 0), Pt(2, 0, 2), Pt(0, 0, 2)),
                Rect(Pt(2, 0, 0), Pt(2, 2, 0), Pt(2, 2, 2), Pt(2, 0, 2)), Rect(Pt(2, 2, 0), Pt(0, 2, 0), Pt(0, 2, 2), Pt(2, 2, 2)),
                Rect(Pt(0, 2, 0), Pt(0, 0, 0), Pt(0, 0, 2), Pt(0, 2, 2)),
            }, 0.001).Single();
            // B holds two boxes on {0}. One overlaps the open box; the other, at 5..6, has a
            // bounding box that misses it, so that pair is skipped with a remark.
            var y = Tree<GH_Brep>(P(0), new GH_Brep(Box(1, 1, 1, 3, 3, 3)), new GH_Brep(Box(5, 5, 5, 6, 6, 6)));
            using (var s = Solve(comp, Tree<GH_Brep>(P(0), new GH_Brep(open)), y))
            {
                Assert.Equal("1 pair(s) skipped - bounding boxes don't overlap.", comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
                Assert.StartsWith("#0 A[solid=False orient=None faces=5 naked=4] B[solid=True orient=Outward faces=6] cappedA ", Texts(comp, 1, 0));
                // Once A is capped it is the closed 0..2 cube, so its overlap with 1..3 is again
                // the unit cube.
                Near(1.0, Breps(comp, 0, 0).Single().GetVolume());
            }
        }

        [Fact]
        public void ProfileFrame_BackfillSweepsMitredRectangleFrame()
        {
            var comp = new FrameSweepComponent();
            // A closed rectangular rail, 2 wide and 1 tall, in the XZ plane, starting and ending
            // at the origin.
            var rail = new PolylineCurve(new[] { Pt(0, 0, 0), Pt(2, 0, 0), Pt(2, 0, 1), Pt(0, 0, 1), Pt(0, 0, 0) });
            // Input 1 is null, so it is left without data, and the two numbers fill inputs 2 and
            // 3.
            using (var s = Solve(comp, rail, null, 0.1, 0.05))
            {
                // Section: depth 0.05 along up x tangent = +Y, thickness 0.1 up (+Z) into the rail.
                var frame = Breps(comp, 0, 0).Single();
                Assert.True(frame.IsSolid);
                Box(frame.GetBoundingBox(true), 0, 0, 0, 2, 0.05, 1);
                // The volume is depth times ring area. The ring is the outer 2x1 minus the inner
                // 1.8x0.8 left after 0.1 inward on each side: 0.05 x (2 - 1.44) = 0.028.
                Near(0.05 * (2 * 1 - 1.8 * 0.8), frame.GetVolume());
                // Output 1 reports the thickness used.
                Assert.Equal(new[] { 0.1 }, Nums(comp, 1, 0));
                var section = ((GH_Curve)Out(comp, 2, 0).Single()).Value;
                Assert.True(section.TryGetPolyline(out Polyline pl));
                // Points are compared as strings after rounding to 9 places, so float noise can't
                // fail the order check. The section starts at the rail start and closes on itself.
                Assert.Equal(new[] { Pt(0, 0, 0), Pt(0, 0.05, 0), Pt(0, 0.05, 0.1), Pt(0, 0, 0.1), Pt(0, 0, 0) }.Select(p => p.ToString()), pl.Select(p => new Point3d(Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9)).ToString()));
                Assert.Equal("Backfill", comp.Message);
            }
        }

        [Fact]
        public void ProfileFrame_SoleRailServesAllBranches_OpenRailAndThicknessOnlySweepNothing()
        {
            var comp = new FrameSweepComponent();
            var rail = new PolylineCurve(new[] { Pt(0, 0, 0), Pt(2, 0, 0), Pt(2, 0, 1), Pt(0, 0, 1), Pt(0, 0, 0) });
            // The rail tree has the rail on {0} and an empty {1}, yet {1} still gets a brep: the
            // lone rail is reused for the other branch.
            using (var s = Solve(comp, Tree<GH_Curve>(P(0), new GH_Curve(rail), P(1)), null, 0.1, 0.05))
            {
                Assert.Single(Breps(comp, 0, 1));
                // An open three-point rail yields no frame and raises no warning.
                Set(comp.Params.Input[0], new PolylineCurve(new[] { Pt(0, 0, 0), Pt(2, 0, 0), Pt(2, 0, 1) }));
                s.Resolve();
                Assert.Empty(Out(comp, 0, 0));
                Assert.Empty(comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
                Set(comp.Params.Input[0], rail);
                // Emptying input 3 still reports the thickness, but nothing is swept and the
                // message clears to null.
                Set(comp.Params.Input[3], new object[0]);
                s.Resolve();
                Assert.Empty(Out(comp, 0, 0));
                Assert.Equal(new[] { 0.1 }, Nums(comp, 1, 0));
                Assert.Null(comp.Message);
            }
        }

        [Fact]
        public void GenerateBaseCurve_JoinsProjectedBottomRunOfLShapedFacade()
        {
            var comp = new GenerateBaseCurveComponent();
            // An L-shaped facade: a 10-long wall along X joined to a 6-long wall along Y, both 5
            // tall.
            var facade = Brep.JoinBreps(new[] { Rect(Pt(0, 0, 0), Pt(10, 0, 0), Pt(10, 0, 5), Pt(0, 0, 5)), Rect(Pt(10, 0, 0), Pt(10, 6, 0), Pt(10, 6, 5), Pt(10, 0, 5)) }, 0.001).Single();
            // The second input, 2.0, shows up as the Z of the resulting curve.
            using (var s = Solve(comp, facade, 2.0))
            {
                var curve = ((GH_Curve)Out(comp, 0, 0).Single()).Value;
                // The bottom edges, 10 and 6, are joined into one open curve of length 16 at z 2.
                Near(16, curve.GetLength());
                Assert.False(curve.IsClosed);
                // The ends are sorted by Y, so the check doesn't depend on which way the join ran.
                var ends = new[] { curve.PointAtStart, curve.PointAtEnd }.OrderBy(p => p.Y).ToArray();
                Near(Pt(0, 0, 2), ends[0]);
                Near(Pt(10, 6, 2), ends[1]);
                string info = Texts(comp, 6, 0);
                // The vertical seams collapse on projection (counted as collapsed or invalid, as the host judges them).
                Assert.Contains("Naked edges (3D): 8\nProjected edges kept: 4  (", info.Replace("\r", ""));
                // Of the projected edges, only the two bottom runs survive overlap removal, and
                // they join into one piece.
                Assert.Contains("Unique segments after overlap removal: 2", info);
                Assert.Contains("Joined pieces: 1", info);
            }
        }

        [Fact]
        public void GenerateBaseCurve_StandsTiltedFaceUpright_KeepsHorizontalAndTwistedFaces()
        {
            var comp = new GenerateBaseCurveComponent();
            // A tilted face with its bottom edge at y 0, z 0 and its top edge at y 3, z 4; the
            // second input is 0.0.
            using (var s = Solve(comp, Rect(Pt(0, 0, 0), Pt(10, 0, 0), Pt(10, 3, 4), Pt(0, 3, 4)), 0.0))
            {
                // Upright through the face centroid (y 1.5), height = the face's vertical span 4.
                Box(Breps(comp, 1, 0).Single().GetBoundingBox(true), 0, 1.5, 0, 10, 1.5, 4);
                // The bottom run is the 10-long edge, moved to the upright face's y of 1.5.
                var curve = ((GH_Curve)Out(comp, 0, 0).Single()).Value;
                Near(10, curve.GetLength());
                Near(1.5, curve.PointAtStart.Y);
                Assert.Contains("face 0: planar -> rebuilt vertical", Texts(comp, 6, 0));
                // A flat 4x2 face can't be stood upright, so it is kept as is. Its outline, 4 + 2
                // + 4 + 2 = 12, projects to one closed loop.
                Set(comp.Params.Input[0], Rect(Pt(0, 0, 0), Pt(4, 0, 0), Pt(4, 2, 0), Pt(0, 2, 0)));
                s.Resolve();
                Assert.Contains("face 0: planar -> rebuild FAILED, kept original face", Texts(comp, 6, 0));
                curve = ((GH_Curve)Out(comp, 0, 0).Single()).Value;
                Assert.True(curve.IsClosed);
                Near(12, curve.GetLength());
                // A twisted face is kept as its untrimmed surface: bottom 10, top (0,0)-(10,1), side 1 close a loop.
                Set(comp.Params.Input[0], Rect(Pt(0, 0, 0), Pt(10, 0, 0), Pt(10, 1, 5), Pt(0, 0, 5)));
                s.Resolve();
                Assert.Contains("face 0: non-planar -> untrimmed underlying surface", Texts(comp, 6, 0));
                curve = ((GH_Curve)Out(comp, 0, 0).Single()).Value;
                Assert.True(curve.IsClosed);
                // The top edge runs sqrt(10^2 + 1^2) = sqrt(101); adding the bottom 10 and the
                // side 1 gives 11 + sqrt(101).
                Near(11 + Math.Sqrt(101), curve.GetLength());
            }
        }

        // Strength 0 makes both sides uniform (2 x 1.0 each), and MinWidth 1.0 = the solid width centres the column
        // in the first solid (offset 0.5): no random draw decides any value.
        private static object[] SetInputs(double coverage, double grid) => new object[]
        {
            Ln(0, 0, 0, 8, 0, 0), new object[] { 0.0, 3.0 }, Box(0, 0, 0, 8, 1, 5), grid, 1.0, coverage, 0.5, 0.0, 2, 0.05, 0, false, true,
        };

        [Fact]
        public void DivideBySet_RegistersUniformRhythmOnEveryFloor()
        {
            var comp = new HorizontalDivisionSetsComponent();
            // With coverage 0.5 of grid 4, each grid gets solid 2 and glass 2, split into two
            // widths of 1.0 on outputs 2 and 3.
            using (var s = Solve(comp, SetInputs(0.5, 4.0)))
            {
                Assert.Equal(new[] { 1.0, 1.0 }, Nums(comp, 2, 0));
                Assert.Equal(new[] { 1.0, 1.0 }, Nums(comp, 3, 0));
                Assert.Equal("Grid 4: solid 2 / glass 2 (coverage 50%).", Texts(comp, 4, 0));
                // The stations are the ends 0 and 8 plus every 1.0 from 0.5 to 7.5, which is ten
                // values along the 8-long base line.
                var stations = new[] { 0, 0.5, 1.5, 2.5, 3.5, 4.5, 5.5, 6.5, 7.5, 8 };
                for (int floor = 0; floor < 2; floor++)
                {
                    Assert.Equal("TFTFTFTFT", string.Concat(Bools(comp, 1, 0, floor).Select(b => b ? "T" : "F")));
                    var group = ((GH_GeometryGroup)Out(comp, 0, 0, floor).Single()).Objects.Cast<GH_GeometryGroup>().ToList();
                    Assert.Equal(stations, group[2].Objects.Select(g => Math.Round(((GH_Point)g).Value.Z, 9)));
                    var trimmed = group[0].Objects.Select(g => ((GH_Line)g).Value).ToList();
                    Assert.Equal(stations, trimmed.Select(l => Math.Round(l.From.X, 9)));
                    // Floor 0's lines span level 0 to 3; floor 1's span level 3 to the box top at
                    // 5, a length of 2.
                    Assert.All(trimmed, l => Near(floor == 0 ? 3 : 2, l.Length));
                    Assert.All(group[1].Objects, g => Near(3, ((GH_Line)g).Value.Length));
                    Near(3 * floor, ((GH_Curve)group[3].Objects.Single()).Value.PointAtStart.Z);
                }
                // One branch per floor, under {0;floor}.
                Assert.Equal(2, comp.Params.Output[0].VolatileData.PathCount);
            }
        }

        [Fact]
        public void DivideBySet_RaisesSmallSolidBudget_RejectsZeroGrid_SkipsPointCurves()
        {
            var comp = new HorizontalDivisionSetsComponent();
            // Coverage 0.1 leaves a solid budget too small for the panel count at the column
            // width. The component raises it, and the widths stay 1.0.
            using (var s = Solve(comp, SetInputs(0.1, 4.0)))
            {
                Assert.StartsWith("Distribution raised: the solid budget couldn't fit Count panels at the column width.", Texts(comp, 4, 0));
                Assert.Equal(new[] { 1.0, 1.0 }, Nums(comp, 2, 0));
                // A grid of 0 fails the input check: one error is raised and output 0 stays empty.
                Set(comp.Params.Input[3], 0.0);
                s.Resolve();
                Assert.Equal("GridSize and Count must be positive and Precision > 0.0001.", comp.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
                Assert.Equal(0, comp.Params.Output[0].VolatileDataCount);
                Set(comp.Params.Input[3], 4.0);
                // A base line only 0.0005 long is skipped, leaving output 1 empty.
                Set(comp.Params.Input[0], Ln(0, 0, 0, 0.0005, 0, 0));
                s.Resolve();
                Assert.Equal(0, comp.Params.Output[1].VolatileDataCount);
            }
        }

        [Fact]
        public void DivideBySet_UseDistanceStepsByChordRoundCorners()
        {
            var comp = new HorizontalDivisionSetsComponent();
            var inputs = SetInputs(0.5, 4.0);
            // An L-shaped base line: 4 along X, then 4 along Y.
            inputs[0] = new PolylineCurve(new[] { Pt(0, 0), Pt(4, 0), Pt(4, 4) });
            using (var s = Solve(comp, inputs))
            {
                Func<string> stations = () => string.Join(" ", ((GH_GeometryGroup)((GH_GeometryGroup)Out(comp, 0, 0, 0).Single()).Objects[0]).Objects
                    .Select(g => ((GH_Line)g).Value.From).Select(p => $"{Math.Round(p.X, 3)},{Math.Round(p.Y, 3)}"));
                // Stepping along the curve, 3.5 plus 1.0 passes the corner at 4 and ends 0.5 up
                // the second leg, at (4,0.5).
                Assert.Equal("0,0 0.5,0 1.5,0 2.5,0 3.5,0 4,0.5 4,1.5 4,2.5 4,3.5 4,4", stations());
                // Setting input 11 to true switches the stepping to straight-line distance.
                Set(comp.Params.Input[11], true);
                s.Resolve();
                // A 1.0 chord from (3.5,0) meets the second leg at (4, sqrt(0.75)).
                Assert.Equal("0,0 0.5,0 1.5,0 2.5,0 3.5,0 4,0.866 4,1.866 4,2.866 4,3.866 4,4", stations());
            }
        }

        [Fact]
        public void FloorLevelsCustom_CyclesHeightPoolUpToEachFacadeTop()
        {
            var comp = new CustomLevelsComponent();
            var facades = Tree<GH_Brep>(P(0), new GH_Brep(Box(0, 0, 2, 5, 1, 12)), P(1), new GH_Brep(Box(0, 0, 0, 5, 1, 6)));
            // Facade {0} spans z 2 to 12, a height of 10, and facade {1} spans z 0 to 6. The
            // heights cycle 3, 4, 3, and so on.
            using (var s = Solve(comp, facades, new object[] { 3.0, 4.0 }))
            {
                // Levels are measured from the facade bottom, so they start at 0 even though this
                // facade begins at z 2. The steps 3, 4, 3 reach exactly 10, and that top level
                // gets height 0.
                Assert.Equal(new[] { 0.0, 3, 7, 10 }, Nums(comp, 0, 0));
                Assert.Equal(new[] { 3.0, 4, 3, 0 }, Nums(comp, 1, 0));
                // On the 6-tall facade the cycle restarts at 3. Level 3 would take 4 next, which
                // passes the top, so its height is cut to the 3 left and no further level follows.
                Assert.Equal(new[] { 0.0, 3 }, Nums(comp, 0, 1));
                Assert.Equal(new[] { 3.0, 3 }, Nums(comp, 1, 1));
            }
        }

        [Fact]
        public void FloorLevelsCustom_NonPositivePool_MissingFacade_RandomSingleHeight()
        {
            var comp = new CustomLevelsComponent();
            // A pool of 0 and -2 has no positive height, giving a single level 0 with height 0.
            using (var s = Solve(comp, Box(0, 0, 0, 5, 1, 5), new object[] { 0.0, -2.0 }))
            {
                Assert.Equal(new[] { 0.0 }, Nums(comp, 0, 0));
                Assert.Equal(new[] { 0.0 }, Nums(comp, 1, 0));
                Set(comp.Params.Input[1], 2.5);
                // With input 2 set true and the single height 2.5, the 5-tall box gets the fixed
                // levels 0, 2.5 and 5, and the top again gets height 0.
                Set(comp.Params.Input[2], true);
                s.Resolve();
                Assert.Equal(new[] { 0.0, 2.5, 5 }, Nums(comp, 0, 0));
                Assert.Equal(new[] { 2.5, 2.5, 0 }, Nums(comp, 1, 0));
                // With no facade, both outputs stay empty.
                Set(comp.Params.Input[0], new object[0]);
                s.Resolve();
                Assert.Equal(0, comp.Params.Output[0].VolatileDataCount + comp.Params.Output[1].VolatileDataCount);
            }
        }

        [Fact]
        public void DivideByDistance_WalksPatternPerCurve_EachCurveOnItsOwnBranch()
        {
            var comp = new DivDistanceComponent();
            // Two curves on {0;0}: one 4.5 long along X at z 0 and one 2 long at z 3. The distance
            // pattern is 1.5, 1.0.
            var crv = Tree<GH_Curve>(P(0, 0), new GH_Curve(Ln(0, 0, 0, 4.5, 0, 0)), new GH_Curve(Ln(0, 0, 3, 2, 0, 3)));
            using (var s = Solve(comp, crv, Tree<GH_Number>(P(0, 0), N(1.5), N(1.0))))
            {
                // One branch per curve: {0;0} + the curve's index (the path AppendElement returns).
                Assert.Equal(new[] { "{0;0;0}", "{0;0;1}" }, comp.Params.Output[0].VolatileData.Paths.Select(p => p.ToString()));
                // Steps alternate 1.5 and 1.0, giving 0, 1.5, 2.5 and 4, then the end 4.5, since
                // the next 1.5 would overshoot.
                Assert.Equal(new[] { 0, 1.5, 2.5, 4, 4.5 }, Out(comp, 0, 0, 0, 0).Select(g => Math.Round(((GH_Point)g).Value.X, 6)));
                // Output 1 holds the same numbers as the point X values for this curve.
                Assert.Equal(new[] { 0, 1.5, 2.5, 4, 4.5 }, Nums(comp, 1, 0, 0, 0).Select(v => Math.Round(v, 6)));
                // On the 2-long curve the steps give 0 and 1.5, then its end at 2.
                Assert.Equal(new[] { 0, 1.5, 2 }, Out(comp, 0, 0, 0, 1).Select(g => Math.Round(((GH_Point)g).Value.X, 6)));
                Assert.All(Out(comp, 0, 0, 0, 1), g => Near(3, ((GH_Point)g).Value.Z));
            }
        }

        [Fact]
        public void DivideByDistance_AltShiftOnOddFloors_ShortCurves_CornerWrap()
        {
            var comp = new DivDistanceComponent();
            // Building {0} has floors {0;0} and {0;1}. {1;0} is a 1-long line, {2;0} an L with
            // legs 3 and 2.5, and {3;0} a U of sides 5, 1 and 5.
            var crv = Tree<GH_Curve>(P(0, 0), new GH_Curve(Ln(0, 0, 0, 5, 0, 0)), P(0, 1), new GH_Curve(Ln(0, 0, 3, 5, 0, 3)),
                P(1, 0), new GH_Curve(Ln(0, 0, 0, 1, 0, 0)), P(2, 0), new GH_Curve(new PolylineCurve(new[] { Pt(0, 0), Pt(3, 0), Pt(3, 2.5) })),
                P(3, 0), new GH_Curve(new PolylineCurve(new[] { Pt(0, 0), Pt(5, 0), Pt(5, 1), Pt(0, 1) })));
            // The step is 2, input 2 is left empty, and the fourth input is 0.5.
            using (var s = Solve(comp, crv, Tree<GH_Number>(P(0), N(2.0)), null, Tree<GH_Number>(P(0), N(0.5))))
            {
                // Prints each point as x,y rounded to 6 places.
                Func<int[], string> xs = path => string.Join(" ", Out(comp, 0, path).Select(g => ((GH_Point)g).Value).Select(p => $"{Math.Round(p.X, 6)},{Math.Round(p.Y, 6)}"));
                Assert.Equal("0,0 2,0 4,0 5,0", xs(new[] { 0, 0, 0 }));
                // Floor 1 follows floor 0 of building {0}: its first step is 2 - 0.5.
                Assert.Equal("0,0 1.5,0 3.5,0 5,0", xs(new[] { 0, 1, 0 }));
                // A curve shorter than the step keeps only its two ends.
                Assert.Equal("0,0 1,0", xs(new[] { 1, 0, 0 }));
                // Round the 90 degree corner the step is measured along the curve: (3,1), not the chord's (3,1.732).
                Assert.Equal("0,0 2,0 3,1 3,2.5", xs(new[] { 2, 0, 0 }));
                // Its ends lie 1 apart, but it runs 11 along: the walk goes on past the first step.
                Assert.StartsWith("0,0 2,0 4,0 ", xs(new[] { 3, 0, 0 }));
            }
        }
    }
}
