/*
 * Provides ComponentsC helpers and uses them to run a second set of facade components, each in a
 * fresh document. Solve adds a component to a new document, writes each input's persistent data
 * through reflection with Put, and solves under a Licensed scope; Branch then reads an output
 * branch as plain values. Tests change inputs with Put, call Resolve again on the same document,
 * and always Close the document in finally. The reference tests also add named objects to the
 * shared Rhino document TestHost.Doc, check how the component reacts to renames, deletes and
 * wildcard names, and delete those objects afterwards.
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
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoPropertySync;
using Xunit;

namespace Facet.Tests.Components
{
    /// <summary>File-local helpers of the C component tests.</summary>
    internal static class ComponentsC
    {
        /// <summary>The component in a new document; each non-null input gets its data (see Put); solved licensed.</summary>
        public static GH_Document Solve(IGH_Component comp, params object[] inputs)
        {
            // Each call gets a new document, so tests never share component state.
            var doc = TestHost.NewDocument();
            doc.AddObject(comp, false);
            for (int i = 0; i < inputs.Length; i++)
                if (inputs[i] != null) Put(comp.Params.Input[i], inputs[i] as object[] ?? new[] { inputs[i] });
            Resolve(doc);
            return doc;
        }

        public static void Resolve(GH_Document doc)
        {
            // Only the solution itself runs inside the Licensed scope.
            using (new Licensed()) doc.NewSolution(true);
        }

        /// <summary>Persistent data: a GH_Path starts (and keeps) a branch, other items go on the current branch ({0} first).</summary>
        public static void Put(IGH_Param p, params object[] items)
        {
            // PersistentData is read by reflection because its generic item type differs from one
            // parameter to the next. It is cleared first, so each Put replaces the old data, and a
            // Put with no items leaves the input empty.
            var data = (IGH_Structure)p.GetType().GetProperty("PersistentData").GetValue(p);
            data.Clear();
            // The structure's single generic argument is the goo type that Goo must produce.
            Type t = data.GetType(), goo = t.GetGenericArguments()[0];
            var path = new GH_Path(0);
            foreach (object o in items)
            {
                // EnsurePath creates the branch even when no items follow it, so a path alone
                // gives an empty branch, and the path becomes the branch for the items after it.
                if (o is GH_Path gp) { t.GetMethod("EnsurePath", new[] { typeof(GH_Path) }).Invoke(data, new object[] { path = gp }); continue; }
                t.GetMethod("Append", new[] { goo, typeof(GH_Path) }).Invoke(data, new[] { Goo(goo, o), path });
            }
        }

        /// <summary>
        /// Null items and items that already have the goo type pass unchanged. Geometric and other
        /// interfaces go through GH_Convert. A concrete type is created and filled with CastFrom,
        /// and the assertion names that type if the cast fails.
        /// </summary>
        private static object Goo(Type goo, object o)
        {
            if (o == null || goo.IsInstanceOfType(o)) return o;
            if (goo == typeof(IGH_GeometricGoo)) return GH_Convert.ToGeometricGoo(o);
            if (goo.IsInterface) return GH_Convert.ToGoo(o);
            var g = (IGH_Goo)Activator.CreateInstance(goo);
            Assert.True(g.CastFrom(o), goo.Name);
            return g;
        }

        public static void Close(GH_Document doc)
        {
            // The object list is copied first because RemoveObject changes doc.Objects while the
            // loop runs.
            foreach (var obj in doc.Objects.ToList()) doc.RemoveObject(obj, false);
            Instances.DocumentServer.RemoveDocument(doc);
        }

        public static IGH_Structure Out(IGH_Component comp, int i) => comp.Params.Output[i].VolatileData;

        /// <summary>The raw values of one output branch (null slots kept).</summary>
        public static List<object> Branch(IGH_Component comp, int output, params int[] path)
        {
            var tree = Out(comp, output);
            // With no indices given, the path {0} is used. A missing branch fails the test, while
            // an empty branch returns an empty list.
            var p = new GH_Path(path.Length == 0 ? new[] { 0 } : path);
            Assert.True(tree.PathExists(p), "no branch " + p);
            // ScriptVariable unwraps each goo into a plain value such as a Brep, Point3d or
            // double, so the tests can compare the raw values.
            return tree.get_Branch(p).Cast<IGH_Goo>().Select(g => g?.ScriptVariable()).ToList();
        }

        public static IList<string> Messages(IGH_Component comp, GH_RuntimeMessageLevel level) => comp.RuntimeMessages(level);

        /// <summary>
        /// Reads a property by name, public or not, so tests can check component state that is not
        /// exposed.
        /// </summary>
        public static T Internal<T>(object o, string name) =>
            (T)o.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        /// <summary>A planar four-corner face (normal by the right-hand order of the corners).</summary>
        public static Brep Quad(Point3d a, Point3d b, Point3d c, Point3d d) => Brep.CreateFromCornerPoints(a, b, c, d, 1e-6);

        /// <summary>A w x h face in the XY plane at (x, y, z), normal +Z.</summary>
        public static Brep Flat(double x, double y, double w, double h, double z = 0) =>
            Quad(new Point3d(x, y, z), new Point3d(x + w, y, z), new Point3d(x + w, y + h, z), new Point3d(x, y + h, z));

        /// <summary>
        /// A closed box Brep spanning the two corner points.
        /// </summary>
        public static Brep Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
            Brep.CreateFromBox(new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)));

        public static Point3d Center(object geometry) => ((GeometryBase)geometry).GetBoundingBox(true).Center;
    }

    public class ComponentTestsC1
    {
        [Fact]
        public void ProcessParameters2_MergesDiscontinuitiesIntoAlignedNullPaddedLists()
        {
            var comp = new ProcessParam_2Component();
            // The divisions are 1, 2.0000004 and 3, and the discontinuities are 2 and 2.5.
            var doc = ComponentsC.Solve(comp, new object[] { 1.0, 2.0000004, 3.0 }, new object[] { 2.0, 2.5 });
            try
            {
                // 2.0 replaces the division 2.0000004 (within 1e-6); 2.5 is inserted in order.
                Assert.Equal(new object[] { 1.0, null, null, 3.0 }, ComponentsC.Branch(comp, 0));
                Assert.Equal(new object[] { null, 2.0, 2.5, null }, ComponentsC.Branch(comp, 1));

                // Two near-equal discontinuities collapse into one slot, the later value winning; no divisions.
                ComponentsC.Put(comp.Params.Input[0]);
                // 2.0 and 2.0000005 lie within 1e-6 of each other.
                ComponentsC.Put(comp.Params.Input[1], 2.0, 2.0000005, 3.0);
                ComponentsC.Resolve(doc);
                Assert.Equal(new object[] { 2.0000005, 3.0 }, ComponentsC.Branch(comp, 1));
                Assert.Equal(new object[] { null, null }, ComponentsC.Branch(comp, 0));
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void WrapParameter_WrapsOvershootAndUndershootIntoTheDomain()
        {
            var comp = new WrapParamComponent();
            // In [0,10], −3 wraps up to 7 and 23 wraps down to 3, while 4 is already inside and
            // stays.
            var doc = ComponentsC.Solve(comp, new object[] { -3.0, 23.0, 4.0 }, new Interval(0, 10));
            try
            {
                Assert.Equal(new object[] { 7.0, 3.0, 4.0 }, ComponentsC.Branch(comp, 0));

                // A decreasing domain wraps from its Min: [15, 5] takes -3 to 7; a zero-length domain gives nothing.
                ComponentsC.Put(comp.Params.Input[1], new Interval(15, 5));
                ComponentsC.Resolve(doc);
                // From Min 5 with length 10, 23 − 10 = 13 and 4 + 10 = 14.
                Assert.Equal(new object[] { 7.0, 13.0, 14.0 }, ComponentsC.Branch(comp, 0));
                ComponentsC.Put(comp.Params.Input[1], new Interval(2, 2));
                ComponentsC.Resolve(doc);
                Assert.Equal(0, ComponentsC.Out(comp, 0).DataCount);
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void SiftSolids_RoutesClosedAndOpenBreps_EveryBranchOnBothOutputs()
        {
            var comp = new SiftSolidsComponent();
            var box = ComponentsC.Box(0, 0, 0, 1, 1, 1);
            // The cast keeps the item array as a single input value; without it params would
            // spread each element into a separate input. Branch {0} holds the box, a flat face and
            // a null, and branch {1} holds a flat face.
            var doc = ComponentsC.Solve(comp, (object)new object[] { new GH_Path(0), box, ComponentsC.Flat(5, 0, 1, 1), null, new GH_Path(1), ComponentsC.Flat(9, 0, 1, 1) });
            try
            {
                var closed0 = ComponentsC.Branch(comp, 0, 0);
                Assert.Single(closed0);
                Assert.True(((Brep)closed0[0]).IsSolid);
                // Branch {1} has no solid, yet it is still present on the closed output as an
                // empty branch.
                Assert.Empty(ComponentsC.Branch(comp, 0, 1));
                // The face at x 5 has its centre at 5.5. The null item on {0} adds nothing, so the
                // open branch holds one item.
                Assert.Equal(5.5, ComponentsC.Center(ComponentsC.Branch(comp, 1, 0).Single()).X, 9);
                Assert.Equal(9.5, ComponentsC.Center(ComponentsC.Branch(comp, 1, 1).Single()).X, 9);
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void SortPanels_CollectsPanelsWhoseParamFallsInEachDomain()
        {
            var comp = new SortPanelsComponent();
            // The panels are unit faces at x 0, 10, 20 and 30, so their centres' x values are 0.5,
            // 10.5, 20.5 and 30.5 and identify them.
            var panels = Enumerable.Range(0, 4).Select(i => (object)ComponentsC.Flat(i * 10, 0, 1, 1)).ToList();
            var doc = ComponentsC.Solve(comp,
                new object[] { new GH_Path(0, 0), new Interval(0, 1), new GH_Path(0, 1), new Interval(2, 1), new GH_Path(0, 2), new Interval(5, 6), new GH_Path(1, 0), new Interval(0, 9), new GH_Path(2), new Interval(-1, 1) },
                new object[] { new GH_Path(0), panels[0], panels[1], panels[2], panels[3], new GH_Path(2), panels[0] },
                new object[] { new GH_Path(0), 0.5, 1.5, 1.0, new GH_Path(2), null });
            try
            {
                // {0;0} takes 0.5 and 1.0 (ends included), {0;1} (reversed ends) 1.5 and 1.0; the fourth panel has no param.
                Assert.Equal(new[] { 0.5, 20.5 }, ComponentsC.Branch(comp, 0, 0, 0).Select(b => ComponentsC.Center(b).X));
                // Domain [2,1] is reversed, yet it still collects 1.5 from panel 1 and 1.0 from
                // panel 2.
                Assert.Equal(new[] { 10.5, 20.5 }, ComponentsC.Branch(comp, 0, 0, 1).Select(b => ComponentsC.Center(b).X));
                Assert.Empty(ComponentsC.Branch(comp, 0, 0, 2));
                // No Panels branch {1}: empty. A root domain looks on its own path, where a null param counts as 0.
                Assert.Empty(ComponentsC.Branch(comp, 0, 1, 0));
                Assert.Single(ComponentsC.Branch(comp, 0, 2));
            }
            finally { ComponentsC.Close(doc); }
        }

        /// <summary>
        /// Each package is a group holding two groups, one with the point (i,0,0) and one with
        /// (i,1,0), so the test can show that the packages pass through whole and in order.
        /// </summary>
        private static GH_GeometryGroup Pack(int i)
        {
            var trimmed = new GH_GeometryGroup();
            trimmed.Objects.Add(new GH_Point(new Point3d(i, 0, 0)));
            var untrimmed = new GH_GeometryGroup();
            untrimmed.Objects.Add(new GH_Point(new Point3d(i, 1, 0)));
            var pack = new GH_GeometryGroup();
            pack.Objects.Add(trimmed);
            pack.Objects.Add(untrimmed);
            return pack;
        }

        /// <summary>
        /// Creates n paths of the form parent + i, each holding one item; Row(8, f, 0, 0) gives
        /// {0;0;0} through {0;0;7}.
        /// </summary>
        private static object[] Row(int n, Func<int, object> item, params int[] parent)
        {
            var items = new List<object>();
            for (int i = 0; i < n; i++) { items.Add(new GH_Path(parent.Concat(new[] { i }).ToArray())); items.Add(item(i)); }
            return items.ToArray();
        }

        [Fact]
        public void ShufflePanels_ScattersARowWithNoClosedRunOverMax_RepackagedOnOwnPaths()
        {
            var comp = new ShufflePanelsComponent();
            // Runs eight packages at 50 percent, with a maximum run of 1 and a seed of 7.
            var doc = ComponentsC.Solve(comp, Row(8, i => Pack(i), 0, 0), 50, 1, 7);
            try
            {
                // Each path must appear on exactly one output, and its package must arrive
                // unchanged. The function returns true where the path is on the glazed output.
                bool[] Glazed()
                {
                    var a = ComponentsC.Out(comp, 0);
                    var b = ComponentsC.Out(comp, 1);
                    return Enumerable.Range(0, 8).Select(i =>
                    {
                        var p = new GH_Path(0, 0, i);
                        Assert.True(a.PathExists(p) ^ b.PathExists(p), p.ToString());
                        var pack = (GH_GeometryGroup)(a.PathExists(p) ? a : b).get_Branch(p).Cast<object>().Single();
                        Assert.Equal(new Point3d(i, 0, 0), ((GH_Point)((GH_GeometryGroup)pack.Objects[0]).Objects.Single()).Value);
                        Assert.Equal(new Point3d(i, 1, 0), ((GH_Point)((GH_GeometryGroup)pack.Objects[1]).Objects.Single()).Value);
                        return a.PathExists(p);
                    }).ToArray();
                }
                var first = Glazed();
                // Target 4 of 8 glazed; never two closed neighbours; breaking runs may glaze more.
                Assert.InRange(first.Count(g => g), 4, 8);
                for (int i = 1; i < 8; i++) Assert.False(!first[i] && !first[i - 1], "closed run at " + i);
                // A second solve with the same inputs gives the same pattern.
                ComponentsC.Resolve(doc);
                Assert.Equal(first, Glazed());
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void ShufflePanels_TargetRoundsAwayFromZero_ClampsDistribution_TopLevelPathsShareARow()
        {
            var comp = new ShufflePanelsComponent();
            // Five packages on {3;0} through {3;4}, at 50 percent, with a run limit of 10 and a
            // seed of 1.
            var doc = ComponentsC.Solve(comp, Row(5, i => Pack(i), 3), 50, 10, 1);
            try
            {
                // 5 x 50% = 2.5 -> 3 glazed when the run limit never binds.
                Assert.Equal(3, ComponentsC.Out(comp, 0).PathCount);
                Assert.Equal(2, ComponentsC.Out(comp, 1).PathCount);
                // 150 percent is clamped, so all five panels are glazed and the other output is
                // empty.
                ComponentsC.Put(comp.Params.Input[1], 150);
                ComponentsC.Resolve(doc);
                Assert.Equal(5, ComponentsC.Out(comp, 0).PathCount);
                Assert.True(ComponentsC.Out(comp, 1).IsEmpty);

                // Raw items {0} and {5}: one row of two, so with Max Consecutive 1 exactly one is glazed, passed as is.
                ComponentsC.Put(comp.Params.Input[0], new GH_Path(0), "a", new GH_Path(5), "b");
                ComponentsC.Put(comp.Params.Input[1], 0);
                ComponentsC.Put(comp.Params.Input[2], 1);
                ComponentsC.Resolve(doc);
                // Both outputs are collected together to show that the two raw strings arrive
                // unchanged, one on each output.
                var all = ComponentsC.Out(comp, 0).AllData(true).Concat(ComponentsC.Out(comp, 1).AllData(true)).Select(g => g.ToString());
                Assert.Equal(1, ComponentsC.Out(comp, 0).DataCount);
                Assert.Equal(new[] { "a", "b" }, all.OrderBy(x => x));
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void SolarSource_PassesTheGlazingTreeThroughUnchanged()
        {
            var comp = new SolarSourceComponent();
            var glass = ComponentsC.Flat(0, 0, 1, 1);
            var doc = ComponentsC.Solve(comp, (object)new object[] { new GH_Path(2), glass, new GH_Path(4, 1), new Point3d(1, 2, 3) });
            try
            {
                // Both paths, the shallow {2} and the deeper {4;1}, appear on the output in their
                // original order.
                Assert.Equal(new[] { new GH_Path(2), new GH_Path(4, 1) }, ComponentsC.Out(comp, 0).Paths);
                Assert.Equal(1.0, ((Brep)ComponentsC.Branch(comp, 0, 2).Single()).GetArea(), 9);
                Assert.Equal(new Point3d(1, 2, 3), ComponentsC.Branch(comp, 0, 4, 1).Single());
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void ReferenceFacade_PicksUpNamedSurfaces_RepullsAsTheyAreLinkedAndUnlinked()
        {
            var rhino = TestHost.Doc;
            const string name = "GH_Facet Facade";
            // Counts the matching visible objects already in the shared document, so the later
            // counts are relative to them.
            int before = rhino.Objects.Count(o => o.Visible && string.Equals(o.Attributes.Name, name, StringComparison.OrdinalIgnoreCase));
            var ids = new List<Guid>
            {
                rhino.Objects.Add(ComponentsC.Flat(0, 0, 2, 1), new ObjectAttributes { Name = name }),
                rhino.Objects.Add(new PlaneSurface(Plane.WorldXY, new Interval(0, 3), new Interval(0, 1)), new ObjectAttributes { Name = "gh_facet facade" }),
                rhino.Objects.Add(ComponentsC.Flat(0, 0, 5, 1), new ObjectAttributes { Name = "Other" }),
                rhino.Objects.Add(ComponentsC.Flat(0, 0, 7, 1), new ObjectAttributes { Name = name, Visible = false }),
            };
            var comp = new ReferenceFacadeComponent();
            // The blank name "  " is passed so that the component falls back to its link name.
            var doc = ComponentsC.Solve(comp, "  ");
            try
            {
                // A blank name falls back to the link name; the match ignores case; hidden objects are skipped.
                Assert.Equal(name, ComponentsC.Internal<string>(comp, "NameFilter"));
                Assert.Equal(before + 2, ComponentsC.Internal<int>(comp, "MatchedCount"));
                var areas = ComponentsC.Branch(comp, 0).Cast<Brep>().Select(b => Math.Round(b.GetArea(), 6)).ToList();
                Assert.Contains(2.0, areas);
                Assert.Contains(3.0, areas);

                // Renaming and deleting objects raise events that re-solve the component right
                // away, so these changes run in a Licensed scope and MatchedCount is checked
                // straight after each one.
                using (new Licensed())
                {
                    // Linking by rename and unlinking by delete each re-solve the component.
                    rhino.Objects.ModifyAttributes(ids[2], new ObjectAttributes { Name = name }, true);
                    Assert.Equal(before + 3, ComponentsC.Internal<int>(comp, "MatchedCount"));
                    rhino.Objects.Delete(ids[0], true);
                    Assert.Equal(before + 2, ComponentsC.Internal<int>(comp, "MatchedCount"));
                }
                // The "Other" object was renamed to the facade name above, so "Oth*" finds
                // nothing.
                ComponentsC.Put(comp.Params.Input[0], "Oth*");
                ComponentsC.Resolve(doc);
                Assert.Equal(0, ComponentsC.Internal<int>(comp, "MatchedCount"));
            }
            finally
            {
                ComponentsC.Close(doc);
                foreach (var id in ids) rhino.Objects.Delete(id, true);
            }
        }

        [Fact]
        public void ReferenceGradient_OutputsVisibleGeometryTaggedByName()
        {
            var rhino = TestHost.Doc;
            var ids = new List<Guid>
            {
                rhino.Objects.AddPoint(new Point3d(1, 2, 3), new ObjectAttributes { Name = "Mass-1" }),
                rhino.Objects.AddCurve(new LineCurve(new Point3d(0, 0, 0), new Point3d(4, 0, 0)), new ObjectAttributes { Name = "MASS" }),
                rhino.Objects.AddPoint(new Point3d(9, 9, 9), new ObjectAttributes { Name = "Mass-2", Visible = false }),
                rhino.Objects.AddPoint(new Point3d(7, 7, 7), new ObjectAttributes { Name = "Massing" }),
            };
            var comp = new RefAttractorComponent();
            // "mass*" matches "Mass-1", "MASS" and "Massing" but skips the hidden "Mass-2",
            // leaving 3 items.
            var doc = ComponentsC.Solve(comp, "mass*");
            try
            {
                // * also matches empty; ? one character; a plain tag matches whole names only.
                var got = ComponentsC.Branch(comp, 0);
                Assert.Equal(3, got.Count);
                Assert.Contains(new Point3d(1, 2, 3), got.OfType<Point3d>());
                Assert.Contains(4.0, got.OfType<Curve>().Select(c => c.GetLength()));
                // "Mass-?" matches only "Mass-1", because "Mass-2" is hidden.
                ComponentsC.Put(comp.Params.Input[0], "Mass-?");
                ComponentsC.Resolve(doc);
                Assert.Equal(new object[] { new Point3d(1, 2, 3) }, ComponentsC.Branch(comp, 0));
                ComponentsC.Put(comp.Params.Input[0], "Mass");
                ComponentsC.Resolve(doc);
                Assert.Equal(4.0, ((Curve)ComponentsC.Branch(comp, 0).Single()).GetLength(), 9);

                // Renaming an object onto the tag re-pulls after the 400 ms quiet window.
                using (new Licensed())
                {
                    rhino.Objects.ModifyAttributes(ids[3], new ObjectAttributes { Name = "mass" }, true);
                    // Polls every 100 ms for up to 40 rounds, about four seconds, until the
                    // re-pull raises the count to 2.
                    for (int i = 0; i < 40 && ComponentsC.Out(comp, 0).DataCount < 2; i++) System.Threading.Thread.Sleep(100);
                }
                Assert.Contains(new Point3d(7, 7, 7), ComponentsC.Branch(comp, 0));
            }
            finally
            {
                ComponentsC.Close(doc);
                foreach (var id in ids) rhino.Objects.Delete(id, true);
            }
        }
    }
}
