/*
 * Builds core Pose and Vector3 values from Rhino planes, transforms and points, and builds Rhino
 * values back from them. A caller-supplied factor applies only to translation or coordinates,
 * never to axis or rotation entries. Methods that take Rhino input throw ArgumentException when
 * the value is not IsValid. The outbound matrix method calls ThrowIfNotFinite first. Planes map to
 * matrices column by column: X, Y and Z axes form the rotation columns, and the origin forms the
 * translation column.
 */
using System;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using CoreMatrix = NorraZo.Core.Kinematics.Matrix4x4D;

namespace NorraZo.RhinoIntegration
{
    /// <summary>
    /// Converts only simple geometry between document units and the metre-based core types.
    /// </summary>
    internal static class RhinoGeometryConversions
    {
        /// <summary>
        /// The bottom row is fixed at (0, 0, 0, 1) whatever the plane holds. Example: a millimetre
        /// plane with origin (500, 0, 0) and factor 0.001 gives a pose translated 0.5 m along X.
        /// </summary>
        public static Pose PoseFromPlane(Rhino.Geometry.Plane plane, double documentToMetresScale)
        {
            if (!plane.IsValid)
            {
                throw new ArgumentException("Plane must be valid.", nameof(plane));
            }

            return Pose.FromMatrix(new CoreMatrix(
                plane.XAxis.X, plane.YAxis.X, plane.ZAxis.X, plane.OriginX * documentToMetresScale,
                plane.XAxis.Y, plane.YAxis.Y, plane.ZAxis.Y, plane.OriginY * documentToMetresScale,
                plane.XAxis.Z, plane.YAxis.Z, plane.ZAxis.Z, plane.OriginZ * documentToMetresScale,
                0.0, 0.0, 0.0, 1.0));
        }

        /// <summary>
        /// Only the first two matrix columns are read, as the X and Y axes. The Plane constructor
        /// derives the normal from them, so the third column is ignored. The pose is not checked
        /// for validity here.
        /// </summary>
        public static Rhino.Geometry.Plane PlaneFromPose(Pose pose, double metresToDocumentScale)
        {
            CoreMatrix matrix = pose.ToMatrix();
            return new Rhino.Geometry.Plane(
                new Rhino.Geometry.Point3d(matrix.M03 * metresToDocumentScale, matrix.M13 * metresToDocumentScale, matrix.M23 * metresToDocumentScale),
                new Rhino.Geometry.Vector3d(matrix.M00, matrix.M10, matrix.M20),
                new Rhino.Geometry.Vector3d(matrix.M01, matrix.M11, matrix.M21));
        }

        /// <summary>
        /// Unlike PoseFromPlane, the bottom row is copied from the transform as it is rather than
        /// forced to (0, 0, 0, 1).
        /// </summary>
        public static Pose PoseFromTransform(Rhino.Geometry.Transform transform, double documentToMetresScale)
        {
            if (!transform.IsValid)
            {
                throw new ArgumentException("Transform must be valid.", nameof(transform));
            }

            return Pose.FromMatrix(new CoreMatrix(
                transform.M00, transform.M01, transform.M02, transform.M03 * documentToMetresScale,
                transform.M10, transform.M11, transform.M12, transform.M13 * documentToMetresScale,
                transform.M20, transform.M21, transform.M22, transform.M23 * documentToMetresScale,
                transform.M30, transform.M31, transform.M32, transform.M33));
        }

        /// <summary>
        /// Non-finite entries throw before any Rhino value is built. All four rows are copied, and
        /// only M03, M13 and M23 are multiplied.
        /// </summary>
        public static Rhino.Geometry.Transform TransformFromMatrix(CoreMatrix matrix, double metresToDocumentScale)
        {
            matrix.ThrowIfNotFinite(nameof(matrix));
            return new Rhino.Geometry.Transform
            {
                M00 = matrix.M00, M01 = matrix.M01, M02 = matrix.M02, M03 = matrix.M03 * metresToDocumentScale,
                M10 = matrix.M10, M11 = matrix.M11, M12 = matrix.M12, M13 = matrix.M13 * metresToDocumentScale,
                M20 = matrix.M20, M21 = matrix.M21, M22 = matrix.M22, M23 = matrix.M23 * metresToDocumentScale,
                M30 = matrix.M30, M31 = matrix.M31, M32 = matrix.M32, M33 = matrix.M33
            };
        }

        /// <summary>
        /// Invalid points (for example Point3d.Unset) throw rather than producing huge metre
        /// values.
        /// </summary>
        public static Vector3 VectorFromPoint(Rhino.Geometry.Point3d point, double documentToMetresScale)
        {
            if (!point.IsValid)
            {
                throw new ArgumentException("Point must be valid.", nameof(point));
            }

            return new Vector3(point.X * documentToMetresScale, point.Y * documentToMetresScale, point.Z * documentToMetresScale);
        }

        /// <summary>
        /// There is no validation on this direction, so a non-finite vector produces a non-finite
        /// point.
        /// </summary>
        public static Rhino.Geometry.Point3d PointFromVector(Vector3 vector, double metresToDocumentScale)
        {
            return new Rhino.Geometry.Point3d(vector.X * metresToDocumentScale, vector.Y * metresToDocumentScale, vector.Z * metresToDocumentScale);
        }
    }
}
