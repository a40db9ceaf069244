/*
 * Exercises a group of facade components end to end: each test builds one component, places it
 * alone in a fresh Grasshopper document, writes persistent input data, solves, and reads the
 * volatile output trees back as plain values. ComponentsA holds the shared steps. With pairs Place
 * and Close around a test body, so every document leaves the document server even when an
 * assertion throws. Inputs go in either as one list (Set) or as explicit path trees (SetTree), and
 * outputs are read per path through Items and Numbers. Tests that loop over case tuples use a new
 * component and document for each case.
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
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using RhinoPropertySync;
using Xunit;

namespace Facet.Tests.Components
{
    /// <summary>File-local helpers for the A component tests: place, feed, solve, read back, close.</summary>
    internal static class ComponentsA
    {
        /// <summary>
        /// Each index becomes one level of the path, so P(0, 1) is {0;1}.
        /// </summary>
        public static GH_Path P(params int[] indices) => new GH_Path(indices);

        public static GH_Document Place(params IGH_DocumentObject[] objects)
        {
            GH_Document doc = TestHost.NewDocument();
            foreach (var obj in objects) doc.AddObject(obj, false);
            return doc;
        }

        /// <summary>
        /// NewSolution(true) expires every object, so each call recomputes all components even when
        /// no input changed, as the DocumentName test needs after it edits only document
        /// properties; the Licensed scope is disposed once the solution returns.
        /// </summary>
        public static void Solve(GH_Document doc)
        {
            using (new Licensed()) doc.NewSolution(true);
        }

        public static void Close(GH_Document doc)
        {
            // The object list is copied before removal, because removing objects while enumerating
            // the live collection would invalidate it.
            foreach (var obj in doc.Objects.ToList()) doc.RemoveObject(obj, false);
            if (Instances.ActiveCanvas?.Document == doc) Instances.ActiveCanvas.Document = null;
            // Detaching the canvas and removing the document keeps one test's document from
            // surviving into the next.
            Instances.DocumentServer.RemoveDocument(doc);
        }

        /// <summary>Persistent data of input i, all on {0}.</summary>
        public static void Set(IGH_Component c, int i, params object[] values)
        {
            IGH_Param p = c.Params.Input[i];
            // IGH_Param does not expose SetPersistentData, so the overload taking object[] is
            // found on the parameter's runtime type; if that type has no such overload, GetMethod
            // gives null and Invoke throws a NullReferenceException.
            p.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }).Invoke(p, new object[] { values });
        }

        /// <summary>Persistent data of input i as a tree of goo T.</summary>
        public static void SetTree<T>(IGH_Component c, int i, params (GH_Path path, object[] items)[] branches) where T : class, IGH_Goo
        {
            var tree = new GH_Structure<T>();
            foreach (var (path, items) in branches)
            {
                // EnsurePath runs before any append, so a branch given with no items still exists
                // as an empty branch.
                tree.EnsurePath(path);
                foreach (object item in items) tree.Append(Goo<T>(item), path);
            }
            ((GH_PersistentParam<T>)c.Params.Input[i]).SetPersistentData(tree);
        }

        private static T Goo<T>(object value) where T : class, IGH_Goo
        {
            // Null and values that are already T pass through unchanged.
            if (value == null || value is T) return (T)value;
            // Interface types cannot be built by Activator, so GH_Convert picks the concrete goo;
            // for example, a Brep becomes a GH_Brep and a Point3d becomes a GH_Point.
            if (typeof(T) == typeof(IGH_GeometricGoo)) return (T)GH_Convert.ToGeometricGoo(value);
            if (typeof(T) == typeof(IGH_Goo)) return (T)GH_Convert.ToGoo(value);
            // Concrete goo is created empty and filled through CastFrom. For example, with T =
            // GH_Number, the value 2.0 goes through CastFrom(2.0). The assertion makes a value
            // that cannot convert fail while the inputs are set up, not later in the component.
            var goo = (T)Activator.CreateInstance(typeof(T));
            Assert.True(goo.CastFrom(value));
            return goo;
        }

        /// <summary>
        /// VolatileData holds what the last solution produced, so it is only meaningful after
        /// Solve.
        /// </summary>
        public static IGH_Structure Out(IGH_Component c, int o) => c.Params.Output[o].VolatileData;

        /// <summary>The plain values (nulls kept) of output o on a path.</summary>
        public static object[] Items(IGH_Component c, int o, GH_Path path)
        {
            IGH_Structure tree = Out(c, o);
            // The missing path goes into the failure message, so a wrong branch layout fails here
            // by name and not later as an empty array.
            Assert.True(tree.PathExists(path), "no branch " + path);
            // ScriptVariable unwraps each goo to its plain value (GH_Number gives a double,
            // GH_Brep a Brep), and the null-conditional keeps null items as null, which the
            // FindRepeating tests rely on.
            return tree.get_Branch(path).Cast<IGH_Goo>().Select(g => g?.ScriptVariable()).ToArray();
        }

        public static double[] Numbers(IGH_Component c, int o, GH_Path path) => Items(c, o, path).Select(Convert.ToDouble).ToArray();

        /// <summary>
        /// With no messages at that level this gives the empty string, which tests compare against
        /// to assert silence.
        /// </summary>
        public static string Messages(IGH_Component c, GH_RuntimeMessageLevel level) => string.Join("\n", c.RuntimeMessages(level));

        /// <summary>
        /// The accepted range is closed: values exactly tol away still pass.
        /// </summary>
        public static void Near(double expected, double actual, double tol = 1e-6) => Assert.InRange(actual, expected - tol, expected + tol);

        public static void Near(Point3d expected, Point3d actual, double tol = 1e-6) => Assert.True(expected.DistanceTo(actual) <= tol, $"expected {expected}, got {actual}");

        /// <summary>A planar rectangle from (x0,y0,z0) spanning dx along X and dz along Z (dz 0: dy along Y).</summary>
        public static Brep Rect(double x0, double z0, double dx, double dz, double y0 = 0, double dy = 0)
        {
            if (dz == 0)
                return Brep.CreateFromCornerPoints(new Point3d(x0, y0, z0), new Point3d(x0 + dx, y0, z0), new Point3d(x0 + dx, y0 + dy, z0), new Point3d(x0, y0 + dy, z0), 1e-6);
            return Brep.CreateFromCornerPoints(new Point3d(x0, y0, z0), new Point3d(x0 + dx, y0, z0), new Point3d(x0 + dx, y0, z0 + dz), new Point3d(x0, y0, z0 + dz), 1e-6);
        }

        /// <summary>
        /// The line lies in the world XY plane at z = 0.
        /// </summary>
        public static Curve Line(double x0, double y0, double x1, double y1) => new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));

        /// <summary>
        /// Coordinates are read in x,y pairs at z = 0, so an odd count runs past the array and
        /// throws. Poly(0, 0, 4, 0, 4, 4) is an L with its kink at (4,0), 8 long in all.
        /// </summary>
        public static Curve Poly(params double[] xy)
        {
            var pts = new List<Point3d>();
            for (int i = 0; i < xy.Length; i += 2) pts.Add(new Point3d(xy[i], xy[i + 1], 0));
            return new PolylineCurve(pts);
        }

        /// <summary>Runs a test body on a component placed in its own document, closing it afterwards.</summary>
        public static void With<T>(T comp, Action<T, GH_Document> body) where T : IGH_Component
        {
            GH_Document doc = Place(comp);
            // Close runs in finally, so a failing assertion still removes the document before the
            // next case starts.
            try { body(comp, doc); }
            finally { Close(doc); }
        }
    }

    public class ComponentTestsA1
    {
        [Fact]
        public void DomainCheck_IsTrueOnlyStrictlyInsideARange_AndLeavesNoOutputWithoutRanges()
        {
            // The ends 1 and 4 count as outside, because only values strictly inside a range give
            // true. The value 7 lies beyond both the [1,4] range and the reversed range 6..5. The
            // (bool?) cast only fixes the tuple element type of the array.
            foreach (var (value, expected) in new[] { (2.5, (bool?)true), (4.0, false), (1.0, false), (7.0, false) })
            {
                ComponentsA.With(new DomCheckComponent(), (c, doc) =>
                {
                    ComponentsA.Set(c, 0, value);
                    ComponentsA.Set(c, 1, new Interval(1, 4), new Interval(6, 5));
                    ComponentsA.Solve(doc);
                    Assert.Equal(new object[] { expected }, ComponentsA.Items(c, 0, ComponentsA.P(0)));
                });
            }
            ComponentsA.With(new DomCheckComponent(), (c, doc) =>
            {
                ComponentsA.Set(c, 0, 2.0);
                ComponentsA.Solve(doc);
                // Without any range input, the component leaves the output tree empty instead of
                // writing false.
                Assert.Equal(0, ComponentsA.Out(c, 0).DataCount);
            });
        }

        [Fact]
        public void DocumentName_GivesDescriptionWithoutPrefix_ElseFileName_ElseUntitled()
        {
            // All three steps share one document, so their order matters: the description, once
            // set, must win over the file name that was set before it.
            ComponentsA.With(new DocNameComponent(), (c, doc) =>
            {
                ComponentsA.Solve(doc);
                Assert.Equal(new object[] { "Untitled" }, ComponentsA.Items(c, 0, ComponentsA.P(0)));
                doc.FilePath = "/tmp/Facet - Fins.gh";
                ComponentsA.Solve(doc);
                // The name loses its folder, the ".gh" extension and the leading "Facet - ".
                Assert.Equal(new object[] { "Fins" }, ComponentsA.Items(c, 0, ComponentsA.P(0)));
                doc.Properties.Description = "  Facet - Tower A ";
                ComponentsA.Solve(doc);
                // The description is trimmed and then loses the same "Facet - " prefix.
                Assert.Equal(new object[] { "Tower A" }, ComponentsA.Items(c, 0, ComponentsA.P(0)));
            });
        }

        [Fact]
        public void Transparency_ReadsTheLibrary_UnknownIsZero_MissingLeavesNothing()
        {
            // The material lookup ignores case and surrounding spaces (" triple glazing " finds
            // 0.7). A known material with no transparency (Stone) and an unknown name both give 0.
            foreach (var (material, expected) in new[] { ("Double Glazing", 0.8), (" triple glazing ", 0.7), ("Stone", 0.0), ("No Such Material", 0.0) })
            {
                ComponentsA.With(new FacetTransparencyComponent(), (c, doc) =>
                {
                    ComponentsA.Set(c, 0, material);
                    ComponentsA.Solve(doc);
                    Assert.Equal(new[] { expected }, ComponentsA.Numbers(c, 0, ComponentsA.P(0)));
                });
            }
            ComponentsA.With(new FacetTransparencyComponent(), (c, doc) =>
            {
                ComponentsA.Solve(doc);
                // No material wired means no output item at all, not a 0.
                Assert.Equal(0, ComponentsA.Out(c, 0).DataCount);
            });
        }

        [Fact]
        public void Container_OffsetsASquareIntoA04ThickSolid()
        {
            ComponentsA.With(new ContainerComponent(), (c, doc) =>
            {
                // The flat unit square is offset by 0.2 to each side, which gives a box from z =
                // -0.2 to 0.2 with volume 1 x 1 x 0.4 = 0.4.
                ComponentsA.Set(c, 0, ComponentsA.Rect(0, 0, 1, 0, 0, 1));
                ComponentsA.Solve(doc);
                var pieces = ComponentsA.Items(c, 0, ComponentsA.P(0)).Cast<Brep>().ToArray();
                var solid = Assert.Single(pieces);
                Assert.True(solid.IsSolid);
                Assert.Equal(BrepSolidOrientation.Outward, solid.SolidOrientation);
                BoundingBox box = solid.GetBoundingBox(true);
                ComponentsA.Near(new Point3d(0, 0, -0.2), box.Min, 1e-6);
                ComponentsA.Near(new Point3d(1, 1, 0.2), box.Max, 1e-6);
                ComponentsA.Near(0.4, solid.GetVolume(), 1e-6);

                ComponentsA.SetTree<GH_Brep>(c, 0, (ComponentsA.P(0, 1), new object[] { ComponentsA.Rect(0, 0, 1, 0, 0, 1), ComponentsA.Rect(2, 0, 1, 0, 0, 1) }));
                ComponentsA.Solve(doc);
                // Both squares sit on {0;1}, and the output keeps that input path, with one solid
                // per square.
                Assert.Equal(new[] { "{0;1}" }, ComponentsA.Out(c, 0).Paths.Select(p => p.ToString()));
                Assert.Equal(2, ComponentsA.Items(c, 0, ComponentsA.P(0, 1)).Length);
            });
        }

        [Fact]
        public void FloorLevels_StacksTheNotationUpToTheSurfaceHeight_ClippingTheLastFloor()
        {
            ComponentsA.With(new FloorLevelsComponent(), (c, doc) =>
            {
                // The surface is an upright panel, so its height of 12 bounds the stack of floors.
                ComponentsA.Set(c, 0, ComponentsA.Rect(0, 0, 5, 12));
                ComponentsA.Set(c, 1, "2 * 4.5, 3.5");
                ComponentsA.Solve(doc);
                Assert.Equal(new[] { 0, 4.5, 9 }, ComponentsA.Numbers(c, 0, ComponentsA.P(0)));
                // "2 * 4.5, 3.5" gives two 4.5 floors, so the levels are 0, 4.5 and 9. The 3.5
                // floor at 9 would end at 12.5, past the top of 12, so it is clipped to 3.
                Assert.Equal(new[] { 4.5, 4.5, 3 }, ComponentsA.Numbers(c, 1, ComponentsA.P(0)));
            });
        }

        [Fact]
        public void FloorLevels_BadTokensAreSkipped_TopOnALevelGivesAZeroFloor_NoHeightOrRuleGivesOneZeroLevel()
        {
            // (height, notation) -> levels, heights
            var cases = new (double h, string rule, double[] levels, double[] heights)[]
            {
                (12.5, "2*4.5,3.5", new[] { 0, 4.5, 9, 12.5 }, new[] { 4.5, 4.5, 3.5, 0 }),
                (7, "2*,abc,3", new[] { 0, 3, 6.0 }, new[] { 3, 3, 1.0 }),
                (7, "2.9*2,0*9,4", new double[] { 0, 2, 4 }, new double[] { 2, 2, 3 }),
                (7, "abc", new[] { 0.0 }, new[] { 0.0 }),
                (0, "3", new[] { 0.0 }, new[] { 0.0 }),
            };
            foreach (var k in cases)
            {
                ComponentsA.With(new FloorLevelsComponent(), (c, doc) =>
                {
                    // A height of 0 stands for no surface wired at all.
                    if (k.h > 0) ComponentsA.Set(c, 0, ComponentsA.Rect(0, 0, 5, k.h));
                    ComponentsA.Set(c, 1, k.rule);
                    ComponentsA.Solve(doc);
                    Assert.Equal(k.levels, ComponentsA.Numbers(c, 0, ComponentsA.P(0)));
                    Assert.Equal(k.heights, ComponentsA.Numbers(c, 1, ComponentsA.P(0)));
                });
            }
        }

        [Fact]
        public void DivideByArcLength_WalksThePattern_OneBranchPerCurve_AltShiftOnTheNextFloor()
        {
            ComponentsA.With(new DivLengthComponent(), (c, doc) =>
            {
                // Building 0: floor 0 holds two curves (10 and 5 long), floor 1 one curve (6 long).
                ComponentsA.SetTree<GH_Curve>(c, 0,
                    (ComponentsA.P(0, 0), new object[] { ComponentsA.Line(0, 0, 10, 0), ComponentsA.Line(0, 1, 5, 1) }),
                    (ComponentsA.P(0, 1), new object[] { ComponentsA.Line(0, 2, 6, 2) }));
                ComponentsA.SetTree<GH_Number>(c, 1, (ComponentsA.P(0), new object[] { 2.0, 3.0 }));
                ComponentsA.SetTree<GH_Number>(c, 3, (ComponentsA.P(0), new object[] { 1.0 }));
                ComponentsA.Solve(doc);

                IGH_Structure points = ComponentsA.Out(c, 0);
                Assert.Equal(new[] { ComponentsA.P(0, 0, 0), ComponentsA.P(0, 0, 1), ComponentsA.P(0, 1, 0) }, points.Paths.ToArray());
                double[] Xs(GH_Path p) => ComponentsA.Items(c, 0, p).Cast<Point3d>().Select(q => q.X).ToArray();
                // Pattern 2,3,2,... from the start, the end point added; floor 1 starts 1 shorter (2 - AltShift 1).
                Assert.Equal(new double[] { 0, 2, 5, 7, 10 }, Xs(ComponentsA.P(0, 0, 0)));
                Assert.Equal(new double[] { 0, 2, 5 }, Xs(ComponentsA.P(0, 0, 1)));
                // With AltShift 1 the first step on floor 1 is 2 - 1 = 1, then 3 and 2 follow,
                // reaching 4 and 6, which is the curve's end.
                Assert.Equal(new double[] { 0, 1, 4, 6 }, Xs(ComponentsA.P(0, 1, 0)));
                // The lines start at x = 0 and run along X, so the arc-length parameters in output
                // 1 equal the X coordinates.
                Assert.Equal(Xs(ComponentsA.P(0, 1, 0)), ComponentsA.Numbers(c, 1, ComponentsA.P(0, 1, 0)));
            });
        }

        [Fact]
        public void DivideByArcLength_StartHalfShiftsAndWrapping_ZeroPatternFallsToUnitSteps_ShortCurveGetsItsEnds()
        {
            // First case: the first step is 2 - 0.5 = 1.5, then 3 and 2, with the end 7 added.
            // Second: the expected steps 3, 3, 2 fit AltShift 4 acting as -1 on the 5-long
            // pattern, and the end 9 is added after 8. Third: an all-zero pattern falls back to
            // steps of 1. Fourth: a first step of 4 passes a curve 3 long, so only its two ends
            // remain.
            var cases = new (double[] pattern, double shift, double alt, bool half, double length, double[] xs)[]
            {
                (new[] { 2.0, 3.0 }, 0.5, 0, true, 7, new[] { 0, 1.5, 4.5, 6.5, 7 }),
                (new[] { 2.0, 3.0 }, 0, 4, false, 9, new[] { 0, 3, 6, 8, 9.0 }),
                (new[] { 0.0, 0.0 }, 0, 0, false, 2.5, new[] { 0, 1, 2, 2.5 }),
                (new[] { 4.0 }, 0, 0, false, 3, new[] { 0.0, 3 }),
            };
            foreach (var k in cases)
            {
                ComponentsA.With(new DivLengthComponent(), (c, doc) =>
                {
                    // Two floors of one building; the curve on floor 1 gets AltShift.
                    ComponentsA.SetTree<GH_Curve>(c, 0,
                        (ComponentsA.P(0, 0), new object[] { ComponentsA.Line(0, 0, 1, 0) }),
                        (ComponentsA.P(0, 1), new object[] { ComponentsA.Line(0, 0, k.length, 0) }));
                    ComponentsA.SetTree<GH_Number>(c, 1, (ComponentsA.P(0), k.pattern.Cast<object>().ToArray()));
                    ComponentsA.Set(c, 2, k.shift);
                    ComponentsA.SetTree<GH_Number>(c, 3, (ComponentsA.P(0), new object[] { k.alt }));
                    ComponentsA.Set(c, 4, k.half);
                    ComponentsA.Solve(doc);
                    // Only the floor-1 curve is checked, because only that floor takes AltShift;
                    // floor 0 holds a unit line so the building has two floors.
                    double[] xs = ComponentsA.Items(c, 0, ComponentsA.P(0, 1, 0)).Cast<Point3d>().Select(q => q.X).ToArray();
                    Assert.Equal(k.xs.Length, xs.Length);
                    // The points are compared one by one within 1e-9, since arc-length division
                    // need not land exactly on the decimals.
                    for (int i = 0; i < xs.Length; i++) ComponentsA.Near(k.xs[i], xs[i], 1e-9);
                });
            }
        }

        [Fact]
        public void FloorShift_RotatesEveryOtherBandOfFloorsPerFacade_PatternParsedFromLines()
        {
            // A shifted floor moves its last item to the front (abc becomes cab, xy becomes yx).
            // With "1\n2", one line holding two numbers, bands of 1 plain and 2 shifted floors
            // repeat. With "2", pairs alternate. "0" and the bad line "x, -1" leave nothing
            // usable, so the result matches the empty pattern.
            var cases = new (string[] pattern, string[] expected)[]
            {
                // Empty pattern: 1,1 - every other floor shifts; facade 1's floors 0 and 5 are its 1st and 2nd.
                (new string[0], new[] { "abc", "cab", "abc", "cab", "xy", "yx" }),
                (new[] { "1\n2" }, new[] { "abc", "cab", "cab", "abc", "xy", "yx" }),
                (new[] { "2" }, new[] { "abc", "abc", "cab", "cab", "xy", "xy" }),
                (new[] { "0", "x, -1" }, new[] { "abc", "cab", "abc", "cab", "xy", "yx" }),
            };
            var paths = new[] { ComponentsA.P(0, 0), ComponentsA.P(0, 1), ComponentsA.P(0, 2), ComponentsA.P(0, 3), ComponentsA.P(1, 0), ComponentsA.P(1, 5) };
            foreach (var k in cases)
            {
                ComponentsA.With(new FloorShiftComponent(), (c, doc) =>
                {
                    object[] abc = { "a", "b", "c" }, xy = { "x", "y" };
                    // Branches are given out of order, so the expected results show that floors
                    // are counted by their path index and not by input order, each facade on its
                    // own.
                    ComponentsA.SetTree<IGH_Goo>(c, 0, (paths[3], abc), (paths[1], abc), (paths[0], abc), (paths[2], abc), (paths[5], xy), (paths[4], xy));
                    if (k.pattern.Length > 0) ComponentsA.Set(c, 1, k.pattern);
                    ComponentsA.Solve(doc);
                    Assert.Equal(k.expected, paths.Select(p => string.Concat(ComponentsA.Items(c, 0, p))).ToArray());
                });
            }
        }

        private static void AssertPlane(Plane plane, Point3d origin, Vector3d y)
        {
            ComponentsA.Near(origin, plane.Origin);
            Assert.True((plane.YAxis - y).Length < 1e-6, $"Y {plane.YAxis} != {y}");
            // The X axis must equal Y × Z; for Y = (1,0,0) that is (0,-1,0), so each plane is
            // upright with world Z as its normal.
            Assert.True((plane.XAxis - Vector3d.CrossProduct(y, Vector3d.ZAxis)).Length < 1e-6, $"X {plane.XAxis}");
            Assert.True((plane.ZAxis - Vector3d.ZAxis).Length < 1e-6);
        }

        [Fact]
        public void FinBaseplanes_OnePlanePerStation_Mode2AddsTheBisectorAtTheKinkWithItsMiterFactor()
        {
            ComponentsA.With(new FinAverageAngleComponent(), (c, doc) =>
            {
                // The plane origins expected below sit at arc lengths 2 and 6 of the 8-long L,
                // with the kink at 4 added between them in mode 2.
                ComponentsA.SetTree<GH_Number>(c, 0, (ComponentsA.P(0, 0), new object[] { 1.5, 0.5 }));
                ComponentsA.SetTree<GH_Curve>(c, 1, (ComponentsA.P(0, 0), new object[] { ComponentsA.Poly(0, 0, 4, 0, 4, 4) }));
                ComponentsA.Set(c, 3, 2);
                ComponentsA.Solve(doc);
                Assert.Equal(new[] { ComponentsA.P(0, 0, 0), ComponentsA.P(0, 0, 1), ComponentsA.P(0, 0, 2) }, ComponentsA.Out(c, 0).Paths.ToArray());
                Plane Pl(int e) => (Plane)Assert.Single(ComponentsA.Items(c, 0, ComponentsA.P(0, 0, e)));
                double r = Math.Sqrt(0.5);
                AssertPlane(Pl(0), new Point3d(2, 0, 0), new Vector3d(1, 0, 0));
                AssertPlane(Pl(1), new Point3d(4, 0, 0), new Vector3d(r, r, 0));
                AssertPlane(Pl(2), new Point3d(4, 2, 0), new Vector3d(0, 1, 0));
                double[] factors = Enumerable.Range(0, 3).Select(e => ComponentsA.Numbers(c, 1, ComponentsA.P(0, 0, e)).Single()).ToArray();
                // The kink plane's factor is √2, that is 1/cos 45° for the 90° turn, and the
                // straight-leg planes get 1; values are rounded to 9 digits so floating error does
                // not break the comparison.
                Assert.Equal(new[] { 1, Math.Sqrt(2), 1 }.Select(f => Math.Round(f, 9)), factors.Select(f => Math.Round(f, 9)));
            });
        }

        [Fact]
        public void FinBaseplanes_Mode1PairsOnlyOutwardKinks_FlipReverses_BisectorAxis_MissingCurveWarns()
        {
            // (polyline, mode, flip, axis) -> Y axis per element
            double r = Math.Sqrt(0.5);
            // Case 1, mode 1 on a left turn: each leg's station gets a pair of planes, four in
            // all. Case 2, a right turn: the kink is inward, so no pair is added. Case 3: flip
            // reverses the axes and turns the left kink inward. Case 4, mode 5 with flip: it
            // matches mode 2 reversed, with the bisector added. Case 5, mode 0 with axis 1: both
            // planes take the bisector direction.
            var cases = new (double[] poly, int mode, bool? flip, int axis, Vector3d[] ys)[]
            {
                (new double[] { 0, 0, 4, 0, 4, 4 }, 1, null, 0, new[] { new Vector3d(1, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, 1, 0) }),
                (new double[] { 0, 0, 4, 0, 4, -4 }, 1, null, 0, new[] { new Vector3d(1, 0, 0), new Vector3d(0, -1, 0) }),
                (new double[] { 0, 0, 4, 0, 4, 4 }, 1, true, 0, new[] { new Vector3d(-1, 0, 0), new Vector3d(0, -1, 0) }),
                (new double[] { 0, 0, 4, 0, 4, 4 }, 5, true, 0, new[] { new Vector3d(-1, 0, 0), new Vector3d(-r, -r, 0), new Vector3d(0, -1, 0) }),
                (new double[] { 0, 0, 4, 0, 4, 4 }, 0, false, 1, new[] { new Vector3d(r, r, 0), new Vector3d(r, r, 0) }),
            };
            foreach (var k in cases)
            {
                ComponentsA.With(new FinAverageAngleComponent(), (c, doc) =>
                {
                    // The second station branch {1;0} has no matching curve, so every case must
                    // raise the same warning for one branch.
                    ComponentsA.SetTree<GH_Number>(c, 0, (ComponentsA.P(0, 0), new object[] { 0.5, 1.5 }), (ComponentsA.P(1, 0), new object[] { 0.5 }));
                    ComponentsA.SetTree<GH_Curve>(c, 1, (ComponentsA.P(0, 0), new object[] { ComponentsA.Poly(k.poly) }));
                    // The flip flag sits on {7}, a path no other input uses, yet the expected axes
                    // are reversed, so the flag is not matched to the curve's path here.
                    if (k.flip.HasValue) ComponentsA.SetTree<GH_Boolean>(c, 2, (ComponentsA.P(7), new object[] { k.flip.Value }));
                    ComponentsA.Set(c, 3, k.mode);
                    ComponentsA.Set(c, 4, k.axis);
                    ComponentsA.Solve(doc);
                    Vector3d[] ys = ComponentsA.Out(c, 0).Paths.Select(p => ((Plane)ComponentsA.Items(c, 0, p).Single()).YAxis).ToArray();
                    Assert.Equal(k.ys.Length, ys.Length);
                    for (int i = 0; i < ys.Length; i++) Assert.True((ys[i] - k.ys[i]).Length < 1e-6, $"element {i}: {ys[i]} != {k.ys[i]}");
                    Assert.Contains("1 parameter branch(es) found no floor curve", ComponentsA.Messages(c, GH_RuntimeMessageLevel.Warning));
                    // The note about an inward kink is expected only when mode 1 leaves two
                    // planes, that is in cases 2 and 3; every other case must have no blank-level
                    // message.
                    Assert.Equal(k.ys.Length == 2 && k.mode == 1 ? "1 inward-bending kink(s) got no corner pair - the fins would self-intersect there." : "", ComponentsA.Messages(c, GH_RuntimeMessageLevel.Blank));
                });
            }
        }

        [Fact]
        public void FindRepeating_GroupsByHeightAndWidth_KeepsOneRepresentative_GathersEveryPlane()
        {
            ComponentsA.With(new FindRepeatingComponent(), (c, doc) =>
            {
                var p0 = ComponentsA.P(0);
                ComponentsA.SetTree<GH_Number>(c, 0, (p0, new object[] { 3.0, 3.0, 4.0 }));
                // The first two panels measure 2 x 3 and the third 2 x 4, so two classes are
                // expected; each curve is 2 long and gives the width.
                ComponentsA.SetTree<GH_Brep>(c, 1, (p0, new object[] { ComponentsA.Rect(0, 0, 2, 3), ComponentsA.Rect(2, 0, 2, 3), ComponentsA.Rect(4, 0, 2, 4) }));
                ComponentsA.SetTree<GH_Curve>(c, 2, (p0, new object[] { ComponentsA.Line(0, 0, 2, 0), ComponentsA.Line(2, 0, 4, 0), ComponentsA.Line(4, 0, 6, 0) }));
                ComponentsA.Solve(doc);
                // Output 0 lists, per class, the source path of its members as text; both classes
                // come from {0}.
                Assert.Equal(new[] { "{0}" }, ComponentsA.Items(c, 0, ComponentsA.P(0)).Select(x => x.ToString()).ToArray());
                Assert.Equal(new[] { "{0}" }, ComponentsA.Items(c, 0, ComponentsA.P(1)).Select(x => x.ToString()).ToArray());
                Assert.Equal(new[] { 3.0 }, ComponentsA.Numbers(c, 1, ComponentsA.P(0)));
                Assert.Equal(new[] { 4.0 }, ComponentsA.Numbers(c, 1, ComponentsA.P(1)));
                Assert.Equal(new[] { 2.0 }, ComponentsA.Numbers(c, 2, ComponentsA.P(1)));
                // Only the first member of each class keeps its surface as representative; the
                // repeat gets null.
                Assert.Equal(new[] { true, false, true }, ComponentsA.Items(c, 3, p0).Select(x => x != null).ToArray());
                Point3d[] origins = ComponentsA.Items(c, 4, p0).Cast<Plane>().Select(pl => pl.Origin).ToArray();
                Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(4, 0, 0) }, origins);
                // True marks a surface that repeats an earlier class member.
                Assert.Equal(new object[] { false, true, false }, ComponentsA.Items(c, 5, p0));
                // Names show width x height with two decimals and a running class number.
                Assert.Equal(new object[] { "Facade-Block 2.00 x 3.00 #1", "Facade-Block 2.00 x 4.00 #2" }, ComponentsA.Items(c, 6, p0));
            });
        }

        [Fact]
        public void FindRepeating_WithoutCurvesWarnsAndChainsHeightsWithinTolerance_FlippedSurfaceIsItsOwnClass_PerSurfacePaths()
        {
            foreach (bool perSurface in new[] { false, true })
            {
                ComponentsA.With(new FindRepeatingComponent(), (c, doc) =>
                {
                    // The heights 3 and 3.0008 are expected to chain into one class; the tolerance
                    // input of -1 is passed as given.
                    ComponentsA.SetTree<GH_Number>(c, 0, (ComponentsA.P(0), new object[] { 3.0, 3.0008 }), (ComponentsA.P(1), new object[] { 3.0 }));
                    ComponentsA.SetTree<GH_Brep>(c, 1, (ComponentsA.P(0), new object[] { ComponentsA.Rect(0, 0, 2, 3), ComponentsA.Rect(2, 0, 2, 3) }), (ComponentsA.P(1), new object[] { ComponentsA.Rect(5, 1, 2, 3) }));
                    ComponentsA.Set(c, 3, -1.0);
                    ComponentsA.Set(c, 4, perSurface);
                    // The flip flag on {1} turns that panel's class into its own mirrored one,
                    // marked "(M)", though its size matches.
                    ComponentsA.SetTree<GH_Boolean>(c, 5, (ComponentsA.P(1), new object[] { true }));
                    ComponentsA.Solve(doc);
                    Assert.Contains("Curves (C) not wired", ComponentsA.Messages(c, GH_RuntimeMessageLevel.Warning));
                    // Grouping per surface appends the surface index to the class paths, so {0}
                    // becomes {0;0}.
                    GH_Path a = perSurface ? ComponentsA.P(0, 0) : ComponentsA.P(0), b = perSurface ? ComponentsA.P(1, 0) : ComponentsA.P(1);
                    Assert.Equal(new[] { a, b }, ComponentsA.Out(c, 1).Paths.ToArray());
                    // Without curves the width is reported as 0.
                    Assert.Equal(new[] { 0.0 }, ComponentsA.Numbers(c, 2, a));
                    Assert.Equal(new object[] { false, true }, ComponentsA.Items(c, 5, ComponentsA.P(0)));
                    Assert.Equal(new object[] { "Facade-Block 0.00 x 3.00 #1" }, ComponentsA.Items(c, 6, ComponentsA.P(0)));
                    Assert.Equal(new object[] { "Facade-Block 0.00 x 3.00 #2 (M)" }, ComponentsA.Items(c, 6, ComponentsA.P(1)));
                    // Face planes at each panel's bottom-left corner.
                    Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0) }, ComponentsA.Items(c, 4, ComponentsA.P(0)).Cast<Plane>().Select(pl => pl.Origin).ToArray());
                    // Rect(5, 1, 2, 3) stands in the plane y = 0 starting at height 1, so its
                    // bottom-left corner is (5,0,1).
                    Assert.Equal(new[] { new Point3d(5, 0, 1) }, ComponentsA.Items(c, 4, ComponentsA.P(1)).Cast<Plane>().Select(pl => pl.Origin).ToArray());
                });
            }
        }

        private static JObject[] Records(IGH_Component c) =>
            ((IEnumerable<string>)c.GetType().GetProperty("Records", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c)).Select(JObject.Parse).ToArray();

        [Fact]
        public void FacetElement_WritesOneJsonRecordPerPieceInstance_AndPathAlignedKeysValues()
        {
            ComponentsA.With(new FacetElementComponent(), (c, doc) =>
            {
                Brep box = Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(1, 2, 3)));
                ComponentsA.SetTree<IGH_GeometricGoo>(c, 0, (ComponentsA.P(0), new object[] { ComponentsA.Rect(0, 0, 2, 3), ComponentsA.Line(0, 0, 4, 0) }), (ComponentsA.P(1), new object[] { box }));
                ComponentsA.Set(c, 1, " Fin ");
                ComponentsA.Set(c, 2, "Double Glazing");
                // Multipliers exist only on {0}: the panel counts twice and the line three times,
                // while the box on {1} finds no branch and is written once, which gives 2 + 3 + 1
                // = 6 records.
                ComponentsA.SetTree<GH_Number>(c, 4, (ComponentsA.P(0), new object[] { 2.0, 3.0 }));
                ComponentsA.Solve(doc);

                // The "R" format writes the square root so it round-trips exactly, and the name is
                // expected trimmed of its spaces.
                var panel = JObject.Parse("{\"type\":\"element\",\"name\":\"Fin\",\"material\":\"Double Glazing\",\"area\":6.0,\"boxLength\":" + Math.Sqrt(13).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "}");
                var bar = JObject.Parse("{\"type\":\"element\",\"name\":\"Fin\",\"material\":\"Double Glazing\",\"length\":4.0}");
                var solid = JObject.Parse("{\"type\":\"element\",\"name\":\"Fin\",\"material\":\"Double Glazing\",\"volume\":6.0,\"faceArea\":11.0,\"boxLength\":" + Math.Sqrt(14).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "}");
                JObject[] records = Records(c);
                Assert.Equal(6, records.Length);
                var expected = new[] { panel, panel, bar, bar, bar, solid };
                for (int i = 0; i < 6; i++)
                {
                    // Key names are sorted before comparison, so only the set of keys matters, not
                    // their order in the record.
                    Assert.Equal(expected[i].Properties().Select(p => p.Name).OrderBy(n => n), records[i].Properties().Select(p => p.Name).OrderBy(n => n));
                    foreach (var prop in expected[i].Properties())
                        if (prop.Value.Type == JTokenType.Float) ComponentsA.Near((double)prop.Value, (double)records[i][prop.Name], 1e-9);
                        else Assert.Equal((string)prop.Value, (string)records[i][prop.Name]);
                }

                // Keys and values move to per-piece paths on {0} ({0;0} for the panel, {0;1} for
                // the line), while the single piece of {1} stays on {1}; measures are written as
                // text ("6", "4").
                Assert.Equal(new object[] { "facet:element", "facet:material", "facet:area" }, ComponentsA.Items(c, 0, ComponentsA.P(0, 0)));
                Assert.Equal(new object[] { "Fin", "Double Glazing", "6" }, ComponentsA.Items(c, 1, ComponentsA.P(0, 0)));
                Assert.Equal(new object[] { "Fin", "Double Glazing", "4" }, ComponentsA.Items(c, 1, ComponentsA.P(0, 1)));
                Assert.Equal(new object[] { "facet:element", "facet:material", "facet:volume" }, ComponentsA.Items(c, 0, ComponentsA.P(1)));
                Assert.Equal(new object[] { "Fin", "Double Glazing", "6" }, ComponentsA.Items(c, 1, ComponentsA.P(1)));
                Assert.Contains("1 piece(s) found NO matching InstanceMultiplier branch", ComponentsA.Messages(c, GH_RuntimeMessageLevel.Warning));
                Assert.Contains("3 measured piece(s) reported as 6 record(s).", ComponentsA.Messages(c, GH_RuntimeMessageLevel.Blank));
            });
        }

        [Fact]
        public void FacetElement_BlankNameReportsNothing_PointsHaveNoMeasure_MultiplierRoundsAndClamps()
        {
            ComponentsA.With(new FacetElementComponent(), (c, doc) =>
            {
                ComponentsA.SetTree<IGH_GeometricGoo>(c, 0, (ComponentsA.P(0), new object[] { ComponentsA.Line(0, 0, 1, 0) }));
                ComponentsA.Set(c, 1, "   ");
                ComponentsA.Solve(doc);
                // A name of only spaces counts as blank, so the component reports nothing.
                Assert.Empty(Records(c));
                Assert.Equal(0, ComponentsA.Out(c, 0).DataCount);
            });
            ComponentsA.With(new FacetElementComponent(), (c, doc) =>
            {
                var points = new object[] { new Point3d(1, 1, 1), new Point3d(2, 2, 2), new Point3d(3, 3, 3) };
                ComponentsA.SetTree<IGH_GeometricGoo>(c, 0, (ComponentsA.P(0), points));
                ComponentsA.Set(c, 1, "Anchor");
                ComponentsA.Set(c, 3, " Bracket ");
                // The expected counts 2, 0 and 4 are what round-half-to-even gives for 2.5 and
                // 3.5, with -1 clamped to 0.
                ComponentsA.SetTree<GH_Number>(c, 4, (ComponentsA.P(0), new object[] { 2.5, -1.0, 3.5 }));
                ComponentsA.Solve(doc);
                JObject[] records = Records(c);
                Assert.Equal(2 + 0 + 4, records.Length);
                // Points have no measure key and a box diagonal of 0, and the parent name is
                // trimmed like the name.
                Assert.All(records, r => Assert.Equal("{\"type\":\"element\",\"name\":\"Anchor\",\"parent\":\"Bracket\",\"boxLength\":0.0}", r.ToString(Newtonsoft.Json.Formatting.None)));
                Assert.Contains("3 piece(s) (Point) yielded no measurable", ComponentsA.Messages(c, GH_RuntimeMessageLevel.Warning));
                // Output 1 on {0;1} holds the name and then the parent, with no measure value.
                Assert.Equal(new object[] { "Anchor", "Bracket" }, ComponentsA.Items(c, 1, ComponentsA.P(0, 1)));
            });
        }

        [Fact]
        public void FacetQuantity_SumsMeasuredGeometryTimesInstancesPlusValues_AndWritesItsRecord()
        {
            ComponentsA.With(new FacetQuantityComponent(), (c, doc) =>
            {
                ComponentsA.SetTree<IGH_GeometricGoo>(c, 0, (ComponentsA.P(0), new object[] { ComponentsA.Rect(0, 0, 2, 3), ComponentsA.Line(0, 0, 4, 0) }), (ComponentsA.P(1), new object[] { ComponentsA.Rect(0, 0, 1, 1) }));
                ComponentsA.Set(c, 1, " Facade Area ");
                // The values on {0} and {3} are both summed, although no geometry sits on {3}, so
                // values need no matching geometry path.
                ComponentsA.SetTree<GH_Number>(c, 2, (ComponentsA.P(0), new object[] { 1.0 }), (ComponentsA.P(3), new object[] { 0.5 }));
                ComponentsA.SetTree<GH_Number>(c, 3, (ComponentsA.P(0), new object[] { 2.0 }), (ComponentsA.P(1), new object[] { 3.0 }));
                ComponentsA.Solve(doc);
                // 6 x 2 + 4 x 2 + 1 x 3 + 1 + 0.5
                double total = 6 * 2 + 4 * 2 + 1 * 3 + 1.5;
                ComponentsA.Near(total, ComponentsA.Numbers(c, 0, ComponentsA.P(0)).Single(), 1e-9);
                JObject record = Assert.Single(Records(c));
                Assert.Equal("quantity", (string)record["type"]);
                Assert.Equal("Facade Area", (string)record["name"]);
                ComponentsA.Near(total, (double)record["value"], 1e-9);
            });
        }

        [Fact]
        public void FacetQuantity_BlankNameGivesNothing_NothingMeasurableWarns()
        {
            // A blank name gives no output and no warning. A name with no geometry, or with only a
            // point, warns because nothing can be measured or summed.
            foreach (var (name, geometry, warns) in new[] { ("", (object)ComponentsA.Line(0, 0, 1, 0), false), ("Glass Area", null, true), ("Glass Area", new Point3d(1, 2, 3), true) })
            {
                ComponentsA.With(new FacetQuantityComponent(), (c, doc) =>
                {
                    if (geometry != null) ComponentsA.Set(c, 0, geometry);
                    ComponentsA.Set(c, 1, name);
                    ComponentsA.Solve(doc);
                    Assert.Equal(0, ComponentsA.Out(c, 0).DataCount);
                    Assert.Empty(Records(c));
                    Assert.Equal(warns ? "Wire Geometry to measure and/or Values to sum." : "", ComponentsA.Messages(c, GH_RuntimeMessageLevel.Warning));
                });
            }
        }
    }
}
