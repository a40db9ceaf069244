/*
 * Renders one solar analysis result through a Rhino display conduit. SetResult does the heavy work
 * once: it finds the value range, averages sensor values onto mesh vertices, merges all display
 * meshes into one vertex-coloured mesh, caches its bounding box and converts sensor points back to
 * model units. Each redraw then only draws that cached state: the coloured mesh nudged toward the
 * camera, optional wires and sample points, distance-culled text labels and a screen-space legend.
 * Clear drops the mesh, which stops all drawing.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RhinoPropertySync.Solar
{
    /// <summary>
    /// Draws analysis results directly into viewports (wireframe + false colours + legend),
    /// using Rhino's own display pipeline rather than the shaded preview mesh.
    /// </summary>
    internal sealed class SolarResultConduit : DisplayConduit
    {
        /// <summary>
        /// Merged vertex-coloured mesh built by SetResult; null before then and after Clear, which
        /// suppresses every drawing step.
        /// </summary>
        private Mesh _colored;
        /// <summary>
        /// Colour range produced by SolarColorRamp.ComputeRange, used both to normalize vertex
        /// colours and to print the legend values.
        /// </summary>
        private double _min;
        private double _max;
        private BoundingBox _bbox = BoundingBox.Unset;
        private string _title = "";
        /// <summary>
        /// Labels are copied into arrays so later changes to the caller's lists do not affect
        /// drawing; anchors and texts pair by index.
        /// </summary>
        private Point3d[] _labelAnchors = Array.Empty<Point3d>();
        private string[] _labelTexts = Array.Empty<string>();
        private Point3d[] _samplePoints = Array.Empty<Point3d>();
        /// <summary>
        /// Optional mesh that labels are ray-cast against so those behind geometry can be hidden.
        /// </summary>
        private Mesh _occluder;

        /// <summary>
        /// Above this many labels none are drawn at all.
        /// </summary>
        private const int MaxLabels = 2000;
        /// <summary>
        /// Minimum on-screen length of the label spacing step; anything shorter means the view is
        /// too far out and that label is skipped.
        /// </summary>
        private const double MinLabelPixels = 34.0;

        /// <summary>
        /// In local mode each sensor is coloured by its own value, otherwise each display mesh
        /// takes its surface's mean. Sensor values are consumed in face order across all display
        /// meshes, one per triangle and two per quad, so perSensor must follow that order and hold
        /// that many entries.
        /// </summary>
        public void SetResult(IReadOnlyList<Mesh> displayMeshes, Facet.Solar.Sensors.SensorGrid grid, double[] perSensor,
            double[] surfaceMeans, bool localMode, double unitsToMeters, string title,
            IReadOnlyList<Point3d> labelAnchors = null, IReadOnlyList<string> labelTexts = null, Mesh occluderMesh = null,
            double colorMinSpan = 1000.0)
        {
            _title = title;
            _occluder = occluderMesh;
            _labelAnchors = labelAnchors != null ? new List<Point3d>(labelAnchors).ToArray() : Array.Empty<Point3d>();
            _labelTexts = labelTexts != null ? new List<string>(labelTexts).ToArray() : Array.Empty<string>();

            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            if (localMode)
            {
                for (int i = 0; i < grid.Count; i++)
                {
                    // Sensors with near-zero area are left out of the range in local mode.
                    if (grid.Areas[i] <= 1e-12) continue;
                    double v = perSensor[i];
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
            }
            else
            {
                for (int i = 0; i < surfaceMeans.Length; i++)
                {
                    double v = surfaceMeans[i];
                    // NaN surface means are skipped; if every value is skipped, min and max stay
                    // infinite when passed to ComputeRange.
                    if (double.IsNaN(v)) continue;
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
            }
            SolarColorRamp.ComputeRange(min, max, out _min, out _max, colorMinSpan);

            var merged = new Mesh();
            int sensorIndex = 0;
            for (int s = 0; s < displayMeshes.Count; s++)
            {
                var src = displayMeshes[s];
                int vn = src.Vertices.Count;
                // Each quad face carries two sensors (triangles A-B-C and A-C-D); average the values per vertex.
                double[] sum = new double[vn];
                int[] count = new int[vn];
                for (int f = 0; f < src.Faces.Count; f++)
                {
                    var face = src.Faces[f];
                    // sensorIndex runs on across meshes rather than resetting. Example: a quad
                    // A-B-C-D with sensor values 10 and 20 gives A and C a sum of 30 over 2, so
                    // 15, while B gets 10 and D gets 20.
                    double av = localMode ? perSensor[sensorIndex] : surfaceMeans[s];
                    sensorIndex++;
                    sum[face.A] += av; count[face.A]++;
                    sum[face.B] += av; count[face.B]++;
                    sum[face.C] += av; count[face.C]++;
                    if (face.IsQuad)
                    {
                        double bv = localMode ? perSensor[sensorIndex] : surfaceMeans[s];
                        sensorIndex++;
                        sum[face.A] += bv; count[face.A]++;
                        sum[face.C] += bv; count[face.C]++;
                        sum[face.D] += bv; count[face.D]++;
                    }
                }

                // Vertices are appended in source order, so shifting each face index by the
                // current vertex count keeps faces pointing at their own mesh's vertices.
                int offset = merged.Vertices.Count;
                for (int v = 0; v < vn; v++)
                {
                    // Vertices used by no face fall back to the range minimum in local mode or to
                    // the surface mean otherwise.
                    double value = count[v] > 0 ? sum[v] / count[v] : (localMode ? _min : surfaceMeans[s]);
                    merged.Vertices.Add(src.Vertices[v]);
                    // Values are normalized to 0..1 before the colour lookup; 1200 in a 1000..1400
                    // range gives 0.5.
                    merged.VertexColors.Add(SolarColorRamp.At((value - _min) / (_max - _min)));
                }
                for (int f = 0; f < src.Faces.Count; f++)
                {
                    var face = src.Faces[f];
                    if (face.IsQuad) merged.Faces.AddFace(offset + face.A, offset + face.B, offset + face.C, offset + face.D);
                    else merged.Faces.AddFace(offset + face.A, offset + face.B, offset + face.C);
                }
            }
            merged.Normals.ComputeNormals();
            _colored = merged;
            // An empty merged mesh leaves the box unset, so CalculateBoundingBox adds nothing.
            _bbox = merged.Faces.Count > 0 ? merged.GetBoundingBox(false) : BoundingBox.Unset;

            // Sensor points are stored in metres; dividing by the units-to-metres factor returns
            // them to model units, so 2.5 m in a millimetre model (factor 0.001) becomes 2500. A
            // non-positive factor is treated as 1.
            double toModel = unitsToMeters > 0.0 ? 1.0 / unitsToMeters : 1.0;
            if (grid.SurfacePoints != null)
            {
                var model = new Point3d[grid.Count];
                for (int i = 0; i < grid.Count; i++)
                {
                    var p = grid.SurfacePoints[i];
                    model[i] = new Point3d(p.X * toModel, p.Y * toModel, p.Z * toModel);
                }
                _samplePoints = model;
            }
            else _samplePoints = Array.Empty<Point3d>();
        }

        /// <summary>
        /// Labels, title, range and occluder are kept, but with the mesh null PostDrawObjects
        /// returns before drawing any of them.
        /// </summary>
        public void Clear()
        {
            _colored = null;
            _samplePoints = Array.Empty<Point3d>();
            _bbox = BoundingBox.Unset;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            // Adding the result box lets the view's clipping planes take the overlay into account.
            if (_bbox.IsValid) e.IncludeBoundingBox(_bbox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);
            if (_colored == null || _colored.Faces.Count == 0) return;

            var vp = e.Display.Viewport;
            var camDir = vp.CameraDirection;
            // The offset scales with the result size: a 50-unit diagonal shifts the overlay by
            // 0.025 units toward the camera.
            double diag = _bbox.IsValid ? _bbox.Diagonal.Length : 1.0;
            // Pull the coplanar overlay toward the camera to avoid z-fighting against the window surface.
            e.Display.PushModelTransform(Transform.Translation(-camDir * diag * 5e-4));
            e.Display.DrawMeshFalseColors(_colored);
            e.Display.PopModelTransform();

            // Wires and points are drawn after the offset is popped, so they sit on the unshifted
            // geometry.
            if (FacetSettings.SolarSamplePoints)
            {
                e.Display.DrawMeshWires(_colored, System.Drawing.Color.FromArgb(70, 70, 70));
                if (_samplePoints.Length > 0)
                    e.Display.DrawPoints(_samplePoints, PointStyle.RoundSimple, 2, System.Drawing.Color.Black);
            }

            DrawLabels(e);
            DrawLegend(e);
        }

        private void DrawLabels(DrawEventArgs e)
        {
            // Draw2dText uses screen coordinates (origin at the viewport's upper-left).
            if (!FacetSettings.SolarLabels) return;
            var anchors = _labelAnchors;
            var texts = _labelTexts;
            // Extra entries in the longer of the two arrays are ignored.
            int n = Math.Min(anchors.Length, texts.Length);
            if (n == 0 || n > MaxLabels) return;

            var vp = e.Display.Viewport;
            var worldToScreen = vp.GetTransform(Rhino.DocObjects.CoordinateSystem.World, Rhino.DocObjects.CoordinateSystem.Screen);
            var camPos = vp.CameraLocation;
            var camDir = vp.CameraDirection;          // unit vector pointing into the scene
            double diag = _bbox.IsValid ? _bbox.Diagonal.Length : 1.0;
            // A world-space step along the camera's screen-up vector converts directly into
            // pixel separation, which we use for the culling test below.
            var screenUp = vp.CameraUp;
            screenUp.Unitize();
            double uprightDepth = Math.Max(1, n);
            // The test step shrinks as labels grow: with diagonal 100 and 25 labels it is 100 / 5
            // = 20 world units, and a label draws only if that step spans at least 34 pixels at
            // its anchor, so zooming out thins labels.
            double labelOffset = diag / Math.Sqrt(uprightDepth);
            bool depthTest = FacetSettings.SolarLabelsOccluded && _occluder != null && _occluder.Faces.Count > 0;

            for (int i = 0; i < n; i++)
            {
                var anchor = anchors[i];
                var toPt = anchor - camPos;
                double wdist = toPt.Length;
                if (toPt * camDir <= 0 || wdist <= 0) continue; // behind the camera

                var pA = anchor;
                var pB = anchor + screenUp * labelOffset;
                pA.Transform(worldToScreen);
                pB.Transform(worldToScreen);
                double dxS = pA.X - pB.X, dyS = pA.Y - pB.Y;
                if (Math.Sqrt(dxS * dxS + dyS * dyS) < MinLabelPixels) continue;

                if (depthTest)
                {
                    var dir = toPt / wdist;
                    var hit = Intersection.MeshRay(_occluder, new Ray3d(camPos, dir));
                    // A hit closer than 99.9% of the anchor distance means something lies in
                    // front; the small margin keeps the surface holding the anchor from hiding its
                    // own label.
                    if (hit >= 0 && hit < wdist * 0.999) continue;
                }
                // Text is centred on the anchor's projected screen position, in white at height
                // 12.
                e.Display.Draw2dText(_labelTexts[i], System.Drawing.Color.White,
                    new Point2d(pA.X, pA.Y), true, 12);
            }
        }

        private void DrawLegend(DrawEventArgs e)
        {
            var size = e.Display.Viewport.Size;
            const int barW = 18, barH = 160, x0 = 16;
            // The bar sits 16 pixels from the left and 40 above the bottom; in a 600-pixel-tall
            // view it spans y 400 to 560.
            int y0 = size.Height - barH - 40;

            const int steps = 32;
            for (int i = 0; i < steps; i++)
            {
                double t = 1.0 - i / (double)(steps - 1); // color 1.0 at top, 0.0 at bottom
                var c = SolarColorRamp.At(t);
                // The 160-pixel bar splits into 32 bands of 5 pixels; each band is drawn one pixel
                // taller so integer rounding leaves no gaps.
                int yTop = y0 + (i * barH / steps);
                int yBot = y0 + ((i + 1) * barH / steps);
                e.Display.Draw2dRectangle(new System.Drawing.Rectangle(x0, yTop, barW, yBot - yTop + 1), c, 0, c);
            }
            // The outline is drawn last, over the bands, with a transparent fill.
            e.Display.Draw2dRectangle(new System.Drawing.Rectangle(x0, y0, barW, barH), System.Drawing.Color.Black, 1, System.Drawing.Color.Transparent);

            var white = System.Drawing.Color.White;
            // Legend values below 100 get one decimal: a maximum of 87.36 prints 87.4, while
            // 1240.6 prints 1241.
            string fmt = _max < 100.0 ? "0.0" : "0";
            e.Display.Draw2dText(_title, white, new Point2d(x0, y0 - 18), false, 12);
            e.Display.Draw2dText(_max.ToString(fmt), white, new Point2d(x0 + barW + 6, y0 + 6), false, 11);
            // The middle label is the arithmetic centre of the range, matching ramp position 0.5
            // at the bar's midpoint.
            e.Display.Draw2dText(((_min + _max) * 0.5).ToString(fmt), white, new Point2d(x0 + barW + 6, y0 + barH / 2), false, 11);
            e.Display.Draw2dText(_min.ToString(fmt), white, new Point2d(x0 + barW + 6, y0 + barH - 6), false, 11);
            e.Display.Draw2dText("kWh/m2", white, new Point2d(x0, y0 + barH + 6), false, 11);
        }
    }
}
