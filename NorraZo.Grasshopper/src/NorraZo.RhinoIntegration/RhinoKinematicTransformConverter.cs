/*
 * Converts between Rhino planes and transforms and the core 4x4 matrix without any unit change.
 * The one exception is MatrixToTransform, which takes a translation factor. It uses the same
 * column layout as RhinoGeometryConversions: plane axes become rotation columns and the origin
 * becomes the translation column. Rhino inputs must be IsValid, and matrix inputs must pass
 * ThrowIfNotFinite. RobotDefinition uses MatrixToPlane to turn forward-kinematics matrices into
 * joint planes.
 */
using System;
using NorraZo.Core.Kinematics;
using CoreMatrix = NorraZo.Core.Kinematics.Matrix4x4D;

namespace NorraZo.RhinoIntegration
{
    /// <summary>
    /// Small kinematic transform conversions. These intentionally do not convert generic geometry.
    /// </summary>
    internal static class RhinoKinematicTransformConverter
    {
        /// <summary>
        /// The bottom row is forced to (0, 0, 0, 1), so the result is always an affine rigid frame
        /// built from the plane's orthonormal axes.
        /// </summary>
        public static CoreMatrix PlaneToMatrix(Rhino.Geometry.Plane plane)
        {
            if (!plane.IsValid)
            {
                throw new ArgumentException("Target plane must be valid.", nameof(plane));
            }

            return new CoreMatrix(
                plane.XAxis.X, plane.YAxis.X, plane.ZAxis.X, plane.OriginX,
                plane.XAxis.Y, plane.YAxis.Y, plane.ZAxis.Y, plane.OriginY,
                plane.XAxis.Z, plane.YAxis.Z, plane.ZAxis.Z, plane.OriginZ,
                0.0, 0.0, 0.0, 1.0);
        }

        /// <summary>
        /// The Z axis is rebuilt by the Plane constructor from the X and Y columns, so the third
        /// column and the bottom row are dropped.
        /// </summary>
        public static Rhino.Geometry.Plane MatrixToPlane(CoreMatrix matrix)
        {
            matrix.ThrowIfNotFinite(nameof(matrix));
            return new Rhino.Geometry.Plane(
                new Rhino.Geometry.Point3d(matrix.M03, matrix.M13, matrix.M23),
                new Rhino.Geometry.Vector3d(matrix.M00, matrix.M10, matrix.M20),
                new Rhino.Geometry.Vector3d(matrix.M01, matrix.M11, matrix.M21));
        }

        /// <summary>
        /// Only the translation column is scaled. For example, M03 = 0.5 with translationScale 1000
        /// gives 500, while the rotation entries stay the same.
        /// </summary>
        public static Rhino.Geometry.Transform MatrixToTransform(CoreMatrix matrix, double translationScale)
        {
            matrix.ThrowIfNotFinite(nameof(matrix));
            return new Rhino.Geometry.Transform
            {
                M00 = matrix.M00, M01 = matrix.M01, M02 = matrix.M02, M03 = matrix.M03 * translationScale,
                M10 = matrix.M10, M11 = matrix.M11, M12 = matrix.M12, M13 = matrix.M13 * translationScale,
                M20 = matrix.M20, M21 = matrix.M21, M22 = matrix.M22, M23 = matrix.M23 * translationScale,
                M30 = matrix.M30, M31 = matrix.M31, M32 = matrix.M32, M33 = matrix.M33
            };
        }

        /// <summary>
        /// All sixteen entries are copied as they are, including the bottom row, so projective
        /// entries pass through to the core matrix.
        /// </summary>
        public static CoreMatrix TransformToMatrix(Rhino.Geometry.Transform transform)
        {
            if (!transform.IsValid)
            {
                throw new ArgumentException("Transform must be valid.", nameof(transform));
            }

            return new CoreMatrix(
                transform.M00, transform.M01, transform.M02, transform.M03,
                transform.M10, transform.M11, transform.M12, transform.M13,
                transform.M20, transform.M21, transform.M22, transform.M23,
                transform.M30, transform.M31, transform.M32, transform.M33);
        }
    }
}
