/*
 * Reverses a curve when its direction disagrees with the normal of the brep it borders. A copy of
 * the curve is raised by +1 in Z and intersected with the brep. The first intersection curve's
 * midpoint gives a point and a tangent. The brep normal at the closest point is then compared with
 * that tangent, using an angle measured in a world-XY plane. Above 100 degrees the output is a
 * reversed copy. Every other path returns the input curve unchanged.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync
{
    [Guid("2821C4F8-B276-4B2B-91B1-DC716B1BE1D0")]
    public class MatchSurfaceDirectionComponent : FacadeComponentBase
    {
        public MatchSurfaceDirectionComponent()
          : base("Match Surface Direction", "MatchDir",
                "Flips a curve so its direction matches the surface it borders.",
                "Facet", "   Input")
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("2821C4F8-B276-4B2B-91B1-DC716B1BE1D0"); }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.hidden; }
        }

        protected override Bitmap Icon
        {
            get { return FacetComponentIcons.Get("MatchSurfaceDirection"); }
        }

        #region Inputs and Ouputs

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("BaseCurve", "BaseCurve", "Curve to check and, if needed, flip.", GH_ParamAccess.item);
            pManager.AddGeometryParameter("InputSurface", "InputSurface", "Surface the curve borders.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Base Curve", "Base Curve", "Curve, flipped if its direction didn't match the surface.", GH_ParamAccess.item);
        }

        #endregion

        #region Main Program

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!EnsureLicensed())
            {
                return;
            }

            Curve curve = null;
            GeometryBase geo = null;

            if (!DA.GetData(0, ref curve)) return;
            if (!DA.GetData(1, ref geo)) return;

            var brep = AsBrep(geo);
            // When either input is unusable, the curve passes through untouched.
            if (curve == null || brep == null)
            {
                DA.SetData(0, curve);
                return;
            }

            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var elevatedCurve = curve.DuplicateCurve();
            // The raised copy crosses the brep one unit above the curve, so the test samples the
            // surface there rather than along the curve itself.
            elevatedCurve.Translate(new Vector3d(0, 0, 1));

            Curve[] intCurves;
            Point3d[] intPoints;
            Intersection.CurveBrep(elevatedCurve, brep, tol, out intCurves, out intPoints);

            if (intCurves == null || intCurves.Length == 0)
            {
                DA.SetData(0, curve);
                return;
            }

            var intCurve = intCurves[0];
            // Normalized parameter 0.5 is the middle of the domain, not necessarily the arc-length
            // middle.
            var mid = intCurve.Domain.ParameterAt(0.5);
            var midPoint = intCurve.PointAt(mid);
            var midTangent = intCurve.TangentAt(mid);

            // A maximum distance of 0.0 sets no distance limit, so the nearest brep point's normal
            // is always taken.
            brep.ClosestPoint(midPoint, out _, out _, out _, out _, 0.0, out Vector3d normal);

            var plane = new Plane(midPoint, Vector3d.XAxis, Vector3d.YAxis);
            // The angle is signed around the plane's Z axis and ranges over 0 to 360 degrees. For
            // example, a normal along X with a tangent along -Y gives 270 degrees and a flip,
            // while a tangent along +Y gives 90 degrees and no flip.
            double angle = RhinoMath.ToDegrees(Vector3d.VectorAngle(normal, midTangent, plane));

            var result = curve;
            if (angle > 100)
            {
                // The reversed curve is a duplicate, so the input curve object is never modified.
                result = curve.DuplicateCurve();
                result.Reverse();
            }

            DA.SetData(0, result);
        }

        /// <summary>
        /// Brep, Extrusion and Surface inputs are converted. Any other geometry returns null, and
        /// the curve then passes through unchanged.
        /// </summary>
        private static Brep AsBrep(GeometryBase geo)
        {
            if (geo is Brep b) return b;
            if (geo is Extrusion e) return e.ToBrep(true);
            if (geo is Surface s) return s.ToBrep();
            return null;
        }

        #endregion
    }
}
