/*
 * Exercises the facade Grasshopper components end to end. Each test builds a component, solves it
 * in a document with given inputs, then reads output branches by output index and path. It checks
 * area, volume, bounds, normals or message text against numbers worked out by hand. Several tests
 * put a new value on one input and re-solve the same document, so later assertions depend on the
 * state left by earlier ones. Every document is closed in a finally block, so a failed assertion
 * still releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Facet.Solar;
using Facet.Solar.Analysis;
using Facet.Solar.Geometry;
using Facet.Solar.Occlusion;
using Facet.Solar.Sky;
using Facet.Solar.Weather;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoPropertySync;
using Xunit;

namespace Facet.Tests.Components
{
    public class ComponentTestsC2
    {
        /// <summary>
        /// Evaluates the first face's normal at the middle of its parameter domain, which for the
        /// planar single-face breps used here is the face normal. The tests compare dot products of
        /// two such normals to 1 (same side) or -1 (opposite).
        /// </summary>
        private static Vector3d NormalOf(object brep)
        {
            var f = ((Brep)brep).Faces[0];
            return f.NormalAt(f.Domain(0).Mid, f.Domain(1).Mid);
        }

        /// <summary>
        /// Passing true asks for the tight box, which lets the tests compare Min and Max
        /// coordinates to 9 decimals.
        /// </summary>
        private static BoundingBox Bounds(object geometry) => ((GeometryBase)geometry).GetBoundingBox(true);

        [Fact]
        public void SimplePanel_ShiftsFromTheWorkLine_ThickensIntoASolid()
        {
            var comp = new SimplePanelComponent();
            // A flat 2x2 panel at z 0 with 0.1 on input 1, 0.0 on input 2, reference 0 on input 3
            // and 0.02 on input 4.
            var doc = ComponentsC.Solve(comp, ComponentsC.Flat(0, 0, 2, 2), 0.1, 0.0, 0, 0.02);
            try
            {
                // Reference 0: -0.1 + 0.02 along the +Z normal.
                var moved = (Brep)ComponentsC.Branch(comp, 0).Single();
                // With zero thickness the result is still a single sheet: Min.Z and Max.Z both
                // equal -0.08, and the area stays 2 x 2 = 4.
                Assert.Equal(-0.08, Bounds(moved).Min.Z, 9);
                Assert.Equal(-0.08, Bounds(moved).Max.Z, 9);
                Assert.Equal(4.0, moved.GetArea(), 9);

                // Putting 0.05 on input 2 and re-solving reuses the same document, so the 0.1 and
                // 0.02 from the first solve still apply.
                ComponentsC.Put(comp.Params.Input[2], 0.05);
                ComponentsC.Resolve(doc);
                var slab = (Brep)ComponentsC.Branch(comp, 0).Single();
                Assert.True(slab.IsSolid);
                // The sheet at -0.08 thickened by 0.05 gives a slab from -0.08 to -0.03, with
                // volume 2 x 2 x 0.05 = 0.2.
                Assert.Equal(0.2, slab.GetVolume(), 9);
                Assert.Equal(-0.08, Bounds(slab).Min.Z, 9);
                Assert.Equal(-0.03, Bounds(slab).Max.Z, 9);
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void SimplePanel_PairGroupUsesItsFirst_OtherReferenceSkipsTheOffset_CornerTakesTheOpenOffset()
        {
            var comp = new SimplePanelComponent();
            var pair = new GH_GeometryGroup();
            pair.Objects.Add(new GH_Brep(ComponentsC.Flat(0, 0, 2, 2)));
            pair.Objects.Add(new GH_Brep(ComponentsC.Flat(10, 0, 2, 2)));
            // Reference 1 is passed, so the only shift is the 0.02 on input 4.
            var doc = ComponentsC.Solve(comp, pair, 0.1, 0.0, 1, 0.02);
            try
            {
                var moved = ComponentsC.Branch(comp, 0).Single();
                // A centre X of 1.0 matches the panel spanning x 0 to 2, so the panel at x 10 to
                // 12 in the same group is ignored.
                Assert.Equal(1.0, ComponentsC.Center(moved).X, 9);
                Assert.Equal(0.02, ComponentsC.Center(moved).Z, 9);

                // A corner (top +Z, side +X) joins into two faces, each moved along its own normal.
                var side = ComponentsC.Quad(new Point3d(2, 0, 0), new Point3d(2, 0, -1), new Point3d(2, 1, -1), new Point3d(2, 1, 0));
                // The top spans x 0 to 2 at z 0 and the side hangs from x 2 down to z -1; the two
                // share the edge at x 2.
                ComponentsC.Put(comp.Params.Input[0], ComponentsC.Flat(0, 0, 2, 1), side);
                ComponentsC.Resolve(doc);
                var corner = (Brep)ComponentsC.Branch(comp, 0).Single();
                Assert.Equal(2, corner.Faces.Count);
                // The top moves only in Z and the side only in X, so the corner at x 0 and z -1 is
                // untouched. Max X becomes 2 + 0.02 and Max Z becomes 0 + 0.02.
                Assert.Equal(new Point3d(0, 0, -1), Bounds(corner).Min);
                Assert.Equal(2.02, Bounds(corner).Max.X, 9);
                Assert.Equal(0.02, Bounds(corner).Max.Z, 9);
            }
            finally { ComponentsC.Close(doc); }
        }

        /// <summary>
        /// A 4x4 square with a 2x2 hole, 16 - 4 = 12 in area. When flip is set, its normal turns
        /// from +Z to -Z so both orientations can be tested.
        /// </summary>
        private static Brep Holed(bool flip)
        {
            // Builds a closed square loop from (a, a) to (b, b) at z 0; the repeated first point
            // closes the polyline.
            Curve Loop(double a, double b) => new PolylineCurve(new[] { new Point3d(a, a, 0), new Point3d(b, a, 0), new Point3d(b, b, 0), new Point3d(a, b, 0), new Point3d(a, a, 0) });
            var brep = Brep.CreatePlanarBreps(new[] { Loop(0, 4), Loop(1, 3) }, 1e-6).Single();
            Assert.Equal(12.0, brep.GetArea(), 9);
            if (flip) brep.Flip();
            return brep;
        }

        [Fact]
        public void Resurface_RebuildsFromTheOuterLoop_KeepsTheSourceNormal_ClosedGivesNothing()
        {
            var comp = new ReSurfaceComponent();
            var up = Holed(false);
            var down = Holed(true);
            // The cast makes the three-item array a single argument, so all three items reach the
            // first input together. The closed box sits between the two holed sheets.
            var doc = ComponentsC.Solve(comp, (object)new object[] { up, ComponentsC.Box(0, 0, 0, 1, 1, 1), down });
            try
            {
                var fixedSrf = ComponentsC.Branch(comp, 0);
                Assert.Equal(2, fixedSrf.Count);
                // Only two results come from three inputs because the closed box yields nothing.
                // Each rebuilt sheet covers the whole 4x4 outer loop (area 16), so the hole is
                // dropped.
                Assert.Equal(new[] { 16.0, 16.0 }, fixedSrf.Select(b => Math.Round(((Brep)b).GetArea(), 9)));
                // A dot product of 1 shows the +Z source gives a +Z result and the flipped -Z
                // source a -Z result.
                Assert.Equal(1.0, NormalOf(fixedSrf[0]) * NormalOf(up), 9);
                Assert.Equal(1.0, NormalOf(fixedSrf[1]) * NormalOf(down), 9);

                // A boundary that is not planar gets an edge surface through it.
                ComponentsC.Put(comp.Params.Input[0], ComponentsC.Quad(new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 4, 1), new Point3d(0, 4, 0)));
                ComponentsC.Resolve(doc);
                var twisted = Bounds((Brep)ComponentsC.Branch(comp, 0).Single());
                // The bounds are checked against the four input corners, from (0,0,0) to (4,4,1),
                // to a tolerance of 1e-6.
                Assert.True(twisted.Min.DistanceTo(new Point3d(0, 0, 0)) < 1e-6 && twisted.Max.DistanceTo(new Point3d(4, 4, 1)) < 1e-6);
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void ResurfaceExtruded_ExtrudesTheLowestEdgeByTheNextEdgesLength_Flipped()
        {
            var comp = new ReSurface_SComponent();
            // Edge midpoints: bottom z 0, right side 1.5 (length 3), left side 2.5 (length 5), top 4.
            var wall = ComponentsC.Quad(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 0, 3), new Point3d(0, 0, 5));
            // Of the four edges, the bottom one at z 0 is the lowest. The edge after it in loop
            // order is the right side, of length 3, so the result should be a 10 x 3 strip.
            var doc = ComponentsC.Solve(comp, wall);
            try
            {
                var t = (Brep)ComponentsC.Branch(comp, 0).Single();
                Assert.Equal(new Point3d(0, 0, 0), Bounds(t).Min);
                Assert.Equal(10.0, Bounds(t).Max.X, 9);
                // A height of 3 and an area of 10 x 3 = 30 confirm that the length came from the
                // right side (3) and not the left (5).
                Assert.Equal(3.0, Bounds(t).Max.Z, 6);
                Assert.Equal(30.0, t.GetArea(), 6);
                // The base runs +X and rises +Z: the extrusion faces X x Z = -Y, flipped to +Y (the wall faces -Y).
                Assert.Equal(-1.0, NormalOf(t) * NormalOf(wall), 9);
                Assert.Equal(1.0, NormalOf(t).Y, 9);
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void Intersect2D_KeepsThePiecesInsideTheSolid_OneSolidBranchCutsEveryBranch()
        {
            var comp = new SplitInsideComponent();
            // The only solid sits on path {7}, which no surface branch has, yet it is applied to
            // both surface branches {0} and {1}.
            var doc = ComponentsC.Solve(comp,
                new object[] { new GH_Path(0), ComponentsC.Flat(0, 0, 4, 1), new GH_Path(1), ComponentsC.Flat(10, 0, 1, 1) },
                new object[] { new GH_Path(7), ComponentsC.Box(1, -1, -1, 2, 2, 1) });
            try
            {
                // {0} splits into x 0-1, 1-2, 2-4; only the middle piece lies in the box.
                var kept = ComponentsC.Branch(comp, 0, 0).Cast<Brep>().Single();
                // The kept piece is the 1x1 square from x 1 to 2, with area 1 and centre X 1.5.
                Assert.Equal(1.0, kept.GetArea(), 9);
                Assert.Equal(1.5, ComponentsC.Center(kept).X, 9);
                // Output 1 carries one non-null entry for each of the three pieces of {0},
                // including the two that are not kept.
                Assert.Equal(3, ComponentsC.Branch(comp, 1, 0).Count(p => p != null));
                // {1} misses the box: tested whole, dropped; its branch stays, with one point.
                Assert.Empty(ComponentsC.Branch(comp, 0, 1));
                Assert.Single(ComponentsC.Branch(comp, 1, 1));
                // Output 2 holds one summary string per branch; for {0} it reports the three
                // pieces.
                Assert.Contains("3 piece(s)", (string)ComponentsC.Branch(comp, 2, 0).Single());
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void Intersect2D_MatchesSolidsByPath_OpenCutterNeverKeeps()
        {
            var comp = new SplitInsideComponent();
            // Surfaces sit on {0}, {1} and {2}; solids sit only on {0} (a box) and {2} (an open
            // vertical quad at x 1.5). With more than one solid branch, surfaces are paired with
            // solids by path.
            var doc = ComponentsC.Solve(comp,
                new object[] { new GH_Path(0), ComponentsC.Flat(0, 0, 4, 1), new GH_Path(1), ComponentsC.Flat(0, 0, 4, 1), new GH_Path(2), ComponentsC.Flat(0, 0, 4, 1) },
                new object[] { new GH_Path(0), ComponentsC.Box(1, -1, -1, 2, 2, 1), new GH_Path(2), ComponentsC.Quad(new Point3d(1.5, -1, -1), new Point3d(1.5, 2, -1), new Point3d(1.5, 2, 1), new Point3d(1.5, -1, 1)) });
            try
            {
                // {0} keeps its middle piece, as in the previous test.
                Assert.Single(ComponentsC.Branch(comp, 0, 0));
                Assert.Empty(ComponentsC.Branch(comp, 0, 1));
                // {1} has no solid on its path, so outputs 0 and 1 stay empty and output 2
                // explains why.
                Assert.Empty(ComponentsC.Branch(comp, 1, 1));
                Assert.Contains("no solid on this branch", (string)ComponentsC.Branch(comp, 2, 1).Single());
                // An open cutter still splits (two pieces) but nothing is inside it.
                Assert.Empty(ComponentsC.Branch(comp, 0, 2));
                Assert.Equal(2, ComponentsC.Branch(comp, 1, 2).Count);
                // The warning counts the open quad as one solid that is not closed.
                Assert.Contains("WARNING: 1 solid(s) are not closed", (string)ComponentsC.Branch(comp, 2, 2).Single());
            }
            finally { ComponentsC.Close(doc); }
        }

        /// <summary>
        /// Wraps each brep in its own inner group and puts both inner groups, trimmed first, into
        /// one outer group. This is the two-slot package that the split-panels component takes
        /// apart.
        /// </summary>
        private static GH_GeometryGroup Package(GeometryBase trimmed, GeometryBase untrimmed)
        {
            GH_GeometryGroup Group(GeometryBase g)
            {
                var grp = new GH_GeometryGroup();
                grp.Objects.Add(GH_Convert.ToGeometricGoo(g));
                return grp;
            }
            var pack = new GH_GeometryGroup();
            pack.Objects.Add(Group(trimmed));
            pack.Objects.Add(Group(untrimmed));
            return pack;
        }

        /// <summary>
        /// A vertical wall 1 high, standing on the segment from (x0, y0) to (x1, y1) at z 0.
        /// </summary>
        private static Brep Wall(double x0, double y0, double x1, double y1) =>
            ComponentsC.Quad(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0), new Point3d(x1, y1, 1), new Point3d(x0, y0, 1));

        /// <summary>
        /// Returns the centre X of the single item on one output at one path. Single throws if the
        /// branch does not hold exactly one item, which is part of the check.
        /// </summary>
        private static double X(IGH_Component comp, int output, params int[] path) => ComponentsC.Center(ComponentsC.Branch(comp, output, path).Single()).X;

        [Fact]
        public void SplitPanels_ExplodesACornerPanelIntoInsertedBranches_SubsetFollowsThePlan()
        {
            // Row {0;0}: a plain panel, a corner panel (leg along X, then along Y) and a plain panel.
            var corner = Brep.JoinBreps(new[] { Wall(1, 0, 2, 0), Wall(2, 0, 2, 1) }, 1e-6).Single();
            Assert.Equal(2, corner.Faces.Count);
            var comp = new SplitPanelsComponent();
            // The first input places packages on {0;0;0} to {0;0;2}, and the middle one holds the
            // two-face corner. The second input holds the subset: a copy of {0;0;2} and a bare
            // wall on {0;0;5}. The final true sets the split flag.
            var doc = ComponentsC.Solve(comp,
                new object[] { new GH_Path(0, 0, 0), Package(ComponentsC.Flat(0, 0, 0.5, 1), Wall(0, 0, 1, 0)), new GH_Path(0, 0, 1), Package(corner, corner), new GH_Path(0, 0, 2), Package(Wall(3, 0, 4, 0), Wall(3, 0, 4, 0)) },
                new object[] { new GH_Path(0, 0, 2), Package(Wall(3, 0, 4, 0), Wall(3, 0, 4, 0)), new GH_Path(0, 0, 5), Wall(8, 0, 9, 0) },
                true);
            try
            {
                // Exploding the corner into two legs adds one branch, so three input paths become
                // the four paths {0;0;0} to {0;0;3}.
                Assert.Equal(Enumerable.Range(0, 4).Select(i => new GH_Path(0, 0, i)), ComponentsC.Out(comp, 0).Paths);
                // The trimmed 0.5-wide flat centres at 0.25 on output 0, and the untrimmed unit
                // wall centres at 0.5 on output 1.
                Assert.Equal(0.25, X(comp, 0, 0, 0, 0), 9);
                Assert.Equal(0.5, X(comp, 1, 0, 0, 0), 9);
                // The legs in run order (+X): the X leg on {0;0;1}, the Y leg inserted on {0;0;2}; the last panel moves up.
                Assert.Equal(1.5, X(comp, 0, 0, 0, 1), 9);
                Assert.Equal(2.0, X(comp, 1, 0, 0, 2), 9);
                Assert.Equal(3.5, X(comp, 1, 0, 0, 3), 9);
                // The subset: {0;0;2} takes the plan's 3; {0;0;5}, absent from All Panels, shifts by the one extra leg.
                Assert.Equal(new[] { new GH_Path(0, 0, 3), new GH_Path(0, 0, 6) }, ComponentsC.Out(comp, 2).Paths);
                // Output 3 gives the subset's untrimmed piece: the wall from x 8 to 9, centre 8.5,
                // now on {0;0;6}.
                Assert.Equal(8.5, X(comp, 3, 0, 0, 6), 9);
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void SplitPanels_SplitOff_UnpacksOnTheSamePaths_EmptyPackageKeepsItsBranch()
        {
            var corner = Brep.JoinBreps(new[] { Wall(1, 0, 2, 0), Wall(2, 0, 2, 1) }, 1e-6).Single();
            var comp = new SplitPanelsComponent();
            // With the flag false, {0;0} holds a package, {0;1} a bare two-face polysurface and
            // {0;2} nothing. No subset is passed.
            var doc = ComponentsC.Solve(comp,
                new object[] { new GH_Path(0, 0), Package(ComponentsC.Flat(0, 0, 0.5, 1), Wall(0, 0, 1, 0)), new GH_Path(0, 1), corner, new GH_Path(0, 2) },
                null, false);
            try
            {
                Assert.Equal(0.25, X(comp, 0, 0, 0), 9);
                Assert.Equal(0.5, X(comp, 1, 0, 0), 9);
                // A bare polysurface is both trimmed and untrimmed, kept whole.
                Assert.Equal(2, ((Brep)ComponentsC.Branch(comp, 0, 0, 1).Single()).Faces.Count);
                Assert.Equal(2, ((Brep)ComponentsC.Branch(comp, 1, 0, 1).Single()).Faces.Count);
                // The empty package on {0;2} leaves both outputs empty there, while the path still
                // exists.
                Assert.Empty(ComponentsC.Branch(comp, 0, 0, 2));
                Assert.Empty(ComponentsC.Branch(comp, 1, 0, 2));
                // With no subset wired, output 2 has no branches at all.
                Assert.True(ComponentsC.Out(comp, 2).IsEmpty);
            }
            finally { ComponentsC.Close(doc); }
        }

        /// <summary>
        /// A closed square of side s in the plane x = const, from (x,0,0) up to (x,s,s), so it lies
        /// across a rail that runs along X.
        /// </summary>
        private static Curve Square(double x, double s) =>
            new PolylineCurve(new[] { new Point3d(x, 0, 0), new Point3d(x, s, 0), new Point3d(x, s, s), new Point3d(x, 0, s), new Point3d(x, 0, 0) });

        [Fact]
        public void FacetSweep_SweepsEachProfileAlongTheSoleRail_CappedIntoSolids()
        {
            var comp = new SweepProfilesComponent();
            // One rail from x 0 to 10. Profiles: two squares on {0}, one on {1}, and an empty
            // branch {2}.
            var doc = ComponentsC.Solve(comp,
                new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
                new object[] { new GH_Path(0), Square(0, 1), Square(0, 0.5), new GH_Path(1), Square(0, 2), new GH_Path(2) });
            try
            {
                var b0 = ComponentsC.Branch(comp, 0, 0).Cast<Brep>().ToList();
                Assert.True(b0.All(b => b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Outward));
                // Volume is side squared times the rail length of 10: 1 x 1 x 10 = 10 and 0.5 x
                // 0.5 x 10 = 2.5. Both solids come out closed and facing outward.
                Assert.Equal(new[] { 10.0, 2.5 }, b0.Select(b => Math.Round(b.GetVolume(), 9)));
                // The 2x2 square on {1} uses the same single rail: 2 x 2 x 10 = 40.
                Assert.Equal(40.0, ((Brep)ComponentsC.Branch(comp, 0, 1).Single()).GetVolume(), 9);
                Assert.Empty(ComponentsC.Branch(comp, 0, 2));
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void FacetSweep_RailsMatchByPath_UnmatchedBranchWarns_CapOffStaysOpen()
        {
            var comp = new SweepProfilesComponent();
            // Two rails, on {0} (length 10) and {1} (length 3); profiles on {1} and {2}; the final
            // false turns capping off.
            var doc = ComponentsC.Solve(comp,
                new object[] { new GH_Path(0), new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), new GH_Path(1), new LineCurve(new Point3d(0, 0, 0), new Point3d(3, 0, 0)) },
                new object[] { new GH_Path(1), Square(0, 1), new GH_Path(2), Square(0, 1) },
                false);
            try
            {
                var open = (Brep)ComponentsC.Branch(comp, 0, 1).Single();
                Assert.False(open.IsSolid);
                // The {1} profile takes the 3-long rail from its own path. Without caps it stays
                // an open tube of area perimeter 4 x length 3 = 12.
                Assert.Equal(12.0, open.GetArea(), 9);
                // {2} has no rail on its path, and because two rails are wired the sole-rail
                // fallback does not apply; the warning below counts that branch.
                Assert.Empty(ComponentsC.Branch(comp, 0, 2));
                Assert.Contains("1 profile branch(es) found no rail (no matching path and not exactly one rail wired).",
                    ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Warning));
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void WindowFrame_OneGlassAndOneFramePerWindow_NullSlotKept()
        {
            var comp = new WindowFrameComponent();
            var glass = ComponentsC.Quad(new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 0, 2), new Point3d(0, 0, 2));
            // A vertical 2x2 pane in the XZ plane on {0} and a null item on {1}, with 0.1 and 0.2
            // on inputs 1 and 2.
            var doc = ComponentsC.Solve(comp, new object[] { new GH_Path(0), glass, new GH_Path(1), null }, 0.1, 0.2);
            try
            {
                var pane = (Brep)ComponentsC.Branch(comp, 0, 0).Single();
                // Inset by 0.1 on every side, the 2-wide pane becomes 1.8 x 1.8 = 3.24, starting
                // at (0.1, 0, 0.1).
                Assert.Equal(1.8 * 1.8, pane.GetArea(), 6);
                Assert.True(Bounds(pane).Min.DistanceTo(new Point3d(0.1, 0, 0.1)) < 1e-9);
                var frame = (Brep)ComponentsC.Branch(comp, 1, 0).Single();
                Assert.True(frame.IsSolid);
                // The frame fills the 2x2 outline minus the pane, 4 - 3.24 = 0.76, at depth 0.2
                // along Y. That gives a volume of 0.152, spanning y -0.1 to 0.1 about the glass
                // plane.
                Assert.Equal((4 - 1.8 * 1.8) * 0.2, frame.GetVolume(), 6);
                Assert.Equal(-0.1, Bounds(frame).Min.Y, 6);
                Assert.Equal(0.1, Bounds(frame).Max.Y, 6);
                // Output 2 is the pane outline, 4 x 1.8 = 7.2 long.
                Assert.Equal(7.2, ((Curve)ComponentsC.Branch(comp, 2, 0).Single()).GetLength(), 6);
                // The null slot stays null on output 0, so items stay aligned, while the frame
                // output for {1} stays empty.
                Assert.Equal(new object[] { null }, ComponentsC.Branch(comp, 0, 1));
                Assert.Empty(ComponentsC.Branch(comp, 1, 1));
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void WindowFrame_UnframeableGlassPassesThroughWithItsNote()
        {
            var comp = new WindowFrameComponent();
            var small = ComponentsC.Quad(new Point3d(0, 0, 0), new Point3d(0.1, 0, 0), new Point3d(0.1, 0, 2), new Point3d(0, 0, 2));
            var flat = ComponentsC.Flat(5, 0, 2, 2);
            // The cast passes both panes as one argument to the first input. The narrow pane is
            // 0.1 x 2 (area 0.2); the flat one is 2x2 (area 4) and lies horizontally at x 5 to 7.
            var doc = ComponentsC.Solve(comp, (object)new object[] { small, flat });
            try
            {
                // 0.1 wide with the 0.06 default border collapses; a horizontal pane is not developed.
                Assert.Equal(new[] { 0.2, 4.0 }, ComponentsC.Branch(comp, 0).Select(b => Math.Round(((Brep)b).GetArea(), 9)));
                Assert.Empty(ComponentsC.Branch(comp, 1));
                Assert.Contains(RhinoPropertySync.WindowFrameEngine.CollapseNote, ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Remark));
                Assert.Contains("Glass surface is not vertical - the development assumes vertical ruling.", ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Warning));
                // Putting 0 on input 1 triggers the zero-thickness warning, and both panes still
                // pass through on output 0.
                ComponentsC.Put(comp.Params.Input[1], 0.0);
                ComponentsC.Resolve(doc);
                Assert.Contains("Thickness is zero - nothing to frame.", ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Warning));
                Assert.Equal(2, ComponentsC.Branch(comp, 0).Count);
            }
            finally { ComponentsC.Close(doc); }
        }

        /// <summary>
        /// The plane's X axis points along -Y and its Y axis along +X, so its normal is +Z. A
        /// profile's outward X length therefore lands on -Y, and its width lands on X.
        /// </summary>
        private static Plane FinPlane(double x) => new Plane(new Point3d(x, 0, 0), new Vector3d(0, -1, 0), new Vector3d(1, 0, 0));

        /// <summary>
        /// A vertical basecurve at (x, 0), running from z 0 up to z h.
        /// </summary>
        private static LineCurve Axis(double x, double h) => new LineCurve(new Point3d(x, 0, 0), new Point3d(x, 0, h));

        /// <summary>The profile as a script file stores it (the component's own Read).</summary>
        private static void StoreProfile(ProfileFinComponent comp, bool mirror, params Point3d[] profile)
        {
            // The chunk holds the mirror flag, a profile count of 1 and the curve written under
            // index 0. Read must return true for the profile to take effect.
            var chunk = new GH_IO.Serialization.GH_Chunk("Component");
            chunk.SetBoolean("ProfileFinMirror", mirror);
            chunk.SetInt32("ProfileFinCount", 1);
            new GH_Curve(new PolylineCurve(profile)).Write(chunk.CreateChunk("ProfileFinCurve", 0));
            Assert.True(comp.Read(chunk));
        }

        [Fact]
        public void ProfileFin_OneSolidPerHeightClass_InstancePlanesPerClass_BlocksOffFillsEverySlot()
        {
            var comp = new ProfileFinComponent();
            // 0.3 outward (plane X) by 0.1 across (plane Y).
            StoreProfile(comp, false, new Point3d(0, -0.05, 0), new Point3d(0.3, -0.05, 0), new Point3d(0.3, 0.05, 0), new Point3d(0, 0.05, 0), new Point3d(0, -0.05, 0));
            // Planes at x 0 and 2 on {0} with 3-high axes, and a plane at x 4 on {1} with a
            // 2.5-high axis.
            var doc = ComponentsC.Solve(comp,
                new object[] { new GH_Path(0), FinPlane(0), FinPlane(2), new GH_Path(1), FinPlane(4) },
                new object[] { new GH_Path(0), Axis(0, 3), Axis(2, 3), new GH_Path(1), Axis(4, 2.5) });
            try
            {
                var fins0 = ComponentsC.Branch(comp, 0, 0);
                // Both fins on {0} are 3 high and fall in one class, so only the first slot gets a
                // solid; the second is null.
                Assert.Null(fins0[1]);
                var fin = (Brep)fins0[0];
                // The profile area 0.3 x 0.1 = 0.03 times height 3 gives 0.09. Through the plane
                // axes the fin spans y -0.3 to 0 and x -0.05 to 0.05.
                Assert.Equal(0.09, fin.GetVolume(), 9);
                Assert.True(Bounds(fin).Min.DistanceTo(new Point3d(-0.05, -0.3, 0)) < 1e-9);
                Assert.True(Bounds(fin).Max.DistanceTo(new Point3d(0.05, 0, 3)) < 1e-9);
                // The 2.5-high fin on {1} is 0.03 x 2.5 = 0.075.
                Assert.Equal(0.075, ((Brep)ComponentsC.Branch(comp, 0, 1).Single()).GetVolume(), 9);
                // Classes in height order: 2.50 is #1 (on {1}), 3.00 is #2 with both planes (on {0}).
                var inst0 = ComponentsC.Branch(comp, 1, 0);
                Assert.Equal("Facade-Fin 3.00 #2", inst0[0]);
                // Output 1 starts each branch with the class name, followed by one plane per fin
                // of that class: here the origins at x 0 and 2.
                Assert.Equal(new[] { 0.0, 2.0 }, inst0.Skip(1).Select(p => ((Plane)p).Origin.X));
                Assert.Equal("Facade-Fin 2.50 #1", ComponentsC.Branch(comp, 1, 1)[0]);

                // Putting false on input 3 makes every slot get its own solid and leaves the
                // instance output empty.
                ComponentsC.Put(comp.Params.Input[3], false);
                ComponentsC.Resolve(doc);
                var each = ComponentsC.Branch(comp, 0, 0).Cast<Brep>().ToList();
                Assert.Equal(new[] { 0.0, 2.0 }, each.Select(b => Math.Round(ComponentsC.Center(b).X, 9)));
                Assert.Equal(0.09, each[1].GetVolume(), 9);
                Assert.True(ComponentsC.Out(comp, 1).IsEmpty);

                // The second basecurve on {0} now runs from z 3 down to 0, while the others stay
                // as before.
                ComponentsC.Put(comp.Params.Input[1], new GH_Path(0), Axis(0, 3), new LineCurve(new Point3d(2, 0, 3), new Point3d(2, 0, 0)), new GH_Path(1), Axis(4, 2.5));
                ComponentsC.Resolve(doc);
                var down = (Brep)ComponentsC.Branch(comp, 0, 0)[1];
                // The fin built on the reversed basecurve spans z -3 to 0.
                Assert.Equal(-3.0, Bounds(down).Min.Z, 9);
                Assert.Equal(0.0, Bounds(down).Max.Z, 9);
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void ProfileFin_HalfProfileMirrors_LengthFactorStretches_MissingCurveAndNoProfileReported()
        {
            var comp = new ProfileFinComponent();
            // Two planes but only one basecurve, with 2.0 on the third input, and no profile
            // stored yet.
            var doc = ComponentsC.Solve(comp,
                new object[] { FinPlane(0), FinPlane(2) }, new object[] { Axis(0, 3) }, 2.0);
            try
            {
                // Without a profile no solids are made, yet the null slots keep both positions.
                Assert.Equal(new object[] { null, null }, ComponentsC.Branch(comp, 0));
                Assert.Equal(2, ComponentsC.Branch(comp, 1).Count);
                Assert.Contains(ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Remark), m => m.StartsWith("No profile set"));
                Assert.Contains(ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Warning), m => m.StartsWith("1 fin(s) have no matching basecurve"));

                // A half profile ending on the axis closes by mirroring; factor 2 stretches it outward to 0.6.
                StoreProfile(comp, true, new Point3d(0, 0.001, 0), new Point3d(0, 0.05, 0), new Point3d(0.3, 0.05, 0), new Point3d(0.3, 0, 0));
                ComponentsC.Resolve(doc);
                var fin = (Brep)ComponentsC.Branch(comp, 0)[0];
                Assert.Equal(0.18, fin.GetVolume(), 6);
                Assert.Equal(-0.6, Bounds(fin).Min.Y, 9);
            }
            finally { ComponentsC.Close(doc); }
        }

        /// <summary>
        /// The weather file is looked up in a data folder under the test run's base directory.
        /// </summary>
        private static readonly string Epw = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "two-days.epw");

        /// <summary>
        /// Builds one triangle soup from any number of four-point quads, with the corners in the
        /// order given.
        /// </summary>
        private static TriangleSoup Soup(params Point3d[][] quads)
        {
            var b = new TriangleSoup.Builder();
            foreach (var q in quads) b.AddQuad(V(q[0]), V(q[1]), V(q[2]), V(q[3]));
            return b.Build();
        }

        private static Vec3 V(Point3d p) => new Vec3(p.X, p.Y, p.Z);

        [Fact]
        public void SolarRadiation_RoofAndWall_GiveTheLibraryValues_PerItemIdsAndNullSlots()
        {
            // X east, Y north: a roof (+Z), a south wall (-Y) and, on {1} after a point, a pane facing the ground (-Z).
            var roof = new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 2, 0), new Point3d(0, 2, 0) };
            var wall = new[] { new Point3d(50, 0, 0), new Point3d(52, 0, 0), new Point3d(52, 0, 2), new Point3d(50, 0, 2) };
            var down = new[] { new Point3d(100, 0, 5), new Point3d(100, 2, 5), new Point3d(102, 2, 5), new Point3d(102, 0, 5) };
            Brep B(Point3d[] q) => ComponentsC.Quad(q[0], q[1], q[2], q[3]);
            var comp = new SolarRadiationComponent();
            // Branch {0} holds the roof and the south wall. Branch {1} holds a point, which gives
            // no mesh, and then the ground-facing pane. Next come the weather file and 1.0 and
            // 0.0, matching the grid size 1.0 and albedo 0.0 used in the library request below.
            var doc = ComponentsC.Solve(comp,
                new object[] { new GH_Path(0), B(roof), B(wall), new GH_Path(1), new Point3d(1, 1, 1), B(down) },
                Epw, 1.0, 0.0);
            try
            {
                // The library's job on the same surfaces, ids, roles and normals, unobstructed by each other.
                var scheme = new TregenzaScheme();
                // Ids follow the pattern {path}[index within branch], so the pane is {1}[1]
                // because the point occupies {1}[0].
                var surfaces = new[]
                {
                    new AnalysisSurface("{0}[0]", SurfaceRole.Opaque, Soup(roof), Vec3.UnitZ),
                    new AnalysisSurface("{0}[1]", SurfaceRole.Opaque, Soup(wall), new Vec3(0, -1, 0)),
                    new AnalysisSurface("{1}[1]", SurfaceRole.Opaque, Soup(down), new Vec3(0, 0, -1)),
                };
                // All three quads form the context soup. They lie 50 apart in X, so none shades
                // another.
                var request = new SolarAnalysisRequest(surfaces, Soup(roof, wall, down), SkyVectorBuilder.Build(EpwParser.ParseFile(Epw), scheme),
                    scheme, 0.0, new AnalysisSettings { Albedo = 0.0, GridSize = 1.0 }, new[] { "Annual" });
                SolarAnalysisResult expected;
                // The engine is disposed as soon as the expected result is computed.
                using (var engine = new TriangleSoupOcclusionEngine()) expected = SolarAnalysis.Run(request, engine);
                var want = expected.Get("Annual").Surfaces;
                // A sanity check that the roof gets more than the south wall and the wall gets
                // some.
                Assert.True(want[0].MeanIrradiation > want[1].MeanIrradiation && want[1].MeanIrradiation > 0);

                List<object> Values(int output, int branch) => ComponentsC.Branch(comp, output, branch);
                // Joining branches {0} and {1} gives four slots, and the point's slot 2 must be
                // null.
                var got = Values(0, 0).Concat(Values(0, 1)).ToList();
                Assert.Null(got[2]);
                foreach (var (slot, sr) in new[] { (0, want[0]), (1, want[1]), (3, want[2]) })
                {
                    // Turns a joined slot back into branch and index: slot 3 gives branch 1, index
                    // 1.
                    int b = slot / 2, i = slot % 2;
                    Assert.Equal(sr.MeanIrradiation, (double)Values(0, b)[i], 6);
                    Assert.Equal(sr.IncidentEnergy, (double)Values(1, b)[i], 6);
                    Assert.Equal(sr.ExposureFactor, (double)Values(2, b)[i], 6);
                    // Each quad is 2x2, so output 3 reports 4. Output 6 is the annual mean divided
                    // by 365 days.
                    Assert.Equal(4.0, (double)Values(3, b)[i], 9);
                    Assert.IsType<Mesh>(Values(4, b)[i]);
                    Assert.Equal(sr.MeanIrradiation / 365, (double)Values(6, b)[i], 6);
                }
                // The point's slot stays null on output 1 as well.
                Assert.Equal(new object[] { null }, new[] { Values(1, 1)[0] });

                // Warnings name the surfaces by path and in-branch index: the ground-facing pane is {1}[1].
                var info = ComponentsC.Branch(comp, 5).Cast<string>().ToList();
                // Output 5 lists the library's warnings in order and then one final summary line.
                Assert.Equal(expected.Warnings.Select(w => w.ToString()), info.Take(info.Count - 1));
                Assert.Contains(info, l => l.Contains("Surface '{1}[1]'"));
                Assert.StartsWith("3 surface(s), ", info.Last());

                // A ray from a point on the roof still meets the roof's copy 5 above it.
                var lifted = roof.Select(p => p + new Vector3d(0, 0, 5)).ToArray();
                // The ray engine type is looked up by name in the component's assembly. It is
                // created with nonPublic set to true, so a non-public constructor can be used.
                using (var rays = (IOcclusionEngine)Activator.CreateInstance(typeof(SolarRadiationComponent).Assembly.GetType("RhinoPropertySync.Solar.RhinoMeshRayEngine"), true))
                {
                    rays.Build(Soup(roof, lifted));
                    Vec3 onRoof = new Vec3(0.5, 1.5, 0), up = Vec3.UnitZ;
                    Assert.True(rays.IsOccluded(in onRoof, in up, 1e-4, 1e9));
                }

                // The roof flipped, as a face of a closed solid may be, faces the ground like the pane.
                var under = B(roof);
                under.Flip();
                ComponentsC.Put(comp.Params.Input[0], under);
                ComponentsC.Resolve(doc);
                Assert.Equal(want[2].MeanIrradiation, (double)Values(0, 0)[0], 6);
            }
            finally { ComponentsC.Close(doc); }
        }

        [Fact]
        public void SolarRadiation_ReportsMissingInputs_PeriodNameIsCaseFree()
        {
            var comp = new SolarRadiationComponent();
            // A fresh GUID file name in the temp folder that does not exist yet; the finally block
            // deletes it.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".epw");
            var doc = ComponentsC.Solve(comp, ComponentsC.Flat(0, 0, 2, 2), missing);
            try
            {
                Assert.Contains("EPW file not found.", ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Error));
                // The file now exists, but its content cannot be parsed, so the error changes from
                // not found to a parse failure.
                File.WriteAllText(missing, "not a weather file");
                ComponentsC.Resolve(doc);
                Assert.Contains(ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Error), m => m.StartsWith("EPW parse failed: "));

                ComponentsC.Put(comp.Params.Input[1], Epw);
                // A point gives nothing to mesh, which produces a warning and no error.
                ComponentsC.Put(comp.Params.Input[0], new Point3d(0, 0, 0));
                ComponentsC.Resolve(doc);
                Assert.Contains("No meshable geometry.", ComponentsC.Messages(comp, GH_RuntimeMessageLevel.Warning));

                // "cooling" is the Cooling period: May to September at this latitude, 153 days.
                ComponentsC.Put(comp.Params.Input[0], ComponentsC.Flat(0, 0, 2, 2));
                // Lower-case "cooling" on input 5 selects the Cooling period.
                ComponentsC.Put(comp.Params.Input[5], "cooling");
                ComponentsC.Resolve(doc);
                double mean = (double)ComponentsC.Branch(comp, 0).Single();
                Assert.True(mean > 0);
                // May through September has 31 + 30 + 31 + 31 + 30 = 153 days, so output 6 is the
                // mean divided by 153.
                Assert.Equal(mean / 153, (double)ComponentsC.Branch(comp, 6).Single(), 9);
                Assert.Contains(", Cooling, ", ComponentsC.Branch(comp, 5).Cast<string>().Last());

                // Context only shades: a slab over the roof lowers its mean and exposure and adds no surface.
                ComponentsC.Put(comp.Params.Input[4], ComponentsC.Box(-1, -1, 1, 3, 3, 1.2));
                ComponentsC.Resolve(doc);
                // Shading cuts the mean below half of the unshaded value and the exposure factor
                // below 0.5.
                Assert.True((double)ComponentsC.Branch(comp, 0).Single() < mean / 2);
                Assert.True((double)ComponentsC.Branch(comp, 2).Single() < 0.5);
                Assert.StartsWith("1 surface(s), ", ComponentsC.Branch(comp, 5).Cast<string>().Last());
            }
            finally
            {
                ComponentsC.Close(doc);
                // Runs after the document is closed and removes the temp file created during the
                // test.
                File.Delete(missing);
            }
        }
    }
}
